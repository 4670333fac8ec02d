/*
 * Represents one door both as an XML/database record and as a platform configuration Item,
 * converting between the two by reflection. Every conversion walks the public properties that
 * carry an XmlElementAttribute and uses that attribute's ElementName as the key in
 * Item.Properties. A new property with an XmlElement is therefore picked up by every conversion
 * here. Values travel as strings: outgoing conversion uses ToString, and incoming conversion
 * parses by property type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using PelviTia.Background;
using VideoOS.Platform;

namespace PelviTia.Data
{
    [Serializable]
    [XmlRoot("SaltoDBDoor")]
    public class SaltoDbDoor
    {
        /// <summary>
        /// Copy all non null properties that are defined in Xml, except the key, from 'this' class to the other class.
        /// </summary>
        /// <param name="otherDoor"></param>
        public void CopyFieldsTo(SaltoDbDoor otherDoor)
        {
            // A null target is ignored rather than reported.
            if (otherDoor == null)
                return;

            foreach (var pi in GetType().GetProperties())
            {
                // ExtDoorID is the only property with a KeyAttribute, so it is never copied. Null
                // values are skipped, so existing values on the target survive. BatteryStatus is a
                // non-nullable int, so it is always copied, including 0.
                if (pi.GetCustomAttributes<XmlElementAttribute>().Count() > 0 && pi.GetCustomAttributes<KeyAttribute>().Count() <= 0)
                {
                    var value = pi.GetValue(this);
                    if (value != null)
                        pi.SetValue(otherDoor, value);
                }
            }
        }

        /// <summary>
        /// Given a Item that contains PelviTia Door Properties it will return a SaltoDB Door
        /// </summary>
        /// <param name="door">The Configuration Item for the Door</param>
        /// <returns></returns>
        public static SaltoDbDoor ConvertItemToDoor(Item door)
        {
            var ReturnDoor = new SaltoDbDoor();

            // Name starts as the item's name without the "(Door) " prefix that ConvertDoorToItem adds.
            // A "Name" entry in the item properties overrides it below.
            ReturnDoor.Name = door.Name != null && door.Name.StartsWith("(Door) ") ? door.Name.Substring("(Door) ".Length) : door.Name;

            // Only properties whose element name is present in door.Properties are touched; the
            // rest keep their defaults (null, or 0 for BatteryStatus).
            foreach (var field in ReturnDoor.GetType().GetProperties())
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    var attr = attrs.First();
                    if (door.Properties.ContainsKey(attr.ElementName))
                    {
                        var value = door.Properties[attr.ElementName];
                        // Static Parse(string) methods of the property type handle types that have
                        // no explicit branch; here that is BatteryStatus (int). String and the
                        // Nullable types declare no such method, so for them only the branches
                        // below set a value.
                        var methods = field.PropertyType.GetRuntimeMethods();
                        // Any parse failure is swallowed and leaves that property at its default.
                        // For example, OpenTime "5" becomes 5, while "abc" throws FormatException
                        // and OpenTime stays null.
                        try
                        {
                            if (field.PropertyType == typeof(string))
                            {
                                field.SetValue(ReturnDoor, value);
                            }

                            if (field.PropertyType == typeof(int?))
                            {
                                field.SetValue(ReturnDoor, int.Parse(value));
                            }

                            // bool.Parse accepts "True" or "False" in any letter case, which
                            // matches the text that ToString writes in the copy methods.
                            if (field.PropertyType == typeof(bool?))
                            {
                                field.SetValue(ReturnDoor, bool.Parse(value));
                            }

                            if (field.PropertyType == typeof(DateTime?))
                            {
                                field.SetValue(ReturnDoor, DateTime.Parse(value));
                            }

                            methods.Where(x => x.Name == "Parse" && x.GetParameters().Count() == 1 &&
                                               x.GetParameters()[0].ParameterType == typeof(string))
                                .ToList()
                                .ForEach(x => field.SetValue(ReturnDoor, x.Invoke(field.PropertyType, new[] { value })));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return ReturnDoor;
        }

        /// <summary>
        /// Copies Mapped Properites (Face -> XmlNode) from SaltoDbDoor to Item
        /// </summary>
        /// <param name="door">The Door (SaltoDbDoor)</param>
        /// <param name="item">The item containing properites to copy to</param>
        public static void CopyPropertiesToItem(SaltoDbDoor door, VideoOS.Platform.Item item)
        {
            // Renames the item to door.Name without the "(Door) " prefix that ConvertDoorToItem
            // uses. ConvertItemToDoor accepts both forms because it strips the prefix only when it
            // is present.
            var fields = door.GetType().GetProperties();
            if (item.Name != door.Name && door.Name != null)
                item.Name = door.Name;

            foreach (var field in fields)
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    var attr = attrs.First();

                    var value = field.GetValue(door);
                    // Null values are skipped, so an entry already in item.Properties for that
                    // element stays as it was. Unlike ConvertDoorToItem, this method writes both
                    // Name and ExtDoorID.
                    if (value != null)
                    {
                        item.Properties[attr.ElementName] = value.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Creates a Door Item that contains properites for a PelviTia Door from a SaltoDbDoor
        /// </summary>
        /// <param name="door">The Door to convert to Item</param>
        /// <returns></returns>
        public static VideoOS.Platform.Item ConvertDoorToItem(SaltoDbDoor door)
        {
            var returnItem = new VideoOS.Platform.Item();

            var fields = door.GetType().GetProperties();
            // ExtDoorID is written, so the key survives the trip to an Item and back through
            // ConvertItemToDoor.
            foreach (var field in fields)
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    var attr = attrs.First();
                    var prop = field.GetValue(door);
                    if (prop != null && attr.ElementName != "Name") /* we set name separately */
                    {
                        returnItem.Properties[attr.ElementName] = prop.ToString();
                    }
                }
            }

            returnItem.HasChildren = HasChildren.Yes;
            returnItem.HasRelated = HasRelated.Yes;
            // Prefixed name: door "Lobby" becomes item "(Door) Lobby", and a null Name gives
            // "(Door) ".
            returnItem.Name = "(Door) " + door.Name;
            // The FQID belongs to the current site's server and to PelviTiaKind. A new ObjectId is
            // generated on every call, so converting the same door twice yields two items with
            // different identities.
            returnItem.FQID = new FQID(EnvironmentManager.Instance.CurrentSite.ServerId, FolderType.No, PelviTiaDefinition.PelviTiaKind);
            returnItem.FQID.ObjectId = Guid.NewGuid();

            return returnItem;
        }

        /// <summary>
        /// Returns null when Name is unset.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Key for the database mapping; CopyFieldsTo relies on this attribute to leave the id
        /// untouched.
        /// </summary>
        [SaveInItem]
        [Key]
        [XmlElement("ExtDoorID")]
        public string ExtDoorID { get; set; }

        [SaveInItem]
        [Column]
        [XmlElement("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Non-nullable, so the null checks in the copy methods never skip it.
        /// </summary>
        [Column]
        [XmlElement("BatteryStatus")]
        public int BatteryStatus { get; set; }

        [SaveInItem]
        [Column]
        [XmlElement("Description")]
        public string Description { get; set; }

        [SaveInItem]
        [Column]
        [XmlElement("GPF1")]
        public string GPF1 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("GPF2")]
        public string GPF2 { get; set; }
        [Column]
        [XmlElement("OpenTime")]
        public int? OpenTime { get; set; }
        [Column]
        [XmlElement("OpenTimeADA")]
        public int? OpenTimeADA { get; set; }
        [Column]
        [XmlElement("OpeningMode")]
        public int? OpeningMode { get; set; }
        [Column]
        [XmlElement("TimedPeriodsTableId")]
        public int? TimedPeriodsTableId { get; set; }
        [Column]
        [XmlElement("AutomaticChangesTableId")]
        public int? AutomaticChangesTableId { get; set; }
        [Column]
        [XmlElement("KeypadCode")]
        public string KeypadCode { get; set; }
        [Column]
        [XmlElement("AuditOnKeys")]
        public bool? AuditOnKeys { get; set; }
        [Column]
        [XmlElement("AntipassbackEnabled")]
        public bool? AntipassbackEnabled { get; set; }
        [Column]
        [XmlElement("OutwardAntipassback")]
        public bool? OutwardAntipassback { get; set; }
        [Column]
        [XmlElement("UpdateRequired")]
        public bool? UpdateRequired { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Camera1")]
        public string Camera1 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Camera2")]
        public string Camera2 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Camera3")]
        public string Camera3 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Camera4")]
        public string Camera4 { get; set; }
        [Column]
        [SaveInItem]
        [XmlElement("LinkedMap")]
        public string LinkedMap { get; set; }

    }
}
