/*
 * Converts between 96-DPI layout units and device pixels using one factor read from the screen DPI
 * at first use, and applies it to control bounds, drawing and whole dialogs. HardwareGuide picks
 * at most 50 WHEA observations for display. It drops conflicting duplicates, keeps the most severe
 * and newest records, reports through a callback which severities were cut, and returns them
 * newest first. Its label, meaning and next-step text depend only on the severity tier from
 * Priority.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CrashCart
{
    // Writing coordinates in logical units lets Windows scaling keep the
    // previously laid-out 96 DPI pixel relationships instead of clipping
    // fixed grids and controls at 150% or 200% scaling.
    internal static class DisplayScale
    {
        /// <summary>
        /// Computed once by the static initializer, so a DPI change while the program runs is not
        /// picked up.
        /// </summary>
        private static readonly float Factor = ReadScale();

        private static float ReadScale()
        {
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                return Math.Max(1, graphics.DpiX / 96f);
        }

        /// <summary>
        /// Math.Round uses banker's rounding. At 1.5, 101 units is 151.5, which rounds to 152
        /// pixels.
        /// </summary>
        internal static int Pixels(int units) { return (int)Math.Round(units * Factor); }
        internal static int Units(int pixels) { return (int)Math.Round(pixels / Factor); }

        internal static void SetLayoutBounds(this Control control, int x, int y, int w, int h)
        {
            control.SetBounds(Pixels(x), Pixels(y), Pixels(w), Pixels(h));
        }

        internal static void BeginDrawing(Graphics g)
        {
            if (Factor != 1) g.ScaleTransform(Factor, Factor);
        }

        internal static void SizeControls(Control root)
        {
            // At a factor of 1, nothing is scaled.
            if (Factor != 1) root.Scale(new SizeF(Factor, Factor));
        }

        // Keep fully laid-out dialogs visible at higher Windows scaling
        // without changing their own private control layout model.
        internal static void Fit(Form form, bool scaleContents = true)
        {
            // The working area of the screen under the cursor bounds the dialog, so it may differ
            // from the screen the form later appears on.
            Size area = Screen.FromPoint(Cursor.Position).WorkingArea.Size;
            // Captured before SizeControls runs, so the pixel size comes from the design values
            // and is not scaled twice.
            Size baseMinimum = form.MinimumSize, baseSize = form.Size;
            if (scaleContents) SizeControls(form);
            form.MinimumSize = new Size(Math.Min(area.Width, Pixels(baseMinimum.Width)),
                Math.Min(area.Height, Pixels(baseMinimum.Height)));
            // For example, an 800x600 design at factor 2 on a 1366x728 working area becomes
            // 1366x728, not 1600x1200.
            form.Size = new Size(Math.Min(area.Width, Pixels(baseSize.Width)),
                Math.Min(area.Height, Pixels(baseSize.Height)));
        }
    }

    // Small enough to place on the window and enough for one formatted table
    // page without equating the number of records with the number of pages.
    internal static class HardwareGuide
    {
        internal const int Limit = 50;
        internal const string Conflict = "Conflicting WHEA event IDs for the same time and record number were omitted.";
        internal const string FewerCorrected = "The 50-record WHEA limit omitted corrected events.";
        internal const string FewerFatal = "The 50-record WHEA limit omitted fatal events.";
        internal const string FewerUnknown = "The 50-record WHEA limit omitted events with unknown severity.";

        internal static List<Observation> SelectEvidence(IEnumerable<Observation> rows, Action<string> note)
        {
            List<Observation> deduplicated = new List<Observation>();
            // Records with a record number are grouped by time and number. Records without one
            // also key on type, so only exact repeats merge and they can never conflict.
            foreach (var group in rows.GroupBy(e => new { e.timeUtc, e.@ref, noId = e.@ref == null ? e.type : null }))
            {
                Observation first = group.First();
                // The whole group is dropped on a conflict, and the note may be sent once per
                // conflicting group.
                if (group.Any(e => e.type != first.type)) { note(Conflict); continue; }
                deduplicated.Add(first);
            }
            // Sorted by tier (3, 2, 1, 0), then by newer ordinal timestamp, then by record number
            // with nulls last, so the most severe recent records survive the cut.
            List<Observation> ranked = deduplicated.OrderByDescending(e => Priority(e.type))
                .ThenByDescending(e => e.timeUtc, StringComparer.Ordinal)
                .ThenByDescending(e => e.@ref).ThenByDescending(e => e.type, StringComparer.Ordinal).ToList();
            // One note per distinct omitted tier, but tiers 2 and 0 both map to FewerUnknown,
            // which can appear twice. For example, 45 fatal and 12 corrected records keep 5
            // corrected and note FewerCorrected once.
            foreach (int omittedPriority in ranked.Skip(Limit).Select(e => Priority(e.type)).Distinct())
                note(omittedPriority == 3 ? FewerFatal : omittedPriority == 1 ? FewerCorrected : FewerUnknown);
            // After the cut, the kept records are re-sorted newest first, so severity no longer
            // sets the display order.
            return ranked.Take(Limit).OrderByDescending(e => e.timeUtc, StringComparer.Ordinal)
                .ThenByDescending(e => e.@ref).ToList();
        }

        // Label by WHEA severity when the provider severity is known.
        // Event ID alone is deliberately not treated as a diagnosis.
        internal static int Priority(string type)
        {
            switch (type)
            {
                // Only these exact strings receive a tier. A bare "hardware" is 2, and null or any
                // other value is 0.
                case "hardware1": case "hardware18": case "hardware20": case "hardware46": return 3;
                case "hardware": return 2; case "hardware17": case "hardware47": case "hardware19": return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// A record whose type has no tier, including null, is not valid hardware evidence.
        /// </summary>
        internal static bool Valid(string type) { return Priority(type) != 0; }

        internal static string Label(string type)
        {
            switch (Priority(type))
            {
                // Substring(8) removes the eight-character "hardware" prefix, so "hardware18"
                // shows as "18". Tiers 2 and 0 share the default label.
                case 3: return "Fatal hardware error (WHEA " + type.Substring(8) + ")";
                case 1: return "Corrected hardware error (WHEA " + type.Substring(8) + ")";
                default: return "Hardware event, severity unknown";
            }
        }

        internal static string Meaning(string type)
        {
            switch (Priority(type))
            {
                case 3: return "Windows reported a hardware error it could not recover from. The event ID alone cannot identify a failed part or explain a specific crash.";
                case 1: return "The hardware reported that it corrected an error. A single record does not establish that a part is failing. Repeated errors deserve review.";
                // Tier 2, a bare "hardware" type, also gets this text.
                default: return "The event ID is unavailable. Hardware records can include corrected errors. Severity and cause are unknown.";
            }
        }

        internal static string Next(string type)
        {
            switch (Priority(type))
            {
                case 3: return "Save your work and back up important files if the PC is stable. Compare this time with any restart. If the PC keeps crashing, stop using it and seek service.";
                case 1: return "Check for repeats of this event ID, especially near freezes or restarts. If it recurs, keep the times and ask for a hardware review before replacing parts.";
                // Tiers 2 and 0 share this advice.
                default: return "In Event Viewer, inspect the hardware event details in the System log. Check the event ID and whether Windows reported a corrected or fatal error.";
            }
        }
    }
}
