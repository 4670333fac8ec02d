/*
 * Unit tests of the data model on in-memory objects and one hand-built XML node. They cover
 * converting doors, lockers and rooms to host items and back, copying fields between records, user
 * identity and naming, and reading and reshaping audit entries.
 */
using System;
using System.Xml;
using PelviTia.Background;
using PelviTia.Data;
using VideoOS.Platform;
using Xunit;

namespace PelviTia.Tests
{
    public class DataModelTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the host is started before
        /// every test.
        /// </summary>
        public DataModelTests()
        {
            TestHost.Start();
        }

        [Fact]
        public void DoorConvertsToItemAndBack()
        {
            SaltoDbDoor door = new SaltoDbDoor { ExtDoorID = "D9", Name = "Main Entry", BatteryStatus = 42, OpenTime = 5, AuditOnKeys = true, Camera1 = "cam" };
            Item item = SaltoDbDoor.ConvertDoorToItem(door);
            // The item name gets the kind prefix, so Main Entry becomes (Door) Main Entry, and the
            // plain name is not stored as a Name property. On the way back the prefix is stripped,
            // giving Main Entry again.
            Assert.Equal("(Door) Main Entry", item.Name);
            Assert.False(item.Properties.ContainsKey("Name"));
            Assert.False(item.Properties.ContainsKey("GPF1"));
            Assert.Equal(PelviTiaDefinition.PelviTiaKind, item.FQID.Kind);

            // A property that does not parse as a number comes back as null rather than throwing.
            item.Properties["OpenTimeADA"] = "not a number";
            SaltoDbDoor back = SaltoDbDoor.ConvertItemToDoor(item);
            Assert.Equal("D9", back.ExtDoorID);
            Assert.Equal("Main Entry", back.Name);
            Assert.Equal(42, back.BatteryStatus);
            Assert.Equal(5, back.OpenTime);
            Assert.Equal(true, back.AuditOnKeys);
            Assert.Null(back.OpenTimeADA);
            Assert.Equal("cam", back.Camera1);

            // Copying onto an existing item sets its Name to the plain name, here Main Entry
            // without the prefix. Properties it does not write, such as GPF1, are left in place.
            Item existing = new Item { Name = "old", Properties = { ["GPF1"] = "kept" } };
            SaltoDbDoor.CopyPropertiesToItem(door, existing);
            Assert.Equal("Main Entry", existing.Name);
            Assert.Equal("kept", existing.Properties["GPF1"]);
            Assert.Equal("D9", existing.Properties["ExtDoorID"]);
        }

        [Fact]
        public void LockerAndRoomConvertWithTheirPrefixes()
        {
            Item locker = SaltoDbLocker.ConvertLockerToItem(new SaltoDbLocker { ExtDoorID = "L1", Name = "A1", BatteryStatus = 7 });
            Assert.Equal("(Locker) A1", locker.Name);
            SaltoDbLocker lockerBack = SaltoDbLocker.ConvertItemToLocker(locker);
            Assert.Equal("A1", lockerBack.Name);
            // Converting the returned locker again gives (Locker) A1 and not a doubled prefix,
            // since the prefix was stripped on the way back.
            Assert.Equal("(Locker) A1", SaltoDbLocker.ConvertLockerToItem(lockerBack).Name);
            Assert.Equal(7, lockerBack.BatteryStatus);

            Item room = SaltoDbRoom.ConvertRoomToItem(new SaltoDbRoom { ExtDoorID = "R1", Name = "101" });
            Assert.Equal("(Room) 101", room.Name);
            Assert.Equal("101", SaltoDbRoom.ConvertItemToRoom(room).Name);
            Assert.Equal("R1", SaltoDbRoom.ConvertItemToRoom(room).ExtDoorID);
        }

        [Fact]
        public void CopyFieldsToSkipsTheKeyAndNulls()
        {
            SaltoDbDoor target = new SaltoDbDoor { ExtDoorID = "T", Name = "Target", Description = "kept" };
            // Worked case: target T, Target, kept plus source S, Source, battery 3 gives T,
            // Source, kept, 3. The key ExtDoorID is not overwritten, and the source's null
            // Description leaves the target's value.
            new SaltoDbDoor { ExtDoorID = "S", Name = "Source", BatteryStatus = 3 }.CopyFieldsTo(target);
            Assert.Equal("T", target.ExtDoorID);
            Assert.Equal("Source", target.Name);
            Assert.Equal("kept", target.Description);
            Assert.Equal(3, target.BatteryStatus);

            SaltoDbLocker locker = new SaltoDbLocker { ExtDoorID = "T", Name = "Target" };
            new SaltoDbLocker { ExtDoorID = "S", Name = "Source" }.CopyFieldsTo(locker);
            Assert.Equal("T", locker.ExtDoorID);
            Assert.Equal("Source", locker.Name);

            SaltoDbUser user = new SaltoDbUser { ExtUserID = "U1", FirstName = "Ana", PhoneNumber = "kept", GPF1 = "not copied" };
            // For users the key is ExtUserID. GPF1 keeps the target's value although the source
            // sets one, so not every member is copied.
            new SaltoDbUser { ExtUserID = "U2", FirstName = "Bea", GPF1 = "no XmlElement" }.CopyFieldsTo(user);
            Assert.Equal("U1", user.ExtUserID);
            Assert.Equal("Bea", user.FirstName);
            Assert.Equal("kept", user.PhoneNumber);
            Assert.Equal("not copied", user.GPF1);
        }

