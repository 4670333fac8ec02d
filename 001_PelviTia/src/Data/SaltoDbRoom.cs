/*
 * Maps a hotel room between an Entity Framework row, XML and a platform Item by reflecting over
 * XmlElement-tagged properties, using each element name as the key in the Item's Properties.
 * ConvertRoomToItem creates an Item named with a "(Room) " prefix and a fresh ObjectId, and
 * ConvertItemToRoom parses the strings back into typed values. CopyPropertiesToItem updates an
 * existing Item, and CopyFieldsTo merges one room into another; like ConvertRoomToItem, both skip
 * null values.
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
    [XmlRoot("SaltoDBHotelRoom")]
    public class SaltoDbRoom
    {
        /// <summary>
        /// Copies all XmlElement properties except the Key, ExtDoorID, onto otherRoom, skipping
        /// nulls. A room with only Name set therefore overwrites just Name and BatteryStatus, since
        /// an int is never null.
        /// </summary>
        public void CopyFieldsTo(SaltoDbRoom otherRoom)
        {
            if (otherRoom == null) return;
            foreach (PropertyInfo field in this.GetType().GetProperties())
            {
                if (field.GetCustomAttributes<XmlElementAttribute>().Count() > 0 && field.GetCustomAttributes<KeyAttribute>().Count() <= 0)
                {
                    var val = field.GetValue(this);
                    if (val != null)
                    {
                        field.SetValue(otherRoom, val);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a new room from the item's Properties by element name. Keys the item lacks leave
        /// their properties at default values: null for strings and nullables, 0 for BatteryStatus.
        /// </summary>
        public static SaltoDbRoom ConvertItemToRoom(Item room)
        {
            SaltoDbRoom ReturnRoom = new SaltoDbRoom();
            // The loop overwrites this name when the item has a "Name" property. Items from
            // ConvertRoomToItem have none and carry the "(Room) " prefix, which is taken off here,
            // so a room named "101" comes back as "101".
            ReturnRoom.Name = room.Name != null && room.Name.StartsWith("(Room) ") ? room.Name.Substring("(Room) ".Length) : room.Name;
            foreach (PropertyInfo field in ReturnRoom.GetType().GetProperties())
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    XmlElementAttribute attr = attrs.First();
                    if (room.Properties.ContainsKey(attr.ElementName))
                    {
                        var val = room.Properties[attr.ElementName];
                        // Only types with a static Parse(string) are set by the reflective step
                        // below. Here that is the int BatteryStatus, because string and the
                        // nullable types have none.
                        var m_Parsers = field.PropertyType.GetRuntimeMethods();
                        // Any parse failure, such as "yes" for AuditOnKeys, is caught, and that
                        // property keeps its default while the remaining properties are still
                        // read.
                        try
                        {
                            if (field.PropertyType == typeof(string))
                                field.SetValue(ReturnRoom, val);
                            if (field.PropertyType == typeof(int?))
                                field.SetValue(ReturnRoom, int.Parse(val));
                            // bool.Parse reads back the "True" or "False" that ToString wrote into
                            // the item.
                            if (field.PropertyType == typeof(bool?))
                                field.SetValue(ReturnRoom, bool.Parse(val));
                            if (field.PropertyType == typeof(DateTime?))
                                field.SetValue(ReturnRoom, DateTime.Parse(val));
                            (m_Parsers.Where(x => x.Name == "Parse" && x.GetParameters().Count() == 1 && x.GetParameters()[0].ParameterType == typeof(string))).ToList().ForEach(x => field.SetValue(ReturnRoom, x.Invoke(field.PropertyType, new object[] { val })));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return ReturnRoom;
        }

        /// <summary>
        /// Renames the item to the plain room name, dropping the "(Room) " prefix ConvertRoomToItem
        /// gave it, and writes every non-null XmlElement value, Name included, into Properties.
        /// </summary>
        public static void CopyPropertiesToItem(SaltoDbRoom room, Item item)
        {
            var fields = room.GetType().GetProperties();
            if (item.Name != room.Name && room.Name != null)
            {
                item.Name = room.Name;
            }

            foreach (PropertyInfo field in fields)
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    XmlElementAttribute attr = attrs.First();
                    var val = field.GetValue(room);
                    if (val != null)
                    {
                        // Existing keys are overwritten and no key is ever removed, so a value
                        // later set to null on the room lingers in the item.
                        item.Properties[attr.ElementName] = val.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Creates a fresh item on every call with a new random ObjectId, so converting the same
        /// room twice yields two distinct FQIDs.
        /// </summary>
        public static Item ConvertRoomToItem(SaltoDbRoom room)
        {
            Item returnItem = new Item();

            foreach (PropertyInfo field in room.GetType().GetProperties())
            {
                var attrs = field.GetCustomAttributes<XmlElementAttribute>();
                if (attrs.Count() > 0)
                {
                    XmlElementAttribute attr = attrs.First();
                    var val = field.GetValue(room);
                    if (val != null)
                    {
                        // Name goes into the item's name with the prefix rather than into
                        // Properties, so "101" becomes the item name "(Room) 101".
                        if (attr.ElementName != "Name")
                            returnItem.Properties[attr.ElementName] = val.ToString();
                    }
                }

            }
            returnItem.HasChildren = HasChildren.Yes;
            returnItem.HasRelated = HasRelated.Yes;
            returnItem.Name = "(Room) " + room.Name;
            returnItem.FQID = new FQID(EnvironmentManager.Instance.CurrentSite.ServerId, FolderType.SystemDefined, PelviTiaDefinition.PelviTiaKind);
            returnItem.FQID.ObjectId = Guid.NewGuid();
            return returnItem;
        }

        /// <summary>
        /// Returns Name unchanged, which can be null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// ExtDoorID is the Entity Framework key, and CopyFieldsTo never copies it. The conversion
        /// methods check only XmlElement and Key, not SaveInItem.
        /// </summary>
        [SaveInItem]
        [Key]
        [XmlElement("ExtDoorID")] public string ExtDoorID { get; set; }
        [SaveInItem]
        [Column]
        [XmlElement("Name")] public string Name { get; set; }
        /// <summary>
        /// Non-nullable, so every copy and conversion writes it, including a default 0.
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
        [Column]
        [XmlElement("OpenTime")] public int? OpenTime { get; set; }
        [Column]
        [XmlElement("OpenTimeADA")] public int? OpenTimeADA { get; set; }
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
        /// <summary>
        /// Though it lacks SaveInItem, it still travels to and from items whenever it is not null,
        /// because the conversions filter only on XmlElement.
        /// </summary>
        [Column]
        [XmlElement("ExtParentHotelSuiteID")] public string ExtParentHotelSuiteID { get; set; }
    }
}
