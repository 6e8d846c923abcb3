/*
 * Tests for Collector that run against Event Viewer XML files instead of the machine's logs. Each
 * test writes System.xml and Application.xml into a new temp folder with EventXml.Logs, which
 * points CRASHCART_EVENT_LOGS at that folder. The test then calls Capture, CaptureRange or
 * CaptureFile and checks each source's Check status, detail and events. Because every test shares
 * that process-wide variable, the assembly turns off parallel test runs, and Dispose clears the
 * variable after each test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static CrashCart.Tests.EventXml;

namespace CrashCart.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so the folder and the
    /// variable never carry over from one test to the next.
    /// </summary>
    public class CollectorTests : IDisposable
    {
        /// <summary>
        /// Every event time is an offset from this fixed UTC moment, so a window such as -30 to +10
        /// minutes always means 08:45 to 09:25.
        /// </summary>
        static readonly DateTimeOffset Incident = new DateTimeOffset(2026, 3, 2, 9, 15, 0, TimeSpan.Zero);
        /// <summary>
        /// This stays null when a test writes no logs, as in MissingLogReadsAsUnavailable, and then
        /// Dispose deletes nothing.
        /// </summary>
        string folder;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CRASHCART_EVENT_LOGS", null);
            if (folder != null) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Single also asserts that the snapshot holds exactly one check for the source: it throws
        /// if the source is missing or appears twice.
        /// </summary>
        static Check Source(Snapshot snapshot, string name) { return snapshot.checks.Single(c => c.source == name); }

        [Fact]
        public void LiveScanReadsEachSourceInTheWindow()
        {
            // The three-day-old events and the KernelPower event at -50 minutes lie outside the
            // -30/+10 minute window, so only the 1001, 4101, 19 and 1000 records can be kept.
            folder = Logs(new[] {
                Event("System", "EventLog", 6005, Incident.AddDays(-3), 1),
                Event("System", "Microsoft-Windows-WER-SystemErrorReporting", 1001, Incident.AddMinutes(-5), 40, Data("param1", "0x0000009f") + Data("param2", "0x3")),
                Event("System", "Microsoft-Windows-Kernel-Power", 41, Incident.AddMinutes(-50), 38, Data("BugcheckCode", "159")),
                Event("System", "Display", 4101, Incident.AddMinutes(-7), 39),
                Event("System", "Microsoft-Windows-WHEA-Logger", 19, Incident.AddMinutes(-2), 41) },
                new[] {
                Event("Application", "MsiInstaller", 1033, Incident.AddDays(-3), 1),
                Event("Application", "Application Error", 1000, Incident.AddMinutes(-10), 7) });
            Snapshot snapshot = Collector.Capture(Incident.AddMinutes(-30), Incident.AddMinutes(10));
            Assert.Equal("live", snapshot.origin);
            Check bugCheck = Source(snapshot, "BugCheck");
            Assert.Equal("ok", bugCheck.status);
            // The stop code comes from param1, "0x0000009f", which gives 0x9f. The ref is the
            // EventRecordID, 40.
            Assert.Equal(0x9fL, bugCheck.events.Single().code);
            Assert.Equal(40L, bugCheck.events.Single().@ref);
            // Its BugcheckCode of 159 equals 0x9f, but the record at -50 minutes is before the
            // start, so the source is empty rather than ok.
            Assert.Equal("empty", Source(snapshot, "KernelPower").status);
            // A WHEA-Logger event with id 19 becomes the type "hardware19".
            Assert.Equal("hardware19", Source(snapshot, "WHEA").events.Single().type);
            Assert.Equal("ok", Source(snapshot, "AppCrash").status);
            Assert.Equal("empty", Source(snapshot, "AppHang").status);
            // Takes the first evidence of each finding, in finding order, so this fixes both which
            // sources produce findings and the order Core.Assess gives them.
            Assert.Equal(new[] { "BugCheck", "WHEA", "Display", "AppCrash" }, Core.Assess(snapshot).findings.SelectMany(f => f.evidence.Take(1)).Select(e => e.source));
        }

        [Fact]
        public void RetentionGapMakesTheQueryPartial()
        {
            // The only System record is at -7 minutes, after the -30 minute start, so the log
            // cannot show that it still holds the start of the window. The Application log is
            // empty.
            folder = Logs(new[] { Event("System", "Display", 4101, Incident.AddMinutes(-7), 39) }, new string[0]);
            Snapshot snapshot = Collector.Capture(Incident.AddMinutes(-30), Incident.AddMinutes(10));
            Check display = Source(snapshot, "Display");
            Assert.Equal("partial", display.status);
            Assert.Equal("The requested start precedes the oldest retained System record.", display.detail);
            // With no Application records there is no oldest time to compare against the start, so
            // this detail differs from the System one.
            Assert.Equal("No dated oldest Application record was available to verify retention.", Source(snapshot, "AppCrash").detail);
        }

        [Fact]
        public void RangeScanAttachesRestartRows()
        {
            // The restart is three minutes after the incident. The 6008 record that follows
            // carries the incident as its previous shutdown time.
            DateTimeOffset boot = Incident.AddMinutes(3);
            folder = Logs(new[] {
                Event("System", "EventLog", 6006, Incident.AddHours(-2), 1),
                Event("System", "Microsoft-Windows-Kernel-General", 13, Incident.AddHours(-2), 2),
                Event("System", "Microsoft-Windows-Kernel-General", 12, boot, 3),
                Event("System", "EventLog", 6005, boot.AddSeconds(20), 4),
                Event("System", "EventLog", 6008, boot.AddSeconds(30), 5, Shutdown(Incident)),
                Event("System", "Microsoft-Windows-Kernel-Power", 41, boot.AddSeconds(40), 6, Data("BugcheckCode", "0")) },
                new string[0]);
            Snapshot snapshot = Collector.CaptureRange(Incident.AddHours(-3), Incident.AddHours(1));
            RestartReview restarts = snapshot.Restarts;
            Assert.True(restarts.IsRange);
            Assert.Equal("ok", restarts.Status);
            // Rows keep their record order, 1 to 5. The Kernel-Power 41 record is not among them
            // and is reported through the KernelPower check instead.
            Assert.Equal(new[] { 6006, 13, 12, 6005, 6008 }, restarts.Rows.Select(r => r.Id));
            // The shutdown time is read back from the 6008 binary data, which holds two SYSTEMTIME
            // values, local then UTC, and it equals the incident.
            Assert.Equal(Incident, restarts.Rows.Single(r => r.Id == 6008).Shutdown);
            Assert.Contains("then started at", restarts.Text);
            // A BugcheckCode of "0" is kept as code 0, not dropped as missing.
            Assert.Equal(0L, Source(snapshot, "KernelPower").events.Single().code);
        }

        [Fact]
        public void EvtxImportReadsTheGivenFile()
        {
            // An empty folder with neither log file serves only as a place for the export file.
            folder = Logs(null, null);
            // The .evtx name does not matter: the content is the same XML, and CaptureFile reads
            // it from the path.
            string file = Write(Path.Combine(folder, "exported.evtx"),
                Event("System", "Microsoft-Windows-Kernel-Power", 41, Incident.AddMinutes(-1), 90, Data("BugcheckCode", "0x124")),
                Event("Application", "Application Hang", 1002, Incident.AddMinutes(-4), 12));
            // With the variable cleared, no live logs are available, so every record must come
            // from the given file.
            Environment.SetEnvironmentVariable("CRASHCART_EVENT_LOGS", null);
            Snapshot snapshot = Collector.CaptureFile(file, Incident.AddMinutes(-30), Incident.AddMinutes(10));
            Assert.Equal("imported", snapshot.origin);
            Check power = Source(snapshot, "KernelPower");
            // Sources filled from an export are only partial, because the export may have left
            // records out.
            Assert.Equal("partial", power.status);
            Assert.Equal("Exported event records only. The export may have been filtered.", power.detail);
            // The hex text "0x124" gives code 0x124.
            Assert.Equal(0x124L, power.events.Single().code);
            Assert.Single(Source(snapshot, "AppHang").events);
            // An event export does not include dump metadata, so that source is unavailable rather
            // than empty.
            Assert.Equal("unavailable", Source(snapshot, "DumpMetadata").status);
        }

        [Fact]
        public void MissingLogReadsAsUnavailable()
        {
            Environment.SetEnvironmentVariable("CRASHCART_EVENT_LOGS", null);
            Snapshot snapshot = Collector.CaptureRange(Incident.AddMinutes(-30), Incident.AddMinutes(10));
            Check bugCheck = Source(snapshot, "BugCheck");
            Assert.Equal("unavailable", bugCheck.status);
            // The detail joins the retention message and the query message for the System log.
            Assert.Equal("System log retention could not be verified. System event query did not complete (unavailable).", bugCheck.detail);
            Assert.Equal("incomplete", snapshot.Restarts.Status);
            // None of the 14 sources could be read, so all 14 count as incomplete.
            Assert.Contains("Coverage is incomplete for 14 of 14 sources.", Core.Assess(snapshot).summary);
        }
    }
}