        [Fact]
        public void UsersAreTheSameByExtUserIdAndNamedWithTheirTitle()
        {
            // Users compare equal by ExtUserID alone despite different first names, and a user
            // without an id is unequal even to itself.
            Assert.Equal(new SaltoDbUser { ExtUserID = "U1", FirstName = "A" }, new SaltoDbUser { ExtUserID = "U1", FirstName = "B" });
            SaltoDbUser noId = new SaltoDbUser();
            Assert.False(noId.Equals(noId));
            Assert.Equal("Dr Ana Lee", new SaltoDbUser { Title = "Dr", FirstName = "Ana", LastName = "Lee" }.ToString());
            // An empty title is dropped together with its space.
            Assert.Equal("Ana Lee", new SaltoDbUser { Title = "", FirstName = "Ana", LastName = "Lee" }.ToString());
        }

        [Fact]
        public void AuditEntryParsesFromXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<SaltoDBAuditTrailEvent><EventID>17</EventID><EventDateTime>2026-03-04T05:06:07</EventDateTime>" +
                        "<Operation>-1003000</Operation><IsExit>1</IsExit><DoorID>D1</DoorID><SubjectType>SoftwareOperator</SubjectType>" +
                        "<SubjectID>op</SubjectID></SaltoDBAuditTrailEvent>");
            // EventID fills InternalEventId, not EventId. IsExit reads the text 1 as true, while
            // the text true gives false below. SubjectType accepts a name or a number, and 0 gives
            // CardHolder.
            SaltoAuditEntry entry = SaltoAuditEntry.ParseFromXmlNode(doc.DocumentElement);
            Assert.Equal(17, entry.InternalEventId);
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), entry.EventDate);
            Assert.Equal(-1003000, entry.Operation);
            Assert.True(entry.IsExit);
            Assert.Equal("D1", entry.DoorId);
            Assert.Equal(SaltoSubjectType.SoftwareOperator, entry.SubjectType);
            Assert.Equal("op", entry.SubjectId);

            doc.DocumentElement.SelectSingleNode("IsExit").InnerText = "true";
            doc.DocumentElement.SelectSingleNode("SubjectType").InnerText = "0";
            entry = SaltoAuditEntry.ParseFromXmlNode(doc.DocumentElement);
            Assert.False(entry.IsExit);
            Assert.Equal(SaltoSubjectType.CardHolder, entry.SubjectType);

            doc.DocumentElement.RemoveChild(doc.DocumentElement.SelectSingleNode("DoorID"));
            // Without a DoorID element the parse throws NullReferenceException instead of leaving
            // DoorId empty.
            Assert.Throws<NullReferenceException>(() => SaltoAuditEntry.ParseFromXmlNode(doc.DocumentElement));
        }

        [Fact]
        public void AuditEntrySerializeFormKeepsTheSubjectTypeAsNumber()
        {
            SaltoAuditEntry entry = new SaltoAuditEntry { EventId = 3, Operation = -1003004, SubjectType = SaltoSubjectType.SoftwareOperator, DoorName = "End Emergency", User = new SaltoDbUser { ExtUserID = "U" } };
            // The serialize form stores SubjectType as its int value, and SaltoEntry builds a new
            // entry from it. The User reference is carried across rather than copied, so both
            // entries share one user object.
            SaltoAuditEntrySerialize serialized = new SaltoAuditEntrySerialize(entry);
            Assert.Equal((int)SaltoSubjectType.SoftwareOperator, serialized.SubjectType);
            SaltoAuditEntry back = serialized.SaltoEntry;
            Assert.NotSame(entry, back);
            Assert.Equal(SaltoSubjectType.SoftwareOperator, back.SubjectType);
            Assert.Equal(-1003004, back.Operation);
            Assert.Equal("End Emergency", back.DoorName);
            Assert.Same(entry.User, back.User);
            // Casting the operation code to SaltoOperation gives the member described as End of
            // emergency, while the entry's DoorName reads End Emergency.
            Assert.Equal("End of emergency", ((SaltoOperation)back.Operation).ToDescriptionString());
        }
    }
}
