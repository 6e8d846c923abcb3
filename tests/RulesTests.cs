/*
 * Drives Rules, StopCodeGuide and RestartReview with hand-built evidence. Case wraps checks in a
 * review window around the fixed instant At, and the restart tests pass reader delegates that
 * return fixed rows. Normalize repairs or drops bad input before Assess ranks findings and words
 * the summary. PreviousShutdown is fed event XML text whose time fields have been spliced or cut.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static CrashCart.Tests.EvidenceFiles;

namespace CrashCart.Tests
{
    /// <summary>
    /// The validation and wording rules that every case rests on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// A fixed UTC instant keeps every window and record time in these tests deterministic.
        /// </summary>
        static readonly DateTimeOffset At = new DateTimeOffset(2026, 2, 10, 8, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// The window runs from 30 minutes before At to 10 minutes after, so a record at At + 20
        /// minutes lies outside it.
        /// </summary>
        static Snapshot Case(params Check[] checks) { return Window("imported", At.AddMinutes(-30), At.AddMinutes(10), checks); }

        static Check Check(Snapshot normal, string source) { return normal.checks.Single(c => c.source == source); }

        [Fact]
        public void NormalizeKeepsOnlyValidUniqueObservationsAndSetsStatuses()
        {
            // 10:00 at +02:00 is the same instant as At and carries the same ref 5; of the five
            // records, only one with ref 5 and one with no ref survive.
            Check display = Source("Display",
                Record("display", At, 5),
                new Observation { type = "display", timeUtc = "2026-02-10T10:00:00+02:00", @ref = 5 },
                Record("display", At.AddMinutes(20), 6),
                Record("bugcheck", At, 7),
                Record("display", At.AddMinutes(-1), -3));
            // Update has null events, WHEA has an unknown status, AppHang is supplied twice, and
            // BugCheck is not supplied at all but still appears in the result.
            Snapshot normal = Rules.Normalize(Case(display, new Check { source = "Update", status = "ok", events = null },
                new Check { source = "WHEA", status = "mystery" }, Source("AppHang"), Source("AppHang", Record("hang", At, 9)),
                new Check { source = "AppCrash", status = "denied", events = null }));
            Check shown = Check(normal, "Display");
            Assert.Equal("partial", shown.status);
            Assert.Equal(new long?[] { 5, null }, shown.events.Select(e => e.@ref));
            Assert.Equal("Invalid or inconsistent observation fields were omitted.", shown.detail);
            Assert.Equal("partial", Check(normal, "Update").status);
            Assert.Equal("failed", Check(normal, "WHEA").status);
            Assert.Equal("partial", Check(normal, "AppHang").status);
            Assert.Equal("Duplicate source results were supplied. Unique usable observations were retained.", Check(normal, "AppHang").detail);
            Assert.Equal("denied", Check(normal, "AppCrash").status);
            Assert.Equal("unavailable", Check(normal, "BugCheck").status);
            Assert.Equal(14, normal.checks.Count);
            // A start time without an offset, together with schemaVersion 2, is rejected rather
            // than repaired.
            Assert.Throws<InvalidDataException>(() => Rules.Normalize(new Snapshot { schemaVersion = 2, startUtc = "2026-02-10T08:00:00", endUtc = Stamp(At), collectedUtc = Stamp(At) }));
        }

        [Fact]
        public void AssessOrdersFindingsAndWordsTheSummary()
        {
            // Findings are not ordered by time: the bad block leads, and the display recovery at
            // At comes after the bugcheck finding.
            Assessment result = Rules.Assess(Case(
                Source("Display", Record("display", At, 1)),
                Source("BugCheck", Record("bugcheck", At.AddMinutes(2), 3, 0x50), Record("bugcheck", At, 2, 0xd1)),
                Source("DiskBlock", Record("badBlock", At.AddMinutes(-3), 4)),
                Source("DumpMetadata", Record("dump", At.AddMinutes(4), 0))));
            Assert.Equal(new[] { "Bad block (Disk 7)", "Windows bugcheck recorded", "Display recovery recorded", "Crash dump metadata available" }, result.findings.Select(f => f.title));
            Assert.StartsWith("High priority. Windows reported a bad block.", result.summary);
            // Four sources are supplied, so 10 of the 14 sources are counted as incomplete.
            Assert.Contains("The same review window also includes a stop error, a display recovery and a dump file timestamp. The cause of the reported symptom remains unresolved. Coverage is incomplete for 10 of 14 sources.", result.summary);
            // The bugcheck finding holds codes 0x50 and 0xd1, and the dump record four minutes
            // later is attached as its last evidence.
            Finding crash = result.findings[1];
            Assert.StartsWith("Different codes occurred.", crash.nextStep);
            Assert.Equal("DumpMetadata", crash.evidence.Last().source);
            Assert.Contains("Dump metadata within ten minutes is a candidate for follow-up.", crash.interpretation);

            // There are two unclean shutdown records, one with code 0x9f and one with zero; the
            // nonzero code drives the next step.
            Assessment single = Rules.Assess(Case(Source("KernelPower", Record("unclean", At, 8, 0x9f), Record("unclean", At.AddMinutes(1), 9, 0))));
            Assert.StartsWith("0x0000009F  A device driver was in an invalid power state.", single.nextStep);
            Assert.EndsWith("Windows recorded a bugcheck code of zero in at least one of these shutdown records.", single.findings[0].interpretation);

            // When all 14 sources are present but none has observations, the summary uses the
            // no-matching wording; when no checks are supplied at all, it uses the
            // incomplete-coverage wording.
            Assessment quiet = Rules.Assess(Case(Rules.Normalize(Case()).checks.Select(c => Source(c.source)).ToArray()));
            Assert.Equal("The 14 checks returned no matching observations in the review window. The cause remains unresolved.", quiet.summary);
            Assert.Equal("The available checks returned no usable observations in the review window. The cause remains unresolved. Coverage is incomplete for 14 of 14 sources.", Rules.Assess(Case()).summary);
        }

        [Fact]
        public void StopCodeGuideExplainsKnownCodesAndRefusesInvalidOnes()
        {
            // Codes are printed as 0x followed by eight uppercase hex digits, so 0x1a becomes
            // 0x0000001A.
            Assert.Equal("0x0000001A  Windows detected a serious memory management error. Cause uncertain. Check for repeated memory or hardware errors before drawing conclusions about RAM.", StopCodeGuide.Explain(0x1a));
            Assert.StartsWith("0x00000BAD  This guide has no entry for that code.", StopCodeGuide.Explain(0xbad));
            // Zero and values above 32 bits return null instead of text.
            Assert.Null(StopCodeGuide.Explain(0));
            Assert.Null(StopCodeGuide.Explain(0x100000000L));
        }

        /// <summary>
        /// The reader ignores its range arguments and returns the rows it is given, for a check
        /// from At to three hours later.
        /// </summary>
        static RestartReview Check(params RestartReview.Row[] rows) { return RestartReview.Check(At, At.AddHours(3), (a, b) => rows); }

        [Fact]
        public void RestartCheckMatchesAShutdownNearTheGivenTime()
        {
            DateTimeOffset boot = At.AddMinutes(40);
            // The third value of the 6008 row, At + 3 minutes, lies close to the given time and
            // matches, and the 1001 row supplies code 0x1e.
            RestartReview match = Check(new RestartReview.Row(12, boot), new RestartReview.Row(6008, boot.AddMinutes(1), At.AddMinutes(3)), new RestartReview.Row(1001, boot.AddMinutes(2), null, 0x1e));
            Assert.True(match.Match);
            Assert.Contains("Windows stop error (1001): ", match.Text);
            Assert.Contains("0x0000001E  Low-level system software", match.Text);
            Assert.Equal(new long[] { 0x1e }, match.Codes);

            // At + 12.5 minutes misses a match but counts as nearby, and 12.5 is worded as about
            // 13.
            RestartReview nearby = Check(new RestartReview.Row(12, boot), new RestartReview.Row(6008, boot.AddMinutes(1), At.AddMinutes(12.5)));
            Assert.False(nearby.Match);
            Assert.True(nearby.Nearby);
            Assert.Contains("about 13 minutes after the time you gave.", nearby.Text);

            Assert.StartsWith("No restart near this time. Windows reported a separate stop", Check(new RestartReview.Row(12, boot), new RestartReview.Row(6008, boot.AddMinutes(1), At.AddMinutes(-35))).Text);
            Assert.True(Check().NoBootEvidence);
            Assert.Equal("Windows recorded no restart in the period checked so far.", Check().Text);
            Assert.StartsWith("No unexpected-shutdown report was available near the first startup.", Check(new RestartReview.Row(12, boot)).Text);
        }

        [Fact]
        public void RestartReviewFailsOnTooManyRowsStrayRowsAndReaderErrors()
        {
            Assert.Equal("limit", Check(Enumerable.Range(0, 51).Select(i => new RestartReview.Row(12, At.AddMinutes(i))).ToArray()).Status);
            Assert.Equal("invalid", Check(new RestartReview.Row(12, At.AddMinutes(-1))).Status);
            RestartReview denied = RestartReview.Check(At, At.AddHours(1), (a, b) => { throw new UnauthorizedAccessException(); });
            Assert.Equal("denied", denied.Status);
            Assert.True(denied.NoBootEvidence);
            Assert.Null(RestartReview.Check(At, At, (a, b) => new RestartReview.Row[0]));
        }

        [Fact]
        public void RangeReviewPairsAShutdownWithItsStartup()
        {
            DateTimeOffset boot = At.AddMinutes(40);
            // The rows arrive out of order and the text lists them by time, so the shutdown at At
            // + 1 minute comes before the startup at At + 40.
            RestartReview range = RestartReview.Range(At, At.AddHours(2), (a, b) => new[] {
                new RestartReview.Row(6008, boot.AddMinutes(1), At.AddMinutes(5)), new RestartReview.Row(12, boot), new RestartReview.Row(13, At.AddMinutes(1)) });
            string[] lines = range.Text.Split('\n');
            Assert.EndsWith("Windows shutdown (13)", lines[0].TrimEnd());
            Assert.EndsWith("Windows startup (12)", lines[1].TrimEnd());
            Assert.StartsWith("Windows was last running at ", lines[3]);
            Assert.Equal("Startups and shutdowns", range.EvidenceText().Split('\n')[0].TrimEnd());
            Assert.Equal("No startup or shutdown markers were found in the available records for this range.", RestartReview.Range(At, At.AddHours(2), (a, b) => new RestartReview.Row[0]).Text);
        }

        [Fact]
        public void PreviousShutdownNeedsBothTimesToAgree()
        {
            DateTimeOffset time = At.AddMinutes(-3);
            // Removing the Binary tags leaves the payload text, which here carries the same time
            // in both of its fields.
            string both = EventXml.Shutdown(time).Replace("<Binary>", "").Replace("</Binary>", "");
            Assert.Equal(time, RestartReview.PreviousShutdown(both, TimeZoneInfo.Local));
            // The <Binary> tag is eight characters long, so offset 8 + 32 in the raw XML lines up
            // with offset 32 in the stripped text; the second field is taken from a shutdown one
            // hour later.
            string disagree = both.Substring(0, 32) + EventXml.Shutdown(time.AddHours(1)).Substring(8 + 32, 32);
            Assert.Null(RestartReview.PreviousShutdown(disagree, TimeZoneInfo.Local));
            // 62 characters cannot hold two 32-character fields.
            Assert.Null(RestartReview.PreviousShutdown(both.Substring(0, 62), TimeZoneInfo.Local));
        }
    }
}
