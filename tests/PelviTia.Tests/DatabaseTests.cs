/*
 * Exercises the plug-in's database jobs end to end. Each test seeds rows directly through a
 * SaltoDbContext, sends a request on the message bus through the shared PluginsFixture, and then
 * checks the answer or the stored rows. Every key carries a per-instance random prefix, and
 * results are filtered by it, so rows left by earlier runs or other tests do not disturb the
 * assertions. Audit and item queries go through the fixture's licence-holding helper. The last
 * test talks to the SQL endpoint directly with SqlClient.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using PelviTia.Admin;
using PelviTia.Background;
using PelviTia.Data;
using VideoOS.Platform.Messaging;
using Xunit;

namespace PelviTia.Tests
{
    /// <summary>
    /// The database jobs through the bus, against the SQL Server stand-in in front of PostgreSQL (stubs/start.sh).
    /// </summary>
    [Collection("Plug-ins")]
    public class DatabaseTests
    {
        private readonly PluginsFixture _plugins;
        /// <summary>
        /// The first eight hex characters of a new GUID. xUnit builds a new instance for each test,
        /// so every test gets its own prefix for user ids, last names and door ids.
        /// </summary>
        private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 8);

        public DatabaseTests(PluginsFixture plugins)
        {
            _plugins = plugins;
        }

        /// <summary>
        /// Inserts and commits the user in its own context so the plug-in, reading through its own
        /// connection, can see it. Both ExtUserID and LastName get the prefix, so among this run's
        /// rows the sort on last name depends only on the given suffixes. A null connection string
        /// means the configured database.
        /// </summary>
        private SaltoDbUser AddUser(string id, string first, string last, byte[] photo, string connectionString = null)
        {
            var user = new SaltoDbUser { ExtUserID = _run + id, FirstName = first, LastName = _run + last, Photo = photo, PhoneNumber = "1" };
            using (var context = PluginsFixture.Database(connectionString))
            {
                context.Users.Add(user);
                context.SaveChanges();
            }
            return user;
        }

        [Fact]
        public void CardholderListIsSortedWithoutPhotosAndMayComeFromAnotherDatabase()
        {
            AddUser("b", "Bea", "Zulu", new byte[] { 1 });
            AddUser("a", "Ana", "Alpha", new byte[] { 2 });
            AddUser("c", "Cid", "Alpha", null);
            // Keeps the configured connection string and swaps only the catalog, giving a second
            // database on the same server. The user added there must not show up in the default
            // list.
            string archive = Utility.SQL_CONNECTION_STRING().Replace("Initial Catalog=pelvitia", "Initial Catalog=pelvitia_archive");
            AddUser("x", "Xia", "Archive", new byte[] { 3 }, archive);

            var users = (SaltoDbUser[])_plugins.Ask(new Message("Ixrivo.Salto.RequestUsers"), "Ixrivo.Salto.ResponseUsers").Data;
            // The expected order is a, c, b because users are sorted by last name, then first
            // name: Alpha/Ana and Alpha/Cid come before Zulu/Bea. Rows from other runs are dropped
            // by the prefix filter before comparing.
            Assert.Equal(new[] { _run + "a", _run + "c", _run + "b" }, users.Where(x => x.ExtUserID.StartsWith(_run)).Select(x => x.ExtUserID));
            // Two of the users have stored photos, yet the list carries none. Photos are fetched
            // one at a time through RequestPhoto instead.
            Assert.All(users, x => Assert.Null(x.Photo));

            // A connection string passed as message data switches the query to that database, so
            // only the archived user matches the prefix.
            var archived = (SaltoDbUser[])_plugins.Ask(new Message("Ixrivo.Salto.RequestUsers", archive), "Ixrivo.Salto.ResponseUsers").Data;
            Assert.Equal(new[] { _run + "x" }, archived.Where(x => x.ExtUserID.StartsWith(_run)).Select(x => x.ExtUserID));
            // Only the database is taken from the request: the server stays the configured one.
            var otherServer = (SaltoDbUser[])_plugins.Ask(new Message("Ixrivo.Salto.RequestUsers", archive.Replace(",14330", ",14331")), "Ixrivo.Salto.ResponseUsers").Data;
            Assert.Equal(new[] { _run + "x" }, otherServer.Where(x => x.ExtUserID.StartsWith(_run)).Select(x => x.ExtUserID));
        }

        [Fact]
        public void PhotoIsAnsweredAndSaved()
        {
            SaltoDbUser user = AddUser("p", "Pia", "Photo", new byte[] { 9, 8, 7 });
            // The answer is a pair of byte arrays: first the UTF-8 bytes of the requested
            // ExtUserID, then the stored photo.
            var answer = (byte[][])_plugins.Ask(new Message("Ixrivo.Salto.RequestPhoto", user.ExtUserID), "Ixrivo.Salto.ResponsePhoto").Data;
            Assert.Equal(user.ExtUserID, Encoding.UTF8.GetString(answer[0]));
            Assert.Equal(new byte[] { 9, 8, 7 }, answer[1]);

            // An id with no row still gets an answer, with an empty photo array rather than no
            // message.
            var unknown = (byte[][])_plugins.Ask(new Message("Ixrivo.Salto.RequestPhoto", _run + "nobody"), "Ixrivo.Salto.ResponsePhoto").Data;
            Assert.Empty(unknown[1]);

            // Builds 20000 bytes with values wrapping through 0..255. This is far larger than the
            // photos above and checks that a longer blob is stored whole.
            byte[] photo = Enumerable.Range(0, 20000).Select(x => (byte)x).ToArray();
            // The update uses the same two-array shape as the photo answer. No reply is awaited,
            // and the row is read back straight after the send.
            TestHost.Bus.TransmitMessage(new Message("Ixrivo.Salto.UpdatePhoto", new[] { Encoding.UTF8.GetBytes(user.ExtUserID), photo }), null, null, null);
            using (var context = PluginsFixture.Database())
            {
                Assert.Equal(photo, context.Users.Single(x => x.ExtUserID == user.ExtUserID).Photo);
            }
        }

        [Fact]
        public void UserTextIsUpdatedOnlyFromFourValues()
        {
            SaltoDbUser user = AddUser("t", "Tom", "Text", null);
            // Four values in order: ExtUserID, phone number, GPF1, GPF2.
            TestHost.Bus.TransmitMessage(new Message("Ixrivo.Salto.UpdateUser", new[] { user.ExtUserID, "555-0100", "gpf one", "gpf two" }), null, null, null);
            // A three-value message must change nothing. After both sends the fields still hold
            // the first message's values, and "ignored" never reaches PhoneNumber.
            TestHost.Bus.TransmitMessage(new Message("Ixrivo.Salto.UpdateUser", new[] { user.ExtUserID, "ignored", "x" }), null, null, null);
            using (var context = PluginsFixture.Database())
            {
                SaltoDbUser saved = context.Users.Single(x => x.ExtUserID == user.ExtUserID);
                Assert.Equal("555-0100", saved.PhoneNumber);
                Assert.Equal("gpf one", saved.GPF1);
                Assert.Equal("gpf two", saved.GPF2);
            }
        }

        [Fact]
        public void AuditQueryFiltersAndAnswersOnlyBehindTheLicence()
        {
            string door = _run + "D";
            SaltoDbUser user = AddUser("u", "Una", "Audit", null);
            using (var context = PluginsFixture.Database())
            {
                context.AuditEntries.Add(new SaltoAuditEntry { DoorId = door, EventDate = DateTime.UtcNow.AddMinutes(-2), Operation = (int)SaltoOperation.DoorOpenedByOperator, SubjectType = SaltoSubjectType.SoftwareOperator, SubjectName = "operator" });
                context.AuditEntries.Add(new SaltoAuditEntry { DoorId = door, EventDate = DateTime.UtcNow.AddMinutes(-1), Operation = (int)SaltoOperation.DoorClosedByOperator, SubjectType = SaltoSubjectType.CardHolder, SubjectId = user.ExtUserID, SubjectName = "Una Audit" });
                // This entry is the newest, yet it is absent from every expected result below, so
                // the query leaves it out. It also has no SubjectId.
                context.AuditEntries.Add(new SaltoAuditEntry { DoorId = door, EventDate = DateTime.UtcNow, Operation = 1000, SubjectType = SaltoSubjectType.CardHolder, SubjectName = "Una Audit" });
                context.SaveChanges();
            }

            // With the flag cleared the request gets no answer. The two-second timeout keeps the
            // wait short, and Ask returns null.
            IxrivoSaltoItemUpdater.SaltoLicenceValid = false;
            Assert.Null(_plugins.Ask(new Message("Ixrivo.Salto.RequestAudit", new AuditRequest { DoorId = door }), "Ixrivo.Salto.ResponseAudit", 2));

            // Licensed keeps setting the flag back to true and resends each second until an answer
            // arrives, because the licence thread may clear the flag again.
            var entries = (SaltoAuditEntrySerialize[])_plugins.Licensed(new Message("Ixrivo.Salto.RequestAudit", new AuditRequest { DoorId = door }), "Ixrivo.Salto.ResponseAudit").Data;
            // Results are newest first: the closed entry from one minute ago comes before the
            // opened entry from two minutes ago.
            Assert.Equal(new[] { (int)SaltoOperation.DoorClosedByOperator, (int)SaltoOperation.DoorOpenedByOperator }, entries.Select(x => x.Operation));
            // The cardholder entry is joined to its user by SubjectId, and that user comes without
            // a photo.
            Assert.Equal(user.ExtUserID, entries[0].User.ExtUserID);
            Assert.Null(entries[0].User.Photo);

            // Lower-case "una" still matches "Una Audit", so the name filter ignores case. The
            // operator entry's subject name does not match.
            var byName = (SaltoAuditEntrySerialize[])_plugins.Licensed(new Message("Ixrivo.Salto.RequestAudit", new AuditRequest { DoorId = door, CardholderName = "una" }), "Ixrivo.Salto.ResponseAudit").Data;
            Assert.Equal(new[] { (int)SaltoOperation.DoorClosedByOperator }, byName.Select(x => x.Operation));
            // Filtering by event type leaves only the opened entry, whose subject is the software
            // operator.
            var byType = (SaltoAuditEntrySerialize[])_plugins.Licensed(new Message("Ixrivo.Salto.RequestAudit", new AuditRequest { DoorId = door, EventType = SaltoOperation.DoorOpenedByOperator }), "Ixrivo.Salto.ResponseAudit").Data;
            Assert.Equal("operator", byType.Single().SubjectName);
        }

        [Fact]
        public void ItemStateListsUsersDoorsLockersAndRoomsAsXml()
        {
            SaltoDbUser user = AddUser("i", "Ida", "Items", null);
            using (var context = PluginsFixture.Database())
            {
                context.Doors.Add(new SaltoDbDoor { ExtDoorID = _run + "D", Name = "Door " + _run });
                context.Lockers.Add(new SaltoDbLocker { ExtDoorID = _run + "L", Name = "Locker " + _run });
                context.HotelRooms.Add(new SaltoDbRoom { ExtDoorID = _run + "R", Name = "Room " + _run });
                context.SaveChanges();
            }
            // Item lists come behind the licence gate as four lists in a fixed order: users,
            // doors, lockers, hotel rooms.
            var lists = (List<string>[])_plugins.Licensed(new Message("Ixrivo.Salto.RequestItems"), "Ixrivo.Salto.ResponseItems").Data;
            Assert.Equal(4, lists.Length);
            // Each entry is an XML string whose root element names the type. The check looks for
            // that tag together with the prefixed id.
            Assert.Contains(lists[0], x => x.Contains("<SaltoDBUser") && x.Contains(user.ExtUserID));
            Assert.Contains(lists[1], x => x.Contains("<SaltoDBDoor") && x.Contains(_run + "D"));
            Assert.Contains(lists[2], x => x.Contains("<SaltoDBLocker") && x.Contains(_run + "L"));
            Assert.Contains(lists[3], x => x.Contains("<SaltoDBHotelRoom") && x.Contains(_run + "R"));
        }

        [Fact]
        public void StandInReportsErrorsAndRollsBack()
        {
            // Talks to the configured endpoint directly with SqlClient, bypassing the plug-in, to
            // check that errors and transactions behave as a SQL Server client expects.
            using (var connection = new SqlConnection(Utility.SQL_CONNECTION_STRING()))
            {
                connection.Open();
                var error = Assert.Throws<SqlException>(() => new SqlCommand("SELECT * FROM [dbo].[NoSuchTable]", connection).ExecuteScalar());
                // 208 is SQL Server's error number for an invalid object name.
                Assert.Equal(208, error.Number);

                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    var insert = new SqlCommand("INSERT [dbo].[SaltoDbDoors]([ExtDoorID], [BatteryStatus]) VALUES (@0, @1)", connection, transaction);
                    insert.Parameters.AddWithValue("@0", _run + "rolled back");
                    insert.Parameters.AddWithValue("@1", 5);
                    Assert.Equal(1, insert.ExecuteNonQuery());
                    // Running the same insert a second time inside the transaction must fail. The
                    // rollback below then undoes the first insert as well.
                    Assert.Throws<SqlException>(() => insert.ExecuteNonQuery());
                    transaction.Rollback();
                }
                var count = new SqlCommand("SELECT COUNT(*) FROM [dbo].[SaltoDbDoors] WHERE [ExtDoorID] = @0", connection);
                count.Parameters.AddWithValue("@0", _run + "rolled back");
                // This count runs outside the transaction. A result of zero rows shows that the
                // rollback removed the successful insert too.
                Assert.Equal(0, count.ExecuteScalar());
            }
        }
    }
}
