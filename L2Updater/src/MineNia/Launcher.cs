/*
 * Hosts the launcher as a borderless Windows Forms window filled by a WebView2 page served from
 * embedded resources: strings the page posts go to HandleAction, and state snapshots go back as
 * JSON. A 600 ms timer runs MonitorGuards, which drops guard processes that have exited, reposts
 * state and applies a staged game update once the game can be managed. A five-minute timer repeats
 * background update checks. Checks, installs, repairs and launches share the root, stage, detail,
 * working, discovery and stagedGame fields, updated from UI-thread continuations, and the
 * lastCheck and latestNewsRequest counters let a newer request make an older one's results be
 * discarded.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Nova;

namespace MineNia;

sealed class Launcher : Form
{
    /// <summary>
    /// The only URL navigation may reach and the only source whose web messages are accepted;
    /// requests under its host are answered from embedded resources rather than the network.
    /// </summary>
    const string Page = "https://launcher.nova.invalid/index.html";
    readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Loaded once at construction and used for the news URL, play executable, repair and patch
    /// notes, while update and install paths call Deployment.LoadPublic on each use.
    /// </summary>
    readonly Deployment deployment;
    readonly System.Net.Http.HttpClient http;
    readonly System.Windows.Forms.Timer poll;
    readonly System.Windows.Forms.Timer updatePoll;
    readonly string installDirectory;
    readonly string prefs;
    /// <summary>
    /// Result of the last install check for a folder that is not yet a game; installId holds the
    /// check id it came from, so an "install:N" message naming an older check is ignored.
    /// </summary>
    GameInstallOffer? installOffer;
    int installId;
    /// <summary>
    /// True when the folder already holds something besides .nova, or an install cache, so the page
    /// offers a repair instead of a fresh install.
    /// </summary>
    bool partialInstall;
    /// <summary>
    /// Non-null blocks installing until a foreground check clears it.
    /// </summary>
    string? installProblem;
    string root = "";
    string detail = "Choose a game folder";
    string stage = "idle";
    /// <summary>
    /// One monitor per guard process started or restored; their identities are saved so a restarted
    /// launcher can pick them up again.
    /// </summary>
    readonly List<GuardMonitor> guards = new();
    /// <summary>
    /// True during an install, repair, launch or staged-update apply; it feeds GameAvailability and
    /// keeps the update timer from starting checks.
    /// </summary>
    bool working;
    bool updateChecked;
    StagedGameUpdate? stagedGame;
    DateTime nextInstallAttempt;
    readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Token source of the CheckUpdates call in flight; non-null makes ApplyStagedGame and the
    /// update timer wait.
    /// </summary>
    CancellationTokenSource? discovery;
    /// <summary>
    /// Incremented by every CheckUpdates call, and results tagged with an older id are dropped;
    /// choosing a folder (id 1) and then retrying (id 2) makes id 1's late offer fail the lastCheck
    /// != id test.
    /// </summary>
    int lastCheck;
    Task backgroundWork = Task.CompletedTask;
    Task gameCommit = Task.CompletedTask;
    int latestNewsRequest;
    /// <summary>
    /// Records compare by value, so State posts only when some field actually changed.
    /// </summary>
    LauncherState? lastState;
    public Launcher() : this(AppContext.BaseDirectory, Local.StateDir)
    {
    }
    async Task Open()
    {
        // Staged launcher activation is tried only when no guard is alive in a stage other than
        // "running"; Any stops polling at the first such guard.
        bool activated = !guards.Any(static g => g.Poll() && g.Stage != "running");
        if (activated) activated = await PublicRelease.TryActivateStagedLauncher(http, installDirectory, root, closing.Token);
        // After activation the form closes before any web view is built.
        if (activated) { Close(); return; }
        if (closing.IsCancellationRequested) return;
        var env = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Local.StateDir, "WebView2"));
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsNonClientRegionSupportEnabled = true;
        // New windows are swallowed and navigation away from Page is cancelled, so the view stays
        // on the single served page.
        core.NewWindowRequested += static (_, e) => e.Handled = true;
        core.NavigationStarting += static (_, e) => e.Cancel = e.Uri != Page;
        core.AddWebResourceRequestedFilter("https://launcher.nova.invalid/*", CoreWebView2WebResourceContext.All);
        // Paths under the page host map to manifest resources under "art/"; "/css/main.css"
        // becomes "art/css/main.css" with type text/css. Other extensions or missing resources get
        // a 404 with no body.
        core.WebResourceRequested += (_, e) =>
        {
            string path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            string? type = Path.GetExtension(path) switch { ".html" => "text/html; charset=utf-8", ".js" => "text/javascript", ".css" => "text/css", ".json" => "application/json", ".png" => "image/png", ".webp" => "image/webp", _ => null };
            var stream = type is null ? null : typeof(Launcher).Assembly.GetManifestResourceStream("art/" + path);
            e.Response = env.CreateWebResourceResponse(stream, stream is null ? 404 : 200, stream is null ? "Not Found" : "OK", "Content-Type: " + (type ?? "text/plain") + "\r\nX-Content-Type-Options: nosniff");
        };
        core.WebMessageReceived += async (_, e) =>
        {
            if (e.Source != Page) return;
            // Any failure in an action turns into a failed stage, an error message to the page and
            // a state repost.
            try { await HandleAction(e.TryGetWebMessageAsString()); }
            catch (Exception error) { detail = error.Message; stage = "failed"; Post(new { type = "error", detail }); State(); }
        };
        core.Navigate(Page);
        // Guard monitoring begins only once the page is loading.
        poll.Start();
    }
    void Post(object data)
    {
        // Messages sent before the web view exists or after disposal are silently dropped.
        if (!IsDisposed && web.CoreWebView2 is not null)
            web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(data));
    }
    /// <summary>
    /// Game counts come from GameInstance.Inspect only when the folder exists; an IO or access
    /// failure yields a failed snapshot with play and manage both off.
    /// </summary>
    LauncherState CurrentState()
    {
        int active = 0, ready = 0;
        if (Directory.Exists(root))
        {
            try { (active, ready) = GameInstance.Inspect(root); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return new(root, "Could not check running games. " + error.Message, "failed", guards.Count, 0, false, false);
            }
        }
        // The newest guard not yet in the "running" stage, if any, marks a launch still in
        // progress.
        var pending = guards.LastOrDefault(static g => g.Stage != "running");
        var (visibleActive, canPlay, canManage) = GameAvailability.Read(active, ready, guards.Count, pending is not null, working);
        if (!IsGameRoot(root))
        {
            var offer = installOffer;
            string installDetail = working ? detail : installProblem ?? "Install the game to get started.";
            // An offer is actionable only if managing is allowed and no problem is recorded;
            // otherwise InstallId is 0, which no check id matches because ids start at 1.
            bool offerReady = canManage && installProblem is null && offer is not null;
            return new(root, installDetail, working ? stage : "idle", visibleActive, ready, false, canManage, true,
                offerReady ? installId : 0, offer is null ? null : DownloadSize(offer.DownloadBytes),
                canManage && installProblem is not null, offerReady && partialInstall);
        }
        // Cases run in order: busy or no games shows the current stage; a pending guard shows
        // launching with managing off; more active than ready games turns play off; for example 2
        // active and 1 ready gives "Game starting…".
        if (working || visibleActive == 0) return new(root, detail, stage, visibleActive, ready, canPlay, canManage);
        if (pending is not null) return new(root, "Starting game…", "launching", visibleActive, ready, canPlay, false);
        if (active > ready) return new(root, "Game starting. Play unlocks when the game is ready.", "launching", visibleActive, ready, false, false);
        string visibleDetail = visibleActive > 1 ? $"{visibleActive} games open" : "Game open";
        return new(root, visibleDetail, "running", visibleActive, ready, canPlay, false);
    }
    /// <summary>
    /// force reposts an unchanged state, used when the page loads or an action is refused.
    /// </summary>
    void State(bool force = false)
    {
        var next = CurrentState();
        if (!force && next == lastState) return;
        lastState = next;
        Post(new
        {
            type = "state", root = next.Root, detail = next.Detail, stage = next.Stage,
            activeGames = next.ActiveGames, readyGames = next.ReadyGames, canPlay = next.CanPlay, canManage = next.CanManage,
            needsInstall = next.NeedsInstall, installId = next.InstallId, installSize = next.InstallSize,
            retryInstall = next.RetryInstall, repairInstall = next.RepairInstall
        });
    }
    /// <summary>
    /// Writes root and guard identities in the shape the constructor reads back through
    /// Preferences.
    /// </summary>
    void Save() => Local.Save(prefs, new { root, guards = guards.Select(static g => g.Identity).ToArray() });
    string IdleDetail() => !IsGameRoot(root) ? "Install the game to get started." : "Ready to play";
    /// <summary>
    /// A folder counts as a game when L2.bin exists in the play executable's relative directory
    /// beneath it; path and access errors count as "not a game".
    /// </summary>
    bool IsGameRoot(string directory)
    {
        if (string.IsNullOrEmpty(directory)) return false;
        try
        {
            return File.Exists(Local.Under(directory, Path.Combine(Path.GetDirectoryName(deployment.PlayExecutable)!, "L2.bin")));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
    /// <summary>
    /// Rejects missing folders, drive roots (no parent), the Windows folder and anything inside it,
    /// and the exact profile, desktop, documents, program files, app data and Downloads folders;
    /// subfolders of those others are allowed, so Desktop is refused but Desktop\Game passes.
    /// </summary>
    static void ValidateInstallFolder(string folder)
    {
        // Trimming the trailing separator lets "C:\Windows\" match the Windows folder path
        // exactly.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var info = new DirectoryInfo(full);
        if (!info.Exists || info.Parent is null) throw new InvalidDataException("Choose a dedicated game folder.");
        // Its return value is unused, so only an exception it raises matters here.
        Local.Under(full, ".nova");
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Off Windows there is no Windows folder (an empty path), which every absolute path would
        // start with.
        bool protectedLocation = windows.Length > 0 && (full.Equals(windows, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            || new[] {
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData,
            }.Any(f => full.Equals(Environment.GetFolderPath(f), StringComparison.OrdinalIgnoreCase))
            || full.Equals(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), StringComparison.OrdinalIgnoreCase);
        if (protectedLocation) throw new InvalidDataException("Choose a dedicated game folder, such as D:\\Games\\L2 Nova.");
    }
    /// <summary>
    /// An existing game folder is taken as is, while any other folder must pass validation, whose
    /// exception reaches HandleAction's handler.
    /// </summary>
    bool Choose()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose an existing L2 Nova game or an empty folder for installation.",
            ShowNewFolderButton = true,
            SelectedPath = root,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        string selected = Path.GetFullPath(dialog.SelectedPath);
        if (!IsGameRoot(selected)) ValidateInstallFolder(selected);
        // A new folder invalidates any staged update and install offer before the foreground check
        // that is started without awaiting.
        stagedGame = null;
        root = selected;
        installOffer = null;
        installProblem = null;
        detail = IdleDetail();
        stage = "idle";
        Save();
        State();
        _ = CheckUpdates(background: false);
        return true;
    }
    /// <summary>
    /// Failures that count as expected update errors; anything else propagates.
    /// </summary>
    static bool IsUpdateError(Exception error) => error is IOException or UnauthorizedAccessException
        or System.Net.Http.HttpRequestException or OperationCanceledException or JsonException
        or InvalidDataException or ArgumentException or FormatException or ObjectDisposedException;
    /// <summary>
    /// Swallows expected errors so one failing branch does not fault the Task.WhenAll that joins
    /// launcher and game checks.
    /// </summary>
    static async Task QuietUpdate(Func<Task> action)
    {
        try { await action(); }
        catch (Exception error) when (IsUpdateError(error)) { }
    }
    async Task CheckUpdates(bool background = false, bool afterRepair = false)
    {
        if (closing.IsCancellationRequested) return;
        // Each call cancels and waits for the previous check, then gives up if another call began
        // meanwhile.
        int id = ++lastCheck;
        await StopBackgroundWork();
        if (closing.IsCancellationRequested || id != lastCheck) return;
        // Linked to closing so shutdown cancels the check too; disposed at method end, after
        // discovery is cleared.
        using var check = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        discovery = check;
        // Captured so a folder change during the check can be detected before results are stored.
        string folder = root;
        bool fresh = !IsGameRoot(folder);
        // A foreground check clears install state and posts it, so the page drops stale offers
        // right away.
        if (!background)
        {
            installOffer = null;
            installProblem = null;
            partialInstall = false;
            State();
        }
        try
        {
            var launcherCheck = QuietUpdate(() => Task.Run(() => PublicRelease.StageLauncherUpdate(http, installDirectory, check.Token), check.Token));
            // For a non-game folder a background check does nothing and a foreground one reads the
            // install offer; for a game folder the update is found, reusing the staged one when
            // the release is unchanged, else staging anew.
            var gameCheck = fresh ? background ? Task.CompletedTask : ReadInstallOffer(folder, id, check.Token)
                : QuietUpdate(async () =>
                {
                    var current = stagedGame;
                    var patcher = new Patcher(http, Deployment.LoadPublic());
                    var offer = await Task.Run(async () =>
                    {
                        var found = await patcher.CheckForGameUpdate(folder, check.Token, current?.Release, afterRepair);
                        return found is null ? null : current?.Release == found ? current : await patcher.StageGameUpdate(folder, found, check.Token);
                    }, check.Token);
                    // Stored only when this check is still the latest and the folder is unchanged.
                    if (!check.IsCancellationRequested && id == lastCheck && root == folder) stagedGame = offer;
                });
            backgroundWork = Task.WhenAll(launcherCheck, gameCheck);
            await backgroundWork;
        }
        finally
        {
            // Cleared only if a newer call has not already replaced it.
            if (discovery == check) discovery = null;
        }
    }
    async Task StopBackgroundWork()
    {
        discovery?.Cancel();
        await backgroundWork;
    }
    /// <summary>
    /// Skips when nothing is staged, work or a check is running, the retry delay has not passed,
    /// the launcher is closing, the folder changed, or the game cannot be managed.
    /// </summary>
    async Task ApplyStagedGame()
    {
        var pending = stagedGame;
        if (pending is null || working || discovery is not null || DateTime.UtcNow < nextInstallAttempt
            || closing.IsCancellationRequested || root != pending.Root || !CurrentState().CanManage) return;
        working = true;
        stage = "checking";
        detail = "Installing game update…";
        State();
        try
        {
            var patcher = new Patcher(http, Deployment.LoadPublic());
            // A refused apply keeps the update staged and retries no sooner than three seconds
            // later; an update error discards it.
            if (await Task.Run(() => patcher.TryApplyStagedGameUpdate(pending, closing.Token))) stagedGame = null;
            else nextInstallAttempt = DateTime.UtcNow.AddSeconds(3);
        }
        catch (Exception error) when (IsUpdateError(error)) { stagedGame = null; }
        finally
        {
            working = false;
            // Skipped while closing so shutdown does not repost state.
            if (!closing.IsCancellationRequested) { stage = "idle"; detail = IdleDetail(); State(); }
        }
    }
    async Task ReadInstallOffer(string folder, int id, CancellationToken token)
    {
        try
        {
            var offer = await Task.Run(async () =>
            {
                ValidateInstallFolder(folder);
                return await new Patcher(http, Deployment.LoadPublic()).CheckGameInstall(folder, installDirectory, token);
            }, token);
            // Results from a superseded check or folder are discarded.
            if (token.IsCancellationRequested || root != folder || lastCheck != id) return;
            // A folder holding only .nova without an install cache counts as empty; one with any
            // other subfolder counts as partial.
            partialInstall = Directory.EnumerateDirectories(folder).Any(path => !Path.GetFileName(path).Equals(".nova", StringComparison.OrdinalIgnoreCase))
                || Directory.Exists(Local.Under(folder, ".nova/install-cache"));
            installOffer = offer; installId = id;
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            if (root != folder || lastCheck != id) return;
            // Recording the problem turns on the page's retry option until a foreground check
            // clears it.
            installProblem = "Installation unavailable. " + error.Message;
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        finally { if (!token.IsCancellationRequested && root == folder && lastCheck == id) State(); }
    }
    async Task InstallGame(int id)
    {
        var selected = installOffer;
        string folder = root;
        // The id must match the current offer and the folder must still need installing, so
        // duplicate or stale install messages do nothing.
        if (selected is null || id != installId || !CurrentState().CanManage || IsGameRoot(folder) || installProblem is not null) return;
        working = true; stage = "checking"; detail = "Installing game…"; State();
        // Working is set first so the timers start no new check while the old one is stopped.
        await StopBackgroundWork();
        var token = closing.Token;
        try
        {
            ValidateInstallFolder(folder);
            var throttle = Stopwatch.StartNew();
            var progress = new Progress<string>(message =>
            {
                // Progress marshals reports to the UI thread, and they only update the page while
                // this install's offer is still current.
                if (!token.IsCancellationRequested && working && installOffer == selected) { detail = message; State(); }
            });
            var patcher = new Patcher(http, Deployment.LoadPublic());
            await Task.Run(() => patcher.InstallGame(folder, installDirectory, selected, message =>
            {
                // Messages arriving within 180 ms of the last forwarded one are dropped to limit
                // state posts.
                if (throttle.ElapsedMilliseconds < 180) return; ((IProgress<string>)progress).Report(message); throttle.Restart();
            }, token), token);
            token.ThrowIfCancellationRequested();
            // Success makes the folder a game, so IdleDetail now reports it ready to play.
            installOffer = null; stage = "idle"; detail = IdleDetail(); Save();
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (Exception error) { installProblem = error.Message; stage = "failed"; }
        finally { working = false; if (!token.IsCancellationRequested) State(); }
    }
    async Task<string> ReadPatchNotes()
    {
        // The launcher version uses the first three components of the assembly version.
        string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
        string status;
        try
        {
            var manifest = await new Patcher(http, deployment).Manifest();
            status = $"Client version {manifest.Version}\nPublished {manifest.GeneratedAtUtc.ToUniversalTime():yyyy-MM-dd HH:mm} UTC\n{manifest.Files.Length:N0} files in the current patch.";
        }
        catch (Exception error) { status = "Could not load the server feed. " + error.Message; }
        return "Launcher version " + version + "\n" + status;
    }
    async Task HandleAction(string action)
    {
        switch (action)
        {
            case "minimize": WindowState = FormWindowState.Minimized; return;
            case "maximize": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; return;
            case "closeWindow": Close(); return;
        }
        // The first "ready" starts the update timer and a foreground check; later ones only resend
        // the full state.
        if (action == "ready") { State(force: true); if (!updateChecked) { updateChecked = true; updatePoll.Start(); await CheckUpdates(background: false); } return;}
        if (action.StartsWith("weather:", StringComparison.Ordinal))
        {
            var weather = await LocalWeather.Read(action, closing.Token);
            if (!IsDisposed && !closing.IsCancellationRequested) Post(weather);
            return;
        }
        if (action == "news")
        {
            // Each request takes a number, and only the newest one posts results or errors.
            int request = ++latestNewsRequest;
            try
            {
                var items = await NewsFeed.Read(http, deployment.NewsUrl);
                if (request == latestNewsRequest) Post(new { type = "news", posts = JsonSerializer.SerializeToElement(items, Deployment.Json) });
            }
            catch (Exception error) when (error is System.Net.Http.HttpRequestException or IOException or TaskCanceledException or JsonException or InvalidDataException)
            { if (request == latestNewsRequest) Post(new { type = "news", error = true }); }
            return;
        }
        if (action == "patch") { string notes = await ReadPatchNotes(); Post(new { type = "text", view = action, detail = notes }); return;}
        var current = CurrentState();
        // Play needs CanPlay and every other action needs CanManage; a refused play forces a
        // repost so the page gets the current state even if unchanged.
        if (action == "play" ? !current.CanPlay : !current.CanManage) { State(force: action == "play"); return; }
        if (action == "folder") { Choose(); return; }
        if (action == "retryInstall" && current.NeedsInstall) { await CheckUpdates(background: false); return; }
        if (action.StartsWith("install:", StringComparison.Ordinal) && int.TryParse(action.AsSpan(8), out int offerId)) { await InstallGame(offerId); return; }
        // Unknown actions are ignored.
        if (action is not ("repair" or "play")) return;
        if (!IsGameRoot(root))
        {
            // For a non-game folder, repair means resuming the install with the current offer
            // after confirmation.
            if (action == "repair" && current.RepairInstall && MessageBox.Show(
                this, $"Verify and restore the game in {root}? The remaining download is {current.InstallSize}.",
                "Verify and repair", MessageBoxButtons.OKCancel) == DialogResult.OK) await InstallGame(current.InstallId);
            else State(force: true);
            return;
        }
        // Set for repair and launch alike; the finally block clears it and reposts even when the
        // dialog is cancelled.
        working = true;
        try
        {
            if (action == "repair")
            {
                State();
                if (MessageBox.Show(this, "Verify this game folder and replace missing or changed patch files?\n\n" + root,
                    "Verify and repair", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                // Background checks are stopped and the staged update dropped, since repair may
                // replace the same files.
                await StopBackgroundWork();
                stagedGame = null;
                stage = "checking"; detail = "Reading patch manifest…"; State();
                var throttle = Stopwatch.StartNew();
                int repaired = await new Patcher(http, deployment).Repair(root, message => { if (throttle.ElapsedMilliseconds < 180) return; detail = message; State(); throttle.Restart(); });
                // The follow-up check passes afterRepair so the update search knows the files were
                // just verified.
                stage = "idle"; detail = $"Verified · {repaired} files repaired"; _ = CheckUpdates(background: false, afterRepair: true); return;
            }
            stage = "launching"; detail = "Checking game files…"; State();
            // A missing or changed file sends a repairNeeded message naming its relative path.
            try { await PublicRelease.PreparePlay(http, installDirectory, root, deployment); }
            catch (GameFilesNeedRepairException missing)
            {
                stage = "failed"; detail = "Game files need repair.";
                Post(new { type = "repairNeeded", file = missing.RelativePath }); return;
            }

            if (IsDisposed || Disposing) return;
            // The guard executable runs from the launcher folder with the game folder and a fresh
            // run id as arguments.
            var guardInfo = new ProcessStartInfo(Path.Combine(installDirectory, "NovaAntiCheat.exe")) { UseShellExecute = false, WorkingDirectory = installDirectory };
            string run = Guid.NewGuid().ToString("N");
            guardInfo.ArgumentList.Add(root); guardInfo.ArgumentList.Add(run);
            var guardProcess = Process.Start(guardInfo) ?? throw new IOException("Could not start Nova AntiCheat.");
            // The monitor keeps the process, run id and start time; Save persists them so a
            // restart can restore the guard.
            guards.Add(new GuardMonitor(guardProcess, run, GuardMonitor.StartedAt(guardProcess)));
            stage = "launching";
            detail = "Starting Nova AntiCheat…";
            Save();
        }
        finally
        {
            working = false; State();
        }
    }
    void MonitorGuards()
    {
        // When the last posted NeedsInstall disagrees with the folder now on disk, such as L2.bin
        // appearing, a foreground check is rerun.
        if (!working && lastState is not null && lastState.NeedsInstall == IsGameRoot(root))
        {
            stage = "idle"; detail = IdleDetail(); _ = CheckUpdates(background: false);
        }
        bool changed = false;
        // Walking backwards keeps RemoveAt from skipping the next guard.
        for (int i = guards.Count - 1; i >= 0; i--)
        {
            var guard = guards[i];
            if (!guard.Poll())
            {
                guard.Dispose();
                guards.RemoveAt(i);
                changed = true;
                // The exited guard's final stage becomes the launcher's stage unless other work
                // owns it.
                if (!working) { stage = guard.Stage; detail = stage == "failed" ? "Game protection stopped." : IdleDetail(); }
            }
        }
        if (changed) { try { Save(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { } }
        State();
        // A new apply starts only after the previous one has finished.
        if (stagedGame is not null && gameCommit.IsCompleted) gameCommit = ApplyStagedGame();
    }
/// <summary>
/// Guards holds the list; GuardPid, Run and Started describe a single guard and are used only when
/// Guards is absent.
/// </summary>
private record Preferences(string Root, GuardIdentity[]? Guards, int GuardPid, string? Run, long Started);
/// <summary>
/// Value equality of this record lets State skip identical snapshots.
/// </summary>
private record LauncherState(string Root, string Detail, string Stage, int ActiveGames, int ReadyGames, bool CanPlay, bool CanManage, bool NeedsInstall = false, int InstallId = 0, string? InstallSize = null, bool RetryInstall = false, bool RepairInstall = false);

    /// <summary>
    /// Values stay in bytes below 1 MiB and in MiB below 1 GiB: 1,572,864 bytes gives "1.5 MiB" and
    /// 5,368,709,120 gives "5 GiB".
    /// </summary>
    static string DownloadSize(long bytes) => bytes < 1024L * 1024 * 1024 ? bytes < 1024 * 1024 ? $"{bytes:N0} bytes" : $"{bytes / 1048576.0:0.#} MiB" : $"{bytes / 1073741824.0:0.#} GiB";
    /// <summary>
    /// Clears those bits from the default window style.
    /// </summary>
    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.Style &= ~0xC00000; return cp; } }
    protected override void WndProc(ref Message message)
    {
        const int WmNcCalcSize = 0x83, WmNcPaint = 0x85;
        // In the normal state a zero result makes the client area cover the whole window, and the
        // non-client paint below is suppressed.
        if (message.Msg == WmNcCalcSize && WindowState == FormWindowState.Normal) { message.Result = IntPtr.Zero; return; }
        if (WindowState == FormWindowState.Normal)
        {
            if (message.Msg == 0x86) message.LParam = new IntPtr(-1);
            if (message.Msg == WmNcPaint) { message.Result = IntPtr.Zero; return; }
        }
        base.WndProc(ref message);
        // After default handling, a result of 1 in the normal state is replaced with an edge or
        // corner value when the point lies within the Padding band.
        if (message.Msg != 0x84 || message.Result.ToInt32() != 1 || WindowState != FormWindowState.Normal) return;
        long coordinates = message.LParam.ToInt64();
        // Casting each half to short keeps negative coordinates negative on monitors left of or
        // above the primary one.
        var point = PointToClient(new Point((short)coordinates, (short)(coordinates >> 16)));
        bool left = point.X < Padding.Left, right = point.X >= ClientSize.Width - Padding.Right;
        bool top = point.Y < Padding.Top, bottom = point.Y >= ClientSize.Height - Padding.Bottom;
        if (top) message.Result = (IntPtr)(left ? 13 : right ? 14 : 12);
        else if (bottom) message.Result = (IntPtr)(left ? 16 : right ? 17 : 15);
        else if (left) message.Result = (IntPtr)10;
        else if (right) message.Result = (IntPtr)11;
    }
internal Launcher(string launcherDirectory, string stateDirectory)
{
    deployment = Deployment.Load();
    http = Local.Http();
    poll = new System.Windows.Forms.Timer { Interval = 600 };
    updatePoll = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromMinutes(5).TotalMilliseconds };
    installDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDirectory));
    Text = "L2Nova · Interlude";
    MinimumSize = new Size(780, 480);
    ClientSize = new Size(1230, 730);
    StartPosition = FormStartPosition.CenterScreen;
    Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
    BackColor = Color.FromArgb(9, 23, 36);
    web.DefaultBackgroundColor = BackColor;
    Padding = new Padding(4);
    Controls.Add(web);
    Directory.CreateDirectory(stateDirectory);
    // The preferences file is keyed by the launcher folder so separate copies keep separate
    // settings.
    prefs = Path.Combine(stateDirectory, Local.FolderKey(installDirectory) + ".launcher.json");
    root = installDirectory;
    try
    {
        // A missing per-folder file falls back to the shared launcher.json.
        bool current = File.Exists(prefs);
        var saved = JsonSerializer.Deserialize<Preferences>(
            File.ReadAllText(current ? prefs : Path.Combine(stateDirectory, "launcher.json")),
            Deployment.Json);
        // The shared file is trusted only when its root has the same FolderKey as this launcher's
        // folder.
        if (saved is not null && Directory.Exists(saved.Root)
            && (current || Local.FolderKey(saved.Root) == Local.FolderKey(installDirectory)))
        {
            root = Path.GetFullPath(saved.Root);
            // Null entries are dropped and each guard pid restored once; monitors that Restore
            // cannot rebuild are skipped.
            foreach (var item in (saved.Guards ?? (saved.Run is null ? [] : [new GuardIdentity(saved.GuardPid, saved.Run, saved.Started)])).Where(static g => g is not null).DistinctBy(static g => g.GuardPid))
            {
                var guard = GuardMonitor.Restore(item);
                if (guard is not null) guards.Add(guard);
            }
        }
    }
    catch (Exception error) when (error is IOException or JsonException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
    detail = IdleDetail();
    Shown += async (_, _) =>
    {
        try { await Open(); }
        catch (Exception error)
        {
            // Any failure opening the web interface is reported, and the window closes.
            MessageBox.Show(
                "Could not open the launcher interface. Check that Microsoft Edge WebView2 Runtime is installed.\n\n" + error.Message,
                Text);
            Close();
        }
    };
    Resize += (_, _) => Post(new
    {
        type = "windowState",
        maximized = WindowState == FormWindowState.Maximized,
        minimized = WindowState == FormWindowState.Minimized
    });
    poll.Tick += (_, _) => MonitorGuards();
    updatePoll.Tick += async (_, _) =>
    {
        // Skipped while busy or while another check is running.
        if (!working && discovery is null) await CheckUpdates(background: true);
    };
    FormClosing += async (_, e) =>
    {
        // With nothing pending the close proceeds at once.
        if (backgroundWork.IsCompleted && gameCommit.IsCompleted) return;
        e.Cancel = true;
        // Repeated close attempts while waiting are ignored.
        if (closing.IsCancellationRequested) return;
        closing.Cancel();
        poll.Stop();
        updatePoll.Stop();
        try { await Task.WhenAll(backgroundWork, gameCommit); }
        finally { if (!IsDisposed) BeginInvoke(Close); }
    };
    FormClosed += (_, _) =>
    {
        // Cancels again in case the close needed no wait, then releases timers, guard monitors and
        // the HTTP client.
        closing.Cancel();
        updatePoll.Dispose();
        poll.Stop();
        foreach (var guard in guards) guard.Dispose();
        http.Dispose();
    };
}
}
