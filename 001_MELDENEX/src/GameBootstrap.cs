using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Starts the game: no scene holds it, the engine's load hook creates it. It reads the command
    /// line, shows the main menu when no mode was given, then runs the start order of the chosen
    /// mode (save, loading card, systems, the server's world, the network). A joined session that
    /// ends comes back here to the menu; a live load rebuilds the server world here.
    /// </summary>
    public class GameBootstrap : MonoBehaviour
    {
        public enum SessionEnd { Lost, Rejected, CannotReach }

        public static GameBootstrap Instance { get; private set; }
        /// <summary>Set while the application quits: a session end is then only recorded.</summary>
        public static bool Quitting { get; private set; }

        /// <summary>Pale placed when a server world is built; the director tops up from there.</summary>
        const int InitialPale = 10;

        Canvas _menu;
        bool _harnessesAdded;
        bool? _frozen;
        int _lastHour = -1;
        /// <summary>Roots that outlive a session: this object, the harnesses, the dialogue panel.</summary>
        readonly HashSet<GameObject> _keep = new HashSet<GameObject>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance != null) return;
            var go = new GameObject("GameBootstrap");
            DontDestroyOnLoad(go);
            go.AddComponent<GameBootstrap>();
        }

        void Awake()
        {
            Instance = this;
            _keep.Add(gameObject);
        }

        void OnDestroy() { if (Instance == this) Instance = null; }
        void OnApplicationQuit() => Quitting = true;

        // Start runs on the first frame, after every load hook (the FishNet serializers' too).
        void Start()
        {
            Net.ParseArgs();
            if (Net.InvulnerableFlag) PlayerStats.Invulnerable = true;
            StartCoroutine(ChooseThenBegin());
        }

        IEnumerator ChooseThenBegin()
        {
            // A human run (or -menushot) has no mode yet: nothing mode-dependent exists until the
            // menu's choice is taken.
            if (!Net.ModeChosen)
            {
                ShowMainMenu();
                while (!Net.ModeChosen) yield return null;
                Destroy(_menu.gameObject);
                _menu = null;
            }
            BeginSession();
        }

        /// <summary>The save slot from -save, then the save this session continues, if its mode
        /// continues one (host and solo outside a harness).</summary>
        public static SaveData PendingSave()
        {
            if (Net.SaveSlot != null) SaveManager.FileNameOverride = Net.SaveSlot;
            return Net.ContinueLocalSave ? SaveManager.TryRead() : null;
        }

        void BeginSession()
        {
            Debug.Log($"[Boot] {Net.Mode} session on port {Net.Port}" + (Net.Mode == NetMode.Client ? $", joining {Net.ConnectAddress}" : ""));
            SaveManager.ClearKnownRecords();
            var pending = PendingSave();
            if (pending != null) Debug.Log($"[Boot] continuing the save {SaveManager.FileNameOverride ?? GameConfig.SaveFileName} (day {pending.day}).");
            // A client's card must be up before NetBoot.Start so its dial waits for the art.
            LoadingScreen.Create(pending);

            new GameObject("GameManager").AddComponent<GameManager>();
            // The clock exists before the grid and the characters, which hook its new day.
            new GameObject("TimeManager").AddComponent<TimeManager>();
            new GameObject("GridSystem").AddComponent<GridSystem>();
            new GameObject("BuildingSystem").AddComponent<BuildingSystem>();
            if (Net.ServerRole) new GameObject("PaleDirector").AddComponent<PaleDirector>();
            if (Net.ClientRole)
            {
                UIFactory.CreateCanvas("UI", 10).gameObject.AddComponent<UIManager>();
                UIFactory.CreateCanvas("HUD", 5).gameObject.AddComponent<HUDController>();
                PostFX.CreateGlobalVolume(new GameObject("Atmosphere"));
                ProceduralAudio.Init(gameObject);
            }
            FactionManager.Reset();

            // The server's world exists before the network starts: NetWorld publishes its seed and
            // the spawner places players at its spawn point.
            if (Net.ServerRole)
            {
                BuildServerWorld(pending);
                if (pending != null) SaveManager.PrepareBootLoad(pending);
            }
            NetBoot.Start();
            AddHarnesses();
        }

        void BuildServerWorld(SaveData data)
        {
            int seed = data != null ? data.seed : GameConfig.DefaultSeed;
            var wg = new GameObject("WorldGenerator").AddComponent<WorldGenerator>();
            wg.Generate(seed);
            wg.SpawnCharacters();
            if (data != null)
            {
                SaveManager.ApplyToWorld(data);
                var legacy = BuildingSystem.Instance.RebuildFromSave(data.structures, data.respawnStructureIndex);
                GridSystem.Instance.RestoreFromSave(data, seed, legacy);
            }
            else GridSystem.Instance.RestoreFromSave(null, seed);
            // The NavMesh is baked before the first Pale are placed on it.
            BuildingSystem.Instance.InitNavMesh(wg.WorldRoot);
            wg.SpawnInitialPale(InitialPale);
            Debug.Log($"[Boot] world generated from seed {seed}" + (data != null ? $", restored to day {data.day}" : "") +
                $": {wg.Containers.Count} containers, {NPCBase.All.Count} NPCs, {PaleZombie.All.Count} Pale.");
        }

        void AddHarnesses()
        {
            if (_harnessesAdded) return;
            _harnessesAdded = true;
            if (ArtScrubHarness.IsRequested) Keep("ArtScrubHarness").AddComponent<ArtScrubHarness>();
            if (GridPerfProbe.IsRequested) Keep("GridPerfProbe").AddComponent<GridPerfProbe>();
            if (MPSmokeHarness.IsRequested) Keep("MPSmokeHarness").AddComponent<MPSmokeHarness>();
        }

        GameObject Keep(string name)
        {
            var go = new GameObject(name);
            _keep.Add(go);
            return go;
        }

        /// <summary>Server live load: the world is torn down and built again from the save (the
        /// start's world step); players and sessions stay.</summary>
        public void RebuildWorldForLoad(SaveData data)
        {
            var wg = WorldGenerator.Instance;
            if (wg != null)
            {
                foreach (var p in wg.Pickups) if (p != null) DestroyImmediate(p.gameObject);
                DestroyImmediate(wg.WorldRoot);
                DestroyImmediate(wg.gameObject);
            }
            foreach (var npc in NPCBase.All.ToArray()) if (npc != null) DestroyImmediate(npc.gameObject);
            foreach (var z in PaleZombie.All.ToArray()) if (z != null) DestroyImmediate(z.gameObject);
            BuildingSystem.Instance.ClearAllForLoad();
            GridSystem.Instance.ResetImmediate();
            NoiseSystem.Clear();
            BuildServerWorld(data);
        }

        /// <summary>The local rig exists and any saved record is on it.</summary>
        public static void NotifyLocalPlayerReady(bool hasLocalSave)
        {
            var p = Player.Local;
            Debug.Log($"[Boot] local player spawned at {(p != null ? p.transform.position : Vector3.zero)}" +
                (hasLocalSave ? " from the save." : "."));
            HUDController.Instance?.PushMessage(hasLocalSave ? "Welcome back." : "F1 shows the controls.");
        }

        /// <summary>A joined session ended: everything of it goes, and the menu shows why.</summary>
        public void EndSession(SessionEnd why, string text)
        {
            Debug.Log($"[Boot] session ended ({why}): {text}");
            NetBoot.Shutdown();
            if (DialogueSystem.Instance.Active) DialogueSystem.Instance.End();
            // The dialogue panel belongs to DialogueSystem, which lives as long as the process.
            foreach (var t in FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t.parent == null && !_keep.Contains(t.gameObject) && t.name != "DialogueCanvas") Destroy(t.gameObject);
            NoiseSystem.Clear();
            Time.timeScale = 1f;
            _frozen = null;
            _lastHour = -1;
            Net.ClearMode();
            StartCoroutine(ChooseThenBegin());
        }

        void Update()
        {
            if (NetBoot.Manager == null) return;
            if (Net.Headless && _frozen != Net.WorldFrozen)
            {
                _frozen = Net.WorldFrozen;
                Debug.Log(_frozen.Value ? "[Boot] world frozen: no client connected."
                    : $"[Boot] world running: {Net.RemoteClientCount} client(s) connected.");
            }
            var tm = TimeManager.Instance;
            if (tm != null && (int)tm.Hour != _lastHour)
            {
                _lastHour = (int)tm.Hour;
                Debug.Log("[Clock] " + tm.ClockText);
            }
        }

        // ---- main menu (GameBootstrap.ShowMainMenu in Net's notes) ----

        void ShowMainMenu()
        {
            _menu = UIFactory.CreateCanvas("MainMenu", 50);
            var root = _menu.transform;
            var mid = new Vector2(0.5f, 0.5f);
            var lines = new List<string>();
            UIFactory.Stretch("Bg", root, new Color(0.045f, 0.040f, 0.035f, 1f));
            UIFactory.Label("Title", root, LoadingScreen.Title, 54, UIFactory.TextMain, mid, mid,
                new Vector2(0, 300), new Vector2(1600, 90), TextAnchor.MiddleCenter);
            float y = 210f;
            void Line(string text, Color color)
            {
                UIFactory.Label("Line" + lines.Count, root, text, 20, color, mid, mid, new Vector2(0, y), new Vector2(1400, 32), TextAnchor.MiddleCenter);
                lines.Add(text);
                y -= 38f;
            }
            void Choice(string label, UnityEngine.Events.UnityAction onClick)
            {
                UIFactory.Button(label, root, label, mid, mid, new Vector2(0, y - 10f), new Vector2(320, 50), onClick, 22);
                lines.Add("[" + label + "]");
                y -= 64f;
            }

            string verdict = VerdictText(Net.Launcher);
            if (verdict != null) Line(verdict, UIFactory.TextDim);
            if (SessionWatch.LastEnd is SessionEnd end)
            {
                Line($"Session ended ({end}): {SessionWatch.LastText}", UIFactory.Accent);
                if (end != SessionEnd.Lost) Line("Newest build: " + GameConfig.ReleaseSiteUrl, UIFactory.AccentCold);
            }
            y -= 20f;
            Choice("Play solo", () => Net.SetMode(NetMode.Host));
            // A build the launcher found too old for the server's protocol plays solo only.
            if (Net.Launcher != LauncherState.OnlineBlocked)
            {
                Choice("Host & Play", () => Net.SetMode(NetMode.Host));
                Choice("Join", () => Net.SetMode(NetMode.Client, Net.OnlineHost, Net.OnlinePort));
                Line($"Join address: {Net.OnlineHost}:{Net.OnlinePort}", UIFactory.TextDim);
            }
            Choice("Quit", () => Application.Quit());
            Debug.Log("[Menu] " + string.Join(" | ", lines));
        }

        static string VerdictText(LauncherState s)
        {
            switch (s)
            {
                case LauncherState.Ok: return $"Up to date (v{GameConfig.GameVersion}).";
                case LauncherState.Offline: return "The update server could not be reached: playing the installed build.";
                case LauncherState.Skipped: return "Update skipped: this build is older than the newest.";
                case LauncherState.OnlineBlocked: return "Update skipped: this build cannot play online until it is updated. Solo only.";
                default: return null;
            }
        }
    }
}
