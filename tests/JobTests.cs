/*
 * Tests for MainForm's jobs, driven through FormDriver. They import JSON snapshots, both valid
 * ones and ones to refuse, and import an exported XML log into the incident window. They also
 * check that the HTML report is written only after review, with user text escaped, and that New
 * case asks before discarding typed text. Anonymous objects serialized to temp JSON stand in for
 * saved snapshots, so schema and window errors can be tested.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static CrashCart.Tests.EvidenceFiles;

namespace CrashCart.Tests
{
    /// <summary>
    /// The main window's jobs for JSON snapshots, exported XML logs, the report and a new case.
    /// </summary>
    public class JobTests
    {
        static readonly DateTimeOffset Incident = new DateTimeOffset(2026, 5, 4, 18, 40, 0, TimeSpan.Zero);

        /// <summary>
        /// Field names match Snapshot, Check and Observation. The display record carries code 0,
        /// which normalizing should treat as invalid for that type.
        /// </summary>
        static object SnapshotJson(int schema, DateTimeOffset start, DateTimeOffset end)
        {
            return new {
                schemaVersion = schema, origin = "live", startUtc = Stamp(start), endUtc = Stamp(end), collectedUtc = Stamp(end.AddMinutes(2)),
                checks = new[] {
                    new { source = "BugCheck", status = "ok", detail = "", events = new[] {
                        new { type = "bugcheck", timeUtc = Stamp(Incident.AddMinutes(-1)), @ref = 88L, code = 0x50L },
                        new { type = "bugcheck", timeUtc = Stamp(Incident.AddMinutes(-20)), @ref = 80L, code = 0x50L } } },
                    new { source = "Display", status = "ok", detail = "", events = new[] {
                        new { type = "display", timeUtc = Stamp(Incident.AddMinutes(-3)), @ref = 86L, code = 0L } } } } };
        }

        [Fact]
        public void JsonSnapshotOpensAsAnImportedCase()
        {
            string path = Json(SnapshotJson(2, Incident.AddMinutes(-30), Incident.AddMinutes(10)));
            using (var driver = new FormDriver())
            {
                driver.Run(() => driver.Form.ImportEvidenceFile(path));
                Assert.Equal("Imported evidence   ·   Awaiting review", driver.Text("stateLabel"));
                string findings = driver.Text("findingsText");
                Assert.Contains("Windows bugcheck recorded", findings);
                Assert.Contains("Display recovery recorded", findings);
                // Coverage grid columns are read as 0 source, 1 status, 2 record count and 3
                // detail.
                var display = driver.Find<DataGridView>("coverageGrid").Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "Display");
                // A code on a display record is not a stop code, so it is cleared and noted.
                Assert.Equal("partial", display.Cells[1].Value);
                // The omission note is the end of the detail for that row.
                Assert.EndsWith("Invalid or inconsistent observation fields were omitted.", (string)display.Cells[3].Value);

                // Saved again, the snapshot opens as the same case.
                string saved = TempFile(".json");
                // Reading and then saving writes the normalized snapshot. Reopening it must give
                // the same findings text.
                Core.SaveSnapshot(saved, Core.ReadSnapshot(path));
                using (var again = new FormDriver())
                {
                    again.Run(() => again.Form.ImportEvidenceFile(saved));
                    Assert.Equal(findings, again.Text("findingsText"));
                }
            }
        }

        [Fact]
        public void JsonSnapshotWithAnUnsupportedSchemaOrWindowIsRefused()
        {
            using (var driver = new FormDriver())
            {
                string schema3 = Json(SnapshotJson(3, Incident.AddMinutes(-30), Incident.AddMinutes(10)));
                // Run rethrows through GetAwaiter().GetResult(), so the InvalidDataException
                // arrives unwrapped rather than inside an AggregateException.
                Assert.Equal("Open a version 1 or 2 evidence snapshot.", Assert.Throws<InvalidDataException>(() => driver.Run(() => driver.Form.ImportEvidenceFile(schema3))).Message);
                string backwards = Json(SnapshotJson(2, Incident.AddMinutes(10), Incident.AddMinutes(-30)));
                Assert.StartsWith("The snapshot requires an increasing time window", Assert.Throws<InvalidDataException>(() => driver.Run(() => driver.Form.ImportEvidenceFile(backwards))).Message);
                // Both refused imports leave the window in its new-case state.
                Assert.Equal("New assessment", driver.Text("stateLabel"));
            }
        }

        [Fact]
        public void ExportedXmlLogFillsTheChecksInTheWindow()
        {
            // One file mixes System and Application events. The KernelPower record from three
            // hours earlier should fall outside the window built around the incident.
            string path = EventXml.Write(TempFile(".xml"),
                EventXml.Event("System", "Microsoft-Windows-Kernel-Power", 41, Incident.AddMinutes(2), 501, EventXml.Data("BugcheckCode", "0x9f")),
                EventXml.Event("System", "Microsoft-Windows-Kernel-Power", 41, Incident.AddHours(-3), 470, EventXml.Data("BugcheckCode", "0")),
                EventXml.Event("System", "Ntfs", 55, Incident.AddMinutes(-4), 499),
                EventXml.Event("Application", "Application Error", 1000, Incident.AddMinutes(-6), 61));
            using (var driver = new FormDriver())
            {
                // The incident picker sets the window that the imported records are filtered
                // against.
                driver.Find<DateTimePicker>("incidentPicker").Value = Incident.LocalDateTime;
                driver.Run(() => driver.Form.ImportEvidenceFile(path));
                Assert.Equal("Imported evidence   ·   Awaiting review", driver.Text("stateLabel"));
                var rows = driver.Find<DataGridView>("coverageGrid").Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells[0].Value, r => (int)r.Cells[2].Value);
                Assert.Equal(1, rows["KernelPower"]);
                Assert.Equal(1, rows["FileSystem"]);
                Assert.Equal(1, rows["AppCrash"]);
                // The file has no stop error record, so BugCheck has zero rows.
                Assert.Equal(0, rows["BugCheck"]);
                // The Ntfs record puts a backup check first in the next step.
                Assert.StartsWith("Verify a separate backup", driver.Text("nextStepBox"));
            }
            string other = TempFile(".xml");
            File.WriteAllText(other, "<Report><Event/></Report>");
            // XML whose root is not Events is refused as not being an Event Viewer export.
            Assert.Equal("Choose a Windows Event Viewer XML export.", Assert.Throws<InvalidDataException>(() => Collector.CaptureFile(other, Incident.AddMinutes(-30), Incident)).Message);
        }

        [Fact]
        public void ReportExportsOnlyAfterReviewAndEscapesTheText()
        {
            string path = TempFile(".html");
            using (var driver = new FormDriver())
            {
                driver.Click("demoButton");
                driver.Find<TextBox>("nextStepBox").Text = "";
                // With the next step empty, saving throws.
                Assert.Throws<InvalidOperationException>(() => driver.Form.SaveReviewedReport(path));
                driver.Find<TextBox>("nextStepBox").Text = "Test the <RAM> & the drive.";
                // With text but no sign-off, saving still throws.
                Assert.Throws<InvalidOperationException>(() => driver.Form.SaveReviewedReport(path));
                driver.Find<CheckBox>("signoffBox").Checked = true;
                driver.Form.SaveReviewedReport(path);
                string html = File.ReadAllText(path);
                // Both < > and & in the technician's text are escaped.
                Assert.Contains("Test the &lt;RAM&gt; &amp; the drive.", html);
                Assert.Contains("<aside><strong>Synthetic demonstration</strong>", html);
                Assert.Contains("<h3>Display recovery recorded</h3>", html);
                Assert.Contains("<th scope='row'>App hang (1002)</th><td><strong>Records found</strong>", html);
                // The button to open the report is enabled only once a report has been saved.
                Assert.True(driver.Find<Button>("openReportButton").Enabled);
            }
        }

        [Fact]
        public void NewCaseClearsTheCaseButAsksFirstAboutUnsavedText()
        {
            using (var driver = new FormDriver())
            {
                driver.Click("demoButton");
                driver.Click("newCaseButton");
                Assert.Equal("New assessment", driver.Text("stateLabel"));
                // With no typed text, New case clears the demo without asking.
                Assert.StartsWith("Windows stability assessment", driver.Text("findingsText"));

                driver.Click("demoButton");
                driver.Find<TextBox>("interpretationBox").Text = "My own reading of the records.";
                // Answers the question with No, the default button.
                var answer = new Timer { Interval = 200 };
                // The timer runs on the UI thread inside the dialog's own loop. It sets No on
                // every other open form, which closes the question.
                answer.Tick += delegate { foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != driver.Form).ToList()) open.DialogResult = DialogResult.No; };
                answer.Start();
                driver.Click("newCaseButton");
                answer.Dispose();
                // Answering No keeps the demo case and the typed text.
                Assert.Equal("SYNTHETIC DEMO   ·   Awaiting review", driver.Text("stateLabel"));
            }
        }
    }
}
