/*
 * Reviews startup, shutdown and stop-error rows read from the Windows system log and turns them
 * into a user-facing explanation of any restart after a reported time or across a range. Check and
 * Range both pass through Collect, which caps and validates the rows a caller-supplied reader
 * returns. Collect then hands them to Evaluate for a single time or to DescribeRange for a range,
 * and turns any reader failure into a Failure result. PreviousShutdown decodes the
 * previous-running time that a 6008 row carries, before rows are built. EvidenceText later formats
 * a finished review together with its rows and stop-code guidance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CrashCart
{
    internal sealed class RestartReview
    {
        /// <summary>
        /// Previous and FirstBoot are set only when exactly one 6008 row with a shutdown time pairs
        /// with the first startup; Nearby is true when that shutdown lies more than 5 but at most
        /// 30 minutes from the given time.
        /// </summary>
        internal DateTimeOffset? Previous;
        internal DateTimeOffset? FirstBoot;
        internal bool IsRange;
        internal bool Nearby;
        internal const string Heading = "Separate check for a delayed restart";
        private const string ManualCheck = " In Event Viewer, open Windows Logs, then System. Look for event 6008 near startup and compare the previous shutdown time in its message with the symptom time.";
        internal readonly string Text;
        internal readonly bool Match;
        internal readonly bool NoBootEvidence;
        internal readonly DateTimeOffset Through;
        /// <summary>
        /// Holds at most one stop code, the one whose guide text Evaluate already put into Text, so
        /// EvidenceText does not repeat it.
        /// </summary>
        internal readonly long[] Codes;

        internal Row[] Rows = new Row[0];
        internal string Status = "ok";
        /// <summary>
        /// Maps a status word to its message; an unknown status throws, so only the five listed
        /// words may reach this method.
        /// </summary>
        internal static RestartReview Failure(DateTimeOffset end, bool range, string status, bool noBoot)
        {
            string text;
            switch (status)
            {
                case "denied": text = "Access to restart records was denied. The original check is separate."; break;
                case "timeout": text = "The restart check timed out. Try again later." + ManualCheck; break;
                case "limit": text = "The 50-record limit was exceeded." + ManualCheck; break;
                case "invalid": text = "A restart record was outside the search period. Check the startup time manually."; break;
                case "incomplete": text = "The restart check was incomplete. Enter a known startup time to check separately."; break;
                default: throw new InvalidDataException("Unexpected restart status.");
            }
            return new RestartReview(end, text, noBootEvidence: noBoot) { Status = status, IsRange = range };
        }
        private RestartReview(DateTimeOffset end, string text, bool match = false, long? explained = null, bool noBootEvidence = false)
        {
            Through = end; Text = text; Match = match; NoBootEvidence = noBootEvidence;
            Codes = explained.HasValue ? new long[] { explained.Value } : new long[0];
        }
        /// <summary>
        /// Reads seven 16-bit little-endian values as year, month, day, hour, minute, second and
        /// millisecond, skipping offset 4, which must match the day of the week; invalid parts make
        /// the DateTime constructor throw ArgumentException or a subclass.
        /// </summary>
        private static DateTime ReadTime(byte[] b, int i)
        {
            var t = new DateTime(BitConverter.ToUInt16(b, i), BitConverter.ToUInt16(b, i + 2), BitConverter.ToUInt16(b, i + 6), BitConverter.ToUInt16(b, i + 8), BitConverter.ToUInt16(b, i + 10), BitConverter.ToUInt16(b, i + 12), BitConverter.ToUInt16(b, i + 14));
            if ((int)t.DayOfWeek != BitConverter.ToUInt16(b, i + 4)) throw new ArgumentException();
            return t;
        }
        /// <summary>
        /// Accepts raw bytes or a hex string of 64 to 4096 even-length characters, so a
        /// 64-character string gives 32 bytes. The first 16 bytes are a time in the given zone and
        /// the next 16 are taken as UTC. The UTC value is returned only when converting it into the
        /// zone reproduces the first time exactly; any mismatch or unreadable value gives null.
        /// </summary>
        internal static DateTimeOffset? PreviousShutdown(object field, TimeZoneInfo zone)
        {
            byte[] bytes = field as byte[]; string text = field as string;
            if (text != null)
            {
                if (text.Length < 64 || text.Length > 4096 || text.Length % 2 != 0) return null;
                bytes = new byte[text.Length / 2];
                for (int i = 0; i < bytes.Length; i++) if (!byte.TryParse(text.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i])) return null;
            }
            // Both times need 32 bytes, and BitConverter reads in machine byte order, so
            // big-endian machines are refused rather than misread.
            if (bytes == null || bytes.Length < 32 || !BitConverter.IsLittleEndian) return null;
            try { DateTime local = ReadTime(bytes, 0), utc = ReadTime(bytes, 16); var at = new DateTimeOffset(utc, TimeSpan.Zero); return TimeZoneInfo.ConvertTime(at, zone).DateTime == local ? at : (DateTimeOffset?)null; }
            catch (ArgumentException) { return null; }
        }
        private static string Display(DateTimeOffset value)
        {
            // Shows the time in this machine's local zone with its offset, e.g. "Mar 5, 2024
            // 2:07:09 PM UTC-05:00".
            return value.ToLocalTime().ToString("MMM d, yyyy h:mm:ss tt 'UTC'zzz", CultureInfo.InvariantCulture);
        }
        internal static RestartReview Check(DateTimeOffset incident, DateTimeOffset now, Func<DateTimeOffset, DateTimeOffset, IEnumerable<Row>> read)
        {
            // The window is capped at 24 hours and at now: for an incident at 10:00 and now at
            // 15:00 the window ends at 15:00; a future incident gives null.
            var end = incident.AddHours(24); if (now < end) end = now; if (end <= incident) return null;
            return Collect(incident, end, read, false);
        }
        internal static RestartReview Range(DateTimeOffset start, DateTimeOffset end, Func<DateTimeOffset, DateTimeOffset, IEnumerable<Row>> read)
        {
            return Collect(start, end, read, true);
        }
        private static RestartReview Collect(DateTimeOffset incident, DateTimeOffset end, Func<DateTimeOffset, DateTimeOffset, IEnumerable<Row>> read, bool range)
        {
            var rows = new List<Row>();
            try
            {
                // Reading at most 51 rows is enough to tell that the limit of 50 was exceeded
                // without enumerating everything.
                foreach (var row in read(incident, end).Take(51)) rows.Add(row);
                if (rows.Count > 50) return Failure(end, range, "limit", false);
                // Null rows or rows outside the requested window make the whole result invalid
                // rather than being dropped.
                if (rows.Any(r => r == null || r.At < incident || r.At > end)) return Failure(end, range, "invalid", false);
                // The explanation is built from all rows before the trimming below, so Text may
                // mention records that Rows no longer holds.
                var review = range ? DescribeRange(end, rows) : Evaluate(incident, end, rows);
                if (!range && rows.Any(r => r.Id == 12))
                {
                    var starts = rows.Where(r => r.Id == 12).OrderBy(r => r.At).ToArray();
                    var first = starts[0].At;
                    // For a single-time check, Rows keeps only the first startup and records up to
                    // 5 minutes after it. A second startup cuts that short, except when it shares
                    // the first startup's time, in which case both startups are kept.
                    rows = rows.Where(r => r.At >= first && r.At - first <= TimeSpan.FromMinutes(5) && (starts.Length == 1 || r.At < starts[1].At || (r.At == first && r.Id == 12))).ToList();
                }
                review.Rows = rows.ToArray(); review.IsRange = range; return review;
            }
            catch (Exception error)
            {
                // These fatal errors are rethrown; every other error becomes a failure review, and
                // Label's exception for an unknown id arrives here from DescribeRange too.
                if (error is OutOfMemoryException || error is AccessViolationException || error is System.Threading.ThreadAbortException) throw;
                var kind = Collector.RestartFailure(error);
                // Any classification other than denied or timeout is reported as incomplete.
                // NoBootEvidence is true when no startup row had been collected before the
                // failure.
                return Failure(end, range, kind == "denied" || kind == "timeout" ? kind : "incomplete", !rows.Any(r => r != null && r.Id == 12));
            }
        }
        /// <summary>
        /// Lists every row in time order and adds a last-running sentence under a 6008 row only
        /// when the pairing is unambiguous.
        /// </summary>
        private static RestartReview DescribeRange(DateTimeOffset end, List<Row> rows)
        {
            var text = new StringBuilder();
            if (rows.Count == 0) text.Append("No startup or shutdown markers were found in the available records for this range.");
            foreach (var row in rows.OrderBy(r => r.At))
            {
                Row[] boots; text.Append(Display(row.At)).Append("  ").AppendLine(Label(row));
                if (row.Id == 6008 && row.Shutdown.HasValue)
                {
                    boots = rows.Where(r => r.Id == 12 && r.At <= row.At && row.At - r.At <= TimeSpan.FromMinutes(5)).ToArray();
                    // The pairing needs exactly one startup in the 5 minutes before the 6008 row,
                    // a shutdown earlier than that startup, and only one 6008 row within 5 minutes
                    // after the startup. No other startup may fall between the shutdown and that
                    // startup.
                    if (boots.Length == 1 && row.Shutdown < boots[0].At && rows.Count(r => r.Id == 6008 && r.At >= boots[0].At && r.At - boots[0].At <= TimeSpan.FromMinutes(5)) == 1 && !rows.Any(r => r.Id == 12 && r.At > row.Shutdown && r.At < boots[0].At)) text.AppendLine("Windows was last running at " + Display(row.Shutdown.Value) + ", then started at " + Display(boots[0].At) + ". Compare the earlier time with your symptom. The cause remains unknown.");
                }
            }
            return new RestartReview(end, text.ToString().TrimEnd(), explained: null, noBootEvidence: false);
        }
        internal static string Label(Row row)
        {
            switch (row.Id)
            {
                case 12: return "Windows startup (12)";
                case 13: return "Windows shutdown (13)";
                case 6005: return "Event log started (6005)";
                case 6006: return "Event log stopped (6006)";
                // The last-running time is shown only when it is earlier than the report itself.
                case 6008: return "Unexpected shutdown reported (6008)" + (row.Shutdown.HasValue && row.Shutdown < row.At ? ". Windows was last running at " + Display(row.Shutdown.Value) : ". Previous time unavailable");
                case 41: return "Unclean restart (41)";
                case 1001: return "Windows stop error (1001)";
                default: throw new InvalidDataException("Unsupported restart record.");
            }
        }
        /// <summary>
        /// Chooses one outcome from the earliest startup in the window and the single 6008 report
        /// that follows it.
        /// </summary>
        private static RestartReview Evaluate(DateTimeOffset incident, DateTimeOffset end, List<Row> rows)
        {
            if (rows.Count == 0)
            {
                // Exactly 24 hours means the window was not cut short by the current time.
                string text = end - incident == TimeSpan.FromHours(24) ? "Windows recorded no restart in the 24 hours after this time." : "Windows recorded no restart in the period checked so far.";
                return new RestartReview(end, text, noBootEvidence: true);
            }
            var boots = rows.Where(r => r.Id == 12).OrderBy(r => r.At).ToList();
            if (boots.Count == 0) return new RestartReview(end, "No startup marker was available. If you know when the PC restarted, enter the startup time.", noBootEvidence: true);
            var first = boots[0].At;
            // Two startups with the same earliest time leave no way to decide which one the
            // related records belong to.
            if (boots.Count > 1 && boots[1].At == first) return new RestartReview(end, "Multiple startups had the same time. Review each restart separately.", explained: null);
            // Related records lie within 5 minutes after the first startup and before any second
            // startup.
            var related = rows.Where(r => r.At >= first && r.At <= first.AddMinutes(5) && (boots.Count == 1 || r.At < boots[1].At)).ToList();
            var shutdowns = related.Where(r => r.Id == 6008).ToList();
            Row shutdown;
            if (shutdowns.Count != 1 || !(shutdown = shutdowns[0]).Shutdown.HasValue)
            {
                string text = shutdowns.Count == 0 ? "No unexpected-shutdown report was available near the first startup. This does not rule out a freeze." : "The earlier shutdown time could not be verified from event 6008.";
                // A 41 or 1001 row near startup is mentioned even though no usable shutdown time
                // links it to the given time.
                if (related.Any(r => r.Id == 41 || r.Id == 1001)) text += " Windows logged a restart or stop error near " + Display(first) + ". Check that time separately. It may be unrelated to your symptom.";
                else if (shutdowns.Count == 0 && end < first.AddMinutes(5)) text += " The five-minute startup check was cut short. Check again later.";
                return new RestartReview(end, text, explained: null);
            }
            DateTimeOffset earlier = shutdown.Shutdown.Value;
            if (earlier >= first) return new RestartReview(end, "The reported shutdown is not earlier than startup. These times cannot be linked.", explained: null);
            // Negative means the reported shutdown came before the given time.
            double minutes = (earlier - incident).TotalMinutes;
            if (Math.Abs(minutes) > 5)
            {
                // Example: given 10:00 and a shutdown at 10:12:30 gives 12.5 minutes, rounded away
                // from zero to "13 minutes after".
                string offset = Math.Round(Math.Abs(minutes), MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + " minutes " + (minutes < 0 ? "before" : "after") + " the time you gave.";
                // Up to 30 minutes away, the user is invited to recheck with that time; beyond
                // that, the stop is described as a separate earlier or later one.
                bool nearby = Math.Abs(minutes) <= 30;
                string text = (nearby ? "Closest recorded stop for the first startup: " : "No restart near this time. Windows reported a separate stop at ") + Display(earlier) + ", about " + offset + " Startup: " + Display(first) + ". " + (nearby ? "If that is when the PC stopped, check again using that time." : minutes < 0 ? "This appears to be an earlier stop." : "This appears to be a later stop.");
                return new RestartReview(end, text, explained: null) { Previous = earlier, FirstBoot = first, Nearby = nearby };
            }
            var report = new StringBuilder("Windows reported an unexpected shutdown near the time you gave. Later records may describe the same incident.");
            report.AppendLine().Append("Previous shutdown reported by Windows: ").AppendLine(Display(earlier));
            report.Append("Startup (event 12): ").AppendLine(Display(first));
            report.Append("Shutdown report (event 6008): ").AppendLine(Display(shutdown.At));
            var later = related.Where(r => r.Id == 41 || r.Id == 1001).OrderBy(r => r.At).ToList();
            // Keeps the earliest row for each distinct positive stop code.
            var representatives = later.Where(r => r.Code.HasValue && r.Code > 0).GroupBy(r => r.Code.Value).Select(g => g.First()).ToList();
            // Distinct codes are listed first, then other restart and stop rows in time order, up
            // to four in total, and the result is shown chronologically. Example: codes A, A, B,
            // none gives first A, first B, second A and the uncoded row.
            foreach (var row in representatives.Concat(later.Where(r => !representatives.Contains(r))).Take(4).OrderBy(r => r.At)) report.Append(row.Id == 41 ? "Unclean restart (41): " : "Windows stop error (1001): ").Append(Display(row.At)).AppendLine(row.Code.HasValue && row.Code > 0 ? "   0x" + row.Code.Value.ToString("X8", CultureInfo.InvariantCulture) : "");
            if (later.Count > 4) report.AppendLine("Only four nearby restart and stop records are shown. Different stop codes take priority.");
            if (representatives.Count > 4) report.AppendLine("Additional stop codes are omitted. Check the startup period in Custom time range.");
            long? explained = null;
            // A guide is added only for a single distinct code with non-blank text; that code goes
            // into Codes so EvidenceText skips it.
            if (representatives.Count > 1) report.AppendLine("The stop codes differ. Keep the records separate.");
            else if (representatives.Count == 1)
            {
                long code = representatives[0].Code.Value; string guide = StopCodeGuide.Explain(code);
                if (!string.IsNullOrWhiteSpace(guide)) { report.AppendLine(guide); explained = code; }
            }
            report.Append("The shutdown record cannot establish why the PC stopped responding.");
            return new RestartReview(end, report.ToString(), match: true, explained: explained) { Previous = earlier, FirstBoot = first };
        }
        internal string EvidenceText()
        {
            var text = new StringBuilder();
            // Range reviews show only Text, because DescribeRange has already listed each row.
            text.AppendLine(IsRange ? "Startups and shutdowns" : Heading);
            text.AppendLine(Text);
            if (!IsRange)
            {
                foreach (var row in Rows.OrderBy(r => r.At)) text.AppendLine(Display(row.At) + "  " + Label(row) + (row.Code.HasValue && row.Code > 0 ? "  0x" + row.Code.Value.ToString("X8", CultureInfo.InvariantCulture) : ""));
                // Guide text is added for each distinct positive code on the rows, except the one
                // already explained in Text.
                foreach (var code in Rows.Where(r => r.Code.HasValue && r.Code > 0).Select(r => r.Code.Value).Distinct().Except(Codes)) text.AppendLine(StopCodeGuide.Explain(code));
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// One log record: Id is its event number, At its time, Shutdown the previous-running time
        /// a 6008 row may carry, and Code a stop code when present.
        /// </summary>
        internal sealed class Row
        {
            internal readonly int Id;
            internal readonly DateTimeOffset At;
            internal readonly DateTimeOffset? Shutdown;
            internal readonly long? Code;
            internal Row(int id, DateTimeOffset at, DateTimeOffset? shutdown = null, long? code = null) { Id = id; At = at; Shutdown = shutdown; Code = code; }
        }
    }
}
