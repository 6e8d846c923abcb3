/*
 * Turns a collected crash-history snapshot into a newest-first list of technician-facing records
 * with guidance for each, and shows a panel of live readings of the PC running the tool.
 * TechnicianHistory normalizes and assesses the snapshot and wraps each observation in a
 * TechnicianEvent. It then adds restart rows that no check already reported, and builds a summary
 * and per-record details from the list and its coverage entries. TechnicianMachine starts one
 * background task per Probe, polls them from the UI timer, and redraws as they finish. It retires
 * the batch once every task completes or the timeout passes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CrashCart
{
    /// <summary>
    /// One displayable history record. Its label and display code are fixed at construction, and
    /// its guidance text is produced on demand by NextCheck.
    /// </summary>
    sealed class TechnicianEvent
    {
        internal readonly DateTimeOffset Time;
        internal readonly string Source;
        internal readonly string Label;
        internal readonly string Code;
        internal readonly string Record;
        internal readonly string Type;
        /// <summary>
        /// The numeric stop code kept alongside the formatted Code, because the guide lookups take
        /// the number.
        /// </summary>
        readonly long? rawCode;
        /// <summary>
        /// Set only by the restart-row constructor; when non-null it replaces all other guidance in
        /// NextCheck.
        /// </summary>
        readonly string restartDetail;
        internal TechnicianEvent(RestartReview.Row row, bool range)
        {
            Source = "RestartReview"; Time = row.At.ToUniversalTime(); Type = "Event ID " + row.Id;
            // A code is shown only when it is positive, as eight uppercase hex digits, so 255
            // becomes "0x000000FF"; a null or zero code leaves Code empty.
            rawCode = row.Code; Code = row.Code > 0 ? "0x" + row.Code.Value.ToString("X8", Core.Inv) : "";
            // Only the text before the first period of the restart label is kept as the short
            // label; rows from a single check rather than a range get the "Separate check: "
            // prefix.
            Record = ""; Label = (range ? "" : "Separate check: ") + RestartReview.Label(row).Split('.')[0];
            restartDetail = RestartReview.Label(row) + ". " + (HasStopCode ? StopCodeGuide.Explain(rawCode) : "Compare the earlier shutdown time with the symptom before linking events.");
        }
        internal TechnicianEvent(string source, Observation row)
        {
            // The stored timestamp is parsed and shifted to UTC so that sorting and equality
            // across sources compare the same instant.
            Time = DateTimeOffset.Parse(row.timeUtc, Core.Inv, System.Globalization.DateTimeStyles.AdjustToUniversal);
            Source = source; Type = row.type; rawCode = row.code;
            // Dump timestamps never show a record number, even when the observation carries one.
            Code = new Evidence { code = row.code }.DisplayStopCode ?? ""; Record = row.@ref.HasValue && source != "DumpMetadata" ? row.@ref.Value.ToString(Core.Inv) : "";
            switch (source)
            {
                case "BugCheck": Label = "Stop error"; break;
                case "KernelPower": Label = "Unexpected shutdown"; break;
                case "Display": Label = "Display recovery"; break;
                case "WHEA": Label = Type == "hardware" ? "Hardware event" : HardwareGuide.Label(Type); break;
                case "PlannedRestart": Label = "Shutdown request"; break;
                case "Update": Label = "Update installation"; break;
                case "DumpMetadata": Label = "Dump timestamp"; break;
                default:
                    IncidentGuide guide = IncidentGuide.Find(source);
                    // An unrecognized source aborts construction, so one bad check fails the whole
                    // history rather than producing an unlabeled row.
                    if (guide == null) throw new ArgumentException("Unknown history source.");
                    Label = guide.Label; break;
            }
        }
        /// <summary>
        /// An empty code and an all-zero code both count as having no usable stop code.
        /// </summary>
        internal bool HasStopCode { get { return !string.IsNullOrEmpty(Code) && Code != "0x00000000"; } }
        internal string NextCheck()
        {
            // Guidance is chosen in a fixed order: restart detail first, then a matching incident
            // guide, then the built-in text for each source.
            if (restartDetail != null) return restartDetail;
            IncidentGuide guide = IncidentGuide.Find(Source);
            if (guide != null) return guide.Meaning + " " + guide.Next;
            switch (Source)
            {
                case "BugCheck": return HasStopCode ? StopCodeGuide.Explain(rawCode) + " Compare the stop code and reported time with a crash dump before naming a cause." : "No usable stop code. Check the original stop record and look for a matching dump.";
                case "KernelPower": return "This can mark the next boot. " + (HasStopCode ? StopCodeGuide.Explain(rawCode) + " Compare the code with the stop record and dump." : "No usable stop code. Check records before the interruption.");
                case "Display": return "Compare the recovery time with the screen symptom and check for repeats under similar load.";
                case "WHEA": return Type == "hardware" ? "Inspect the original WHEA record for error type and severity before choosing a component test." : HardwareGuide.Meaning(Type) + " " + HardwareGuide.Next(Type);
                case "PlannedRestart": return "Check who or what requested the restart and whether it completed.";
                case "Update": return "Compare symptom dates before and after the update. Timing alone cannot establish cause.";
                default: return "Only the file time was checked. Compare the dump with the stop record before linking them.";
            }
        }
    }

    /// <summary>
    /// The event list, coverage and one-line summary built from a single snapshot. The startup
    /// variant keeps only unexpected-shutdown checks and skips the restart merge.
    /// </summary>
    sealed class TechnicianHistory
    {
        internal readonly System.Collections.Generic.List<TechnicianEvent> Events;
        internal readonly Assessment Coverage;
        internal readonly string Summary;
        internal static TechnicianHistory From(Snapshot input) { return new TechnicianHistory(input, false); }
        internal static TechnicianHistory FromStartup(Snapshot input) { return new TechnicianHistory(input, true); }
        TechnicianHistory(Snapshot input, bool startup)
        {
            // Filtering and assessment work on the normalized copy, while restart rows are read
            // from the original input further down.
            Snapshot copy = Rules.Normalize(input);
            // At startup only KernelPower checks are kept before assessment, so the events and
            // coverage describe unexpected shutdowns alone.
            if (startup) copy.checks.RemoveAll(delegate(Check c) { return c.source != "KernelPower"; });
            Coverage = Core.Assess(copy);
            // Assessment can still report other sources, so its coverage list is trimmed to
            // KernelPower afterwards.
            if (startup) Coverage.coverage.RemoveAll(delegate (Coverage c) { return c.source != "KernelPower"; });
            // Flattens every check's observations into events tagged with that check's source,
            // newest first.
            Events = copy.checks.SelectMany(delegate (Check c) { return c.events.Select(delegate (Observation row) { return new TechnicianEvent(c.source, row); }); })
                .OrderByDescending(delegate (TechnicianEvent e) { return e.Time; }).ToList();
            RestartReview restarts = input.Restarts;
            if (!startup && restarts != null)
            {
                foreach (RestartReview.Row row in restarts.Rows)
                {
                    // Event IDs 41 and 1001 can repeat KernelPower and BugCheck records; every
                    // other ID is added as it is.
                    string source = row.Id == 41 ? "KernelPower" : row.Id == 1001 ? "BugCheck" : null;
                    TechnicianEvent restart = new TechnicianEvent(row, restarts.IsRange);
                    // A 41 or 1001 row is skipped when an event of the same source, instant and
                    // usable code already exists, so the same occurrence is not listed twice. The
                    // row's Code is empty for a zero code, as HasStopCode reads it.
                    if (source != null && Events.Any(delegate (TechnicianEvent e) { return e.Source == source && e.Time == restart.Time && (e.HasStopCode ? e.Code : "") == restart.Code; })) continue;
                    Events.Add(restart);
                }
                // Appended rows land at the end, so the list is sorted again to stay newest first.
                Events = Events.OrderByDescending(delegate (TechnicianEvent e) { return e.Time; }).ToList();
                // The restart check adds its own coverage entry. An "ok" status with no rows is
                // reported as "empty", and the detail gives the end of the checked range when ok,
                // or the check's text otherwise.
                Coverage.coverage.Add(new Coverage { source = restarts.IsRange ? "Startups and shutdowns" : "Separate restart check",
                    status = restarts.Status == "ok" && restarts.Rows.Length == 0 ? "empty" : restarts.Status,
                    count = restarts.Rows.Length, detail = restarts.Status == "ok" ? "Through " + restarts.Through.ToString("u") : restarts.Text });
            }
            // Both "ok" and "empty" count as complete. For example, 3 events with 4 of 5 entries
            // complete read "3 records · 4/5 checks complete · Limited coverage".
            int ready = Coverage.coverage.Count(delegate(Coverage c) { return c.status == "ok" || c.status == "empty"; });
            Summary = string.Format(Core.Inv, "{0} record{1}  ·  {2}/{3} {4} complete{5}", Events.Count, Events.Count == 1 ? "" : "s",
                ready, Coverage.coverage.Count, startup ? "startup check" : "checks", ready == Coverage.coverage.Count ? "" : "  ·  Limited coverage");
            // The startup variant copies its summary and a fixed next step into the assessment it
            // hands out.
            if (startup) { Coverage.summary = Summary; Coverage.nextStep = "Compare the startup time with the reported interruption."; }
        }
        /// <summary>
        /// Builds four lines for a selected record: time and source, counts within the window, the
        /// nearest record of another type, and guidance.
        /// </summary>
        internal string Details(TechnicianEvent item)
        {
            // A null selection, or an item that is not in this history's list, gets a prompt
            // instead of details.
            if (item == null || !Events.Contains(item)) return Events.Count == 0 ? "No usable records in this window. Review source coverage." : "Select a record to inspect it.";
            string head = item.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'zzz", Core.Inv) + "  ·  " + Collector.HistorySource(item.Source, item.Type) + (item.Record.Length > 0 ? "  ·  Record " + item.Record : "");
            // Never empty, because the item itself passed the Contains check above.
            System.Collections.Generic.List<TechnicianEvent> same = Events.Where(delegate (TechnicianEvent e) { return e.Source == item.Source; }).ToList();
            string count = string.Format(Core.Inv, "Full window  ·  {0} {1} record{2}", same.Count, item.Source, same.Count == 1 ? "" : "s");
            if (Coverage.coverage.Any(delegate(Coverage c) { return c.status != "ok" && c.status != "empty"; })) count += " (limited coverage)";
            // Events are newest first, so first minus last is the non-negative span covered by
            // this source.
            TimeSpan span = same.First().Time - same.Last().Time;
            if (span > TimeSpan.Zero) count += " over " + Interval(span);
            if (item.HasStopCode)
            {
                // Matches the code across all sources, so a stop record and a shutdown sharing a
                // code are counted together.
                int codeCount = Events.Count(delegate(TechnicianEvent e) { return e.Code == item.Code; });
                count += string.Format(Core.Inv, "  ·  {0} record{1} with {2}", codeCount, codeCount == 1 ? "" : "s", item.Code);
            }
            // When coverage holds a single entry, as the startup history leaves it, the
            // nearest-record search is replaced by a note.
            string nearby = Coverage.coverage.Count == 1 ? "Only unexpected shutdowns were checked at startup." : NearestOther(item);
            return string.Join(Environment.NewLine, new[] { head, count, nearby, item.NextCheck() });
        }
        /// <summary>
        /// Picks the two largest units that apply. For example, 90 minutes gives "1h 30m", 2 days 3
        /// hours gives "2d 03h", and 45.5 seconds gives "45s".
        /// </summary>
        static string Interval(TimeSpan duration)
        {
            if (duration.TotalSeconds < 1) return "under 1s";
            string format = duration.TotalDays >= 1 ? @"d\d\ hh\h" : duration.TotalHours >= 1 ? @"h\h\ mm\m" : duration.TotalMinutes >= 1 ? @"m\m\ ss\s" : @"s\s";
            return duration.ToString(format, Core.Inv);
        }
        /// <summary>
        /// Finds the closest event of a different source within 10 minutes, either side of the
        /// item.
        /// </summary>
        string NearestOther(TechnicianEvent item)
        {
            // The window starts at 10 minutes and shrinks to each match, so a record exactly 10
            // minutes away still qualifies.
            TechnicianEvent nearest = null; TimeSpan gap = TimeSpan.FromMinutes(10);
            foreach (TechnicianEvent other in Events)
            {
                if (other.Source == item.Source) continue;
                TimeSpan distance = (item.Time - other.Time).Duration();
                // On an exact tie the first match found is kept, which is the newer one because
                // Events is newest first.
                if (distance > gap || nearest != null && distance == gap) continue;
                nearest = other; gap = distance;
            }
            if (nearest == null) return "No other record type shown within 10 minutes.";
            string gapLabel = gap == TimeSpan.Zero ? "same timestamp" : Interval(gap) + (nearest.Time < item.Time ? " earlier" : " later");
            // Two differing usable codes argue against a link; in every other case the link is
            // left to be checked.
            string verify = nearest.HasStopCode && item.HasStopCode && nearest.Code != item.Code ? "Codes differ. Keep separate." : "Verify the link separately.";
            return "Nearest other type  ·  " + nearest.Label + ", " + gapLabel + ". " + verify;
        }
    }

    /// <summary>
    /// Panel that reads the current PC on demand. jobs is non-null only while a batch of readings
    /// is in flight.
    /// </summary>
    sealed class TechnicianMachine : UserControl
    {
        static readonly Color Ink = Color.FromArgb(27, 51, 55), Teal = Color.FromArgb(20, 90, 86), Muted = Color.FromArgb(72, 96, 97);
        readonly Font title = new Font("Segoe UI", 13, FontStyle.Bold), strong = new Font("Segoe UI", 10, FontStyle.Bold), small = new Font("Segoe UI", 9);
        readonly Button refresh = new Button();
        readonly Label status = new Label();
        readonly RichTextBox readings = new RichTextBox();
        /// <summary>
        /// Runs on the UI thread, so UpdateReadings can touch controls directly while the tasks run
        /// elsewhere.
        /// </summary>
        readonly Timer poll = new Timer { Interval = 75 };
        readonly Stopwatch clock = new Stopwatch();
        readonly Probe[] probes;
        readonly int timeout;
        /// <summary>
        /// Cancels the current batch; replaced on each refresh and disposed only after all of that
        /// batch's tasks end.
        /// </summary>
        System.Threading.CancellationTokenSource stop;
        System.Threading.Tasks.Task<Reading[]>[] jobs;
        string started;
        /// <summary>
        /// Count of completed jobs at the last redraw; -1 forces the first draw.
        /// </summary>
        int displayed;
        internal sealed class Reading
        {
            internal readonly string Title, Value, Detail, Source;
            internal Reading(string title, string value, string detail, string source)
            { Title = title; Value = value; Detail = detail; Source = source; }
        }
        internal sealed class Probe
        {
            internal readonly string Name;
            readonly Func<System.Threading.CancellationToken, Reading[]> read;
            /// <summary>
            /// Allows at most two concurrent reads per probe. Reads that outlive a retired batch
            /// can hold the slots when a new batch starts.
            /// </summary>
            readonly System.Threading.SemaphoreSlim slots = new System.Threading.SemaphoreSlim(2, 2);
            internal Probe(string name, Func<System.Threading.CancellationToken, Reading[]> read)
            { Name = name; this.read = read; }
            internal Reading[] Read(System.Threading.CancellationToken token)
            {
                // Waiting zero milliseconds means a busy probe reports a gap at once instead of
                // queuing.
                if (!slots.Wait(0, token)) return Gap("Earlier requests are still running.");
                // Only access and timeout failures become gaps here; any other exception faults
                // the task, which UpdateReadings then shows as an unavailable reading.
                try { return read(token); }
                catch (UnauthorizedAccessException) { return Gap("Windows denied access."); }
                catch (System.Security.SecurityException) { return Gap("Windows denied access."); }
                catch (TimeoutException) { return Gap("Windows timed out."); }
                finally { slots.Release(); }
            }
            internal Reading[] Gap(string reason) { return new[] { new Reading(Name, "Unavailable", reason, "Retry this reading before drawing a conclusion.") }; }
        }
        /// <summary>
        /// Default probes, one task each per refresh.
        /// </summary>
        static readonly Probe[] Local = new[]
        {
            new Probe("Physical memory", delegate(System.Threading.CancellationToken t)
            { ulong total, available; return new[] { Memory(HealthBasics.TryMemory(out total, out available) ? total : 0, available) }; }),
            new Probe("Windows volume", delegate(System.Threading.CancellationToken t)
            {
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                // Accepts only a drive-letter root such as "C:\"; anything else throws, and the
                // probe shows as unavailable.
                if (root == null || root.Length != 3 || root[1] != ':') throw new IOException("A local Windows volume was not found.");
                DriveInfo drive = new DriveInfo(root); if (drive.DriveType != DriveType.Fixed) throw new IOException("The Windows volume is not fixed.");
                return new[] { Space(drive.TotalSize, drive.AvailableFreeSpace) };
            }),
            new Probe("Physical drives", delegate(System.Threading.CancellationToken t)
            { DriveStatusResult status = DriveStatus.Read(); return new[] { new Reading("Physical drives", status.Heading, status.Detail, status.Source) }; }),
            new Probe("Hardware and battery", delegate(System.Threading.CancellationToken token)
            { return Inventory(DeviceFacts.Read(token)); })
        };
        /// <summary>
        /// Rejects a zero total, a total too large for the long conversion below, or more available
        /// than total. Usage is floored, so 12 GiB used of 16 GiB gives "75% in use" and 99.9%
        /// shows as 99%.
        /// </summary>
        internal static Reading Memory(ulong total, ulong available)
        {
            if (total == 0 || total > long.MaxValue || available > total) return new Reading("Physical memory", "Unavailable", "Windows returned no usable memory reading.", "GlobalMemoryStatusEx  ·  A single reading cannot establish a memory fault.");
            decimal used = Math.Floor(100 * (decimal)(total - available) / total);
            return new Reading("Physical memory", used + "% in use", DrivesInventory.Capacity((long)available) + " available of " + DrivesInventory.Capacity((long)total) + " usable. " + (used >= 90 ? "Compare after reducing the workload." : "Recheck during a slowdown."), "GlobalMemoryStatusEx  ·  A single reading cannot establish a memory fault.");
        }
        internal static Reading Space(long total, long available)
        {
            DrivesInventory.Volume volume = new DrivesInventory.Volume { Free = available, Total = total };
            if (!volume.HasUsableCapacity) return new Reading("Windows volume", "Unavailable", "Windows returned inconsistent space readings.", "DriveInfo  ·  Available space on the Windows volume. Physical drive status is separate.");
            // The low-space advice appears when the volume check asks for review or when no space
            // is free at all.
            return new Reading("Windows volume", DrivesInventory.Capacity(available) + " available of " + DrivesInventory.Capacity(total), volume.NeedsSpaceReview || available == 0 ? "Low space. Review Storage in Windows Settings." : "", "DriveInfo  ·  Available space on the Windows volume. Physical drive status is separate.");
        }
        internal static Reading[] Inventory(DeviceFacts facts)
        {
            return new[]
            {
                new Reading("Hardware", facts.Manufacturer + "  ·  " + facts.Model, facts.Processor + "  ·  RAM " + facts.Memory + Environment.NewLine + facts.HardwareNote, facts.HardwareSource),
                new Reading("Battery capacity", facts.BatteryHeading, facts.BatteryDetail, facts.BatterySource)
            };
        }
        internal TechnicianMachine() : this(Local, 10000) { }
        /// <summary>
        /// The probe list and timeout are parameters; the default uses the local probes and a
        /// 10-second limit.
        /// </summary>
        internal TechnicianMachine(Probe[] readers, int timeoutMs)
        {
            probes = readers; timeout = timeoutMs;
            Name = "technicianMachine"; Dock = DockStyle.Fill; BackColor = Color.White; ForeColor = Ink;
            AutoScaleMode = AutoScaleMode.Inherit;
            TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Margin = Padding.Empty };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); shell.RowStyles.Add(new RowStyle(SizeType.AutoSize)); shell.RowStyles.Add(new RowStyle(SizeType.AutoSize)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.Controls.Add(new Label { Text = "This PC right now", Font = title, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
            refresh.Name = "machineRefresh"; refresh.Dock = DockStyle.Fill; refresh.BackColor = Teal; refresh.ForeColor = Color.White; refresh.FlatStyle = FlatStyle.Flat;
            // A click while a batch is in flight is ignored by RefreshReadings.
            refresh.FlatAppearance.BorderColor = Teal; refresh.UseVisualStyleBackColor = false; refresh.Click += delegate { RefreshReadings(); };
            shell.Controls.Add(refresh, 1, 0);
            Label note = new Label { Text = "Read-only. These local readings stay out of case files and customer reports.", Dock = DockStyle.Fill, AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 3, 0, 6) };
            shell.Controls.Add(note, 0, 1); shell.SetColumnSpan(note, 2);
            status.Name = "machineStatus"; status.Dock = DockStyle.Fill; status.BackColor = Color.FromArgb(237, 246, 244); status.ForeColor = Teal; status.AutoSize = true; status.Padding = new Padding(8); status.Margin = new Padding(0, 0, 0, 10);
            shell.Controls.Add(status, 0, 2); shell.SetColumnSpan(status, 2);
            readings.Name = "machineReadings"; readings.AccessibleName = "Current computer readings and source limitations"; readings.Dock = DockStyle.Fill;
            readings.ReadOnly = true; readings.DetectUrls = false; readings.BackColor = Color.White; readings.BorderStyle = BorderStyle.None;
            shell.Controls.Add(readings, 0, 3); shell.SetColumnSpan(readings, 2);
            Controls.Add(shell);
            poll.Tick += delegate { UpdateReadings(); };
            ClearReadings();
        }
        void Add(string text, Font font, Color color)
        {
            // Moving the selection to the end before setting color and font makes the appended
            // text take that formatting.
            readings.Select(readings.TextLength, 0); readings.SelectionColor = color; readings.SelectionFont = font; readings.AppendText(text);
        }
        internal void ClearReadings()
        {
            // Retiring first cancels any batch in flight, so its late results never overwrite the
            // intro text.
            Retire(); refresh.Text = "Read this PC"; refresh.Enabled = true;
            status.Text = "No readings yet. Choose Read this PC to check the computer running CrashCart.";
            readings.Clear();
            Add("Memory and storage\n", strong, Teal);
            Add("Check memory under the current workload and available space on the Windows volume. Compare with a second reading while the symptom is present.\n\n", Font, Ink);
            Add("Physical drive status\n", strong, Teal);
            Add("See how many drives Windows flags. Some controllers expose incomplete information.\n\n", Font, Ink);
            Add("Hardware and battery\n", strong, Teal);
            Add("Identify the manufacturer, model, processor and RAM. On supported laptops, compare full-charge capacity with the original design rating.\n\n", Font, Ink);
            Add("These readings describe the PC now. They cannot establish what happened during an earlier incident.", Font, Muted);
            readings.Select(0, 0); readings.ScrollToCaret();
        }
        /// <summary>
        /// Starts one task per probe, all sharing one cancellation token, and shows placeholders at
        /// once.
        /// </summary>
        internal void RefreshReadings()
        {
            // A running batch or a disposed control makes the call a no-op.
            if (jobs != null || IsDisposed || Disposing) return;
            refresh.Enabled = false; refresh.Text = "Reading…";
            stop = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken token = stop.Token;
            started = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
            displayed = -1; clock.Restart();
            jobs = probes.Select(delegate (Probe probe) { return System.Threading.Tasks.Task.Run(delegate () { return probe.Read(token); }, token); }).ToArray();
            // If every task finished before the first update, it has already retired the batch and
            // cleared jobs, so the timer is not started.
            UpdateReadings(); if (jobs != null) poll.Start();
        }
        /// <summary>
        /// Redraws only when the number of finished tasks changes, or once the batch is due. A
        /// batch is due when all tasks have finished or the timeout has passed.
        /// </summary>
        void UpdateReadings()
        {
            if (jobs == null) return;
            int completed = jobs.Count(delegate (System.Threading.Tasks.Task<Reading[]> job) { return job.IsCompleted; });
            // When the timeout passes, unfinished tasks are shown as timed out and the batch is
            // retired regardless.
            bool due = completed == jobs.Length || (clock.ElapsedMilliseconds >= timeout);
            if (!due && completed == displayed) return;
            displayed = completed; status.Text = "Started " + started + "   ·   " + (due ? "Check each reading for limits." : "Waiting for Windows…");
            readings.Clear();
            for (int i = 0; i < jobs.Length; i++)
            {
                System.Threading.Tasks.Task<Reading[]> job = jobs[i];
                if (!job.IsCompleted && !due) { Add(probes[i].Name + "   Reading…\n\n", Font, Muted); continue; }
                // Faulted or canceled tasks yield no result and fall through to a gap.
                Reading[] result = job.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? job.Result : null;
                // An empty result is treated the same as a failure.
                if (result == null || result.Length == 0) result = probes[i].Gap(job.IsCompleted ? "Windows could not provide this reading." : "The reading timed out.");
                foreach (Reading item in result)
                {
                    Add(item.Title + "   ", strong, Teal); Add(item.Value + "\n", strong, Ink);
                    if (!string.IsNullOrEmpty(item.Detail)) Add(item.Detail + "\n", Font, Ink);
                    Add(item.Source + "\n\n", small, Muted);
                }
            }
            readings.Select(0, 0); readings.ScrollToCaret();
            // Placeholder redraws stop here; only a due batch restores the button.
            if (!due) return; Retire(); refresh.Text = "Refresh readings"; refresh.Enabled = true;
        }
        /// <summary>
        /// Stops polling and cancels the batch, clearing jobs and stop first so a new refresh can
        /// start at once.
        /// </summary>
        void Retire()
        {
            poll.Stop(); clock.Stop();
            if (jobs == null) return;
            System.Threading.Tasks.Task<Reading[]>[] active = jobs; System.Threading.CancellationTokenSource cancellation = stop;
            jobs = null; stop = null; cancellation.Cancel();
            // The token source is disposed only after every task ends, and fault exceptions are
            // marked handled so they are not left unobserved.
            System.Threading.Tasks.Task.WhenAll(active).ContinueWith(delegate (System.Threading.Tasks.Task<Reading[][]> finished)
            {
                if (finished.IsFaulted) finished.Exception.Handle(delegate (Exception ex) { return true; });
                cancellation.Dispose();
            }, System.Threading.CancellationToken.None,
            System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously, System.Threading.Tasks.TaskScheduler.Default);
        }
        /// <summary>
        /// Retiring before the fonts are disposed keeps the timer from firing a redraw with
        /// disposed fonts.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing) { Retire(); poll.Dispose(); title.Dispose(); strong.Dispose(); small.Dispose(); } base.Dispose(disposing); }
    }
}
