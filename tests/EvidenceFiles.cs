/*
 * Helpers that build Snapshot, Check and Observation objects with the same fields and string time
 * stamps as collected evidence, and that write values to temporary JSON files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace CrashCart.Tests
{
    /// <summary>
    /// Builds snapshots as a collector would, and temporary files for them.
    /// </summary>
    internal static class EvidenceFiles
    {
        /// <summary>
        /// The "o" format on a UTC DateTime gives fixed-width text ending in Z, so stamps sort by
        /// time when compared as ordinal strings.
        /// </summary>
        internal static string Stamp(DateTimeOffset time) { return time.UtcDateTime.ToString("o", CultureInfo.InvariantCulture); }

        internal static Snapshot Window(string origin, DateTimeOffset start, DateTimeOffset end, params Check[] checks)
        {
            // Schema version 2, with the collection time five minutes after the end of the window.
            var snapshot = new Snapshot { schemaVersion = 2, origin = origin, startUtc = Stamp(start), endUtc = Stamp(end), collectedUtc = Stamp(end.AddMinutes(5)) };
            snapshot.checks.AddRange(checks);
            return snapshot;
        }

        internal static Check Source(string source, params Observation[] events)
        {
            // The status follows the event count: no events gives "empty", one or more gives "ok",
            // and the detail is blank.
            var check = new Check { source = source, status = events.Length == 0 ? "empty" : "ok", detail = "" };
            check.events.AddRange(events);
            return check;
        }

        internal static Observation Record(string type, DateTimeOffset time, long record, long? code = null)
        {
            // The code stays null unless one is given, as for record types that carry no stop
            // code.
            return new Observation { type = type, timeUtc = Stamp(time), @ref = record, code = code };
        }

        internal static string TempFile(string extension) { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension); }

        internal static string Json(object value)
        {
            string path = TempFile(".json");
            // JavaScriptSerializer writes public fields and properties, so anonymous objects
            // produce snapshot-shaped JSON. The file is left in the temp folder.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(value));
            return path;
        }
    }
}
