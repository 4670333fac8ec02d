/*
 * Integration tests that drive the running plug-ins through the message bus and check the effects
 * in three places: the access server's own answers, the database rows and the stored configuration
 * items. Each command is posted as a message carrying a door item's FQID or none. The test then
 * waits, on a receiver opened beforehand, for the audit, state or status message the plug-ins send
 * back. Every wait is bounded by the limit passed to Next, WaitFor or HoldLicenceUntil. Being in
 * the Plug-ins collection, these tests share one PluginsFixture and do not run in parallel with
 * each other, so rows and items one test leaves behind are seen by the next.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PelviTia.Admin;
using PelviTia.Background;
using PelviTia.Data;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using Xunit;

namespace PelviTia.Tests
{
    /// <summary>
    /// The access server jobs through the bus and the running plug-ins, against stubs/SaltoServer and its
    /// stubs/SaltoServer/salto.xml (stubs/start.sh). Behind the licence gate: the tests hold the flag.
    /// </summary>
    [Collection("Plug-ins")]
    public class AccessServerTests
    {
        private readonly PluginsFixture _plugins;

        public AccessServerTests(PluginsFixture plugins)
        {
            _plugins = plugins;
        }

        /// <summary>
        /// Looks the door up by its ExtDoorID property among all of the plug-in's door-kind items,
        /// whatever their parent, since a null parent skips the ParentId test. Single fails the
        /// test unless exactly one item matches.
        /// </summary>
        private static Item Door(string extDoorId)
        {
            return Configuration.Instance.GetItemConfigurations(PelviTiaDefinition.PelviTiaPluginId, null, PelviTiaDefinition.PelviTiaKind)
                .Single(x => x.Properties["ExtDoorID"] == extDoorId);
        }

        /// <summary>The server's DoorStatus of a door, asked the way the plug-in asks.</summary>
        private static int ServerDoorStatus(string extDoorId)
        {
            // The request names no door, and the reply is searched for the entry whose DoorID
            // matches. The tests read 2 after an open, 1 after a close or an end of emergency, 3
            // after an evacuation and 4 after a lockdown.
            byte[] answer = SaltoUtility.SendSaltoRequest(SaltoUtility.ServerHost, SaltoUtility.ServerPort, Encoding.UTF8.GetBytes(
                "<RequestCall><RequestName>OnlineDoor.GetOnlineStatusList</RequestName><Params><ExtDoorIDList /></Params></RequestCall>"));
            return (int)XDocument.Parse(Encoding.UTF8.GetString(answer)).Descendants("OnlineDoorStatus")
                .Single(x => (string)x.Element("DoorID") == extDoorId).Element("DoorStatus");
        }

        private static SaltoAuditEntry Post(string messageId, FQID related, string[] data)
        {
            // The receiver is opened before the post because the stub bus delivers on the posting
            // thread, so the audit message can arrive before PostMessage returns and would be
            // missed by a receiver opened afterwards. The licence flag is set on each call because
            // the command is handled only behind it.
            using (var audit = TestHost.Receive("Ixrivo.Salto.AuditEvents"))
            {
                IxrivoSaltoItemUpdater.SaltoLicenceValid = true;
                EnvironmentManager.Instance.PostMessage(new Message(messageId, related, data), related, null);
                Message message = audit.Next(10);
                Assert.NotNull(message);
                // The audit message carries an array, and Single fails unless the command produced
                // exactly one entry.
                return ((SaltoAuditEntry[])message.Data).Single();
            }
        }

        /// <summary>Waits for a sync pass to start after now: each pass first drops the items without ExtDoorID.</summary>
        private static bool SyncPassStarts()
        {
            // A fresh ObjectId and no ExtDoorID property make an item that matches no other and
            // that a sync pass removes.
            var orphan = new Item(new FQID(Configuration.Instance.ServerFQID.ServerId, FolderType.No, PelviTiaDefinition.PelviTiaKind) { ObjectId = Guid.NewGuid() }, "(Door) no id");
            Configuration.Instance.SaveItemConfiguration(PelviTiaDefinition.PelviTiaPluginId, orphan);
            // Gives true once the item is gone, which takes a pass that began after the save. The
            // licence flag is held while waiting, up to the limit of 100.
            return PluginsFixture.HoldLicenceUntil(() => Configuration.Instance.GetItemConfiguration(PelviTiaDefinition.PelviTiaPluginId, PelviTiaDefinition.PelviTiaKind, orphan.FQID.ObjectId) == null, 100);
        }

        [Fact]
        public void SyncStoresTheServersItemsAndUsersAndDropsItemsWithoutDoorId()
        {
            // Three passes start, so two have ended, whatever ran before.
            Assert.True(SyncPassStarts() && SyncPassStarts() && SyncPassStarts());

            using (var context = PluginsFixture.Database())
            {
                // The prefix filters keep the check to the server's test doors and lockers, so
                // other rows in the shared database do not change the expected lists.
                Assert.Equal(new[] { "D001", "D002", "D003" }, context.Doors.Where(x => x.ExtDoorID.StartsWith("D00")).Select(x => x.ExtDoorID).OrderBy(x => x));
                Assert.Equal(new[] { "L001", "L002" }, context.Lockers.Where(x => x.ExtDoorID.StartsWith("L00")).Select(x => x.ExtDoorID).OrderBy(x => x));
                SaltoDbDoor door = context.Doors.Single(x => x.ExtDoorID == "D001");
                Assert.Equal(("Main Entrance", 80, 5, true), (door.Name, door.BatteryStatus, door.OpenTime, door.AuditOnKeys));
                Assert.Equal("S1", context.HotelRooms.Single(x => x.ExtDoorID == "R101").ExtParentHotelSuiteID);
                SaltoDbUser user = context.Users.Single(x => x.ExtUserID == "U001");
                // ToString joins title, first and last name, so Dr, Ana and Lee give Dr Ana Lee.
                Assert.Equal("Dr Ana Lee", user.ToString());
                Assert.Equal(new DateTime(2026, 1, 5, 8, 0, 0), user.UserActivationDate);
                Assert.True(context.Users.Any(x => x.ExtUserID == "U003"));
            }
            // Sync also writes the users into the options stored under UserSettingsGuid. The
            // returned node is parsed again through its OuterXml to query SaltoDBUser elements.
            // Options never saved come back as null, which makes OuterXml throw.
            var users = XDocument.Parse(Configuration.Instance.GetOptionsConfiguration(PelviTiaDefinition.UserSettingsGuid, false).OuterXml)
                .Descendants("SaltoDBUser").Select(x => (string)x.Element("ExtUserID")).ToList();
            Assert.Equal(new[] { "U001", "U002", "U003" }, users.OrderBy(x => x));
        }

        [Fact]
        public void OpenAndCloseDoorCommandTheServerAndAreAudited()
        {
            Item door = Door("D001");
            // For an open, the data holds the message id and then the operator name, which the
            // audit entry reports as SubjectName with a SoftwareOperator subject.
            SaltoAuditEntry opened = Post("Ixrivo.Salto.OpenDoor", door.FQID, new[] { "Ixrivo.Salto.OpenDoor", "tester" });
            Assert.Equal((-1003000, "D001", "Main Entrance", "tester", SaltoSubjectType.SoftwareOperator),
                (opened.Operation, opened.DoorId, opened.DoorName, opened.SubjectName, opened.SubjectType));
            Assert.Equal(2, ServerDoorStatus("D001"));

            SaltoAuditEntry closed = Post("Ixrivo.Salto.CloseDoor", door.FQID, new[] { "Ixrivo.Salto.CloseDoor", "tester" });
            Assert.Equal(-1003001, closed.Operation);
            Assert.Equal(1, ServerDoorStatus("D001"));
            using (var context = PluginsFixture.Database())
            {
                // Both entries are also stored, and ordering by EventId expects the open, posted
                // first, to have the lower id.
                Assert.Equal(new[] { -1003000, -1003001 }, context.AuditEntries.Where(x => x.EventId == opened.EventId || x.EventId == closed.EventId)
                    .OrderBy(x => x.EventId).Select(x => x.Operation).ToArray());
            }
        }

        [Fact]
        public void EmergencyCommandsChangeTheDoorsAndTheBroadcastState()
        {
            using (var state = TestHost.Receive("Ixrivo.Salto.EmergencyState"))
            {
                // Drops one queued state message, waits for the next, and accepts it when its
                // first value is the expected state code and the rest are the listed door ids in
                // any order. WaitFor repeats this until it holds or its limit passes.
                Func<string, string[], bool> broadcast = (expected, doors) =>
                {
                    state.Messages.TryTake(out _);
                    var values = (string[])state.Next(3)?.Data;
                    return values != null && values[0] == expected && values.Skip(1).OrderBy(x => x).SequenceEqual(doors);
                };

                // Emergency commands carry no FQID and list the operator first and then the door
                // ids. The entry's DoorName holds a label for the command rather than a door name.
                SaltoAuditEntry lockdown = Post("Ixrivo.Salto.LockdownClose", null, new[] { "tester", "D002" });
                Assert.Equal((-1003003, "Emergency lockdown", "tester"), (lockdown.Operation, lockdown.DoorName, lockdown.SubjectName));
                Assert.Equal(4, ServerDoorStatus("D002"));
                Assert.True(TestHost.WaitFor(() => broadcast("2", new[] { "D002" }), 10));

                SaltoAuditEntry evacuation = Post("Ixrivo.Salto.LockdownOpen", null, new[] { "tester", "D001" });
                Assert.Equal((-1003002, "Emergency evacuation"), (evacuation.Operation, evacuation.DoorName));
                Assert.Equal(3, ServerDoorStatus("D001"));
                // The broadcast after the evacuation still lists D002 from the lockdown, under
                // code 1, and the end below clears both under code 0.
                Assert.True(TestHost.WaitFor(() => broadcast("1", new[] { "D001", "D002" }), 10));

                SaltoAuditEntry end = Post("Ixrivo.Salto.LockdownEnd", null, new[] { "tester", "D001", "D002" });
                Assert.Equal((-1003004, "End Emergency"), (end.Operation, end.DoorName));
                Assert.Equal(1, ServerDoorStatus("D001"));
                Assert.Equal(1, ServerDoorStatus("D002"));
                Assert.True(TestHost.WaitFor(() => broadcast("0", new string[0]), 10));
            }
        }

        [Fact]
        public void DoorStatusesCarryOnlineStatesAndBatteryLevelsAndWriteTheDoorType()
        {
            using (var statuses = TestHost.Receive("Ixrivo.Salto.DoorStatuses"))
            {
                SaltoOnlineDoorStatus[] last = null;
                // Next(1) may give null when nothing arrives in time, so the last status array
                // seen is kept. The wait ends once one array has D001 at battery level 80 and
                // includes D003, with the licence flag held up to the limit of 150.
                Assert.True(PluginsFixture.HoldLicenceUntil(() =>
                {
                    last = (SaltoOnlineDoorStatus[])statuses.Next(1)?.Data ?? last;
                    return last != null && last.Any(x => x.DoorID == "D001" && x.BatteryLevel == 80) && last.Any(x => x.DoorID == "D003");
                }, 150));
                SaltoOnlineDoorStatus online = last.Single(x => x.DoorID == "D002");
                Assert.Equal((true, 20, 1, 1), (online.Online, online.BatteryLevel, online.DoorType, online.CommStatusInt));
                SaltoOnlineDoorStatus offline = last.Single(x => x.DoorID == "D003");
                Assert.Equal((false, 10, (int)BatteryStatus.VERY_LOW, -1), (offline.Online, offline.BatteryLevel, offline.BatteryStatusInt, offline.DoorTypeInt));
                Assert.Equal((int)BatteryStatus.NORMAL, last.Single(x => x.DoorID == "R101").BatteryStatusInt);
            }
            // The door type is written into the stored item apart from the status message, so the
            // test waits for the OnlineDoorType property before reading it. It is stored as text:
            // 1 for the door D002 and 2 for the locker L001.
            Assert.True(TestHost.WaitFor(() => Door("D002").Properties.ContainsKey("OnlineDoorType"), 10));
            Assert.Equal("1", Door("D002").Properties["OnlineDoorType"]);
            Assert.Equal("2", Door("L001").Properties["OnlineDoorType"]);
        }
    }
}
