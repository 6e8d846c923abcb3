/*
 * Collects crash and restart evidence for a time window, either from the live System and
 * Application logs or from an exported .evtx or .xml file, and returns a Snapshot holding one
 * Check per evidence source plus a dump-file check. Live and .evtx reads go through Capture, which
 * builds one XPath query per Source and runs it in ReadGroup under a five-second budget. XML
 * imports are parsed by hand in CaptureXml and matched to the same Sources table by channel,
 * provider and event ID. Every Check ends with a status (ok, empty, partial, or a Reason word such
 * as denied, timeout, unavailable or failed) and a detail string made of sentences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;

namespace CrashCart
{
    /// <summary>
    /// All members are static and keep no mutable state between calls; each capture builds its own
    /// readers, stopwatches and Snapshot.
    /// </summary>
    internal static class Collector
    {
        /// <summary>
        /// Cap on events kept per Check: ReadGroup stops when a 51st match appears, and KeepNewest
        /// trims its list to this many.
        /// </summary>
        private const int MaxEvents = 50;
        /// <summary>
        /// Counts every file enumerated across both dump locations, including ones later skipped
        /// for their extension, a redirect or their date, so a large Minidump folder ends the scan
        /// early.
        /// </summary>
        private const int MaxDumpEntries = 500;
        /// <summary>
        /// Fixed detail sentences; imported data never gets a retention check or dump metadata, so
        /// these sentences are reported in their place.
        /// </summary>
        private const string FileScope = "Exported event records only. The export may have been filtered.";
        private const string FileDumpLimit = "Exported event logs do not include dump file metadata.";
        private const string FutureLimit = "Part of the requested interval is in the future.";
        private const string EventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";
        /// <summary>
        /// Applied to the file's byte length before parsing and to the XmlReader's character count
        /// during parsing.
        /// </summary>
        private const long XmlSizeLimit = 32L * 1024 * 1024;
        /// <summary>
        /// Counts Event elements in an XML import, whether or not they match a source or fall in
        /// the window.
        /// </summary>
        private const int XmlRecordLimit = 20000;
        /// <summary>
        /// Exposes the Reason classification so a caller can turn a failure from enumerating
        /// ReadRestarts into a status word; returns null for exception types Reason does not
        /// recognise.
        /// </summary>
        internal static string RestartFailure(Exception error)
        {
            return Reason(error);
        }

        /// <summary>
        /// Returns the lazy iterator with the narrow ID set; no query runs until the result is
        /// enumerated, so exceptions surface during enumeration rather than here.
        /// </summary>
        internal static IEnumerable<RestartReview.Row> ReadRestarts(DateTimeOffset start, DateTimeOffset end)
        {
            return ReadRestartRows(start, end, false);
        }

        /// <summary>
        /// Runs the live capture first and then attaches restart rows; RestartReview.Range gets a
        /// delegate, and every interval it passes is queried through ReadRestartRows with the wider
        /// range ID set.
        /// </summary>
        internal static Snapshot CaptureRange(DateTimeOffset start, DateTimeOffset end)
        {
            Snapshot snapshot = Capture(start, end);
            snapshot.Restarts = RestartReview.Range(start, end, delegate(DateTimeOffset a, DateTimeOffset b) {
                return ReadRestartRows(a, b, true);
            });
            return snapshot;
        }

        /// <summary>
        /// As an iterator, the filter, reader and stopwatch are created on the first MoveNext, and
        /// the budget keeps counting while the caller handles each yielded row, so a slow consumer
        /// can cause a TimeoutException. The range flag swaps the extra IDs: true adds 13, 6005 and
        /// 6006, false adds 41 and 1001; 12 and 6008 are always queried.
        /// </summary>
        private static IEnumerable<RestartReview.Row> ReadRestartRows(DateTimeOffset start, DateTimeOffset end, bool range)
        {
            string filter = "*[System[Channel='System' and TimeCreated[@SystemTime >= '" + Stamp(start.UtcDateTime) + "' and @SystemTime <= '" + Stamp(end.UtcDateTime) + "'] and ((Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=12) or (Provider[@Name='EventLog'] and EventID=6008) or " + (range ? "(Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=13) or (Provider[@Name='EventLog'] and (EventID=6005 or EventID=6006))" : "(Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or (Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001)") + ")]]";
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // StopCodeField returns a selector for both types used here, so power reads
            // BugcheckCode and stop reads param1.
            using (var reader = Open("System", PathType.LogName, filter, false))
            using (var binary = new EventLogPropertySelector(new[] { "Event/EventData/Binary" }))
            using (var power = StopCodeField("unclean"))
            using (var stop = StopCodeField("bugcheck"))
            {
                while (true)
                {
                    // The remaining budget becomes the read timeout, so a single blocked ReadEvent
                    // cannot run past the total.
                    TimeSpan remaining = Budget - clock.Elapsed;
                    if (remaining <= TimeSpan.Zero) throw new TimeoutException();
                    using (var record = (EventLogRecord)reader.ReadEvent(remaining))
                    {
                        // Checked again after the read returns, since ReadEvent can come back just
                        // after the budget ends, with a record or with null.
                        if (clock.Elapsed >= Budget) throw new TimeoutException();
                        if (record == null) break;
                        // A record without a time cannot be placed in the window, so the whole
                        // enumeration fails; Reason classifies this exception as failed.
                        if (!record.TimeCreated.HasValue) throw new InvalidOperationException();
                        var stamp = new DateTimeOffset(record.TimeCreated.Value.ToUniversalTime());
                        // No payload is read for these IDs; the row holds only the ID and the
                        // time.
                        if (record.Id == 12 || record.Id == 13 || record.Id == 6005 || record.Id == 6006)
                        {
                            yield return new RestartReview.Row(record.Id, stamp, null, null);
                            continue;
                        }
                        IList<object> values = record.GetPropertyValues(
                            record.Id == 6008 ? binary : record.Id == 41 ? power : stop);
                        // Any value count other than exactly one is passed on as null.
                        object first = values.Count == 1 ? values[0] : null;
                        // 6008 rows get a previous-shutdown value derived from the binary data
                        // using the local time zone; 41 and 1001 rows get a parsed stop code
                        // instead.
                        if (record.Id == 6008)
                            yield return new RestartReview.Row(6008, stamp,
                                RestartReview.PreviousShutdown(first, TimeZoneInfo.Local), null);
                        else
                            yield return new RestartReview.Row(record.Id, stamp, null, ReadStopCode(first));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the System log name as the path; Capture substitutes each Source's own channel when
        /// the data is not imported.
        /// </summary>
        public static Snapshot Capture(DateTimeOffset start, DateTimeOffset end)
        {
            return Capture("System", PathType.LogName, start, end);
        }

        /// <summary>
        /// Chooses the reader by extension, case-insensitively: .xml goes to the hand parser, .evtx
        /// to the Event Log API as a file-path query, and anything else is rejected. Relative paths
        /// are resolved against the current directory.
        /// </summary>
        public static Snapshot CaptureFile(string path, DateTimeOffset start, DateTimeOffset end)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose an exported event log.", "path");
            if (string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase))
                return CaptureXml(Path.GetFullPath(path), start, end);
            if (!string.Equals(Path.GetExtension(path), ".evtx", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Choose an exported Windows event log (.evtx or .xml).", "path");
            return Capture(Path.GetFullPath(path), PathType.FilePath, start, end);
        }

        /// <summary>
        /// Serves live and .evtx capture. Retention is checked once for System and once for
        /// Application, and each Source gets the result that matches its channel; for an import,
        /// FileScope replaces both. The future flag compares the end with the same moment recorded
        /// as collectedUtc.
        /// </summary>
        private static Snapshot Capture(string path, PathType kind, DateTimeOffset start, DateTimeOffset end)
        {
            // Equal start and end are rejected too, so the window always has a positive length.
            if (start >= end) throw new ArgumentException("The review window must have an increasing start and end.");
            DateTime now = DateTime.UtcNow;
            bool future = end.UtcDateTime > now;
            var snapshot = new Snapshot { schemaVersion = 2, origin = kind == PathType.FilePath ? "imported" : "live", startUtc = Stamp(start.UtcDateTime), endUtc = Stamp(end.UtcDateTime), collectedUtc = Stamp(now) };
            bool imported = kind == PathType.FilePath;
            string systemRetention = imported ? FileScope : RetentionLimit(start.UtcDateTime);
            string applicationRetention = imported ? FileScope : RetentionLimit(start.UtcDateTime, "Application");
            // For an import every Source queries the same file path, and the Channel clause in
            // each filter selects its records.
            foreach (var source in Sources)
                snapshot.checks.Add(ReadSource(imported ? path : source.Channel, kind, source, snapshot.startUtc, snapshot.endUtc, source.Channel == "Application" ? applicationRetention : systemRetention, future));
            // Dump dates come only from the local Windows folder, so an import always reports them
            // unavailable.
            snapshot.checks.Add(imported ? new Check { source = "DumpMetadata", status = "unavailable", detail = FileDumpLimit } : ReadDumps(start.UtcDateTime, end.UtcDateTime, future));
            return snapshot;
        }

        /// <summary>
        /// The round-trip form of a UTC DateTime has a fixed width with seven fraction digits and a
        /// trailing Z, so ordinal comparison of two stamps orders them by time; ReadGroup and
        /// KeepNewest depend on this. A value that is not UTC is converted first.
        /// </summary>
        private static string Stamp(DateTime utc)
        {
            return utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverse direction yields the newest records first; the batch size sets how many records
        /// each underlying read fetches.
        /// </summary>
        private static EventLogReader Open(string path, PathType kind, string filter, bool reverse)
        {
            var reader = new EventLogReader(new EventLogQuery(path, kind, filter) { ReverseDirection = reverse });
            reader.BatchSize = 16;
            return reader;
        }

        /// <summary>
        /// Reads the first record in forward order, the oldest one retained. Returns a sentence
        /// when that record is missing, undated or newer than the start, and null when the log
        /// reaches back to the start.
        /// </summary>
        private static string RetentionLimit(DateTime start, string channel = "System")
        {
            try
            {
                using (var reader = Open(channel, PathType.LogName, "*", false))
                using (var oldest = reader.ReadEvent(Budget))
                {
                    if (oldest == null || oldest.TimeCreated == null) return "No dated oldest " + channel + " record was available to verify retention.";
                    return oldest.TimeCreated.Value.ToUniversalTime() > start ? "The requested start precedes the oldest retained " + channel + " record." : null;
                }
            }
            catch (Exception error)
            {
                // Only exceptions that Reason can classify become a note; every other type
                // propagates to the caller.
                if (Reason(error) == null) throw;
                return channel + " log retention could not be verified.";
            }
        }

        private static Check ReadSource(string path, PathType kind, Source spec, string start, string end, string retention, bool future)
        {
            if (spec.Name != "WHEA") return ReadGroup(path, kind, spec, start, end, retention, future);
            // The lambda reruns ReadGroup with a Source narrowed to the given IDs, so each
            // priority group gets its own query, budget and 50-event limit.
            return ReadHardware(ids => ReadGroup(path, kind, new Source(spec.Name, spec.Type, spec.Provider, ids), start, end, retention, future));
        }

        /// <summary>
        /// Groups the WHEA IDs by HardwareGuide.Priority, reads the highest priority first through
        /// the supplied delegate, then merges every group's events through
        /// HardwareGuide.SelectEvidence, which can add notes through AddOnce.
        /// </summary>
        internal static Check ReadHardware(Func<int[], Check> read)
        {
            Source spec = Sources.Single(s => s.Name == "WHEA");
            var groups = spec.Ids.GroupBy(id => HardwareGuide.Priority(spec.EventType(id)))
                .OrderByDescending(group => group.Key)
                .Select(group => read(group.ToArray())).ToList();
            var notes = groups.Select(g => g.detail).Where(d => !string.IsNullOrEmpty(d)).Distinct().ToList();
            var selected = HardwareGuide.SelectEvidence(groups.SelectMany(g => g.events), n => AddOnce(notes, n));
            // Any note, or any group that was not ok or empty, makes the result partial; otherwise
            // the status depends on whether evidence was selected.
            string status = notes.Count > 0 || groups.Any(g => g.status != "ok" && g.status != "empty")
                ? "partial" : selected.Count == 0 ? "empty" : "ok";
            // When nothing was selected and every group ended in the same failure word, that word
            // replaces partial: three groups all denied report denied, while one denied and one
            // timeout stay partial.
            if (selected.Count == 0 && groups.All(g => g.status == groups[0].status)
                && groups[0].status != "empty" && groups[0].status != "ok")
                status = groups[0].status;
            return new Check { source = "WHEA", status = status, events = selected, detail = string.Join(" ", notes) };
        }

        /// <summary>
        /// Runs one filtered query, newest first, and returns a Check whose status is ok, empty,
        /// partial or a Reason word. Retention and future notes count as notes, so they make the
        /// result partial even when the query succeeds.
        /// </summary>
        private static Check ReadGroup(string path, PathType kind, Source spec, string start, string end, string retention, bool future, Action<Observation, IList<object>> classify = null)
        {
            var check = new Check { source = spec.Name };
            var notes = new List<string>();
            if (retention != null) notes.Add(retention);
            if (future) notes.Add(FutureLimit);
            // start and end are already round-trip UTC stamps, so they go straight into the
            // SystemTime comparison.
            string time = "TimeCreated[@SystemTime >= '" + start + "' and @SystemTime <= '" + end + "']";
            string filter = "*[System[Channel='" + spec.Channel + "' and " + spec.ProviderFilter + " and (" + spec.IdFilter + ") and " + time + "]]";
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using (var reader = Open(path, kind, filter, true))
                using (var classified = classify == null
                    ? null : new EventLogPropertySelector(new[] {
                        "Event/EventData/Data[@Name='updateTitle']",
                        "Event/EventData/Data[@Name='errorCode']" }))
                using (var code = StopCodeField(spec.Type))
                    while (true)
                    {
                        TimeSpan remaining = Budget - clock.Elapsed;
                        if (remaining <= TimeSpan.Zero) throw new TimeoutException();
                        using (var record = (EventLogRecord)reader.ReadEvent(remaining))
                        {
                            if (record == null)
                            {
                                // A null record can also mean the read ran out of time rather than
                                // reaching the end of the log, so the budget is checked before the
                                // null is treated as the end.
                                if (clock.Elapsed >= Budget) throw new TimeoutException();
                                break;
                            }
                            DateTime? timeCreated = record.TimeCreated;
                            long? recordId = record.RecordId;
                            // Records without a time or without a non-negative record ID are
                            // skipped and noted once; they do not count towards the 50-event
                            // limit.
                            if (!timeCreated.HasValue || !recordId.HasValue || recordId.Value < 0)
                            {
                                AddOnce(notes, "Undated or unidentified records were omitted.");
                                continue;
                            }
                            string stamp = Stamp(timeCreated.Value);
                            // The window is checked again on the formatted stamps, and records
                            // outside it are dropped without a note.
                            if (string.CompareOrdinal(stamp, start) < 0 || string.CompareOrdinal(stamp, end) > 0) continue;
                            // The loop stops only when a 51st match appears, so exactly 50 matches
                            // add no note; reverse order makes the kept events the newest.
                            if (check.events.Count == MaxEvents)
                            {
                                // For WHEA the wording follows the group's priority: 3 gives the
                                // fatal sentence, and any other value gives the corrected one.
                                notes.Add(spec.Name != "WHEA" ? "Only the first 50 matches in reverse log order were included."
                                    : HardwareGuide.Priority(spec.EventType(record.Id)) == 3
                                        ? HardwareGuide.FewerFatal
                                        : HardwareGuide.FewerCorrected);
                                break;
                            }
                            var item = new Observation { type = spec.EventType(record.Id), timeUtc = stamp, @ref = recordId };
                            if (classify != null) classify(item, record.GetPropertyValues(classified));
                            check.events.Add(item);
                            if (code != null)
                            {
                                IList<object> fields = record.GetPropertyValues(code);
                                // Any field count other than one leaves code null, and so does
                                // text that ReadStopCode rejects.
                                if (fields.Count == 1) item.code = ReadStopCode(fields[0]);
                            }
                        }
                    }
                check.status = notes.Count > 0 ? "partial" : check.events.Count == 0 ? "empty" : "ok";
            }
            catch (Exception error)
            {
                string reason = Reason(error);
                if (reason == null) throw;
                // Events already read are kept; when there are none, the reason itself becomes the
                // status, for example denied or timeout.
                check.status = check.events.Count == 0 ? reason : "partial";
                notes.Add(spec.Channel + " event query did not complete (" + reason + ").");
            }
            check.detail = string.Join(" ", notes);
            return check;
        }

        /// <summary>
        /// Returns null for types that have no stop code; a using statement on null disposes
        /// nothing, and callers skip the field read.
        /// </summary>
        private static EventLogPropertySelector StopCodeField(string type)
        {
            if (type != "bugcheck" && type != "unclean") return null;
            string name = type == "bugcheck" ? "param1" : "BugcheckCode";
            return new EventLogPropertySelector(new[] { "Event/EventData/Data[@Name='" + name + "']" });
        }

        /// <summary>
        /// Accepts a 0x-prefixed hex token of one to eight digits and ignores anything after the
        /// first whitespace, or else a plain unsigned decimal without sign or separators; anything
        /// else, including values above 32 bits, gives null. For example, '0x1A2B extra' reads as
        /// 6699, '0x' or a nine-digit hex token gives null, and ' 42 ' reads as 42.
        /// </summary>
        private static long? ReadStopCode(object field)
        {
            string raw = Convert.ToString(field, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(raw)) return null;
            string text = raw.Trim();
            uint code;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                int end = 2;
                while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
                if (end <= 2 || end > 10) return null;
                if (!uint.TryParse(text.Substring(2, end - 2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out code)) return null;
                return code;
            }
            if (!uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out code)) return null;
            return code;
        }

        /// <summary>
        /// Keeps rows sorted newest first, with ties broken by ref, then code, then type, all
        /// descending, and caps them at MaxEvents. Returns false for an exact duplicate, which is
        /// not added, and true whenever a row was dropped. With 50 rows and an item that sorts
        /// before index 3, the last row is removed, the item goes in at 3 and the result is true;
        /// an item older than all 50 reaches index 50 and is discarded, also returning true.
        /// </summary>
        private static bool KeepNewest(List<Observation> rows, Observation item)
        {
            int at = 0;
            for (; at < rows.Count; at++)
            {
                Observation p = rows[at];
                int r = string.CompareOrdinal(item.timeUtc, p.timeUtc);
                if (r == 0) r = Nullable.Compare(item.@ref, p.@ref);
                if (r == 0) r = Nullable.Compare(item.code, p.code);
                if (r == 0) r = string.CompareOrdinal(item.type, p.type);
                if (r == 0) return false;
                if (r > 0) break;
            }
            if (at == MaxEvents) return true;
            bool trimmed = rows.Count == MaxEvents;
            if (trimmed) rows.RemoveAt(MaxEvents - 1);
            rows.Insert(at, item);
            return trimmed;
        }

        /// <summary>
        /// Records the last-write time of each .dmp under the Windows folder's default full-dump
        /// file and Minidump folder when it falls in the window. An absent location is only noted.
        /// Redirects, wrong entry types, the entry limit, timeouts and other failures set failure,
        /// and the first one set is kept. Failure with anything found or kept gives partial,
        /// failure alone gives that word, no location found gives unavailable, and otherwise the
        /// status is empty or ok.
        /// </summary>
        private static Check ReadDumps(DateTime start, DateTime end, bool future)
        {
            var check = new Check { source = "DumpMetadata" };
            var notes = new List<string>();
            string windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windows)) { check.status = "unavailable"; check.detail = "Windows directory could not be located."; return check; }
            string failure = null; bool found = false; int entries = 0;
            // One stopwatch covers both locations, so time spent on MEMORY.DMP reduces the time
            // left for Minidump.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            foreach (var item in new[] { "MEMORY.DMP", "Minidump" })
                try
                {
                    var target = Path.Combine(windows, item);
                    var attributes = File.GetAttributes(target);
                    // MEMORY.DMP must be a file and Minidump a directory; a mismatch or a reparse
                    // point is skipped without reading through it.
                    bool expectedDirectory = item == "Minidump";
                    bool directory = (attributes & FileAttributes.Directory) != 0;
                    if ((attributes & FileAttributes.ReparsePoint) != 0 || directory != expectedDirectory)
                    {
                        failure = failure ?? "partial"; notes.Add((attributes & FileAttributes.ReparsePoint) != 0
                            ? "A redirected default location was skipped." : "A default dump location has an unexpected entry type."); continue;
                    }
                    IEnumerable<FileInfo> files = !directory ? new[] { new FileInfo(target) }
                        : new DirectoryInfo(target).EnumerateFiles("*.dmp", SearchOption.TopDirectoryOnly);
                    foreach (var file in files)
                    {
                        // Breaking still reaches found = true for this location, so the final
                        // status becomes partial rather than the failure word.
                        if (++entries > MaxDumpEntries) { failure = failure ?? "partial"; AddOnce(notes, "The dump metadata limit was reached."); break; }
                        // The TimeoutException lands in this location's catch, is recorded as
                        // timeout, and the loop moves on to the next location.
                        if (clock.Elapsed >= Budget) throw new TimeoutException();
                        // The extension is checked again because a *.dmp search pattern can also
                        // match longer extensions that start with dmp.
                        if (file.Extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase))
                        {
                            // Skip a redirected entry without stat'ing its target.
                            if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                failure = failure ?? "partial"; AddOnce(notes, "A redirected dump entry was skipped."); continue;
                            }
                            var stamp = file.LastWriteTimeUtc;
                            // Both bounds are inclusive, like the event query window.
                            if (stamp < start || stamp > end) continue;
                            if (KeepNewest(check.events, new Observation { type = "dump", timeUtc = Stamp(stamp) }))
                            { failure = failure ?? "partial"; AddOnce(notes, "The dump metadata limit was reached."); }
                        }
                    }
                    // Reached only when the location was read without an exception and without a
                    // type or redirect skip.
                    found = true;
                }
                catch (Exception error)
                {
                    string reason = Reason(error);
                    if (reason == null) throw;
                    // An absent location does not set failure, so a machine without dumps reports
                    // unavailable or empty rather than an error.
                    if (reason == "unavailable") notes.Add("Default " + item + " location is absent.");
                    else { failure = failure ?? reason; notes.Add("Default " + item + " metadata check did not complete (" + reason + ")."); }
                }
            // A future end makes the dump result partial even when both locations were read.
            if (future) { notes.Add(FutureLimit); failure = failure ?? "partial"; }
            if (failure != null) check.status = found || check.events.Count > 0 ? "partial" : failure;
            else if (!found) check.status = "unavailable";
            else check.status = check.events.Count == 0 ? "empty" : "ok";
            check.detail = string.Join(" ", notes);
            return check;
        }

        private static void AddOnce(List<string> notes, string text)
        {
            if (!notes.Contains(text)) notes.Add(text);
        }

        /// <summary>
        /// Maps an exception to a status word, checked in this order: denied, timeout, unavailable,
        /// then failed. Exceptions other than Win32Exception are matched on the low 16 bits of
        /// HResult, so an IOException carrying code 5 reads as denied. Returns null for anything
        /// else, and every caller then rethrows.
        /// </summary>
        private static string Reason(Exception error)
        {
            var win32 = error as System.ComponentModel.Win32Exception;
            int code = win32 == null ? (error.HResult & 0xffff) : win32.NativeErrorCode;
            if (error is UnauthorizedAccessException || error is SecurityException || code == 5) return "denied";
            if (error is TimeoutException || code == 0x102 || code == 1460) return "timeout";
            if (error is FileNotFoundException || error is DirectoryNotFoundException || error is EventLogNotFoundException || code == 2 || code == 3) return "unavailable";
            if (win32 != null || error is IOException || error is EventLogException || error is NotSupportedException || error is InvalidOperationException) return "failed";
            return null;
        }

        /// <summary>
        /// Parses an Event Viewer XML export without the Event Log API. Every Source check starts
        /// and stays partial with the FileScope note, and matching events go to the check at the
        /// same index as their Source. A parse error, an oversized file, the time limit, a
        /// malformed or duplicated field, the record cap, or finding no usable System or
        /// Application record throws InvalidDataException instead of returning a snapshot.
        /// </summary>
        private static Snapshot CaptureXml(string path, DateTimeOffset start, DateTimeOffset end)
        {
            if (start >= end) throw new ArgumentException("The review window must have an increasing start and end.");
            DateTime now = DateTime.UtcNow;
            var snapshot = new Snapshot { schemaVersion = 2, origin = "imported", startUtc = Stamp(start.UtcDateTime), endUtc = Stamp(end.UtcDateTime), collectedUtc = Stamp(now) };
            string note = FileScope + (end.UtcDateTime > now ? " " + FutureLimit : "");
            foreach (var source in Sources) snapshot.checks.Add(new Check { source = source.Name, status = "partial", detail = note });
            snapshot.checks.Add(new Check { source = "DumpMetadata", status = "unavailable", detail = FileDumpLimit });
            // DTDs are refused and no resolver is set, so no external content is fetched; the
            // reader skips comments and processing instructions.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = XmlSizeLimit, IgnoreComments = true, IgnoreProcessingInstructions = true };
            int records = 0; bool seen = false; var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Checked before parsing, so an oversized file is rejected without being read.
                    if (file.Length > XmlSizeLimit) throw new InvalidDataException("Choose a smaller XML export (32 MiB maximum).");
                    using (var reader = XmlReader.Create(file, settings))
                    {
                        reader.MoveToContent();
                        // A multi-record export has an Events root, with or without the event
                        // namespace; a single-record export has an Event root in that namespace.
                        bool document = reader.LocalName == "Events" && (reader.NamespaceURI.Length == 0 || reader.NamespaceURI == EventNamespace);
                        bool single = reader.LocalName == "Event" && reader.NamespaceURI == EventNamespace;
                        if (!document && !single) throw new InvalidDataException("Choose a Windows Event Viewer XML export.");
                        do
                        {
                            if (clock.Elapsed >= XmlBudget) throw new InvalidDataException("The XML import time limit was reached. Export a shorter interval.");
                            // Non-element nodes and the Events root are passed over, so only
                            // direct Event children or a single root Event are processed.
                            if (reader.NodeType != XmlNodeType.Element
                                || (document && reader.Depth == 0)) continue;
                            // Any other element at this level fails the whole import rather than
                            // being skipped.
                            if (reader.Depth != (document ? 1 : 0) || reader.LocalName != "Event" || reader.NamespaceURI != EventNamespace)
                                throw new InvalidDataException("The XML export contains an unexpected record format.");
                            if (++records > XmlRecordLimit) throw new InvalidDataException("Limit the XML export to 20,000 event records.");
                            // ReadSubtree limits field parsing to this Event; once it is disposed,
                            // the outer reader sits at the end of the Event, so the next Read
                            // moves to the following record.
                            using (var record = reader.ReadSubtree())
                            {
                                var fields = ReadExportFields(record);
                                // seen is set for any usable System or Application record, even
                                // one outside the window or matching no Source, so an empty window
                                // is not an error.
                                if (AddExportEvent(fields, snapshot, start, end)) seen = true;
                            }
                        } while (reader.Read());
                    }
                }
            }
            catch (XmlException) { throw new InvalidDataException("The XML export could not be read as a Windows event document."); }
            // Checked again after the loop, because the last record's parsing may have run past
            // the limit.
            if (clock.Elapsed >= XmlBudget) throw new InvalidDataException("The XML import time limit was reached. Export a shorter interval.");
            if (!seen) throw new InvalidDataException("The XML contains no usable Windows System or Application event records.");
            Check whea = snapshot.checks.Find(c => c.source == "WHEA");
            // WHEA events were collected without a cap, so selection and its notes happen once,
            // after every record has been read.
            whea.events = HardwareGuide.SelectEvidence(whea.events, n => AddDetail(whea, n));
            return snapshot;
        }

        /// <summary>
        /// Raw text of the fields read from one exported Event; each field stays null until it is
        /// set once.
        /// </summary>
        private sealed class ExportEvent
        {
            internal string Provider, Channel, Timestamp, RecordId, EventId, KernelCode, WerCode;
        }

        /// <summary>
        /// Walks one Event subtree: depth 1 nodes pick the current section and depth 2 elements in
        /// the event namespace supply values. The stop-code Data name is chosen on entering
        /// EventData from the channel, provider and ID already read, so a System header placed
        /// after EventData leaves the code unread. A second System header or a repeated field
        /// throws.
        /// </summary>
        private static ExportEvent ReadExportFields(XmlReader record)
        {
            var fields = new ExportEvent();
            string section = null, stopName = null;
            bool systemSeen = false;
            while (record.Read())
            {
                if (record.Depth == 1)
                {
                    // Every depth 1 node, including end tags and whitespace, resets the section
                    // and stop name, so values are read only between a section's start and end
                    // tags.
                    section = record.NodeType == XmlNodeType.Element && record.NamespaceURI == EventNamespace ? record.LocalName : null;
                    stopName = null;
                    if (section == "System")
                    {
                        if (systemSeen) throw new InvalidDataException("An event has more than one System header.");
                        systemSeen = true;
                    }
                    int id;
                    // Only System-channel sources get a stop name here; their Source type decides
                    // whether param1 or BugcheckCode is captured.
                    if (section == "EventData" && fields.Channel == "System"
                        && int.TryParse(fields.EventId, NumberStyles.None, CultureInfo.InvariantCulture, out id))
                    {
                        int source = FindExportSource(fields.Channel, fields.Provider, id);
                        if (source >= 0) stopName = Sources[source].Type;
                    }
                    continue;
                }
                if (record.NodeType != XmlNodeType.Element || record.Depth != 2 || record.NamespaceURI != EventNamespace) continue;
                if (section == "System")
                {
                    switch (record.LocalName)
                    {
                        // Provider and TimeCreated come from attributes, and the remaining fields
                        // from element text.
                        case "Provider": SetOnce(ref fields.Provider, record.GetAttribute("Name")); break;
                        case "TimeCreated": SetOnce(ref fields.Timestamp, record.GetAttribute("SystemTime")); break;
                        case "Channel": SetOnce(ref fields.Channel, ReadExportValue(record)); break;
                        case "EventRecordID": SetOnce(ref fields.RecordId, ReadExportValue(record)); break;
                        case "EventID": SetOnce(ref fields.EventId, ReadExportValue(record)); break;
                    }
                }
                else if (section == "EventData" && record.LocalName == "Data")
                {
                    if (stopName == "bugcheck" && record.GetAttribute("Name") == "param1") SetOnce(ref fields.WerCode, ReadExportValue(record));
                    if (stopName == "unclean" && record.GetAttribute("Name") == "BugcheckCode") SetOnce(ref fields.KernelCode, ReadExportValue(record));
                }
            }
            return fields;
        }

        /// <summary>
        /// Reads the text of a simple element; a child element makes ReadElementContentAsString
        /// throw XmlException, which CaptureXml reports as an unreadable document.
        /// </summary>
        private static string ReadExportValue(XmlReader field)
        {
            using (var reader = field.ReadSubtree())
            {
                reader.Read();
                return reader.ReadElementContentAsString().Trim();
            }
        }

        /// <summary>
        /// Throws when the field already holds a value, so an event with two Channel or EventID
        /// elements rejects the import; a null value, such as a missing attribute, leaves the field
        /// unset.
        /// </summary>
        private static void SetOnce(ref string field, string value)
        {
            if (field != null) throw new InvalidDataException("An event contains a duplicated evidence field.");
            field = value;
        }

        /// <summary>
        /// Returns true for a usable record: a System or Application channel, a provider, an ID up
        /// to 65535, a parseable time and a record ID. Matching a Source or falling in the window
        /// is not required. Undated or unidentified records that match a Source add a note to that
        /// Source's check.
        /// </summary>
        private static bool AddExportEvent(ExportEvent item, Snapshot snapshot, DateTimeOffset start, DateTimeOffset end)
        {
            if ((item.Channel != "System" && item.Channel != "Application") || string.IsNullOrWhiteSpace(item.Provider)) return false;
            int id;
            // NumberStyles.None rejects signs, spaces and separators.
            if (!int.TryParse(item.EventId, NumberStyles.None, CultureInfo.InvariantCulture, out id) || id > 65535) return false;
            int index = FindExportSource(item.Channel, item.Provider, id);
            DateTimeOffset timestamp;
            long record;
            if (!ReadExportTime(item.Timestamp, out timestamp) || !long.TryParse(item.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out record))
            {
                if (index >= 0) AddDetail(snapshot.checks[index], "Undated or unidentified records were omitted.");
                return false;
            }
            // Records that match no Source or fall outside the window still count as usable.
            if (index < 0 || timestamp < start || timestamp > end) return true;
            Source spec = Sources[index];
            var observation = new Observation { type = spec.EventType(id), timeUtc = Stamp(timestamp.UtcDateTime), @ref = record };
            observation.code = spec.Type == "bugcheck" ? ReadStopCode(item.WerCode) : spec.Type == "unclean" ? ReadStopCode(item.KernelCode) : null;
            Check group = snapshot.checks[index];
            // WHEA keeps every match for the SelectEvidence pass in CaptureXml; other sources keep
            // their 50 newest through KeepNewest.
            if (spec.Name == "WHEA") group.events.Add(observation);
            else if (KeepNewest(group.events, observation)) AddDetail(group, "Only the 50 newest matches were included.");
            return true;
        }

        /// <summary>
        /// Returns the index of the first Source with this channel, a case-insensitively equal
        /// provider and this ID, or -1; in an import snapshot the same index addresses the matching
        /// check.
        /// </summary>
        private static int FindExportSource(string channel, string provider, int id)
        {
            return Array.FindIndex(Sources, source => source.Channel == channel && Array.Exists(source.Providers,
                p => string.Equals(p, provider, StringComparison.OrdinalIgnoreCase)) && Array.IndexOf(source.Ids, id) >= 0);
        }

        /// <summary>
        /// Accepts only stamps ending in Z or in a +hh:mm or -hh:mm offset. The pattern allows at
        /// most seven fraction digits, so an eighth digit of 0, or an eighth and ninth that are
        /// both 0, is removed first; a nonzero extra digit stays and the parse fails. For example,
        /// a fraction .123456700Z has nine digits, loses the last two zeros and parses as .1234567.
        /// </summary>
        private static bool ReadExportTime(string value, out DateTimeOffset stamp)
        {
            stamp = default(DateTimeOffset);
            if (string.IsNullOrEmpty(value)) return false;
            bool utc = value.EndsWith("Z", StringComparison.Ordinal);
            bool local = value.Length >= 6 && (value[value.Length - 6] == '+' || value[value.Length - 6] == '-')
                && value[value.Length - 3] == ':';
            if (!utc && !local) return false;
            if (value.Length > 27 && value[19] == '.')
            {
                int fraction = value.EndsWith("Z", StringComparison.Ordinal) ? value.Length - 1 : value.Length - 6;
                if (fraction == 28 && value[27] == '0') value = value.Remove(27, 1);
                if (fraction == 29 && value[27] == '0' && value[28] == '0') value = value.Remove(27, 2);
            }
            // K reads Z as a zero offset and a numeric offset as written; later comparisons with
            // start and end use the UTC instant.
            return DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp);
        }

        /// <summary>
        /// Appends the sentence after a space unless the detail already contains it; the detail
        /// must not be null, which CaptureXml ensures by seeding every check.
        /// </summary>
        private static void AddDetail(Check check, string sentence)
        {
            if (!check.detail.Contains(sentence)) check.detail += " " + sentence;
        }

        /// <summary>
        /// Builds a readable source label for a history entry; an unknown name makes Sources.Single
        /// throw. For a valid WHEA type other than hardware, the eight-character hardware prefix is
        /// cut off, so hardware17 gives System / Microsoft-Windows-WHEA-Logger / ID 17. Sources
        /// with one ID show that ID, and those with several show ID unavailable.
        /// </summary>
        internal static string HistorySource(string name, string type = null)
        {
            if (name == "RestartReview") return "System / " + type;
            if (name == "DumpMetadata") return "Dump file last write";
            Source source = Sources.Single(s => s.Name == name);
            string provider = name == "StorageReset" ? "Selected storage drivers" : source.Provider;
            if (name == "WHEA" && HardwareGuide.Valid(type) && type != "hardware")
                return "System / " + provider + " / ID " + type.Substring(8);
            return source.Channel + " / " + provider + (source.Ids.Length == 1 ? " / ID " + source.Ids[0].ToString(CultureInfo.InvariantCulture) : " / ID unavailable");
        }

        /// <summary>
        /// Time budget for one event query, retention check or dump scan; each call starts its own
        /// stopwatch.
        /// </summary>
        private static readonly TimeSpan Budget = TimeSpan.FromSeconds(5);

        /// <summary>
        /// One evidence source: the check name, the Type used as its event type, a display
        /// provider, the providers matched in queries and imports, its channel and its event IDs.
        /// </summary>
        private sealed class Source
        {
            internal readonly string Name, Type, Provider;
            internal readonly string[] Providers;
            internal readonly int[] Ids;
            internal readonly string Channel = "System", IdFilter;
            /// <summary>
            /// Joins every provider with or into one parenthesised XPath clause.
            /// </summary>
            internal string ProviderFilter
            {
                get
                {
                    return "(" + string.Join(" or ", Providers.Select(
                        p => "Provider[@Name='" + p + "']")) + ")";
                }
            }
            /// <summary>
            /// WHEA events get hardware followed by the ID, for example hardware19; every other
            /// source uses its Type.
            /// </summary>
            internal string EventType(int id)
            {
                return Name == "WHEA" ? "hardware" + id.ToString(CultureInfo.InvariantCulture) : Type;
            }
            internal Source(string name, string type, string provider, params int[] ids)
            {
                Name = name; Type = type; Provider = provider; Providers = new[] { provider }; Ids = ids;
                IdFilter = string.Join(" or ", Array.ConvertAll(ids,
                    id => "EventID=" + id.ToString(CultureInfo.InvariantCulture)));
            }

            /// <summary>
            /// Takes the channel and the provider list from the guide; Provider becomes those names
            /// joined with ' / ' and serves only as a label.
            /// </summary>
            internal Source(IncidentGuide guide) : this(guide.Name, guide.Type, string.Join(" / ", guide.Providers), guide.Id)
            {
                Channel = guide.Channel; Providers = guide.Providers;
            }
        }

        /// <summary>
        /// Order matters: Capture and CaptureXml add checks in this order, and CaptureXml addresses
        /// them by the indexes FindExportSource returns. The fixed System sources come first,
        /// followed by one Source per IncidentGuide entry.
        /// </summary>
        private static readonly Source[] Sources = new[] {
            new Source("BugCheck", "bugcheck", "Microsoft-Windows-WER-SystemErrorReporting", 1001),
            new Source("KernelPower", "unclean", "Microsoft-Windows-Kernel-Power", 41),
            new Source("Display", "display", "Display", 4101),
            new Source("WHEA", "hardware", "Microsoft-Windows-WHEA-Logger", 1, 17, 18, 19, 20, 46, 47),
            new Source("PlannedRestart", "planned", "User32", 1074),
            new Source("Update", "update", "Microsoft-Windows-WindowsUpdateClient", 19) }.Concat(
            IncidentGuide.All.Select(g => new Source(g))).ToArray();
        /// <summary>
        /// Total time allowed for an XML import, checked before each node and again after the loop.
        /// </summary>
        private static readonly TimeSpan XmlBudget = TimeSpan.FromSeconds(15);
    }
}
