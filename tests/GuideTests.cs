/*
 * Tests for the guidance built on top of normalized snapshots. They check which hardware records
 * HardwareGuide keeps, the urgent advice from IncidentGuide, how BlueScreenReview matches a
 * reported time, how TechnicianHistory merges restart rows, and the local time rules in
 * ReviewRangePicker. Most tests build a live snapshot around At with Case and read the text each
 * helper returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static CrashCart.Tests.EvidenceFiles;

namespace CrashCart.Tests
{
    /// <summary>
    /// Hardware evidence selection, the priority action, the blue screen review, the technician
    /// history and the range picker's time rules.
    /// </summary>
    public class GuideTests
    {
        static readonly DateTimeOffset At = new DateTimeOffset(2026, 2, 10, 8, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// The checks pass through Rules.Normalize, as they would before an assessment, with a
        /// window from -30 to +10 minutes.
        /// </summary>
        static Snapshot Case(params Check[] checks) { return Rules.Normalize(Window("live", At.AddMinutes(-30), At.AddMinutes(10), checks)); }

        [Fact]
        public void HardwareSelectionDropsConflictsAndKeepsTheMostSeriousFifty()
        {
            var notes = new List<string>();
            // 45 hardware18 rows (records 100 to 144) and 8 older hardware19 rows (200 to 207),
            // plus two rows of different types that share record 300: 55 rows in all.
            var rows = Enumerable.Range(0, 45).Select(i => Record("hardware18", At.AddSeconds(-i), 100 + i))
                .Concat(Enumerable.Range(0, 8).Select(i => Record("hardware19", At.AddSeconds(-60 - i), 200 + i)))
                .Concat(new[] { Record("hardware1", At.AddMinutes(-5), 300), Record("hardware47", At.AddMinutes(-5), 300) });
            List<Observation> kept = HardwareGuide.SelectEvidence(rows, notes.Add);
            // The pair sharing record 300 is dropped as a conflict, which leaves 53. All 45
            // hardware18 rows are kept, so 5 of the 8 hardware19 rows fill the 50 places.
            Assert.Equal(50, kept.Count);
            Assert.Equal(45, kept.Count(e => e.type == "hardware18"));
            Assert.DoesNotContain(kept, e => e.@ref == 300);
            // Each note is reported once, in this order.
            Assert.Equal(new[] { HardwareGuide.Conflict, HardwareGuide.FewerCorrected }, notes);
            // The kept rows are ordered newest first by an ordinal comparison of the timeUtc
            // strings.
            Assert.Equal(kept.OrderByDescending(e => e.timeUtc, StringComparer.Ordinal).ToList(), kept);
        }

        [Fact]
        public void PriorityActionPrefersUrgentStorageThenFatalHardware()
        {
            Check block = Source("DiskBlock", Record("badBlock", At, 1)), ntfs = Source("FileSystem", Record("ntfs", At, 2));
            // When both storage sources have records, one message names both of them.
            Assert.StartsWith("Bad block (Disk 7) and File system error (NTFS 55). Check your backup", IncidentGuide.PriorityAction(Case(block, ntfs)));
            Assert.StartsWith("File system error (NTFS 55). Verify a separate backup", IncidentGuide.PriorityAction(Case(ntfs)));
            Assert.StartsWith("Fatal hardware error (WHEA 18). Save your work and back up", IncidentGuide.PriorityAction(Case(Source("WHEA", Record("hardware18", At, 3), Record("hardware19", At, 4)))));
            // Only hardware19 records give no priority action.
            Assert.Null(IncidentGuide.PriorityAction(Case(Source("WHEA", Record("hardware19", At, 4)))));
        }

        [Fact]
        public void BlueScreenReviewDescribesTheClosestStopError()
        {
            // Records at +2 and -4 minutes are both within five minutes. The closer one, record
            // 11, is described, and having two of them adds the "Several stop errors" sentence.
            BlueScreenReview near = BlueScreenReview.From(Case(Source("BugCheck", Record("bugcheck", At.AddMinutes(2), 11, 0x50), Record("bugcheck", At.AddMinutes(-4), 10, 0x50))), At);
            Assert.Equal("The closest Windows stop error (record 11) was within five minutes of the reported blue screen. Its stop code was 0x00000050. Several stop errors fall in that interval. Timing alone cannot identify the cause.", near.Observation);
            Assert.StartsWith("Ask a technician to compare the individual records", near.Next);

            // A 0x50 bugcheck and a 0x9f unclean shutdown in the same interval are reported as
            // differing codes.
            BlueScreenReview mixed = BlueScreenReview.From(Case(Source("BugCheck", Record("bugcheck", At.AddMinutes(1), 11, 0x50)), Source("KernelPower", Record("unclean", At.AddMinutes(3), 12, 0x9f))), At);
            Assert.Contains("Nearby codes differ. Keep the records separate.", mixed.Observation);

            BlueScreenReview far = BlueScreenReview.From(Case(Source("BugCheck", Record("bugcheck", At.AddMinutes(-20), 9, 0x50))), At);
            Assert.Equal("No Windows stop error was found within five minutes of the reported blue screen. This cannot rule out a crash. Compare the time of the more distant stop error separately.", far.Observation);
            // With no checks at all, the review reports an incomplete check instead of "nothing
            // found".
            Assert.StartsWith("The Windows crash check was incomplete.", BlueScreenReview.From(Case(), At).Observation);
        }

        [Fact]
        public void HistoryMergesRestartRowsOnceAndDetailsARecord()
        {
            Snapshot snapshot = Window("live", At.AddMinutes(-30), At.AddMinutes(10),
                Source("KernelPower", Record("unclean", At, 7, 0x9f)), Source("Display", Record("display", At.AddMinutes(-2), 5)));
            // The stub query ignores the range and returns three rows. The 41 row matches the
            // KernelPower record at At with code 0x9f.
            snapshot.Restarts = RestartReview.Range(At.AddMinutes(-30), At.AddMinutes(10), (a, b) => new[] {
                new RestartReview.Row(41, At, null, 0x9f), new RestartReview.Row(1001, At.AddMinutes(1), null, 0x9f), new RestartReview.Row(12, At.AddSeconds(-30)) });
            TechnicianHistory history = TechnicianHistory.From(snapshot);
            // Newest first: the 1001 row at +1 minute, the KernelPower record merged with its 41
            // row at At, the 12 row at -30 seconds and the display record at -2 minutes.
            Assert.Equal(new[] { "Windows stop error (1001)", "Unexpected shutdown", "Windows startup (12)", "Display recovery" }, history.Events.Select(e => e.Label));
            Assert.StartsWith("4 records  ·  3/15 checks complete  ·  Limited coverage", history.Summary);
            string[] details = history.Details(history.Events[1]).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Two records carry 0x9F: the KernelPower record and the 1001 row.
            Assert.Equal("Full window  ·  1 KernelPower record (limited coverage)  ·  2 records with 0x0000009F", details[1]);
            // The closest record of another type is the startup row, 30 seconds before the
            // selected record.
            Assert.Equal("Nearest other type  ·  Windows startup (12), 30s earlier. Verify the link separately.", details[2]);
            Assert.StartsWith("This can mark the next boot. 0x0000009F", details[3]);
            Assert.Equal("Select a record to inspect it.", history.Details(null));
        }

        [Fact]
        public void RangeTimesNeedAnOccurrenceAtFallBackAndRefuseBadRanges()
        {
            // A UTC-5 zone that moves forward one hour on the second Sunday of March and back on
            // the first Sunday of November, at 02:00. In 2026 those are March 8 and November 1.
            TimeZoneInfo zone = TimeZoneInfo.CreateCustomTimeZone("Test Eastern", TimeSpan.FromHours(-5), "Test Eastern", "Test Eastern", "Test Eastern Daylight",
                new[] { TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), TimeSpan.FromHours(1),
                    TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 2, DayOfWeek.Sunday),
                    TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 1, DayOfWeek.Sunday)) });
            var now = new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.FromHours(-5));
            DateTime repeated = new DateTime(2026, 11, 1, 1, 30, 0);
            DateTimeOffset first, last;
            // 01:30 on November 1 happens twice. An occurrence argument of -1 makes no choice, so
            // Start is refused.
            Assert.Equal("Choose the first or second occurrence for Start.", ReviewRangePicker.ResolveTimes(repeated, -1, repeated.AddMinutes(10), 0, zone, now, out first, out last));
            // Start 01:45 as the first occurrence is 05:45 UTC, and End 01:35 as the second is
            // 06:35 UTC, so End comes later although its clock time is earlier.
            Assert.Null(ReviewRangePicker.ResolveTimes(repeated.AddMinutes(15), 0, repeated.AddMinutes(5), 1, zone, now, out first, out last));
            Assert.Equal(TimeSpan.FromHours(-4), first.Offset);
            // End is stretched to the last tick of its minute, 01:35:59.9999999.
            Assert.Equal(new DateTimeOffset(2026, 11, 1, 1, 35, 59, TimeSpan.FromHours(-5)).AddTicks(9999999), last);
            // 02:30 on March 8 does not exist in this zone.
            Assert.Equal("Start falls in a skipped hour. Choose another time.", ReviewRangePicker.ResolveTimes(new DateTime(2026, 3, 8, 2, 30, 0), -1, repeated, 0, zone, now, out first, out last));
            // Start as the second 01:30 is 06:30 UTC, and End as the first is 05:30 UTC, so End
            // falls before Start.
            Assert.Equal("End is before Start. Check both dates and times.", ReviewRangePicker.ResolveTimes(repeated, 1, repeated, 0, zone, now, out first, out last));
            // One minute after now is in the future, so the range is refused.
            Assert.Equal("Choose dates and times at or before now.", ReviewRangePicker.ResolveTimes(repeated, 0, now.DateTime.AddMinutes(1), -1, zone, now, out first, out last));
        }
    }
}
