/*
 * Maps a locker between an Entity Framework row, XML and a platform Item by reflecting over the
 * properties tagged with XmlElement; each element name doubles as a key in the Item's Properties
 * dictionary. ConvertLockerToItem builds a new Item with a "(Locker) " name prefix and a fresh
 * ObjectId. ConvertItemToLocker parses those strings back into typed properties,
 * CopyPropertiesToItem refreshes an existing Item, and CopyFieldsTo merges one locker into
 * another. Those other three skip null values rather than writing them.
 */
using PelviTia.Background;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using VideoOS.Platform;

namespace PelviTia.Data
{
    [Serializable()]
    [XmlRoot("SaltoDBLocker")]
    public class SaltoDbLocker
    {
        /// <summary>
        /// Copies every XmlElement property except the Key, ExtDoorID, onto otherLocker. Nulls are
        /// skipped, so a null Description here leaves otherLocker's Description unchanged, while
        /// BatteryStatus, a plain int, is always copied.
        /// </summary>
        public void CopyFieldsTo(SaltoDbLocker otherLocker)
        {
            if (otherLocker == null) return;
            foreach (PropertyInfo field in this.GetType().GetProperties())
            {
                if (field.GetCustomAttributes<XmlElementAttribute>().Count() > 0 && field.GetCustomAttributes<KeyAttribute>().Count() <= 0)
                {
                    var val = field.GetValue(this);
                    if (val != null)
                    {
                        field.SetValue(otherLocker, val);
                    }
                }
            }
        }

