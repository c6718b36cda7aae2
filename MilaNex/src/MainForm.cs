/*
 * Runs the main window, which has two views: a measure view that edits test profiles and starts a
 * share test, and a history view that charts and tabulates stored results. StartRun checks the
 * target and takes the lock from ShareTest.TryLock, then runs ShareTest on a pool thread. Progress
 * and the final RunResult are sent back with BeginInvoke to OnProgress and Finished, and Finished
 * reloads the history and shows the result. Three flags are shared across the handlers: _applying
 * mutes change events while code writes into controls, _loading holds back history work until the
 * window is shown, and _busy gates runs, reloads and the status spinner. Log lines reach the log
 * box through a concurrent queue that a 250 ms UI timer drains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MilaNex.Core;
using MilaNex.Ui;

namespace MilaNex
{
    /// <summary>
    /// Keeps all window state in fields. Apart from the worker lambda in StartRun and the Log.Line
    /// and Progress handlers, which only enqueue or BeginInvoke, every method here runs on the UI
    /// thread.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Settings read in this form include the keys Lang, Theme, Profile, ShowLog and Verbose;
        /// each change is followed by an explicit Save.
        /// </summary>
        private readonly AppSettings _cfg = AppSettings.Load();
        /// <summary>
        /// Loaded once at construction. The list is edited in place and written back with
        /// ProfileStore.Save after each add, rename, update or delete.
        /// </summary>
        private readonly List<TestProfile> _profiles = ProfileStore.Load();
        /// <summary>
        /// Each item pairs a log level with its text. The Log.Line handler only enqueues, so the
        /// text box is touched only in FlushLog.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<LogLevel, string>> _logQueue = new ConcurrentQueue<Tuple<LogLevel, string>>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so FlushLog can write to _txtLog directly
        /// every 250 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer _logTimer = new System.Windows.Forms.Timer { Interval = 250 };

        /// <summary>
        /// Restyle paints every control in this list with Theme.Surface. Controls in neither list
        /// keep the colours they set themselves.
        /// </summary>
        private readonly List<Control> _onSurface = new List<Control>();
        /// <summary>
        /// Restyle paints every control in this list, and the form itself, with Theme.Bg.
        /// </summary>
        private readonly List<Control> _onBg = new List<Control>();
        /// <summary>
        /// Read once. When it is false, the spreadsheet toggle unchecks itself on click, and a
        /// saved Excel flag is masked in SelectProfile and IsModified.
        /// </summary>
        private readonly bool _excelInstalled = ExcelProbe.Installed;

        /// <summary>
        /// The profile whose values are on screen. IsModified compares the controls against it, and
        /// SaveActiveProfile writes into it.
        /// </summary>
        private TestProfile _active;
        /// <summary>
        /// A new source is created per run. The stop button, Esc and closing the window cancel it;
        /// the token is captured before the worker starts.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True from StartRun until Finished. While set it blocks a second run and Activated
        /// reloads, keeps ShowLatestForActive from replacing the live tiles, and makes the status
        /// bar draw a spinner.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stays true until the Shown handler. Until then ApplyTexts and SelectProfile skip the
        /// history and result refresh, and Activated does nothing.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Set while code writes into controls, so that OnSettingsChanged and the profile filter's
        /// SelectedIndexChanged ignore the writes they cause.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Read by the status bar's Paint handler. SetStatus changes both this and _statusTone and
        /// then invalidates the bar.
        /// </summary>
        private string _status = "";
        /// <summary>
        /// "review" and "blocking" pick those theme colours; any other tone draws the Ok colour.
        /// </summary>
        private string _statusTone = "ok";
        /// <summary>
        /// The result currently on the tiles. CopySummary copies it, and ApplyTexts redraws it
        /// after a language switch.
        /// </summary>
        private RunResult _shown;
        /// <summary>
        /// Every stored record, replaced wholesale by ReloadHistory. Tiles, the schedule caption
        /// and both history grids read from it.
        /// </summary>
        private List<RunRecord> _history = new List<RunRecord>();

        /// <summary>
        /// Both logo variants are loaded up front. The brand Paint handler picks one by Theme.Dark
        /// and skips drawing when it is null.
        /// </summary>
        private readonly Image _logoDark = Theme.Logo(true);
        private readonly Image _logoLight = Theme.Logo(false);

        private TableLayoutPanel _root;
        private Panel _brand;
        private Panel _statusBar;
        private Panel _content;

        // chrome
        private IconButton _btnTheme, _btnLog;
        private Chip _chipLang;
        private Chip _viewMeasure, _viewHistory;
        private Notice _notice;

        // --- view 1: measure ------------------------------------------------
        private TableLayoutPanel _measureView;
        private Card _targetCard;
        private TableLayoutPanel _targetBody;
        private FlowLayoutPanel _profileRow;
        private ContextMenuStrip _profileMenu;
        private IconButton _btnAddProfile, _btnSaveProfile;
        private ComboBox _cbPath;
        private IconButton _btnBrowse, _btnExcel, _btnMeasure, _btnStop;
        private NumberBox _numLarge, _numCount, _numSmallKb, _numThreads, _numDoc, _numHours;
        private Caption _capLarge, _capSmall, _capX, _capThreads, _capDoc, _capMb, _capKb, _capKb2,
                        _capWrites, _capSched, _capSchedInfo;
        private Chip _presetQuick, _presetStd, _presetFull;
        private Chip _schedNone, _schedHours, _schedDaily;
        private TextBox _txtTime;
        private ScheduleMode _schedule;

        private SplitContainer _split;
        private Card _resultsCard, _logCard;
        private StepStrip _steps;
        private FlowLayoutPanel _tiles;
        private Label _context, _empty;
        private IconButton _btnCopy;
        private TextBox _txtLog;
        private IconButton _btnVerbose, _btnCopyLog, _btnOpenLogs, _btnClearLog;
        private readonly Dictionary<string, MetricTile> _tileByKey = new Dictionary<string, MetricTile>();

        // --- view 2: history ------------------------------------------------
        private Card _historyCard;
        private ThemedCombo _cbProfile;
        private Chip[] _periodChips;
        /// <summary>
        /// Each index matches _periodChips and the period_ keys in ApplyTexts. A value of 0 means
        /// no time limit, because the filters apply a date cut only when _period is above zero.
        /// </summary>
        private static readonly int[] PeriodDays = { 1, 7, 30, 90, 0 };
        /// <summary>
        /// Starts at 30 days, which must be one of PeriodDays so that a chip shows as on.
        /// </summary>
        private int _period = 30;
        private FlowLayoutPanel _metricRow;
        private List<Chip> _metricChips = new List<Chip>();
        private TimeChart _timeChart;
        private HourChart _hourChart;
        private Grid _statsGrid, _runsGrid;
        private IconButton _btnExport, _btnFolder, _btnReload;
        /// <summary>
        /// The metric charted in history. Tile clicks, metric chips and stats-row clicks replace
        /// it.
        /// </summary>
        private MetricDef _metric = Metrics.ByKey["large_read_mbs"];
        /// <summary>
        /// The newest results file write time seen at the last reload. Activated reloads only when
        /// files on disk are newer.
        /// </summary>
        private DateTime _historyStamp;
        // profile id/name and target of the run in progress -- progress ticks must not
        // read shared UI state from the background thread
        private string _runProfile = "", _runTarget = "";
        /// <summary>
        /// Maps a progress step to the tile that shows its live readout. Steps that are not listed
        /// here get no live text.
        /// </summary>
        private static readonly Dictionary<string, string> StepTile = new Dictionary<string, string>
        {
            { "large_write",  "large_write_mbs"  },
            { "large_read",   "large_read_mbs"   },
            { "small_write",  "small_write_fps"  },
            { "small_read",   "small_read_fps"   },
        };

        /// <summary>
        /// Shorthand for Theme.S, which every pixel size, padding and margin in the form passes
        /// through.
        /// </summary>
        private static int S(int v) { return Theme.S(v); }
        /// <summary>
        /// Checked once in the Shown handler, where it takes precedence over MeasureNow.
        /// </summary>
        public bool StartOnHistory { get; set; }
        // --measure: start a run as soon as the window is shown and close when
        // it's done
        public bool MeasureNow { get; set; }

        /// <summary>
        /// The order matters. Language and theme are set before any control is built, because the
        /// controls read Theme fonts. EnsureProfile runs before SelectProfile so that the fallback
        /// profile exists, and texts and colours are applied last, once every control exists.
        /// </summary>
        public MainForm()
        {
            // Only a stored "en" selects English; an empty or any other value leaves the other
            // language.
            Strings.English = _cfg.Get("Lang", "") == "en";
            // Dark unless the stored value is exactly "light".
            Theme.Set(_cfg.Get("Theme", "dark") != "light");

            Text = "BELSAVEL Share Speed";
            // the taskbar entry and Alt+Tab use the window icon; the exe icon is
            // only used by the executable at rest
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Font = Theme.Font;
            // Sizes are given through S rather than through form autoscaling.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(S(1240), S(900));
            MinimumSize = new Size(S(1000), S(700));
            KeyPreview = true;

            BuildUi();
            EnsureProfile();
            RebuildProfileChips();
            // Reopens the profile saved under Profile by exact name. EnsureProfile has guaranteed
            // at least one profile, so the fallback is never null.
            SelectProfile(_profiles.FirstOrDefault(p => p.Name == _cfg.Get("Profile", ""))
                          ?? _profiles.FirstOrDefault());
            ApplyTexts();
            Restyle();

            // seed with what this session logged before the window existed
            foreach (var line in Log.SessionText().Split(new[] { Environment.NewLine },
                                                        StringSplitOptions.RemoveEmptyEntries))
                _logQueue.Enqueue(Tuple.Create(line.Contains(" DBG ") ? LogLevel.Debug : LogLevel.Info, line));
            // The handler stays cheap: it only enqueues the level and text.
            Log.Line += (l, x) => _logQueue.Enqueue(Tuple.Create(l, x));
            _logTimer.Tick += FlushLog;
            _logTimer.Start();

            // The title bar and scrollbar theming need window handles, so they run when the handle
            // exists.
            HandleCreated += (s, e) =>
            {
                Theme.TitleBar(this);
                Theme.Scrollbars(_txtLog);
                Theme.Scrollbars(_tiles);
            };
            // The splitter is placed only here, once the final height is known. For example, a
            // split height of 600 gives max(200, 360) = 360, and a height of 400 gives max(200,
            // 160) = 200, shown in unscaled units.
            Shown += (s, e) =>
            {
                _split.SplitterDistance = Math.Max(S(200), _split.Height - S(240));
                ShowLog(_cfg.GetBool("ShowLog", false));
                // From here on, SelectProfile and ApplyTexts also refresh the history and the
                // shown result.
                _loading = false;
                ReloadHistory();
                ShowLatestForActive();
                UpdateScheduleInfo();
                SetStatus(Strings.Get("ready"), "ok");
                // The history view wins when both start flags are set; MeasureNow then never
                // starts a run.
                if (StartOnHistory) ShowView(history: true);
                else if (MeasureNow) StartRun();
            };
            Resize += (s, e) => FitTargetCard();

            // another instance (or a scheduled task) may have written results
            Activated += (s, e) =>
            {
                // Comparing file timestamps keeps the check cheap, so the window reloads only when
                // some results file was written after the last reload.
                if (_loading || _busy || ResultsStamp() <= _historyStamp) return;
                ReloadHistory();
                ShowLatestForActive();
                RenderHistory();
                UpdateScheduleInfo();
            };
            // FormClosing may wait for a running test before the settings are saved.
            FormClosing += OnClosing;
            KeyDown += OnKey;
            // Theme.Changed restyles the whole form, so theme switches need no other handling
            // here.
            Theme.Changed += Restyle;
        }

        // --- construction ----------------------------------------------------

        private void BuildUi()
        {
            // The layout has four rows: the header and the notice size to content, the view area
            // takes all remaining height, and the status bar sits at the bottom.
            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                Padding = new Padding(S(16), S(10), S(16), S(6)),
            };
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _onBg.Add(_root);

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 4,
                Margin = new Padding(0, 0, 0, S(10)),
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // A fixed-size panel painted by hand: the logo, a separator, the title and the
            // version.
            _brand = new Panel { Size = new Size(S(330), S(40)), Margin = new Padding(0) };
            _brand.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                var logo = Theme.Dark ? _logoDark : _logoLight;
                int x = 0;
                if (logo != null)
                {
                    int h = S(34);
                    // Scales the logo to a height of S(34) while keeping its aspect ratio. For
                    // example, a 200×100 logo becomes 68 wide at a height of 34.
                    int w = logo.Width * h / logo.Height;
                    g.DrawImage(logo, new Rectangle(0, (_brand.Height - h) / 2, w, h));
                    // The separator sits S(14) right of the logo, and the title starts another
                    // S(14) beyond it. Without a logo, the title starts at x = 0.
                    x = w + S(14);
                    using (var pen = new Pen(Theme.BorderStrong))
                        g.DrawLine(pen, x, S(8), x, _brand.Height - S(8));
                    x += S(14);
                }
                TextRenderer.DrawText(g, "Share Speed", Theme.FontTitle, new Point(x, S(7)),
                                      Theme.Text, TextFormatFlags.NoPadding);
                // The title is measured so that the version can follow it with a gap of S(6).
                int nameW = TextRenderer.MeasureText("Share Speed", Theme.FontTitle).Width;
                TextRenderer.DrawText(g, Log.AppVersion, Theme.FontSmall, new Point(x + nameW + S(6), S(11)),
                                      Theme.TextFaint, TextFormatFlags.NoPadding);
            };

            var views = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(S(10), S(1), 0, 0),
            };
            // The two view switches; ShowView keeps exactly one of them on.
            _viewMeasure = new Chip("", "gauge") { Height = S(32), On = true };
            _viewHistory = new Chip("", "chart") { Height = S(32) };
            _viewMeasure.Click += (s, e) => ShowView(history: false);
            _viewHistory.Click += (s, e) => ShowView(history: true);
            views.Controls.AddRange(new Control[] { _viewMeasure, _viewHistory });

            var tools = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            _btnTheme = new IconButton("sun", null);
            _btnTheme.Click += (s, e) =>
            {
                // Restyle is already subscribed to Theme.Changed, so this handler only flips the
                // theme and persists the choice.
                Theme.Set(!Theme.Dark);
                _cfg.Set("Theme", Theme.Dark ? "dark" : "light"); _cfg.Save();
            };
            _chipLang = new Chip("LT", null)
            {
                Height = S(32), Margin = new Padding(S(4), S(3), S(4), S(3)),
            };
            _chipLang.Click += (s, e) =>
            {
                // Flips the language, stores "en" or "lt", and re-applies every text and tooltip.
                Strings.English = !Strings.English;
                _cfg.Set("Lang", Strings.English ? "en" : "lt"); _cfg.Save();
                ApplyTexts();
            };
            _btnLog = new IconButton("journal", null) { Toggle = true };
            // The toggle state is persisted, and the Shown handler restores it with ShowLog.
            _btnLog.Click += (s, e) => { ShowLog(_btnLog.Checked); _cfg.Set("ShowLog", _btnLog.Checked); _cfg.Save(); };
            tools.Controls.AddRange(new Control[] { _btnTheme, _chipLang, _btnLog });

            header.Controls.Add(_brand, 0, 0);
            header.Controls.Add(views, 1, 0);
            header.Controls.Add(tools, 3, 0);
            // Header pieces that sit on the page background and need Bg on every restyle.
            _onBg.AddRange(new Control[] { header, tools, _brand, views });

            // Row 1 of _root. Say shows every message here.
            _notice = new Notice { Dock = DockStyle.Fill };

            // one view at a time -- the graphs need the whole width and
            // measuring needs none of them
            _content = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            _onBg.Add(_content);
            BuildMeasureView();
            BuildHistoryView();
            _content.Controls.Add(_measureView);
            // Both views are added to the same panel, and only Visible decides which one shows.
            _content.Controls.Add(_historyCard);
            _historyCard.Visible = false;

            _statusBar = new Panel
            {
                Dock = DockStyle.Fill, Height = S(26), Margin = new Padding(0, S(6), 0, 0),
            };
            // While _busy is set, a spinner is drawn; otherwise a dot in the tone colour. The text
            // is clipped with an ellipsis to fit the bar.
            _statusBar.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var c = _statusTone == "review" ? Theme.Review : _statusTone == "blocking" ? Theme.Blocking : Theme.Ok;
                if (_busy)
                    ScanBeam.Spinner(g, new RectangleF(S(1), _statusBar.Height / 2f - S(5), S(10), S(10)), Theme.Accent);
                else
                    using (var b = new SolidBrush(c)) g.FillEllipse(b, S(2), _statusBar.Height / 2 - S(4), S(8), S(8));
                TextRenderer.DrawText(g, _status, Theme.FontSmall,
                    new Rectangle(S(16), 0, _statusBar.Width - S(16), _statusBar.Height),
                    Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };
            _onBg.Add(_statusBar);

            _root.Controls.Add(header, 0, 0);
            _root.Controls.Add(_notice, 0, 1);
            _root.Controls.Add(_content, 0, 2);
            _root.Controls.Add(_statusBar, 0, 3);
            Controls.Add(_root);
        }

        /// <summary>
        /// Builds a non-wrapping row for the target card. Each call returns a new panel, because a
        /// control can sit in only one parent.
        /// </summary>
        private static FlowLayoutPanel Row()
        {
            return new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, S(4)),
                Dock = DockStyle.Fill,
            };
        }

        // --- measure view -----------------------------------------------------

        private void BuildMeasureView()
        {
            // Row 0, the target card, has an absolute height that FitTargetCard keeps matched to
            // its content; row 1 takes the rest.
            _measureView = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                Margin = new Padding(0), Padding = new Padding(0),
            };
            // The starting height only; FitTargetCard replaces it as soon as sizes are known.
            _measureView.RowStyles.Add(new RowStyle(SizeType.Absolute, S(260)));  // target card
            _measureView.RowStyles.Add(new RowStyle(SizeType.Percent, 100));      // results + log
            _onBg.Add(_measureView);

            // ---------------- target -------------------------------------
            _targetCard = new Card(""){ Dock = DockStyle.Fill };
            _btnMeasure = new IconButton("play", null) { Primary = true, ButtonHeight = S(36) };
            _btnMeasure.Click += (s, e) => StartRun();
            _btnStop = new IconButton("x", null) { ButtonHeight = S(36), Enabled = false };
            // Cancelling only signals the token; the run stops when ShareTest checks it. The
            // button is disabled so that it cannot be pressed again, and Finished resets it.
            _btnStop.Click += (s, e) => { if (_cts != null) _cts.Cancel(); _btnStop.Enabled = false; };
            _targetCard.Actions.Controls.AddRange(new Control[] { _btnStop, _btnMeasure });

            // one workspace: profile + where + what to write + schedule
            _targetBody = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 4,
                Margin = new Padding(0),
            };
            // Every row sizes to its content, so the body height is the sum of the four rows that
            // FitTargetCard reads.
            for (int i = 0; i < 4; i++) _targetBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // row 1 -- profiles
            _profileRow = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, S(4)),
                Dock = DockStyle.Fill,
            };
            _btnAddProfile = new IconButton("plus", null) { ButtonHeight = S(30) };
            _btnAddProfile.Click += (s, e) => AddProfile();
            _btnSaveProfile = new IconButton("save", null) { ButtonHeight = S(30) };
            _btnSaveProfile.Click += (s, e) => SaveActiveProfile(announce: true);

            // row 2 -- where
            var r1 = Row();
            _cbPath = new ComboBox
            {
                Width = S(560), DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat,
                Font = new Font(Theme.Font.FontFamily, 10.5f), Margin = new Padding(3, S(4), 3, 3),
            };
            // Suggestions are rebuilt each time the list opens, so newly mapped drives and profile
            // targets show up.
            _cbPath.DropDown += (s, e) => FillPathChoices();
            // Typing marks the profile modified and updates the write estimate; while _applying is
            // set, this does nothing.
            _cbPath.TextChanged += (s, e) => OnSettingsChanged();
            _btnBrowse = new IconButton("folder", null);
            _btnBrowse.Click += (s, e) => Browse();
            _capWrites = new Caption();
            r1.Controls.AddRange(new Control[] { _cbPath, _btnBrowse, _capWrites });

            // row 3 -- what to write
            var r2 = Row();
            _capLarge = new Caption(); _numLarge = new NumberBox(0, 100000, 76);
            _capMb = new Caption(); _capSmall = new Caption();
            _numCount = new NumberBox(0, 100000, 76);
            _capX = new Caption { Text = "×" };
            _numSmallKb = new NumberBox(1, 102400, 66);
            _capKb = new Caption(); _capThreads = new Caption();
            _numThreads = new NumberBox(1, 16, 52);
            _capDoc = new Caption(); _numDoc = new NumberBox(0, 102400, 70); _capKb2 = new Caption();
            _btnExcel = new IconButton("sheet", null) { Toggle = true, Margin = new Padding(S(6), 3, 3, 3) };
            // When the probe found nothing, the toggle is reset right after the click, so
            // CurrentOptions never reports Excel on that machine.
            _btnExcel.Click += (s, e) => { if (!_excelInstalled) _btnExcel.Checked = false; OnSettingsChanged(); };
            // Every number box goes through OnSettingsChanged, so modified marking and the write
            // estimate follow any edit.
            foreach (var n in new[] { _numLarge, _numCount, _numSmallKb, _numThreads, _numDoc })
                n.ValueChanged += (s, e) => OnSettingsChanged();
            _presetQuick = new Chip("", null); _presetStd = new Chip("", null); _presetFull = new Chip("", null);
            // The arguments are large MB, small file count, small file KB and threads; the
            // document size and the spreadsheet toggle are left as they are.
            _presetQuick.Click += (s, e) => Preset(20, 50, 100, 1);
            _presetStd.Click += (s, e) => Preset(100, 100, 100, 1);
            _presetFull.Click += (s, e) => Preset(1024, 1000, 100, 4);
            _presetQuick.Margin = new Padding(S(16), 3, 3, 3);
            r2.Controls.AddRange(new Control[] { _capLarge, _numLarge, _capMb, _capSmall, _numCount, _capX,
                _numSmallKb, _capKb, _capThreads, _numThreads, _capDoc, _numDoc, _capKb2,
                _btnExcel, _presetQuick, _presetStd, _presetFull });

            // row 4 -- schedule
            var r3 = Row();
            _capSched = new Caption { Margin = new Padding(S(2), S(10), S(6), 0) };
            _schedNone = new Chip("", "x"); _schedHours = new Chip("", "clock"); _schedDaily = new Chip("", "calendar");
            _schedNone.Click += (s, e) => SetSchedule(ScheduleMode.None);
            _schedHours.Click += (s, e) => SetSchedule(ScheduleMode.EveryHours);
            _schedDaily.Click += (s, e) => SetSchedule(ScheduleMode.Daily);
            _numHours = new NumberBox(1, 168, 52);
            _numHours.ValueChanged += (s, e) => OnSettingsChanged();
            // The five-character limit fits an HH:mm entry. CurrentTime normalises whatever is
            // typed.
            _txtTime = new TextBox
            {
                Width = S(60), BorderStyle = BorderStyle.FixedSingle, Font = Theme.Font,
                Margin = new Padding(3, S(5), 3, 3), TextAlign = HorizontalAlignment.Center, MaxLength = 5,
            };
            _txtTime.TextChanged += (s, e) => OnSettingsChanged();
            _capSchedInfo = new Caption { Margin = new Padding(S(10), S(10), 0, 0) };
            r3.Controls.AddRange(new Control[] { _capSched, _schedNone, _schedHours, _numHours, _schedDaily,
                _txtTime, _capSchedInfo });

            _targetBody.Controls.Add(_profileRow, 0, 0);
            _targetBody.Controls.Add(r1, 0, 1);
            _targetBody.Controls.Add(r2, 0, 2);
            _targetBody.Controls.Add(r3, 0, 3);
            _targetCard.Body.Controls.Add(_targetBody);
            // Both the card body and the content resize the card, so a wrapping profile row or a
            // window resize both refit it.
            _targetCard.Body.SizeChanged += (s, e) => FitTargetCard();
            _targetBody.SizeChanged += (s, e) => FitTargetCard();
            // Target rows that must take the surface colour on restyle.
            _onSurface.AddRange(new Control[] { _targetBody, _profileRow, r1, r2, r3 });

            // ---------------- results + log -------------------------------
            _resultsCard = new Card("") { Dock = DockStyle.Fill, Margin = new Padding(0) };
            // The copy button sits in the results card's header and copies the displayed result.
            _btnCopy = Act(_resultsCard, "copy",  (s, e) => CopySummary());
            var results = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                                                 Margin = new Padding(0) };
            results.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            results.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            results.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _steps = new StepStrip { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, S(6)) };

            _tiles = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Margin = new Padding(0),
            };
            _tiles.HandleCreated += (s, e) => Theme.Scrollbars(_tiles);
            // One tile per headline metric, indexed by key for progress updates. Clicking a tile
            // selects its metric and opens the history view on it.
            foreach (var m in Metrics.All.Where(x => x.Headline))
            {
                var tile = new MetricTile(m);
                tile.Click += (s, e) => { _metric = m; ShowView(history: true); };
                _tileByKey[m.Key] = tile;
                _tiles.Controls.Add(tile);
            }
            _empty = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Visible = false,
            };
            _context = new Label
            {
                AutoSize = true, Font = Theme.FontSmall, Margin = new Padding(S(4), S(6), 0, 0),
                MaximumSize = new Size(S(1400), 0),
            };
            results.Controls.Add(_steps, 0, 0);
            results.Controls.Add(_tiles, 0, 1);
            results.Controls.Add(_context, 0, 2);
            _resultsCard.Body.Controls.Add(results);
            _onSurface.AddRange(new Control[] { results, _tiles });

            _logCard = new Card("") { Dock = DockStyle.Fill, Margin = new Padding(0) };
            // Only the setting is stored here. FlushLog reads the toggle on every tick, so the
            // change affects only lines that have not been dequeued yet.
            _btnVerbose = Act(_logCard, "eye", (s, e) =>
            {
                _cfg.Set("Verbose", _btnVerbose.Checked); _cfg.Save();
            });
            // The toggle is restored from the settings. Lines that were already dropped while it
            // was off do not come back.
            _btnVerbose.Toggle = true; _btnVerbose.Checked = _cfg.GetBool("Verbose", false);
            _btnCopyLog = Act(_logCard, "copy", (s, e) =>
            {
                // Copies the whole session log from Log, not the text box, so a cleared or trimmed
                // box still copies everything.
                Clipboard.SetText(Log.SessionText());
                Say("ok", "check-circle", Strings.Get("copied"), 4);
            });
            _btnOpenLogs = Act(_logCard, "folder", (s, e) => OpenFolder(Log.Directory));
            // Clears only the text box; the session log stays intact.
            _btnClearLog = Act(_logCard, "x", (s, e) => _txtLog.Clear());
            _txtLog = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, BorderStyle = BorderStyle.None, Font = Theme.FontMono,
            };
            _txtLog.HandleCreated += (s, e) => Theme.Scrollbars(_txtLog);
            _logCard.Body.Padding = new Padding(S(12), S(8), S(4), S(4));
            _logCard.Body.Controls.Add(_txtLog);

            // The log panel is fixed, so resizing the window grows or shrinks only the results
            // above it.
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = S(12),
                FixedPanel = FixedPanel.Panel2, Margin = new Padding(0),
            };
            _split.Panel1.Controls.Add(_resultsCard);
            _split.Panel2.Controls.Add(_logCard);
            _onBg.AddRange(new Control[] { _split, _split.Panel1, _split.Panel2 });

            _measureView.Controls.Add(_targetCard, 0, 0);
            _measureView.Controls.Add(_split, 0, 1);
        }

        // --- history view -----------------------------------------------------

        private void BuildHistoryView()
        {
            _historyCard = new Card("") { Dock = DockStyle.Fill, Margin = new Padding(0) };
            _cbProfile = new ThemedCombo { Width = S(220) };
            // Programmatic fills run under _applying; only a user's choice re-renders.
            _cbProfile.SelectedIndexChanged += (s, e) => { if (!_applying) RenderHistory(); };
            _historyCard.Actions.Controls.Add(_cbProfile);
            // One chip per PeriodDays entry, in the same order, so that index i matches both
            // arrays.
            _periodChips = PeriodDays.Select(d => new Chip("", null) { Height = S(30) }).ToArray();
            for (int i = 0; i < _periodChips.Length; i++)
            {
                // A fresh local per iteration gives each click handler its own day count.
                int days = PeriodDays[i];
                _periodChips[i].Click += (s, e) => { _period = days; RenderHistory(); };
                _historyCard.Actions.Controls.Add(_periodChips[i]);
            }
            _historyCard.Actions.Controls.Add(Gap());
            // Reloads from disk and redraws, for results written by another process.
            _btnReload = Act(_historyCard, "refresh", (s, e) => { ReloadHistory(); RenderHistory(); });
            _btnExport = Act(_historyCard, "download", (s, e) => Export());
            _btnFolder = Act(_historyCard, "folder", (s, e) =>
            {
                // The folder is created first, so the folder window opens even before any result
                // exists.
                Directory.CreateDirectory(ResultStore.Folder);
                OpenFolder(ResultStore.Folder);
            });

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0),
            };
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Percent rows split what remains after the metric chips: charts get 52 and tables 48.
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 52));   // chart fills ~half
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 48));   // stats

            _metricRow = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, S(8)),
            };
            // Chips cover the headline metrics plus three extra keys. The stats table lists
            // ping_loss_pct as well, so that metric can be picked from its table row but has no
            // chip.
            foreach (var m in Metrics.All.Where(x => x.Headline || x.Key == "ping_jitter_ms" || x.Key == "tcp_ms" || x.Key == "small_delete_fps"))
            {
                var chip = new Chip("", null) { Tag = m, Height = S(28) };
                // The chip's Tag holds its MetricDef, which becomes the charted metric.
                chip.Click += (s, e) => { _metric = (MetricDef)((Chip)s).Tag; RenderHistory(); };
                _metricChips.Add(chip); _metricRow.Controls.Add(chip);
            }

            var charts = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 0, 0, S(10)),
            };
            // The time chart takes 62 percent of the width and the hour chart takes the rest.
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            _timeChart = new TimeChart { Dock = DockStyle.Fill, Margin = new Padding(0, 0, S(16), 0) };
            _hourChart = new HourChart { Dock = DockStyle.Fill, Margin = new Padding(0) };
            charts.Controls.Add(_timeChart, 0, 0);
            charts.Controls.Add(_hourChart, 1, 0);

            var tables = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
            tables.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            tables.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            _statsGrid = new Grid
            {
                Dock = DockStyle.Fill, Margin = new Padding(0, 0, S(16), 0),
                Widths = new[] { .35f, .11f, .11f, .11f, .11f, .13f, .08f },
                AlignRight = new[] { false, true, true, true, true, true, true },
            };
            // Tags holds the object passed as the third argument to Add, which is the row's
            // MetricDef. Rows carrying anything else are ignored.
            _statsGrid.RowClick += i =>
            {
                var m = _statsGrid.Tags[i] as MetricDef;
                if (m != null) { _metric = m; RenderHistory(); }
            };
            _runsGrid = new Grid
            {
                Dock = DockStyle.Fill, Margin = new Padding(0),
                Widths = new[] { .21f, .15f, .10f, .10f, .10f, .09f, .10f, .15f },
                AlignRight = new[] { false, false, false, true, true, true, true, false },
            };
            tables.Controls.Add(_statsGrid, 0, 0);
            tables.Controls.Add(_runsGrid, 1, 0);

            body.Controls.Add(_metricRow, 0, 0);
            body.Controls.Add(charts, 0, 1);
            body.Controls.Add(tables, 0, 2);
            _historyCard.Body.Controls.Add(body);
            _onSurface.AddRange(new Control[] { body, _metricRow, charts, tables });
        }

        /// <summary>
        /// An empty fixed-size panel that separates the period chips from the action buttons.
        /// </summary>
        private static Control Gap()
        {
            return new Panel { Width = S(10), Height = S(30), Margin = new Padding(0) };
        }

        /// <summary>
        /// Creates an icon button with its click handler, appends it to the card's action area, and
        /// returns it so the caller can set tooltips or toggle state.
        /// </summary>
        private IconButton Act(Card card, string icon, EventHandler click)
        {
            var b = new IconButton(icon, null);
            b.Click += click;
            card.Actions.Controls.Add(b);
            return b;
        }

        // the target card wraps its content exactly: a wrapping profile row grows
        // the body and the fixed card has to follow
        private void FitTargetCard()
        {
            // Resize and size events can fire while the form is still being built, before these
            // fields exist.
            if (_targetCard == null || _measureView == null) return;
            // The row heights are the body's real content height. Taking the larger of that and
            // the body's own height covers both growth and an in-progress layout. For example, a
            // head of 40, rows summing to 132, and a padding of 16 give 40 + 132 + 16 + 4 = 192.
            int bodyH = _targetBody.GetRowHeights().Sum();
            int want = _targetCard.HeadHeight
                     + Math.Max(bodyH, _targetBody.Height)
                     + _targetCard.Body.Padding.Vertical + S(4);
            // Skipping changes of one pixel or less keeps the layout triggered by the write from
            // re-entering this method over and over.
            if (Math.Abs(_measureView.RowStyles[0].Height - want) > 1)
                _measureView.RowStyles[0].Height = want;
        }

        // --- switching views --------------------------------------------------

        private void ShowView(bool history)
        {
            // Flips both chips and both panels together, so only one view is ever visible.
            _viewMeasure.On = !history;
            _viewHistory.On = history;
            _measureView.Visible = !history;
            _historyCard.Visible = history;
            if (history)
            {
                // the history is about what you measured -- open it on the
                // profile on screen so it does not have to be reselected
                if (_active != null)
                {
                    // Selecting the item under _applying keeps the combo from rendering;
                    // RenderHistory below then runs once.
                    _applying = true;
                    foreach (var it in _cbProfile.Items)
                        if (it as string == _active.Name) _cbProfile.SelectedItem = it;
                    _applying = false;
                }
                RenderHistory();
            }
        }

        private void ShowLog(bool on)
        {
            // The toggle button mirrors the state even when the call comes from code, such as the
            // Details button.
            _btnLog.Checked = on;
            _split.Panel2Collapsed = !on;
        }

        // --- texts and theme --------------------------------------------------

        private void ApplyTexts()
        {
            // Sets every caption and tooltip from Strings for the current language. The tail
            // rebuilds the profile chips and the derived captions, and refreshes the history parts
            // only after loading.
            bool en = Strings.English;
            _chipLang.Text = en ? "EN" : "LT";
            // The theme tooltip names the theme the button switches to, not the current one.
            Tips.Set(_btnTheme, Strings.Get(Theme.Dark ? "tip_theme_light" : "tip_theme_dark"), Strings.Get("tipx_theme"));
            Tips.Set(_chipLang, Strings.Get("tip_lang"), Strings.Get("tipx_lang"));
            Tips.Set(_btnLog, Strings.Get("tip_log"), Strings.Get("tipx_log"));
            _viewMeasure.Text = Strings.Get("view_measure"); Tips.Set(_viewMeasure, Strings.Get("view_measure"), Strings.Get("tipx_view_measure"));
            _viewHistory.Text = Strings.Get("view_history"); Tips.Set(_viewHistory, Strings.Get("view_history"), Strings.Get("tipx_view_history"));
            _notice.CloseTip(Strings.Get("tip_close"));

            _targetCard.TitleLabel.Text = Strings.Get("card_target");
            _btnMeasure.Words = Strings.Get("measure"); Tips.Set(_btnMeasure, Strings.Get("measure"), Strings.Get("tipx_measure"));
            Tips.Set(_btnStop, Strings.Get("tip_stop"), Strings.Get("tipx_stop"));
            Tips.Set(_btnAddProfile, Strings.Get("tip_add_profile"), Strings.Get("tipx_add_profile"));
            Tips.Set(_btnSaveProfile, Strings.Get("tip_save_profile"), Strings.Get("tipx_save_profile"));
            Tips.Set(_cbPath, Strings.Get("tip_path"), Strings.Get("tipx_path"));
            Tips.Set(_btnBrowse, Strings.Get("tip_browse"), Strings.Get("tipx_browse"));
            _capLarge.Text = Strings.Get("lbl_large"); Tips.Set(_numLarge, Strings.Get("lbl_large"), Strings.Get("tipx_large"));
            _capMb.Text = Strings.Get("unit_mb");
            _capSmall.Text = Strings.Get("lbl_small"); Tips.Set(_numCount, Strings.Get("lbl_small"), Strings.Get("tipx_small")); Tips.Set(_numSmallKb, Strings.Get("lbl_small"), Strings.Get("tipx_small"));
            _capKb.Text = _capKb2.Text = Strings.Get("unit_kb");
            _capThreads.Text = Strings.Get("lbl_threads"); Tips.Set(_numThreads, Strings.Get("lbl_threads"), Strings.Get("tipx_threads"));
            _capDoc.Text = Strings.Get("lbl_doc"); Tips.Set(_numDoc, Strings.Get("lbl_doc"), Strings.Get("tipx_doc"));
            Tips.Set(_btnExcel, Strings.Get("tip_excel"), Strings.Get(_excelInstalled ? "tipx_excel" : "tipx_excel_missing"));
            _presetQuick.Text = Strings.Get("preset_quick"); Tips.Set(_presetQuick, Strings.Get("preset_quick"), Strings.Get("presetx_quick"));
            _presetStd.Text = Strings.Get("preset_std"); Tips.Set(_presetStd, Strings.Get("preset_std"), Strings.Get("presetx_std"));
            _presetFull.Text = Strings.Get("preset_full"); Tips.Set(_presetFull, Strings.Get("preset_full"), Strings.Get("presetx_full"));
            _capSched.Text = Strings.Get("lbl_schedule");
            _schedNone.Text = Strings.Get("sched_none"); Tips.Set(_schedNone, Strings.Get("sched_none"), Strings.Get("schedx_none"));
            _schedHours.Text = Strings.Get("sched_hours"); Tips.Set(_schedHours, Strings.Get("sched_hours"), Strings.Get("schedx_hours"));
            _schedDaily.Text = Strings.Get("sched_daily"); Tips.Set(_schedDaily, Strings.Get("sched_daily"), Strings.Get("schedx_daily"));
            Tips.Set(_numHours, Strings.Get("sched_hours"), Strings.Get("schedx_hours"));
            Tips.Set(_txtTime, Strings.Get("sched_daily"), Strings.Get("schedx_daily"));

            _resultsCard.TitleLabel.Text = Strings.Get("card_results");
            Tips.Set(_btnCopy, Strings.Get("tip_copy_summary"), Strings.Get("tipx_copy_summary"));
            foreach (var tile in _tileByKey.Values)
                Tips.Set(tile, tile.Metric.Name(en), tile.Metric.Tip(en) + "\n\n" + Strings.Get("tile_hint"));
            _empty.Text = Strings.Get("results_empty");
            _logCard.TitleLabel.Text = Strings.Get("card_log");
            Tips.Set(_btnVerbose, Strings.Get("tip_verbose"), Strings.Get("tipx_verbose"));
            Tips.Set(_btnCopyLog, Strings.Get("tip_copylog"), Strings.Get("tipx_copylog"));
            Tips.Set(_btnOpenLogs, Strings.Get("tip_openlogs"), null);
            Tips.Set(_btnClearLog, Strings.Get("tip_clearlog"), Strings.Get("tipx_clearlog"));

            _historyCard.TitleLabel.Text = Strings.Get("card_history");
            // Keys in the same order as PeriodDays and _periodChips.
            string[] keys = { "period_1", "period_7", "period_30", "period_90", "period_all" };
            for (int i = 0; i < _periodChips.Length; i++) _periodChips[i].Text = Strings.Get(keys[i]);
            foreach (var c in _metricChips)
            {
                var m = (MetricDef)c.Tag;
                c.Text = m.Name(en) + " · " + Metrics.Unit(m, en);
                Tips.Set(c, m.Name(en), m.Tip(en));
            }
            Tips.Set(_btnExport, Strings.Get("tip_export"), Strings.Get("tipx_export"));
            Tips.Set(_btnFolder, Strings.Get("tip_results_folder"), Strings.Get("tipx_results_folder"));
            Tips.Set(_btnReload, Strings.Get("tip_reload"), Strings.Get("tipx_reload"));
            // The seven headers match the seven statsGrid widths and the seven cells added per row
            // in RenderHistory.
            _statsGrid.Head = new[] { Strings.Get("col_metric"), Strings.Get("col_last"), Strings.Get("col_median"),
                                      Strings.Get("col_best"), Strings.Get("col_worst"), Strings.Get("col_bad10"),
                                      Strings.Get("col_count") };
            // The four headers with units are fixed text in both languages.
            _runsGrid.Head = new[] { Strings.Get("col_time"), Strings.Get("col_profile"), Strings.Get("col_status"),
                                     "↓ MB/s", "↑ MB/s", "ping ms", "Excel ms", Strings.Get("col_network") };

            RebuildProfileChips();
            UpdateWrites();
            UpdateScheduleInfo();
            // Before Shown, the history is not loaded and no result is displayed, so these
            // refreshes are left to the Shown handler.
            if (!_loading)
            {
                FillProfileFilter();
                RenderHistory();
                ShowResult(_shown);
            }
            // Translated texts change widths, which can rewrap rows in the target card.
            FitTargetCard();
        }

        private void Restyle()
        {
            BackColor = Theme.Bg;
            foreach (var c in _onBg) c.BackColor = Theme.Bg;
            foreach (var c in _onSurface) c.BackColor = Theme.Surface;
            // The input fields use a raised colour blended onto the surface through Theme.Over.
            Color field = Theme.Over(Theme.SurfaceRaised, Theme.Surface);
            _cbPath.BackColor = field; _cbPath.ForeColor = Theme.Text;
            _txtTime.BackColor = field; _txtTime.ForeColor = Theme.Text;
            _txtLog.BackColor = Theme.Surface; _txtLog.ForeColor = Theme.TextMuted;
            _context.BackColor = Theme.Surface; _context.ForeColor = Theme.TextMuted;
            _empty.BackColor = Theme.Surface; _empty.ForeColor = Theme.TextMuted;
            // Shows the sun in dark mode and the moon in light mode, matching the tooltip.
            _btnTheme.Icon = Theme.Dark ? "sun" : "moon";
            Tips.Set(_btnTheme, Strings.Get(Theme.Dark ? "tip_theme_light" : "tip_theme_dark"), Strings.Get("tipx_theme"));
            Theme.TitleBar(this);
            Theme.Scrollbars(_txtLog);
            Theme.Scrollbars(_tiles);
            Invalidate(true);
        }

        // --- test paths and profiles -----------------------------------------

        private void EnsureProfile()
        {
            if (_profiles.Count > 0) return;
            var mapped = NetProbe.MappedDrives().FirstOrDefault();
            _profiles.Add(new TestProfile
            {
                Name = Strings.Get("def_profile"),
                Options = new TestOptions { Target = mapped != null ? mapped.Item1 : "", Excel = _excelInstalled },
            });
            ProfileStore.Save(_profiles);
        }

        private void RebuildProfileChips()
        {
            // Layout is suspended while every chip is removed and rebuilt, so the row reflows
            // once.
            _profileRow.SuspendLayout();
            // ToList takes a snapshot first, because removing controls while enumerating the live
            // collection is not allowed.
            foreach (var c in _profileRow.Controls.OfType<Chip>().ToList())
            {
                _profileRow.Controls.Remove(c);
                c.Dispose();
            }
            // The two buttons are taken out and re-added after the chips, so they always end the
            // row.
            _profileRow.Controls.Remove(_btnAddProfile);
            _profileRow.Controls.Remove(_btnSaveProfile);

            foreach (var p in _profiles)
            {
                // Scheduled profiles get a clock icon; the chip is on only for the active profile
                // object.
                var chip = new Chip(p.Name, p.Schedule == ScheduleMode.None ? "server" : "clock")
                {
                    Tag = p, Height = S(30), On = ReferenceEquals(p, _active),
                };
                chip.Click += (s, e) => SelectProfile((TestProfile)((Chip)s).Tag);
                // Double-click selects the profile and immediately starts a run with its values.
                chip.DoubleClick += (s, e) => { SelectProfile((TestProfile)((Chip)s).Tag); StartRun(); };
                // right-click offers update, rename and delete
                chip.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) ProfileMenu((Chip)s); };
                // The tooltip shows the saved target, or a dash when it is empty.
                Tips.Set(chip, p.Name + "  ·  " + (p.Options.Target.Length > 0 ? p.Options.Target : "–"),
                         Strings.Get("profile_hint"));
                _profileRow.Controls.Add(chip);
            }
            _profileRow.Controls.Add(_btnAddProfile);
            _profileRow.Controls.Add(_btnSaveProfile);
            _profileRow.ResumeLayout();
            // New chips start unmarked, so the modified flag is applied again.
            MarkModified();
        }

        private void SelectProfile(TestProfile p)
        {
            // A null profile is ignored and leaves the screen unchanged.
            if (p == null) return;
            _active = p;
            _cfg.Set("Profile", p.Name); _cfg.Save();
            // Every control is written under _applying, so their change handlers do not mark the
            // freshly loaded profile as modified.
            _applying = true;
            _cbPath.Text = p.Options.Target;
            _numLarge.IntValue = p.Options.LargeMB;
            _numCount.IntValue = p.Options.SmallCount;
            _numSmallKb.IntValue = p.Options.SmallKB;
            _numThreads.IntValue = p.Options.Threads;
            _numDoc.IntValue = p.Options.DocKB;
            // A saved Excel flag shows as on only where the probe succeeded.
            _btnExcel.Checked = p.Options.Excel && _excelInstalled;
            _numHours.IntValue = p.EveryHours;
            _txtTime.Text = p.DailyAt;
            ScheduleChips(p.Schedule);
            _applying = false;
            // Chips are matched by object reference, so two profiles can never both show as on.
            foreach (var c in _profileRow.Controls.OfType<Chip>()) c.On = ReferenceEquals(c.Tag, p);
            MarkModified();
            UpdateWrites();
            UpdateScheduleInfo();
            // During construction the history is not loaded yet, so the result is shown later by
            // the Shown handler.
            if (!_loading) ShowLatestForActive();
        }

        private void ScheduleChips(ScheduleMode m)
        {
            _schedule = m;
            _schedNone.On = m == ScheduleMode.None;
            _schedHours.On = m == ScheduleMode.EveryHours;
            _schedDaily.On = m == ScheduleMode.Daily;
            _numHours.Enabled = m == ScheduleMode.EveryHours;
            _txtTime.Enabled = m == ScheduleMode.Daily;
        }

        /// <summary>
        /// A chip click changes the on-screen schedule only; it is stored by SaveActiveProfile.
        /// </summary>
        private void SetSchedule(ScheduleMode m) { ScheduleChips(m); OnSettingsChanged(); }

        // what the fields say right now -- a profile is the target, size, sizes
        // and excel together
        private TestOptions CurrentOptions()
        {
            // Starts from _active.Options.Clone(), or from fresh options when no profile is
            // active, then overwrites every field that has a control. Any other field keeps what
            // Clone returned.
            var o = _active != null ? _active.Options.Clone() : new TestOptions();
            // The target is trimmed, so surrounding spaces neither count as a change nor end up in
            // a stored profile.
            o.Target = _cbPath.Text.Trim();
            o.LargeMB = _numLarge.IntValue;
            o.SmallCount = _numCount.IntValue;
            o.SmallKB = _numSmallKb.IntValue;
            o.Threads = _numThreads.IntValue;
            o.DocKB = _numDoc.IntValue;
            o.Excel = _btnExcel.Checked;
            return o;
        }

        private string CurrentTime()
        {
            TimeSpan t;
            if (!TimeSpan.TryParse(_txtTime.Text.Trim(), CultureInfo.InvariantCulture, out t)) return null;
            // Reject 24 h or more, and anything below zero. TryParse accepts, for example,
            // "1.02:00" (a day plus two hours) and "-1" (minus a day), which are not times of day.
            if (t.TotalHours >= 24 || t < TimeSpan.Zero) return null;
            // Adding the span to a zero date lets the HH:mm format pad both parts.
            var d = new DateTime(1, 1, 1).Add(t);
            return d.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private bool IsModified()
        {
            if (_active == null) return false;
            var o = CurrentOptions();
            var a = _active.Options;
            return o.Target != a.Target || o.LargeMB != a.LargeMB || o.SmallCount != a.SmallCount
                || o.SmallKB != a.SmallKB || o.Threads != a.Threads || o.DocKB != a.DocKB
                || o.Excel != (a.Excel && _excelInstalled) || _schedule != _active.Schedule
                || (_schedule == ScheduleMode.EveryHours && _numHours.IntValue != _active.EveryHours)
                || (_schedule == ScheduleMode.Daily && (CurrentTime() ?? _txtTime.Text) != _active.DailyAt);
        }

        // the active chip shows unsaved changes until what is on screen is what was saved
        private void MarkModified()
        {
            // Only the chip that is on can carry the modified mark; the save button turns primary
            // while there are unsaved changes.
            bool modified = IsModified();
            foreach (var c in _profileRow.Controls.OfType<Chip>())
                c.Modified = c.On && modified;
            _btnSaveProfile.Primary = modified;
            _btnSaveProfile.Words = null;
        }

        private void OnSettingsChanged()
        {
            // Writes made by code under _applying are not user edits, so both updates are skipped.
            if (_applying) return;
            MarkModified();
            UpdateWrites();
        }

        private void Preset(int large, int count, int kb, int threads)
        {
            // The four boxes are set under _applying, so only one OnSettingsChanged runs, after
            // all of them.
            _applying = true;
            _numLarge.IntValue = large; _numCount.IntValue = count;
            _numSmallKb.IntValue = kb; _numThreads.IntValue = threads;
            _applying = false;
            OnSettingsChanged();
        }

        private void UpdateWrites()
        {
            // BytesNeeded in MB; 1024 MB and above is shown as GB with one decimal. For example,
            // 1536 MB shows as 1.5 GB, and 300 MB shows as 300 MB.
            double mb = CurrentOptions().BytesNeeded / 1048576.0;
            _capWrites.Text = Strings.F("will_write", mb >= 1024
                ? (mb / 1024).ToString("0.0", CultureInfo.CurrentCulture) + " GB"
                : mb.ToString("0", CultureInfo.CurrentCulture) + " MB");
        }

        private bool SaveActiveProfile(bool announce)
        {
            if (_active == null) return false;
            string t = CurrentTime();
            // The check comes before any write, so an invalid daily time leaves the profile and
            // the store untouched.
            if (_schedule == ScheduleMode.Daily && t == null)
            {
                Say("review", "alert", Strings.Get("schedx_daily")); _txtTime.Focus(); return false;
            }
            _active.Options = CurrentOptions();
            _active.Schedule = _schedule;
            _active.EveryHours = _numHours.IntValue;
            // DailyAt is replaced only by a valid time; in other modes an unparsable entry keeps
            // the stored value.
            if (t != null) _active.DailyAt = t;
            ProfileStore.Save(_profiles);

            // every saved profile is handed to the task scheduler
            string scheduleText = null;
            try
            {
                Scheduler.Register(_active, Application.ExecutablePath);
                // This text is used only in the saved message; None adds nothing.
                scheduleText = _schedule == ScheduleMode.EveryHours ? Strings.F("every_h", _active.EveryHours)
                         : _schedule == ScheduleMode.Daily      ? Strings.F("daily_at", _active.DailyAt)
                         : null;
            }
            catch (Exception ex) { Log.E("schedule", ex.Message); Say("blocking", "x-circle", Strings.F("sched_failed", ex.Message)); RebuildProfileChips(); UpdateScheduleInfo(); return false; }

            RebuildProfileChips();
            UpdateScheduleInfo();
            if (announce) Say("ok", "check-circle", Strings.F("profile_saved", _active.Name)
                + (scheduleText != null ? " " + Strings.F("sched_saved", scheduleText) : ""), 6);
            return true;
        }

        // the exe path lives in the task, the binary can move or be replaced, and a task
        // whose file is gone fails at once -- which looks exactly like
        // "the run is not taking"
        private void UpdateScheduleInfo()
        {
            // Also called from ApplyTexts and SelectProfile, so it must cope with an empty
            // selection.
            if (_active == null || _capSchedInfo == null) return;
            // Reads the saved schedule of the profile, not the chips on screen, so unsaved chip
            // changes do not alter this caption.
            if (_active.Schedule == ScheduleMode.None)
            {
                _capSchedInfo.Text = "";
                _capSchedInfo.ForeColor = Theme.TextMuted;
                return;
            }
            // Tasks are looked up by profile name, the same key that Register and Remove use.
            var info = Scheduler.Query(_active.Name);
            // No task under this name means the schedule was never stored successfully.
            if (!info.Exists) { _capSchedInfo.Text = Strings.Get("sched_unsaved"); _capSchedInfo.ForeColor = Theme.Review; return; }
            // The path is compared case-insensitively against the running executable, so a task
            // pointing at a moved or replaced copy is flagged.
            if (!string.Equals(info.Command, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                _capSchedInfo.Text = Strings.Get("sched_moved"); _capSchedInfo.ForeColor = Theme.Review; return;
            }
            var parts = new List<string>();
            if (info.Next != null) parts.Add(Strings.F("sched_next", info.Next.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
            // The last scheduled run is the last history record for this profile whose trigger is
            // "scheduled".
            var last = _history.LastOrDefault(h => h.Profile == _active.Name && h["trigger"] == "scheduled");
            if (last != null) parts.Add(Strings.F("sched_last", last.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
            _capSchedInfo.Text = string.Join(" · ", parts);
            _capSchedInfo.ForeColor = Theme.TextMuted;
        }

        private void AddProfile()
        {
            string name = Dialogs.Ask(this, Strings.Get("tip_add_profile"), Strings.Get("profile_name"), "",
                                      Strings.Get("w_add"), "plus", Strings.Get("w_cancel"));
            if (string.IsNullOrEmpty(name = ProfileStore.CleanName(name))) return;
            if (_profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            { Say("review", "alert", Strings.Get("profile_exists")); return; }
            var profile = new TestProfile { Name = name, Options = CurrentOptions(), Schedule = _schedule,
                                            EveryHours = _numHours.IntValue, DailyAt = CurrentTime() ?? "08:00" };
            _profiles.Add(profile);
            // Made active before saving, because SaveActiveProfile writes into _active and
            // registers that profile.
            _active = profile;
            SaveActiveProfile(true);
            // Selecting afterwards rebuilds the screen from the saved profile and marks its chip
            // on.
            SelectProfile(profile);
            FillProfileFilter();
        }

        private void ProfileMenu(Chip chip)
        {
            var p = (TestProfile)chip.Tag;
            // Built on each right-click, so the last one, closed by now, is released with its
            // item images.
            if (_profileMenu != null) { foreach (ToolStripItem i in _profileMenu.Items) i.Image?.Dispose(); _profileMenu.Dispose(); }
            // The menu is kept in a field so that the next right-click can release it.
            var menu = _profileMenu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), Font = Theme.Font, ShowImageMargin = true };
            menu.Items.Add(Strings.Get("menu_update"), Icons.Bitmap("save", S(16), Theme.Text),
                (s, e) => { _active = p; SaveActiveProfile(true); foreach (var c in _profileRow.Controls.OfType<Chip>()) c.On = ReferenceEquals(c.Tag, p); MarkModified(); });
            menu.Items.Add(Strings.Get("menu_rename"), Icons.Bitmap("edit", S(16), Theme.Text),
                (s, e) => RenameProfile(p));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Strings.Get("menu_delete"), Icons.Bitmap("trash", S(16), Theme.Blocking),
                (s, e) => DeleteProfile(p));
            // Opens just below the chip's bottom edge.
            menu.Show(chip, new Point(0, chip.Height));
        }

        private void RenameProfile(TestProfile p)
        {
            string name = ProfileStore.CleanName(
                Dialogs.Ask(this, Strings.Get("menu_rename"), Strings.Get("profile_name"), p.Name,
                            Strings.Get("w_save"), "save", Strings.Get("w_cancel")));
            if (string.IsNullOrEmpty(name) || name == p.Name) return;
            if (_profiles.Any(x => !ReferenceEquals(x, p) && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            { Say("review", "alert", Strings.Get("profile_exists")); return; }
            // The task is keyed by name, so the old task is removed first; failures here are
            // ignored.
            try { Scheduler.Remove(p.Name); } catch { }
            p.Name = name;
            ProfileStore.Save(_profiles);
            // A registration failure is reported, but the rename stays stored.
            try { Scheduler.Register(p, Application.ExecutablePath); } catch (Exception ex) { Say("blocking", "x-circle", Strings.F("sched_failed", ex.Message)); }
            // Keeps the remembered active profile name in step with the rename.
            if (ReferenceEquals(p, _active)) { _cfg.Set("Profile", name); _cfg.Save(); }
            RebuildProfileChips();
            UpdateScheduleInfo();
            FillProfileFilter();
        }

        private void DeleteProfile(TestProfile p)
        {
            if (!Dialogs.Confirm(this, Strings.Get("menu_delete"), Strings.F("profile_delete_q", p.Name),
                                 Strings.Get("w_delete"), "trash", Strings.Get("w_cancel"))) return;
            try { Scheduler.Remove(p.Name); } catch (Exception ex) { Log.W("schedule", ex.Message); }
            _profiles.Remove(p);
            // Deleting the last profile recreates a default, so _profiles[0] below always exists.
            EnsureProfile();
            ProfileStore.Save(_profiles);
            RebuildProfileChips();
            // After a delete, the first remaining profile becomes active.
            SelectProfile(_profiles[0]);
            FillProfileFilter();
        }

        private void FillPathChoices()
        {
            string keep = _cbPath.Text;
            _cbPath.Items.Clear();
            foreach (var m in NetProbe.MappedDrives()) _cbPath.Items.Add(m.Item1);
            foreach (string t in _profiles.Select(x => x.Options.Target).Where(t => t.Length > 0).Distinct())
                if (!_cbPath.Items.Contains(t)) _cbPath.Items.Add(t);
            // The typed text is put back after the items are replaced.
            _cbPath.Text = keep;
        }

        private void Browse()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = Strings.Get("browse_title");
                dlg.ShowNewFolderButton = true;
                if (Directory.Exists(_cbPath.Text)) dlg.SelectedPath = _cbPath.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK) _cbPath.Text = dlg.SelectedPath;
            }
        }

        // --- measuring --------------------------------------------------------

        private void StartRun()
        {
            if (_busy) return;
            var o = CurrentOptions();
            if (o.Target.Length == 0) { Say("review", "alert", Strings.Get("no_target")); _cbPath.Focus(); return; }
            // "K:" alone is a drive letter without a folder; "K:\" makes the
            // drive root explicit
            string writeDir = o.Target.Length == 2 && o.Target[1] == ':' ? o.Target + "\\" : o.Target;
            if (!Directory.Exists(writeDir)) { Say("blocking", "x-circle", Strings.F("not_found", o.Target)); return; }
            // overlapping runs would distort each other's measurements
            var measurementLock = ShareTest.TryLock();
            // A null lock means another run holds it. After the lock is taken there is no early
            // return, so the worker is always the one to dispose it.
            if (measurementLock == null) { Say("review", "alert", Strings.Get("busy_other")); return; }
            // a local folder is allowed but only measures the disk
            if (NetProbe.ToUnc(writeDir) == null) Say("review", "alert", Strings.F("local_warn", o.Target));
            else _notice.Visible = false;

            _busy = true;
            _cts = new CancellationTokenSource();
            _btnMeasure.Enabled = false; _btnStop.Enabled = true;
            _steps.Reset(true);
            ScanBeam.Subscribe(_statusBar);
            // The tiles are blanked, so only values from this run appear while it progresses.
            foreach (var t in _tileByKey.Values) t.Set(null, null, null);
            // Shows where the test works: a .milanex folder under the write directory.
            _context.Text = Strings.F("work_where", Path.Combine(writeDir, ".milanex"));
            _resultsCard.Meta.Text = "";
            SetStatus(Strings.F("running", Strings.Get("step_prepare")), "review");

            // The run counts for the active profile only when that profile's saved target equals
            // the entered one. For example, a profile saved with "K:\" run against a typed "L:\"
            // is stored with no profile name.
            string profile = _active != null && _active.Options.Target == o.Target ? _active.Name : "";
            // Copies for OnProgress, so progress ticks don't read the controls that the user may
            // be editing.
            _runProfile = profile; _runTarget = o.Target;
            var test = new ShareTest();
            // Progress is raised on the worker side, and BeginInvoke moves each tick to the UI
            // thread.
            test.Progress += p => BeginInvoke(new Action(() => OnProgress(p)));
            var ct = _cts.Token;
            Task.Run(() =>
            {
                try
                {
                    var r = test.Run(o, "manual", profile, ct);
                    // Cancelled runs are not stored. A store failure is only logged, and the
                    // result is still shown.
                    if (r.Status != "canceled")
                        try { ResultStore.Append(r); } catch (Exception ex) { Log.E("store", ex.Message); }
                    return r;
                }
                finally { measurementLock.Dispose(); }
            }).ContinueWith(task =>
            {
                RunResult r;
                if (task.IsFaulted) { Log.E("run", "worker: " + task.Exception?.GetBaseException()); r = new RunResult { Status = "failed", Error = task.Exception?.GetBaseException().Message ?? "?" }; }
                else r = task.Result;
                // Finished touches controls, so it is queued onto the UI thread.
                BeginInvoke(new Action(() => Finished(r)));
            });
        }

        private void OnProgress(Progress p)
        {
            _steps.Update(p);

            // the step's own tile shows what is being measured right now
            string key;
            MetricTile tile;
            // The live text is shown only while the step is running and has a reading; any other
            // state clears it.
            if (StepTile.TryGetValue(p.Step, out key) && _tileByKey.TryGetValue(key, out tile))
                tile.Live(p.State == StepState.Running && p.Live != null ? p.Live : null);

            // values measured so far fill their tiles
            if (p.Values != null) FillTiles(p.Values, _runProfile, _runTarget, DateTime.Now, null, all: false);

            if (p.State == StepState.Running)
                SetStatus(Strings.F("running", Strings.Get("step_" + p.Step))
                          + (p.Live != null ? " · " + p.Live : ""), "review");
        }

        private void Finished(RunResult r)
        {
            _busy = false;
            _btnMeasure.Enabled = true; _btnStop.Enabled = false;
            _steps.Stop();
            ScanBeam.Unsubscribe(_statusBar);
            foreach (var t in _tileByKey.Values) t.Live(null);
            ReloadHistory();
            ShowResult(r);
            switch (r.Status)
            {
                case "ok":
                    Say("ok", "check-circle", Strings.F("done", r.DurationSec.ToString("0", CultureInfo.CurrentCulture)), 8);
                    SetStatus(Strings.F("done", r.DurationSec.ToString("0", CultureInfo.CurrentCulture)), "ok");
                    break;
                case "partial":
                    Say("review", "alert", Strings.F("done_partial", r.Error), 0, DetailsButton());
                    SetStatus(Strings.F("done_partial", r.Error), "review");
                    break;
                case "canceled":
                    Say("info", "dot", Strings.Get("canceled"), 6);
                    SetStatus(Strings.Get("canceled"), "ok");
                    break;
                // Any status other than ok, partial or canceled is reported as a failure; those
                // notices stay up and carry a details button.
                default:
                    Say("blocking", "x-circle", Strings.F("failed", r.Error), 0, DetailsButton());
                    SetStatus(Strings.F("failed", r.Error), "blocking");
                    break;
            }
            // The command-line mode closes after one run; OnClosing no longer prompts because
            // _busy is already false.
            if (MeasureNow) Close();
        }

        private Control DetailsButton()
        {
            var b = new IconButton("journal", Strings.Get("details")) { ButtonHeight = S(28) };
            b.Click += (s, e) => { ShowLog(true); _notice.Visible = false; };
            return b;
        }

        // --- history ----------------------------------------------------------

        private void ShowLatestForActive()
        {
            // A live run owns the tiles, so the stored result is not put over it.
            if (_busy) return;
            // Takes the last record in list order whose profile name equals the active one.
            var last = _history.LastOrDefault(r => _active != null && r.Profile == _active.Name);
            if (last == null) { ShowResult(null); return; }
            // Rebuilds a RunResult from a stored record: metric keys fill the values, and every
            // other field goes into Context.
            var r = new RunResult { Started = last.Time, Profile = last.Profile, Status = last.Status,
                                    Error = last["error"] };
            // A missing or unparsable duration leaves d at 0.
            double d; double.TryParse(last["duration_s"], NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            r.DurationSec = d; r.RunId = last["run_id"];
            foreach (var m in Metrics.All) r[m.Key] = last.Value(m.Key);
            foreach (var kv in last.Fields)
                if (!Metrics.ByKey.ContainsKey(kv.Key)) r.Context[kv.Key] = kv.Value;
            ShowResult(r);
        }

        private void ShowResult(RunResult r)
        {
            _shown = r;
            if (r == null)
            {
                foreach (var t in _tileByKey.Values) t.Set(null, null, null);
                _resultsCard.Meta.Text = "";
                _context.Text = Strings.Get("results_empty");
                _steps.Reset(false);
                return;
            }
            // all is true here, so tiles without a value are cleared instead of keeping old
            // numbers.
            FillTiles(r.Values, r.Profile, r.Ctx("target"), r.Started, r.RunId, all: true);
            _resultsCard.Meta.Text = Strings.F("run_at", r.Started.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                                               r.DurationSec.ToString("0", CultureInfo.CurrentCulture))
                                   + (r.Profile.Length > 0 ? " · " + r.Profile : "");
            _context.Text = ContextLine(r.Context, k => r.Ctx(k), r["free_gb"]);
            // During a run the step strip shows live progress and is left alone.
            if (!_busy) _steps.ShowStored(r);
        }

        // compare against recent runs of the SAME profile and target
        private void FillTiles(Dictionary<string, double?> values, string profile,
                               string target, DateTime started, string runId, bool all)
        {
            // Takes history from the 30 days before the start, excluding the same run id and
            // anything in the last second before the start. For example, a start at 10:00 on the
            // 31st covers 10:00 on the 1st up to 09:59:59.
            var recent = _history.Where(h => (runId == null || h["run_id"] != runId)
                                             && h.Time >= started.AddDays(-30) && h.Time < started.AddSeconds(-1))
                                 .Where(h => profile.Length > 0 ? h.Profile == profile : h.Target == target)
                                 .ToList();
            foreach (var t in _tileByKey.Values)
            {
                double? v; values.TryGetValue(t.Metric.Key, out v);
                // During progress, metrics not measured yet are skipped, so their tiles stay
                // untouched.
                if (v == null && !all) continue;
                var h = recent.Select(r => r.Value(t.Metric.Key)).Where(x => x != null).Select(x => x.Value).ToList();
                // The median of past values, or null when there is no history.
                var med = h.Count >= 1 ? (double?)Stats.Median(h) : null;
                // The last 19 past values plus the current one make at most 20 points. For
                // example, 25 past values skip the first 6.
                var spark = h.Skip(Math.Max(0, h.Count - 19)).ToList();
                if (v != null) spark.Add(v.Value);
                t.Set(v, med, spark);
            }
        }

        private static string ContextLine(Dictionary<string, string> ctx, Func<string, string> get, double? freeGb)
        {
            var parts = new List<string>();
            // the target as entered and the share it resolves to
            string unc = get("unc"), target = get("target");
            // The resolved share is shown only when it differs from what was entered.
            parts.Add(unc.Length > 0 && unc != target ? target + " → " + unc : target);
            if (get("server_ip").Length > 0) parts.Add(get("server_ip"));

            string type = get("adapter_type"), adapter = get("adapter");
            // For wifi, the SSID and signal replace the adapter name; for VPN, a label is put in
            // front of it.
            if (type == "wifi") adapter = Strings.F("ctx_wifi", get("wifi_ssid"), get("wifi_signal"));
            else if (type == "vpn") adapter = Strings.Get("ctx_vpn") + " · " + adapter;
            if (adapter.Length > 0) parts.Add(adapter);

            // Link speed is left out for VPN adapters.
            if (get("link_mbps").Length > 0 && type != "vpn")
                parts.Add(Strings.F("ctx_link", get("link_mbps")));
            if (get("smb_dialect").Length > 0)
            {
                var smb = Strings.F("ctx_smb", get("smb_dialect"));
                // The signing and encryption flags count only when the stored value is exactly
                // "1".
                if (get("smb_signed") == "1") smb += ", " + Strings.Get("ctx_signed");
                if (get("smb_encrypted") == "1") smb += ", " + Strings.Get("ctx_encrypted");
                parts.Add(smb);
            }
            if (freeGb != null)
                parts.Add(Strings.F("ctx_free", freeGb.Value.ToString("N0", CultureInfo.CurrentCulture)));
            return string.Join("   ·   ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        private void CopySummary()
        {
            var r = _shown; if (r == null) return;
            bool en = Strings.English;
            var sb = new StringBuilder();
            sb.AppendLine("BELSAVEL Share Speed " + Log.AppVersion + " · " + r.Started.ToString("yyyy-MM-dd HH:mm",
                          CultureInfo.InvariantCulture) + " · " + Environment.MachineName);
            sb.AppendLine(_context.Text);
            foreach (var m in Metrics.All)
                if (r[m.Key] != null)
                    sb.AppendLine(string.Format("  {0,-30} {1,10} {2}", m.Name(en), m.Format(r[m.Key]), Metrics.Unit(m, en)));
            if (r.Error.Length > 0) sb.AppendLine("  ! " + r.Error);
            Clipboard.SetText(sb.ToString());
            Say("ok", "check-circle", Strings.Get("copied"), 4);
        }

        private static DateTime ResultsStamp()
        {
            try { return Directory.Exists(ResultStore.Folder)
                    ? Directory.GetFiles(ResultStore.Folder, "results-*.csv").Select(File.GetLastWriteTime).DefaultIfEmpty(DateTime.MinValue).Max()
                    : DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        private void ReloadHistory()
        {
            _historyStamp = ResultsStamp();
            try { _history = ResultStore.Load(DateTime.MinValue); }
            catch (Exception ex) { Log.W("store", ex.Message); _history = new List<RunRecord>(); }
            FillProfileFilter();
        }

        private void FillProfileFilter()
        {
            _applying = true;
            object keep = _cbProfile.SelectedItem;
            _cbProfile.Items.Clear();
            _cbProfile.Items.Add(Strings.Get("hist_all_profiles"));
            foreach (string name in _profiles.Select(p => p.Name).Concat(_history.Select(h => h.Profile)).Distinct())
                _cbProfile.Items.Add(name.Length > 0 ? name : Strings.Get("hist_no_profile"));
            // Items are strings, so a previous selection is found by value. After a language
            // switch the old "all" label is gone, and the active profile is chosen instead.
            int i = keep != null ? _cbProfile.Items.IndexOf(keep) : -1;
            if (i < 0 && _active != null) i = _cbProfile.Items.IndexOf(_active.Name);
            _cbProfile.SelectedIndex = Math.Max(0, i);
            _applying = false;
        }

        private List<RunRecord> Filtered()
        {
            IEnumerable<RunRecord> q = _history.Where(h => h.Status != "failed" && h.Status != "canceled");
            if (_period > 0) q = q.Where(h => h.Time >= DateTime.Now.AddDays(-_period));
            // Index 0 is "all profiles", so only a higher index filters by name.
            if (_cbProfile.SelectedIndex > 0)
            {
                string name = (string)_cbProfile.SelectedItem;
                if (name == Strings.Get("hist_no_profile")) name = "";
                q = q.Where(h => h.Profile == name);
            }
            return q.ToList();
        }

        private void RenderHistory()
        {
            // Nothing is drawn while the view is hidden; ShowView renders it on opening, so no
            // update is lost.
            if (_historyCard == null || !_historyCard.Visible) return;
            bool en = Strings.English;
            for (int i = 0; i < _periodChips.Length; i++) _periodChips[i].On = PeriodDays[i] == _period;
            foreach (var c in _metricChips) c.On = ReferenceEquals(c.Tag, _metric);

            var rs = Filtered();
            _historyCard.Meta.Text = Strings.F("runs_n", rs.Count);
            // Only runs that have a value for the charted metric become points.
            var pts = rs.Where(r => r.Value(_metric.Key) != null)
                        .Select(r => Tuple.Create(r.Time, r.Value(_metric.Key).Value)).ToList();
            _timeChart.Set(_metric, pts);
            _hourChart.Set(_metric, pts);

            _statsGrid.Clear();
            // Stat rows cover the metric chips' set plus ping_loss_pct; metrics with no data are
            // skipped.
            foreach (var m in Metrics.All.Where(x => x.Headline || x.Key == "ping_jitter_ms" || x.Key == "ping_loss_pct" || x.Key == "tcp_ms" || x.Key == "small_delete_fps"))
            {
                var s = Stats.Summarise(m, rs);
                if (s.Count == 0) continue;
                // The last value is coloured by how it compares with the median. An "ok" tone
                // stays uncoloured, and the worst value shows muted when its own comparison is ok.
                string tone = Stats.Tone(Stats.Relative(m, s.Last, s.Median));
                _statsGrid.Add(new[] { m.Name(en) + ", " + Metrics.Unit(m, en), m.Format(s.Last), m.Format(s.Median), m.Format(s.Best),
                   m.Format(s.Worst), m.Format(s.P10Bad), s.Count.ToString(CultureInfo.CurrentCulture) },
                   new[] { null, tone == "ok" ? null : tone, null, "muted",
                           Stats.Tone(Stats.Relative(m, s.Worst, s.Median)) == "ok" ? "muted" : Stats.Tone(Stats.Relative(m, s.Worst, s.Median)),
                           "muted", "muted" }, m);
                // The row just added is the last one, which makes it the highlighted row for the
                // charted metric.
                if (ReferenceEquals(m, _metric)) _statsGrid.Selected = _statsGrid.Rows.Count - 1;
            }
            _statsGrid.Invalidate();

            _runsGrid.Clear();
            // The runs table uses the same period and profile filter as Filtered but keeps failed
            // and canceled runs, newest first.
            foreach (var r in _history.Where(h => _period <= 0 || h.Time >= DateTime.Now.AddDays(-_period))
                                      .Where(h => _cbProfile.SelectedIndex <= 0
                                                  || h.Profile == ((string)_cbProfile.SelectedItem == Strings.Get("hist_no_profile") ? "" : (string)_cbProfile.SelectedItem))
                                      .OrderByDescending(x => x.Time))
            {
                string st = r.Status;
                // Tones: ok plain, partial review, canceled muted, and anything else blocking. An
                // empty status is shown as ok.
                string tone = st == "ok" ? null : st == "partial" ? "review" : st == "canceled" ? "muted" : "blocking";
                _runsGrid.Add(new[] {
                    r.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    (r.Profile.Length > 0 ? r.Profile : "–") + (r["trigger"] == "scheduled" ? " ⏱" : ""),
                    Strings.Get("status_" + (st.Length > 0 ? st : "ok")),
                    Metrics.ByKey["large_read_mbs"].Format(r.Value("large_read_mbs")),
                    Metrics.ByKey["large_write_mbs"].Format(r.Value("large_write_mbs")),
                    Metrics.ByKey["ping_avg_ms"].Format(r.Value("ping_avg_ms")),
                    Metrics.ByKey["excel_open_ms"].Format(r.Value("excel_open_ms") ?? r.Value("doc_sim_ms")),
                    r["adapter_type"] == "wifi" ? "Wi-Fi " + r["wifi_signal"] + "%"
                  : r["adapter_type"] == "vpn" ? "VPN"
                  : r["link_mbps"].Length > 0 ? r["link_mbps"] + " Mbit/s" : r["adapter_type"],
                }, new[] { null, "muted", tone, null, null, null, null, "muted" }, r);
            }
            _runsGrid.Invalidate();
        }

        private void Export()
        {
            var keep = _history.Where(h => _period <= 0 || h.Time >= DateTime.Now.AddDays(-_period)).ToList();
            if (_cbProfile.SelectedIndex > 0)
            {
                var inner = new HashSet<RunRecord>(Filtered());
                keep = keep.Where(h => inner.Contains(h) || h.Status == "failed")
                           .Where(h => h.Profile == ((string)_cbProfile.SelectedItem == Strings.Get("hist_no_profile") ? "" : (string)_cbProfile.SelectedItem)).ToList();
            }
            using (var dlg = new SaveFileDialog
            {
                Filter = "CSV (Excel)|*.csv",
                FileName = "MilaNex-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv",
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    ResultStore.Export(keep, dlg.FileName);
                    var open = new IconButton("folder", null) { ButtonHeight = S(28) };
                    Tips.Set(open, Strings.Get("tip_results_folder"), null);
                    string dir = Path.GetDirectoryName(dlg.FileName);
                    // The folder is captured now, so the notice button opens where this file was
                    // written.
                    open.Click += (s, e) => OpenFolder(dir);
                    Say("ok", "check-circle", Strings.F("exported", Path.GetFileName(dlg.FileName)), 0, open);
                }
                catch (Exception ex) { Say("blocking", "x-circle", ex.Message); }
            }
        }

        private static void OpenFolder(string dir)
        {
            try { System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
        }

        // --- chrome helpers ---------------------------------------------------

        private void Say(string tone, string icon, string text, int autoHide = 0, params Control[] extra)
        {
            _notice.Show(tone, icon, text, autoHide, extra);
        }

        private void SetStatus(string text, string tone)
        {
            _status = text; _statusTone = tone; _statusBar.Invalidate();
        }

        private void FlushLog(object sender, EventArgs e)
        {
            if (_logQueue.IsEmpty) return;
            var sb = new StringBuilder();
            bool verbose = _btnVerbose.Checked;
            Tuple<LogLevel, string> item;
            while (_logQueue.TryDequeue(out item))
            {
                if (!verbose && item.Item1 < LogLevel.Info) continue;
                sb.AppendLine(item.Item2);
            }
            if (sb.Length == 0) return;
            // When the box passes 400000 characters, only the last 200000 are kept before
            // appending. For example, 450000 characters shrink to the final 200000.
            if (_txtLog.TextLength > 400000)
                _txtLog.Text = _txtLog.Text.Substring(_txtLog.TextLength - 200000);
            _txtLog.AppendText(sb.ToString());
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5 && !_busy) { StartRun(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape && _busy) { if (_cts != null) _cts.Cancel(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.S) { SaveActiveProfile(true); e.Handled = true; }
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (_busy)
            {
                if (!Dialogs.Confirm(this, "BELSAVEL Share Speed", Strings.Get("close_running"),
                                     Strings.Get("w_close"), "x", Strings.Get("w_cancel")))
                { e.Cancel = true; return; }
                if (_cts != null) _cts.Cancel();
                var wait = System.Diagnostics.Stopwatch.StartNew();
                // DoEvents lets the queued Finished call run on this thread and clear _busy; the
                // loop gives up after 8000 ms.
                while (_busy && wait.ElapsedMilliseconds < 8000) { Application.DoEvents(); Thread.Sleep(50); }
            }
            _cfg.Save();
        }
    }
}
