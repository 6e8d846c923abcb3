using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrashCart.Tests
{
    /// <summary>
    /// Writes Event Viewer XML exports for the tests, and points the event log stand-in at them.
    /// </summary>
    internal static class EventXml
    {
        internal static string Event(string channel, string provider, int id, DateTimeOffset time, long record, string data = "")
        {
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + provider + "'/><EventID>"
                + id + "</EventID><TimeCreated SystemTime='" + time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff00'Z'", CultureInfo.InvariantCulture)
                + "'/><EventRecordID>" + record + "</EventRecordID><Channel>" + channel + "</Channel></System><EventData>" + data + "</EventData></Event>";
        }

        internal static string Data(string name, string value) { return "<Data Name='" + name + "'>" + value + "</Data>"; }

        internal static string Write(string path, params string[] events)
        {
            File.WriteAllText(path, "<Events>" + string.Concat(events) + "</Events>");
            return path;
        }

        /// <summary>
        /// A new folder of logs that the stand-in reads as this PC's System and Application logs.
        /// </summary>
        internal static string Logs(string[] system, string[] application)
        {
            string folder = Path.Combine(Path.GetTempPath(), "crashcart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            if (system != null) Write(Path.Combine(folder, "System.xml"), system);
            if (application != null) Write(Path.Combine(folder, "Application.xml"), application);
            Environment.SetEnvironmentVariable("CRASHCART_EVENT_LOGS", folder);
            return folder;
        }

        /// <summary>
        /// The binary data of a 6008 record: the previous shutdown as a local SYSTEMTIME, then as UTC.
        /// </summary>
        internal static string Shutdown(DateTimeOffset time)
        {
            Func<DateTime, string> systemTime = t => string.Concat(new[] { t.Year, t.Month, (int)t.DayOfWeek, t.Day, t.Hour, t.Minute, t.Second, t.Millisecond }
                .Select(v => ((ushort)v & 0xff).ToString("X2") + ((ushort)v >> 8).ToString("X2")));
            return "<Binary>" + systemTime(TimeZoneInfo.ConvertTime(time, TimeZoneInfo.Local).DateTime) + systemTime(time.UtcDateTime) + "</Binary>";
        }
    }
}
