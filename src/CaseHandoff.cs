/*
 * Builds, saves and reopens a case ZIP that holds exactly two entries, case.json and summary.txt,
 * for one reported PC problem. Create and CreateRange check the symptom, the summary heading and
 * the evidence window bounds. They then serialize a JSON payload that carries the summary's
 * SHA-256, and IncludeRestart may rewrite that payload to version 6 with restart records and a
 * second hash. Open reads the ZIP under size limits, and Decode checks the format, version, field
 * set and hashes. Decode then rebuilds the case through the same Create or CreateRange calls, so
 * every creation rule is enforced again on import. Origin labels are changed to "imported" only
 * after that rebuild, because the rebuild still needs the sender's origin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CrashCart {
// Portable one- or two-window case ZIP. A range case has one snapshot; a
// timestamped incident has a window starting 30 minutes before it and an
// optional startup window. Summary.txt is verified against the JSON checksum.
sealed class CaseHandoff {
    internal const string Format = "CrashCart.HomeCase";
    /// <summary>
    /// Strict UTF-8: no byte-order mark is written, and invalid text throws instead of being
    /// replaced. ReadEntry turns that exception into a readable error.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Limits are 1,048,576 bytes for case.json, 131,072 for the summary and 2,097,152 for the
    /// whole ZIP file.
    /// </summary>
    const int JsonLimit = 1 << 20, SummaryLimit = 128 << 10, ArchiveLimit = 2 << 20;
    /// <summary>
    /// Stays null for range cases, so the Incident getter refuses to read it for them.
    /// </summary>
    DateTimeOffset? incidentTime;
    internal const string OwnerBrand = "Brightwater Helpdesk";
    const string LegacyBrand = "CrashCart Home";
    internal Snapshot Primary { get; private set; }
    internal Snapshot StartupEvidence { get; private set; }
    internal string Symptom { get; private set; }
    internal DateTimeOffset Incident { get {
            if (IsRange) throw new InvalidOperationException(
                "No incident time was given for this range.");
            return incidentTime.Value; } private set { incidentTime = value; } }
    internal bool IsRange { get; private set; }
    internal DateTimeOffset RangeStart { get; private set; }
    internal DateTimeOffset RangeEnd { get; private set; }
    internal DateTimeOffset? Startup { get; private set; }
    internal string Summary { get; private set; }
    internal string EvidenceJson { get; private set; }
    internal bool IsDemo { get; private set; }
    /// <summary>
    /// Derived from the case contents. Attached restart records give 6. A schema-2 snapshot gives 5
    /// for a range and 4 for an incident. Otherwise a range gives 3, a blue-screen incident gives 2
    /// and any other incident gives 1. Decode reverses this mapping: version 4 or higher must carry
    /// schema 2.
    /// </summary>
    internal int Version { get { if (Restarts != null) return 6; if (Primary.schemaVersion == 2) return IsRange ? 5 : 4;
            if (!IsRange) return Symptom == BlueScreenReview.Symptom ? 2 : 1; return 3; } }
    internal BlueScreenReview BlueScreen { get; private set; }
    CaseHandoff() { }
    /// <summary>
    /// Gathers every event code from the primary window, the startup window and the restart rows.
    /// It then flags the summary if it pairs replace/swap/buy/purchase with a part name within 70
    /// characters on one sentence line, or if it cites a nonzero hex value that no record carries.
    /// For example, "0x9F" warns unless some record has code 159, while "0x0" never warns.
    /// </summary>
    internal string SummaryWarning { get { var known = Primary.checks.SelectMany(c => c.events).Select(e => e.code).ToList();
        if (StartupEvidence != null) known.AddRange(StartupEvidence.checks.SelectMany(c => c.events).Select(e => e.code));
        if (Restarts != null) known.AddRange(Restarts.Rows.Select(r => r.Code));
        var warning = Regex.IsMatch(Summary, @"\b(replace|swap|buy|purchase)\b[^.\r\n]{0,70}\b(ram|modules?|drives?|cpu|gpu|ssd|motherboard|battery|power supply)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        foreach (Match match in Regex.Matches(Summary, @"\b0x[0-9a-f]{1,8}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
            var value = Convert.ToInt64(match.Value.Substring(2), 16);
            if (value > 0 && !known.Contains(value)) warning = true; }
        return warning ? "Warning: owner summary disagrees with records or suggests a parts replacement. Verify against original evidence before acting." + Environment.NewLine : ""; } }
    /// <summary>
    /// Restart records live on the primary snapshot, so they travel with it.
    /// </summary>
    internal RestartReview Restarts { get { return Primary.Restarts; } }
    /// <summary>
    /// Fixed shape whose serialized form is hashed. ReadRestart rebuilds this same object and
    /// serializes it again, so field names and order must stay identical for the hash to match.
    /// </summary>
    static object RestartData(RestartReview review) {
        return new { status = review.Status, match = review.Match, through = Stamp(review.Through.ToUniversalTime()),
            previousShutdownUtc = review.Previous.HasValue ? Stamp(review.Previous.Value.ToUniversalTime()) : null,
            rows = review.Rows.Select(r => new { id = r.Id, at = Stamp(r.At.ToUniversalTime()), shutdown = r.Shutdown.HasValue ? Stamp(r.Shutdown.Value.ToUniversalTime()) : null, code = r.Code }).ToArray() }; }
    /// <summary>
    /// Must run after EvidenceJson is written, because it parses that JSON and rewrites it.
    /// Schema-1 snapshots silently ignore restart records. Otherwise a non-demo case with no
    /// startup window, the same range mode and a summary containing the matching section text is
    /// required.
    /// </summary>
    void IncludeRestart(RestartReview review) {
        if (review == null || Primary.schemaVersion == 1) return;
        if (IsDemo || Startup.HasValue || IsRange != review.IsRange || Primary.schemaVersion != 2 ||
                !Summary.Contains(IsRange ? "Startups and shutdowns" : RestartReview.Heading))
            throw new InvalidDataException("The restart check does not belong to this case.");
        // Set before re-serializing so the Version getter also reports 6 from now on.
        Primary.Restarts = review;
        var serializer = Serializer();
        var payload = (IDictionary<string, object>)serializer.DeserializeObject(EvidenceJson);
        payload["version"] = 6; payload["restartReview"] = RestartData(review);
        // Hashing the summary and the serialized review together binds the restart records to this
        // exact summary text.
        payload["restartSha256"] = HashSummary(Summary + "\n" + serializer.Serialize(payload["restartReview"]));
        EvidenceJson = serializer.Serialize(payload);
    }
    /// <summary>
    /// Rebuilds restart records from the JSON and checks that the stored derived fields and the
    /// hash agree with what the rows produce.
    /// </summary>
    static RestartReview ReadRestart(IDictionary<string, object> root, string summary, bool range) {
        var raw = root["restartReview"] as IDictionary<string, object>;
        var error = new InvalidDataException("Restart records do not match this case. Request a fresh export.");
        // Exactly these five keys are required; extra or missing keys are rejected.
        if (raw == null || raw.Count != 5 || !new[] { "status", "through", "match", "previousShutdownUtc", "rows" }.All(raw.ContainsKey)) throw error;
        var rows = raw["rows"] as object[]; var status = raw["status"] as string; var start = ParseStamp(root[range ? "rangeStart" : "incidentTime"]);
        var through = ParseStamp(raw["through"]);
        // At most 50 rows are allowed, and the window must run forward from rangeStart or
        // incidentTime. For a range it must end exactly at rangeEnd. For an incident it may span
        // at most 24 hours.
        if (rows == null || rows.Length > 50 || start >= through || (range ? through != ParseStamp(root["rangeEnd"]) : through - start > TimeSpan.FromHours(24))) throw error;
        var parsed = new List<RestartReview.Row>();
        // Allowed event ids depend on the mode; any other id rejects the whole case.
        var ids = range ? new[] { 12, 13, 6005, 6006, 6008 } : new[] { 12, 6008, 41, 1001 };
        foreach (var value in rows) { var item = value as IDictionary<string, object>;
            if (item == null || item.Count != 4 || !new[] { "id", "at", "shutdown", "code" }.All(item.ContainsKey) || !(item["id"] is int) || !ids.Contains((int)item["id"])) throw error;
            var id = (int)item["id"]; var at = ParseStamp(item["at"]); DateTimeOffset? shutdown = item["shutdown"] == null ? (DateTimeOffset?)null : ParseStamp(item["shutdown"]); var code = item["code"];
            // Each row must fall inside the window, and only id 6008 may carry a shutdown time.
            if (at < start || at > through || (shutdown.HasValue && id != 6008)) throw error;
            // A code is allowed only on ids 41 and 1001, must be a JSON integer, and must fit in 0
            // through 0xffffffff.
            if (code != null && (id != 41 && id != 1001 || (!(code is int) && !(code is long)) || Convert.ToInt64(code) < 0 || Convert.ToInt64(code) > 0xffffffff)) throw error;
            parsed.Add(new RestartReview.Row(id, at, shutdown, code == null ? (long?)null : Convert.ToInt64(code))); }
        // A failed status cannot come with rows.
        if (status != "ok" && parsed.Count > 0) throw error;
        // The RestartReview factories get a callback that returns the parsed rows. This means
        // Match and Previous are computed again from the rows instead of being taken from the
        // file.
        var review = status != "ok" ? RestartReview.Failure(through, range, status, false) : range ? RestartReview.Range(start, through, (a, b) => parsed) : RestartReview.Check(start, through, (a, b) => parsed);
        var jsonRows = Serializer().Serialize(RestartData(review));
        // The summary's "Previous shutdown reported by Windows:" line must be present exactly when
        // the recomputed review matches.
        if (!Equals(raw["match"], review.Match) || !Equals(raw["previousShutdownUtc"], review.Previous.HasValue ? Stamp(review.Previous.Value.ToUniversalTime()) : null) ||
                review.Rows.Length != parsed.Count || !HashSummary(summary + "\n" + jsonRows).Equals(root["restartSha256"]) ||
                (review.Match && !summary.Contains("Previous shutdown reported by Windows:")) || (!review.Match && summary.Contains("Previous shutdown reported by Windows:")))
            throw error;
        return review; }
    /// <summary>
    /// Returns null when there is no startup window. Coverage is trimmed to KernelPower to match
    /// the only check kept in that window.
    /// </summary>
    internal Assessment AssessStartup() {
        if (StartupEvidence == null) return null;
        var result = Core.Assess(StartupEvidence);
        result.coverage.RemoveAll(c => c.source != "KernelPower");
        return result; }
    static void CheckSymptom(string symptom, bool demo, int schema) {
        // Schema-2 snapshots also accept the app-freeze symptom. Demo cases accept one extra
        // sentence-style symptom.
        if (schema == 2 && symptom == IncidentGuide.ApplicationSymptom) return;
        if (symptom != BlueScreenReview.Symptom && symptom != "My screen went black" && symptom != "My PC restarted unexpectedly" && symptom != "My PC froze" &&
                (!demo || symptom != "The screen went black. The owner held the power button to restart.")) throw new InvalidDataException("The case has an unrecognized symptom."); }
    static void CheckSummary(string summary, string heading) {
        // Length is checked in characters and in UTF-8 bytes against the same 131,072 limit. After
        // converting CRLF to LF, the text must start with the heading plus a newline. Control
        // characters other than CR, LF and tab are rejected.
        if (string.IsNullOrEmpty(summary) || summary.Length > SummaryLimit || Utf8.GetByteCount(summary) > SummaryLimit ||
                !summary.Replace("\r\n", "\n").StartsWith(heading.Replace("\r\n", "\n") + "\n", StringComparison.Ordinal) || summary.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t'))
            throw new InvalidDataException("The readable summary is too large, has an invalid label, or contains invalid text."); }
    static string ReadHeading(string summary, string heading) {
        // Summaries that start with the older brand label get a heading in that form, so they
        // still pass CheckSummary; all others are checked against the current heading.
        var legacy = heading.Replace(OwnerBrand, LegacyBrand);
        var firstLine = legacy.Split('\n')[0].TrimEnd('\r');
        return summary != null && summary.StartsWith(firstLine, StringComparison.Ordinal) ? legacy : heading;
    }
    internal static string RangeHeading(string symptom, DateTimeOffset start, DateTimeOffset end) {
        var nl = Environment.NewLine;
        // Built with Environment.NewLine; CheckSummary normalizes line endings on both sides, so
        // summaries written on another platform still match.
        return "Checked on this PC | " + OwnerBrand + " | Custom time range" + nl + nl +
            "What you reported" + nl + symptom + ". The exact incident time is unknown." + nl + nl +
            "From " + start.ToString("MMM d, yyyy h:mm:ss tt 'UTC'zzz", CultureInfo.InvariantCulture) + nl +
            "Through " + end.ToString("MMM d, yyyy h:mm:ss tt 'UTC'zzz", CultureInfo.InvariantCulture);
    }
    internal static CaseHandoff CreateRange(Snapshot primary, string symptom, DateTimeOffset start,
        DateTimeOffset end, string summary, RestartReview review = null) {
        // Only live reviews can become range cases. Decode relabels origin only after this check,
        // so imported ranges still pass.
        if (primary == null || primary.origin != "live") throw new InvalidDataException(
            "A custom time range requires a live Home review.");
        CheckSymptom(symptom, false, primary.schemaVersion);
        CheckSummary(summary, ReadHeading(summary, RangeHeading(symptom, start, end)));
        var window = Rules.Normalize(primary);
        var collected = DateTimeOffset.Parse(window.collectedUtc, CultureInfo.InvariantCulture);
        // The start must fall on a whole minute, and start < end <= collection time. The
        // round-trip UTC strings must equal the window's stored bounds character for character.
        if (start.Ticks % TimeSpan.FromMinutes(1).Ticks != 0 || start >= end || end > collected ||
                start.UtcDateTime.ToString("o", CultureInfo.InvariantCulture) != window.startUtc ||
                end.UtcDateTime.ToString("o", CultureInfo.InvariantCulture) != window.endUtc)
            throw new InvalidDataException("The selected time range and the evidence window do not match.");
        var result = new CaseHandoff { Primary = window, Symptom = symptom, Summary = summary,
            IsRange = true, RangeStart = start, RangeEnd = end };
        result.EvidenceJson = Serializer().Serialize(new { format = Format, version = result.Version,
            origin = window.origin, symptom, rangeStart = Stamp(start), rangeEnd = Stamp(end),
            primary = window, summarySha256 = HashSummary(summary) });
        // The size check comes after this call, so it counts any restart records added here.
        result.IncludeRestart(review);
        if (Utf8.GetByteCount(result.EvidenceJson) > JsonLimit) throw new InvalidDataException(
            "This time range exceeds the case file size limit. Try a shorter range.");
        return result; }
    // The checked summary is the necessary human label.
    internal static CaseHandoff Create(Snapshot primary, string symptom, DateTimeOffset incident,
        DateTimeOffset? startup, Snapshot startupEvidence, string summary, RestartReview review = null) {
        // Only "live" and "demo" origins are accepted; "imported" is rejected, so Decode must
        // relabel after rebuilding.
        if (primary == null || (primary.origin != "live" && primary.origin != "demo"))
            throw new InvalidDataException("The case needs a Home review with a known origin.");
        var demo = primary.origin == "demo"; CheckSymptom(symptom, demo, primary.schemaVersion);
        // The heading is the first line only; demo cases use a different first label.
        var heading = ReadHeading(summary, (demo ? "Fictional example" : "Checked on this PC") + " | " + OwnerBrand);
        CheckSummary(summary, heading);
        // The heading is a single line, so its length indexes correctly into the LF-normalized
        // text.
        var detail = summary.Replace("\r\n", "\n").Substring(heading.Length);
        var semantic = detail.StartsWith("\n\nWhat happened\n", StringComparison.Ordinal) ||
            detail.StartsWith("\n\nWhat you reported\n", StringComparison.Ordinal);
        var crash = symptom == BlueScreenReview.Symptom;
        // The section check applies to schema-2 snapshots, to blue screens, and to any summary
        // that already uses a section heading. Blue screens must open with "What you reported",
        // others with "What happened", followed by the symptom and " (".
        if (((primary.schemaVersion == 2) || semantic || crash) && !detail.StartsWith((crash ? "\n\nWhat you reported\n" : "\n\nWhat happened\n") + symptom + " (", StringComparison.Ordinal))
            throw new InvalidDataException("The reported problem and readable summary disagree. Ask for a fresh case ZIP.");
        // A startup time and its evidence are both present or both absent. The startup cannot
        // precede the incident and must share the primary's origin.
        if (startup.HasValue != (startupEvidence != null) || (startup.HasValue && (startup.Value < incident || startupEvidence.origin != primary.origin)))
            throw new InvalidDataException("The startup time and its evidence do not match this case.");
        // The primary window starts exactly 30 minutes before the incident and ends within 10
        // minutes after it. The startup window uses 5 and 5.
        var result = new CaseHandoff { Primary = CheckedWindow(primary, incident, 30, 10), Symptom = symptom,
            Incident = incident, Startup = startup, Summary = summary, IsDemo = demo };
        if (symptom == BlueScreenReview.Symptom) result.BlueScreen = BlueScreenReview.From(result.Primary, incident);
        if (startup.HasValue) { result.StartupEvidence = CheckedWindow(startupEvidence, startup.Value, 5, 5);
            // Only KernelPower checks survive in the startup window; Decode requires exactly one
            // such check on import.
            result.StartupEvidence.checks.RemoveAll(c => c.source != "KernelPower"); }
        var serializer = Serializer();
        result.EvidenceJson = serializer.Serialize(new { format = Format,
            version = result.Version, origin = primary.origin, symptom,
            incidentTime = Stamp(incident), startupTime = startup.HasValue ? Stamp(startup.Value) : null,
            primary = result.Primary, startupEvidence = result.StartupEvidence,
            summarySha256 = HashSummary(summary) });
        result.IncludeRestart(review);
        if (Utf8.GetByteCount(result.EvidenceJson) > JsonLimit)
            throw new InvalidDataException("This incident exceeds the case file size limit.");
        return result;
    }
    /// <summary>
    /// For an anchor at 14:30 with 30 and 10, the window must start at 14:00 and end between 14:30
    /// and 14:40. Its collection time must be at or after that end.
    /// </summary>
    static Snapshot CheckedWindow(Snapshot input, DateTimeOffset anchor, int before, int after) {
        var result = Rules.Normalize(input);
        var start = DateTimeOffset.Parse(result.startUtc, CultureInfo.InvariantCulture);
        var end = DateTimeOffset.Parse(result.endUtc, CultureInfo.InvariantCulture);
        var collected = DateTimeOffset.Parse(result.collectedUtc, CultureInfo.InvariantCulture);
        if (anchor - start != TimeSpan.FromMinutes(before) || end < anchor || end - anchor > TimeSpan.FromMinutes(after) || collected < end)
            throw new InvalidDataException("An evidence window does not match its reported time.");
        return result;
    }
    /// <summary>
    /// A fresh instance per call, limited to the JSON size limit and a nesting depth of 32.
    /// </summary>
    static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = JsonLimit, RecursionLimit = 32 }; }
    static string Stamp(DateTimeOffset time) { return time.ToString("o", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Produces 64 uppercase hex characters with no separators; the stored hashes are compared to
    /// this exact form.
    /// </summary>
    static string HashSummary(string summary) { using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Utf8.GetBytes(summary))).Replace("-", ""); }
    internal void Save(string path) {
        // The archive is opened with leaveOpen true, so the stream stays owned and closed by
        // Core.WriteFile.
        Core.WriteFile(path, stream => { using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) { WriteEntry(zip, "case.json", EvidenceJson); WriteEntry(zip, "summary.txt", Summary); } }); }
    static void WriteEntry(ZipArchive zip, string name, string text) { using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), Utf8)) writer.Write(text); }
    internal static CaseHandoff Open(string path) {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // Checked before opening the archive, so an oversized file is never parsed.
            if (stream.Length > ArchiveLimit) throw new InvalidDataException("The case ZIP exceeds the 2 MiB limit.");
            // Exactly two entries, with these two names, are accepted.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) { if (zip.Entries.Count != 2 ||
                zip.GetEntry("case.json") == null || zip.GetEntry("summary.txt") == null)
                    throw new InvalidDataException("Choose a CrashCart case ZIP containing case.json and summary.txt.");
                var json = ReadEntry(zip.GetEntry("case.json"), JsonLimit);
                var prose = ReadEntry(zip.GetEntry("summary.txt"), SummaryLimit);
                return Decode(json, prose);
            }
        }
    }
    static string ReadEntry(ZipArchiveEntry entry, int limit) {
        // The declared length sets the buffer size. The loop rejects entries that end early, and
        // the extra ReadByte rejects entries longer than declared.
        if (entry.Length <= 0 || entry.Length > limit) throw new InvalidDataException("A case file is empty or exceeds the size limit.");
        var bytes = new byte[entry.Length];
        using (var input = entry.Open()) { int at = 0; while (at < bytes.Length) { var got = input.Read(bytes, at, bytes.Length - at); if (got == 0) throw new InvalidDataException("The case ZIP ended early."); at += got; }
            if (input.ReadByte() != -1) throw new InvalidDataException("A case file exceeds its declared size."); }
        try { return Utf8.GetString(bytes); } catch (DecoderFallbackException error) { throw new InvalidDataException("A case file contains invalid UTF-8 text.", error); }
    }
    static DateTimeOffset ParseStamp(object raw) {
        DateTimeOffset result;
        // Non-string values become null and fail. Only the round-trip "o" format is accepted, so
        // every time carries its offset.
        if (!DateTimeOffset.TryParseExact(raw as string, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            throw new InvalidDataException("Each case time must include its original UTC offset.");
        return result;
    }
    static CaseHandoff Decode(string json, string summary) {
        IDictionary<string, object> root;
        try { root = Serializer().DeserializeObject(json) as IDictionary<string, object>; }
        catch (ArgumentException error) { throw new InvalidDataException("The case JSON could not be read.", error); }
        catch (InvalidOperationException error) { throw new InvalidDataException("The case JSON could not be read.", error); }
        // The version must be a JSON integer; a version written as text or as a fraction is
        // rejected.
        if (root == null || !root.ContainsKey("format") || !root.ContainsKey("version") ||
                !Format.Equals(root["format"]) || !(root["version"] is int))
            throw new InvalidDataException("Choose an original " + OwnerBrand + " case ZIP.");
        var version = (int)root["version"];
        if (version < 1 || version > 6) throw new InvalidDataException("This case version is unsupported. Check for a newer Technician build.");
        // Versions 3 and 5 are always ranges. Version 6 is a range only when it carries
        // rangeStart.
        var range = version == 3 || version == 5 || (version == 6 && root.ContainsKey("rangeStart"));
        var fields = range
            ? new[] { "format", "version", "origin", "symptom", "rangeStart", "rangeEnd", "primary", "summarySha256" }
            : new[] { "format", "version", "origin", "symptom", "incidentTime", "startupTime", "primary", "startupEvidence", "summarySha256" };
        if (version == 6) fields = fields.Concat(new[] { "restartReview", "restartSha256" }).ToArray();
        if (root.Count != fields.Length || !fields.All(root.ContainsKey)) throw new InvalidDataException("The case fields do not match its version. Ask for a fresh case ZIP.");
        // Versions 1 and 2 differ only by the blue-screen symptom, so a mismatch is rejected.
        if (version <= 2 && (version == 2) != ((root["symptom"] as string) == BlueScreenReview.Symptom)) throw new InvalidDataException("The case version and reported problem disagree. Ask for a fresh case ZIP.");
        // The summary hash is checked before any evidence is decoded.
        if (!HashSummary(summary).Equals(root["summarySha256"])) throw new InvalidDataException("The readable summary does not match the evidence file. Ask for a fresh export.");
        var restart = version == 6 ? ReadRestart(root, summary, range) : null;
        var snapshotSchema = version >= 4 ? 2 : 1;
        var primary = Core.DecodeSnapshotFields(root["primary"] as IDictionary<string, object>);
        if (primary.origin != root["origin"] as string) throw new InvalidDataException("The case and included evidence have different origin labels.");
        if (primary.schemaVersion != snapshotSchema) throw new InvalidDataException("The snapshot does not match this case version.");
        // Rebuilding through CreateRange reapplies every creation rule while the origin is still
        // "live".
        if (range) { var carriedRange = CaseHandoff.CreateRange(primary,
                root["symptom"] as string, ParseStamp(root["rangeStart"]), ParseStamp(root["rangeEnd"]), summary, restart);
            carriedRange.Primary.origin = "imported"; return carriedRange; }
        Snapshot startupEvidence = null;
        if (root["startupEvidence"] != null) { startupEvidence = Core.DecodeSnapshotFields(root["startupEvidence"] as IDictionary<string, object>);
            if (startupEvidence.checks.Count != 1 || startupEvidence.checks[0].source != "KernelPower") throw new InvalidDataException("The startup window must contain only the unexpected-shutdown check."); }
        DateTimeOffset? startup = root["startupTime"] == null ? (DateTimeOffset?)null : ParseStamp(root["startupTime"]);
        var result = CaseHandoff.Create(primary, root["symptom"] as string, ParseStamp(root["incidentTime"]),
            startup, startupEvidence, summary, restart);
        // Demo cases keep their "demo" origin; real cases are marked as imported after the
        // rebuild.
        if (!result.IsDemo) { result.Primary.origin = "imported"; if (result.StartupEvidence != null) result.StartupEvidence.origin = "imported"; }
        return result;
    }
}

}
