/*
 * Runs the technician's main window, where every case ends up in SetCase whatever its source. A
 * case can come from a live scan (RunCapture, ReadWindow), the synthetic demo (LoadDemo), a local
 * search result (reviewRange) or an imported file (ImportEvidenceFile). SetCase assesses the
 * snapshot with Core.Assess, builds TechnicianHistory timelines, fills Findings and Coverage, and
 * pre-fills the report text. The fields are shared state: a non-null assessment means a case is
 * open and locks the case sources, busy blocks a second read while one runs, updating silences
 * change handlers during programmatic edits, and dirty marks unsaved text. Export needs a case,
 * both narrative boxes filled and the sign-off ticked, and any later edit clears the sign-off. The
 * nested HistoryPanel draws both the local search list and the case timeline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CrashCart
{
    /// <summary>
    /// Every handler runs on the UI thread, and background reads go through Task.Run and then
    /// resume here. RefreshActions is the single place that turns the state fields into enabled,
    /// read-only and label states, so call it after changing any of them.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Result of the last local search. It is kept only when at least one source was actually
        /// read, so that "Review this range" can open it as a case without another scan. It is
        /// cleared whenever the range changes or a new search starts.
        /// </summary>
        Snapshot searchSnapshot;
        /// <summary>
        /// historyView is the search panel on the Find incidents tab and has the focus button;
        /// timelineView is the case timeline and has none. Several HistoryPanel behaviours branch
        /// on which of the two they are.
        /// </summary>
        HistoryPanel historyView, timelineView;
        /// <summary>
        /// primaryHistory comes from the case snapshot. startupHistory comes only from a Home
        /// case's separate startup evidence, and the scope selector switches the timeline between
        /// the two.
        /// </summary>
        TechnicianHistory primaryHistory, startupHistory;
        /// <summary>
        /// The search record that a focused scan was centred on, or null. SetCase compares it with
        /// the scanned records, and ShowFindings prints the resulting description for live cases.
        /// </summary>
        TechnicianEvent historyAnchor;
        /// <summary>
        /// machineVisited becomes true once the This PC tab is opened, which alone is enough to
        /// enable New case. rangeCase is true when the case covers a chosen span rather than a
        /// window around one time.
        /// </summary>
        bool machineVisited, rangeCase;
        Snapshot snapshot;
        /// <summary>
        /// startupAssessment is the second assessment of a Home case's startup window, and stays
        /// null for every other kind of case.
        /// </summary>
        Assessment assessment, startupAssessment;
        CaseHandoff homeCase;
        /// <summary>
        /// mode is "Live", "Imported", "Demo" or null when no case is open, and LocalAllowed and
        /// several labels test it by exact string. savedReport holds the path of the last exported
        /// HTML and is cleared whenever the text changes.
        /// </summary>
        string mode, incidentDescription, savedReport;
        /// <summary>
        /// busy is true while a background read runs. updating is true while code rewrites
        /// controls, so that handlers do not treat those changes as user edits. dirty marks case
        /// text the user could lose.
        /// </summary>
        bool busy, updating, dirty;
        readonly TabPage searchTab = Page("Find incidents");
        readonly TabPage findingsTab = Page("Findings");
        readonly TabPage timelineTab = Page("Timeline");
        readonly TabPage machineTab = Page("This PC");
        readonly TechnicianMachine machine = new TechnicianMachine();
        /// <summary>
        /// The first three items match the days array. Index days.Length, which is 3, means "Custom
        /// range" and shows searchRange.
        /// </summary>
        readonly ComboBox range = Selector("historyRange", "How far back to search");
        readonly ReviewRangePicker searchRange = new ReviewRangePicker("historyRange");
        /// <summary>
        /// Shown only when a Home case carries a startup window. Index 1 binds the timeline to
        /// startupHistory and any other index binds primaryHistory.
        /// </summary>
        readonly ComboBox scope = Selector("caseScope", "Evidence window");
        readonly Button search = new Button(), focus = new Button(), reviewRange = new Button();
        /// <summary>
        /// Preset look-back in days for the first three search range items. Its length doubles as
        /// the index of the custom item.
        /// </summary>
        readonly int[] days = { 1, 7, 30 };

        // Reads an evidence window from this PC.
        internal Func<DateTimeOffset, DateTimeOffset, Snapshot> ReadLive = Collector.Capture;

        readonly TextBox symptomBox = new TextBox();
        readonly DateTimePicker incidentPicker = new DateTimePicker();
        readonly ComboBox timeMode = Selector("technicianMode", "Time selection for a scan or exported event log");
        readonly ReviewRangePicker caseRange = new ReviewRangePicker("technicianRange");
        /// <summary>
        /// Holds the focus-time picker and the Now button side by side, and is hidden in range
        /// mode.
        /// </summary>
        readonly TableLayoutPanel timeFields = Stack(2, 1);
        readonly Button nowButton = new Button();
        readonly Label coverageTitle = new Label(), reportTitle = new Label();
        readonly Button liveButton = new Button(), demoButton = new Button(), importButton = new Button();
        readonly Button newCaseButton = new Button(), exportButton = new Button(), snapshotButton = new Button();
        readonly Button openReportButton = new Button();
        readonly TabControl workspaceTabs = new TabControl();
        readonly TabPage homeCaseTab = Page("Home case");
        /// <summary>
        /// Shows the Home case's warning followed by its summary text, and is only reachable while
        /// homeCaseTab is in the tab list.
        /// </summary>
        readonly RichTextBox homeSummaryText = HomeText("homeSummaryText", "Original summary from T's PC Assist");
        readonly RichTextBox homeEvidenceJson = HomeText("homeEvidenceJson", "Structured Home case evidence");
        readonly RichTextBox findingsText = new RichTextBox();
        readonly DataGridView coverageGrid = new DataGridView();
        readonly TextBox interpretationBox = new TextBox();
        readonly TextBox nextStepBox = new TextBox();
        readonly CheckBox signoffBox = new CheckBox();
        readonly Label stateLabel = new Label();
        readonly Label statusLabel = new Label(), timeLabel = new Label();
        readonly Font brandFont = new Font("Segoe UI", 20f, FontStyle.Bold);
        readonly Font headingFont = new Font("Segoe UI", 13f, FontStyle.Bold);
        readonly Font boldFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        static readonly Color Ink = Color.FromArgb(27, 51, 55);
        static readonly Color Teal = Color.FromArgb(20, 90, 86);
        static readonly Color Muted = Color.FromArgb(72, 96, 97);
        static readonly Color Paper = Color.FromArgb(246, 249, 248);

        /// <summary>
        /// Builds the whole layout, wires every event and finally calls ResetCase, so that each
        /// state field and label starts from one known empty case.
        /// </summary>
        public MainForm()
        {
            Name = "MainForm";
            Text = "CrashCart Technician 0.2.11 | Unsigned preview";
            // Uses the executable's own associated icon for the window when one can be extracted.
            var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon != null) Icon = icon;
            Font = new Font("Segoe UI", 10f);
            BackColor = Paper; ForeColor = Ink; AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen; Size = new Size(1080, 770);
            MinimumSize = new Size(620, 440);
            // Three rows: a fixed 72-pixel header, a body that takes the rest, and a fixed
            // 44-pixel status bar.
            var root = Stack(1, 3);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            Controls.Add(root);
            var header = Stack(2, 1);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            header.BackColor = Ink; header.Padding = new Padding(21, 0, 21, 0);
            var brand = Caption("CrashCart Technician", brandFont);
            brand.ForeColor = Color.White; header.Controls.Add(brand, 0, 0);
            stateLabel.Name = "stateLabel"; stateLabel.Dock = DockStyle.Fill;
            stateLabel.TextAlign = ContentAlignment.MiddleRight; stateLabel.ForeColor = Color.FromArgb(193, 234, 220);
            header.Controls.Add(stateLabel, 1, 0); root.Controls.Add(header, 0, 0);
            var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            root.Controls.Add(body, 0, 1);
            // Use a real horizontal scrollbar instead of compressing the workspace when the window is narrow.
            var panes = Stack(2, 1);
            panes.Padding = new Padding(12);
            panes.MinimumSize = new Size(770, 530);
            // Setting the body's scroll minimum to the panes' minimum size makes the body show
            // scrollbars below 770 by 530 pixels instead of shrinking the inputs and tabs.
            body.AutoScrollMinSize = panes.MinimumSize;
            // The input column keeps a fixed 290 pixels, and the workspace tabs take all remaining
            // width.
            panes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290f));
            panes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.Controls.Add(panes);
            var inputPane = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true };
            inputPane.Controls.Add(BuildInputs());
            panes.Controls.Add(inputPane, 0, 0);
            workspaceTabs.Name = "workspaceTabs"; workspaceTabs.Dock = DockStyle.Fill;
            workspaceTabs.Margin = new Padding(8, 0, 0, 0);
            TabPage coverageTab = Page("Coverage"), reportTab = Page("Customer report");
            // This must run before the tab list is filled and before ResetCase. It creates
            // historyView and timelineView and populates the search, timeline and This PC pages,
            // and RefreshActions and ClearInvestigation read all of these.
            BuildInvestigation();
            // homeCaseTab is deliberately not added here. SetCase adds it only for imported Home
            // cases, and ResetCase removes it again.
            workspaceTabs.TabPages.AddRange(new[] { searchTab, findingsTab, timelineTab, coverageTab, reportTab, machineTab });
            homeCaseTab.Name = "homeCaseTab";
            var homeTabs = new TabControl { Dock = DockStyle.Fill };
            var homeSummaryTab = Page("Owner summary (unverified)"); homeSummaryTab.Controls.Add(homeSummaryText);
            var homeEvidenceTab = Page("Evidence JSON"); homeEvidenceTab.Controls.Add(homeEvidenceJson);
            homeTabs.TabPages.AddRange(new[] { homeSummaryTab, homeEvidenceTab });
            homeCaseTab.Controls.Add(homeTabs);
            findingsText.Name = "findingsText"; findingsText.Dock = DockStyle.Fill; findingsText.ReadOnly = true;
            findingsText.DetectUrls = false; findingsText.BorderStyle = BorderStyle.None;
            findingsText.BackColor = Color.White; findingsText.ForeColor = Ink;
            findingsText.AccessibleName = "Findings, evidence and next checks";
            findingsTab.Controls.Add(findingsText); BuildCoverage(coverageTab); BuildReport(reportTab);
            panes.Controls.Add(workspaceTabs, 1, 0);
            statusLabel.Name = "statusLabel"; statusLabel.Padding = new Padding(18, 0, 10, 0);
            statusLabel.Dock = DockStyle.Fill; statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.BackColor = Color.White; statusLabel.ForeColor = Muted; statusLabel.AutoEllipsis = true;
            root.Controls.Add(statusLabel, 0, 2);

            // The async handlers await methods that catch their own read errors, so a failed scan
            // or import ends in ShowError rather than escaping the handler.
            liveButton.Click += async delegate { await RunCapture(null); };
            demoButton.Click += delegate { LoadDemo(); };
            importButton.Click += async delegate { await ImportEvidence(); };
            snapshotButton.Click += delegate { SaveSnapshot(); };
            exportButton.Click += delegate { ExportReport(); };
            openReportButton.Click += delegate { OpenReport(); };
            // New case resets only after CanDiscard agrees, which asks only when there is unsaved
            // text.
            newCaseButton.Click += delegate { if (CanDiscard()) ResetCase(); };
            // The three text boxes share one handler, so an edit to any of them withdraws the
            // sign-off and forgets the saved report.
            interpretationBox.TextChanged += NarrativeChanged;
            nextStepBox.TextChanged += NarrativeChanged;
            symptomBox.TextChanged += NarrativeChanged;
            // Ticking or clearing the sign-off needs a refresh, because Export is enabled only
            // while the box is checked.
            signoffBox.CheckedChanged += delegate { RefreshActions(); };
            // Only a close started by the user is confirmed. Closes for other reasons, such as a
            // Windows shutdown, are not held up by the prompt.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (e.CloseReason == CloseReason.UserClosing && !CanDiscard())
                    e.Cancel = true;
            };
            // Runs last because it touches nearly every control created above, including both
            // history panels.
            ResetCase();
        }

        static TableLayoutPanel Stack(int cols, int rows)
        {
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = cols, RowCount = rows,
                Margin = Padding.Empty };
        }

        /// <summary>
        /// UseMnemonic is off so that an ampersand in caption text is shown literally rather than
        /// taken as an access key.
        /// </summary>
        static Label Caption(string s, Font font)
        {
            return new Label { Text = s, Font = font, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty, UseMnemonic = false };
        }

        static TabPage Page(string name)
        {
            return new TabPage(name) { BackColor = Color.White, Padding = new Padding(12) };
        }

        static RichTextBox HomeText(string name, string label)
        {
            return new RichTextBox { Name = name, AccessibleName = label, ReadOnly = true,
                DetectUrls = false, BackColor = Color.White, Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None };
        }

        /// <summary>
        /// DropDownList blocks typed entries, so SelectedIndex is the only state these selectors
        /// carry.
        /// </summary>
        static ComboBox Selector(string name, string label)
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
                Margin = new Padding(0, 7, 8, 0), Name = name, AccessibleName = label };
        }

        /// <summary>
        /// Applies the shared flat button look. Primary buttons also repaint themselves on
        /// EnabledChanged, switching to paper and muted colours while disabled so they do not keep
        /// the teal fill.
        /// </summary>
        static void ButtonStyle(Button b, string name, string label, bool primary)
        {
            b.Name = name; b.Text = label; b.Dock = DockStyle.Fill;
            b.Margin = new Padding(0, 2, 4, 2);
            b.BackColor = primary ? Teal : Color.White; b.ForeColor = primary ? Color.White : Ink;
            if (primary)
                b.EnabledChanged += delegate { b.BackColor = b.Enabled ? Teal : Paper;
                    b.ForeColor = b.Enabled ? Color.White : Muted; };
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = primary ? Teal : Color.FromArgb(170, 190, 186);
            b.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Turns a TextBox into a multi-line editor with vertical scrolling. MaxLength 8000 caps
        /// what the user can type in.
        /// </summary>
        static void Editor(TextBox box, string name)
        {
            box.Name = name; box.Multiline = true; box.ScrollBars = ScrollBars.Vertical;
            box.Dock = DockStyle.Fill; box.MaxLength = 8000; box.Margin = new Padding(0, 2, 4, 4);
        }

        /// <summary>
        /// Builds the left column: a heading, the symptom editor, the time controls and five
        /// stacked action buttons, returned as one auto-sizing table.
        /// </summary>
        TableLayoutPanel BuildInputs()
        {
            var inputs = Stack(1, 12);
            inputs.Dock = DockStyle.Top; inputs.AutoSize = true;
            inputs.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inputs.Padding = new Padding(10, 4, 8, 4);
            // A height of 0 marks an AutoSize row. Rows 3 to 6 (time mode, time fields, range
            // picker and time label) can therefore collapse when ShowTimeOptions hides them, while
            // the five button rows 7 to 11 keep 39 pixels each.
            foreach (int h in new[] { 36, 26, 54, 0, 0, 0, 0, 39, 39, 39, 39, 39 })
                inputs.RowStyles.Add(h == 0 ? new RowStyle(SizeType.AutoSize) : new RowStyle(SizeType.Absolute, h));
            inputs.Controls.Add(Caption("Case details", headingFont), 0, 0);
            inputs.Controls.Add(Caption("What happened? (optional)", Font), 0, 1);
            Editor(symptomBox, "symptomBox"); symptomBox.AccessibleName =
                "Optional symptom description for the report. No credentials.";
            inputs.Controls.Add(symptomBox, 0, 2);
            timeMode.Items.AddRange(new object[] { "Around one time", "Custom time range" });
            timeMode.Margin = new Padding(0, 6, 4, 5);
            // Programmatic index changes made while updating are ignored, because ResetCase and
            // SetCase call ShowTimeOptions themselves once their state is consistent.
            timeMode.SelectedIndexChanged += delegate { if (!updating) ShowTimeOptions(); };
            inputs.Controls.Add(timeMode, 0, 3);
            incidentPicker.Name = "incidentPicker"; incidentPicker.AccessibleName = "Focus time on this PC";
            incidentPicker.Format = DateTimePickerFormat.Custom;
            incidentPicker.CustomFormat = "yyyy-MM-dd  HH:mm"; incidentPicker.ShowUpDown = true;
            incidentPicker.Dock = DockStyle.Fill;
            timeFields.Height = 34; timeFields.Dock = DockStyle.Top;
            timeFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            timeFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56f));
            ButtonStyle(nowButton, "nowButton", "Now", false);
            nowButton.AccessibleName = "Set the focus time to now";
            // Now has no effect once a case is open or a read is running, matching the picker
            // being disabled in those states.
            nowButton.Click += delegate { if (!busy && assessment == null) incidentPicker.Value = DateTime.Now; };
            timeFields.Controls.Add(incidentPicker, 0, 0);
            timeFields.Controls.Add(nowButton, 1, 0);
            inputs.Controls.Add(timeFields, 0, 4);
            caseRange.Margin = new Padding(0, 2, 4, 2);
            inputs.Controls.Add(caseRange, 0, 5);
            timeLabel.Name = "timeLabel"; timeLabel.Dock = DockStyle.Fill; timeLabel.AutoSize = true;
            timeLabel.Margin = new Padding(0, 4, 4, 6); timeLabel.TextAlign = ContentAlignment.MiddleLeft;
            timeLabel.ForeColor = Muted;
            inputs.Controls.Add(timeLabel, 0, 6);
            ButtonStyle(liveButton, "liveButton", "Scan around this time", false);
            ButtonStyle(importButton, "importButton", "Open evidence file…", false);
            ButtonStyle(demoButton, "demoButton", "Try a synthetic demo", false);
            ButtonStyle(snapshotButton, "snapshotButton", "Save evidence snapshot…", false);
            ButtonStyle(newCaseButton, "newCaseButton", "New case", false);
            // The buttons occupy rows 7 to 11 in this order, so the order of the array sets their
            // vertical order.
            Button[] actions = { liveButton, importButton, demoButton, snapshotButton, newCaseButton };
            for (int i = 0; i < actions.Length; i++) inputs.Controls.Add(actions[i], 0, i + 7);
            return inputs;
        }

        /// <summary>
        /// Before a case opens, the time-mode selector chooses between the single time and the
        /// range controls. Once a case is open, rangeCase decides and the selector is hidden. For
        /// example, with no case and index 1 the range picker shows, the time fields hide and the
        /// scan button reads "Scan this time range". With an open single-time case, only the time
        /// fields stay visible.
        /// </summary>
        void ShowTimeOptions()
        {
            bool openWorkspace = assessment == null;
            bool range = openWorkspace ? timeMode.SelectedIndex == 1 : rangeCase;
            timeMode.Visible = openWorkspace;
            timeFields.Visible = !range;
            caseRange.Visible = openWorkspace && range;
            liveButton.Text = range ? "Scan this time range" : "Scan around this time";
            // The hint is written only while no case is open. SetCase replaces it with a
            // case-specific description after calling this method.
            if (openWorkspace) timeLabel.Text = range ?
                "Applies to this PC and exported event logs. ZIP and JSON files keep their saved times." :
                "This PC's clock. Check 30 minutes before and 10 after, up to now.";
        }

        /// <summary>
        /// The coverage grid is read-only with four unsortable columns. Their FillWeights of 24,
        /// 18, 10 and 48 share the width in those proportions, so Details gets almost half.
        /// </summary>
        void BuildCoverage(TabPage tab)
        {
            var container = Stack(1, 2);
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            coverageTitle.Font = headingFont; coverageTitle.Dock = DockStyle.Fill;
            coverageTitle.TextAlign = ContentAlignment.MiddleLeft;
            container.Controls.Add(coverageTitle, 0, 0);
            coverageGrid.Name = "coverageGrid"; coverageGrid.Dock = DockStyle.Fill;
            coverageGrid.ReadOnly = true; coverageGrid.AllowUserToAddRows = coverageGrid.AllowUserToDeleteRows = false;
            coverageGrid.AllowUserToOrderColumns = false; coverageGrid.AllowUserToResizeRows = false;
            coverageGrid.BackgroundColor = Color.White; coverageGrid.BorderStyle = BorderStyle.None;
            coverageGrid.RowHeadersVisible = false; coverageGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            coverageGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            coverageGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            coverageGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            coverageGrid.DefaultCellStyle.Padding = new Padding(3);
            coverageGrid.DefaultCellStyle.SelectionBackColor = Teal;
            coverageGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            coverageGrid.AlternatingRowsDefaultCellStyle.BackColor = Paper;
            coverageGrid.EnableHeadersVisualStyles = false;
            coverageGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            coverageGrid.ColumnHeadersDefaultCellStyle.BackColor = Ink;
            coverageGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            string[] names = { "Source", "Status", "Count", "Details" };
            int[] widths = { 24, 18, 10, 48 };
            for (int i = 0; i < names.Length; i++)
            {
                int c = coverageGrid.Columns.Add(names[i], names[i]);
                coverageGrid.Columns[c].FillWeight = widths[i];
                coverageGrid.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            container.Controls.Add(coverageGrid, 0, 1);
            tab.Controls.Add(container);
        }

        /// <summary>
        /// Lays out the report tab in eight rows. The two narrative editors split the flexible
        /// height 54 to 46, and the sign-off, the buttons and the print note keep fixed heights.
        /// </summary>
        void BuildReport(TabPage tab)
        {
            var layout = Stack(1, 8);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 54f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 46f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 51f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            reportTitle.Font = headingFont; reportTitle.Dock = DockStyle.Fill;
            reportTitle.TextAlign = ContentAlignment.MiddleLeft; layout.Controls.Add(reportTitle, 0, 0);
            layout.Controls.Add(Caption("Your interpretation", boldFont), 0, 1);
            Editor(interpretationBox, "interpretationBox"); layout.Controls.Add(interpretationBox, 0, 2);
            layout.Controls.Add(Caption("What to check next", boldFont), 0, 3);
            Editor(nextStepBox, "nextStepBox"); layout.Controls.Add(nextStepBox, 0, 4);
            signoffBox.Name = "signoffBox"; signoffBox.Text = "I reviewed the evidence, collection limits and customer text.";
            signoffBox.Dock = DockStyle.Fill; layout.Controls.Add(signoffBox, 0, 5);
            var actions = Stack(2, 1);
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            ButtonStyle(exportButton, "exportButton", "Export reviewed HTML…", true);
            ButtonStyle(openReportButton, "openReportButton", "Open saved report", false);
            actions.Controls.Add(exportButton, 0, 0); actions.Controls.Add(openReportButton, 1, 0);
            layout.Controls.Add(actions, 0, 6);
            var printNote = Caption("To print or save a PDF, open the exported HTML and press Ctrl+P in your browser.", Font);
            printNote.ForeColor = Muted;
            layout.Controls.Add(printNote, 0, 7);
            tab.Controls.Add(layout);
        }

        /// <summary>
        /// updating is held true so that clearing the text boxes does not run NarrativeChanged and
        /// mark the fresh case dirty. dirty is cleared explicitly at the end.
        /// </summary>
        void ResetCase()
        {
            updating = true;
            snapshot = null; assessment = null; homeCase = null; startupAssessment = null;
            // Removing the Home case tab is harmless when it is not currently shown.
            workspaceTabs.TabPages.Remove(homeCaseTab);
            homeSummaryText.Clear(); homeEvidenceJson.Clear();
            mode = savedReport = incidentDescription = null;
            ClearInvestigation(); symptomBox.Clear(); interpretationBox.Clear(); nextStepBox.Clear(); signoffBox.Checked = false;
            // Restores the single-time mode, an empty range, the normal picker format and the
            // current time. An imported Home case may have replaced the format with a fixed label.
            rangeCase = false; timeMode.SelectedIndex = 0; caseRange.ResetRange(); incidentPicker.CustomFormat = "yyyy-MM-dd  HH:mm"; incidentPicker.Value = DateTime.Now; ShowTimeOptions();
            coverageGrid.Rows.Clear(); findingsText.Clear();
            // Writes the placeholder text into Findings through Line, so it uses the same
            // paragraph spacing as a real assessment.
            Line("Windows stability assessment", headingFont, Ink);
            Line("Start in Find incidents or scan a known time. You can also open a Home case ZIP, JSON snapshot or exported event log.", Font, Ink);
            Line("This assessment reads selected Windows System and Application events. The report shows what those records support and what to check next.", Font, Muted);
            workspaceTabs.SelectedTab = searchTab;
            dirty = false; updating = false;
            statusLabel.Text = "Read-only   ·   Nothing runs until you choose a check. Cases stay here until you save them.";
            RefreshActions();
        }

        /// <summary>
        /// Any user edit invalidates an earlier export and sign-off. For example, after exporting,
        /// one typed character clears savedReport, which disables "Open saved report", and unticks
        /// the sign-off, which disables Export until the technician confirms again.
        /// </summary>
        void NarrativeChanged(object sender, EventArgs e)
        {
            if (updating) return;
            dirty = true; savedReport = null; signoffBox.Checked = false;
            if (assessment != null) statusLabel.Text = "Text changed. Review the report and confirm it again to export.";
            RefreshActions();
        }

        /// <summary>
        /// Derives every button, read-only flag and header label from busy, assessment, homeCase,
        /// mode, the narrative text and the sign-off. It holds no state of its own, so it is safe
        /// to call after any change.
        /// </summary>
        void RefreshActions()
        {
            bool hasCase = assessment != null;
            // Sign-off becomes possible only with an open case, no read running and non-blank text
            // in both narrative boxes. Export additionally needs the box ticked.
            bool ready = !busy && hasCase && !string.IsNullOrWhiteSpace(interpretationBox.Text)
                && !string.IsNullOrWhiteSpace(nextStepBox.Text);
            // Once a case is open, the case sources and time inputs stay locked until New case
            // resets everything.
            liveButton.Enabled = demoButton.Enabled = importButton.Enabled = !busy && !hasCase;
            incidentPicker.Enabled = nowButton.Enabled = !busy && !hasCase;
            caseRange.Enabled = timeMode.Enabled = !busy && !hasCase;
            coverageTitle.Text = hasCase
                ? "Source coverage and collection limits" : "Scan a time or open evidence to see case coverage.";
            reportTitle.Text = hasCase ? "Review the customer’s report"
                : "Scan a time or open evidence to draft a report.";
            // The owner description is part of the supplied case and must not be edited afterward.
            symptomBox.ReadOnly = busy || homeCase != null || mode == "Demo";
            RefreshInvestigation();
            // New case is offered whenever there is anything to clear: an open case, unsaved text,
            // a search result or a visit to This PC.
            newCaseButton.Enabled = !busy && (hasCase || dirty || historyView.Data != null || machineVisited);
            interpretationBox.ReadOnly = nextStepBox.ReadOnly = !hasCase || busy;
            signoffBox.Enabled = ready; exportButton.Enabled = ready && signoffBox.Checked;
            snapshotButton.Enabled = !busy && hasCase;
            snapshotButton.Text = homeCase == null ? "Save evidence snapshot…" : "Save Home case copy…";
            openReportButton.Enabled = !busy && savedReport != null;
            // Home cases report their own demo flag. Other cases are labelled from mode, and any
            // mode other than "Demo" or "Live" is shown as imported.
            string source = homeCase != null
                ? (homeCase.IsDemo ? "SYNTHETIC DEMO · Imported Home case" : "Imported Home case")
                : mode == "Demo" ? "SYNTHETIC DEMO"
                : mode == "Live" ? "Live Windows evidence" : "Imported evidence";
            // The header shows "Reading evidence" while busy. Otherwise it distinguishes a fresh
            // workspace, a search with no case, and an open case with its review state.
            stateLabel.Text = busy ? "Reading evidence"
                : !hasCase ? historyView.Data == null ? "New assessment" : "Local search   ·   No focused case"
                : source + (signoffBox.Checked ? "   ·   Reviewed" : "   ·   Awaiting review");
        }

        /// <summary>
        /// Asks only when dirty. No is the default button, so pressing Enter keeps the text.
        /// </summary>
        bool CanDiscard()
        {
            if (!dirty) return true;
            return MessageBox.Show(this, "Discard the unsaved case text?", "CrashCart", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Moves the caret to the end with an empty selection before setting font and colour, so
        /// the appended paragraph alone takes that style. Each call ends with a blank line.
        /// </summary>
        void Line(string value, Font font, Color color)
        {
            findingsText.SelectionStart = findingsText.TextLength; findingsText.SelectionLength = 0;
            findingsText.SelectionFont = font; findingsText.SelectionColor = color;
            findingsText.AppendText(value + Environment.NewLine + Environment.NewLine);
        }

        /// <summary>
        /// A stamp without an offset is read as UTC. A stamp with an offset is converted, so a
        /// value of 14:30 at +02:00 displays as 12:30 UTC. FFFFFFF leaves out trailing zero digits
        /// of the fraction. Blank input gives "Time unavailable", and other unparsable text is
        /// shown as it is.
        /// </summary>
        static string UtcDisplay(string utc)
        {
            DateTimeOffset parsed;
            if (DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
                return parsed.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF 'UTC'",
                    CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(utc) ? "Time unavailable" : utc;
        }

        /// <summary>
        /// Rebuilds the Findings text and the coverage grid from assessment, homeCase and
        /// startupAssessment. The order is: demo banner, Home case notes, restart evidence,
        /// heading, coverage notices, summary, next check, evidence window, findings, and then the
        /// separate startup section. It reads timelineView.Data, so SetCase binds the timeline
        /// before calling it.
        /// </summary>
        void ShowFindings()
        {
            findingsText.Clear();
            if (mode == "Demo") Line("SYNTHETIC DEMO", boldFont, Teal);
            if (homeCase != null)
            {
                Line("Imported from T's PC Assist", headingFont, Ink);
                if (homeCase.SummaryWarning.Length > 0) Line(homeCase.SummaryWarning, boldFont, Ink);
                // For a single-time Home case, incidentDescription already holds the owner's stamp
                // that SetCase set.
                if (!rangeCase) Line("Owner-reported symptom time: " + incidentDescription, Font, Ink);
                if (homeCase.Restarts != null)
                    Line(homeCase.Restarts.EvidenceText(), Font, Teal);
                else if (homeCase.Summary.Contains(RestartReview.Heading))
                    Line("See Owner summary for Home's separate restart check. It is outside this assessment and timeline.", boldFont, Teal);
                if (homeCase.Startup.HasValue)
                    Line("Owner-reported startup: " + OwnerStamp(homeCase.Startup.Value), Font, Ink);
            }
            // Restart evidence from the assessment is printed only for cases without a Home
            // handoff, since a Home case's own restart text was printed above.
            if (homeCase == null && assessment.Restarts != null)
                Line(assessment.Restarts.EvidenceText(), Font, Teal);
            // The heading depends on the case type: a range, a plain assessment, or the symptom
            // window of a Home case.
            Line(rangeCase ? "Selected time range" : homeCase == null ? "Assessment" : "Desktop assessment of the symptom window", headingFont, Ink);
            if (rangeCase) Line(incidentDescription, Font, Ink);
            // CoverageNotice returns null when there is nothing to warn about, so the notice line
            // is skipped then.
            string symptomNotice = CustomerReport.CoverageNotice(assessment, rangeCase ? "Selected range"
                : homeCase == null ? "Evidence window" : "Symptom window");
            if (symptomNotice != null) Line(symptomNotice, boldFont, Ink);
            if (startupAssessment != null)
            {
                string notice = CustomerReport.CoverageNotice(startupAssessment, "Separate startup window");
                if (notice != null) Line(notice, boldFont, Ink);
            }
            // A Home case's blue screen review adds its own observation, and replaces the
            // assessment's next step below.
            BlueScreenReview crash = homeCase == null ? null : homeCase.BlueScreen;
            if (crash != null) Line(crash.Observation, boldFont, Ink);
            Line(assessment.summary, Font, Ink);
            if (mode == "Live" && assessment.findings.Count == 0)
                Line("Use Find incidents to search a different period, or This PC to check current hardware and resources.", boldFont, Teal);
            if (mode == "Live" && historyAnchor != null) Line(incidentDescription, Font, Muted);
            Line("Next check", boldFont, Teal);
            Line(crash == null ? assessment.nextStep : crash.Next, Font, Ink);
            // The note about the timeline appears only when it has records. It mentions separate
            // restart records only when a single-time restart check is attached.
            if (timelineView.Data.Events.Count > 0)
                Line(assessment.Restarts != null && !assessment.Restarts.IsRange
                    ? "Timeline also includes separate restart records outside the symptom window."
                    : "Timeline lists every accepted record in this window. Findings highlights a selection.", Font, Muted);
            Line("Evidence window", boldFont, Teal);
            Line(UtcDisplay(assessment.startUtc) + " — " + UtcDisplay(assessment.endUtc)
                + Environment.NewLine + "Collected " + UtcDisplay(assessment.collectedUtc)
                + "   ·   Rule version " + assessment.ruleVersion, Font, Ink);
            AppendFindings(assessment);
            // The grid is cleared first, so repeated calls never duplicate coverage rows.
            coverageGrid.Rows.Clear();
            foreach (var item in assessment.coverage)
                coverageGrid.Rows.Add(item.source, item.status, item.count, item.detail);
            if (startupAssessment != null)
            {
                Line("Separate startup window · Unexpected shutdowns", headingFont, Ink);
                Line(UtcDisplay(startupAssessment.startUtc) + " through "
                    + UtcDisplay(startupAssessment.endUtc), Font, Ink);
                // The startup window contributes only its KernelPower coverage, which is added to
                // the grid with a "Startup" prefix to keep it apart from the main rows.
                Coverage startup = startupAssessment.coverage.Find(delegate(Coverage c) { return c.source == "KernelPower"; });
                Line(startup.detail, Font, Muted);
                AppendFindings(startupAssessment);
                coverageGrid.Rows.Add("Startup · KernelPower", startup.status, startup.count, startup.detail);
            }
            // Returns the caret to the top, so the report opens at its first line rather than at
            // the last appended paragraph.
            findingsText.Select(0, 0); findingsText.ScrollToCaret(); coverageGrid.ClearSelection();
        }

        /// <summary>
        /// Writes each finding as a title, an interpretation, a next check and up to 16 evidence
        /// lines. For example, a finding with 20 evidence records lists the first 16 and then
        /// "Showing 16 of 20 evidence records."
        /// </summary>
        void AppendFindings(Assessment window)
        {
            foreach (Finding f in window.findings)
            {
                Line(f.title, headingFont, Ink);
                Line(f.interpretation, Font, Ink);
                Line("Next check: " + f.nextStep, Font, Ink);
                var evidence = new StringBuilder();
                int shown = Math.Min(f.evidence.Count, 16);
                for (int i = 0; i < shown; i++)
                {
                    Evidence e = f.evidence[i];
                    evidence.Append(UtcDisplay(e.timeUtc)).Append("   ·   ")
                        .Append(e.HardwareType == null ? e.source : HardwareGuide.Label(e.HardwareType));
                    if (e.@ref.HasValue) evidence.Append("   ·   Record ").Append(e.@ref.Value);
                    string stop = e.DisplayStopCode;
                    if (stop != null) evidence.Append("   ·   Stop code ").Append(stop);
                    evidence.AppendLine();
                }
                if (f.evidence.Count > shown)
                    evidence.AppendFormat("Showing {0} of {1} evidence records.", shown, f.evidence.Count);
                if (evidence.Length > 0) Line(evidence.ToString().TrimEnd(), Font, Muted);
            }
        }

        /// <summary>
        /// Entry point for cases without a Home handoff, used by the demo and by JSON imports.
        /// </summary>
        internal void AcceptSnapshot(Snapshot result, string sourceMode, string owner, DateTimeOffset? incident)
        {
            SetCase(result, sourceMode, owner, incident, null);
        }

        /// <summary>
        /// Formats the stamp in its own offset rather than converting it to this PC's zone, so
        /// times from the owner's clock stay as the owner saw them.
        /// </summary>
        static string OwnerStamp(DateTimeOffset time)
        {
            return time.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Computes the assessment and both histories before touching any field. If Core.Assess or
        /// the history builders throw, the previous state is left as it was. The rest runs with
        /// updating set, so the text assignments below do not count as user edits, and the finally
        /// block clears the flag and refreshes the controls.
        /// </summary>
        void SetCase(Snapshot result, string sourceMode, string owner, DateTimeOffset? incident, CaseHandoff incoming, TechnicianEvent anchor = null, bool customRange = false)
        {
            Assessment item = Core.Assess(result);
            item.Restarts = result.Restarts;
            // A single-time restart check that matched puts a note in front of the assessment's
            // own summary.
            if (result.Restarts != null && !result.Restarts.IsRange && result.Restarts.Match)
                item.summary = "Separate restart check found a shutdown near the reported time. Review the timeline. Original window: " + item.summary;
            Assessment startup = incoming == null ? null : incoming.AssessStartup();
            TechnicianHistory primary = TechnicianHistory.From(result);
            TechnicianHistory separate = startup == null ? null : TechnicianHistory.FromStartup(incoming.StartupEvidence);
            updating = true;
            try
            {
                // A Home case decides for itself whether it covers a range. Otherwise the
                // customRange argument does.
                snapshot = result; assessment = item; homeCase = incoming; rangeCase = incoming == null ? customRange : incoming.IsRange;
                startupAssessment = startup;
                mode = sourceMode; historyAnchor = anchor; SetInvestigation(primary, separate);
                savedReport = null; signoffBox.Checked = false; symptomBox.Text = owner;
                ShowTimeOptions();
                if (rangeCase)
                {
                    // For non-Home ranges, the bounds come from the assessment's UTC stamps shown
                    // in local time. Home ranges keep the owner's stamps.
                    DateTimeOffset start = incoming == null
                        ? DateTimeOffset.Parse(assessment.startUtc, CultureInfo.InvariantCulture).ToLocalTime()
                        : incoming.RangeStart;
                    DateTimeOffset end = incoming == null
                        ? DateTimeOffset.Parse(assessment.endUtc, CultureInfo.InvariantCulture).ToLocalTime()
                        : incoming.RangeEnd;
                    incidentDescription = CustomerReport.RangeReference(start, end, incoming != null);
                    timeLabel.Text = (incoming == null ? "Selected range" : "Range on the owner's clock")
                        + Environment.NewLine + OwnerStamp(start)
                        + Environment.NewLine + "through " + OwnerStamp(end);
                    // A range with records replaces the summary with the history summary. It also
                    // prefers the priority action derived from the normalised snapshot and falls
                    // back to the assessment's next step when PriorityAction returns null.
                    if (primary.Events.Count > 0)
                    {
                        assessment.summary = primary.Summary + ". Records may describe different incidents. The cause remains unresolved.";
                        string priorityAction = IncidentGuide.PriorityAction(Rules.Normalize(result));
                        assessment.nextStep = (priorityAction ?? assessment.nextStep) + " Confirm when the problem occurred. Compare nearby records before linking any event to the symptom.";
                    }
                }
                if (incoming != null)
                {
                    if (!rangeCase)
                    {
                        // The case labels its own stamps, so this clock must not carry a machine zone.
                        incidentPicker.CustomFormat = "'From Home case'";
                        // The owner's incident stamp becomes the description used in Findings and
                        // the report.
                        incidentDescription = OwnerStamp(incoming.Incident);
                        timeLabel.Text = "Owner's clock: " + incidentDescription;
                        if (incoming.Startup.HasValue)
                            timeLabel.Text += Environment.NewLine + "Startup: " + OwnerStamp(incoming.Startup.Value);
                    }
                    // The Home case tab appears only now and shows the warning ahead of the
                    // owner's summary, plus the raw evidence JSON.
                    workspaceTabs.TabPages.Add(homeCaseTab);
                    homeSummaryText.Text = incoming.SummaryWarning + incoming.Summary;
                    homeEvidenceJson.Text = incoming.EvidenceJson;
                }
                else if (incident.HasValue)
                {
                    // Restores the normal format in case an earlier case replaced it with a fixed
                    // label.
                    incidentPicker.CustomFormat = "yyyy-MM-dd  HH:mm";
                    incidentPicker.Value = incident.Value.LocalDateTime;
                    incidentDescription = (mode == "Demo" ? "Synthetic scenario, approximately "
                        : "Approximate incident time selected by technician: ")
                        + incident.Value.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture);
                    // A focused scan from the search tab checks that its result still contains the
                    // chosen record, matched on source, time, type, record number and code. If it
                    // does not, the wording says the record was not confirmed, and the text
                    // continues with " at " and the record time either way.
                    if (anchor != null)
                    {
                        string outcome = primary.Events.Exists(delegate(TechnicianEvent e) {
                            return e.Source == anchor.Source && e.Time == anchor.Time && e.Type == anchor.Type
                                && e.Record == anchor.Record && e.Code == anchor.Code; })
                            ? "Search centered on " + anchor.Label.ToLowerInvariant()
                                + (anchor.Record.Length == 0 ? "" : " record " + anchor.Record)
                            : "The focused scan could not confirm the selected record. Verify it separately. Search centered";
                        incidentDescription = outcome + " at " + anchor.Time.ToLocalTime()
                            .ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)
                            + ". The actual symptom time is unconfirmed.";
                    }
                }
                else if (!rangeCase) { incidentPicker.CustomFormat = "'Not supplied'"; incidentDescription = "Owner-reported incident time unavailable in this snapshot."; }
                // Non-Home single-time cases get a hint that depends on whether the window came
                // from the demo, a chosen time or a search record.
                if (incoming == null && !rangeCase) timeLabel.Text = anchor == null
                    ? mode == "Demo" ? "Synthetic example. The Findings tab shows the stored event times."
                        : "Evidence window and collection time appear under Findings. Start a new case to use another time."
                    : "This is a record time. Confirm when the problem began. Find incidents lets you try another.";
                // The narrative is pre-filled from the assessment for ordinary cases. Home cases
                // start blank.
                interpretationBox.Text = incoming == null ? assessment.summary : string.Empty;
                nextStepBox.Text = incoming == null ? assessment.nextStep : string.Empty;
                // The case counts as unsaved only when it is not a Home case or the demo and the
                // technician had typed a symptom, because that text exists nowhere but the report.
                ShowFindings(); dirty = incoming == null && mode != "Demo" && !string.IsNullOrWhiteSpace(owner);
                workspaceTabs.SelectedTab = incoming == null ? findingsTab : homeCaseTab;
                statusLabel.Text = "Review Findings and Coverage, then enter your interpretation and next check under Customer report.";
            }
            finally { updating = false; RefreshActions(); }
        }

        /// <summary>
        /// Loads the built-in synthetic case and is ignored while busy or while a case is open.
        /// </summary>
        void LoadDemo()
        {
            if (busy || assessment != null || !CanDiscard()) return;
            try
            {
                // The demo moment is fixed in UTC and converted to local time, so the picker shows
                // it in this PC's zone.
                DateTimeOffset demoTime = new DateTimeOffset(2026, 1, 20, 14, 30, 0, TimeSpan.Zero).ToLocalTime();
                AcceptSnapshot(Core.Demo(), "Demo",
                    "Fictional symptom: The display went black. I held the power button to restart the PC.", demoTime);
            }
            catch (Exception ex)
            {
                ShowError("Could not load the synthetic example", ex);
            }
        }

        /// <summary>
        /// Builds the scan window from the picker: 30 minutes before to 10 minutes after the chosen
        /// minute, with seconds dropped and the end clipped to now. For example, 14:05 local at
        /// UTC+1 gives an incident at 13:05 UTC and a window from 12:35 to 13:15 UTC. If it is
        /// 13:10 UTC now, the end becomes 13:10.
        /// </summary>
        bool TryWindow(out DateTimeOffset start, out DateTimeOffset end, out DateTimeOffset incident)
        {
            DateTime picked = incidentPicker.Value;
            var candidate = new DateTime(picked.Year, picked.Month, picked.Day, picked.Hour, picked.Minute, 0,
                DateTimeKind.Unspecified);
            TimeZoneInfo zone = TimeZoneInfo.Local;
            // A local time skipped or repeated by a clock change has no single UTC offset, so the
            // user must pick another time.
            if (zone.IsInvalidTime(candidate) || zone.IsAmbiguousTime(candidate))
            { MessageBox.Show(this, "This local time is skipped or repeated during a clock change. " +
                "Choose a nearby unambiguous time whose scan window includes the incident.", "Check incident time"); incident = start = end = default(DateTimeOffset); return false; }
            // The offset that applies at that local moment is used, not the current one, so a time
            // on the other side of a clock change still converts correctly.
            incident = new DateTimeOffset(candidate, zone.GetUtcOffset(candidate));
            DateTimeOffset now = DateTimeOffset.Now;
            if (incident > now)
            {
                MessageBox.Show(this, "Choose an incident time at or before the current time.",
                    "Check incident time");
                incident = start = end = default(DateTimeOffset);
                return false;
            }
            start = incident.ToUniversalTime().AddMinutes(-30);
            end = incident.ToUniversalTime().AddMinutes(10);
            if (end > now)
            {
                end = now.ToUniversalTime();
            }
            return true;
        }

        /// <summary>
        /// file is null for a live scan and holds a path for an exported .evtx or .xml log. Range
        /// mode asks caseRange to resolve its bounds, stops with its message when it returns one,
        /// and passes a null incident, which ReadWindow treats as a range case.
        /// </summary>
        async System.Threading.Tasks.Task RunCapture(string file)
        {
            if (busy || assessment != null) return;
            if (timeMode.SelectedIndex == 1)
            {
                DateTimeOffset start, end, now = DateTimeOffset.Now;
                string message = caseRange.Resolve(now, out start, out end);
                if (message != null) { statusLabel.Text = message; return; }
                // Keep a custom window as a selected range even if the end is today near now.
                await ReadWindow(file, start, end, null, null); return;
            }
            DateTimeOffset windowStart, windowEnd, incident;
            if (!TryWindow(out windowStart, out windowEnd, out incident)) return;
            await ReadWindow(file, windowStart, windowEnd, incident, null);
        }

        /// <summary>
        /// The owner text is read before the form goes busy, because it is used after the
        /// background read finishes. A null incident means a range read. While ReadLive is still
        /// Collector.Capture, such reads go through Collector.CaptureRange instead. A replaced
        /// ReadLive is used for both kinds.
        /// </summary>
        async System.Threading.Tasks.Task ReadWindow(string file, DateTimeOffset start, DateTimeOffset end, DateTimeOffset? incident, TechnicianEvent anchor)
        {
            string owner = symptomBox.Text.Trim();
            Func<DateTimeOffset, DateTimeOffset, Snapshot> read = incident == null
                && ReadLive == (Func<DateTimeOffset, DateTimeOffset, Snapshot>)Collector.Capture
                ? (Func<DateTimeOffset, DateTimeOffset, Snapshot>)Collector.CaptureRange : ReadLive;
            busy = true; RefreshActions();
            statusLabel.Text = file == null ? "Reading selected events from this PC’s System and Application logs…"
                : "Reading the selected event log export…";
            try
            {
                // The read runs on a pool thread, and the await resumes on the UI thread, so
                // SetCase and the control updates below run where WinForms expects them.
                var result = await System.Threading.Tasks.Task.Run(delegate
                {
                    return file == null ? read(start, end) : Collector.CaptureFile(file, start, end);
                });
                // The window may have closed during the read, so the result is dropped then. A
                // null incident also marks the case as a custom range.
                if (!IsDisposed && !Disposing) SetCase(result, file == null ? "Live" : "Imported", owner, incident, null, anchor, incident == null);
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing) ShowError("Could not read Windows events", ex);
            }
            finally
            {
                // busy is cleared even when the read failed, so the case sources come back.
                busy = false;
                if (!IsDisposed && !Disposing) RefreshActions();
            }
        }

        /// <summary>
        /// Picks a file and hands it to ImportEvidenceFile. Any exception from the import,
        /// including parse errors, ends in a warning rather than escaping the click handler.
        /// </summary>
        async System.Threading.Tasks.Task ImportEvidence()
        {
            if (busy || assessment != null) return;
            string file;
            using (var picker = new OpenFileDialog())
            {
                picker.Title = "Open a Home case, snapshot or exported System or Application log";
                picker.Filter = "Home cases and evidence (*.zip;*.json;*.evtx;*.xml)|*.zip;*.json;*.evtx;*.xml|"
                    + "CrashCart Home case (*.zip)|*.zip|CrashCart snapshot (*.json)|*.json|"
                    + "Windows event log (*.evtx;*.xml)|*.evtx;*.xml";
                picker.CheckFileExists = true; picker.RestoreDirectory = true;
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                file = picker.FileName;
            }
            try
            {
                await ImportEvidenceFile(file);
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing) ShowError("Could not open the evidence file", ex);
            }
        }

        /// <summary>
        /// Chooses a path by extension. .evtx and .xml go through RunCapture, so they use the
        /// current time selection. .zip opens a Home case. Anything else is read as a JSON
        /// snapshot. Exceptions reach the caller, and the finally block still clears busy.
        /// </summary>
        internal async System.Threading.Tasks.Task ImportEvidenceFile(string path)
        {
            if (busy || assessment != null) return;
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".evtx", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase))
            {
                await RunCapture(path);
                return;
            }
            busy = true; RefreshActions();
            bool zip = string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase);
            statusLabel.Text = zip ? "Reading the selected Home case…"
                : "Reading the selected evidence snapshot…";
            string owner = symptomBox.Text.Trim();
            try
            {
                if (zip)
                {
                    CaseHandoff loaded = await System.Threading.Tasks.Task.Run(delegate { return CaseHandoff.Open(path); });
                    if (IsDisposed || Disposing) return;
                    // Confirmation comes after loading, because a Home case replaces the symptom
                    // text with its own. Returning here still runs the finally block.
                    if (!CanDiscard()) { statusLabel.Text = "Import cancelled. Your case details are still here."; return; }
                    // A range Home case passes no incident time, and its bounds come from the
                    // handoff itself.
                    SetCase(loaded.Primary, loaded.IsDemo ? "Demo" : "Imported", loaded.Symptom,
                        loaded.IsRange ? (DateTimeOffset?)null : loaded.Incident, loaded);
                }
                else
                {
                    Snapshot result = await System.Threading.Tasks.Task.Run(delegate { return Core.ReadSnapshot(path); });
                    if (IsDisposed || Disposing) return;
                    // A JSON snapshot whose origin is "demo" replaces the symptom text and
                    // therefore asks first. Other snapshots keep whatever the technician typed.
                    bool demo = string.Equals(result.origin, "demo", StringComparison.OrdinalIgnoreCase);
                    if (demo && !CanDiscard()) { statusLabel.Text = "Import cancelled. Your case details are still here."; return; }
                    AcceptSnapshot(result, demo ? "Demo" : "Imported",
                        demo ? "No symptom supplied. This is a synthetic example." : owner, null);
                }
            }
            finally
            {
                busy = false;
                if (!IsDisposed && !Disposing) RefreshActions();
            }
        }

        /// <summary>
        /// Home cases are saved as a copy of the ZIP through the handoff. All other cases are saved
        /// as a JSON snapshot. Neither format carries the narrative boxes, as the status message
        /// explains.
        /// </summary>
        void SaveSnapshot()
        {
            if (snapshot == null || busy) return;
            bool asCase = homeCase != null;
            string extension = asCase ? ".zip" : ".json";
            using (var picker = new SaveFileDialog
            {
                Title = asCase ? "Save a copy of the original Home case" : "Save local evidence snapshot",
                Filter = asCase ? "CrashCart Home case (*.zip)|*.zip" : "CrashCart evidence (*.json)|*.json",
                FileName = (mode == "Demo" ? "CrashCart-demo-" : "CrashCart-")
                    + (asCase ? "Home-case" : "evidence") + extension,
                DefaultExt = extension.Substring(1), RestoreDirectory = true
            })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The dialog's DefaultExt applies only when the name has no extension, so a
                    // name typed with another extension is refused here.
                    if (!string.Equals(Path.GetExtension(picker.FileName), extension,
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Choose a file with the " + extension + " extension.");
                    if (asCase) homeCase.Save(picker.FileName);
                    else Core.SaveSnapshot(picker.FileName, snapshot);
                    statusLabel.Text = asCase
                        ? "Original Home case copied. Export reviewed HTML to keep your technician notes."
                        : "Evidence snapshot saved. The symptom and review text are saved only in the HTML report.";
                }
                catch (Exception ex)
                {
                    ShowError("Could not save the evidence snapshot", ex);
                }
            }
        }

        /// <summary>
        /// Repeats the export gate before opening the dialog and accepts only a name ending in
        /// .html.
        /// </summary>
        void ExportReport()
        {
            if (!exportButton.Enabled || !signoffBox.Checked || assessment == null) return;
            using (var picker = new SaveFileDialog
            {
                Title = "Export reviewed customer report",
                Filter = "HTML report (*.html)|*.html",
                FileName = mode == "Demo" ? "CrashCart-demo-report.html" : "CrashCart-report.html",
                DefaultExt = "html", RestoreDirectory = true
            })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    if (!string.Equals(Path.GetExtension(picker.FileName), ".html",
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Choose a file with the .html extension.");
                    SaveReviewedReport(picker.FileName);
                }
                catch (Exception ex)
                {
                    ShowError("Could not export the report", ex);
                }
            }
        }

        /// <summary>
        /// Checks the same gate as the Export button and throws when it is not met, so internal
        /// callers cannot export an unreviewed report. Home case reports take their symptom from
        /// the handoff rather than from symptomBox. A successful save records the path and clears
        /// dirty.
        /// </summary>
        internal void SaveReviewedReport(string path)
        {
            if (!exportButton.Enabled || !signoffBox.Checked || assessment == null)
                throw new InvalidOperationException("Complete and confirm the technician review before exporting.");
            string symptom = string.IsNullOrWhiteSpace(symptomBox.Text)
                ? "No symptom description supplied." : symptomBox.Text.Trim();
            if (homeCase != null)
                CustomerReport.SaveHomeCase(path, assessment, homeCase,
                    interpretationBox.Text.Trim(), nextStepBox.Text.Trim());
            else
                CustomerReport.Save(path, assessment, mode, symptom, incidentDescription,
                    interpretationBox.Text.Trim(), nextStepBox.Text.Trim());
            savedReport = path; dirty = false;
            statusLabel.Text = "Reviewed report saved. Choose Open saved report to view, print or save a PDF.";
            RefreshActions();
        }

        /// <summary>
        /// Hands the saved path to the shell, which opens it in the default program for HTML files.
        /// A file moved or deleted since the export is reported instead.
        /// </summary>
        void OpenReport()
        {
            if (savedReport == null || !openReportButton.Enabled) return;
            try
            {
                if (!File.Exists(savedReport))
                    throw new FileNotFoundException("The saved file is no longer at the selected location.");
                Process.Start(new ProcessStartInfo(savedReport) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("Could not open the saved HTML", ex);
            }
        }

        /// <summary>
        /// Puts the message both in the status bar and in a warning dialog, so it stays visible
        /// after the dialog closes.
        /// </summary>
        void ShowError(string action, Exception error)
        {
            statusLabel.Text = action + ". " + error.Message;
            MessageBox.Show(this, statusLabel.Text, "CrashCart", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Standalone investigation controls. These reads are local-only and separate from a case until review is clicked.
        void BuildInvestigation()
        {
            // The machine view sits on its own tab, and its readings are cleared by
            // ClearInvestigation and SetInvestigation.
            searchTab.Name = "searchTab"; machineTab.Controls.Add(machine);
            // The first visit to This PC counts as work worth resetting. Tab changes made while
            // updating, such as SetCase switching tabs, are not counted.
            workspaceTabs.SelectedIndexChanged += delegate {
                if (!Disposing && !IsDisposed && workspaceTabs.SelectedTab == machineTab && !updating)
                { machineVisited = true; RefreshActions(); }
            };
            // The search toolbar has three columns: the period selector, Search and "Review this
            // range".
            var time = Stack(3, 1); time.Dock = DockStyle.Top; time.Height = 42;
            time.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
            time.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            time.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            range.Items.AddRange(new object[] { "Last 24 hours", "Last 7 days", "Last 30 days", "Custom range" });
            // Defaults to "Last 30 days". Both the preset selector and the custom picker route
            // through SearchRangeChanged.
            range.SelectedIndex = 2; range.SelectedIndexChanged += SearchRangeChanged;
            searchRange.RangeChanged += SearchRangeChanged;
            ButtonStyle(search, "historySearch", "Search this PC", true);
            time.Controls.Add(range, 0, 0); time.Controls.Add(search, 1, 0);
            ButtonStyle(reviewRange, "historyReview", "Review this range", false);
            reviewRange.AccessibleDescription = "Use the complete search result as a case without another scan.";
            time.Controls.Add(reviewRange, 2, 0);
            // Opens the whole stored search result as a live range case with no anchor and no
            // fresh read. It works only while no case is open and a usable result exists.
            reviewRange.Click += delegate
            {
                if (busy || !LocalAllowed || assessment != null || searchSnapshot == null) return;
                SetCase(searchSnapshot, "Live", symptomBox.Text.Trim(), null, null, null, true);
            };
            var searchTools = Stack(1, 2);
            searchTools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            searchTools.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            searchTools.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            searchTools.Controls.Add(time, 0, 0);
            searchRange.Name = "historyRangePicker"; searchRange.Visible = false;
            searchTools.Controls.Add(searchRange, 0, 1);
            ButtonStyle(focus, "historyFocus", "Inspect selected time", true);
            // Passing the focus button makes this the search variant of HistoryPanel, with its own
            // help text and layout updates.
            historyView = new HistoryPanel(this, "history", "Find a past incident", searchTools, focus);
            searchTab.AutoScroll = true;
            // The custom picker can change height, so the panel's rows and scroll size are
            // recomputed.
            searchRange.SizeChanged += delegate { LayoutSearch(); };
            searchTab.Controls.Add(historyView.Root);
            scope.Items.AddRange(new object[] { "Symptom window", "Separate startup window" });
            scope.SelectedIndexChanged += delegate {
                if (updating) return;
                timelineView.Bind(scope.SelectedIndex == 1 ? startupHistory : primaryHistory);
            };
            // No action button makes this the timeline variant, which hides its tools row unless a
            // startup history exists.
            timelineView = new HistoryPanel(this, "timeline", "Case timeline", scope, null);
            timelineTab.Controls.Add(timelineView.Root);
            search.Click += async delegate { await SearchHistory(); };
            focus.Click += async delegate { await InspectSelection(); };
        }

        /// <summary>
        /// Row 1 holds the toolbar, 42 pixels, plus the custom picker and its vertical margins when
        /// "Custom range" is chosen. The panel minimum adds 304 pixels and the summary row. For
        /// example, a picker of 120 pixels with 6 pixels of margin gives a row of 168 and, with a
        /// 54-pixel summary, a minimum height of 526.
        /// </summary>
        void LayoutSearch()
        {
            int pickerHeight = 42 + (range.SelectedIndex == days.Length
                ? searchRange.Height + searchRange.Margin.Vertical : 0);
            historyView.Root.RowStyles[1].Height = pickerHeight;
            historyView.Root.MinimumSize = new Size(0, pickerHeight + 304 + (int)historyView.Root.RowStyles[2].Height);
            searchTab.AutoScrollMinSize = historyView.Root.MinimumSize;
        }

        /// <summary>
        /// Any change to the period drops the previous result, so "Review this range" cannot open
        /// records from a period no longer selected.
        /// </summary>
        void SearchRangeChanged(object sender, EventArgs e)
        {
            if (updating) return;
            searchRange.Visible = range.SelectedIndex == days.Length;
            LayoutSearch();
            searchSnapshot = null; historyView.Bind(null);
            statusLabel.Text = "Choose Search this PC to read the selected period."; RefreshActions();
        }

        /// <summary>
        /// Puts back the Find incidents tab at the front and the This PC tab, which
        /// SetInvestigation removes for non-live cases, and clears all search and machine state.
        /// </summary>
        void ClearInvestigation()
        {
            searchSnapshot = null; historyAnchor = null; primaryHistory = startupHistory = null;
            machine.ClearReadings(); machineVisited = false;
            if (!workspaceTabs.TabPages.Contains(searchTab)) workspaceTabs.TabPages.Insert(0, searchTab);
            if (!workspaceTabs.TabPages.Contains(machineTab)) workspaceTabs.TabPages.Add(machineTab);
            historyView.Bind(null); timelineView.Bind(null); range.SelectedIndex = 2; searchRange.Visible = false;
            searchRange.ResetRange(); LayoutSearch();
            scope.Visible = false;
        }

        /// <summary>
        /// Cases that are not live drop the local search and machine readings and remove both tabs,
        /// so readings from this PC do not sit beside imported or demo evidence.
        /// </summary>
        void SetInvestigation(TechnicianHistory primary, TechnicianHistory startup)
        {
            if (mode != "Live")
            {
                searchSnapshot = null; historyView.Bind(null);
                machine.ClearReadings(); machineVisited = false;
                workspaceTabs.TabPages.Remove(searchTab); workspaceTabs.TabPages.Remove(machineTab);
            }
            primaryHistory = primary; startupHistory = startup;
            // SetCase calls this with updating set, so setting the scope index does not trigger a
            // rebind. The timeline is bound to the primary history explicitly.
            scope.Visible = startup != null; scope.SelectedIndex = 0; timelineView.Bind(primary);
        }

        /// <summary>
        /// Local reads are allowed before any case is open and during live cases.
        /// </summary>
        bool LocalAllowed { get { return mode == null || mode == "Live"; } }

        void RefreshInvestigation()
        {
            search.Enabled = machine.Enabled = !busy && LocalAllowed;
            searchRange.Enabled = range.Enabled = !busy && LocalAllowed;
            reviewRange.Enabled = !busy && LocalAllowed && assessment == null && searchSnapshot != null;
            RefreshFocus();
        }

        /// <summary>
        /// Inspect needs a selected record, which HistoryPanel reports as null while the source
        /// limits are showing.
        /// </summary>
        void RefreshFocus() { focus.Enabled = !busy && LocalAllowed && historyView.Selected != null; }

        /// <summary>
        /// Presets search from the chosen number of days before the current UTC time up to that
        /// time, so "Last 7 days" covers the 7 days up to now. The custom range is resolved by the
        /// picker, which returns a message when it rejects the input. The search is independent of
        /// any open case.
        /// </summary>
        async System.Threading.Tasks.Task SearchHistory()
        {
            if (busy || !LocalAllowed || range.SelectedIndex < 0) return;
            DateTimeOffset start, end = DateTimeOffset.UtcNow;
            if (range.SelectedIndex == days.Length)
            {
                string message = searchRange.Resolve(DateTimeOffset.Now, out start, out end);
                if (message != null) { statusLabel.Text = message; return; }
            }
            else start = end.AddDays(-days[range.SelectedIndex]);
            Func<DateTimeOffset, DateTimeOffset, Snapshot> read = ReadLive;
            // As in ReadWindow, the default capture is swapped for the range reader, while a
            // replaced ReadLive is kept.
            if (read == (Func<DateTimeOffset, DateTimeOffset, Snapshot>)Collector.Capture) read = Collector.CaptureRange;
            busy = true; searchSnapshot = null; historyView.Bind(null); RefreshActions();
            statusLabel.Text = "Searching System and Application events and crash file times. Your case stays separate.";
            try
            {
                Snapshot result = await System.Threading.Tasks.Task.Run(delegate { return read(start, end); });
                if (IsDisposed || Disposing) return;
                TechnicianHistory history = TechnicianHistory.From(result);
                // A search with no records is kept only when at least one source reported "ok" or
                // "empty". A search in which every source failed therefore cannot be reviewed as a
                // case.
                bool collected = history.Events.Count > 0
                    || history.Coverage.coverage.Any(delegate(Coverage c) { return c.status == "empty" || c.status == "ok"; });
                searchSnapshot = collected ? result : null; historyView.Bind(history);
                // The status text depends on whether anything was found and whether a case is
                // already open.
                statusLabel.Text = history.Events.Count == 0
                    ? "Review the search coverage for missing sources. A quiet window cannot rule out a problem."
                    : assessment == null
                        ? "Review this range to open all results as a case, or inspect a single record's time."
                        : "Pick a record and inspect its time. A restart can be recorded after the original problem.";
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing) ShowError("Could not search this PC", ex);
            }
            finally
            {
                busy = false; if (!IsDisposed && !Disposing) RefreshActions();
            }
        }

        /// <summary>
        /// Re-scans a short window around the chosen record. An open live case with edits or a
        /// sign-off is replaced only after confirmation. The symptom text carries over because
        /// ReadWindow reads it again.
        /// </summary>
        async System.Threading.Tasks.Task InspectSelection()
        {
            TechnicianEvent item = historyView.Selected;
            if (busy || !LocalAllowed || item == null) return;
            if (assessment != null && (dirty || signoffBox.Checked) && MessageBox.Show(this,
                "Replace the focused scan and review? The symptom note will carry over. Save any edited report first.",
                "Inspect another time", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Same window as TryWindow, 30 minutes before and 10 after, clipped to now. The record
            // time is passed both as the incident time and as the anchor.
            DateTimeOffset end = item.Time.AddMinutes(10), now = DateTimeOffset.UtcNow;
            if (end > now) end = now;
            await ReadWindow(null, item.Time.AddMinutes(-30), end, item.Time.ToLocalTime(), item);
        }

        /// <summary>
        /// Tabs currently removed from the tab control are outside the control tree, so they are
        /// disposed here. The fonts built by this form are released as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The pane currently hosting the evidence tab is disposed by its parent.
                if (homeCaseTab.Parent == null) homeCaseTab.Dispose();
                // The search and This PC tabs may have been removed by SetInvestigation, so they
                // follow the same rule as the Home case tab.
                if (searchTab.Parent == null) searchTab.Dispose();
                if (machineTab.Parent == null) machineTab.Dispose();
                brandFont.Dispose(); headingFont.Dispose(); boldFont.Dispose();
            }
            base.Dispose(disposing);
        }

        // A result list with its matching details below it.
        sealed class HistoryPanel
        {
            /// <summary>
            /// Used for the shared fonts, startupHistory, LayoutSearch and RefreshFocus.
            /// </summary>
            readonly MainForm owner;
            /// <summary>
            /// Six rows: the title, the tools, the summary, a shared cell for the grid or the empty
            /// or help text, the filter controls, and the details box.
            /// </summary>
            internal readonly TableLayoutPanel Root = MainForm.Stack(1, 6);
            readonly DataGridView grid = new DataGridView();
            readonly Label summary, help, empty;
            readonly ComboBox filter;
            readonly TextBox details = new TextBox();
            readonly Button focusButton;
            readonly Button limits = new Button();
            /// <summary>
            /// The filtered records in display order. The grid runs in virtual mode, so a grid row
            /// index is an index into this list.
            /// </summary>
            readonly List<TechnicianEvent> rows = new List<TechnicianEvent>();
            /// <summary>
            /// Record labels in the order of the filter items. Item 0 is "All records", so filter
            /// index i maps to types[i - 1].
            /// </summary>
            readonly List<string> types = new List<string>();
            /// <summary>
            /// binding silences the filter and selection handlers during a rebuild. showingLimits
            /// switches the details box from the selected record to the source coverage.
            /// </summary>
            bool binding, showingLimits;
            internal TechnicianHistory Data { get; private set; }
            /// <summary>
            /// Returns null while the limits are showing or when no grid row is current, which
            /// keeps Inspect disabled in both cases.
            /// </summary>
            internal TechnicianEvent Selected
            {
                get
                {
                    int index = grid.CurrentCell == null ? -1 : grid.CurrentCell.RowIndex;
                    return !showingLimits && index >= 0 && index < rows.Count ? rows[index] : null;
                }
            }

            /// <summary>
            /// action is the focus button for the search panel and null for the timeline. Layout,
            /// help text and the empty-state wording branch on it.
            /// </summary>
            internal HistoryPanel(MainForm form, string id, string caption, Control tools, Button action)
            {
                summary = MainForm.Caption(string.Empty, form.boldFont);
                help = MainForm.Caption(string.Empty, form.Font);
                empty = MainForm.Caption(string.Empty, form.Font);
                filter = MainForm.Selector(id + "Filter", "Filter record type");
                owner = form; focusButton = action;
                Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 37f));
                Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
                Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
                Root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
                Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 131f));
                Label title = MainForm.Caption(caption, form.headingFont);
                Root.Controls.Add(title, 0, 0); Root.Controls.Add(tools, 0, 1);
                summary.Name = id + "Summary"; summary.ForeColor = MainForm.Teal;
                // A summary narrower than 535 pixels gets room for three lines, otherwise 54
                // pixels. For example, with a 17-pixel font, Math.Max(68, 57) gives 68. Only the
                // search panel re-runs LayoutSearch.
                summary.SizeChanged += delegate {
                    int height = summary.Width < 535 ? Math.Max(68, summary.Font.Height * 3 + 6) : 54;
                    if (Root.RowStyles[2].Height == height) return;
                    Root.RowStyles[2].Height = height;
                    // owner.historyView is still null while the search panel itself is being
                    // constructed, so early resizes skip the layout update.
                    if (focusButton != null && owner.historyView != null) owner.LayoutSearch();
                };
                Root.Controls.Add(summary, 0, 2);

                grid.Dock = DockStyle.Fill; grid.Name = id + "Grid";
                grid.AccessibleName = caption + " records, newest first";
                grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = grid.AllowUserToAddRows = false;
                grid.ReadOnly = true; grid.RowHeadersVisible = grid.EnableHeadersVisualStyles = false; grid.MultiSelect = false;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None;
                grid.GridColor = Color.FromArgb(213, 227, 224);
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                grid.ColumnHeadersHeight = 30;
                grid.ColumnHeadersDefaultCellStyle.BackColor = MainForm.Ink;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
                grid.DefaultCellStyle.SelectionBackColor = MainForm.Teal;
                grid.DefaultCellStyle.SelectionForeColor = Color.White;
                grid.AlternatingRowsDefaultCellStyle.BackColor = MainForm.Paper;
                grid.RowTemplate.Height = 29; grid.Margin = Padding.Empty;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                string[] headers = { "Local time (this PC)", "Record type", "Record no.", "Stop code" };
                int[] widths = { 32, 30, 18, 20 };
                int[] minimum = { 215, 158, 90, 109 };
                for (int i = 0; i < headers.Length; i++)
                {
                    DataGridViewColumn c = grid.Columns[grid.Columns.Add(id + i.ToString(), headers[i])];
                    c.FillWeight = widths[i]; c.MinimumWidth = minimum[i];
                    c.SortMode = DataGridViewColumnSortMode.NotSortable;
                }
                // Cell values are produced on demand from rows, and setting RowCount is all it
                // takes to repopulate the grid.
                grid.VirtualMode = true;
                grid.CellValueNeeded += delegate(object sender, DataGridViewCellValueEventArgs e)
                {
                    if (e.RowIndex < 0 || e.RowIndex >= rows.Count) return;
                    TechnicianEvent d = rows[e.RowIndex];
                    e.Value = e.ColumnIndex == 0 ? d.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)
                    : e.ColumnIndex == 1 ? d.Label : e.ColumnIndex == 2 ? d.Record : d.Code;
                };
                // Selection changes made during a rebuild or while the form is being torn down do
                // not redraw the details.
                grid.CurrentCellChanged += delegate {
                    if (!binding && !form.IsDisposed && !form.Disposing && !grid.Disposing && !grid.IsDisposed) ShowDetails();
                };
                Root.Controls.Add(grid, 0, 3);

                // The empty-state label shares grid cell (0, 3) with the grid. Bind makes only one
                // of them visible.
                empty.Name = id + "Empty"; empty.BackColor = MainForm.Paper;
                empty.Padding = new Padding(14, 4, 14, 4); Root.Controls.Add(empty, 0, 3);

                // The timeline panel has two controls, filter and limits. The search panel adds
                // the focus button in a third column.
                var controls = MainForm.Stack(action == null ? 2 : 3, 1);
                controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, action == null ? 60f : 34f));
                controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, action == null ? 40f : 27f));
                if (action != null) controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39f));
                filter.SelectedIndexChanged += delegate { if (!binding) ApplyFilter(); };
                controls.Controls.Add(filter, 0, 0);
                MainForm.ButtonStyle(limits, id + "Limits", "Source limits", false);
                // Toggles between record details and source coverage. ShowDetails may switch back
                // to the record when the grid has focus.
                limits.Click += delegate { showingLimits = !showingLimits; ShowDetails(); };
                controls.Controls.Add(limits, 1, 0);
                if (action != null) controls.Controls.Add(action, 2, 0);
                Root.Controls.Add(controls, 0, 4);

                MainForm.Editor(details, id + "Details"); details.ReadOnly = true;
                details.BackColor = MainForm.Paper; details.ForeColor = MainForm.Ink;
                details.AccessibleName = "Selected record and next check, or source coverage"; details.BorderStyle = BorderStyle.None;
                details.Margin = new Padding(4, 8, 4, 0); Root.Controls.Add(details, 0, 5);
                help.Name = id + "Help";
                help.Text = action == null
                    ? "Scan a time or open saved evidence to see the full case timeline here."
                    : "Choose a preset or Custom range above to find records. Search results stay separate from your case."
                        + Environment.NewLine + Environment.NewLine
                        + "Use Review this range for a report covering the whole period. Inspect selected time opens a short case around one record."
                        + Environment.NewLine + Environment.NewLine
                        + "For a current hardware and memory snapshot, open This PC. To review another computer, open its evidence file.";
                help.Padding = new Padding(18, 8, 18, 8); help.BackColor = MainForm.Paper; help.TextAlign = ContentAlignment.TopLeft;
                // Before any data is bound, the help text spans rows 3 to 5 and covers the grid,
                // controls and details. Bind brings it to the front.
                Root.Controls.Add(help, 0, 3); Root.SetRowSpan(help, 3);
            }

            /// <summary>
            /// Replaces the bound history and rebuilds visibility, the summary, the filter items
            /// and the rows. Passing null returns the panel to its help state. Layout is suspended
            /// so the changes appear in a single pass.
            /// </summary>
            internal void Bind(TechnicianHistory value)
            {
                binding = true; Data = value; bool available = Data != null;
                Root.SuspendLayout();
                // The timeline reads owner.startupHistory, which SetInvestigation assigns before
                // binding, and shows its scope selector row only when a startup history exists.
                if (focusButton == null) Root.RowStyles[1].Height = owner.startupHistory == null ? 0f : 42f;
                filter.Parent.Visible = details.Visible = available;
                grid.Visible = available && value.Events.Count > 0;
                empty.Visible = available && value.Events.Count == 0;
                if (available && value.Events.Count == 0)
                {
                    // Any source whose status is neither "ok" nor "empty" counts as incomplete,
                    // which changes the wording of the empty state.
                    bool issues = value.Coverage.coverage.Any(
                        delegate(Coverage c) { return c.status != "ok" && c.status != "empty"; });
                    empty.Text = (issues ? "No usable records. Some checks were incomplete. See the source limits below."
                        : "All requested checks finished without matches in this window.")
                        + Environment.NewLine + Environment.NewLine
                        + (focusButton != null
                            ? "Confirm the time or open an exported event log. A quiet window cannot rule out a problem."
                            : "Check the time window and the Coverage tab before drawing a conclusion.");
                }
                help.Visible = !available; if (!available) help.BringToFront();
                if (!available)
                    summary.Text = focusButton == null ? "No case loaded" : "Search for a time to investigate. You can add a symptom later.";
                else
                {
                    string start = Stamp(Data.Coverage.startUtc), end = Stamp(Data.Coverage.endUtc);
                    // A record from RestartReview labelled "Separate check:" marks the span as
                    // extended by a separate restart check, and the summary says so in place of
                    // "(this PC)".
                    bool separate = Data.Events.Any(delegate(TechnicianEvent e) { return e.Source == "RestartReview" && e.Label.StartsWith("Separate check:"); });
                    summary.Text = Data.Summary + Environment.NewLine + start + "  to  " + end
                        + (separate ? " + separate restart" : "  (this PC)");
                }
                // GroupBy keeps the order in which each label first appears, so the filter lists
                // types in record order, each with its count.
                filter.Items.Clear(); types.Clear(); filter.Items.Add("All records");
                if (available)
                    foreach (var group in Data.Events.GroupBy(delegate(TechnicianEvent e) { return e.Label; }))
                    {
                        types.Add(group.Key);
                        filter.Items.Add(group.Key + " (" + group.Count().ToString() + ")");
                    }
                filter.SelectedIndex = 0;
                binding = false; ApplyFilter();
                Root.ResumeLayout(true);
            }

            /// <summary>
            /// Converts a UTC stamp to this PC's local time with its offset, matching the time
            /// column of the grid.
            /// </summary>
            static string Stamp(string utc)
            {
                return DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture).ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// RowCount is set to 0 before rows changes, so the virtual grid never asks for an
            /// index that no longer exists. With no matching records, the panel shows the source
            /// limits and disables both the filter and the toggle.
            /// </summary>
            void ApplyFilter()
            {
                binding = true; grid.RowCount = 0; rows.Clear();
                if (Data != null)
                {
                    string label = filter.SelectedIndex <= 0 ? null : types[filter.SelectedIndex - 1];
                    rows.AddRange(Data.Events.Where(delegate(TechnicianEvent e) { return label == null || e.Label == label; }));
                }
                grid.RowCount = rows.Count;
                if (rows.Count > 0) grid.CurrentCell = grid[0, 0];
                showingLimits = rows.Count == 0;
                filter.Enabled = limits.Enabled = !showingLimits;
                binding = false;
                ShowDetails();
            }

            /// <summary>
            /// If the limits are showing but the user has moved back into a grid with records, the
            /// panel returns to record details. The coverage list uses a false-before-true sort on
            /// whether a source is "ok" or "empty", so problem sources come first, each group in
            /// its original order.
            /// </summary>
            void ShowDetails()
            {
                if (showingLimits && grid.Focused && rows.Count > 0) showingLimits = false;
                limits.Text = showingLimits && rows.Count > 0 ? "Record details" : "Source limits";
                details.Text = Data == null ? "" : !showingLimits ? Data.Details(Selected)
                    : string.Join(Environment.NewLine, Data.Coverage.coverage.OrderBy(delegate(Coverage c) { return c.status == "ok" || c.status == "empty"; })
                        .Select(delegate(Coverage c) { return c.source + "  /  " + c.status + "  /  " + c.count.ToString() + "   " + c.detail; }));
                // Only the search panel has a focus button to update after the selection changes.
                if (focusButton != null) owner.RefreshFocus();
            }
        }
    }
}
