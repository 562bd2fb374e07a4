/*
 * Runs a game launcher window that fetches a remote manifest, decides whether the installed copy
 * under "app" matches it, and then launches, offers an update, or asks the user what to do. An
 * update builds a fresh copy in "update/<version>": changed files are downloaded, and unchanged
 * ones are hard-linked or copied from the current install. The whole folder is verified, then
 * swapped in with two directory renames, keeping the previous install as "app.old". Work runs on
 * thread-pool tasks while Status, Progress, Prompt and Launch marshal back to the UI thread. The
 * _busy flag blocks user closing during work, and ExitCode reports how the window ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MELDENEX.Launcher
{
    // The launcher's single window. Three jobs, strictly in order: fetch the
    // manifest, apply an update (stage, verify, swap), start the game. The
    // staged files verify before they go live.
    internal class LauncherForm : Form
    {
        private static readonly Color Bg = Color.FromArgb(11, 10, 9);
        private static readonly Color Bone = Color.FromArgb(204, 194, 179);
        private static readonly Color Dim = Color.FromArgb(133, 128, 117);
        private static readonly Color BarBg = Color.FromArgb(28, 26, 23);
        private static readonly Color BtnBg = Color.FromArgb(36, 34, 30);

        /// <summary>
        /// Paths below are all derived from the launcher's own folder, so the game, staging area,
        /// manifest copy and log always sit beside the launcher.
        /// </summary>
        private readonly Options _opts;
        private readonly string _root;
        private readonly string _appDir;
        private readonly string _appOldDir;
        private readonly string _localManifestPath;
        private readonly string _logPath;

        private Label _status;
        private Panel _barBg, _barFill;
        private Button _first, _second;
        private Action _onFirst, _onSecond;
        /// <summary>
        /// Set after a successful swap so Launch keeps the "app.old" folder that the swap has just
        /// created.
        /// </summary>
        private bool _swappedThisRun;
        /// <summary>
        /// True while work is running; the FormClosing handler uses it to refuse a user close, and
        /// Prompt, Launch and Quit clear it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stays 3 unless Launch sets 0 or Quit sets 2, so any other way the window closes reports
        /// 3.
        /// </summary>
        public int ExitCode = 3;

        /// <summary>
        /// Win32 call that makes lpFileName a second name for an existing file; Update treats a
        /// false return as the cue to copy instead.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string existingFileName, IntPtr securityAttributes);

        public LauncherForm(Options opts)
        {
            _opts = opts;
            // Trimming the trailing separator keeps logged paths tidy and gives Path.Combine one
            // consistent base.
            _root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            _appDir = Path.Combine(_root, "app");
            _appOldDir = Path.Combine(_root, "app.old");
            _localManifestPath = Path.Combine(_root, "manifest.json");
            _logPath = Path.Combine(_root, "launcher.log");

            Text = Program.GameName;
            BackColor = Bg;
            ForeColor = Bone;
            ClientSize = new Size(560, 250);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10f);

            var logo = new Label();
            logo.Text = "Z O M B I E   G A M E";
            logo.Font = new Font("Segoe UI", 20f, FontStyle.Regular);
            logo.ForeColor = Bone;
            logo.AutoSize = false;
            logo.TextAlign = ContentAlignment.MiddleCenter;
            logo.SetBounds(20, 22, 520, 48);
            Controls.Add(logo);

            _status = new Label();
            _status.ForeColor = Dim;
            _status.AutoSize = false;
            _status.TextAlign = ContentAlignment.TopCenter;
            _status.SetBounds(30, 86, 500, 60);
            Controls.Add(_status);

            _barBg = new Panel();
            _barBg.BackColor = BarBg;
            _barBg.SetBounds(30, 154, 500, 6);
            _barFill = new Panel();
            _barFill.BackColor = Bone;
            _barFill.SetBounds(0, 0, 0, 6);
            _barBg.Controls.Add(_barFill);
            Controls.Add(_barBg);

            _first = MakeButton(new Rectangle(150, 184, 125, 36));
            _second = MakeButton(new Rectangle(285, 184, 125, 36));
            // The action is read before HideButtons nulls it, so the handler still runs the answer
            // that was on offer.
            _first.Click += delegate { var a = _onFirst; HideButtons(); if (a != null) a(); };
            _second.Click += delegate { var a = _onSecond; HideButtons(); if (a != null) a(); };
            Controls.Add(_first);
            Controls.Add(_second);
            HideButtons();

            // Work starts only once the window is visible, so status text and the bar are on
            // screen from the first step.
            Shown += delegate { Run(); };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // Closing is refused only for a user close while busy; Launch and Quit clear _busy
                // before calling Close.
                if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            };
        }

        private Button MakeButton(Rectangle r)
        {
            return new Button { Bounds = r, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Dim, BorderSize = 1 }, BackColor = BtnBg, ForeColor = Bone, UseVisualStyleBackColor = false };
        }

        // --- UI plumbing ------------------------------------------------------

        private void Status(string text)
        {
            // Callable from worker threads: the call re-posts itself to the UI thread and returns
            // at once.
            if (InvokeRequired) { BeginInvoke((Action<string>)Status, text); return; }
            _status.Text = text;
            Log(text);
        }

        private void Progress(double fraction)
        {
            if (InvokeRequired) { BeginInvoke((Action<double>)Progress, fraction); return; }
            // Clamped so a count that overshoots its total cannot overflow the bar; with the 500
            // px bar, 0.25 fills 125 px.
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;
            _barFill.Width = (int)Math.Round(_barBg.Width * fraction);
        }

        private void HideButtons()
        {
            _first.Visible = false;
            _second.Visible = false;
            _onFirst = null;
            _onSecond = null;
        }

        // Shows a question with two answers. Under the harness the next queued
        // answer is clicked from here; a real user only ever sees the buttons.
        private void Prompt(string text, string firstLabel, Action first, string secondLabel, Action second)
        {
            if (InvokeRequired) { BeginInvoke((Action<string, string, Action, string, Action>)Prompt, text, firstLabel, first, secondLabel, second); return; }
            // A waiting question is not work, so the user may close the window while it is shown.
            _busy = false;
            Status(text);
            _first.Text = firstLabel;
            _second.Text = secondLabel;
            _onFirst = first;
            _onSecond = second;
            _first.Visible = true;
            _second.Visible = true;
            _first.Focus();

            if (_opts.Answers.Count > 0)
            {
                string a = _opts.Answers.Dequeue();
                // Only these exact strings pick the first button; any other queued answer picks
                // the second.
                bool pickFirst = a == "update" || a == "yes" || a == "first" || a == "1" || a == "retry";
                Log("harness answer: " + a + " -> " + (pickFirst ? firstLabel : secondLabel));
                Button btn = pickFirst ? _first : _second;
                // Posted rather than clicked directly, so the click lands after Prompt returns and
                // both handlers are in place.
                BeginInvoke((Action)delegate { btn.PerformClick(); });
            }
        }

        private void Log(string line)
        {
            // Log failures are swallowed so a locked or read-only log never stops the launcher.
            try { File.AppendAllText(_logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n"); }
            catch { }
        }

        // --- the flow ---------------------------------------------------------

        private async void Run()
        {
            Log("---- launcher start; root=" + _root + " manifest=" + _opts.ManifestUrl +
                (_opts.GameArgs.Count > 0 ? " gameArgs=" + string.Join(" ", _opts.GameArgs) : ""));
            _busy = true;
            Status("Checking for updates...");
            Progress(0);

            Manifest local = Manifest.TryLoad(_localManifestPath);
            // "Installed" means only that the game exe exists in app; the local manifest may still
            // be absent.
            bool installed = File.Exists(Path.Combine(_appDir, Program.GameExe));
            Log("installed=" + installed + " local=" + (local != null ? "v" + local.Version + " p" + local.Protocol : "none"));

            Manifest remote = null;
            string fetchError = null;
            try { remote = await Task.Run(delegate { return FetchManifest(_opts.ManifestUrl); }); }
            catch (Exception e) { fetchError = e.Message; }

            if (remote == null)
            {
                Log("manifest unreachable: " + fetchError);
                // With no manifest but a working install, the game starts at once and is told it
                // ran offline.
                if (installed) Launch("-launcher-offline");
                else Prompt("Could not reach the update server, and the game is not installed yet.\r\n" + fetchError,
                    "Retry", Run, "Quit", Quit);
                return;
            }
            Log("remote=v" + remote.Version + " p" + remote.Protocol + " server p" + remote.ServerProtocol + " files=" + remote.Files.Count);

            if (!installed)
            {
                await Update(remote, true, null);
                return;
            }
            // Equal version strings skip the file comparison entirely.
            if (local != null && local.Version == remote.Version) { Launch("-launcher-ok"); return; }

            // Only computed with a local manifest; it picks the flag passed to the game and the
            // wording of the skip button.
            bool blocked = local != null && (remote.Protocol != local.Protocol || remote.ServerProtocol != local.Protocol);
            string skipFlag = blocked ? "-launcher-online-blocked" : "-launcher-skipped";

            // Compare before asking: the prompt has to say how big this is.
            Status("Comparing files...");
            List<ManifestFile> changed;
            // Hashing can take a while on large files, so it runs off the UI thread.
            try { changed = await Task.Run(delegate { return ChangedFiles(remote); }); }
            catch (Exception e)
            {
                Log("compare failed: " + e.Message);
                Prompt("Could not read the installed game: " + e.Message, "Retry", Run,
                    blocked ? "Play solo" : "Skip",
                    delegate { Launch(skipFlag); });
                return;
            }

            if (changed.Count == 0)
            {
                // Identical content under a new version (a rebuild that changed
                // nothing). Record the manifest so it stops looking different.
                try { File.WriteAllText(_localManifestPath, remote.Json); }
                catch (Exception e) { Log("manifest write failed: " + e.Message); }
                Launch("-launcher-ok");
                return;
            }

            long bytes = 0;
            // Only changed files count toward the size shown; e.g. two files of 1,048,576 and
            // 524,288 bytes show "1.5 MB".
            foreach (ManifestFile f in changed) bytes += f.Size;
            string size = Mb(bytes);
            string question = blocked
                ? "The online world needs this update (v" + remote.Version + ", " + size + "). Skipping means solo only."
                : "Update available: v" + remote.Version + " (" + size + ")." + (remote.Notes.Length > 0 ? "\r\n" + remote.Notes : "");
            // The changed list is handed to Update so the comparison is not repeated.
            Prompt(question, "Update now", async delegate { await Update(remote, false, changed); },
                blocked ? "Play solo" : "Skip",
                delegate { Launch(skipFlag); });
        }

        private async Task Update(Manifest remote, bool firstInstall, List<ManifestFile> changed)
        {
            _busy = true;
            string updDir = null;
            bool blocked = false;
            // Reloaded here because Update is also entered on first install and from Retry, where
            // no caller supplies the blocked state.
            Manifest local = Manifest.TryLoad(_localManifestPath);
            if (!firstInstall && local != null)
                blocked = remote.Protocol != local.Protocol || remote.ServerProtocol != local.Protocol;
            string skipFlag = blocked ? "-launcher-online-blocked" : "-launcher-skipped";
            try
            {
                // Passing the version through Within rejects any version string that would resolve
                // outside the update folder.
                updDir = Within(Path.Combine(_root, "update"), remote.Version);
                await Task.Run(delegate
                {
                    // Null on first install and on every Retry, so the list is rebuilt against
                    // whatever app holds now.
                    if (changed == null) changed = ChangedFiles(remote);
                    long total = 0;
                    foreach (ManifestFile f in changed) total += f.Size;
                    Log((firstInstall ? "first install" : "update") + " v" + remote.Version + ": " + changed.Count + " of " + remote.Files.Count + " file(s) to fetch, " + Mb(total));

                    // Leftovers from an earlier attempt at the same version are wiped so only
                    // freshly fetched files are staged.
                    if (Directory.Exists(updDir)) Directory.Delete(updDir, true);
                    Directory.CreateDirectory(updDir);

                    // Set of paths being downloaded, used by the linking pass to skip them.
                    var downloading = new HashSet<string>();
                    foreach (ManifestFile f in changed) downloading.Add(f.Path);

                    // On a first install there is nothing to link from, so this is
                    // every file. After that: only what changed comes over the wire.
                    long done = 0;
                    for (int i = 0; i < changed.Count; i++)
                    {
                        ManifestFile f = changed[i];
                        string dest = Within(updDir, f.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        string label = (firstInstall ? "Installing v" : "Downloading v") + remote.Version + "  (" + (i + 1) + "/" + changed.Count + ")\r\n" + f.Path;
                        // Copied per iteration so the progress callback adds this file's bytes to
                        // the total finished before it.
                        long doneBefore = done;
                        Download(remote.Base + Uri.EscapeUriString(f.Path), dest, f.Size,
                            delegate(long got)
                            {
                                Status(label + "   " + Mb(doneBefore + got) + " / " + Mb(total));
                                Progress(total > 0 ? (double)(doneBefore + got) / total : 1);
                            });
                        done += f.Size;
                        string hash = Sha256(dest);
                        // Any hash or size mismatch throws, which lands in the catch below and
                        // discards the staging folder.
                        if (hash != f.Sha256) throw new Exception(f.Path + " did not verify (sha256 " + hash.Substring(0, 12) + " != " + f.Sha256.Substring(0, 12) + ")");
                        long onDisk = new FileInfo(dest).Length;
                        if (onDisk != f.Size) throw new Exception(f.Path + " has " + onDisk + " bytes, expected " + f.Size);
                    }

                    // Everything else is a hard link to the file already on disk.
                    // No second copy, no bytes moved, and the old folder stays whole
                    // until the swap below. If the two folders ever end up on
                    // different drives, the link fails and a plain copy stands in.
                    Status("Linking unchanged files...");
                    foreach (ManifestFile f in remote.Files)
                    {
                        if (downloading.Contains(f.Path)) continue;
                        string src = Within(_appDir, f.Path);
                        string dest = Within(updDir, f.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Copy with overwrite is used only when the link fails, e.g. across
                        // drives.
                        if (!CreateHardLink(dest, src, IntPtr.Zero)) File.Copy(src, dest, overwrite: true);
                    }

                    // Verify the whole staging folder before anything goes live. A
                    // copy that fails here would otherwise brick the install.
                    foreach (ManifestFile f in remote.Files)
                    {
                        string p = Within(updDir, f.Path);
                        // Checks every manifest entry by existence and size, whether it was
                        // downloaded, linked or copied.
                        if (!File.Exists(p)) throw new Exception("the new install is missing " + f.Path);
                        if (new FileInfo(p).Length != f.Size) throw new Exception("the new install has a wrong-sized " + f.Path);
                    }
                    if (!File.Exists(Path.Combine(updDir, Program.GameExe))) throw new Exception("the new install has no ZombieGame.exe");

                    // The swap: two renames.
                    Status("Installing...");
                    // An older "app.old" is cleared first so the current install can be renamed
                    // into its place.
                    if (Directory.Exists(_appOldDir)) Directory.Delete(_appOldDir, true);
                    if (Directory.Exists(_appDir)) Directory.Move(_appDir, _appOldDir);
                    try { Directory.Move(updDir, _appDir); }
                    catch { if (!Directory.Exists(_appDir) && Directory.Exists(_appOldDir)) Directory.Move(_appOldDir, _appDir); throw; }
                    // The manifest is recorded only after the new folder is live, so a failed swap
                    // still compares against the old version.
                    File.WriteAllText(_localManifestPath, remote.Json);
                    RemoveEmptyUpdateDir();
                    // Set inside the task; Launch runs after the await and reads it to keep
                    // "app.old".
                    _swappedThisRun = true;
                    Log("installed v" + remote.Version + " (" + changed.Count + " fetched, " + (remote.Files.Count - changed.Count) + " linked)");
                });
                Progress(1);
                Launch("-launcher-ok");
            }
            catch (Exception e)
            {
                Log("update FAILED: " + e.Message);
                // Cleanup is best effort; an error here must not hide the original failure shown
                // to the user.
                try { if (Directory.Exists(updDir)) Directory.Delete(updDir, true); } catch { }
                RemoveEmptyUpdateDir();
                // Rechecked after the failure: if the exe exists, the user can still play;
                // otherwise only Retry or Quit is offered.
                bool installed = File.Exists(Path.Combine(_appDir, Program.GameExe));
                string msg = "Update failed: " + e.Message + (installed ? "\r\nThe installed game is untouched." : "");
                if (installed)
                    Prompt(msg, "Retry", async delegate { await Update(remote, firstInstall, null); },
                        blocked ? "Play solo" : "Play anyway", delegate { Launch(skipFlag); });
                else Prompt(msg, "Retry", async delegate { await Update(remote, firstInstall, null); }, "Quit", Quit);
            }
        }

        // Only the parent is removed, and only while it is still empty. A staging
        // folder for some other version has files in it and will not be touched.
        private void RemoveEmptyUpdateDir()
        {
            try
            {
                string dir = Path.Combine(_root, "update");
                // GetFileSystemEntries counts files and subfolders, so any staging folder left
                // inside keeps the parent.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
            }
            catch { }
        }

        private void Launch(string flag)
        {
            // Update calls this from its continuation, which may not be on the UI thread.
            if (InvokeRequired) { BeginInvoke((Action<string>)Launch, flag); return; }
            string exe = Path.Combine(_appDir, Program.GameExe);
            if (!File.Exists(exe))
            {
                Prompt("The game is not installed (" + exe + " is missing).", "Retry", Run, "Quit", Quit);
                return;
            }
            var args = new StringBuilder(flag);
            // Extra game arguments follow the flag, each quoted if it has a space.
            foreach (string a in _opts.GameArgs) args.Append(' ').Append(Quote(a));
            Status("Starting...");
            try
            {
                // UseShellExecute false starts the exe directly, with app as the working folder so
                // the game finds its files.
                Process.Start(new ProcessStartInfo(exe, args.ToString()) { WorkingDirectory = _appDir, UseShellExecute = false });
                Log("started " + exe + " " + args);
            }
            catch (Exception e)
            {
                Log("start FAILED: " + e.Message);
                Prompt("Could not start the game: " + e.Message, "Retry", delegate { Launch(flag); }, "Quit", Quit);
                return;
            }
            // Cleanup of the previous install is deferred to a run that did not swap, and happens
            // only after the game has started.
            if (!_swappedThisRun && Directory.Exists(_appOldDir))
            {
                try { Directory.Delete(_appOldDir, true); Log("previous install removed (app.old)"); }
                catch (Exception e) { Log("app.old not removed: " + e.Message); }
            }
            ExitCode = 0;
            _busy = false;
            Close();
        }

        private void Quit()
        {
            ExitCode = 2;
            _busy = false;
            Log("quit");
            Close();
        }

        // --- HTTP -------------------------------------------------------------

        private static Manifest FetchManifest(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = Program.ManifestTimeoutMs;
            req.ReadWriteTimeout = Program.ManifestTimeoutMs;
            req.UserAgent = Program.GameName + " launcher";
            // Caching is disabled so each check sees the manifest currently on the server.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return Manifest.Parse(reader.ReadToEnd());
        }

        // Streams to disk, never to memory, so one call backs every file.
        private static void Download(string url, string dest, long expected, Action<long> progress)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // 30-second limits apply to the connection and to each read, not to the whole file.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = Program.GameName + " launcher";
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (var outFile = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                var buf = new byte[64 * 1024];
                long total = 0;
                var since = Stopwatch.StartNew();
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    outFile.Write(buf, 0, n);
                    total += n;
                    // Progress is reported at most about every 100 ms, plus once at the end with
                    // the final byte count.
                    if (since.ElapsedMilliseconds > 100) { progress(total); since.Restart(); }
                }
                progress(total);
            }
        }

        // --- files ------------------------------------------------------------

        // What is in the manifest that is not already on disk, in the real
        // installed game, byte for byte. Size first; only a same-sized file is
        // read back.
        private List<ManifestFile> ChangedFiles(Manifest remote)
        {
            var changed = new List<ManifestFile>();
            foreach (ManifestFile f in remote.Files)
            {
                string dest = Within(_appDir, f.Path);
                if (!File.Exists(dest)) { changed.Add(f); continue; }
                var info = new FileInfo(dest);
                if (info.Length != f.Size) { changed.Add(f); continue; }
                // Status names only files over 4 MiB, where hashing is slow enough to be worth
                // showing.
                if (info.Length > 4 * 1024 * 1024)
                    Status("Comparing files...  " + f.Path);
                // Runs only when sizes match; a missing file or a size difference is marked
                // changed without reading the file.
                if (Sha256(dest) != f.Sha256) changed.Add(f);
            }
            return changed;
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                // Lowercase two-digit hex, 64 characters in all; comparisons with manifest hashes
                // are exact string matches.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Resolves a manifest path under baseDir; it has to end up inside it.
        private static string Within(string baseDir, string relPath)
        {
            // The trailing separator makes the prefix test exact: "app\" does not match a sibling
            // such as "app.old".
            string root = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar)));
            // Relative segments are resolved first, so "../x" ends outside root and throws; the
            // check ignores case.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception(relPath + " is not a path inside " + baseDir);
            return full;
        }

        private static string Mb(long bytes)
        {
            // Binary megabytes with one decimal: 1,572,864 bytes gives "1.5 MB".
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        private static string Quote(string a)
        {
            // Only spaces trigger quoting: "my save" becomes "\"my save\"", while "-fast" passes
            // unchanged.
            return a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a;
        }
    }
}
