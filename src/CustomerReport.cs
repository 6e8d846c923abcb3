/*
 * Builds a single HTML assessment report from an Assessment and the technician's entered text,
 * then saves it through Core.WriteText. Save and SaveHomeCase both lead to WriteReport.
 * SaveHomeCase derives the mode, the symptom and the time reference from a CaseHandoff and also
 * passes the handoff itself, which adds the owner-reported startup time, a separate startup-window
 * assessment and the owner's summary. WriteReport appends the sections in a fixed order.
 * AppendObservations and AppendCoverage each render one assessment, so they run once for the
 * symptom window and once more for the startup window. Free text from evidence, the case and the
 * technician goes through Escape, while fixed labels are appended as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Text;

namespace CrashCart
{
    internal static class CustomerReport
    {
        // One self-contained file: offline, no network access and no scripts.
        // The markup contains no user HTML; every customer value is encoded.
        // @media print lets Edge or any browser produce the PDF through its own
        // Print dialog.
        private const string Styles = @"
*{box-sizing:border-box}
html{background:#edf1f1;color:#183038;font:16px/1.5 'Segoe UI',Arial,sans-serif}
body{margin:0}
main{margin:36px auto;max-width:810px;background:#fff;padding:34px 46px;overflow-wrap:anywhere}
header{display:flex;justify-content:space-between;gap:1rem;align-items:baseline;border-bottom:2px solid #145e58;padding-bottom:12px}
header strong{font-size:1.3rem;letter-spacing:-.04em;color:#145e58}
header span,.meta,footer,.detail,li{color:#40575d}
header span,.meta,footer{font-size:.85rem}
h1{font:600 2.1rem/1.1 Georgia,serif;letter-spacing:-.035em;margin:25px 0}
h2{font-size:1.12rem;line-height:1.3;margin:0 0 7px}
h3{font-size:.97rem;line-height:1.35;margin:0 0 4px}
section{margin:22px 0}
p,ul{margin:4px 0 8px}
.entered{white-space:pre-wrap}
.review{border-left:4px solid #16645c;background:#eff6f3;padding:15px 18px}
.review h3{margin-top:12px;color:#10564e}
aside{border:1px solid #8c6c34;background:#fff6de;padding:7px 12px;color:#594016}
article{border-left:2px solid #ccdada;padding-left:12px;margin:12px 0}
ul{padding-left:1.1rem;font-size:.87rem}
table{width:100%;border-collapse:collapse;text-align:left;font-size:.86rem}
th,td{vertical-align:top;border-bottom:1px solid #d9e1e2;padding:6px 8px}
thead th{background:#eef3f3}
tbody th{font-weight:600;width:25%}
.count{text-align:right;font-variant-numeric:tabular-nums;white-space:nowrap}
.detail{font-size:.82rem}
footer{border-top:1px solid #99aaaa;padding-top:9px;margin-top:20px}
@media(max-width:600px){main{margin:0;padding:18px}header span{max-width:55%;text-align:right}h1{font-size:1.8rem}table{font-size:.8rem}td,th{padding:5px 3px}}
@page{margin:.55in}
@media print{html{background:white;color:#111;font-size:10pt}body,main{padding:0;margin:0;max-width:none}h1{margin:13px 0;font-size:22pt}
section{margin:11px 0}.review{padding:8px 12px}article{margin:6px 0}th,td{padding:3px 5px}
header{padding-bottom:5px}footer{margin-top:10px}h1,h2,h3,thead{break-after:avoid}thead{display:table-header-group}
tr,li{break-inside:avoid}p,li{orphans:2;widows:2}a{color:inherit}}";

        /// <summary>
        /// Without a handoff, no Home sections are written. mode must be Demo, Imported or Live, in
        /// any letter case.
        /// </summary>
        public static void Save(string path, Assessment assessment, string mode, string symptom, string incident,
            string interpretation, string nextStep)
        {
            WriteReport(path, assessment, mode, symptom, incident, interpretation, nextStep, null);
        }

        /// <summary>
        /// A range becomes the owner-range sentence. A single incident becomes a minute-precision
        /// time with its offset. The mode is never Live on this path.
        /// </summary>
        internal static void SaveHomeCase(string path, Assessment assessment, CaseHandoff home,
            string interpretation, string nextStep)
        {
            // Preserve help-desk wording while keeping a separate startup
            // window. The owner summary remains clearly labeled as unverified.
            WriteReport(path, assessment, home.IsDemo ? "Demo" : "Imported", home.Symptom,
                home.IsRange ? RangeReference(home.RangeStart, home.RangeEnd, true)
                    : home.Incident.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture),
                interpretation, nextStep, home);
        }

        /// <summary>
        /// The F fraction specifiers drop trailing zeros, so a time of 14:05:30.2500000 prints as
        /// 14:05:30.25.
        /// </summary>
        internal static string RangeReference(DateTimeOffset start, DateTimeOffset end, bool fromHome)
        {
            return (fromHome ? "Owner-selected range" : "Technician-selected range") +
                " from " + start.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture) +
                " through " + end.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture) +
                ". The exact symptom time is unknown. Records in this period may be unrelated.";
        }

        // Keep ordinary reports and opened Home cases on the same HTML path.
        // Home passes already-loaded data and never reopens the path.
        private static void WriteReport(string path, Assessment assessment, string mode, string symptom,
            string incident, string interpretation, string nextStep, CaseHandoff home)
        {
            // The incident text may be blank and is then shown as "Unknown". The other text fields
            // are mandatory.
            if (assessment == null) throw new ArgumentNullException("assessment");
            Require(path, "path"); Require(symptom, "symptom");
            Require(interpretation, "interpretation"); Require(nextStep, "nextStep");
            string origin;
            bool demo = String.Equals(mode, "Demo", StringComparison.OrdinalIgnoreCase);
            if (demo) origin = "Synthetic demonstration";
            else if (String.Equals(mode, "Imported", StringComparison.OrdinalIgnoreCase)) origin = "Imported evidence";
            else if (String.Equals(mode, "Live", StringComparison.OrdinalIgnoreCase)) origin = "Local Windows collection";
            else throw new ArgumentException("Select a recognized evidence origin.", "mode");
            // The Home label replaces the mode label. Demo mode still adds the training banner
            // below.
            if (home != null) origin = demo ? "Imported Home case · Synthetic demonstration" : "Imported Home case";

            StringBuilder html = new StringBuilder();
            html.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">\n");
            html.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n");
            // The policy permits only the inline style block. Scripts and external loads are
            // blocked, and base URLs and form submissions are disabled.
            html.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">\n");
            html.Append("<title>CrashCart | Windows stability assessment</title><style>");
            html.Append(Styles); html.Append("</style></head><body><main><header><strong>CrashCart</strong><span>");
            // origin is always one of the fixed labels set above, so it is appended without
            // encoding.
            html.Append(origin);
            html.Append("</span></header><h1>Windows stability assessment</h1>");
            if (demo) html.Append("<aside><strong>Synthetic demonstration</strong> &middot; The Windows records in this example were created for training.</aside>");
            html.Append("<section><h2>Reported issue</h2><p class='entered'>").Append(Escape(symptom)).Append("</p>");
            // True only for a Home case with a single reported time. It switches the labels to
            // "Incident time as reported" and "Symptom window" throughout the report.
            bool reportedIncident = home != null && !home.IsRange;
            html.Append("<p class='meta'><strong>").Append(reportedIncident ? "Incident time as reported" : "Time reference")
                .Append("</strong> &middot; ").Append(Escape(String.IsNullOrWhiteSpace(incident) ? "Unknown" : incident.Trim())).Append("</p>");
            if (home != null && home.Startup.HasValue)
                html.Append("<p class='meta'><strong>Startup time as reported</strong> &middot; ")
                    .Append(home.Startup.Value.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture)).Append("</p>");
            html.Append("</section>");
            // AssessStartup can return null, and every startup section below is skipped in that
            // case.
            Assessment startup = home == null ? null : home.AssessStartup();
            string symptomNotice = CoverageNotice(assessment, reportedIncident ? "Symptom window" : "Evidence window");
            string startupNotice = startup == null ? null : CoverageNotice(startup, "Separate startup window");
            // Both notices share one aside. Nothing is written when every source in both windows
            // was ok or empty.
            if (symptomNotice != null || startupNotice != null)
            {
                html.Append("<aside><strong>Incomplete checks</strong>");
                if (symptomNotice != null) html.Append("<p>").Append(Escape(symptomNotice)).Append("</p>");
                if (startupNotice != null) html.Append("<p>").Append(Escape(startupNotice)).Append("</p>");
                html.Append("</aside>");
            }
            if (home != null && home.BlueScreen != null)
                html.Append("<section><h2>Windows records near the reported time</h2><p>")
                    .Append(Escape(home.BlueScreen.Observation)).Append("</p></section>");
            html.Append("<section class='review'><h2>Technician review</h2><p class='entered'>")
                .Append(Escape(interpretation)).Append("</p><h3>Recommended next check</h3><p class='entered'>")
                .Append(Escape(nextStep)).Append("</p></section>");
            // For a Home case, the handoff's restart review replaces the assessment's own.
            RestartReview restarts = home == null ? assessment.Restarts : home.Restarts;
            if (restarts != null)
                html.Append("<section><h2>Restart evidence from records</h2><p class='entered'>")
                    .Append(Escape(restarts.EvidenceText())).Append("</p></section>");
            AppendObservations(html, assessment, reportedIncident ? "Symptom window observations" : "Supporting observations");
            AppendCoverage(html, assessment, reportedIncident ? "Symptom window coverage and limits" : "Coverage and limits");
            if (home != null)
            {
                if (startup != null)
                {
                    AppendObservations(html, startup, "Separate startup window · Unexpected shutdowns");
                    AppendCoverage(html, startup, "Startup window coverage and limits");
                }
                // SummaryWarning is joined directly to Summary, so any separator must come from
                // the warning text itself.
                html.Append("<section><h2>Original summary from T's PC Assist</h2><p class='entered'>")
                    .Append("<strong>Unverified owner text. </strong>")
                    .Append(Escape(home.SummaryWarning + home.Summary)).Append("</p></section>");
            }
            // An unparseable collection time prints as "Unknown", through Utc.
            html.Append("<footer>Evidence collected ").Append(Utc(assessment.collectedUtc))
                .Append(" UTC &middot; CrashCart rules ").Append(Escape(assessment.ruleVersion))
                .Append("</footer></main></body></html>");
            Core.WriteText(path, html.ToString());
        }

        /// <summary>
        /// heading is appended without encoding, so callers pass fixed text only.
        /// </summary>
        private static void AppendObservations(StringBuilder html, Assessment assessment, string heading)
        {
            html.Append("<section><h2>").Append(heading).Append("</h2><p class='meta'>Evidence window (UTC) &middot; ")
                .Append(Utc(assessment.startUtc)).Append(" through ").Append(Utc(assessment.endUtc)).Append("</p>");
            // An empty list still renders the section with its time window and points readers to
            // the coverage table that follows.
            if (assessment.findings == null || assessment.findings.Count == 0)
            {
                html.Append("<p>No matching observations were available for the assessment. The table below shows which sources were checked.</p>");
            }
            else foreach (Finding finding in assessment.findings)
            {
                html.Append("<article><h3>").Append(Escape(finding.title)).Append("</h3>");
                if (!String.IsNullOrWhiteSpace(finding.interpretation))
                    html.Append("<p>").Append(Escape(finding.interpretation)).Append("</p>");
                if (finding.evidence == null || finding.evidence.Count == 0)
                    html.Append("<p class='meta'>No supporting record was supplied for this observation.</p>");
                else
                {
                    // A noisy source can contribute thousands of matching
                    // observations. Display the bounded evidence in Evidence.
                    string evidenceSource = finding.evidence[0].source;
                    // Only the first evidence item's source is compared with coverage. For
                    // example, if coverage counts 1200 records and 50 are listed, the line reads
                    // "Showing 50 of 1200" (invariant formatting, no digit grouping).
                    Coverage coverage = assessment.coverage == null ? null : assessment.coverage.FirstOrDefault(
                        c => c.source == evidenceSource);
                    int listed = finding.evidence.Count(e => e.source == evidenceSource);
                    if (coverage != null && listed < coverage.count)
                        html.Append("<p class='meta'>Showing ")
                            .Append(listed.ToString(CultureInfo.InvariantCulture)).Append(" of ")
                            .Append(coverage.count.ToString(CultureInfo.InvariantCulture))
                            .Append(" accepted records for this source. The full list is in CrashCart Technician.</p>");
                    html.Append("<ul>");
                    foreach (Evidence evidence in finding.evidence)
                    {
                        html.Append("<li>")
                            .Append(Escape(evidence.HardwareType == null ? SourceLabel(evidence.source)
                                : HardwareGuide.Label(evidence.HardwareType))).Append(" &middot; ")
                            .Append(Utc(evidence.timeUtc)).Append(" UTC");
                        if (evidence.@ref.HasValue)
                            html.Append(" &middot; record ").Append(evidence.@ref.Value.ToString(CultureInfo.InvariantCulture));
                        string stop = evidence.DisplayStopCode;
                        // The stop code is appended without encoding.
                        if (stop != null) html.Append(" &middot; stop code ").Append(stop);
                        html.Append("</li>");
                    }
                    html.Append("</ul>");
                }
                if (!String.IsNullOrWhiteSpace(finding.nextStep))
                    html.Append("<p><strong>CrashCart guidance</strong> &middot; ").Append(Escape(finding.nextStep)).Append("</p>");
                // One guidance paragraph per distinct code from stop-error and Kernel-Power
                // evidence. A null code is passed to Explain as well.
                if (finding.evidence != null)
                    foreach (long? stop in finding.evidence.Where(
                        e => e.source == "BugCheck" || e.source == "KernelPower").Select(e => e.code).Distinct())
                    {
                        string guide = StopCodeGuide.Explain(stop);
                        // Skipped when the finding's own guidance already contains the same text,
                        // so the advice is not printed twice.
                        if (guide != null && !(finding.nextStep ?? "").Contains(guide))
                            html.Append("<p><strong>Stop code guidance</strong> &middot; ")
                                .Append(Escape(guide)).Append("</p>");
                    }
                html.Append("</article>");
            }
            html.Append("</section>");
        }

        private static string SourceLabel(string source)
        {
            // A matching IncidentGuide label takes precedence over the fixed names below.
            IncidentGuide guide = IncidentGuide.Find(source);
            if (guide != null) return guide.Label;
            switch (source ?? "")
            {
                case "BugCheck": return "Windows stop errors";
                case "KernelPower": return "Kernel-Power";
                case "Display": return "Display driver";
                case "WHEA": return "Windows hardware errors (WHEA)";
                case "PlannedRestart": return "Planned restarts";
                case "Update": return "Windows Update";
                case "DumpMetadata": return "Crash dump metadata";
                // An unrecognized source name is returned unchanged. Callers encode it before
                // appending.
                default: return String.IsNullOrWhiteSpace(source) ? "Unspecified source" : source;
            }
        }

        private static string StatusLabel(string status)
        {
            switch (status ?? "")
            {
                case "ok": return "Records found";
                case "empty": return "No matches in window";
                case "partial": return "Partial coverage";
                case "denied": return "Access denied";
                case "unavailable": return "Source unavailable";
                case "timeout": return "Check timed out";
                case "failed": return "Check failed";
                // Null and unrecognized statuses fall here. Matching is case-sensitive, so "OK"
                // also reads as unknown.
                default: return "Coverage unknown";
            }
        }

        // Partial or unavailable data is never described as complete.
        internal static string CoverageNotice(Assessment assessment, string window)
        {
            // Missing coverage is reported as unknown instead of returning null, so the report
            // never implies complete coverage.
            if (assessment.coverage == null || assessment.coverage.Count == 0)
                return window + " coverage is unknown. No source statuses are available.";
            List<Coverage> incomplete = assessment.coverage.Where(
                c => c.status != "ok" && c.status != "empty").ToList();
            if (incomplete.Count == 0) return null;
            // For example, five sources where stop errors were denied and Update timed out give "…
            // 2 of 5 source checks had incomplete coverage. Windows stop errors (Access denied),
            // Windows Update (Check timed out)."
            string items = String.Join(", ", incomplete.Select(c => SourceLabel(c.source) + " (" + StatusLabel(c.status) + ")"));
            return String.Format(CultureInfo.InvariantCulture,
                "{0} — {1} of {2} source checks had incomplete coverage. {3}.",
                window, incomplete.Count, assessment.coverage.Count, items);
        }

        private static void AppendCoverage(StringBuilder html, Assessment assessment, string heading)
        {
            html.Append("<section><h2>").Append(heading).Append("</h2>");
            if (assessment.coverage == null || assessment.coverage.Count == 0)
            {
                html.Append("<p>Source coverage was unavailable. The extent of the collection is unknown.</p></section>");
                return;
            }
            int incomplete = 0;
            // Uses the same ok/empty rule as CoverageNotice, so the count here matches the notice
            // at the top of the report.
            foreach (Coverage c in assessment.coverage) if (c.status != "ok" && c.status != "empty") incomplete++;
            html.Append("<p class='meta'>").Append(incomplete.ToString(CultureInfo.InvariantCulture)).Append(" of ")
                .Append(assessment.coverage.Count.ToString(CultureInfo.InvariantCulture))
                .Append(" source checks had incomplete coverage. Counts include all accepted records in the window. Selected records appear above.</p>");
            html.Append("<table><thead><tr><th scope='col'>Source</th><th scope='col'>Result</th><th scope='col' class='count'>Records</th></tr></thead><tbody>");
            foreach (Coverage c in assessment.coverage)
            {
                html.Append("<tr><th scope='row'>").Append(Escape(SourceLabel(c.source)))
                    .Append("</th><td><strong>").Append(StatusLabel(c.status)).Append("</strong>");
                if (!String.IsNullOrWhiteSpace(c.detail))
                    html.Append("<div class='detail'>").Append(Escape(c.detail)).Append("</div>");
                // The count is the coverage total for the source, which can be larger than the
                // evidence listed in the findings above.
                html.Append("</td><td class='count'>").Append(c.count.ToString(CultureInfo.InvariantCulture)).Append("</td></tr>");
            }
            html.Append("</tbody></table></section>");
        }

        private static string Utc(string value)
        {
            DateTimeOffset parsed;
            // A timestamp without an offset is taken as UTC. Others are converted, so
            // 10:00:00+02:00 prints as 08:00:00. Null or unparseable input gives "Unknown".
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)) return "Unknown";
            return parsed.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null becomes an empty string, so callers can pass optional fields directly.
        /// </summary>
        private static string Escape(string value) { return WebUtility.HtmlEncode(value ?? String.Empty); }

        private static void Require(string value, string name)
        {
            // Whitespace-only input is rejected just like null or empty input.
            if (String.IsNullOrWhiteSpace(value)) throw new ArgumentException("A value is required for " + name + ".", name);
        }
    }
}
