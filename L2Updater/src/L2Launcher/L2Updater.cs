/*
 * Windows Forms launcher that keeps a game folder in line with a remote file list, then starts the
 * game. Defaults are overridden by an optional ini file, and a news text is loaded from the update
 * address once the form is shown. A BackgroundWorker downloads a tab-separated manifest, hashes
 * each listed local file with SHA-256 and re-downloads those whose size or hash differs, reporting
 * progress to the UI. Each download lands in a ".part" file and replaces its target only after its
 * size and hash match. If the launcher's own exe is downloaded, DoUpdate sets _selfUpdate, and the
 * completion handler then hands over to a batch script that swaps the new exe in and restarts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace L2Launcher
{
    /// <summary>
    /// One manifest line: the file's SHA-256 as lowercase hex, its size in bytes, and its path
    /// relative to _root with forward slashes.
    /// </summary>
    public class Entry
    {
        public string Hash;
        public long Size;
        public string Path;
    }

    public class LauncherForm : Form
    {
        /// <summary>
        /// Folder of the running exe; every manifest path and the game exe are resolved under it.
        /// </summary>
        readonly string _root;
        string _updateUrl;
        string _gameExe;
        string _gameArgs;
        string _title;
        readonly Label _status;
        readonly ProgressBar _bar;
        readonly TextBox _news;
        readonly Button _play;
        readonly Button _check;
        readonly System.ComponentModel.BackgroundWorker _worker;
        /// <summary>
        /// Written by DoUpdate on the worker thread and read by RunWorkerCompleted on the UI
        /// thread, which runs only after DoWork has returned, so the value it sees is final.
        /// </summary>
        bool _selfUpdate;

        public LauncherForm()
        {
            _root = AppDomain.CurrentDomain.BaseDirectory;
            _updateUrl = "https://203.0.113.10/updates/";
            _gameExe = @"system\l2.exe";
            _gameArgs = "";
            _title = "Lineage II High Five";
            // Runs after the defaults are set and before any control is built, so ini values
            // replace the defaults and an ini Title reaches both the caption and the heading
            // label.
            ReadConfig();

            Text = _title + " - L2Updater";
            ClientSize = new System.Drawing.Size(640, 420);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(24, 20, 16);
            ForeColor = System.Drawing.Color.FromArgb(232, 215, 176);
            Font = new System.Drawing.Font("Segoe UI", 10f);
            // If extracting the icon fails, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label();
            title.Text = _title;
            title.Font = new System.Drawing.Font("Georgia", 22f, System.Drawing.FontStyle.Bold);
            title.ForeColor = System.Drawing.Color.FromArgb(243, 217, 156);
            title.AutoSize = false;
            title.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            title.SetBounds(0, 10, 640, 50);
            Controls.Add(title);

            _news = new TextBox();
            _news.Multiline = true;
            _news.ReadOnly = true;
            _news.ScrollBars = ScrollBars.Vertical;
            _news.BackColor = System.Drawing.Color.FromArgb(34, 28, 22);
            _news.ForeColor = System.Drawing.Color.FromArgb(232, 215, 176);
            _news.BorderStyle = BorderStyle.FixedSingle;
            _news.SetBounds(20, 70, 600, 220);
            _news.Text = "Loading news...";
            Controls.Add(_news);

            _status = new Label();
            _status.SetBounds(20, 300, 600, 22);
            _status.Text = "Checking for updates...";
            Controls.Add(_status);

            _bar = new ProgressBar();
            _bar.SetBounds(20, 326, 600, 22);
            Controls.Add(_bar);

            _check = new Button();
            _check.Text = "Check files";
            _check.SetBounds(20, 362, 140, 40);
            _check.FlatStyle = FlatStyle.Flat;
            _check.Click += delegate { StartUpdate(); };
            Controls.Add(_check);

            _play = new Button();
            _play.Text = "PLAY";
            _play.Font = new System.Drawing.Font("Georgia", 14f, System.Drawing.FontStyle.Bold);
            _play.SetBounds(440, 356, 180, 50);
            _play.FlatStyle = FlatStyle.Flat;
            _play.BackColor = System.Drawing.Color.FromArgb(120, 84, 30);
            _play.Enabled = false;
            _play.Click += delegate { Play(); };
            Controls.Add(_play);

            _worker = new System.ComponentModel.BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.DoWork += DoUpdate;
            _worker.ProgressChanged += delegate(object s, System.ComponentModel.ProgressChangedEventArgs e)
            {
                // Clamped to 0..100, the bar's default range, because assigning a value outside
                // that range to ProgressBar.Value throws.
                _bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                if (e.UserState != null) _status.Text = e.UserState.ToString();
            };
            _worker.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                _check.Enabled = true;
                if (e.Error != null)
                {
                    _status.Text = "Update failed: " + e.Error.Message + " You can still play.";
                    // After a failure, Play is enabled only if the game exe exists at its
                    // configured path.
                    _play.Enabled = File.Exists(Path.Combine(_root, _gameExe));
                }
                else if (_selfUpdate)
                {
                    // Play stays disabled here: the launcher exits and its replacement starts.
                    RestartIntoNewLauncher();
                }
                else
                {
                    _bar.Value = 100;
                    _status.Text = e.Result == null ? "Ready." : e.Result.ToString();
                    _play.Enabled = true;
                }
            };

            Shown += delegate {
                // Runs synchronously on the UI thread, so the form is already visible while the
                // news downloads.
                LoadNews();
                if (!Directory.Exists(Path.Combine(_root, "system")))
                {
                    // No update starts automatically without a system folder, but the Check files
                    // button is enabled so the user can start one.
                    _status.Text = "Put L2Updater.exe into the Lineage II High Five client folder, next to the system folder.";
                    _check.Enabled = true;
                    return;
                }
                StartUpdate();
            };
        }

        /// <summary>
        /// Reads key=value lines, skipping blank lines, lines starting with # or ; and lines
        /// without '='. The key is the text before the first '=', so a value may itself contain
        /// '='. Unknown keys are ignored, and a later duplicate key overwrites an earlier one. A
        /// non-empty UpdateUrl gets a trailing slash if it lacks one, so file names can be appended
        /// directly.
        /// </summary>
        void ReadConfig()
        {
            string file = Path.Combine(_root, "L2Updater.ini");
            if (!File.Exists(file)) return;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";") || !line.Contains("=")) continue;
                string key = line.Substring(0, line.IndexOf('=')).Trim();
                string value = line.Substring(line.IndexOf('=') + 1).Trim();
                if (key == "UpdateUrl") _updateUrl = value.Length == 0 || value.EndsWith("/") ? value : value + "/";
                else if (key == "GameExe") _gameExe = value;
                else if (key == "GameArgs") _gameArgs = value;
                else if (key == "Title") _title = value;
            }
        }

        /// <summary>
        /// A new client per request, with a no-cache header that asks intermediate caches not to
        /// serve stored copies.
        /// </summary>
        static WebClient Client()
        {
            WebClient c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "L2Updater/1.0";
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return c;
        }

        void LoadNews()
        {
            if (_updateUrl.Length == 0) { _news.Text = "No update address."; return; }
            try
            {
                using (WebClient c = Client())
                {
                    c.Encoding = Encoding.UTF8;
                    // The UTC tick count makes each request URL unique, so a cached news file is
                    // not reused.
                    string text = c.DownloadString(_updateUrl + "news.txt?" + DateTime.UtcNow.Ticks);
                    // The TextBox shows line breaks only as \r\n. Collapsing \r\n to \n first
                    // keeps an existing \r\n from becoming \r\r\n.
                    _news.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
            }
            catch (Exception e)
            {
                _news.Text = "News are not available right now (" + e.Message + ").";
            }
        }

        /// <summary>
        /// Re-entry while the worker runs is ignored. An empty or non-https address skips updating
        /// and enables Play at once.
        /// </summary>
        void StartUpdate()
        {
            if (_worker.IsBusy) return;
            if (_updateUrl.Length == 0) { _status.Text = "No update address: playing without updates."; _play.Enabled = true; return; }
            // the manifest's hashes are only as trustworthy as its transport: plain http is refused
            if (!_updateUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { _status.Text = "The update address must use https: playing without updates."; _play.Enabled = true; return; }
            _play.Enabled = false;
            _check.Enabled = false;
            _bar.Value = 0;
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, the same form the manifest hashes take after
        /// ToLowerInvariant.
        /// </summary>
        static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Escapes each segment but keeps the slashes between them, e.g. "system/My File.dat"
        /// becomes "system/My%20File.dat".
        /// </summary>
        static string UrlPath(string path)
        {
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        /// <summary>
        /// Runs on the worker thread and reaches the UI only through ReportProgress. Any exception
        /// (network, a size that long.Parse rejects, a damaged download) ends the run and reaches
        /// RunWorkerCompleted as e.Error.
        /// </summary>
        void DoUpdate(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            _selfUpdate = false;
            _worker.ReportProgress(0, "Downloading the file list...");
            string manifest;
            using (WebClient c = Client())
            {
                c.Encoding = Encoding.UTF8;
                manifest = c.DownloadString(_updateUrl + "manifest.txt?" + DateTime.UtcNow.Ticks);
            }

            var entries = new System.Collections.Generic.List<Entry>();
            // Expected line form: hash, tab, size, tab, path. Fields beyond the third are ignored.
            foreach (string raw in manifest.Split('\n'))
            {
                string line = raw.Trim('\r', ' ');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('\t');
                if (parts.Length < 3) continue;
                Entry entry = new Entry();
                entry.Hash = parts[0].ToLowerInvariant();
                entry.Size = long.Parse(parts[1]);
                entry.Path = parts[2].Replace('\\', '/');
                // Paths containing "..", starting with '/' or containing ':' are dropped, so only
                // relative paths without parent steps remain.
                if (entry.Path.Contains("..") || entry.Path.StartsWith("/") || entry.Path.Contains(":")) continue;
                entries.Add(entry);
            }

            // what is missing or damaged?
            var download = new System.Collections.Generic.List<Entry>();
            long total = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                // Percent of entries checked so far, e.g. entry 50 of 200 reports 50 * 100 / 200 =
                // 25.
                _worker.ReportProgress(entries.Count == 0 ? 0 : i * 100 / entries.Count, "Checking files: " + (i + 1) + " / " + entries.Count);
                string local = Path.Combine(_root, entry.Path.Replace('/', '\\'));
                // The && order compares the size first, so a file is hashed only when its size
                // already matches.
                if (File.Exists(local) && new FileInfo(local).Length == entry.Size && Sha256(local) == entry.Hash) continue;
                download.Add(entry);
                total += entry.Size;
            }
            if (download.Count == 0) { e.Result = "The game is up to date."; return; }

            long done = 0;
            for (int i = 0; i < download.Count; i++)
            {
                Entry entry = download[i];
                string local = Path.Combine(_root, entry.Path.Replace('/', '\\'));
                // Compared against the whole manifest path, so only an entry at the root of the
                // folder can match the launcher's file name.
                bool self = string.Equals(entry.Path, Path.GetFileName(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase);
                // For the launcher itself the chain is, e.g., L2Updater.exe.new.part, then
                // L2Updater.exe.new, because a running exe cannot be overwritten.
                string target = self ? local + ".new" : local;
                string part = target + ".part";
                string dir = Path.GetDirectoryName(target);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // Byte-based percent computed in long before the int cast, e.g. 3 MB done of 12 MB
                // gives 25.
                _worker.ReportProgress(total == 0 ? 0 : (int)(done * 100 / total), "Downloading " + entry.Path + " (" + (i + 1) + " / " + download.Count + ", " + (entry.Size / 1024) + " KB)");
                using (WebClient c = Client())
                {
                    c.DownloadFile(_updateUrl + "files/" + UrlPath(entry.Path), part);
                }

                // A mismatched download is deleted and the exception stops the remaining
                // downloads. Files already moved into place stay updated.
                if (new FileInfo(part).Length != entry.Size || Sha256(part) != entry.Hash)
                {
                    File.Delete(part);
                    throw new Exception("the download of " + entry.Path + " is damaged, try again");
                }
                if (File.Exists(target))
                {
                    // Clearing the attributes lets a read-only target be deleted before the move.
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Delete(target);
                }
                File.Move(part, target);
                done += entry.Size;
                // Set only after the new exe has passed the check and been moved to its ".new"
                // name.
                if (self) _selfUpdate = true;
            }
            e.Result = "Updated " + download.Count + " file(s). The game is up to date.";
        }

        /// <summary>
        /// The script pings the loopback three times, roughly two seconds, so the launcher can exit
        /// first. It then overwrites the exe with the ".new" file, starts it, and deletes itself
        /// through %~f0. The script path in the temp folder is reused on each run.
        /// </summary>
        void RestartIntoNewLauncher()
        {
            // a running exe cannot replace itself: a helper script waits, moves the new one in and starts it
            string exe = Application.ExecutablePath;
            string script = Path.Combine(Path.GetTempPath(), "l2updater-update.bat");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("ping 127.0.0.1 -n 3 > nul");
            sb.AppendLine("move /y \"" + exe + ".new\" \"" + exe + "\" > nul");
            sb.AppendLine("start \"\" \"" + exe + "\"");
            sb.AppendLine("del \"%~f0\"");
            File.WriteAllText(script, sb.ToString());
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"");
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.CreateNoWindow = true;
            Process.Start(info);
            Application.Exit();
        }

        /// <summary>
        /// Starts the configured game with its folder as the working directory, then closes the
        /// main form, which ends Application.Run.
        /// </summary>
        void Play()
        {
            string exe = Path.Combine(_root, _gameExe);
            if (!File.Exists(exe))
            {
                MessageBox.Show("Game not found: " + exe + "\nPut L2Updater.exe into the Lineage II client folder (next to the system folder).", _title);
                return;
            }
            ProcessStartInfo info = new ProcessStartInfo(exe, _gameArgs);
            info.WorkingDirectory = Path.GetDirectoryName(exe);
            Process.Start(info);
            Close();
        }

        [STAThread]
        public static void Main()
        {
            // Limits the WebClient https requests to TLS 1.2 for the whole process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.Run(new LauncherForm());
        }
    }
}
