/*
 * Checks the game's start rules in two ways: in-process, that only host or solo mode picks up the
 * local save, and by running the game executable as a child process and waiting for its log lines.
 * Game starts the run under mono, or under script when a terminal is needed, points XDG_DATA_HOME
 * at a temporary home and queues every standard-output line. WaitFor consumes that queue in order,
 * so each awaited text must appear after the one before it. Disposing a Game kills a run that is
 * still going, and the test class then deletes the temporary home.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

namespace MELDENEX.Tests
{
    // The start order's rules. The flags are read from the process's own command line, so those
    // cases start ZombieGame.exe itself, with its data folder in a temporary directory.
    public class BootTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so runs never share a data folder.
        /// </summary>
        readonly string _home = Path.Combine(Path.GetTempPath(), "meldenex-boot-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// An IOException from the delete is dropped, so cleanup does not fail a passed test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_home, true); } catch (IOException) { } }

        [Fact]
        public void OnlyHostOrSoloContinuesTheLocalSave()
        {
            // The unique name keeps this test's file apart from real saves; the finally block
            // deletes it and clears the override.
            string name = "boottest-" + Guid.NewGuid().ToString("N") + ".json";
            string file = Path.Combine(Application.persistentDataPath, name);
            File.WriteAllText(file, JsonUtility.ToJson(new SaveData { seed = 7, day = 3 }));
            SaveManager.FileNameOverride = name;
            try
            {
                // Cleared mode gives no pending save, host reads back day 3, and a client gets
                // null even though the file is there.
                Net.ClearMode();
                Assert.Null(GameBootstrap.PendingSave());
                Net.SetMode(NetMode.Host);
                Assert.Equal(3, GameBootstrap.PendingSave().day);
                Net.ClearMode();
                Net.SetMode(NetMode.Client, "127.0.0.1", 7);
                Assert.Null(GameBootstrap.PendingSave());
            }
            finally { Net.ClearMode(); SaveManager.FileNameOverride = null; File.Delete(file); }
        }

        [Fact]
        public void ServerFlagStartsAFrozenDedicatedServerOnItsPort()
        {
            using (var g = new Game(_home, "-server -port 7795 -save srv.json"))
            {
                g.WaitFor("Mode=Server port=7795 save=srv.json");
                g.WaitFor("[Boot] world generated from seed 1337:");
                g.WaitFor("Server listening on UDP 7795");
                g.WaitFor("[Boot] world frozen: no client connected.");
            }
        }

        [Fact]
        public void SaveThenLoadBringsTheClockBackAndTheNextRunContinues()
        {
            string save = Path.Combine(_home, "MELDENEX", "ZombieGame", "boot.json");
            // The terminal is needed because CtrlC below sends a typed character, not a signal.
            using (var g = new Game(_home, "-solo -port 7796 -save boot.json", terminal: true))
            {
                g.WaitFor("[Boot] local player spawned");
                g.Send("F5");
                g.WaitFor("[SaveManager] Saved to");
                Assert.True(File.Exists(save));
                g.Send("F10", "click Night 22:00", "F10");
                g.WaitFor("[Clock] Day 1  ·  22:00");
                g.Send("F9");
                g.WaitFor("[HUD] Save loaded.");
                // This is the first clock line after the load, so it must show the saved morning,
                // not 22:00.
                Assert.StartsWith("[Clock] Day 1  ·  08:", g.WaitFor("[Clock]"));

                // Ctrl-C in the terminal closes the game as its window would: the quit saves the world.
                File.Delete(save);
                // The save was just deleted, so its return shows that the quit wrote it.
                g.CtrlC();
                g.WaitFor("[SaveManager] Saved to");
                Assert.True(g.Exited());
                Assert.True(File.Exists(save));
            }
            using (var g = new Game(_home, "-solo -port 7796 -save boot.json"))
            {
                g.WaitFor("[Boot] continuing the save boot.json (day 1).");
                Assert.EndsWith("from the save.", g.WaitFor("[Boot] local player spawned"));
            }
        }

        // One run of the game: its log lines as they come, keys and clicks on its standard input.
        sealed class Game : IDisposable
        {
            readonly Process _p;
            readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            string _seen = "";

            // terminal: the game runs in a terminal of its own (script's), as when a user starts it.
            public Game(string home, string args, bool terminal = false)
            {
                // CodeBase, not Location: the runner may run a shadow copy without the files beside it.
                string exe = new Uri(typeof(GameBootstrap).Assembly.CodeBase).LocalPath;
                // script runs the command quietly (-q), flushes each write (-f), passes on the
                // child's exit code (-e) and writes no typescript (/dev/null).
                var si = new ProcessStartInfo(terminal ? "script" : "mono",
                    terminal ? $"-qfec \"mono '{exe}' {args}\" /dev/null" : $"\"{exe}\" {args}")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                };
                // The child's data folder then lies under the temporary home, as the save path in
                // the test shows.
                si.EnvironmentVariables["XDG_DATA_HOME"] = home;
                _p = Process.Start(si);
                _p.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
                // Standard error is read but dropped, so a full pipe cannot stall the child.
                _p.ErrorDataReceived += (s, e) => { };
                _p.BeginOutputReadLine();
                _p.BeginErrorReadLine();
            }

            public void Send(params string[] lines) { foreach (var l in lines) _p.StandardInput.WriteLine(l); _p.StandardInput.Flush(); }

            public string WaitFor(string text)
            {
                var until = DateTime.UtcNow.AddSeconds(90);
                // Each take waits only for what remains of one 90-second deadline; once that has
                // passed, the wait is zero and an empty queue ends the loop.
                while (_lines.TryTake(out string line, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
                {
                    // Lines read before a match are used up; _seen keeps them all for the failure
                    // message.
                    _seen += line + "\n";
                    if (line.Contains(text)) return line;
                }
                throw new Xunit.Sdk.XunitException($"no line with \"{text}\" in:\n{_seen}");
            }

            // Ctrl-C typed in the terminal, with no Enter after it.
            public void CtrlC() { _p.StandardInput.Write('\u0003'); _p.StandardInput.Flush(); }

            public bool Exited() => _p.WaitForExit(30000);

            public void Dispose()
            {
                // An InvalidOperationException here is dropped so that the process handle is still
                // disposed.
                try { if (!_p.HasExited) _p.Kill(); _p.WaitForExit(10000); } catch (InvalidOperationException) { }
                _p.Dispose();
            }
        }
    }
}
