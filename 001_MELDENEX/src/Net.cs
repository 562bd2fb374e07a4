namespace MELDENEX
{
    using System;
    using UnityEngine;

    public static class Net
    {
        public static NetMode Mode { get; private set; } = NetMode.Host;
        public static ushort Port { get; private set; } = GameConfig.DefaultPort;
        public static string ConnectAddress { get; private set; } = "127.0.0.1";
        public static string SaveSlot { get; private set; }
        public static bool DevTools { get; private set; } = true;
        public static bool InvulnerableFlag { get; private set; }

        /// <summary>Turn the developer tools (the F9 debug overlay) on or off. ParseArgs starts
        /// them off when the build was launched with `-nodevtools`.</summary>
        public static void SetDevTools(bool on) => DevTools = on;

        /// <summary>Has THIS client session been told what to do?
        /// Runtime.Core owns that decision: the in-game menu (`GameBootstrap.ShowMainMenu`) makes it
        /// through `SetMode`. The flag lets a menu answer "Play" distinctly from "a port was taken,
        /// keep probing".</summary>
        public static bool ModeChosen { get; private set; }

        /// <summary>Is this an automation/verification run (-smoketest/-artscrub/-gridperf/-mpsmoke/-mpsmoke-wan)
        /// rather than the human's PLAY? A menu must be bypassed for these: they assert on the
        /// world and no human is there to answer it.</summary>
        public static bool Harness { get; private set; }

        /// <summary>-menushot: RENDER the menu as if it were the launch screen, and nothing about
        /// the flag mints a mode — an automation run with this flag still opens the menu.</summary>
        public static bool MenuShot { get; private set; }

        /// <summary>Whether the session starts from the local save. Set when a host or solo mode
        /// is chosen outside an automation run; a joining client never has one.</summary>
        public static bool ContinueLocalSave { get; private set; }

        /// <summary>-protocol-override: the protocol version this client claims instead of the real
        /// one (harness fault injection). 0 = no override.</summary>
        public static int ProtocolOverride { get; private set; }

        /// <summary>Outcome of the OFFLINE self-update attempt that the Launcher spawn chain
        /// recorded before launching this process. <see cref="LauncherState.None"/> when the
        /// process was started directly (editor run, in-game Play) — i.e. there was no launcher
        /// to record an outcome. Set by <see cref="ParseArgs"/>.</summary>
        public static LauncherState Launcher { get; private set; }

        /// <summary>Translate the spawn chain's outcome flag into a verdict. Separate from
        /// <see cref="ParseArgs"/> so the mapping is unit-testable without touching the global
        /// command line.</summary>
        public static LauncherState LauncherStateFrom(string[] args)
        {
            // A null argument list counts as no launcher at all, the same verdict as a direct
            // start.
            if (args == null) return LauncherState.None;
            // The first launcher flag in argument order wins; any later one is never looked at.
            foreach (string a in args)
            {
                switch (a)
                {
                    case "-launcher-ok": return LauncherState.Ok;
                    case "-launcher-offline": return LauncherState.Offline;
                    case "-launcher-skipped": return LauncherState.Skipped;
                    case "-launcher-online-blocked": return LauncherState.OnlineBlocked;
                }
            }
            return LauncherState.None;
        }

        /// <summary>Record the role the player just chose ("Host & Play", "Join", "Play solo").
        /// Idempotent within a session: the first chooser wins and a second call is
        /// IGNORED with a warning — so a background bind cannot yank a chosen client mid-connect,
        /// and clicking a second "Play" cannot move the game on. Back to the menu +
        /// <see cref="ClearMode"/> is how a session chooses again.</summary>
        public static bool SetMode(NetMode mode, string host = null, ushort port = 0)
        {
            // Once a mode is chosen, only ClearMode reopens the choice; the return value tells the
            // caller whether its choice took.
            if (ModeChosen)
            {
                Debug.LogWarning($"[Net] SetMode({mode}) ignored: the mode is already {Mode} for this session " +
                                 "(a session ends before another mode is chosen).");
                return false;
            }
            if (mode == NetMode.Server)
            {
                // A dedicated server is a BUILD (-server / the headless shell), never a menu choice
                // — and a menu entry that minted it would skip the whole Client arm (connect
                // address, port, the import offer) for a button that promised a host.
                Debug.LogWarning("[Net] SetMode(Server) ignored: a dedicated server is a build / -server flag, never a menu choice.");
                return false;
            }
            Mode = mode;
            ModeChosen = true;
            // A client with no host or port falls back to the remembered online host and port,
            // which a -connect flag may have replaced.
            if (mode == NetMode.Client)
            {
                ConnectAddress = string.IsNullOrEmpty(host) ? OnlineHost : host;
                Port = port != 0 ? port : OnlinePort;
                ContinueLocalSave = false; // a joining client has no local save to offer
            }
            else
            {
                // Host and solo go back to the launch port, so a port from an earlier Join is not
                // reused.
                Port = _hostPort;
                ContinueLocalSave = !Harness; // an automation run is transient by construction
            }
            Debug.Log($"[Net] Mode={Mode} chosen" +
                      (mode == NetMode.Client
                           ? $" connect={ConnectAddress}:{Port}"
                           : $" (solo, continueSave={ContinueLocalSave})"));
            return true;
        }

        /// <summary>End the session's mode choice — call when the session ends (returning to the
        /// main menu / full shutdown) so the NEXT New Game, Host or Join can be chosen.
        /// Restores Runtime.Core's construction defaults so nothing from the ended session leaks
        /// into the next choice.</summary>
        public static void ClearMode()
        {
            ModeChosen = false;
            Mode = NetMode.Host;
            Port = _hostPort;
            // Never carry connect-state over into the next session.
            ContinueLocalSave = false;
        }

        /// <summary>Clears the harness-only protocol-claim override, so a later connect speaks the
        /// real protocol.</summary>
        public static void ClearProtocolOverride() => ProtocolOverride = 0;

        static string _playerId;

        /// <summary>Stable id for THIS device: arg supplied for tests, otherwise a persisted GUID.</summary>
        public static string PlayerId
        {
            get
            {
                // Resolved once per process: a -playerid argument wins, then the stored id, and
                // only then a new GUID.
                if (_playerId != null) return _playerId;
                _playerId = ArgValue(Environment.GetCommandLineArgs(), "-playerid");
                if (_playerId == null)
                {
                    _playerId = PlayerPrefs.GetString("zg_player_id", "");
                    // An empty stored string counts as missing, so a blank entry is replaced by a
                    // fresh id and saved.
                    if (string.IsNullOrEmpty(_playerId))
                    {
                        // Format "N" gives 32 hex digits with no dashes.
                        _playerId = Guid.NewGuid().ToString("N");
                        PlayerPrefs.SetString("zg_player_id", _playerId);
                        PlayerPrefs.Save();
                    }
                }
                return _playerId;
            }
        }

        static ushort _hostPort = GameConfig.DefaultPort;
        static bool _parsed;

        /// <summary>True while a dedicated server (Headless) has no remote clients — the
        /// simulation is then frozen until its first client connects.</summary>
        public static bool WorldFrozen => Headless && RemoteClientCount == 0;

        /// <summary>Do gameplay systems run their authoritative logic? Host or server only — a
        /// client is a net follower and minting there would be double-apply.
        /// Everything that is not per-player and not derivable from the world seed gates on this;
        /// per-player and derivable systems never should.</summary>
        public static bool ServerRole => Mode != NetMode.Client;

        /// <summary>Does this process play a local client? True for host and client, false for a
        /// dedicated server.</summary>
        public static bool ClientRole => Mode != NetMode.Server;

        public static bool Headless => Mode == NetMode.Server;

        public static void ParseArgs()
        {
            // Runs once per process; later calls keep the first parse even if SetMode has run
            // since.
            if (_parsed) return;
            _parsed = true;
            string[] a = Environment.GetCommandLineArgs();
            string connect = ArgValue(a, "-connect");
            // Automation/verification runs bypass the menu.
            Harness = HasArg(a, "-smoketest") || HasArg(a, "-artscrub") || HasArg(a, "-gridperf") || HasArg(a, "-mpsmoke") || HasArg(a, "-mpsmoke-wan");
            MenuShot = HasArg(a, "-menushot");

            // The order of these branches is the precedence: -server beats -connect, which beats
            // -solo, which beats a harness run, which beats the editor default.
            if (HasArg(a, "-server"))
            {
                Mode = NetMode.Server;
                ModeChosen = true; // a dedicated server is a build, not a menu choice
            }
            else if (connect != null)
            {
                Mode = NetMode.Client;
                ModeChosen = true;
            }
            else if (HasArg(a, "-solo"))
            {
                Mode = NetMode.Host;
                ModeChosen = true;
                // A harness solo session must not inherit a saved world either: a stale
                // Outpost_1 silently drags the pins off their authored positions.
                ContinueLocalSave = !Harness;
            }
            else if (Harness && !MenuShot)
            {
                Mode = NetMode.Host;
                ModeChosen = true;
            }
            else if (Application.isEditor && EditorDefaultsToSolo)
            {
                Mode = NetMode.Host;
                ModeChosen = true;
            }
            else
            {
                // A human run: the in-game menu chooses the mode through SetMode.
                Mode = NetMode.Host;
                // A human run leaves ModeChosen false so that SetMode from the menu will be
                // accepted.
                ModeChosen = false;
            }

            string port = ArgValue(a, "-port");
            if (connect != null)
            {
                // "host:port" splits on the first colons; an empty host part keeps the default
                // address, and a bad port keeps the current one.
                var hostAndPort = connect.Split(':');
                if (hostAndPort[0].Length > 0) ConnectAddress = hostAndPort[0];
                if (hostAndPort.Length > 1 && ushort.TryParse(hostAndPort[1], out var connectPort)) Port = connectPort;
            }
            if (port != null && ushort.TryParse(port, out var argPort)) Port = argPort;
            // Remembered so SetMode(Host) and ClearMode return to the launch port.
            _hostPort = port != null && ushort.TryParse(port, out var launchPort) ? launchPort : GameConfig.DefaultPort;

            // A -connect address also becomes the remembered online host, so the menu's Join
            // defaults to the host that was actually given.
            if (connect != null) { OnlineHost = ConnectAddress; OnlinePort = Port; }
            SaveSlot = ArgValue(a, "-save");
            InvulnerableFlag = HasArg(a, "-invuln");
            DevTools = !HasArg(a, "-nodevtools");
            var protocolOverride = ArgValue(a, "-protocol-override");
            // Zero, negative or non-numeric values leave the override at 0, meaning no override.
            if (protocolOverride != null && int.TryParse(protocolOverride, out int protocolClaim) && protocolClaim > 0)
                ProtocolOverride = protocolClaim;
            Launcher = LauncherStateFrom(a);
            if (Launcher != LauncherState.None) Debug.Log($"[Net] launcher verdict: {Launcher}");
            // A host run is the default and logs nothing here.
            if (Mode != NetMode.Host) Debug.Log($"[Net] Mode={Mode} port={Port}" + (Mode == NetMode.Client ? " connect=" + ConnectAddress : "") + (SaveSlot != null ? " save=" + SaveSlot : ""));
            if (ProtocolOverride > 0) Debug.Log($"[Net] HARNESS: this client claims protocol p{ProtocolOverride} (fault injection; the real protocol is p{1}).");
        }

        /// <summary>Server-side count of connected clients excluding the local loopback.
        /// This is the authoritative number the world gates on.</summary>
        public static int RemoteClientCount
        {
            get
            {
                var nm = NetBoot.Manager;
                // A manager that is missing or not started yet counts as zero remote clients,
                // which keeps a dedicated server frozen.
                if (nm == null || !nm.ServerManager.Started) return 0;
                int n = 0;
                foreach (var kv in nm.ServerManager.Clients)
                {
                    // The host's own loopback client is skipped, so a host alone counts 0.
                    if (kv.Value != null && !kv.Value.IsLocalClient) n++;
                }
                return n;
            }
        }

        /// <summary>The online server and port a Join connects to when no address is given.</summary>
        public static string OnlineHost { get; private set; } = "game-server.example";
        public static ushort OnlinePort { get; private set; } = GameConfig.OnlinePort;

        /// <summary>In the editor, a run without a mode flag goes straight into solo play.</summary>
        public static bool EditorDefaultsToSolo = true;

        static bool HasArg(string[] args, string flag)
        {
            // Flags match without regard to case, so "-SERVER" counts as "-server".
            foreach (var x in args) if (string.Equals(x, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        static string ArgValue(string[] args, string flag)
        {
            // The last argument is never read as a flag, because it would have no value after it;
            // a flag in final position yields null.
            for (int i = 0; i < args.Length - 1; i++) if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
    }
}
