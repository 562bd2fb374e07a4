/*
 * Each test copies the launcher into a unique temporary folder and serves releases from an
 * in-process HttpListener on a free loopback port. The launcher then runs as a child process with
 * scripted answers. Release puts a version's files and its manifest into the served table. Run
 * clears the fetch log, starts the launcher and waits for the fake game's argument file. The
 * asserts read the exit code, the game's arguments, the requested paths, launcher.log and the
 * installed files.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace MELDENEX.Tests
{
    // The launcher's jobs, run as its users start it ("Zombie Game.exe -manifest URL [-answer ...]", under the
    // runner's Xvfb) in a fresh folder against releases served on 127.0.0.1. The game it starts is a fake
    // that writes the arguments it got to ../game.args.
    public class LauncherJobTests : IDisposable
    {
        /// <summary>
        /// Compiled once per test run and shared; the fake writes to a temporary file and then
        /// moves it, so game.args appears whole and Run's polling never reads it half written.
        /// </summary>
        static readonly Lazy<byte[]> FakeGame = new Lazy<byte[]>(() =>
        {
            string exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
            var r = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText(\"../g.tmp\", string.Join(\"\\n\", a)); System.IO.File.Move(\"../g.tmp\", \"../game.args\"); } }");
            Assert.False(r.Errors.HasErrors);
            byte[] b = File.ReadAllBytes(exe);
            File.Delete(exe);
            return b;
        });

        readonly string _root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener _http = new HttpListener();
        readonly Dictionary<string, byte[]> _served = new Dictionary<string, byte[]>();
        readonly List<string> _fetched = new List<string>();
        readonly string _url;

        public LauncherJobTests()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(_root);
            foreach (string f in new[] { "Zombie Game.exe", "Zombie Game.exe.config", "libhardlink.so" })
                File.Copy(Path.Combine(bin, f), Path.Combine(_root, f));
            // Binding to port 0 lets the OS pick a free port, which is released again and reused
            // for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _http.Prefixes.Add(_url);
            _http.Start();
            // A background thread so it never keeps the test process alive; it runs until Dispose
            // closes the listener.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _http.Close();
            Directory.Delete(_root, true);
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // Closing the listener makes GetContext throw, which is how the loop ends.
                try { c = _http.GetContext(); } catch { return; }
                // Unescaped so a request for "Data/b%20c.txt" matches the "Data/b c.txt" key.
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                byte[] b;
                // Every request is logged, including misses answered with 404, so the fetch
                // asserts also catch requests for unknown paths.
                lock (_served) { _fetched.Add(path); _served.TryGetValue(path, out b); }
                c.Response.StatusCode = b == null ? 404 : 200;
                if (b != null) c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        // Serves version v (the game, Data/a.txt holding `a`, Data/b c.txt) under /v/ and its manifest.
        void Release(string v, int protocol, string a, string badSha = null)
        {
            var entries = new List<string>();
            var files = new Dictionary<string, byte[]> { ["ZombieGame.exe"] = FakeGame.Value, ["Data/a.txt"] = Encoding.UTF8.GetBytes(a), ["Data/b c.txt"] = Encoding.UTF8.GetBytes("same") };
            lock (_served)
            {
                foreach (var f in files)
                {
                    _served["/" + v + "/" + f.Key] = f.Value;
                    // badSha puts 64 zeros in the manifest for that one file while its served
                    // bytes stay correct, so only that file fails verification.
                    string sha = f.Key == badSha ? new string('0', 64) : string.Concat(SHA256.Create().ComputeHash(f.Value).Select(x => x.ToString("x2")));
                    entries.Add($"{{\"path\":\"{f.Key}\",\"sha256\":\"{sha}\",\"size\":{f.Value.Length}}}");
                }
                // Replaces the manifest with this version's, whose base URL points at /v/; files
                // of earlier versions stay served.
                _served["/manifest.json"] = Encoding.UTF8.GetBytes($"{{\"version\":\"{v}\",\"protocol\":{protocol},\"server\":{{\"protocol\":{protocol}}},\"base\":\"{_url}{v}/\",\"files\":[{string.Join(",", entries)}]}}");
            }
        }

        // Runs the launcher; gives its exit code and the arguments the game was started with (null if none).
        (int code, string[] game) Run(params string[] args)
        {
            string argsFile = Path.Combine(_root, "game.args");
            // Removes the previous run's file so a stale one is not taken for this run's game
            // start.
            File.Delete(argsFile);
            lock (_served) _fetched.Clear();
            // Arguments with spaces are quoted, e.g. x y goes as "x y", so the launcher receives
            // it as one argument.
            var all = new[] { "-manifest", _url + "manifest.json" }.Concat(args).Select(x => x.Contains(" ") ? "\"" + x + "\"" : x);
            using (var p = Process.Start(new ProcessStartInfo(Path.Combine(_root, "Zombie Game.exe"), string.Join(" ", all)) { UseShellExecute = false, WorkingDirectory = _root }))
            {
                if (!p.WaitForExit(30000)) { p.Kill(); throw new TimeoutException("the launcher is still waiting"); }
                // The launcher may exit before the game it started writes its file, so after a 0
                // exit this polls up to 100 times 100 ms, i.e. 10 s.
                for (int i = 0; i < 100 && p.ExitCode == 0 && !File.Exists(argsFile); i++) Thread.Sleep(100);
                return (p.ExitCode, File.Exists(argsFile) ? File.ReadAllText(argsFile).Split('\n') : null);
            }
        }

        string Log() => File.ReadAllText(Path.Combine(_root, "launcher.log"));
        string Read(string rel) => File.ReadAllText(Path.Combine(_root, rel));

        [Fact]
        public void FirstInstallFetchesEveryFileAndStartsTheGame()
        {
            Release("1", 1, "one");
            var r = Run("-solo", "x y");
            Assert.Equal(0, r.code);
            Assert.Equal(new[] { "-launcher-ok", "-solo", "x y" }, r.game);
            // The manifest plus the three files of the release.
            Assert.Equal(4, _fetched.Count);
            Assert.Equal("same", Read("app/Data/b c.txt"));
            Assert.Contains("\"version\":\"1\"", Read("manifest.json"));
            Assert.False(Directory.Exists(Path.Combine(_root, "update")));
        }

        [Fact]
        public void UpdateFetchesOnlyWhatChangedLinksTheRestOrIsSkipped()
        {
            Release("1", 1, "one");
            Run();
            Release("2", 1, "two");
            // Answering skip starts the installed version and tells the game that the update was
            // skipped.
            Assert.Equal(new[] { "-launcher-skipped" }, Run("-answer", "skip").game);
            Assert.Equal(new[] { "-launcher-ok" }, Run("-answer", "update").game);
            Assert.Contains("Update available: v2 (0.0 MB)", Log());
            // In the update run only the manifest and the changed a.txt are requested; the
            // unchanged files are not downloaded again.
            Assert.Equal(new[] { "/manifest.json", "/2/Data/a.txt" }, _fetched);
            Assert.Equal("two", Read("app/Data/a.txt"));
            // An edit to the old install's copy shows up in the new install, so the unchanged file
            // is shared as a hard link, not copied.
            File.AppendAllText(Path.Combine(_root, "app.old/Data/b c.txt"), "!");
            Assert.Equal("same!", Read("app/Data/b c.txt"));
            Release("3", 2, "three");
            // Protocol 2 against the installed protocol 1: choosing solo play starts the game with
            // online play blocked.
            Assert.Equal(new[] { "-launcher-online-blocked" }, Run("-answer", "play solo").game);
            Assert.Contains("-> Play solo", Log());
        }

        [Fact]
        public void SameVersionOrSameFilesStartsAtOnce()
        {
            Release("1", 1, "one");
            Run();
            Assert.Equal(new[] { "-launcher-ok" }, Run().game);
            Release("1.1", 1, "one");
            Assert.Equal(new[] { "-launcher-ok" }, Run().game);
            // Version 1.1 has the same files, so only the manifest is fetched, yet the stored
            // manifest is updated.
            Assert.Equal(new[] { "/manifest.json" }, _fetched);
            Assert.Contains("\"version\":\"1.1\"", Read("manifest.json"));
        }

        [Fact]
        public void UnreachableManifestStartsOfflineOrOffersRetryQuit()
        {
            string dead = "http://127.0.0.1:1/manifest.json";
            // Port 1 on loopback refuses the connection; with nothing installed and quit answered
            // the launcher exits with code 2.
            Assert.Equal(2, Run("-manifest", dead, "-answer", "quit").code);
            Assert.Contains("Could not reach the update server", Log());
            Release("1", 1, "one");
            Run();
            Assert.Equal(new[] { "-launcher-offline" }, Run("-manifest", dead).game);
        }

        [Fact]
        public void FileThatFailsItsHashLeavesTheInstallUntouched()
        {
            Release("1", 1, "one");
            Run();
            Release("2", 1, "two", badSha: "Data/a.txt");
            // Answers are comma separated and used in turn: update first, then play anyway once
            // the update has failed.
            Assert.Equal(new[] { "-launcher-skipped" }, Run("-answer", "update,play anyway").game);
            Assert.Contains("Update failed: Data/a.txt did not verify", Log());
            Assert.Contains("-> Play anyway", Log());
            Assert.Equal("one", Read("app/Data/a.txt"));
            // The failed update leaves no staging folder and the installed files stay at version
            // 1.
            Assert.False(Directory.Exists(Path.Combine(_root, "update")));
        }
    }
}
