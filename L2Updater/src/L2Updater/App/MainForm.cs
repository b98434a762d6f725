/*
 * Runs the launcher's main window. After the first show, StartupAsync loads settings, builds the
 * HTTP client and update session, and loads the manifest; LoadManifestAsync may replace the
 * executable and restart, otherwise it fills the client list and runs a quick check for the last
 * used client. Update, scan and self-update work report through Progress<T> callbacks that redraw
 * the two progress rows, and a finished run swaps those rows for a pulsing done caption. The _busy
 * flag gates every entry point, and _status is kept as a delegate so a language switch can
 * re-render it. Settings are saved after each change of language, serial, client or folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using L2Updater.Core;

namespace L2Updater.App;

/// <summary>
/// Implements IBackgroundHost through the public GetBackground, which hands out the cached rendered
/// backdrop.
/// </summary>
internal sealed class MainForm : Form, IBackgroundHost
{
    /// <summary>
    /// Holds the folder shown in the folder label; RefreshFolderLabel sets it to null when no
    /// client is selected or the saved folder no longer exists.
    /// </summary>
    private string? CurrentFolderPath { get; set; }
    /// <summary>
    /// Only "ru" or "en" is ever assigned here; it stays "ru" until StartupAsync reads the saved
    /// language.
    /// </summary>
    private string _currentLang = "ru";

    #region UI Components
    private readonly Label _lblTitle = new();
    private readonly GoldButton _btnLang = new();

    private readonly Label _lblClientHeader = new();
    private readonly FlowLayoutPanel _panelClients = new();

    private readonly Label _lblFolderHeader = new();
    private readonly Label _lblFolderPath = new();
    private readonly GoldButton _btnChangeFolder = new();

    private readonly Panel _panelNews = new();
    private readonly Label _lblNewsHeader = new();
    private readonly Label _lblNoNews = new();

    private readonly Panel _panelServers = new();
    private readonly Label _lblServersHeader = new();
    private readonly Label _lblNoServers = new();

    private readonly Label _lblFileHeader = new();
    private readonly Label _lblFileDetails = new();
    private readonly GoldProgressBar _pbFile = new();
    private readonly Label _lblFilePercent = new();

    private readonly Label _lblTotalHeader = new();
    private readonly Label _lblTotalDetails = new();
    private readonly GoldProgressBar _pbTotal = new();
    private readonly Label _lblTotalPercent = new();

    private readonly Label _lblStatus = new();

    private readonly GoldButton _btnSite = new();
    private readonly GoldButton _btnForum = new();
    private readonly GoldButton _btnCabinet = new();

    private readonly GoldButton _btnCheckAll = new();
    private readonly GoldButton _btnPlay = new();
    private readonly GoldButton _btnPause = new();

    private readonly Label _lblDone = new();
    private readonly Panel _newsList = new();
    private readonly Panel _serversList = new();
    #endregion

    /// <summary>
    /// Cancelled in FormClosing; every network and update call takes its token, and the catch
    /// filters test IsCancellationRequested to tell a window close apart from a timeout.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Handed to UpdateAsync; it is resumed on close, on reset and after each run so a paused
    /// update can wake and observe cancellation.
    /// </summary>
    private readonly PauseGate _pause = new();
    /// <summary>
    /// Each 40 ms tick redraws the done caption's colour, about 25 frames per second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _doneTimer = new() { Interval = 40 };
    /// <summary>
    /// Ids of clients whose update finished in this run of the program; Play is enabled only for
    /// these.
    /// </summary>
    private readonly HashSet<string> _updatedClients = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys have the form "clientId|folder" and compare without case, so the Program Files warning
    /// appears once per client and folder pair.
    /// </summary>
    private readonly HashSet<string> _warnedFolders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Passed to the restarted process; while it is on the command line, SelfUpdateAsync skips the
    /// self-update so the restart cannot loop.
    /// </summary>
    const string UpdatedFlag = "--updated";

    /// <summary>
    /// Created here but placed into _panelClients by HookLogic.
    /// </summary>
    private readonly ComboBox _cmbClient = new();
    private List<ClientInfo> _clients = new();
    private UpdaterSettings _settings = new();
    private string _settingsFile = "";
    private IReadOnlyList<NewsItem> _news = Array.Empty<NewsItem>();
    private IReadOnlyList<ServerStatus> _servers = Array.Empty<ServerStatus>();

    private HttpClient? _http;
    private UpdateSession? _session;
    private Manifest? _manifest;
    private ClientInfo? _client;
    /// <summary>
    /// Kept as a delegate rather than a string so ApplyLanguage can evaluate it again in the new
    /// language.
    /// </summary>
    private Func<string> _status = () => "";
    private Color _statusColor = Theme.MutedText;
    /// <summary>
    /// True while a manifest load, self-update, update run or guard run is in progress; the
    /// user-facing entry points return early or revert the selection while it is set.
    /// </summary>
    private bool _busy;
    private Bitmap? _background;
    private DateTime _doneStarted;
    /// <summary>
    /// Last download report, read by TogglePause to show the byte counts while paused.
    /// </summary>
    private UpdateProgress? _lastProgress;
    /// <summary>
    /// Set on resume so the next progress report starts a fresh ProgressTracker, keeping the paused
    /// time out of speed and remaining-time figures.
    /// </summary>
    private bool _resetTracker;
    /// <summary>
    /// Raised while RefreshClientList rebuilds the combo box, so the SelectedIndexChanged events it
    /// causes do not start a selection.
    /// </summary>
    private bool _suppressClientEvent;
    private static readonly TimeSpan NewsTimeout = TimeSpan.FromSeconds(10);

    public MainForm()
    {
        // Layout stays suspended while controls are created; DPI auto-scaling against 96 DPI
        // scales the fixed pixel coordinates below.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        InitializeWindow();
        InitializeControls();

        // Runs before HookLogic with the default language; at that point the client list is still
        // empty.
        ApplyLanguage();
        HookLogic();
        ResumeLayout(false);
        PerformLayout();
    }

    private void InitializeWindow()
    {
        // Every control coordinate in InitializeControls is laid out for this 1120 x 630 client
        // area at 96 DPI, and the fixed border keeps it from being resized.
        ClientSize = new Size(1120, 630);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.RegularFont;
        DoubleBuffered = true;

        if (Skin.LoadIcon() is { } icon)
        {
            Icon = icon;
        }
    }

    /// <summary>
    /// Caches one bitmap rendered for the current client size and the news and server panel bounds,
    /// and renders it again only when the client size changes.
    /// </summary>
    public Bitmap GetBackground()
    {
        // A minimised window reports a zero-sized client area; the existing bitmap is returned
        // instead of rendering one at that size.
        if (_background is not null && (ClientSize.Width < 1 || ClientSize.Height < 1))
        {
            return _background;
        }
        if (_background is null || _background.Size != ClientSize)
        {
            // The old bitmap is disposed before it is replaced, so only one is held at a time.
            _background?.Dispose();
            _background = Skin.RenderBackground(ClientSize, _panelNews.Bounds, _panelServers.Bounds);
        }
        return _background;
    }
    /// <summary>
    /// Drawing the whole prerendered bitmap here is what shows through the controls that
    /// MakeTransparent made transparent.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Bitmap b = GetBackground();
        e.Graphics.DrawImage(b, 0, 0, b.Width, b.Height);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _background?.Dispose();
            _doneTimer.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Scale factor against 96 DPI; at 144 DPI it is 1.5, which FillList uses to size its rows.
    /// </summary>
    private float Dpi96 => CurrentAutoScaleDimensions.Width / 96f;
    /// <summary>
    /// Walks the control tree recursively and makes every Label and Panel transparent, so they show
    /// the painted backdrop; buttons and progress bars keep their own look.
    /// </summary>
    private void MakeTransparent(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            if (c == _lblFolderPath || c == _cmbClient)
            {
                continue; // имеют непрозрачный фон
            }
            if (c is Label || c is Panel)
            {
                c.BackColor = Color.Transparent;
            }
            if (c.HasChildren)
            {
                MakeTransparent(c); // вложенные (списки новостей/серверов)
            }
        }
    }
    /// <summary>
    /// Places each control at absolute 96-DPI coordinates. The news and server panels each hold a
    /// header, an empty-state caption and a list that share one rectangle, and FillList shows
    /// either the list or the caption.
    /// </summary>
    private void InitializeControls()
    {
        _lblTitle.Visible = false;

        _btnLang.Location = new Point(1022, 42);
        _btnLang.Size = new Size(72, 30);
        Theme.ApplyFlatButton(_btnLang);
        _btnLang.Click += (_, _) => ToggleLanguage();

        _lblClientHeader.Location = new Point(34, 74);
        _lblClientHeader.Size = new Size(70, 28);
        _lblClientHeader.ForeColor = Theme.Text;
        _lblClientHeader.TextAlign = ContentAlignment.MiddleLeft;
        _panelClients.Location = new Point(108, 72);
        _panelClients.Size = new Size(262, 32);
        _panelClients.FlowDirection = FlowDirection.LeftToRight;

        _lblFolderHeader.Location = new Point(34, 110);
        _lblFolderHeader.Size = new Size(70, 28);
        _lblFolderHeader.ForeColor = Theme.Text;
        _lblFolderHeader.TextAlign = ContentAlignment.MiddleLeft;
        _lblFolderPath.Location = new Point(108, 109);
        _lblFolderPath.Size = new Size(150, 28);
        _lblFolderPath.BackColor = Color.FromArgb(18, 15, 11);
        _lblFolderPath.ForeColor = Theme.Text;
        _lblFolderPath.TextAlign = ContentAlignment.MiddleLeft;
        _lblFolderPath.Padding = new Padding(6, 0, 0, 0);
        _lblFolderPath.AutoEllipsis = true;
        // Draws a 1-pixel border just inside the label; the minus one keeps the right and bottom
        // edges inside the client area.
        _lblFolderPath.Paint += (_, e) =>
        {
            using Pen border = new(Theme.GoldDark, 1f);
            e.Graphics.DrawRectangle(border, 0, 0, _lblFolderPath.Width - 1, _lblFolderPath.Height - 1);
        };
        _btnChangeFolder.Location = new Point(264, 109);
        _btnChangeFolder.Size = new Size(106, 28);
        Theme.ApplyFlatButton(_btnChangeFolder);

        _panelNews.Location = new Point(28, 150);
        _panelNews.Size = new Size(348, 224);
        _lblNewsHeader.Location = new Point(16, 8);
        _lblNewsHeader.Size = new Size(200, 28);
        _lblNewsHeader.Font = Theme.SectionFont;
        _lblNewsHeader.ForeColor = Theme.Gold;
        _lblNewsHeader.TextAlign = ContentAlignment.MiddleLeft;
        _lblNoNews.Location = new Point(14, 48);
        _lblNoNews.Size = new Size(320, 164);
        _lblNoNews.ForeColor = Theme.MutedText;
        _lblNoNews.TextAlign = ContentAlignment.TopCenter;
        _panelNews.Controls.Add(_lblNewsHeader);
        _panelNews.Controls.Add(_lblNoNews);
        // The list gets the same location and size as _lblNoNews, so exactly one of them is seen
        // at a time.
        InitializeList(_newsList, new Point(14, 48), new Size(320, 164));
        _panelNews.Controls.Add(_newsList);

        _panelServers.Location = new Point(743, 150);
        _panelServers.Size = new Size(350, 224);
        _lblServersHeader.Location = new Point(16, 8);
        _lblServersHeader.Size = new Size(200, 28);
        _lblServersHeader.Font = Theme.SectionFont;
        _lblServersHeader.ForeColor = Theme.Gold;
        _lblServersHeader.TextAlign = ContentAlignment.MiddleLeft;
        _lblNoServers.Location = new Point(14, 48);
        _lblNoServers.Size = new Size(322, 164);
        _lblNoServers.ForeColor = Theme.MutedText;
        _lblNoServers.TextAlign = ContentAlignment.TopCenter;
        _panelServers.Controls.Add(_lblServersHeader);
        _panelServers.Controls.Add(_lblNoServers);
        InitializeList(_serversList, new Point(14, 48), new Size(322, 164));
        _panelServers.Controls.Add(_serversList);

        _lblFileHeader.Location = new Point(28, 394);
        _lblFileHeader.Size = new Size(130, 24);
        _lblFileHeader.ForeColor = Theme.Text;
        _lblFileHeader.TextAlign = ContentAlignment.MiddleLeft;
        _lblFileDetails.Location = new Point(160, 394);
        _lblFileDetails.Size = new Size(872, 24);
        _lblFileDetails.ForeColor = Theme.MutedText;
        _lblFileDetails.TextAlign = ContentAlignment.MiddleRight;
        _pbFile.Location = new Point(28, 421);
        _pbFile.Size = new Size(1004, 15);
        _lblFilePercent.Location = new Point(1040, 416);
        _lblFilePercent.Size = new Size(64, 26);
        _lblFilePercent.Font = Theme.BoldFont;
        _lblFilePercent.ForeColor = Theme.Gold;
        _lblFilePercent.TextAlign = ContentAlignment.MiddleLeft;

        _lblTotalHeader.Location = new Point(28, 448);
        _lblTotalHeader.Size = new Size(130, 24);
        _lblTotalHeader.ForeColor = Theme.Text;
        _lblTotalHeader.TextAlign = ContentAlignment.MiddleLeft;
        _lblTotalDetails.Location = new Point(160, 448);
        _lblTotalDetails.Size = new Size(872, 24);
        _lblTotalDetails.ForeColor = Theme.MutedText;
        _lblTotalDetails.TextAlign = ContentAlignment.MiddleRight;
        _pbTotal.Location = new Point(28, 475);
        _pbTotal.Size = new Size(1004, 15);
        _lblTotalPercent.Location = new Point(1040, 470);
        _lblTotalPercent.Size = new Size(64, 26);
        _lblTotalPercent.Font = Theme.BoldFont;
        _lblTotalPercent.ForeColor = Theme.Gold;
        _lblTotalPercent.TextAlign = ContentAlignment.MiddleLeft;

        _lblStatus.Location = new Point(28, 504);
        _lblStatus.Size = new Size(1064, 28);
        _lblStatus.ForeColor = Theme.MutedText;
        _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        _lblStatus.AutoEllipsis = true;

        _btnSite.Location = new Point(28, 550);
        _btnSite.Size = new Size(104, 40);
        _btnSite.Visible = false;      // appears only when the manifest provides a link
        Theme.ApplyFlatButton(_btnSite);
        _btnForum.Location = new Point(140, 550);
        _btnForum.Size = new Size(104, 40);
        _btnForum.Visible = false;
        Theme.ApplyFlatButton(_btnForum);
        _btnCabinet.Location = new Point(252, 550);
        _btnCabinet.Size = new Size(112, 40);
        _btnCabinet.Visible = false;
        Theme.ApplyFlatButton(_btnCabinet);

        _btnPause.Location = new Point(384, 550);
        _btnPause.Size = new Size(150, 40);
        _btnPause.Visible = false;
        Theme.ApplyFlatButton(_btnPause);

        // Covers the area of the two progress rows (y 398 to 494); ShowDone and HideDone switch
        // between it and those rows.
        _lblDone.Location = new Point(28, 398);
        _lblDone.Size = new Size(1064, 96);
        _lblDone.Font = Theme.DoneFont;
        _lblDone.ForeColor = Theme.Gold;
        _lblDone.TextAlign = ContentAlignment.TopCenter;
        _lblDone.Visible = false;

        _btnCheckAll.Location = new Point(652, 550);
        _btnCheckAll.Size = new Size(220, 40);
        Theme.ApplyFlatButton(_btnCheckAll);
        // Disabled at first; UpdateControls enables it only after a client has been updated in
        // this run.
        _btnPlay.Location = new Point(884, 540);
        _btnPlay.Size = new Size(210, 60);
        _btnPlay.Enabled = false;
        Theme.ApplyFlatButton(_btnPlay, isPrimary: true);

        Controls.Add(_lblTitle);
        Controls.Add(_btnLang);
        Controls.Add(_lblClientHeader);
        Controls.Add(_panelClients);
        Controls.Add(_lblFolderHeader);
        Controls.Add(_lblFolderPath);
        Controls.Add(_btnChangeFolder);
        Controls.Add(_panelNews);
        Controls.Add(_panelServers);
        Controls.Add(_lblFileHeader);
        Controls.Add(_lblFileDetails);
        Controls.Add(_pbFile);
        Controls.Add(_lblFilePercent);
        Controls.Add(_lblTotalHeader);
        Controls.Add(_lblTotalDetails);
        Controls.Add(_pbTotal);
        Controls.Add(_lblTotalPercent);
        Controls.Add(_lblStatus);
        Controls.Add(_btnSite);
        Controls.Add(_btnForum);
        Controls.Add(_btnCabinet);
        Controls.Add(_btnPause);
        Controls.Add(_lblDone);
        Controls.Add(_btnCheckAll);
        Controls.Add(_btnPlay);
        // Runs after every control is added so the nested lists are included; the row labels
        // FillList creates later set their own transparent background.
        MakeTransparent(this);
    }

    /// <summary>
    /// Switches between the two languages, then saves the choice; SaveSettings does nothing until
    /// StartupAsync has set the settings path.
    /// </summary>
    private void ToggleLanguage()
    {
        _currentLang = string.Equals(_currentLang, "ru", StringComparison.OrdinalIgnoreCase) ? "en" : "ru";
        _settings.Language = _currentLang;
        SaveSettings();
        ApplyLanguage();
    }
    /// <summary>
    /// Rewrites every caption in the current language. Byte and percent labels reset only when no
    /// work is running, so live progress stays on screen, and the client combo and both lists are
    /// rebuilt because their text is localised too.
    /// </summary>
    private void ApplyLanguage()
    {
        Text = Strings.Get(_currentLang, "app_title") + " " + AppConfig.BuildVersion;
        _lblTitle.Text = Strings.Get(_currentLang, "app_title");
        _btnLang.Text = Strings.Get(_currentLang, "lang_button");

        _lblClientHeader.Text = Strings.Get(_currentLang, "client_label");
        _lblFolderHeader.Text = Strings.Get(_currentLang, "folder_label");
        _lblFolderPath.Text = string.IsNullOrEmpty(CurrentFolderPath)
        ? Strings.Get(_currentLang, "empty_folder")
        : CurrentFolderPath;
        _btnChangeFolder.Text = Strings.Get(_currentLang, "btn_change_folder");

        _lblNewsHeader.Text = Strings.Get(_currentLang, "news_title");
        _lblNoNews.Text = Strings.Get(_currentLang, "no_news");
        _lblServersHeader.Text = Strings.Get(_currentLang, "servers_title");
        _lblNoServers.Text = Strings.Get(_currentLang, "no_servers");

        _lblFileHeader.Text = Strings.Get(_currentLang, "file_label");
        if (!_busy)
        {
            _lblFileDetails.Text = Strings.Get(_currentLang, "zero_bytes");
            _lblFilePercent.Text = Strings.Get(_currentLang, "zero_percent");
        }
        _lblTotalHeader.Text = Strings.Get(_currentLang, "total_label");
        if (!_busy)
        {
            _lblTotalDetails.Text = Strings.Get(_currentLang, "zero_bytes");
            _lblTotalPercent.Text = Strings.Get(_currentLang, "zero_percent");
        }
        _lblStatus.Text = _status();
        _lblStatus.ForeColor = _statusColor;
        _btnSite.Text = Strings.Get(_currentLang, "btn_site");
        _btnForum.Text = Strings.Get(_currentLang, "btn_forum");
        _btnCabinet.Text = Strings.Get(_currentLang, "btn_cabinet");
        _btnCheckAll.Text = Strings.Get(_currentLang, "btn_check_all");
        _btnPlay.Text = Strings.Get(_currentLang, "btn_play");
        _btnPause.Text = Strings.Get(_currentLang, _pause.IsPaused ? "btn_resume" : "btn_pause");
        _lblDone.Text = Strings.Get(_currentLang, "done_big");
        RefreshClientList();
        RenderLists();
    }
    /// <summary>
    /// Formats only when arguments are given, so a template is returned unchanged otherwise;
    /// T("status_done", 3, 1) fills the downloaded and deleted counts into that template.
    /// </summary>
    private string T(string key, params object[] args)
    {
        string format = Strings.Get(_currentLang, key);
        return args.Length == 0 ? format : string.Format(format, args);
    }

    #region Logic
    /// <summary>
    /// Wires all event handlers and places the client combo box inside its panel; nothing here
    /// touches the network.
    /// </summary>
    private void HookLogic()
    {
        _status = () => T("status_ready");               // чтобы переключатель языка обновлял строку статуса
        _statusColor = Theme.MutedText;
        _lblStatus.Text = _status();

        _cmbClient.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbClient.FlatStyle = FlatStyle.Flat;
        _cmbClient.BackColor = Theme.Panel;
        _cmbClient.ForeColor = Theme.Text;
        _cmbClient.Font = Theme.RegularFont;
        _cmbClient.Location = new Point(0, 2);
        _cmbClient.Size = new Size(258, 28);
        // Wrapped in Guarded so an exception from the selection becomes a status message instead
        // of escaping the event handler.
        _cmbClient.SelectedIndexChanged += async (_, _) => await Guarded(OnClientPickedAsync);
        _panelClients.Controls.Add(_cmbClient);

        Shown += OnShown;
        // On close: cancel all running work, resume a paused update so it can see the
        // cancellation, and stop the animation.
        FormClosing += (_, _) =>
        {
            _lifetime.Cancel();
            _pause.Resume();
            _doneTimer.Stop();
        };
        _doneTimer.Tick += OnDoneTick;

        _btnPause.Click += (_, _) => TogglePause();

        _btnSite.Click += (_, _) => OpenUrl(_manifest?.Links?.Site);
        _btnForum.Click += (_, _) => OpenUrl(_manifest?.Links?.Forum);
        _btnCabinet.Click += (_, _) => OpenUrl(_manifest?.Links?.Cabinet);

        _btnChangeFolder.Click += async (_, _) => await Guarded(ChangeFolderAsync);
        _btnCheckAll.Click += async (_, _) => await Guarded(CheckAllAsync);
        // Not wrapped in Guarded; PlayAsync catches its own exceptions.
        _btnPlay.Click += async (_, _) => await PlayAsync();

        // Sets the initial enabled state: Play and Change Folder stay disabled because no client
        // is selected yet.
        UpdateControls();
    }

    /// <summary>
    /// Lists start hidden and scroll when their rows overflow; FillList shows them once they have
    /// rows.
    /// </summary>
    private static void InitializeList(Panel list, Point location, Size size)
    {
        list.Location = location;
        list.Size = size;
        list.BackColor = Color.Transparent;
        list.AutoScroll = true;
        list.Visible = false;
    }

    /// <summary>
    /// The startup sequence runs only after the window is first shown; Guarded keeps exceptions
    /// from leaving this async void handler.
    /// </summary>
    private async void OnShown(object? sender, EventArgs e) => await Guarded(StartupAsync);

    /// <summary>
    /// Turns any exception from the action into a status message through HandleError, unless the
    /// form was disposed while the action awaited.
    /// </summary>
    private async Task Guarded(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                HandleError(ex);
            }
        }
    }

    /// <summary>
    /// Order matters: the settings path is chosen first, the language comes from the loaded
    /// settings, and the HTTP client and session must exist before LoadManifestAsync uses _session.
    /// </summary>
    private async Task StartupAsync()
    {
        string folder = UpdaterSettings.ChooseFolder(
            AppContext.BaseDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        // SelfUpdater.CleanUp runs with the running executable's path before the manifest is
        // loaded.
        if (Environment.ProcessPath is { } self)
        {
            SelfUpdater.CleanUp(self);
        }
        _settingsFile = Path.Combine(folder, "updater.ini");
        _settings = UpdaterSettings.Load(_settingsFile);
        // Only a saved "en" gives English; anything else, including a missing value, gives
        // Russian.
        _currentLang = string.Equals(_settings.Language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "ru";
        // The 30-second timeout applies to every request on this client, and the User-Agent
        // carries the build version.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("L2Updater/" + AppConfig.BuildVersion);
        // The session is given a SignatureVerifier built from AppConfig's trusted key bytes.
        _session = new UpdateSession(_http, new SignatureVerifier(AppConfig.TrustedKeyBytes()));

        SetStatus(() => T("status_ready"));
        ApplyLanguage();

        await LoadManifestAsync();
    }

    /// <summary>
    /// Loads the manifest with _busy set. The last accepted serial goes into the call and is raised
    /// afterwards, so the stored value never decreases: stored 12 and manifest 10 keeps 12. A
    /// failure leaves _manifest as it was and stops before self-update and client selection.
    /// </summary>
    private async Task LoadManifestAsync()
    {
        _busy = true;
        UpdateControls();
        try
        {
            SetStatus(() => T("status_loading"));
            string url = _settings.ManifestUrl ?? AppConfig.DefaultManifestUrl;
            Manifest manifest = await _session!.LoadManifestAsync(url, _settings.LastSerial, _lifetime.Token);
            _manifest = manifest;
            _settings.LastSerial = Math.Max(_settings.LastSerial, manifest.Serial);
            SaveSettings();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                HandleError(ex);
            }
            return;
        }
        finally
        {
            // _busy is cleared before the next steps run, because SelectClientAsync returns early
            // while it is set.
            _busy = false;
            if (!IsDisposed)
            {
                UpdateControls();
            }
        }

        // True means a restarted build was launched or the window is closing, so nothing else
        // should run.
        if (await SelfUpdateAsync(_manifest))
        {
            return; 
        }

        ApplyManifest(_manifest);
        // The task is discarded; LoadExtrasAsync catches its own errors, so news and status load
        // alongside client selection.
        _ = LoadExtrasAsync(_manifest);
        if (_clients.Count == 0)
        {
            SetStatus(() => T("no_clients"), error: true);
            return;
        }

        // Picks the last used client by id, else the first; force makes the check run even if that
        // client is already selected, as after a manifest reload from CheckAllAsync.
        ClientInfo client = _clients.FirstOrDefault(c => c.Id == _settings.LastClient) ?? _clients[0];
        await SelectClientAsync(client, force: true);
    }

    /// <summary>
    /// Returns true when this window is closing (a new build was started, or the window closed
    /// mid-download) and false to continue normal startup. It proceeds only when the executable can
    /// be replaced, the process was not started with UpdatedFlag, and the manifest offers a newer
    /// updater version.
    /// </summary>
    private async Task<bool> SelfUpdateAsync(Manifest manifest)
    {
        string? exe = Environment.ProcessPath;
        if (!SelfUpdater.CanReplaceSelf(exe))
        {
            return false;
        }

        if (Environment.GetCommandLineArgs().Contains(UpdatedFlag))
        {
            return false;
        }
        UpdaterInfo? info = manifest.Updater;
        if (info is null || !SelfUpdater.IsNewer(AppConfig.BuildVersion, info.Version))
        {
            return false;
        }

        _busy = true;
        ResetProgress();
        UpdateControls();
        try
        {
            SetStatus(() => T("status_self_update", info.Version));
            // Shows download progress in the total row: 5 MB done of 20 MB gives 5 * 100 / 20 = 25
            // percent.
            var progress = new Progress<long>(done =>
            {
                // Reports posted after the finally block has cleared _busy are ignored.
                if (IsDisposed || !_busy)
                {
                    return;
                }
                int percent = (int)(done * 100 / info.Size);
                _pbTotal.Value = percent;
                _lblTotalPercent.Text = percent + "%";
                _lblTotalDetails.Text = ProgressTracker.FormatBytes(done) + " / " + ProgressTracker.FormatBytes(info.Size);
            });
            var updater = new SelfUpdater(_http!);
            string candidate = await updater.DownloadAsync(info, exe!, progress, _lifetime.Token);
            // SelfUpdater.Replace swaps the downloaded file in at exe; the rollback below shows it
            // leaves the previous build at exe + ".old".
            SelfUpdater.Replace(exe!, candidate);

            try
            {
                // The new build is started with UpdatedFlag before this window closes.
                Process.Start(new ProcessStartInfo(exe!, UpdatedFlag) { UseShellExecute = false });
            }
            catch
            {
                // If the start fails, the rollback moves the file at exe back to candidate and exe
                // + ".old" back to exe, undoing the swap before rethrowing.
                File.Move(exe!, candidate, overwrite: true);              // вернуть новый билд
                File.Move(exe + ".old", exe!, overwrite: true);           // вернуть старый
                throw;
            }
            Close();
            return true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Closing during the download counts as handled: no status is set and startup stops.
            return true;
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                // A cancellation not caused by closing, such as the HttpClient timeout, is shown
                // as the timeout text; returning false lets startup go on with the current build.
                SetStatus(() => T("err_self_update", ex is OperationCanceledException ? T("err_timeout") : ex.Message), error: true);
            }
            return false;
        }
        finally
        {
            _busy = false;
            if (!IsDisposed)
            {
                UpdateControls();
            }
        }
    }
    /// <summary>
    /// Each link button is shown only when the manifest gives a non-blank link, and the client list
    /// is replaced by the manifest's clients.
    /// </summary>
    private void ApplyManifest(Manifest manifest)
    {
        _btnSite.Visible = !string.IsNullOrWhiteSpace(manifest.Links?.Site);
        _btnForum.Visible = !string.IsNullOrWhiteSpace(manifest.Links?.Forum);
        _btnCabinet.Visible = !string.IsNullOrWhiteSpace(manifest.Links?.Cabinet);
        _clients = manifest.Clients.ToList();
        RefreshClientList();
    }

    /// <summary>
    /// Falls back from the current language to "en" and then to the client id; in Russian mode with
    /// only an "en" title, the English title is returned.
    /// </summary>
    private string ClientTitle(ClientInfo client)
    {
        if (client.Title.TryGetValue(_currentLang, out string? title) && !string.IsNullOrWhiteSpace(title))
        {
            return title;
        }
        if (client.Title.TryGetValue("en", out title) && !string.IsNullOrWhiteSpace(title))
        {
            return title;
        }
        return client.Id;
    }

    /// <summary>
    /// Rebuilds the combo items in list order and selects the current client again by id; FindIndex
    /// gives -1 when the id is gone, which leaves nothing selected.
    /// </summary>
    private void RefreshClientList()
    {
        _suppressClientEvent = true;
        try
        {
            _cmbClient.Items.Clear();
            foreach (ClientInfo client in _clients)
            {
                _cmbClient.Items.Add(ClientTitle(client));
            }
            _cmbClient.SelectedIndex = _client is null ? -1 : _clients.FindIndex(c => c.Id == _client.Id);
        }
        finally
        {
            _suppressClientEvent = false;
        }
    }

    /// <summary>
    /// Ignores changes made in code and out-of-range indexes; while work runs, the visible
    /// selection is put back to the current client instead of switching.
    /// </summary>
    private async Task OnClientPickedAsync()
    {
        if (_suppressClientEvent)
        {
            return;
        }
        int index = _cmbClient.SelectedIndex;
        if (index < 0 || index >= _clients.Count)
        {
            return;
        }
        if (_busy)
        {
            RefreshClientList();      // не меняем выбор посреди проверки
            return;
        }
        await SelectClientAsync(_clients[index], force: false);
    }

    /// <summary>
    /// Skips a repeat of the current client unless force is set, then saves it as the last client,
    /// refreshes the labels and runs a quick check.
    /// </summary>
    private async Task SelectClientAsync(ClientInfo client, bool force)
    {
        if (_busy)
        {
            return;
        }
        if (!force && _client is not null && _client.Id == client.Id)
        {
            return;
        }
        _client = client;
        _settings.LastClient = client.Id;
        SaveSettings();
        RefreshClientList();
        RefreshFolderLabel();
        await RunUpdateAsync(fullCheck: false);
    }

    /// <summary>
    /// Returns the saved folder only if it still exists, so a deleted folder counts as unset and
    /// RunUpdateAsync asks for it again.
    /// </summary>
    private string? GetFolder(ClientInfo client)
    {
        return _settings.GameFolders.TryGetValue(client.Id, out string? folder) && Directory.Exists(folder)
            ? folder
            : null;
    }

    private void RefreshFolderLabel()
    {
        CurrentFolderPath = _client is null ? null : GetFolder(_client);
        _lblFolderPath.Text = string.IsNullOrEmpty(CurrentFolderPath)
        ? T("empty_folder")
        : CurrentFolderPath;
    }

    /// <summary>
    /// Opens the folder dialog, preselecting the saved folder when it still exists. On OK the
    /// folder is saved and the label refreshed; cancel or a blank path returns null and saves
    /// nothing.
    /// </summary>
    private string? PickFolder(ClientInfo client)
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = T("folder_dialog") + ": " + ClientTitle(client)
        };
        if (_settings.GameFolders.TryGetValue(client.Id, out string? existing) && Directory.Exists(existing))
        {
            dialog.SelectedPath = existing;
        }
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return null;
        }
        _settings.GameFolders[client.Id] = dialog.SelectedPath;
        // Clears this client's warning keys so the new folder can warn again; the "|" in the
        // prefix keeps id "main" from also clearing "main2|...".
        _warnedFolders.RemoveWhere(k => k.StartsWith(client.Id + "|", StringComparison.Ordinal));
        SaveSettings();
        RefreshFolderLabel();
        return dialog.SelectedPath;
    }

    /// <summary>
    /// Runs a quick check only after a new folder was actually chosen.
    /// </summary>
    private async Task ChangeFolderAsync()
    {
        if (_busy || _client is null)
        {
            return;
        }
        if (PickFolder(_client) is null)
        {
            return;
        }
        await RunUpdateAsync(fullCheck: false);
    }

    /// <summary>
    /// If no manifest has loaded yet, for example after a failed startup, it retries the manifest
    /// load, which then runs the selected client's quick check; otherwise it runs a full check.
    /// </summary>
    private async Task CheckAllAsync()
    {
        if (_busy)
        {
            return;
        }
        if (_manifest is null)
        {
            await LoadManifestAsync();
            return;
        }
        await RunUpdateAsync(fullCheck: true);
    }
    /// <summary>
    /// Shows a warning when the game folder lies under either Program Files directory; empty
    /// special-folder paths are dropped, and the HashSet makes it appear once per client and
    /// folder.
    /// </summary>
    private void WarnProgramFiles(ClientInfo client, string folder)
    {
        IEnumerable<string> programFiles = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }.Where(p => !string.IsNullOrEmpty(p));
        if (!GameLauncher.IsUnderProgramFiles(folder, programFiles))
        {
            return;
        }
        if (!_warnedFolders.Add(client.Id + "|" + folder))
        {
            return;      
        }
        MessageBox.Show(
        this,
        T("pf_warning"),
        Text,
        MessageBoxButtons.OK,
        MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Resolves the folder, asking for one if needed, then loads the file list and runs UpdateAsync
    /// with download and scan progress. On success the client counts as updated, which enables
    /// Play. The finally block always clears the busy and pause state.
    /// </summary>
    private async Task RunUpdateAsync(bool fullCheck)
    {
        ClientInfo? client = _client;
        if (client is null || _session is null)
        {
            return;
        }
        string? folder = GetFolder(client);
        folder ??= PickFolder(client);
        if (folder is null)
        {
            SetStatus(() => $"{ClientTitle(client)}: {T("folder_required")}");
            UpdateControls();
            return;
        }
        WarnProgramFiles(client, folder);
        _busy = true;
        ResetProgress();
        UpdateControls();
        // Progress<T> posts to the UI thread, so reports can arrive after UpdateAsync returns;
        // clearing this flag turns them into no-ops so they cannot overwrite the done view.
        bool running = true;
        try
        {
            SetStatus(() => $"{ClientTitle(client)}: {T("status_checking")}");
            FileList fileList = await _session.LoadFileListAsync(client, _lifetime.Token);
            // Maps each path to its expected size; TryAdd keeps the first size when a path appears
            // twice.
            Dictionary<string, long> sizes = new(StringComparer.Ordinal);
            foreach (FileEntry entry in fileList.Files)
            {
                sizes.TryAdd(entry.Path, entry.Size);
            }
            // The handler below replaces this captured tracker after a resume.
            var tracker = new ProgressTracker(TimeProvider.System);
            string? lastPath = null;
            long finishedBytes = 0;
            var progress = new Progress<UpdateProgress>(p =>
           {
               if (!running || IsDisposed)
               {
                   return;      
               }
               _lastProgress = p;
               // While paused, the latest report is recorded but the screen is left alone.
               if (_pause.IsPaused)
               {
                   return;
               }
               if (_resetTracker)
               {
                   tracker = new ProgressTracker(TimeProvider.System);      
                   _resetTracker = false;
               }
               if (!_btnPause.Visible)      
               {
                   _btnPause.Visible = true;
               }

               // BytesDone counts all files together; sizes of finished files are subtracted to
               // get this file's bytes. With file A of 100 bytes and then B of 50, a report of 130
               // on B gives finishedBytes 100, current 30 and 60 percent.
               if (p.CurrentPath != lastPath)
               {
                   if (lastPath is not null && sizes.TryGetValue(lastPath, out long done))
                       finishedBytes += done;
                   lastPath = p.CurrentPath;
               }
               long size = sizes.TryGetValue(p.CurrentPath, out long s) ? s : 0;
               // Clamped to the file size; a file missing from the list has size 0, no upper
               // bound, and shows 100 percent.
               long current = Math.Clamp(p.BytesDone - finishedBytes, 0, size > 0 ? size : long.MaxValue);
               int filePercent = size > 0 ? (int)(current * 100 / size) : 100;
               _pbFile.Value = filePercent;
               _lblFilePercent.Text = filePercent + "%";
               _lblFileDetails.Text = $"{p.CurrentPath} · {ProgressTracker.FormatBytes(current)} / {ProgressTracker.FormatBytes(size)}";
               // The tracker is fed overall totals and supplies the total percent, speed and
               // remaining time.
               tracker.Report(p.BytesDone, p.BytesTotal);
               _pbTotal.Value = tracker.Percent;
               _lblTotalPercent.Text = tracker.Percent + "%";
               _lblTotalDetails.Text = TotalDetails(p, tracker);
           });
            // Reports from the checking phase: the total bar shows bytes scanned and the file line
            // shows the file count, with 0 total bytes shown as 100 percent.
            var scanProgress = new Progress<ScanProgress>(p =>
            {
                if (!running || IsDisposed)
                {
                    return;
                }

                int percent = p.BytesTotal > 0 ? (int)(p.BytesDone * 100 / p.BytesTotal) : 100;
                // Only the bar value is clamped to 0..100; the label shows the computed percent.
                _pbTotal.Value = Math.Clamp(percent, 0, 100);
                _lblTotalPercent.Text = percent + "%";
                _lblFileDetails.Text = $"{T("status_checking")} {p.FileIndex} / {p.FileCount}";
                _lblTotalDetails.Text = ProgressTracker.FormatBytes(p.BytesDone) + " / " + ProgressTracker.FormatBytes(p.BytesTotal);
            });
            UpdateResult result = await _session.UpdateAsync(
            client, fileList, folder, fullCheck, progress, _lifetime.Token, scanProgress, _pause);

            running = false;
            _updatedClients.Add(client.Id);
            ShowDone();
            // Nothing downloaded means the files already matched, so a plain all-ok status is
            // shown.
            if (result.Downloaded == 0)
            {
                SetStatus(() => $"{ClientTitle(client)}: {T("status_all_ok")}");
            }
            else
            {
                SetStatus(() => $"{ClientTitle(client)}: {T("status_done", result.Downloaded, result.Deleted)}");
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Закрытие окна посреди обновления — выходим молча.
        }
        catch (Exception ex)
        {
            running = false;
            if (!IsDisposed)
            {
                HandleError(ex);
            }
        }
        finally
        {
            running = false;
            _busy = false;
            // Resuming here leaves no pause carried into the next run, and the pause button goes
            // back to its hidden "pause" state.
            _pause.Resume();
            if (!IsDisposed)
            {
                _btnPause.Visible = false;
                _btnPause.Text = T("btn_pause");
                UpdateControls();
            }
        }
    }
    /// <summary>
    /// Pausing shows the last known byte counts with a paused mark; resuming flags the handler to
    /// start a fresh tracker.
    /// </summary>
    private void TogglePause()
    {
        if (_pause.IsPaused)
        {
            _pause.Resume();
            _resetTracker = true;      
            _btnPause.Text = T("btn_pause");
        }
        else
        {
            _pause.Pause();
            _btnPause.Text = T("btn_resume");
            if (_lastProgress is { } p)
            {
                _lblTotalDetails.Text = $"{ProgressTracker.FormatBytes(p.BytesDone)} / {ProgressTracker.FormatBytes(p.BytesTotal)} · {T("paused")}";
            }
        }
    }
    /// <summary>
    /// Builds a new array of the eight controls of both progress rows on each access.
    /// </summary>
    private Control[] ProgressRows => new Control[]
    {
        _lblFileHeader, _lblFileDetails, _pbFile, _lblFilePercent,
        _lblTotalHeader, _lblTotalDetails, _pbTotal, _lblTotalPercent
    };
    /// <summary>
    /// Hides both progress rows and the pause button, shows the done caption and starts its pulse
    /// from now.
    /// </summary>
    private void ShowDone()
    {
        foreach (Control row in ProgressRows)
        {
            row.Visible = false;
        }
            _btnPause.Visible = false;

        _lblDone.Text = T("done_big");
        _lblDone.ForeColor = Theme.Gold;
        _lblDone.Visible = true;
        _doneStarted = DateTime.UtcNow;
        _doneTimer.Start();
    }
    /// <summary>
    /// Stops the pulse and puts the progress rows back; ResetProgress calls it before each run.
    /// </summary>
    private void HideDone()
    {
        _doneTimer.Stop();
        _lblDone.Visible = false;
        foreach (Control row in ProgressRows)
        {
            row.Visible = true;
        }
    }

    /// <summary>
    /// Pulses the caption colour with a 1.2-second period and stops after 6 seconds, five pulses,
    /// ending on plain gold. At 0.6 seconds the cosine is -1, so k is 0 and the colour is at its
    /// darkest.
    /// </summary>
    private void OnDoneTick(object? sender, EventArgs e)
    {
        const double WaveSeconds = 1.2;
        const double TotalSeconds = 6;
        double elapsed = (DateTime.UtcNow - _doneStarted).TotalSeconds;
        if (elapsed >= TotalSeconds)
        {
            _lblDone.ForeColor = Theme.Gold;
            _doneTimer.Stop();
            return;
        }
        double k = (1 + Math.Cos(2 * Math.PI * elapsed / WaveSeconds)) / 2;    // 1 → 0 → 1
        // The darkest shade sits 22 percent of the way from the panel colour towards gold.
        Color dark = Blend(Theme.Panel, Theme.Gold, 0.22);
        _lblDone.ForeColor = Blend(dark, Theme.Gold, k);      
    }

    /// <summary>
    /// Linear blend per channel with full opacity: k 0 gives from, k 1 gives to, and red 20 to 220
    /// at k 0.5 gives 120.
    /// </summary>
    private static Color Blend(Color from, Color to, double k) => Color.FromArgb(
    (int)(from.R + (to.R - from.R) * k),
    (int)(from.G + (to.G - from.G) * k),
    (int)(from.B + (to.B - from.B) * k));
    /// <summary>
    /// Joins bytes, speed and time left with " · ". Speed appears only when positive and time only
    /// when the tracker has an estimate. Minutes use Math.Round, which rounds halves to even: 150
    /// seconds is 2.5 minutes and shows 2.
    /// </summary>
    private string TotalDetails(UpdateProgress p, ProgressTracker tracker)
    {
        var parts = new List<string> { $"{ProgressTracker.FormatBytes(p.BytesDone)} / {ProgressTracker.FormatBytes(p.BytesTotal)}" };

        double speed = tracker.BytesPerSecond;
        if (speed > 0)
        {
            parts.Add(ProgressTracker.FormatBytes((long)speed) + T("per_second"));
        }

        if (tracker.Remaining is { } left)
        {
            parts.Add(left < TimeSpan.FromMinutes(1)
            ? T("less_than_minute")
            : T("minutes", (int)Math.Round(left.TotalMinutes)));
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Clears the done view, the pause state and the stored report, and zeroes both bars and their
    /// labels before a new run.
    /// </summary>
    private void ResetProgress()
    {
        HideDone();
        _pause.Resume();
        _lastProgress = null;
        _resetTracker = false;
        _pbFile.Value = 0;
        _pbTotal.Value = 0;
        _lblFilePercent.Text = T("zero_percent");
        _lblTotalPercent.Text = T("zero_percent");
        _lblFileDetails.Text = T("zero_bytes");
        _lblTotalDetails.Text = T("zero_bytes");
    }

    /// <summary>
    /// Maps exception types to status texts: manifest or unsafe-path errors give the tampering
    /// message, update errors carry their message, and a cancellation that reaches here is shown as
    /// a timeout.
    /// </summary>
    private void HandleError(Exception ex)
    {
        if (ex is ManifestException or UnsafePathException)
        {
            SetStatus(() => T("err_tampered"), error: true);
        }
        else if (ex is UpdateException)
        {
            SetStatus(() => T("err_update", ex.Message), error: true);
        }
        else if (ex is OperationCanceledException)
        {
            SetStatus(() => T("err_update", T("err_timeout")), error: true);
        }
        else
        {
            SetStatus(() => T("err_unknown", ex.Message), error: true);
        }
    }

    /// <summary>
    /// Stores the text as a delegate so ApplyLanguage can re-render it; errors use the Offline
    /// colour.
    /// </summary>
    private void SetStatus(Func<string> text, bool error = false)
    {
        _status = text;
        _statusColor = error ? Theme.Offline : Theme.MutedText;
        _lblStatus.Text = _status();
        _lblStatus.ForeColor = _statusColor;
    }

    /// <summary>
    /// Play needs all of these: no work running, a selected client, an update finished for it in
    /// this run, and its folder still existing.
    /// </summary>
    private void UpdateControls()
    {
        _cmbClient.Enabled = !_busy;
        _btnChangeFolder.Enabled = !_busy && _client is not null;
        _btnCheckAll.Enabled = !_busy;
        _btnPlay.Enabled = !_busy && _client is not null && _updatedClients.Contains(_client.Id) && GetFolder(_client) is not null;
    }

    /// <summary>
    /// Builds the launch info, lets the guard veto the launch, starts the game and minimises the
    /// window. A refused elevation prompt and cancellation end quietly; other errors show a launch
    /// error.
    /// </summary>
    private async Task PlayAsync()
    {
        ClientInfo? client = _client;
        if (client is null)
        {
            return;
        }
        if (GetFolder(client) is not { } folder)
        {
            return;
        }
        try
        {
            ProcessStartInfo startInfo = GameLauncher.BuildStartInfo(client, folder);
            if (!await RunGuardAsync(client, folder)) 
            {
                return; 
            }
            try
            {
                Process.Start(startInfo);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 740)
            {
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                Process.Start(startInfo);
            }
            WindowState = FormWindowState.Minimized;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Пользователь отказал в проверке прав администратора.
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SetStatus(() => T("err_launch", ex.Message), error: true);
        }
    }

    /// <summary>
    /// Returns true when no guard is set up for this client. Otherwise it runs the guard with _busy
    /// set, blocks the launch with a specific message for each blocking decision, and on any other
    /// decision puts back the status shown before.
    /// </summary>
    private async Task<bool> RunGuardAsync(ClientInfo client, string folder)
    {
        ProcessStartInfo? guardInfo = L2Updater.Core.GuardRunner.BuildStartInfo(client, folder, AppConfig.BuildVersion);
        if (guardInfo is null)
        {
            return true;
        }
        Func<string> previousStatus = _status;
        _busy = true;
        UpdateControls();
        try
        {
            SetStatus(() => $"{ClientTitle(client)}: {T("status_guard")}");
            int? exitCode = await L2Updater.Core.GuardRunner.RunAsync(guardInfo, L2Updater.Core.GuardRunner.DefaultTimeout, _lifetime.Token);
            switch (L2Updater.Core.GuardRunner.Decide(exitCode))
            {
                case L2Updater.Core.GuardDecision.BlockVirtualMachine:
                    SetStatus(() => T("guard_vm"), error: true);
                    return false;
                case L2Updater.Core.GuardDecision.BlockUntrustedServer:
                    SetStatus(() => T("guard_untrusted"), error: true);
                    return false;
                case L2Updater.Core.GuardDecision.BlockRejected:
                    SetStatus(() => T("guard_rejected"), error: true);
                    return false;
                case L2Updater.Core.GuardDecision.BlockOutdatedLauncher:
                    SetStatus(() => T("guard_outdated"), error: true);
                    return false;
                default:
                    SetStatus(previousStatus);
                    return true;
            }
        }
        finally
        {
            _busy = false;
            UpdateControls();
        }
    }

    /// <summary>
    /// Opens only absolute http or https addresses with the shell's default handler; anything else
    /// is ignored.
    /// </summary>
    private static void OpenUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return;
        }
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // Даже если браузер не запустился — апдатер закрываться не должен.
        }
    }

    /// <summary>
    /// Does nothing until StartupAsync sets the settings path, and ignores write failures so the
    /// window keeps working.
    /// </summary>
    private void SaveSettings()
    {
        if (_settingsFile.Length == 0)
        {
            return;
        }
        try
        {
            _settings.Save(_settingsFile);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both downloads start before either is awaited, so they run at the same time. Results replace
    /// the lists only if the form still exists; any failure leaves the previous lists shown.
    /// </summary>
    private async Task LoadExtrasAsync(Manifest manifest)
    {
        try
        {
            Task<byte[]?> newsTask = FetchLimitedAsync(manifest.NewsUrl);
            Task<byte[]?> statusTask = FetchLimitedAsync(manifest.StatusUrl);
            IReadOnlyList<NewsItem> news = NewsFeed.ParseNews(await newsTask);
            IReadOnlyList<ServerStatus> servers = NewsFeed.ParseStatus(await statusTask);
            if (IsDisposed)
            {
                return;
            }
            _news = news;
            _servers = servers;
            RenderLists();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fetches an https URL into memory, reading at most NewsFeed.MaxBytes + 1 bytes, so a longer
    /// body comes back one byte over the limit rather than cut exactly at it. Any failure, status
    /// error or non-https address returns null.
    /// </summary>
    private async Task<byte[]?> FetchLimitedAsync(string? url)
    {
        const int Chunk = NewsFeed.MaxBytes + 1;
        try
        {
            if (_http is null || !Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme != Uri.UriSchemeHttps)
                return null;

            // The linked token ends on window close or after NewsTimeout, and covers both the
            // headers and the body read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);              // один срок на ответ
            cts.CancelAfter(NewsTimeout);
            // ResponseHeadersRead lets the body be read from the stream in pieces instead of being
            // buffered whole.
            using var resp = await _http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!resp.IsSuccessStatusCode)
                return null;
            Stream stream = await resp.Content.ReadAsStreamAsync(cts.Token);
            try
            {
                byte[] buffer = new byte[Chunk];
                int total = 0;
                // ReadAsync may return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full or the stream ends.
                while (total < buffer.Length)
                {
                    int r = await stream.ReadAsync(buffer.AsMemory(total), cts.Token);
                    if (r == 0)
                        break;
                    total += r;
                }
                // Copies only the bytes actually read; a 300-byte body returns a 300-byte array.
                return buffer.AsSpan(0, total).ToArray();
            }
            finally { await stream.DisposeAsync(); }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// News rows get a yyyy-MM-dd date prefix when dated and are gold and clickable when they have
    /// a URL. Server rows read offline, a player count or just the name, coloured by online state.
    /// </summary>
    private void RenderLists()
    {
        FillList(_newsList, _lblNoNews, _news.Select(n =>
        {
            string text = n.Date is { } d ? $"{d:yyyy-MM-dd}  {n.Title}" : n.Title;
            return (text, n.Url is null ? Theme.Text : Theme.Gold, n.Url);
        }).ToList());

        FillList(_serversList, _lblNoServers, _servers.Select(s =>
        {
            string text = !s.Online ? s.Name + " — " + T("offline")
            : s.Players is { } count ? $"{s.Name} — {count} {T("players_suffix")}"
            : s.Name;
            return (text, s.Online ? Theme.Online : Theme.Offline, (string?)null);
        }).ToList());
    }

    /// <summary>
    /// Disposes the old row labels, then stacks one label per row; the list is shown when there are
    /// rows and the empty caption when there are none.
    /// </summary>
    private void FillList(Panel list, Label emptyCaption, List<(string Text, Color Color, string? Url)> rows)
    {
        list.SuspendLayout();
        foreach (Control control in list.Controls.Cast<Control>().ToArray())
        {
            control.Dispose();
        }
        list.Controls.Clear();
        // 28 pixels at 96 DPI, 42 at 144 DPI.
        int rowHeight = (int)(28 * Dpi96);
        // Leaves room for the vertical scrollbar so it does not cover row text.
        int rowWidth = list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            Label label = new()
            {
                Location = new Point(0, i * rowHeight),
                Size = new Size(rowWidth, rowHeight),
                Text = row.Text,
                ForeColor = row.Color,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            if (row.Url is not null)
            {
                // The URL is copied into a local so each click handler captures its own row's
                // link.
                string url = row.Url;
                label.Cursor = Cursors.Hand;
                label.Click += (_, _) => OpenUrl(url);
            }
            list.Controls.Add(label);
        }
        list.Visible = rows.Count > 0;
        emptyCaption.Visible = rows.Count == 0;
        list.ResumeLayout();
    }
    #endregion
}
