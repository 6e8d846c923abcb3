/*
 * Tests for Home case ZIPs made with CaseHandoff. Each test builds a snapshot and an owner
 * summary, saves the case to a temp ZIP, and opens it in MainForm through FormDriver. It then
 * checks the labels, the findings, the timeline filter and the saved HTML report. The last test
 * edits summary.txt inside the ZIP and expects CaseHandoff.Open to refuse it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static CrashCart.Tests.EvidenceFiles;

namespace CrashCart.Tests
{
    /// <summary>
    /// Home case ZIPs made with CaseHandoff, then opened in the main window.
    /// </summary>
    public class HomeCaseTests
    {
        /// <summary>
        /// The +02:00 offset is the owner's clock, and times are expected back in that offset, such
        /// as 18:40 and 18:43.
        /// </summary>
        static readonly DateTimeOffset Incident = new DateTimeOffset(2026, 5, 4, 18, 40, 0, TimeSpan.FromHours(2));
        const string Heading = "Checked on this PC | " + CaseHandoff.OwnerBrand;

        static string Saved(CaseHandoff handoff)
        {
            string path = TempFile(".zip");
            handoff.Save(path);
            return path;
        }

        static CaseHandoff BlueScreenCase()
        {
            DateTimeOffset startup = Incident.AddMinutes(3);
            Snapshot primary = Window("live", Incident.AddMinutes(-30), Incident.AddMinutes(10),
                Source("BugCheck", Record("bugcheck", Incident.AddMinutes(1), 301, 0x124)),
                Source("KernelPower", Record("unclean", startup, 305, 0x124)));
            Snapshot startupWindow = Window("live", startup.AddMinutes(-5), startup.AddMinutes(5), Source("KernelPower", Record("unclean", startup, 305, 0x124)));
            // The summary suggests replacing a part and contains markup, so it triggers the
            // warning and tests HTML escaping in the report.
            string summary = Heading + "\n\nWhat you reported\nI saw a blue screen (owner's time 18:40)\nThe owner says to <replace> the RAM.";
            // The startup time and its own startup window are passed alongside the primary window.
            return CaseHandoff.Create(primary, BlueScreenReview.Symptom, Incident, startup, startupWindow, summary);
        }

        [Fact]
        public void BlueScreenCaseWithAStartupWindowOpensAndReports()
        {
            string zip = Saved(BlueScreenCase());
            string report = TempFile(".html");
            using (var driver = new FormDriver())
            {
                // The import is asynchronous. Run pumps messages until it finishes and rethrows
                // any failure.
                driver.Run(() => driver.Form.ImportEvidenceFile(zip));
                Assert.Equal("Imported Home case   ·   Awaiting review", driver.Text("stateLabel"));
                Assert.StartsWith("Warning: owner summary disagrees with records or suggests a parts replacement.", driver.Text("homeSummaryText"));
                string findings = driver.Text("findingsText");
                Assert.Contains("The closest Windows stop error (record 301) was within five minutes of the reported blue screen. Its stop code was 0x00000124.", findings);
                Assert.Contains("Separate startup window · Unexpected shutdowns", findings);
                Assert.Equal("Owner's clock: 2026-05-04 18:40 +02:00" + Environment.NewLine + "Startup: 2026-05-04 18:43 +02:00", driver.Text("timeLabel"));
                // The interpretation starts empty and is left for the technician.
                Assert.Equal("", driver.Text("interpretationBox"));

                driver.Find<TextBox>("interpretationBox").Text = "A stop error matches the reported time.";
                driver.Find<TextBox>("nextStepBox").Text = "Run a memory test.";
                driver.Find<CheckBox>("signoffBox").Checked = true;
                // The report is saved only because both text boxes are filled and the sign-off box
                // is checked.
                driver.Form.SaveReviewedReport(report);
            }
            string html = File.ReadAllText(report);
            Assert.Contains("<span>Imported Home case</span>", html);
            Assert.Contains("<strong>Startup time as reported</strong> &middot; 2026-05-04 18:43 +02:00", html);
            Assert.Contains("The owner says to &lt;replace&gt; the RAM.", html);
            Assert.Contains("Startup window coverage and limits", html);

            // A saved copy opens as the same case.
            string copy = TempFile(".zip");
            CaseHandoff.Open(zip).Save(copy);
            // Opening a case and saving it again leaves the evidence JSON unchanged.
            Assert.Equal(CaseHandoff.Open(zip).EvidenceJson, CaseHandoff.Open(copy).EvidenceJson);
        }

        [Fact]
        public void RangeCaseOpensWithTheOwnersRange()
        {
            DateTimeOffset start = Incident.AddHours(-6), end = Incident;
            Snapshot primary = Window("live", start, end, Source("AppHang", Record("hang", Incident.AddHours(-2), 44), Record("hang", Incident.AddHours(-1), 45)));
            // RangeHeading builds the heading that the range case expects at the top of its
            // summary.
            string summary = CaseHandoff.RangeHeading("My PC froze", start, end) + "\nTwo apps stopped responding.";
            string zip = Saved(CaseHandoff.CreateRange(primary, "My PC froze", start, end, summary));
            using (var driver = new FormDriver())
            {
                driver.Run(() => driver.Form.ImportEvidenceFile(zip));
                Assert.StartsWith("Range on the owner's clock", driver.Text("timeLabel"));
                Assert.Contains("Owner-selected range from 2026-05-04 12:40:00 +02:00 through 2026-05-04 18:40:00 +02:00.", driver.Text("findingsText"));
                // Only the AppHang source was given, so 1 of 14 checks is complete.
                Assert.Contains("2 records  ·  1/14 checks complete  ·  Limited coverage. Records may describe different incidents.", driver.Text("findingsText"));
            }
        }

        [Fact]
        public void RestartCaseOpensWithItsRestartRecords()
        {
            // A startup at +3 minutes, two 41 rows with codes 0x9F and 0 (at 3 min 12 s and 3 min
            // 18 s), and a 6008 row reporting a shutdown at +1 minute.
            var rows = new[] {
                new RestartReview.Row(12, Incident.AddMinutes(3)),
                new RestartReview.Row(41, Incident.AddMinutes(3.2), null, 0x9F),
                new RestartReview.Row(41, Incident.AddMinutes(3.3), null, 0),
                new RestartReview.Row(6008, Incident.AddMinutes(3.5), Incident.AddMinutes(1)) };
            // The stub returns the same rows for any range. Match shows a restart was found near
            // the incident.
            RestartReview review = RestartReview.Check(Incident, Incident.AddHours(2), (a, b) => rows);
            Assert.True(review.Match);
            // This record, at 3.3 minutes with code 0, is the same event as the second 41 row. It
            // appears once in the timeline, leaving only the 0x9F row as a separate 41 entry.
            Snapshot primary = Window("live", Incident.AddMinutes(-30), Incident.AddMinutes(10), Source("KernelPower", Record("unclean", Incident.AddMinutes(3.3), 310, 0)));
            string summary = Heading + "\n\nWhat happened\nMy PC restarted unexpectedly (around 18:40)\n\n" + RestartReview.Heading + "\nPrevious shutdown reported by Windows: 18:41";
            CaseHandoff handoff = CaseHandoff.Create(primary, "My PC restarted unexpectedly", Incident, null, null, summary, review);
            // A case carrying a restart review is written as version 6.
            Assert.Equal(6, handoff.Version);
            using (var driver = new FormDriver())
            {
                driver.Run(() => driver.Form.ImportEvidenceFile(Saved(handoff)));
                Assert.Contains("Windows reported an unexpected shutdown near the time you gave.", driver.Text("findingsText"));
                // The record in both the window and the restart check is listed once, and every restart row is listed.
                Assert.Equal(new[] { "Separate check: Unexpected shutdown reported (6008) (1)", "Unexpected shutdown (1)", "Separate check: Unclean restart (41) (1)", "Separate check: Windows startup (12) (1)" },
                    driver.Find<ComboBox>("timelineFilter").Items.Cast<string>().Skip(1));
            }
        }

        [Fact]
        public void EditedSummaryIsRefusedByItsHash()
        {
            string zip = Saved(BlueScreenCase());
            // Updating the archive in place swaps summary.txt for text with another time, while
            // the evidence and its stored hash stay the same.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
            {
                archive.GetEntry("summary.txt").Delete();
                using (var writer = new StreamWriter(archive.CreateEntry("summary.txt").Open()))
                    writer.Write(Heading + "\n\nWhat you reported\nI saw a blue screen (owner's time 18:45)");
            }
            // The mismatch surfaces as an InvalidDataException from Open, before any window is
            // involved.
            Assert.Equal("The readable summary does not match the evidence file. Ask for a fresh export.", Assert.Throws<InvalidDataException>(() => CaseHandoff.Open(zip)).Message);
        }
    }
}
