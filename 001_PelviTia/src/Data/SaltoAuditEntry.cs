/*
 * Defines a door-access audit event in two shapes. SaltoAuditEntry carries the data-annotation
 * attributes, with EventId as key, and can be built from an XML node by ParseFromXmlNode.
 * SaltoAuditEntrySerialize is a flat copy that stores SubjectType as a plain int. Its constructor
 * copies every field from an entry, and its SaltoEntry property builds a fresh entry back from the
 * stored values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Xml;
using VideoOS.Platform;
using PelviTia.Background;

namespace PelviTia.Data
{
    [Serializable]
    public class SaltoAuditEntrySerialize
    {
        /// <summary>
        /// Copies each value across. Door, Locker, Room and User are reference assignments, so both
        /// objects point at the same related instances.
        /// </summary>
        public SaltoAuditEntrySerialize(SaltoAuditEntry sourceEntry)
        {
            EventDate = sourceEntry.EventDate;
            EventId = sourceEntry.EventId;
            InternalEventId = sourceEntry.InternalEventId;
            Operation = sourceEntry.Operation;
            IsExit = sourceEntry.IsExit;
            DoorId = sourceEntry.DoorId;
            SubjectType = (int)sourceEntry.SubjectType;
            SubjectId = sourceEntry.SubjectId;
            SubjectName = sourceEntry.SubjectName;
            DoorName = sourceEntry.DoorName;
            Camera1Id = sourceEntry.Camera1Id;
            Camera2Id = sourceEntry.Camera2Id;
            Door = sourceEntry.Door;
            Locker = sourceEntry.Locker;
            Room = sourceEntry.Room;
            User = sourceEntry.User;
        }

        /// <summary>
        /// Each read allocates a new SaltoAuditEntry, so two reads return distinct objects with
        /// equal values. The int is cast back to SaltoSubjectType without a range check, so any
        /// stored number comes back unchanged.
        /// </summary>
        public SaltoAuditEntry SaltoEntry
        {
            get
            {
                return new SaltoAuditEntry
                {
                    EventDate = EventDate,
                    EventId = EventId,
                    InternalEventId = InternalEventId,
                    IsExit = IsExit,
                    DoorId = DoorId,
                    SubjectType = (SaltoSubjectType) SubjectType,
                    SubjectId = SubjectId,
                    SubjectName = SubjectName,
                    DoorName = DoorName,
                    Camera1Id = Camera1Id,
                    Camera2Id = Camera2Id,
                    Door = Door,
                    Locker = Locker,
                    Room = Room,
                    User = User,
                    Operation = Operation
                };
            }
        }

        public DateTime EventDate { get; set; }

        public int EventId { get; set; }
        public long InternalEventId { get; set; }

        public int Operation { get; set; }

        public bool IsExit { get; set; }

        public string DoorId { get; set; }

        public int SubjectType { get; set; }

        public string SubjectId { get; set; }

        public string SubjectName { get; set; }

        public string DoorName { get; set; }

        public string Camera1Id { get; set; }

        public string Camera2Id { get; set; }

        public SaltoDbDoor Door { get; set; }

        public SaltoDbLocker Locker { get; set; }

        public SaltoDbRoom Room { get; set; }

        public SaltoDbUser User { get; set; }
    }

    [Serializable]
    public class SaltoAuditEntry
    {
        [Column]
        public long InternalEventId { get; set; }

        [Column]
        public DateTime EventDate { get; set; }

        [Key]
        public int EventId { get; set; }

        [Column]
        public int Operation { get; set; }

        [Column]
        public bool IsExit { get; set; }

        [Column]
        public string DoorId { get; set; }

        [Column]
        public SaltoSubjectType SubjectType { get; set; }

        [Column]
        public string SubjectId { get; set; }

        [Column]
        public string SubjectName { get; set; }

        [Column]
        public string DoorName { get; set; }

        [Column]
        public string Camera1Id { get; set; }

        [Column]
        public string Camera2Id { get; set; }

        public SaltoDbRoom Room { get; set; }

        public SaltoDbLocker Locker { get; set; }

        public SaltoDbDoor Door { get; set; }

        public SaltoDbUser User { get; set; }


        /// <summary>
        /// Reads seven child elements of the node by name. Fields it does not read, such as names,
        /// camera ids and related objects, keep their defaults. A missing child makes
        /// SelectSingleNode return null, and the following InnerText access then throws; a
        /// non-numeric EventID or Operation throws FormatException.
        /// </summary>
        public static SaltoAuditEntry ParseFromXmlNode(XmlNode node)
        {
            var entry = new SaltoAuditEntry();

            var eventDate = node.SelectSingleNode("EventDateTime").InnerText;
            var eventId = int.Parse(node.SelectSingleNode("EventID").InnerText);
            var Operation = int.Parse(node.SelectSingleNode("Operation").InnerText);
            // Only the exact text "1" means exit; "0", "true" or any other text gives false.
            var IsExit = node.SelectSingleNode("IsExit").InnerText == "1";
            var DoorID = node.SelectSingleNode("DoorID").InnerText;
            // Enum.Parse accepts either a member name or a numeric string; a number with no
            // matching member is still accepted.
            var SubjectType = (SaltoSubjectType)Enum.Parse(typeof(SaltoSubjectType), node.SelectSingleNode("SubjectType").InnerText);
            var SubjectID = node.SelectSingleNode("SubjectID").InnerText;

            // DateTime.Parse uses the current culture, so the same EventDateTime text can parse
            // differently on machines with different regional settings.
            entry.EventDate = DateTime.Parse(eventDate);
            entry.InternalEventId = eventId;
            entry.Operation = Operation;
            entry.IsExit = IsExit;
            entry.DoorId = DoorID;
            entry.SubjectType = SubjectType;
            entry.SubjectId = SubjectID;

            return entry;
        }
    }
}
