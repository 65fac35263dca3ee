/*
 * Drives the whole patch workflow from one window. A scan fills _snapshot, which is rendered into
 * the OS box, the framework grid and the report text. FixPlanBuilder turns that snapshot into
 * _plans, which are listed in both the plan ListView and the branch combo. DoFix then runs
 * FixWorker on a BackgroundWorker, either through WuaInstaller or through FixService's acquire,
 * signature and install steps, so scan, plan and fix must happen in that order, with _selectedPlan
 * shared by the list, the combo and the fix and page actions. Worker output reaches the log box
 * through AppendLog, which marshals onto the UI thread and keeps every line in _logLines. A
 * language change discards all controls, builds them again and re-renders the stored snapshot,
 * plans, selection, mode and tab without rescanning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DotNet.NemesIIS.Hot.Fix.Core;

namespace DotNet.NemesIIS.Hot.Fix.UI
{
    /// <summary>
    /// 主窗口：扫描 → 生成补丁计划 → 官方下载（按官方 Release 路线）→ 打补丁 → 复检。
    /// 所有日志/提示文案均通过 L.Get(key) 取值，支持中英两种语言动态切换。
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// The concrete readers and inspectors are chosen once in the constructor, and DoScan
        /// builds a new ScanService from these same four instances on every scan.
        /// </summary>
        private readonly IOsRegistryReader _osReader;
        private readonly INetFxRegistryReader _netFxReader;
        private readonly IFileInspector _files;
        private readonly IIisInspector _iis;
        private readonly IProcessRunner _runner;
        /// <summary>
        /// Handed to a new FixService on each package-based fix run in FixWorker.
        /// </summary>
        private readonly IDownloader _downloader;
        /// <summary>
        /// Last result of a successful scan. If Scan throws, the assignment in DoScan is skipped
        /// and the previous value stays. RenderScan reads it during a rebuild, and BuildPlansUi and
        /// ExportReport also read it.
        /// </summary>
        private ScanSnapshot _snapshot;
        /// <summary>
        /// Plans derived from _snapshot. Only BuildPlansUi recomputes them, so after a rescan the
        /// plan tab keeps the older list until the next-step button on the scan tab is pressed
        /// again.
        /// </summary>
        private List<PatchPlan> _plans;

        // 顶层 Tab
        private TabControl _tabs;
        /// <summary>
        /// The tab page fields let handlers switch tabs directly. For example, the welcome button
        /// selects _tabScan before scanning, and a finished fix followed by a rescan jumps to
        /// _tabReport.
        /// </summary>
        private TabPage _tabWelcome;
        private TabPage _tabScan;
        private TabPage _tabPlan;
        private TabPage _tabFix;
        private TabPage _tabReport;
        private TabPage _tabAbout;

        // 扫描页
        private DataGridView _gridResult;

        // 作业计划页
        private ListView _planList;

        // 修复页
        private TextBox _txtLog;

        // 报告页
        private TextBox _txtReport;
        /// <summary>
        /// RenderScan fills this with host, OS profile and web server status lines. It sits docked
        /// above the result grid on the scan tab.
        /// </summary>
        private TextBox _txtOsInfo;

        // 按钮/输入
        private Button _btnScan;
        /// <summary>
        /// _btnGoPlan starts disabled. RenderScan enables it once a scan shows a vulnerability or
        /// finds at least one framework entry.
        /// </summary>
        private Button _btnGoPlan;
        private Button _btnOpenPage;
        private Button _btnPickPackage;
        private Button _btnFix;
        private Button _btnRescan;
        private Button _btnExportReport;
        private Label _lblOverall;
        private Label _lblPrivilege;
        private Label _lblProgress;
        private ProgressBar _progress;
        private TextBox _txtPackagePath;
        private ComboBox _cmbBranch;
        private ComboBox _cmbMode;
        private ToolStripStatusLabel _statusLabel;
        private ToolStripComboBox _cmbLanguage;
        private StatusStrip _status;

        /// <summary>
        /// Shared current plan. The ListView selection and the branch combo both set it, and an
        /// empty list selection clears it. Whichever event fired last decides the plan DoFix falls
        /// back to and the page OpenSelectedPlanPage opens when no row is highlighted.
        /// </summary>
        private PatchPlan _selectedPlan;
        /// <summary>
        /// True only while RebuildUi runs, so language-combo events raised by the rebuilt controls
        /// are ignored instead of starting a nested rebuild.
        /// </summary>
        private bool _rebuilding;

        // 日志历史（切换语言重建界面时用于恢复）
        private readonly BindingList<LogItem> _logs = new BindingList<LogItem>();
        /// <summary>
        /// Holds each log line exactly as written to the box, timestamp included and without the
        /// trailing CRLF. The log TextBox itself is discarded on every rebuild, so this list is
        /// what survives.
        /// </summary>
        private readonly List<string> _logLines = new List<string>();

        /// <summary>
        /// The layout must be built before RefreshPrivilegeLabel and AppendLog run, because both
        /// write to controls that InitializeLayout creates (_lblPrivilege and _txtLog).
        /// </summary>
        public MainForm()
        {
            _osReader = new WindowsOsRegistryReader();
            _netFxReader = new WindowsNetFxRegistryReader();
            _files = new WindowsFileInspector();
            _iis = new WindowsIisInspector();
            _runner = new SystemProcessRunner();
            _downloader = new HttpDownloader();

            InitializeLayout();
            RefreshPrivilegeLabel();
            AppendLog(L.Get("ui.ready.log"), LogLevel.Info);
            SetWindowIcon();
        }

        // -------- 图标 --------

        /// <summary>
        /// 从嵌入的 .ico 资源设置窗口/任务栏图标。
        /// </summary>
        private void SetWindowIcon()
        {
            // Any exception while loading the icon leaves the default form icon. A resource that
            // is not found makes GetManifestResourceStream return null, which the null check
            // handles without reaching the catch.
            try
            {
                var asm = typeof(MainForm).Assembly;
                using (var stream = asm.GetManifestResourceStream("DotNet.NemesIIS.Hot.Fix.UI.AppIcon.ico"))
                {
                    if (stream != null)
                    {
                        Icon = new Icon(stream);
                    }
                }
            }
            catch (Exception)
            {
                // 图标嵌入失败时静默回落，不影响运行
            }
        }

        // -------- 布局构建 --------

        private void InitializeLayout()
        {
            // Runs both at startup and from RebuildUi after Controls.Clear, so every control, text
            // and event handler in the window is created afresh each time. Fields such as _tabs,
            // _txtLog and _cmbBranch then point at the new instances.
            Text = L.Get("app.title") + "  v" + GetAppVersion();
            Size = new Size(1000, 680);
            MinimumSize = new Size(880, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = SystemColors.Control;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12),
            };
            // Three rows: a fixed 64-pixel header, the tab control taking all remaining height,
            // and a fixed 38-pixel row for the status strip.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

            var header = new Panel { Dock = DockStyle.Fill, Height = 64 };
            var h1 = new Label
            {
                Text = L.Get("ui.header.title"),
                Font = new Font(L.FontName, 15, FontStyle.Bold),
                Location = new Point(4, 4),
                AutoSize = true,
            };
            var h2 = new Label
            {
                Text = L.Get("ui.header.sub"),
                Font = new Font(L.FontName, 9),
                ForeColor = Color.FromArgb(90, 90, 90),
                Location = new Point(4, 32),
                AutoSize = true,
            };
            // Docked right so it stays at the header's right edge at any window width; the top
            // padding keeps the text 12 pixels down.
            _lblPrivilege = new Label
            {
                Dock = DockStyle.Right,
                Padding = new Padding(0, 12, 0, 0),
                AutoSize = true,
                Font = new Font(L.FontName, 9),
            };
            header.Controls.Add(h1);
            header.Controls.Add(h2);
            header.Controls.Add(_lblPrivilege);
            root.Controls.Add(header);

            // Tabs are added in a fixed order and RebuildUi restores the selection by index, so
            // reordering them changes which tab is reselected after a language switch.
            _tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font(L.FontName, 9),
            };
            _tabWelcome = BuildWelcomeTab();
            _tabScan = BuildScanTab();
            _tabPlan = BuildPlanTab();
            _tabFix = BuildFixTab();
            _tabReport = BuildReportTab();
            _tabAbout = BuildAboutTab();

            _tabs.TabPages.Add(_tabWelcome);
            _tabs.TabPages.Add(_tabScan);
            _tabs.TabPages.Add(_tabPlan);
            _tabs.TabPages.Add(_tabFix);
            _tabs.TabPages.Add(_tabReport);
            _tabs.TabPages.Add(_tabAbout);
            root.Controls.Add(_tabs);

            _status = new StatusStrip
            {
                AutoSize = false,
                Height = 36,
                SizingGrip = false,
                Padding = new Padding(8, 5, 8, 3),
            };
            _statusLabel = new ToolStripStatusLabel(L.Get("ui.status.ready"))
            {
                Margin = new Padding(0, 0, 8, 0),
            };
            // DropDownList stops free text, so SelectedIndex is always one of the two fixed
            // entries or -1.
            _cmbLanguage = new ToolStripComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 120,
                AutoSize = false,
                Height = 24,
                Margin = new Padding(2, 0, 2, 0),
            };
            // Item order is a contract: index 0 means Chinese and index 1 means English, both here
            // and in OnLanguageChanged and RebuildUi.
            _cmbLanguage.Items.Add("中文");
            _cmbLanguage.Items.Add("English");
            // The index is set before the handler is attached on the next line, so building the
            // layout never raises OnLanguageChanged.
            _cmbLanguage.SelectedIndex = L.Language == AppLanguage.English ? 1 : 0;
            _cmbLanguage.SelectedIndexChanged += OnLanguageChanged;

            _status.Items.Add(_statusLabel);
            // An empty label with Spring set absorbs the free width, pushing the version text and
            // the language picker to the right end of the strip.
            _status.Items.Add(new ToolStripStatusLabel(" ") { Spring = true });
            _status.Items.Add(new ToolStripStatusLabel(L.Get("about.version") + GetAppVersion()));
            _status.Items.Add(new ToolStripSeparator());
            _status.Items.Add(new ToolStripStatusLabel(L.Get("ui.language")) { Margin = new Padding(4, 0, 2, 0) });
            _status.Items.Add(_cmbLanguage);
            root.Controls.Add(_status);

            Controls.Add(root);
        }

        private TabPage BuildWelcomeTab()
        {
            var page = new TabPage(L.Get("ui.tab.welcome"));
            var content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(18),
            };
            var welcomeText = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font(L.FontName, 10),
                Text = L.Get("ui.welcome.text"),
            };
            var btn = new Button
            {
                Text = L.Get("ui.button.start"),
                Dock = DockStyle.Bottom,
                Height = 40,
                Font = new Font(L.FontName, 10, FontStyle.Bold),
            };
            // Switches to the scan tab first so the grid being filled is visible, then runs the
            // scan synchronously on the UI thread.
            btn.Click += (s, e) => { _tabs.SelectedTab = _tabScan; DoScan(); };
            content.Controls.Add(welcomeText);
            content.Controls.Add(btn);
            page.Controls.Add(content);
            return page;
        }

        private TabPage BuildScanTab()
        {
            var page = new TabPage(L.Get("ui.tab.scan"));
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12),
            };
            // Three rows: a 40-pixel bar with the scan button and overall label, the OS box and
            // grid filling the middle, and a 44-pixel row for the next-step button.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            _btnScan = new Button
            {
                Text = L.Get("ui.button.rescan"),
                Width = 110,
                Height = 32,
                Dock = DockStyle.Left,
                Font = new Font(L.FontName, 9),
            };
            _btnScan.Click += (s, e) => DoScan();
            _lblOverall = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = L.Get("ui.notScanned"),
                Font = new Font(L.FontName, 11, FontStyle.Bold),
                Padding = new Padding(8, 6, 0, 0),
            };
            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            // The first column is 122 pixels so the 110-pixel scan button fits with a little room.
            // The overall label fills the rest of the width.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.Controls.Add(_btnScan, 0, 0);
            top.Controls.Add(_lblOverall, 1, 0);
            root.Controls.Add(top);

            _txtOsInfo = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Top,
                Height = 92,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9),
                BackColor = Color.White,
            };

            _gridResult = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                Font = new Font(L.FontName, 9),
                BackgroundColor = Color.White,
            };
            // Column order must match the argument order of Rows.Add in RenderScan: branch, file
            // version, required version, release, risk text, reason.
            _gridResult.Columns.Add("Branch", L.Get("ui.col.branch"));
            _gridResult.Columns.Add("FileVersion", L.Get("ui.col.fileVersion"));
            _gridResult.Columns.Add("Required", L.Get("ui.col.required"));
            _gridResult.Columns.Add("Release", L.Get("ui.col.release"));
            _gridResult.Columns.Add("Risk", L.Get("ui.col.risk"));
            _gridResult.Columns.Add("Reason", L.Get("ui.col.reason"));
            _gridResult.Columns["Reason"].Width = 260;

            var mid = new Panel { Dock = DockStyle.Fill };
            mid.Controls.Add(_gridResult);
            mid.Controls.Add(_txtOsInfo);
            // Docked controls are laid out in reverse z-order. Bringing the Fill grid to the front
            // makes it take only the space left under the Top-docked OS box instead of being
            // covered by it.
            _gridResult.BringToFront();
            root.Controls.Add(mid);

            _btnGoPlan = new Button
            {
                Text = L.Get("ui.button.nextPlan"),
                Dock = DockStyle.Right,
                Width = 200,
                Height = 34,
                Font = new Font(L.FontName, 10, FontStyle.Bold),
                Enabled = false,
            };
            // Builds plans from the current snapshot on every click, so pressing the button again
            // after a rescan refreshes the plan list.
            _btnGoPlan.Click += (s, e) =>
            {
                BuildPlansUi();
                _tabs.SelectedTab = _tabPlan;
            };
            root.Controls.Add(_btnGoPlan);

            page.Controls.Add(root);
            return page;
        }

        private TabPage BuildPlanTab()
        {
            var page = new TabPage(L.Get("ui.tab.plan"));
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12),
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var tip = new Label
            {
                Text = L.Get("ui.plan.hint"),
                Dock = DockStyle.Fill,
                Font = new Font(L.FontName, 9),
            };
            root.Controls.Add(tip);

            _planList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                Font = new Font(L.FontName, 9),
            };
            // Column order must match the subitem array built in BuildPlansUi: name, current
            // version, required version, KB, OS profile, note.
            _planList.Columns.Add(L.Get("ui.plan.col.branch"), 130);
            _planList.Columns.Add(L.Get("ui.plan.col.current"), 130);
            _planList.Columns.Add(L.Get("ui.plan.col.required"), 130);
            _planList.Columns.Add("KB", 100);
            _planList.Columns.Add(L.Get("ui.plan.col.os"), 190);
            _planList.Columns.Add(L.Get("ui.plan.col.note"), 260);
            // Double-click and the page button share OpenSelectedPlanPage, which prefers the row
            // highlighted here over _selectedPlan.
            _planList.DoubleClick += (s, e) => OpenSelectedPlanPage();
            _planList.SelectedIndexChanged += (s, e) => OnPlanSelected();
            root.Controls.Add(_planList);

            var btns = new Panel { Dock = DockStyle.Fill, Height = 48 };
            _btnOpenPage = new Button
            {
                Text = L.Get("ui.button.openPage"),
                Location = new Point(0, 6),
                Width = 140,
                Height = 34,
                Font = new Font(L.FontName, 9),
            };
            _btnOpenPage.Click += (s, e) => OpenSelectedPlanPage();
            var goFix = new Button
            {
                Text = L.Get("ui.button.nextFix"),
                Location = new Point(150, 6),
                Width = 170,
                Height = 34,
                Font = new Font(L.FontName, 10, FontStyle.Bold),
            };
            // Only checks that some plan is chosen. Whether that plan has a KB number is checked
            // later in DoFix.
            goFix.Click += (s, e) =>
            {
                if (_selectedPlan == null)
                {
                    MessageBox.Show(L.Get("msg.selectPlan"));
                    return;
                }
                _tabs.SelectedTab = _tabFix;
            };
            btns.Controls.Add(_btnOpenPage);
            btns.Controls.Add(goFix);
            root.Controls.Add(btns);

            page.Controls.Add(root);
            return page;
        }

        private TabPage BuildFixTab()
        {
            var page = new TabPage(L.Get("ui.tab.fix"));
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 6,
                ColumnCount = 2,
                Padding = new Padding(14),
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row heights come out as 34, 40, 40, 40, 40 and 100 pixels for rows 0 to 5. These
            // hold the target combo, package source, mode, action buttons, progress bar and log.
            for (int i = 0; i < 6; i++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 5 ? 100 : i == 0 ? 34 : 40));
            }

            root.Controls.Add(
                new Label
                {
                    Text = L.Get("ui.label.target"),
                    TextAlign = ContentAlignment.MiddleRight,
                    Font = new Font(L.FontName, 9),
                },
                0, 0);
            _cmbBranch = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font(L.FontName, 9),
            };
            // Selecting a branch here also clears the package path, through OnComboPlanChanged.
            _cmbBranch.SelectedIndexChanged += (s, e) => OnComboPlanChanged();
            root.Controls.Add(_cmbBranch, 1, 0);

            root.Controls.Add(
                new Label
                {
                    Text = L.Get("ui.label.source"),
                    TextAlign = ContentAlignment.MiddleRight,
                    Font = new Font(L.FontName, 9),
                },
                0, 1);
            var pkgPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
            };
            _txtPackagePath = new TextBox { Width = 560, Font = new Font("Consolas", 9) };
            _btnPickPackage = new Button
            {
                Text = L.Get("ui.button.pickPackage"),
                Width = 140,
                Height = 30,
                Font = new Font(L.FontName, 9),
            };
            _btnPickPackage.Click += (s, e) => PickPackage();
            pkgPanel.Controls.Add(_txtPackagePath);
            pkgPanel.Controls.Add(_btnPickPackage);
            root.Controls.Add(pkgPanel, 1, 1);

            root.Controls.Add(
                new Label
                {
                    Text = L.Get("ui.label.mode"),
                    TextAlign = ContentAlignment.MiddleRight,
                    Font = new Font(L.FontName, 9),
                },
                0, 2);
            var modeWrap = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
            };
            _cmbMode = new ComboBox
            {
                Width = 460,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font(L.FontName, 9),
            };
            // Item order defines the mode numbers used elsewhere: 0 for the WUA route, 1 for
            // online and 2 for an offline package. UpdateSourceVisibility, DoFix and FixWorker all
            // check these numbers.
            _cmbMode.Items.Add(L.Get("ui.mode.wua"));
            _cmbMode.Items.Add(L.Get("ui.mode.online"));
            _cmbMode.Items.Add(L.Get("ui.mode.offline"));
            // Index 0 is set before the SelectedIndexChanged handler is attached, so
            // UpdateSourceVisibility is called once by hand to disable the package controls.
            _cmbMode.SelectedIndex = 0;
            _cmbMode.SelectedIndexChanged += (s, e) => UpdateSourceVisibility();
            UpdateSourceVisibility();
            modeWrap.Controls.Add(_cmbMode);
            root.Controls.Add(modeWrap, 1, 2);

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
            };
            _btnFix = new Button
            {
                Text = L.Get("ui.button.fix"),
                Width = 280,
                Height = 38,
                Font = new Font(L.FontName, 10, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            _btnFix.Click += (s, e) => DoFix();
            var viewPage = new Button
            {
                Text = L.Get("ui.button.openPageShort"),
                Width = 120,
                Height = 38,
                Font = new Font(L.FontName, 9),
            };
            viewPage.Click += (s, e) => OpenSelectedPlanPage();
            actions.Controls.Add(_btnFix);
            actions.Controls.Add(viewPage);
            // An empty label fills the first cell of row 3, beside the action buttons.
            root.Controls.Add(new Label { Text = "", TextAlign = ContentAlignment.MiddleRight }, 0, 3);
            root.Controls.Add(actions, 1, 3);

            _progress = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = 18,
                Style = ProgressBarStyle.Continuous,
            };
            _lblProgress = new Label
            {
                Text = "",
                Dock = DockStyle.Fill,
                Font = new Font(L.FontName, 9),
            };
            root.Controls.Add(
                new Label
                {
                    Text = L.Get("ui.label.progress"),
                    TextAlign = ContentAlignment.MiddleRight,
                    Font = new Font(L.FontName, 9),
                },
                0, 4);
            var progWrap = new Panel { Dock = DockStyle.Fill };
            progWrap.Controls.Add(_progress);
            // Docking the bar to the top of its wrapper, replacing the Fill set in the
            // initializer, keeps it at its own height instead of stretching to the 40-pixel row.
            _progress.Dock = DockStyle.Top;
            root.Controls.Add(progWrap, 1, 4);

            _txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9),
                BackColor = Color.FromArgb(245, 245, 245),
            };
            root.Controls.Add(
                new Label
                {
                    Text = L.Get("ui.label.log"),
                    TextAlign = ContentAlignment.TopRight,
                    Font = new Font(L.FontName, 9),
                },
                0, 5);
            // The log box occupies the 100-pixel last row. AppendLog writes to it, and RebuildUi
            // refills each new instance from _logLines.
            root.Controls.Add(_txtLog, 1, 5);

            page.Controls.Add(root);
            return page;
        }

        private TabPage BuildReportTab()
        {
            var page = new TabPage(L.Get("ui.tab.report"));
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Padding = new Padding(12),
            };
            // The report text fills the page, and a fixed 44-pixel row below holds the rescan and
            // export buttons.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            _txtReport = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9),
                BackColor = Color.White,
                ScrollBars = ScrollBars.Vertical,
            };
            root.Controls.Add(_txtReport);

            var btns = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
            };
            _btnRescan = new Button
            {
                Text = L.Get("ui.button.rescanReport"),
                Width = 190,
                Height = 34,
                Font = new Font(L.FontName, 9),
            };
            // DoScan refreshes _txtReport through RenderScan, and the report tab is selected again
            // afterward.
            _btnRescan.Click += (s, e) =>
            {
                DoScan();
                _tabs.SelectedTab = _tabReport;
            };
            _btnExportReport = new Button
            {
                Text = L.Get("ui.button.exportReport"),
                Width = 150,
                Height = 34,
                Font = new Font(L.FontName, 9),
            };
            _btnExportReport.Click += (s, e) => ExportReport();
            btns.Controls.Add(_btnRescan);
            btns.Controls.Add(_btnExportReport);
            root.Controls.Add(btns);

            page.Controls.Add(root);
            return page;
        }

        /// <summary>
        /// 「关于」标签页。
        /// 展示版本、说明、6 条可点击外链（两个 GitHub 仓库、两个 NuGet 包、.NET Release Notes、MSRC）以及图标来源说明。
        /// </summary>
        private TabPage BuildAboutTab()
        {
            var page = new TabPage(L.Get("ui.tab.about"));
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(24, 18, 24, 18),
                BackColor = Color.White,
            };

            // 标题
            panel.Controls.Add(new Label
            {
                Text = L.Get("about.title"),
                Font = new Font(L.FontName, 14, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10),
            });

            // 版本信息
            panel.Controls.Add(new Label
            {
                Text = L.Get("about.version") + GetAppVersion(),
                Font = new Font(L.FontName, 10),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
            });

            // 描述
            panel.Controls.Add(new Label
            {
                Text = L.Get("about.desc"),
                Font = new Font(L.FontName, 9),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
                MaximumSize = new Size(900, 0),
            });

            // License
            panel.Controls.Add(new Label
            {
                Text = L.Get("about.license"),
                Font = new Font(L.FontName, 9),
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 4),
                MaximumSize = new Size(900, 0),
            });

            // 外链标题
            panel.Controls.Add(new Label
            {
                Text = L.Get("about.links"),
                Font = new Font(L.FontName, 10, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 16, 0, 8),
            });

            // 外链行
            AddLinkRow(panel, L.Get("about.link.toolRepo"),
                "https://github.com/syrelio/DotNet.NemesIIS.Hot.Fix");
            AddLinkRow(panel, L.Get("about.link.utilRepo"),
                "https://github.com/syrelio/DotNet.Util");
            AddLinkRow(panel, L.Get("about.link.utilNuget"),
                "https://www.nuget.org/packages/Velmeren.DotNet.Util");
            AddLinkRow(panel, L.Get("about.link.newlifeCore"),
                "https://www.nuget.org/packages/NewLife.Core");
            AddLinkRow(panel, L.Get("about.link.releaseNotes"),
                "https://learn.microsoft.com/en-us/dotnet/framework/release-notes/2026/12-08-december-cumulative-update");
            AddLinkRow(panel, L.Get("about.link.msrc"),
                "https://msrc.microsoft.com/update-guide/vulnerability/CVE-2026-142748");

            // 图标来源说明
            panel.Controls.Add(new Label
            {
                Text = L.Get("about.iconsrc"),
                Font = new Font(L.FontName, 8),
                ForeColor = Color.FromArgb(110, 110, 110),
                AutoSize = true,
                Margin = new Padding(0, 14, 0, 0),
                MaximumSize = new Size(900, 0),
            });

            // 脚注
            panel.Controls.Add(new Label
            {
                Text = L.Get("about.footer"),
                Font = new Font(L.FontName, 8),
                ForeColor = Color.FromArgb(110, 110, 110),
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0),
            });

            page.Controls.Add(panel);
            return page;
        }

        /// <summary>
        /// 绘制一行「说明 + 蓝色可点击超链接」，点击通过默认浏览器打开，失败弹窗提示但本身保持响应。
        /// </summary>
        private void AddLinkRow(FlowLayoutPanel root, string label, string url)
        {
            // Each row is a fixed 900 by 22 pixel panel so rows stack evenly in the top-down flow
            // panel. The label sits at x 0, and the link starts at x 266, just past the label's
            // 260-pixel width.
            var row = new Panel
            {
                Size = new Size(900, 22),
                Margin = new Padding(0, 1, 0, 1),
            };

            var lbl = new Label
            {
                Text = label,
                AutoSize = true,
                Font = new Font(L.FontName, 9),
                Location = new Point(0, 2),
                Width = 260,
            };

            var link = new LinkLabel
            {
                Text = url,
                AutoSize = true,
                Font = new Font(L.FontName, 8),
                LinkColor = Color.FromArgb(0, 102, 204),
                Location = new Point(266, 2),
            };
            // The whole text becomes one link carrying the URL as its data. The click handler
            // falls back to the captured url if LinkData is not a string.
            link.Links.Add(0, link.Text.Length, url);
            link.LinkClicked += (sender, e) =>
            {
                try
                {
                    // On .NET Framework, Process.Start with a URL goes through the shell, which
                    // hands it to the registered browser. A failure such as a missing handler
                    // raises an exception, reported in the box below.
                    Process.Start(e.Link.LinkData as string ?? url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        L.Get("msg.browserFail") + ex.Message,
                        L.Get("msg.error"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            };

            row.Controls.Add(link);
            row.Controls.Add(lbl);
            root.Controls.Add(row);
        }

        private static string GetAppVersion()
        {
            try
            {
                var ver = typeof(MainForm).Assembly.GetName().Version;
                if (ver != null)
                {
                    return ver.ToString();
                }
            }
            catch (Exception)
            {
                // 读版本号异常时静默回落
            }
            return "1.0.0.0";
        }

        // -------- 语言切换 --------

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            if (_rebuilding)
            {
                return;
            }
            // An index of -1 means nothing is chosen and is ignored, as is a sender that is not a
            // ToolStripComboBox.
            var combo = sender as ToolStripComboBox;
            if (combo == null || combo.SelectedIndex < 0)
            {
                return;
            }
            var newLang = combo.SelectedIndex == 1 ? AppLanguage.English : AppLanguage.Chinese;
            // Picking the language already in use does nothing, so no rebuild runs.
            if (newLang == L.Language)
            {
                return;
            }
            // The new language is stored before RebuildUi, so the rebuilt layout, including the
            // combo index set in InitializeLayout, matches it.
            L.Language = newLang;
            RebuildUi();
        }

        /// <summary>
        /// 切语言时重建整个 UI。
        /// 会保留：日志历史、选中的作业包、下拉框/输入框当前值、报告 Tab 的扫描快照等。
        /// </summary>
        private void RebuildUi()
        {
            // The flag is cleared in finally, so an exception during a rebuild cannot leave
            // language changes ignored from then on.
            _rebuilding = true;
            try
            {
                // 暂存要恢复的状态
                int modeIdx = CurrentModeIndex();
                // State is captured before Controls.Clear because the controls holding it (_tabs,
                // _cmbMode, _txtLog) are replaced by new instances in InitializeLayout.
                int tabIdx = _tabs == null ? 0 : _tabs.SelectedIndex;
                // Saved here because BuildPlansUi later selects the first plan, and its selection
                // events overwrite _selectedPlan.
                var selected = _selectedPlan;
                // Lines are joined with CRLF plus one trailing CRLF, matching what AppendLog
                // writes per line. Two stored lines give "a\r\nb\r\n", so the next append starts
                // on a new line, and an empty history stays an empty string rather than a lone
                // line break.
                var rawLog = _logLines.Count == 0 ? string.Empty : string.Join("\r\n", _logLines.ToArray()) + "\r\n";
                // A fix still running keeps the new fix button disabled until it completes.
                bool fixEnabled = _btnFix == null || _btnFix.Enabled;

                // 清空并重新构建
                // The old controls are disposed once removed, releasing their window and font
                // handles; that waits until the language combo among them has finished its event.
                var oldControls = new Control[Controls.Count];
                Controls.CopyTo(oldControls, 0);
                Controls.Clear();
                foreach (Control old in oldControls)
                {
                    BeginInvoke(new Action(old.Dispose));
                }
                // Controls.Clear has removed the old root panel, and InitializeLayout now builds
                // and adds a complete new one, reassigning every control field.
                InitializeLayout();

                // 恢复语言下拉值（避免再次触发 OnLanguageChanged）
                _cmbLanguage.SelectedIndex = L.Language == AppLanguage.English ? 1 : 0;

                // 恢复日志
                _txtLog.Text = rawLog;
                _btnFix.Enabled = fixEnabled;

                // The privilege label is a new blank control, so its text and color are set again.
                RefreshPrivilegeLabel();

                // 恢复扫描结果（仅数据渲染，不再次调用系统扫描）
                if (_snapshot != null)
                {
                    // Only rendering happens, so the grid, OS box, overall label and report text
                    // reappear without touching the system again.
                    RenderScan(_snapshot);
                }

                // 恢复作业计划
                if (_plans != null && _plans.Count > 0)
                {
                    // BuildPlansUi recomputes _plans from _snapshot and selects the first entry.
                    // The loops below then move both the combo and the list to the plan matching
                    // the saved one.
                    BuildPlansUi();
                    if (selected != null)
                    {
                        // Matching uses Branch and KbNumber, so a match does not depend on the
                        // list holding the same object instance. Setting the combo index raises
                        // OnComboPlanChanged, which sets _selectedPlan and clears the package
                        // path.
                        for (int i = 0; i < _cmbBranch.Items.Count; i++)
                        {
                            var p = _cmbBranch.Items[i] as PatchPlan;
                            if (p != null && p.Branch == selected.Branch && p.KbNumber == selected.KbNumber)
                            {
                                _cmbBranch.SelectedIndex = i;
                                break;
                            }
                        }
                        for (int i = 0; i < _planList.Items.Count; i++)
                        {
                            var p = _planList.Items[i].Tag as PatchPlan;
                            if (p != null && p.Branch == selected.Branch && p.KbNumber == selected.KbNumber)
                            {
                                _planList.Items[i].Selected = true;
                                break;
                            }
                        }
                    }
                }

                // Guarded because modeIdx can be -1 when nothing was selected, and an out-of-range
                // SelectedIndex would throw.
                if (_cmbMode.Items.Count > 0 && modeIdx >= 0 && modeIdx < _cmbMode.Items.Count)
                {
                    _cmbMode.SelectedIndex = modeIdx;
                }
                // Called explicitly because assigning an index the combo already has, such as 0,
                // raises no SelectedIndexChanged, so the package controls follow the restored mode
                // either way.
                UpdateSourceVisibility();

                // The bounds check keeps a stored index outside the rebuilt tab range from
                // throwing.
                if (_tabs.TabCount > 0 && tabIdx >= 0 && tabIdx < _tabs.TabCount)
                {
                    _tabs.SelectedIndex = tabIdx;
                }
            }
            finally
            {
                _rebuilding = false;
            }
        }

        // -------- 扫描 --------

        private void RefreshPrivilegeLabel()
        {
            // Green for administrator and amber otherwise. This runs at startup and after every
            // rebuild.
            bool isAdmin = PrivilegeHelper.IsAdministrator();
            _lblPrivilege.Text = isAdmin ? L.Get("ui.privilege.admin") : L.Get("ui.privilege.user");
            _lblPrivilege.ForeColor = isAdmin ? Color.FromArgb(16, 124, 16) : Color.FromArgb(190, 120, 0);
        }

        private void DoScan()
        {
            try
            {
                _statusLabel.Text = L.Get("ui.status.scanning");
                // A new ScanService is built for every scan from the shared readers and
                // inspectors, and its last argument is passed as null.
                var service = new ScanService(_osReader, _netFxReader, _files, _iis, null);
                // On success the new snapshot replaces the old one before anything is rendered. If
                // Scan throws, the catch below reports the failure and the earlier snapshot stays.
                _snapshot = service.Scan();
                RenderScan(_snapshot);
                // The status shows the finish time as hours, minutes and seconds. For example, a
                // scan ending at 14:05:09 gives the scanned text followed by "14:05:09".
                _statusLabel.Text = L.Get("ui.status.scanned") + DateTime.Now.ToString("HH:mm:ss");
                // A vulnerable result is logged at Warning level and any other result at Success.
                AppendLog(L.Get("msg.scanDoneLog")
                    + (_snapshot.HasVulnerability ? L.Get("msg.foundVulnerable") : L.Get("msg.noVulnerable")),
                    _snapshot.HasVulnerability ? LogLevel.Warning : LogLevel.Success);
            }
            catch (Exception ex)
            {
                _statusLabel.Text = L.Get("ui.status.failed");
                AppendLog(L.Get("msg.scanFailed") + ex.Message, LogLevel.Error);
                MessageBox.Show(
                    L.Get("msg.scanFailed") + ex.Message,
                    L.Get("msg.error"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void RenderScan(ScanSnapshot snap)
        {
            // Lines are joined with CRLF. The profile-uncertain and out-of-support notes add a
            // line only when they apply. The IIS, ASP.NET and W3SVC values share one line,
            // followed by the detail text.
            _txtOsInfo.Text =
                L.Get("msg.host") + snap.MachineName + "\r\n" +
                L.Get("msg.os") + snap.Os + "\r\n" +
                L.Get("msg.profileReason") + snap.Os.ProfileReason + "\r\n" +
                (snap.Os.IsProfileUncertain ? L.Get("ui.profileUncertain") + "\r\n" : string.Empty) +
                (PatchCatalog.IsOutOfSupport(snap.Os.Profile) ? L.Get("ui.osUnsupported") + "\r\n" : string.Empty) +
                L.Get("msg.iis") + (snap.Iis.IisInstalled ? L.Get("ui.yes") : L.Get("ui.no")) +
                L.Get("msg.aspnet") + (snap.Iis.AspNetRegistered ? L.Get("ui.registered") : L.Get("ui.unregistered")) +
                L.Get("msg.w3svc") + snap.Iis.W3SvcStatus + "\r\n" +
                snap.Iis.Detail;

            // Rows are cleared first so a rescan replaces rather than appends. Each row is colored
            // right after insertion, using the index Rows.Add returns; null file or required
            // versions show placeholder text instead.
            _gridResult.Rows.Clear();
            foreach (var fw in snap.Frameworks)
            {
                int idx = _gridResult.Rows.Add(
                    fw.DisplayName,
                    fw.FileVersion ?? L.Get("text.unreadable"),
                    fw.RequiredVersion ?? L.Get("text.none"),
                    fw.Release.ToString(),
                    ReportGenerator.RiskText(fw.Risk),
                    fw.RiskReason);
                ColorizeRiskRow(_gridResult.Rows[idx], fw.Risk);
            }

            // A vulnerable snapshot turns the overall label red and enables the plan button.
            if (snap.HasVulnerability)
            {
                _lblOverall.Text = L.Get("ui.overall.vulnerable");
                _lblOverall.ForeColor = Color.FromArgb(200, 30, 30);
                _btnGoPlan.Enabled = true;
            }
            else
            {
                // Without a vulnerability, any framework with Unknown risk makes the result amber
                // instead of green. For example, two Safe rows and one Unknown row give the
                // unknown text.
                bool anyUnknown = false;
                foreach (var fw in snap.Frameworks)
                {
                    if (fw.Risk == RiskLevel.Unknown)
                    {
                        anyUnknown = true;
                    }
                }
                _lblOverall.Text = anyUnknown ? L.Get("ui.overall.unknown") : L.Get("ui.overall.safe");
                _lblOverall.ForeColor = anyUnknown ? Color.FromArgb(190, 120, 0) : Color.FromArgb(16, 124, 16);
                // The plan button is usable whenever at least one framework was found, and
                // disabled when the list is empty.
                _btnGoPlan.Enabled = snap.Frameworks.Count > 0;
            }

            // The report text is regenerated from the same snapshot on every render, so the report
            // tab matches what the grid shows.
            _txtReport.Text = ReportGenerator.Generate(snap);
        }

        /// <summary>
        /// Maps risk to a row background: light red for Vulnerable, light green for Safe, pale
        /// amber for Unknown and white for any other value.
        /// </summary>
        private static void ColorizeRiskRow(DataGridViewRow row, RiskLevel risk)
        {
            Color bg;
            switch (risk)
            {
                case RiskLevel.Vulnerable:
                    bg = Color.FromArgb(255, 220, 220);
                    break;
                case RiskLevel.Safe:
                    bg = Color.FromArgb(220, 245, 220);
                    break;
                case RiskLevel.Unknown:
                    bg = Color.FromArgb(255, 245, 210);
                    break;
                default:
                    bg = Color.White;
                    break;
            }
            row.DefaultCellStyle.BackColor = bg;
        }

        // -------- 作业计划 --------

        private void BuildPlansUi()
        {
            // If no scan has happened yet, one is run first so there is a snapshot to plan from.
            if (_snapshot == null)
            {
                DoScan();
            }
            // _plans and both controls are rebuilt from scratch each time. Each plan object is
            // stored both as a ListView item Tag and as a combo item, and the combo displays it
            // through the plan's ToString.
            _plans = FixPlanBuilder.Build(_snapshot);
            _planList.Items.Clear();
            _cmbBranch.Items.Clear();
            foreach (var p in _plans)
            {
                var item = new ListViewItem(new[]
                {
                    p.DisplayName,
                    p.CurrentVersion ?? "-",
                    p.RequiredVersion,
                    p.KbNumber ?? "-",
                    p.OsProfileName,
                    p.Note ?? "",
                });
                item.Tag = p;
                _planList.Items.Add(item);
                _cmbBranch.Items.Add(p);
            }
            // Selecting the first entry in both controls raises their selection events, which set
            // _selectedPlan, so the fix tab has a target without further clicks.
            if (_plans.Count > 0)
            {
                _planList.Items[0].Selected = true;
                _cmbBranch.SelectedIndex = 0;
            }
        }

        private void OnPlanSelected()
        {
            // An empty selection clears _selectedPlan, which makes the plan tab's next button ask
            // for a selection.
            if (_planList.SelectedItems.Count == 0)
            {
                _selectedPlan = null;
                return;
            }
            _selectedPlan = _planList.SelectedItems[0].Tag as PatchPlan;
        }

        private void OnComboPlanChanged()
        {
            // Only a real PatchPlan updates the state. The package path is cleared so a file
            // picked for another plan is not reused.
            var p = _cmbBranch.SelectedItem as PatchPlan;
            if (p != null)
            {
                _selectedPlan = p;
                _txtPackagePath.Text = string.Empty;
            }
        }

        private void UpdateSourceVisibility()
        {
            // The package path box and browse button are enabled only for online (1) and offline
            // (2) modes. WUA (0) and no selection (-1) disable them.
            bool usesPackage = _cmbMode != null && _cmbMode.SelectedIndex > 0;
            _txtPackagePath.Enabled = usesPackage;
            _btnPickPackage.Enabled = usesPackage;
        }

        /// <summary>
        /// Returns -1 when the combo exists with nothing selected, and 0 when it has not been
        /// created yet.
        /// </summary>
        private int CurrentModeIndex()
        {
            if (_cmbMode != null)
            {
                return _cmbMode.SelectedIndex;
            }
            return 0;
        }

        /// <summary>
        /// A highlighted row wins over _selectedPlan, which the branch combo may have set. For
        /// example, with row two highlighted and row one chosen in the combo, row two's page opens.
        /// </summary>
        private void OpenSelectedPlanPage()
        {
            var p = _selectedPlan;
            if (_planList.SelectedItems.Count > 0)
            {
                var sel = _planList.SelectedItems[0].Tag as PatchPlan;
                if (sel != null)
                {
                    p = sel;
                }
            }
            if (p == null)
            {
                MessageBox.Show(L.Get("msg.selectPlan"));
                return;
            }
            try
            {
                // The plan's page address is opened through the shell, and it is logged only after
                // a successful start.
                Process.Start(p.OfficialPageUrl);
                AppendLog(L.Get("msg.openPageLog") + p.OfficialPageUrl, LogLevel.Info);
            }
            catch (Exception ex)
            {
                MessageBox.Show(L.Get("msg.browserFail") + ex.Message);
            }
        }

        /// <summary>
        /// The chosen path is only written to the text box and logged. The file is not opened or
        /// checked here.
        /// </summary>
        private void PickPackage()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = L.Get("dlg.package.title");
                ofd.Filter = L.Get("dlg.package.filter");
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    _txtPackagePath.Text = ofd.FileName;
                    AppendLog(L.Get("msg.packageSelected") + ofd.FileName, LogLevel.Info);
                }
            }
        }

        // -------- 修复 --------

        private void DoFix()
        {
            // The branch combo takes precedence, and _selectedPlan is used only when the combo has
            // no plan selected.
            var plan = _cmbBranch.SelectedItem as PatchPlan ?? _selectedPlan;
            if (plan == null)
            {
                MessageBox.Show(L.Get("msg.selectPlan"));
                return;
            }
            // A plan without a KB number is stopped here, with its note shown in the warning and
            // the plan name logged.
            if (string.IsNullOrEmpty(plan.KbNumber))
            {
                MessageBox.Show(
                    L.Get("msg.noOfficialFix") + "\r\n\r\n" + (plan.Note ?? string.Empty),
                    L.Get("msg.hint"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                AppendLog(L.Get("msg.noOfficialFix") + " " + plan.DisplayName, LogLevel.Warning);
                return;
            }

            int mode = CurrentModeIndex();
            // Trimmed so a path with surrounding spaces still works and a whitespace-only box
            // counts as empty.
            string source = (_txtPackagePath.Text ?? string.Empty).Trim();

            // Offline mode without a source opens the file picker once. If the user cancels it,
            // the fix is abandoned.
            if (mode == 2 && source.Length == 0)
            {
                MessageBox.Show(
                    L.Get("msg.offlineNeedPackage"),
                    L.Get("msg.hint"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                PickPackage();
                source = (_txtPackagePath.Text ?? string.Empty).Trim();
                if (source.Length == 0)
                {
                    return;
                }
            }
            // Online mode needs text in the source box. Without it the user can only open the plan
            // page, and the method returns either way, so a second click is needed after filling
            // the box.
            if (mode == 1 && source.Length == 0)
            {
                var res = MessageBox.Show(
                    L.Get("msg.onlineNeedUrl"),
                    L.Get("dlg.getUrl"),
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information);
                if (res == DialogResult.OK)
                {
                    OpenSelectedPlanPage();
                }
                return;
            }

            // A non-admin user either cancels or the app relaunches itself elevated and exits, so
            // no fix runs in an unelevated process.
            if (!PrivilegeHelper.IsAdministrator())
            {
                var ok = MessageBox.Show(
                    L.Get("msg.needElevate"),
                    L.Get("dlg.elevate"),
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question);
                if (ok != DialogResult.OK)
                {
                    return;
                }
                RestartAsAdmin();
                return;
            }

            // The fix button stays disabled until RunWorkerCompleted, so this button cannot start
            // a second run while one is active.
            _btnFix.Enabled = false;
            _progress.Value = 0;

            // BackgroundWorker runs FixWorker on a pool thread, while ProgressChanged and
            // RunWorkerCompleted are raised back on the UI thread. That is why those two handlers
            // can touch controls directly.
            var bw = new BackgroundWorker { WorkerReportsProgress = true };
            bw.DoWork += (s, e) => FixWorker(plan, source, mode, bw);
            bw.ProgressChanged += (s, e) =>
            {
                // Clamped to 0–100 because ProgressBar.Value throws outside its default range.
                _progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                _lblProgress.Text = e.UserState as string;
            };
            bw.RunWorkerCompleted += (s, e) =>
            {
                _btnFix.Enabled = true;
                // e.Error is set only for exceptions that escape FixWorker. Failures caught inside
                // it have already been logged and arrive here as a normal completion.
                if (e.Error != null)
                {
                    AppendLog(L.Get("msg.fixException") + e.Error.Message, LogLevel.Error);
                    MessageBox.Show(
                        L.Get("msg.fixException") + e.Error.Message,
                        L.Get("msg.error"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else
                {
                    AppendLog(L.Get("msg.fixDone"), LogLevel.Info);
                    // After any normal completion the user is offered a rescan, which refreshes
                    // the snapshot and report and then shows the report tab.
                    var rescan = MessageBox.Show(
                        L.Get("msg.reverifyAsk"),
                        L.Get("dlg.reverify"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                    if (rescan == DialogResult.Yes)
                    {
                        DoScan();
                        _tabs.SelectedTab = _tabReport;
                    }
                }
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// 打补丁流程。
        /// mode UI 索引：0=WUA 1=在线下载 2=离线安装包（MSU/EXE）。
        /// </summary>
        private void FixWorker(PatchPlan plan, string source, int mode, BackgroundWorker bw)
        {
            // Runs on the worker thread, so it reaches the UI only through bw.ReportProgress and
            // AppendLog.
            try
            {
                // WUA route: search, log the count and the first title, then install by KB number
                // and log the result. The source path is not used on this route.
                if (mode == 0)
                {
                    bw.ReportProgress(10, L.Get("progress.wuaSearch") + plan.KbNumber + " ...");
                    var wua = new WuaInstaller();
                    var search = wua.Search(plan.KbNumber);
                    // A search error is logged as a warning but does not stop the install attempt.
                    if (!string.IsNullOrEmpty(search.Error))
                    {
                        AppendLog(L.Get("msg.wuaSearchHint") + search.Error, LogLevel.Warning);
                    }
                    AppendLog(
                        L.Get("msg.wuaFound") + search.FoundCount + L.Get("msg.wuaFoundSuffix")
                        + (search.FirstTitle != null ? "：" + search.FirstTitle : ""),
                        LogLevel.Info);

                    bw.ReportProgress(40, L.Get("progress.wuaInstall"));
                    // Messages produced during installation are forwarded one by one to the log
                    // through DelegateProgress.
                    var wuaResult = wua.Install(
                        plan.KbNumber,
                        new DelegateProgress<string>(msg => AppendLog(msg, LogLevel.Info)));
                    AppendLog(wuaResult.Message, wuaResult.Success ? LogLevel.Success : LogLevel.Error);
                    if (wuaResult.RestartRequired)
                    {
                        AppendLog(L.Get("msg.restartNeeded"), LogLevel.Warning);
                    }
                    bw.ReportProgress(100, L.Get("progress.done"));
                    return;
                }

                // A source ending in ".MSU" in any case keeps ".msu", and anything else gets
                // ".exe". With KbNumber "1234567" the target is KB1234567_ plus the branch and the
                // extension, inside a NemesIISHotFix folder under the temp path. DoFix stops
                // earlier on an empty KB number, so the "patch" fallback is not reached from
                // there.
                var tempRoot = Path.Combine(Path.GetTempPath(), "NemesIISHotFix");
                string ext = source.EndsWith(".msu", StringComparison.OrdinalIgnoreCase) ? ".msu" : ".exe";
                string localPath = Path.Combine(tempRoot, "KB" + (plan.KbNumber ?? "patch") + "_" + plan.Branch + ext);

                // A new FixService is created for each run, with the shared downloader and a fresh
                // SystemProcessRunner.
                var fix = new FixService(_downloader, new SystemProcessRunner());

                bw.ReportProgress(5, L.Get("progress.acquire"));
                // Acquire receives the raw source text and the target path. On failure the message
                // is logged and the method returns with the bar left at 5.
                var acq = fix.Acquire(source, localPath, null);
                AppendLog(acq.Message, acq.Success ? LogLevel.Info : LogLevel.Error);
                if (!acq.Success)
                {
                    return;
                }

                bw.ReportProgress(30, L.Get("progress.verifySig"));
                // The signature check runs on the acquired file, and any result that is not Valid
                // stops the run before installation. The signer name is appended to the log only
                // when present.
                var sig = fix.VerifySignature(acq.LocalPath);
                AppendLog(
                    L.Get("msg.sigPrefix") + sig.Message
                    + (sig.SignerName != null ? L.Get("msg.signer") + sig.SignerName : ""),
                    sig.Valid ? LogLevel.Success : LogLevel.Error);
                if (!sig.Valid)
                {
                    AppendLog(L.Get("msg.sigAborted"), LogLevel.Error);
                    return;
                }

                bw.ReportProgress(55, L.Get("progress.installSilent"));
                // Installation uses the plan's PackageKind with true as the third argument. A
                // failure ends the run with the bar at 55.
                var inst = fix.Install(acq.LocalPath, plan.PackageKind, true);
                AppendLog(inst.Message, inst.Success ? LogLevel.Success : LogLevel.Error);
                if (!inst.Success)
                {
                    return;
                }

                bw.ReportProgress(90, L.Get("progress.waitVerify"));
                // A required restart is only reported in the log; nothing here restarts the
                // machine.
                if (inst.RestartRequired)
                {
                    AppendLog(L.Get("msg.restartNeeded"), LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught and logged here, so the final 100 report still runs and
                // RunWorkerCompleted sees no error.
                AppendLog(L.Get("msg.fixException") + ex.Message, LogLevel.Error);
            }
            bw.ReportProgress(100, L.Get("progress.done"));
        }

        // -------- 提权 / 报告 / 日志 --------

        private void RestartAsAdmin()
        {
            try
            {
                // UseShellExecute with the runas verb starts the same executable elevated.
                // Application.Exit runs only if the start succeeded; a refused elevation prompt
                // throws and keeps this instance open with an error box.
                var psi = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    UseShellExecute = true,
                    Verb = "runas",
                };
                Process.Start(psi);
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L.Get("msg.elevateFail") + ex.Message,
                    L.Get("msg.error"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void ExportReport()
        {
            // Export needs a scan, and the text written is regenerated from _snapshot rather than
            // copied from the report box.
            if (_snapshot == null)
            {
                MessageBox.Show(L.Get("msg.scanFirst"));
                return;
            }
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = L.Get("dlg.export.title");
                sfd.Filter = L.Get("dlg.export.filter");
                // The suggested name ends with the time as yyyyMMdd-HHmm. For example, a save at
                // 14:05 ends in "-1405.txt" after the date digits.
                sfd.FileName = L.Get("dlg.export.prefix") + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt";
                if (sfd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // File.WriteAllText with Encoding.UTF8 writes a UTF-8 byte order mark and
                    // replaces any existing file at that path.
                    File.WriteAllText(sfd.FileName, ReportGenerator.Generate(_snapshot), System.Text.Encoding.UTF8);
                    AppendLog(L.Get("msg.exported") + sfd.FileName, LogLevel.Success);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(L.Get("msg.exportFail") + ex.Message);
                }
            }
        }

        private void AppendLog(string message, LogLevel level)
        {
            // Calls from the worker thread are re-posted with BeginInvoke and return at once.
            // Queued calls run in order on the UI thread, so log order is kept, but each timestamp
            // records when the UI thread handles the line.
            if (_txtLog.InvokeRequired)
            {
                _txtLog.BeginInvoke(new Action(() => AppendLog(message, level)));
                return;
            }
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message;
            // Every line is stored in _logLines before display so RebuildUi can refill the box.
            // The list grows for the life of the window.
            _logLines.Add(line);
            _txtLog.AppendText(line + "\r\n");
            // Moving the caret to the end and scrolling keeps the newest line visible.
            _txtLog.SelectionStart = _txtLog.Text.Length;
            _txtLog.ScrollToCaret();
        }

        internal sealed class LogItem
        {
        }
    }
}
