/*
 * Checks a crash-review snapshot and turns it into an assessment. Normalize first checks the
 * schema and the time window, then passes each known source through ReadSource. ReadSource keeps
 * only well-formed, in-window, de-duplicated observations and rebuilds a status and a note string
 * for each source. Assess then works on this normalized snapshot. It builds one coverage row per
 * source, then findings in FindingOrder with at most a few sample records each. Stop errors also
 * get matched stop codes and nearby dump files. The first finding sets the summary and next step,
 * and StopCodeGuide supplies the per-code text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace CrashCart {
    /// <summary>
    /// Holds the source table and every validation and wording rule. All members are static and
    /// read-only, so Assess can be called repeatedly on different snapshots without shared state.
    /// </summary>
    internal static class Rules {
        /// <summary>
        /// Accepts only second-precision timestamps with an explicit zone, either Z or ±hh:mm, and
        /// 1 to 7 fractional digits. A stamp without a zone never matches, so local-time ambiguity
        /// is rejected before parsing.
        /// </summary>
        private static readonly Regex ZonedIso = new Regex(@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:[0-9]{2})\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// One row of the source table. Source is matched against Check.source, and Type is matched
        /// against Observation.type. Title, Meaning and Next fill a finding. Subject is the phrase
        /// used when the finding is listed as secondary in the summary.
        /// </summary>
        private sealed class SourceRule {
            public readonly string Source;
            public readonly string Type;
            public readonly string Title;
            public readonly string Subject;
            public readonly string Meaning;
            public readonly string Next;

            public SourceRule(string source, string type, string title,
                string subject, string meaning, string next) {
                Source = source; Type = type; Title = title; Subject = subject;
                Meaning = meaning; Next = next;
            }
        }

        /// <summary>
        /// The seven schema-1 sources. Their order here fixes the order of normalized checks and
        /// coverage rows, and the summary for an all-complete schema-1 result counts exactly these
        /// seven as "seven".
        /// </summary>
        private static readonly SourceRule[] Legacy = new SourceRule[] {
            new SourceRule("BugCheck", "bugcheck", "Windows bugcheck recorded",
                "a stop error",
                "Windows recorded a stop error. A stop code alone cannot identify a failed part or driver.",
                "Compare the incident time and stop details with a matching dump, if available, before attributing a cause."),
            new SourceRule("KernelPower", "unclean", "Unclean shutdown recorded",
                "an unexpected shutdown",
                "Windows recorded an unexpected end to the preceding session. The timestamp can be the next boot.",
                "Review records just before the reported incident and check whether Windows saved crash evidence."),
            new SourceRule("Display", "display", "Display recovery recorded",
                "a display recovery",
                "Windows recorded display recovery activity. Its relationship to the reported symptom depends on when the symptom occurred.",
                "Compare the display recovery time with the reported symptom and check for repetition under similar conditions."),
            new SourceRule("WHEA", "hardware", "Hardware error record",
                "a hardware-error record",
                "Windows hardware-error reporting logged an event. The record alone cannot isolate a faulty component.",
                "Read the details of the hardware-error record before choosing a component test."),
            new SourceRule("PlannedRestart", "planned", "Shutdown or restart requested",
                "a shutdown or restart request",
                "Windows recorded a shutdown or restart request. This describes the request itself. Other restarts in the window may have a different explanation.",
                "Compare the request time with the incident and ask whether a user, update or installer initiated it."),
            new SourceRule("Update", "update", "Update installation activity",
                "Update installation activity",
                "Windows recorded an update. Timing alone cannot establish that an update caused instability.",
                "Compare the update time with the incident and check whether the same symptom also occurred before the update."),
            new SourceRule("DumpMetadata", "dump", "Crash dump metadata available",
                "a dump file timestamp",
                "A dump file has a last-write time in the review window. The contents still require examination.",
                "Match the dump to the incident using the time and crash details before investigating a suspected cause.")
        };

        /// <summary>
        /// The schema-2 table is the legacy rows followed by one row per IncidentGuide entry. Each
        /// entry's Label supplies both the title and, lowercased, the summary subject.
        /// </summary>
        private static readonly SourceRule[] Sources = Legacy.Concat(IncidentGuide.All.Select(g =>
            new SourceRule(g.Name, g.Type, g.Label, g.Label.ToLowerInvariant(),
                g.Meaning, g.Next))).ToArray();

        /// <summary>
        /// Decides which present source becomes the first finding and so supplies the summary and
        /// next step. Sources absent from this list never produce a finding, though they still get
        /// a coverage row.
        /// </summary>
        private static readonly string[] FindingOrder = new string[] {
            "DiskBlock", "FileSystem", "BugCheck", "WHEA", "StorageReset", "DiskIO", "DiskRetry", "Display", "KernelPower", "AppCrash", "AppHang",
            "PlannedRestart", "Update", "DumpMetadata"
        };

        /// <summary>
        /// The keys are the only statuses ReadSource accepts. Any other or null status from a
        /// collector is treated as "failed". Assess indexes this dictionary directly, which relies
        /// on ReadSource always returning one of these keys.
        /// </summary>
        private static readonly Dictionary<string, string> StatusText = new Dictionary<string, string>(StringComparer.Ordinal) {
            {"ok", "Matching records were returned for the requested window."},
            {"empty", "The check completed and returned no matching records in the requested window."},
            {"denied", "Access was denied. This source could not be assessed."},
            {"unavailable", "This source was unavailable or absent from the snapshot."},
            {"timeout", "The check timed out. Coverage is incomplete."},
            {"failed", "The check failed or its result was invalid. Coverage is incomplete."},
            {"partial", "Coverage is incomplete. Only usable in-window observations are included."}
        };

        private const string FutureWindow = "Part of the requested interval is in the future.";
        private const string DuplicateSources = "Duplicate source results were supplied. Unique usable observations were retained.";
        private const string InvalidObservation = "Invalid or inconsistent observation fields were omitted.";
        private const string ExportedDumpLimit = "Exported event logs do not include dump file metadata.";

        /// <summary>
        /// Sentences a log-based collector may report in its detail text. Only exact matches are
        /// carried into the normalized detail, and any other text is dropped.
        /// </summary>
        private static readonly string[] LogNotes = new string[] {
            HardwareGuide.Conflict,
            HardwareGuide.FewerCorrected,
            HardwareGuide.FewerFatal,
            HardwareGuide.FewerUnknown,
            "No dated oldest System record was available to verify retention.",
            "The requested start precedes the oldest retained System record.",
            "System log retention could not be verified.",
            "Only the 50 newest matches were included.",
            "Only the first 50 matches in reverse log order were included.",
            "Undated or unidentified records were omitted.",
            "Exported System records only.",
            "Exported event records only.",
            "No dated oldest Application record was available to verify retention.",
            "The requested start precedes the oldest retained Application record.",
            "Application log retention could not be verified.",
            "Application event query did not complete (denied).",
            "Application event query did not complete (unavailable).",
            "Application event query did not complete (timeout).",
            "Application event query did not complete (failed).",
            "The export may have been filtered.",
            "System event query did not complete (denied).",
            "System event query did not complete (unavailable).",
            "System event query did not complete (timeout).",
            "System event query did not complete (failed).",
            FutureWindow
        };

        /// <summary>
        /// The equivalent allow-list for the DumpMetadata source. Every other source, including the
        /// schema-2 ones, is filtered against LogNotes.
        /// </summary>
        private static readonly string[] DumpNotes = new string[] {
            "Windows directory could not be located.",
            "A redirected default location was skipped.",
            "A default dump location has an unexpected entry type.",
            "The dump metadata limit was reached.",
            "A redirected dump entry was skipped.",
            ExportedDumpLimit,
            "Default MEMORY.DMP location is absent.",
            "Default Minidump location is absent.",
            "Default MEMORY.DMP metadata check did not complete (denied).",
            "Default MEMORY.DMP metadata check did not complete (unavailable).",
            "Default MEMORY.DMP metadata check did not complete (timeout).",
            "Default MEMORY.DMP metadata check did not complete (failed).",
            "Default Minidump metadata check did not complete (denied).",
            "Default Minidump metadata check did not complete (unavailable).",
            "Default Minidump metadata check did not complete (timeout).",
            "Default Minidump metadata check did not complete (failed).",
            FutureWindow
        };

        /// <summary>
        /// Parses a zoned ISO stamp into a UTC DateTime. The length cap of 33 is the longest form
        /// the pattern allows: 19 characters for the date and time, 8 for ".fffffff" and 6 for
        /// "+hh:mm". For example, 10:00:00+02:00 yields 08:00:00 UTC.
        /// </summary>
        private static bool TryUtc(string stamp, out DateTime utc) {
            utc = DateTime.MinValue;
            DateTimeOffset parsed;
            if (stamp == null || stamp.Length > 33 || !ZonedIso.IsMatch(stamp)
                || !DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out parsed)) {
                return false;
            }
            // UtcDateTime gives a value of Kind Utc, so FormatUtc then writes a fixed-width stamp
            // ending in Z.
            utc = parsed.UtcDateTime;
            return true;
        }

        /// <summary>
        /// The "o" format of a UTC DateTime always has seven fractional digits and a trailing Z.
        /// Because every normalized stamp has the same length, ordinal string comparison orders
        /// them by time, and EvidenceTime can parse them back exactly.
        /// </summary>
        private static string FormatUtc(DateTime utc) {
            return utc.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies the recognized sentences from a collector's detail text into the note set. Detail
        /// that is empty or longer than 4096 characters contributes nothing.
        /// </summary>
        private static void AddCollectorNotes(Check check, string[] allowed,
                SortedSet<string> notes) {
            if (string.IsNullOrEmpty(check.detail) || check.detail.Length > 4096) {
                return;
            }
            // Splitting on a space that follows a period breaks the detail into single sentences.
            // "A. B." becomes "A." and "B.", so each allowed note must be a single sentence to be
            // found.
            HashSet<string> presented = new HashSet<string>(
                Regex.Split(check.detail, @"(?<=\.) "), StringComparer.Ordinal);
            foreach (string note in allowed) {
                if (presented.Contains(note)) {
                    notes.Add(note);
                }
            }
            // DuplicateSources is two sentences, so the split separates them. It is recognized
            // only when both halves are present, and it is then restored as the combined note.
            if (presented.Contains("Duplicate source results were supplied.")
                    && presented.Contains("Unique usable observations were retained.")) {
                notes.Add(DuplicateSources);
            }
            if (presented.Contains(InvalidObservation)) {
                notes.Add(InvalidObservation);
            }
        }

        /// <summary>
        /// Builds one normalized Check for a rule from every input check with the same source name.
        /// The integrity flag records any sign that coverage is incomplete; it later downgrades
        /// "ok" or "empty" to "partial". Notes go into an ordinal SortedSet, so the joined detail
        /// is de-duplicated and always in the same order.
        /// </summary>
        private static Check ReadSource(SourceRule rule, IEnumerable<Check> checks,
                DateTime start, DateTime end, DateTime collected, bool extended) {
            List<Check> matches = checks.Where(c =>
                c != null && c.source == rule.Source).ToList();
            SortedSet<string> notes = new SortedSet<string>(StringComparer.Ordinal);
            bool integrity = matches.Count > 1;
            if (integrity) {
                notes.Add(DuplicateSources);
            }
            // With no matching input check the source stays "unavailable" and has no events.
            string status = "unavailable";
            List<Observation> usable = new List<Observation>();
            HashSet<Tuple<long, long?, long?, string>> seen =
                new HashSet<Tuple<long, long?, long?, string>>();
            bool exportedDump = rule.Source == "DumpMetadata";

            foreach (Check check in matches) {
                status = check.status != null && StatusText.ContainsKey(check.status)
                    ? check.status : "failed";
                AddCollectorNotes(check, exportedDump ? DumpNotes : LogNotes, notes);
                bool success = status == "ok" || status == "partial";
                // A check that claims success or emptiness but carries no event list is counted as
                // an integrity gap. A denied or failed check without events adds nothing more.
                if (check.events == null) {
                    integrity = integrity || success || status == "empty";
                    continue;
                }
                foreach (Observation raw in check.events) {
                    DateTime utc;
                    // Rejects the observation and flags the source when any of these hold: the
                    // check did not succeed, the type does not fit the rule, or the stamp is
                    // unparsable, outside the inclusive window, or later than the collection time.
                    // In schema 2, WHEA accepts any type that HardwareGuide.Valid allows rather
                    // than one fixed type.
                    if (!success || raw == null
                            || (extended
                                ? rule.Source == "WHEA" ? !HardwareGuide.Valid(raw.type) : raw.type != rule.Type
                                : raw.type != rule.Type)
                            || !TryUtc(raw.timeUtc, out utc) || utc < start
                            || utc > end || utc > collected) {
                        integrity = true;
                        notes.Add(InvalidObservation);
                        continue;
                    }
                    long? reference = raw.@ref;
                    long? code = raw.code;
                    // A negative record reference is cleared but the observation is kept, so only
                    // that field is lost.
                    if (reference != null && reference < 0) {
                        integrity = true;
                        notes.Add(InvalidObservation);
                        reference = null;
                    }
                    // Codes are kept only for BugCheck and KernelPower and must fit in an unsigned
                    // 32-bit range, 0 to 0xffffffff. Any other code is cleared and the observation
                    // is kept.
                    if (code != null && ((rule.Source != "BugCheck" && rule.Source != "KernelPower")
                            || code < 0 || code > 0xffffffffL)) {
                        integrity = true;
                        notes.Add(InvalidObservation);
                        code = null;
                    }
                    // Duplicates are detected after normalization. So 10:00+02:00 and 08:00Z with
                    // the same reference, code and type collapse into one observation, and they
                    // are not counted as invalid.
                    if (!seen.Add(Tuple.Create(utc.Ticks, reference, code, raw.type))) {
                        continue;
                    }
                    // A new observation is built so that only the validated fields, with the time
                    // re-formatted, leave this method.
                    usable.Add(new Observation {
                        type = raw.type,
                        timeUtc = FormatUtc(utc),
                        @ref = reference,
                        code = code
                    });
                }
            }

            // HardwareGuide.SelectEvidence may trim the WHEA list, and it reports each reason
            // through the callback. Any note at all, including earlier ones, then marks WHEA
            // coverage as incomplete.
            if (extended && rule.Source == "WHEA") {
                usable = HardwareGuide.SelectEvidence(usable, note => {
                    notes.Add(note);
                });
                integrity = integrity || notes.Count > 0;
            }
            // A window ending after the collection time can never be fully covered. The note is
            // added for every source, even one that was otherwise complete.
            if (end > collected) {
                notes.Add(FutureWindow);
                integrity = true;
            }
            // "ok" with nothing usable, duplicate inputs, or any integrity gap on an ok or empty
            // result all become "partial". Statuses such as denied or timeout are left unchanged.
            if ((status == "ok" && usable.Count == 0)
                    || matches.Count > 1 || (integrity && (status == "ok" || status == "empty"))) {
                status = "partial";
            }
            // Events are ordered newest first by their fixed-width stamp. Ties are ordered by
            // reference, then code, then type, all descending, so a null reference or code sorts
            // after any value.
            return new Check {
                source = rule.Source,
                status = status,
                detail = string.Join(" ", notes),
                events = usable.OrderByDescending(e => e.timeUtc, StringComparer.Ordinal)
                    .ThenByDescending(e => e.@ref).ThenByDescending(e => e.code)
                    .ThenByDescending(e => e.type, StringComparer.Ordinal).ToList()
            };
        }

        /// <summary>
        /// Throws InvalidDataException for a null snapshot, a schema other than 1 or 2, an
        /// unparsable stamp, or a start that is not before the end. The collection time is not
        /// required to fall inside the window. The result always has exactly one check per table
        /// row, and input checks for unknown sources are ignored.
        /// </summary>
        internal static Snapshot Normalize(Snapshot input) {
            if (input == null || (input.schemaVersion != 1 && input.schemaVersion != 2)) {
                throw new InvalidDataException("Unsupported snapshot schema version. CrashCart expects version 1 or 2.");
            }
            DateTime start, end, collected;
            if (!TryUtc(input.startUtc, out start) || !TryUtc(input.endUtc, out end)
                || !TryUtc(input.collectedUtc, out collected) || start >= end) {
                throw new InvalidDataException("The snapshot requires an increasing time window and ISO timestamps with explicit time zones.");
            }
            // Any origin other than "demo" or "live", including null, is recorded as "imported".
            Snapshot normal = new Snapshot {
                schemaVersion = input.schemaVersion,
                origin = input.origin == "demo" || input.origin == "live" ? input.origin : "imported",
                startUtc = FormatUtc(start),
                endUtc = FormatUtc(end),
                collectedUtc = FormatUtc(collected)
            };
            List<Check> checks = input.checks ?? new List<Check>();
            // Schema 2 switches to the larger table and to the WHEA hardware-type rules in
            // ReadSource.
            bool extended = input.schemaVersion == 2;
            foreach (SourceRule rule in extended ? Sources : Legacy) {
                normal.checks.Add(ReadSource(rule, checks, start, end, collected, extended));
            }
            return normal;
        }

        /// <summary>
        /// Stamps here always come from FormatUtc, so the exact "o" parse succeeds. RoundtripKind
        /// keeps the result as Kind Utc, which makes the subtraction in AddNearbyDumps compare like
        /// with like.
        /// </summary>
        private static DateTime EvidenceTime(Evidence item) {
            return DateTime.ParseExact(item.timeUtc, "o", CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// For each of the first three evidence items, finds the closest dump stamp within ten
        /// minutes, inclusive. The starting distance of ten minutes plus one tick lets a gap of
        /// exactly ten minutes match. For a crash at 12:00, dumps at 12:04 and 11:57 are 4 and 3
        /// minutes away, so 11:57 is chosen. On an exact tie the dump met first, which is the newer
        /// one, is kept.
        /// </summary>
        private static void AddNearbyDumps(Finding finding, List<Evidence> dumps) {
            List<Evidence> matches = new List<Evidence>();
            foreach (Evidence item in finding.evidence.Take(3)) {
                DateTime crash = EvidenceTime(item);
                Evidence nearest = null;
                long nearestDistance = TimeSpan.FromMinutes(10).Ticks + 1;
                foreach (Evidence dump in dumps) {
                    long distance = Math.Abs((EvidenceTime(dump) - crash).Ticks);
                    if (distance < nearestDistance) {
                        nearestDistance = distance;
                        nearest = dump;
                    }
                }
                // Several crashes may share one nearest dump. It is appended only once, and the
                // caveat sentence is added once whenever any dump was matched.
                if (nearest != null && !matches.Contains(nearest)) {
                    matches.Add(nearest);
                }
            }
            if (matches.Count == 0) {
                return;
            }
            finding.evidence.AddRange(matches);
            finding.interpretation += " Dump metadata within ten minutes is a candidate for follow-up. The time match alone cannot verify that the dump belongs to this crash.";
        }

        /// <summary>
        /// Normalizes the input, which may throw as Normalize does, and then builds coverage,
        /// findings and the summary from the normalized copy only.
        /// </summary>
        public static Assessment Assess(Snapshot input) {
            Snapshot normal = Normalize(input);
            Assessment result = new Assessment {
                schemaVersion = normal.schemaVersion,
                ruleVersion = "0.2.11-dev", startUtc = normal.startUtc,
                endUtc = normal.endUtc, collectedUtc = normal.collectedUtc
            };
            Dictionary<string, List<Evidence>> bySource =
                new Dictionary<string, List<Evidence>>(StringComparer.Ordinal);
            // Coverage detail is the fixed status sentence followed by the collector notes kept by
            // ReadSource.
            foreach (Check check in normal.checks) {
                string detail = StatusText[check.status];
                if (check.detail.Length > 0) {
                    detail += " " + check.detail;
                }
                // When the export-limit note is present, the default-location sentence is left
                // out.
                if (check.source == "DumpMetadata" && !check.detail.Contains(ExportedDumpLimit)) {
                    detail += " Default dump locations only. No dump contents were analyzed.";
                }
                result.coverage.Add(new Coverage {
                    source = check.source, status = check.status,
                    detail = detail, count = check.events.Count
                });
                // Each source appears once in the normalized checks, so Add cannot hit a duplicate
                // key. Evidence keeps the newest-first order of the events.
                bySource.Add(check.source, check.events.Select(e => new Evidence {
                    source = check.source, timeUtc = e.timeUtc,
                    @ref = e.@ref, code = e.code
                }).ToList());
            }

            List<string> secondary = new List<string>();
            // Findings follow FindingOrder, not the order of the checks. A source with no usable
            // events produces no finding.
            foreach (string source in FindingOrder) {
                if (!bySource.ContainsKey(source) || bySource[source].Count == 0) {
                    continue;
                }
                SourceRule rule = Sources.First(s => s.Source == source);
                Finding finding = new Finding {
                    title = rule.Title, interpretation = rule.Meaning,
                    nextStep = rule.Next
                };
                // In schema 2 the WHEA finding takes its wording from the most serious hardware
                // category that IncidentGuide.MostSerious reports. Its three samples are chosen by
                // HardwareGuide.Priority. Because the sort is stable, equal priorities keep their
                // newest-first order.
                if (source == "WHEA" && normal.schemaVersion == 2) {
                    Observation hardware = IncidentGuide.MostSerious(normal);
                    finding.title = HardwareGuide.Label(hardware.type);
                    finding.interpretation = HardwareGuide.Meaning(hardware.type);
                    finding.nextStep = HardwareGuide.Next(hardware.type);
                    List<Observation> observations = normal.checks.Single(c =>
                        c.source == source).events;
                    IEnumerable<Observation> sampled = observations.OrderByDescending(e =>
                        HardwareGuide.Priority(e.type)).Take(3);
                    finding.evidence.AddRange(sampled.Select(e => new Evidence {
                        source = source, timeUtc = e.timeUtc, @ref = e.@ref,
                        HardwareType = e.type
                    }));
                    if (observations.Any(e => e.type != hardware.type)) {
                        finding.interpretation += " Hardware records differ. The most serious category is shown first. Review the other events separately.";
                    }
                } else {
                    finding.evidence.AddRange(bySource[source].Take(3));
                }
                // Every distinct positive stop code in the source is collected. A record is added
                // as extra evidence only for the first time its code appears and only if it is not
                // already a sample, up to 50 evidence items in total. A code that is already
                // sampled still counts toward the distinct-code total.
                if (source == "BugCheck" || source == "KernelPower") {
                    HashSet<long> codes = new HashSet<long>();
                    int omitted = 0;
                    foreach (Evidence item in bySource[source]) {
                        if (item.code != null && item.code > 0 && codes.Add(item.code.Value)
                                && !finding.evidence.Contains(item)) {
                            if (finding.evidence.Count < 50) {
                                finding.evidence.Add(item);
                            } else {
                                omitted++;
                            }
                        }
                    }
                    if (omitted > 0) {
                        finding.interpretation +=
                            " The 50-record sample limit omitted " +
                            omitted.ToString(CultureInfo.InvariantCulture) +
                            (omitted == 1 ? " additional stop code." : " additional stop codes.");
                    }
                    // With one distinct code, its explanation from StopCodeGuide goes before the
                    // rule's next step. With two or more, a generic compare-separately step is
                    // used instead. With none, the rule's step stays unchanged.
                    if (codes.Count == 1) {
                        finding.nextStep = StopCodeGuide.Explain(codes.Single()) + " " + rule.Next;
                    }
                    if (codes.Count > 1) {
                        finding.nextStep = "Different codes occurred. Compare each code with its own record time. The records may describe separate incidents. " + rule.Next;
                    }
                }
                if (source == "BugCheck") {
                    // DumpMetadata always has a bySource entry, because both tables include it.
                    // This runs after the stop-code samples are added, so Take(3) still covers the
                    // three newest bugcheck records.
                    AddNearbyDumps(finding, bySource["DumpMetadata"]);
                    if (finding.evidence.Any(e => e.source == "BugCheck" && (e.code == null || e.code <= 0))) {
                        finding.interpretation += " At least one stop error had no usable stop code.";
                    }
                }
                if (source == "KernelPower") {
                    // A null code is not equal to zero, so only an explicit zero adds this
                    // sentence.
                    if (finding.evidence.Any(e => e.code == 0)) {
                        finding.interpretation += " Windows recorded a bugcheck code of zero in at least one of these shutdown records.";
                    }
                }
                // Every finding after the first contributes its Subject to the "also includes"
                // list in the summary.
                if (result.findings.Count > 0) {
                    secondary.Add(rule.Subject);
                }
                result.findings.Add(finding);
            }

            // Counts every source whose status is neither "ok" nor "empty". This includes
            // "partial", "unavailable", "denied", "timeout" and "failed".
            int incomplete = result.coverage.Count(c => c.status != "ok" && c.status != "empty");
            if (result.findings.Count > 0) {
                Finding first = result.findings[0];
                result.summary = first.interpretation;
                if (secondary.Count > 0) {
                    // Three subjects x, y, z become "x, y and z", two become "x and y", and one is
                    // used as is.
                    string list = secondary.Count == 1 ? secondary[0] :
                        string.Join(", ", secondary.Take(secondary.Count - 1)) + " and " + secondary.Last();
                    result.summary += " The same review window also includes " + list + ".";
                }
                result.summary += " The cause of the reported symptom remains unresolved.";
                result.nextStep = first.nextStep;
            } else {
                // Schema 1 always has seven sources, so the word is fixed; schema 2 uses the
                // actual coverage count.
                result.summary = incomplete == 0
                    ? "The " + (normal.schemaVersion == 1 ? "seven" :
                        result.coverage.Count.ToString(CultureInfo.InvariantCulture)) +
                        " checks returned no matching observations in the review window. The cause remains unresolved."
                    : "The available checks returned no usable observations in the review window. The cause remains unresolved.";
                result.nextStep = incomplete == 0
                    ? "Confirm the incident time and time zone, then check whether Windows can retain a dump for the next occurrence."
                    : "Review unavailable or incomplete sources and confirm dump availability before drawing a conclusion.";
            }
            // The incomplete-coverage sentence is added both with and without findings. For
            // example, 2 incomplete of 7 reads "Coverage is incomplete for 2 of 7 sources."
            if (incomplete > 0) {
                result.summary += string.Format(CultureInfo.InvariantCulture, " Coverage is incomplete for {0} of {1} sources.", incomplete, result.coverage.Count);
            }
            return result;
        }
    }

    /// <summary>
    /// Turns a stop code into a short explanation with a suggested check. Known codes get specific
    /// text; any other code gets a general prompt to compare it with the screen and the incident
    /// time.
    /// </summary>
    internal static class StopCodeGuide {
        internal static string Explain(long? code) {
            // Returns null for a null code, a code of zero or below, or a code above the unsigned
            // 32-bit range. Assess calls this only with positive codes that have already passed
            // the range check.
            if (code == null || code <= 0 || code > 0xffffffffL) {
                return null;
            }
            // The code is written as eight uppercase hex digits, so 0x1a appears as 0x0000001A.
            string hex = "0x" + code.Value.ToString("X8", CultureInfo.InvariantCulture);
            switch (code.Value) {
                case 0xa:
                    return Guide(hex, "Windows or a driver tried to access memory it could not use at that priority.", "Compare the first occurrence with the dates of device or driver changes.");
                case 0x1a:
                    return Guide(hex, "Windows detected a serious memory management error.", "Check for repeated memory or hardware errors before drawing conclusions about RAM.");
                case 0x1e:
                    return Guide(hex, "Low-level system software hit an error it could not handle.", "Check whether the same file name appears on other blue screens with this code.");
                case 0x24:
                    return Guide(hex, "Windows hit an error while handling the NTFS file system.", "Verify your backup first. Look for drive warnings around the same time.");
                case 0x3b:
                    return Guide(hex, "Windows hit an error while handling a system service request.", "Check whether the same activity preceded other crashes with this code.");
                case 0x50:
                    return Guide(hex, "System software tried to use an invalid memory address.", "Look for repeated driver names or memory errors near the crashes. This code alone cannot identify bad RAM.");
                case 0x7a:
                    return Guide(hex, "Windows could not read required system data from the paging file into memory.", "Verify your backup first. Check for drive or controller warnings at the same time.");
                case 0x7B:
                    return Guide(hex, "Windows lost access to its system partition during startup.", "Note recent storage changes. If startup keeps failing, seek help before changing drive settings.");
                case 0x7e:
                    return Guide(hex, "A Windows system task encountered an error it could not handle.", "Check whether the same driver name appears across multiple crash reports.");
                case 0x9f:
                    return Guide(hex, "A device driver was in an invalid power state.", "Check whether crashes follow sleep, wake or shutdown. Note which devices were connected.");
                case 0xd1:
                    return Guide(hex, "A driver tried to use memory that was unavailable at its current priority.", "Compare any driver name on the blue screen with recent device changes.");
                case 0xef:
                    return Guide(hex, "An essential Windows process stopped.", "Check for earlier app or drive errors. If this keeps interrupting startup, seek help before attempting repairs.");
                case 0xfc:
                    return Guide(hex, "Software tried to run code in memory marked as non-executable.", "Check for a recurring file name on blue screens. Keep Windows protections enabled.");
                case 0x101:
                    return Guide(hex, "Windows timed out waiting for a processor timing signal.", "Check for hardware errors near that time. Note whether the PC was busy or idle.");
                case 0x116:
                    return Guide(hex, "Windows could not recover after a display driver timeout.", "Look for earlier display recovery events. Check whether the screen went black during the same activity.");
                case 0x119:
                    return Guide(hex, "Windows detected a serious error while scheduling graphics work.", "Compare the time with display warnings and note which graphics apps were open.");
                case 0x124:
                    return Guide(hex, "Windows reported a hardware error it could not correct.", "Save your work. Check nearby hardware error records for details. If this repeats, get help before further heavy use.");
                case 0x133:
                    return Guide(hex, "High-priority system work took too long.", "Check whether the delay coincided with a device becoming unresponsive. Look for repeated driver warnings.");
                case 0x139:
                    return Guide(hex, "Windows detected damage to a critical internal data structure.", "Look for recurring driver or memory errors. This code alone cannot establish an infection.");
                case 0x154:
                    return Guide(hex, "Windows hit an unexpected error in its memory store.", "Check for memory and drive errors around that time before drawing conclusions about storage.");
                case 0x20001:
                    return Guide(hex, "The hypervisor, which manages virtualization, encountered a fatal error.", "Check for the same code after startup or wake. Note recent updates and keep security settings unchanged.");
                default:
                    return hex + "  This guide has no entry for that code. Compare it with the exact code on the blue screen and check the incident time before linking the records.";
            }
        }

        /// <summary>
        /// Every known-code entry reads as the hex code, two spaces, the meaning, a fixed
        /// uncertainty sentence, and then the check.
        /// </summary>
        private static string Guide(string hex, string meaning, string check) {
            return hex + "  " + meaning + " Cause uncertain. " + check;
        }
    }
}
