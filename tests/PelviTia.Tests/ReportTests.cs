/*
 * Requests PDF audit reports over the bus through the shared fixture and checks the text that
 * pdftotext extracts. The main test seeds audit entries on a random day with a random run suffix.
 * It builds a ReportRequestObject with empty filter lists and turns on one filter at a time. Other
 * tests check the day and week date helpers, and send a bad request to see the error text come
 * back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PelviTia.Admin;
using PelviTia.Background;
using PelviTia.Data;
using VideoOS.Platform.Messaging;
using Xunit;

namespace PelviTia.Tests
{
    /// <summary>
    /// The PDF audit report through the bus, behind the licence gate; its text is read with pdftotext.
    /// Needs SystemRoot and MONO_IOMAP=all as the README's test command sets them.
    /// </summary>
    [Collection("Plug-ins")]
    public class ReportTests
    {
        private readonly PluginsFixture _plugins;

        public ReportTests(PluginsFixture plugins)
        {
            _plugins = plugins;
        }

        /// <summary>
        /// Writes the PDF to a temporary file and runs pdftotext with "-" as the output, so the
        /// text arrives on standard output. The output is read to the end before waiting for exit,
        /// which stops a full pipe from blocking the process.
        /// </summary>
        private static string PdfText(byte[] pdf)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, pdf);
            var start = new ProcessStartInfo("pdftotext", "\"" + path + "\" -") { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                File.Delete(path);
                return text;
            }
        }

        /// <summary>
        /// Builds a one-day range with every filter list empty. Tests then set one filter flag and
        /// add to its list.
        /// </summary>
        private ReportRequestObject Request(DateTime day)
        {
            return new ReportRequestObject
            {
                FromDate = day, ToDate = day,
                selectedUsers = new List<SaltoDbUser>(), selectedDoors = new List<SaltoDbDoor>(), selectedLockers = new List<SaltoDbLocker>(),
                selectedRooms = new List<SaltoDbRoom>(), selectedEventTypes = new List<int>()
            };
        }

        private string Report(ReportRequestObject request)
        {
            // Reports get 60 seconds behind the licence gate, twice the default wait.
            object answer = _plugins.Licensed(new Message("Ixrivo.Salto.RequestReport", request), "Ixrivo.Salto.ResponseReport", 60).Data;
            return PdfText(Assert.IsType<byte[]>(answer));
        }

        [Fact]
        public void ReportHoldsTheEntriesOfTheDateRangeAndFilters()
        {
            // A six-character suffix tags every name and id, so entries from other runs are not
            // counted.
            string run = Guid.NewGuid().ToString("N").Substring(0, 6);
            // The first of a year: the day before it is in another year.
            DateTime day = new DateTime(2000 + new Random().Next(900), 1, 1);
            // A random year from 2000 to 2899 keeps this run's day apart from other runs. The
            // fourth row falls on the previous day, which is in the previous year.
            using (var context = PluginsFixture.Database())
            {
                context.AuditEntries.Add(new SaltoAuditEntry { EventDate = day.AddHours(9), DoorId = "A" + run, DoorName = "DoorA" + run, SubjectType = SaltoSubjectType.CardHolder, SubjectId = "UA" + run, SubjectName = "Ann" + run, Operation = -1003000 });
                context.AuditEntries.Add(new SaltoAuditEntry { EventDate = day.AddHours(10), DoorId = "B" + run, DoorName = "DoorB" + run, SubjectType = SaltoSubjectType.CardHolder, SubjectId = "UB" + run, SubjectName = "Bob" + run, Operation = -1003001, IsExit = true });
                context.AuditEntries.Add(new SaltoAuditEntry { EventDate = day.AddHours(11), DoorId = "C" + run, DoorName = "DoorC" + run, SubjectType = SaltoSubjectType.SoftwareOperator, SubjectName = "Op" + run, Operation = -1003002 });
                context.AuditEntries.Add(new SaltoAuditEntry { EventDate = day.AddDays(-1).AddHours(12), DoorId = "A" + run, DoorName = "DoorA" + run, SubjectType = SaltoSubjectType.CardHolder, SubjectId = "UA" + run, SubjectName = "Early" + run, Operation = -1003000 });
                context.SaveChanges();
            }
            // Lists which of the four seeded subject names appear in a report's text, in the fixed
            // order Ann, Bob, Op, Early.
            Func<string, string[]> names = text => new[] { "Ann", "Bob", "Op", "Early" }.Where(x => text.Contains(x + run)).ToArray();

            string all = Report(Request(day));
            // The single-day report leaves out Early, which is dated the day before.
            Assert.Equal(new[] { "Ann", "Bob", "Op" }, names(all));
            Assert.Contains("Door closed by operator", all);
            Assert.Contains("Exit", all);
            // The header shows the chosen day as yyyy-MM-dd.
            Assert.Contains("Selected Date: " + day.ToString("yyyy-MM-dd"), all);

            // Newest first, by time and not by the text of the date.
            ReportRequestObject twoDays = Request(day);
            twoDays.FromDate = day.AddDays(-1);
            string both = Report(twoDays);
            // Sorting the found names by their position in the text gives Op at 11:00, Bob at
            // 10:00, Ann at 9:00, then Early at 12:00 on the day before.
            Assert.Equal(new[] { "Op", "Bob", "Ann", "Early" }, names(both).OrderBy(x => both.IndexOf(x + run)));

            ReportRequestObject cardholder = Request(day);
            cardholder.CardholderFilterIsChecked = true;
            cardholder.selectedUsers.Add(new SaltoDbUser { ExtUserID = "UA" + run });
            // Only Ann's entry has SubjectId "UA" plus the suffix.
            Assert.Equal(new[] { "Ann" }, names(Report(cardholder)));

            ReportRequestObject door = Request(day);
            door.DoorFilterIsChecked = true;
            door.selectedDoors.Add(new SaltoDbDoor { ExtDoorID = "B" + run });
            // The door filter matches on DoorId "B" plus the suffix, which is Bob's door.
            Assert.Equal(new[] { "Bob" }, names(Report(door)));

            ReportRequestObject eventType = Request(day);
            eventType.EventTypeFilterIsChecked = true;
            eventType.selectedEventTypes.Add(-1003002);
            // Only the operator entry has this operation value.
            Assert.Equal(new[] { "Op" }, names(Report(eventType)));
        }

        [Fact]
        public void DayAndWeekStartAtMidnight()
        {
            // Thursday 10 December 2026 at 15:04:05, plus fractional ticks.
            DateTime now = new DateTime(2026, 12, 10, 15, 4, 5).AddTicks(1234567);
            Assert.Equal(new DateTime(2026, 12, 10), now.StartOfDay());
            // With Monday as the start of the week, this goes three days back to 7 December, at
            // midnight.
            Assert.Equal(new DateTime(2026, 12, 7), now.StartOfWeek(DayOfWeek.Monday));
            // End of day stops at the last millisecond, 23:59:59.999, not at the last tick.
            Assert.Equal(new DateTime(2026, 12, 10, 23, 59, 59, 999), now.EndOfDay());
        }

        [Fact]
        public void FailedReportAnswersWithTheErrorText()
        {
            // Sending a string instead of a ReportRequestObject makes the report fail. The answer
            // then carries the exception's message text instead of PDF bytes.
            object answer = _plugins.Licensed(new Message("Ixrivo.Salto.RequestReport", "not a report request"), "Ixrivo.Salto.ResponseReport", 60).Data;
            Assert.StartsWith("Object reference not set to an instance of an object", Assert.IsType<string>(answer));
        }
    }
}
