/*
 * Turns a normalized snapshot of crash checks and a user-reported incident time into a
 * plain-language observation and a suggested next step. From takes the BugCheck and KernelPower
 * checks, keeps only records within five minutes of the incident, and builds the text from the
 * closest stop error, its code, and any nearby codes that disagree. Both strings are fixed once
 * the private constructor runs.
 */
using System;
using System.Linq;
using System.Globalization;

namespace CrashCart {
    internal sealed class BlueScreenReview {
        internal const string Symptom = "I saw a blue screen";
        internal readonly string Observation;
        internal readonly string Next;
        private const string Capture = "If it happens again, note the exact time and copy any stop code or error name on the screen.";

        private BlueScreenReview(string observation, string next) {
            Observation = observation;
            Next = next;
        }

        /// <summary>
        /// Uses the absolute gap, so records before and after the incident count equally; Parse
        /// throws if timeUtc is not a valid date.
        /// </summary>
        private static TimeSpan Distance(Observation row, DateTimeOffset when) {
            return (DateTimeOffset.Parse(row.timeUtc, CultureInfo.InvariantCulture) - when).Duration();
        }

        internal static BlueScreenReview From(Snapshot normalized, DateTimeOffset incident) {
            var window = TimeSpan.FromMinutes(5);
            // Single throws unless exactly one check has this source, and the same holds for
            // KernelPower below.
            var bugCheck = normalized.checks.Single(c => c.source == "BugCheck");
            // Sorts by distance and breaks ties by the ordinal timestamp string, so near[0] is the
            // closest record; records 2 and 4 minutes away give the 2-minute one first.
            var near = bugCheck.events.Where(e => Distance(e, incident) <= window)
                .OrderBy(e => Distance(e, incident)).ThenBy(e => e.timeUtc, StringComparer.Ordinal).ToList();
            var shutdown = normalized.checks.Single(c => c.source == "KernelPower").events
                .Where(e => e.code > 0 && Distance(e, incident) <= window).ToList();
            string observation;
            if (near.Count > 0) {
                Observation row = near[0];
                string sequence = row.@ref == null ? "" : " (record " + row.@ref.Value.ToString(CultureInfo.InvariantCulture) + ")";
                observation = "The closest Windows stop error" + sequence + " was within five minutes of the reported blue screen.";
                if (row.code > 0) {
                    observation += " Its stop code was 0x" + row.code.Value.ToString("X8", CultureInfo.InvariantCulture) + ".";
                } else {
                    observation += " That record did not include a usable stop code.";
                }
                if (near.Count > 1) {
                    observation += " Several stop errors fall in that interval.";
                }
            } else if (bugCheck.status != "empty" && bugCheck.status != "ok") {
                // Any status other than "empty" or "ok" is reported as an incomplete check.
                observation = "The Windows crash check was incomplete. No stop error was available within five minutes of the reported blue screen.";
            } else {
                observation = "No Windows stop error was found within five minutes of the reported blue screen. This cannot rule out a crash.";
            }
            // Reached when stop errors exist but all fall outside the window.
            if (near.Count == 0 && bugCheck.events.Count > 0) {
                observation += " Compare the time of the more distant stop error separately.";
            }
            if (shutdown.Count > 0 && (near.Count == 0 || near[0].code == null || near[0].code <= 0)) {
                observation += " A nearby shutdown record has a nonzero code. Check its time separately.";
            }
            // Counts distinct positive codes and stops after two; codes 5, 5, 7 give 5 and 7, so
            // the records are flagged as mismatched.
            bool mismatched = near.Concat(shutdown).Where(e => e.code > 0).Select(e => e.code).Distinct().Take(2).Count() == 2;
            if (mismatched) {
                observation += " Nearby codes differ. Keep the records separate.";
            }
            if (near.Count > 0) {
                observation += " Timing alone cannot identify the cause.";
            }
            string next = near.Count > 0 && near[0].code != null && near[0].code > 0
                ? "Compare the recorded time and stop code with what you saw. Keep this summary for a technician before choosing a repair."
                : "Confirm the incident time. " + Capture;
            // Overrides either earlier suggestion whenever nearby records conflict or there are
            // several.
            if (mismatched || near.Count > 1) {
                next = "Ask a technician to compare the individual records with what you saw before linking them to this incident. " + Capture;
            }
            return new BlueScreenReview(observation, next);
        }
    }
}