        /// <summary>
        /// Reads each XmlElement property back from the item's Properties by element name. A
        /// missing key leaves the property at its default, such as null for an int? or 0 for
        /// BatteryStatus.
        /// </summary>
        public static SaltoDbLocker ConvertItemToLocker(Item locker)
        {
            SaltoDbLocker ReturnLocker = new SaltoDbLocker();
            // ConvertLockerToItem adds "(Locker) " to the item name, so it is taken off here: locker
            // "A1" becomes item "(Locker) A1" and returns as locker "A1". A "Name" property on the
            // item overrides this.
            ReturnLocker.Name = locker.Name != null && locker.Name.StartsWith("(Locker) ") ? locker.Name.Substring("(Locker) ".Length) : locker.Name;
            foreach (PropertyInfo field in ReturnLocker.GetType().GetProperties())
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    XmlElementAttribute attr = attrs.First();
                    if (locker.Properties.ContainsKey(attr.ElementName))
                    {
                        var val = locker.Properties[attr.ElementName];
                        // Gathers the property type's methods so any static Parse(string) can be
                        // invoked below. Nullable types and string have none, so that step only
                        // sets non-nullable types such as the int BatteryStatus, turning "85" into
                        // 85.
                        var m_Parsers = field.PropertyType.GetRuntimeMethods();
                        // A value that fails to parse, such as "abc" for OpenTime, throws; the
                        // catch leaves just that property at its default and the loop continues
                        // with the next one.
                        try
                        {
                            if (field.PropertyType == typeof(string))
                                field.SetValue(ReturnLocker, val);
                            if (field.PropertyType == typeof(int?))
                                field.SetValue(ReturnLocker, int.Parse(val));
                            // bool.Parse accepts "True" and "False" in any letter case, which
                            // matches the text the item conversions write through ToString.
                            if (field.PropertyType == typeof(bool?))
                                field.SetValue(ReturnLocker, bool.Parse(val));
                            if (field.PropertyType == typeof(DateTime?))
                                field.SetValue(ReturnLocker, DateTime.Parse(val));
                            (m_Parsers.Where(x => x.Name == "Parse" && x.GetParameters().Count() == 1 && x.GetParameters()[0].ParameterType == typeof(string))).ToList().ForEach(x => field.SetValue(ReturnLocker, x.Invoke(field.PropertyType, new object[] { val })));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return ReturnLocker;
        }

        /// <summary>
        /// Updates an existing item in place. It renames the item to the bare locker name, without
        /// the "(Locker) " prefix that ConvertLockerToItem adds, and unlike that method it also
        /// writes Name into Properties.
        /// </summary>
        public static void CopyPropertiesToItem(SaltoDbLocker locker, Item item)
        {
            var fields = locker.GetType().GetProperties();
            if (item.Name != locker.Name && locker.Name != null)
            {
                item.Name = locker.Name;
            }

            foreach (PropertyInfo field in fields)
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    XmlElementAttribute attr = attrs.First();
                    var val = field.GetValue(locker);
                    // A property that is now null on the locker is skipped, so the item keeps its
                    // earlier text for that key.
                    if (val != null)
                    {
                        // Values become text through ToString: true becomes "True" and 5 becomes
                        // "5", both of which ConvertItemToLocker parses back.
                        item.Properties[attr.ElementName] = val.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Always builds a new Item, so each call draws a new random ObjectId and two calls for the
        /// same locker yield items with different FQIDs.
        /// </summary>
        public static Item ConvertLockerToItem(SaltoDbLocker locker)
        {
            Item returnItem = new Item();

            foreach (PropertyInfo field in locker.GetType().GetProperties())
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    XmlElementAttribute attr = attrs.First();
                    var val = field.GetValue(locker);
                    if (val != null)
                    {
                        // Name stays out of Properties because it goes into the item's own name
                        // with the prefix. A null Name still produces the name "(Locker) ".
                        if (attr.ElementName != "Name")
                            returnItem.Properties[attr.ElementName] = val.ToString();
                    }
                }

            }
            returnItem.HasChildren = HasChildren.Yes;
            returnItem.HasRelated = HasRelated.Yes;
            returnItem.Name = "(Locker) " + locker.Name;
            // Ties the item to the current site's server and to the kind from PelviTiaDefinition,
            // in a system-defined folder.
            returnItem.FQID = new FQID(EnvironmentManager.Instance.CurrentSite.ServerId, FolderType.SystemDefined, PelviTiaDefinition.PelviTiaKind);
            returnItem.FQID.ObjectId = Guid.NewGuid();
            return returnItem;
        }

        /// <summary>
        /// Returns Name unchanged, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// ExtDoorID is the Entity Framework primary key and the only property CopyFieldsTo leaves
        /// untouched. The methods above check only XmlElement and Key, never SaveInItem.
        /// </summary>
        [SaveInItem]
        [Key]
        [XmlElement("ExtDoorID")] public string ExtDoorID { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Name")] public string Name { get; set; }
        /// <summary>
        /// Non-nullable, so it is never skipped as null: it is always copied and always written to
        /// items, and reading it back relies on the reflective Parse step.
        /// </summary>
        [Column]
        [XmlElement("BatteryStatus")] public int BatteryStatus { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Description")] public string Description { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("GPF1")] public string GPF1 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("GPF2")] public string GPF2 { get; set; }
        /// <summary>
        /// Nullable columns like this one are left out of an item while null and stay null when the
        /// item lacks the key.
        /// </summary>
        [Column]
        [XmlElement("OpenTime")] public int? OpenTime { get; set; }
        [Column]
        [XmlElement("OpenTimeADA")] public int? OpenTimeADA { get; set; }
        [Column]
        [XmlElement("OpeningMode")] public int? OpeningMode { get; set; }
        [Column]
        [XmlElement("TimedPeriodsTableId")] public int? TimedPeriodsTableId { get; set; }
        [Column]
        [XmlElement("AutomaticChangesTableId")] public int? AutomaticChangesTableId { get; set; }
        [Column]
        [XmlElement("KeypadCode")] public string KeypadCode { get; set; }
        [Column]
        [XmlElement("AuditOnKeys")] public bool? AuditOnKeys { get; set; }
        [Column]
        [XmlElement("UpdateRequired")] public bool? UpdateRequired { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Camera1")] public string Camera1 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Camera2")] public string Camera2 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Camera3")] public string Camera3 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Camera4")] public string Camera4 { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("LinkedMap")] public string LinkedMap { get; set; }
        [Column]
        [XmlElement("IsFreeAssignment")] public bool? IsFreeAssignment { get; set; }
    }
}
