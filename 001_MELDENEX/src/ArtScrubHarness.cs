/*
 * Captures a fixed sequence of still frames and temporal measurements from a frozen game world,
 * then quits with exit code 0 on a pass or 1 otherwise. Run drives everything in order.
 * StillTheWorld and SpawnSpectator first freeze the scene and point a private camera at the
 * offscreen texture _rt. Each later step sets the clock, weather day or test props and calls Shot
 * or TemporalFraming, and these pose the camera, wait for TAA to settle and read _rt back through
 * Grab. Shots write PNGs and keep thumbnails for the closing contact sheets, while the temporal
 * steps diff captures with Diff. Every step records into the static s_results, along with any
 * error, exception or assert the log hook catches, and Finish serialises it to artscrub.json once,
 * whether Run or the 420 s Watchdog calls it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace MELDENEX
{
    /// <summary>
    /// Development-only presentation harness. It never replaces the live camera
    /// path; it attaches one still camera, fixes the clock, then samples the
    /// terrain material/damage/weather cases the art direction checks.
    /// </summary>
    public class ArtScrubHarness : MonoBehaviour
    {
        /// <summary>
        /// Size of the offscreen target and of every full capture. Diff indexes pixels as y *
        /// FrameW + x, so any texture it compares must be grabbed at this size.
        /// </summary>
        public const int FrameW = 1600, FrameH = 900;
        /// <summary>
        /// Thumbnails are half the frame on each axis. BuildContactSheet lays out cells of exactly
        /// this size, so the thumbnail grab and the sheet layout must stay in step.
        /// </summary>
        private const int ThumbW = 800, ThumbH = 450;
        /// <summary>
        /// The motion pair pulls the camera back 2 m and walks it home in 20 frames, 0.1 m per
        /// frame.
        /// </summary>
        private const float MotionDollyMetres = 2f;
        private const int MotionDollySteps = 20;

        /// <summary>
        /// One saved still: its shot name, the human-readable description and the full path of the
        /// PNG written under OutDir.
        /// </summary>
        [Serializable] public class Frame { public string name, detail, file; }
        /// <summary>
        /// Four groups of the same four Diff outputs: still (consecutive frames, clock frozen),
        /// wind (consecutive frames, clock running), motion (settled frame against the frame after
        /// the dolly) and ghost (box test). A group that a reading never measures stays at 0, for
        /// example wind on ladder rungs and everything but still on source readings.
        /// </summary>
        [Serializable] public class TemporalReading
        {
            public string name, detail;
            public float stillMean, stillTop, stillP99, stillPctOver2;
            public float windMean, windTop, windP99, windPctOver2;
            public float motionMean, motionTop, motionP99, motionPctOver2;
            public float ghostMean, ghostTop, ghostP99, ghostPctOver2;
        }
        /// <summary>
        /// Serialised whole by JsonUtility in Finish, which is why every field is a public field
        /// rather than a property.
        /// </summary>
        [Serializable] public class ArtResults
        {
            public bool pass;
            public int seed, frameCount, errorCount;
            /// <summary>
            /// Milliseconds per frame from Measure, averaged over 90 frames. They stay 0 when
            /// MeasureScatterCost finds no scatter field or ScatterRead exits early.
            /// </summary>
            public float frameMsWithGrass, frameMsWithoutGrass, frameMsWithoutTrees;
            public List<string> errors = new List<string>();
            public List<Frame> frames = new List<Frame>();
            public List<string> contactSheets = new List<string>();
            /// <summary>
            /// One-line summaries filled by MeasureScatterCost before it times anything.
            /// </summary>
            public string grassStats = "";
            public string debrisStats = "";
            public string treeStats = "";
            public string treeCensus = "";
            public List<TemporalReading> temporal = new List<TemporalReading>();
        }
        /// <summary>
        /// Static so the log handler registered once in Awake can reach it. Results therefore
        /// accumulate across every harness instance in the process.
        /// </summary>
        private static readonly ArtResults s_results = new ArtResults();
        /// <summary>
        /// Guards the logMessageReceived subscription so it is added only once per process, however
        /// many times Awake runs.
        /// </summary>
        private static bool s_logHooked;

        /// <summary>
        /// Candidate night value floors swept at 23:00. Each rung becomes a three-digit tag by
        /// rounding value * 100, for example 0.3 gives "030" and 1.05 gives "105". NightFloorSweep
        /// and the contact-sheet loop in Run build the same names from it, so the two must keep
        /// using the same formula.
        /// </summary>
        private static readonly float[] NightFloorLadder = { 0.3f, 0.55f, 0.8f, 1.05f, 1.35f, 1.7f };

        // The depth composition reused by the temporal read.
        static readonly Vector3 DepthEye = new Vector3(-14f, 8.5f, -46f),
                                DepthLook = new Vector3(30f, 0.5f, 20f);

        /// <summary>
        /// Created by SpawnSpectator. Shot, Grab and the temporal readers all assume both exist, so
        /// they must not run before it.
        /// </summary>
        Camera _cam;
        RenderTexture _rt;
        /// <summary>
        /// Thumbnails keyed by shot name, filled by Shot and read by BuildContactSheet. A later
        /// shot with the same name replaces the entry.
        /// </summary>
        readonly Dictionary<string, Texture2D> _thumbs = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Set by the first Finish call. It makes Finish run only once and lets Watchdog stand down
        /// once the run has completed.
        /// </summary>
        bool _finished;

        /// <summary>
        /// True when the process was started with -artscrub, matched by HasArg.
        /// </summary>
        public static bool IsRequested { get { return HasArg("-artscrub"); } }
        /// <summary>
        /// Exact, case-insensitive match against each command-line argument, so "-ArtScrub" counts
        /// but "-artscrub=1" does not.
        /// </summary>
        static bool HasArg(string flag)
        {
            foreach (string a in Environment.GetCommandLineArgs())
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Returns the argument that follows the first case-insensitive match. The loop stops one
        /// short of the end, so a flag given last with no value returns null. For example, "-artout
        /// D:/frames" returns "D:/frames".
        /// </summary>
        static string ArgValue(string flag)
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }
        /// <summary>
        /// Re-evaluated on every access. Without -artout it falls back to an "artscrub" folder
        /// under persistentDataPath.
        /// </summary>
        static string OutDir { get { return ArgValue("-artout") ?? Path.Combine(Application.persistentDataPath, "artscrub"); } }

        /// <summary>
        /// Registers the error collector and starts the watchdog. Both happen before Start launches
        /// Run.
        /// </summary>
        void Awake()
        {
            if (!s_logHooked)
            {
                s_logHooked = true;
                Application.logMessageReceived += (msg, stack, type) =>
                {
                    // Only errors, exceptions and asserts are collected, so LogWarning calls such
                    // as the WaitForBodies timeout or a failed JSON write never fail the run.
                    if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                        s_results.errors.Add(string.Format("[{0}] {1}", type, msg));
                };
            }
            // Watchdog is started here, independent of Run, so it still fires if Run stalls or
            // never progresses.
            StartCoroutine(Watchdog());
        }
        /// <summary>
        /// Run starts in Start, one step after Awake has hooked the log and started Watchdog.
        /// </summary>
        void Start() => StartCoroutine(Run());

        /// <summary>
        /// Uses realtime seconds so the 420 s budget is unaffected by timeScale. If Run has not
        /// finished by then, the timeout is recorded as an error and Finish writes the results and
        /// quits.
        /// </summary>
        IEnumerator Watchdog()
        {
            yield return new WaitForSecondsRealtime(420f);
            // Run already called Finish, so there is nothing left to do.
            if (_finished) yield break;
            s_results.errors.Add("watchdog: art scrub did not finish within 420s");
            Finish();
        }

        /// <summary>
        /// The full scripted sequence. Each later step relies on the world having been stilled and
        /// the spectator camera installed, and the contact sheets at the end read thumbnails left
        /// by every earlier Shot. A shot that was skipped, for example because FindCoverDays
        /// failed, just leaves its cell blank.
        /// </summary>
        IEnumerator Run()
        {
            // Affects only the window. Captures are blitted from _rt at 1600x900, whatever the
            // screen size.
            Screen.SetResolution(1280, 720, false);
            Directory.CreateDirectory(OutDir);
            // A fixed 1.5 s wait, then up to 40 s of realtime for the loading screen to clear.
            // When the deadline passes, the run carries on anyway.
            yield return new WaitForSeconds(1.5f);
            float loadDeadline = Time.realtimeSinceStartup + 40f;
            while (LoadingScreen.Active && Time.realtimeSinceStartup < loadDeadline) yield return null;

            // Both singletons must exist before anything else. Without them the run records a boot
            // error and finishes with no frames, which makes pass false.
            Player player = Player.Local;
            WorldGenerator world = WorldGenerator.Instance;
            if (player == null || world == null)
            {
                s_results.errors.Add(string.Format("boot failed: player={0} world={1}", player != null, world != null));
                Finish();
                yield break;
            }
            // The world seed drives the weather scans in FindCoverDays and StormShot and the ruin
            // plan in LogFrameContents.
            s_results.seed = world.Seed;

            // The world is stilled before the spectator is spawned. The yield then gives one frame
            // for the destroyed zombies to disappear before the first capture.
            StillTheWorld(player);
            SpawnSpectator(player);
            yield return null;

            // ---- Material array: all 8 cell materials x 4 damage states ----
            GameObject array = BuildMaterialArray(origin: new Vector3(0, 200, 0));
            // Above and south of the array looking north; x=7.5 is its centre.
            Vector3 arrayEye = new Vector3(7.5f, 205.2f, -8.5f);
            Vector3 arrayLook = new Vector3(7.5f, 200.4f, 3.5f);
            // The same framing under flat and raking light, so material differences can be told
            // apart from lighting.
            yield return SetHour(12.0f);                 // flat reference
            yield return Shot("mat_array_midday", arrayEye, arrayLook,
                "all 8 cell materials x 4 damage states, flat midday light");
            yield return SetHour(17.3f);                 // the art light
            yield return Shot("mat_array_golden", arrayEye, arrayLook,
                "same array, raking golden-hour light (surface texture read)");
            // Hidden rather than destroyed. The silhouette eye later sits at (0, 201.65, 0),
            // inside the array's footprint, so leaving the array visible would put it in those
            // frames.
            if (array != null) array.SetActive(false);

            // ---- Time of day: six moments at one view ----
            Vector3 todEye = new Vector3(10.0f, 1.6f, -26.5f);      // the Hearth's south wall
            // Every TodShot sets the hour on the current day and then shoots through Shot, so
            // these six differ only in clock time.
            Vector3 todLook = new Vector3(13.0f, 1.3f, -20.2f);
            yield return TodShot("tod_0_dawn", 6.4f, todEye, todLook,
                "dawn - low warm sun just over the horizon");
            yield return TodShot("tod_1_morning", 9.0f, todEye, todLook, "morning");
            yield return TodShot("tod_2_midday", 12.0f, todEye, todLook,
                "flat working light - material truth");
            yield return TodShot("tod_3_golden", 17.3f, todEye, todLook,
                "golden hour - the signature light");
            yield return TodShot("tod_4_dusk", 18.4f, todEye, todLook,
                "dusk - sun under the horizon, sky still lit");
            yield return TodShot("tod_5_night", 23.0f, todEye, todLook,
                "night - the value floor must keep silhouettes alive");

            // ---- The long town view at three lights ----
            yield return TodShot("depth_midday", 12.0f, DepthEye, DepthLook,
                "long town view - foreground/midground/distance separation");
            // The depth composition reuses DepthEye and DepthLook, which TemporalRead and
            // GhostReading also measure against.
            yield return TodShot("depth_golden", 17.3f, DepthEye, DepthLook,
                "same view, golden hour");
            yield return TodShot("depth_dusk", 18.4f, DepthEye, DepthLook,
                "same view, dusk haze");

            // ---- Temporal read over the same view ----
            yield return TemporalRead();

            // ---- Silhouettes at range and in haze ----
            GameObject figure = BuildSilhouetteFigure(new Vector3(0, 200, 60));
            // The figures sit at 24/38/60 m so that band is measured, not
            // guessed from one distance.
            Vector3 silEye = new Vector3(0, 201.65f, 0);
            // The look point is about 38 m out along +z, so the view runs past all three figures,
            // which BuildSilhouetteFigure places 24, 38 and 60 m from this eye.
            Vector3 silLook = new Vector3(0.3f, 200.9f, 38f);
            yield return TodShot("silhouette_60m_dusk", 18.4f, silEye, silLook,
                "figures at 24/38/60 m in dusk haze, one against concrete - P6 read");
            yield return TodShot("silhouette_60m_night", 23.0f, silEye, silLook,
                "same at night - must be 'almost missed', never absent");
            // Hidden only. NightFloorSweep builds a fresh figure set at the same spot for its own
            // shots.
            if (figure != null) figure.SetActive(false);

            // ---- The Pale lineup ----
            // Both sexes in all three variants side by side, and a face shot of
            // each sex at its own eye level.
            GameObject lineup = BuildPaleLineup(new Vector3(80, 200, 0));
            // The eye stands 4.1 m south of the lineup row and about 1.4 m above its ground, with
            // the bodies turned to face it.
            Vector3 lineEye = new Vector3(80f, 201.4f, -4.1f);
            Vector3 lineLook = new Vector3(80f, 200.95f, 0f);
            // Bodies attach their rigs over several frames. Shooting before they report ready
            // would capture unfinished bodies, so this waits up to 20 s.
            yield return WaitForBodies(lineup, 20f);
            yield return TodShot("pale_lineup_day", 12.0f, lineEye, lineLook,
                "M/F x Fresh/Common/Withered at 4 m, flat light - body + cloth read");
            yield return TodShot("pale_lineup_golden", 17.3f, lineEye, lineLook,
                "same lineup, raking golden light - form + silhouette read");
            // The target x of 79.575 is the lineup origin 80 plus -0.425, the third cell (Common,
            // male). The female shot's 80.425 is the fourth cell (Common, female).
            yield return TodShot("pale_face_male", 10.5f, new Vector3(79.72f, 201.62f, -0.78f),
                new Vector3(79.575f, 201.7f, -0.02f),
                "his face at arm's length - crazing, near-shut eyes, no catchlight");
            yield return TodShot("pale_face_female", 10.5f, new Vector3(80.68f, 201.52f, -0.78f),
                new Vector3(80.425f, 201.6f, -0.02f),
                "her face at arm's length - open clouded eyes, swept hair, freckles");
            if (lineup != null) lineup.SetActive(false);

            // ---- Player characters and town NPCs ----
            // Side by side beside the Pale lineup so the scale read is direct.
            GameObject players = BuildPlayerLineup(new Vector3(110, 200, 0));
            // A second lineup 30 m east of the Pale one, framed from the same relative eye and
            // look.
            Vector3 pEye = new Vector3(110f, 201.4f, -4.1f);
            Vector3 pLook = new Vector3(110f, 200.95f, 0f);
            yield return WaitForBodies(players, 20f);
            yield return TodShot("player_lineup_day", 12.0f, pEye, pLook,
                "survivor (guard) + wanderer (bat) + the trader (pistol up) at 4 m, flat light - cloth + map + prop read");
            yield return TodShot("player_lineup_golden", 17.3f, pEye, pLook,
                "same lineup, raking golden light - form + silhouette read");
            // Hidden so later views stay free of it.
            if (players != null) players.SetActive(false);

            // ---- Low sun through a gap lighting a dead interior ----
            yield return TodShot("interior_shaft", 7.5f,
                new Vector3(57.6f, 1.7f, -73.6f), new Vector3(59.8f, 0.3f, -77.6f),
                "low sun through an open gap - interiors are lit by the holes in them");

            // ---- Night value floor ladder ----
            // Six candidate values, the wall section and the figure at each.
            yield return NightFloorSweep(todEye, todLook, silEye, silLook);

            // ---- Clear and overcast pair at the same view ----
            yield return CoverPair(todEye, todLook);

            // ---- Reference composition under the clearest and the heaviest
            //      non-storm skies ----
            yield return RefMatch();

            // ---- Ground scatter: verge, wall base, rubble, treeline, pond ----
            yield return ScatterRead();

            // ---- Sun shafts: roofline and interior ----
            yield return ShaftPair();

            // ---- Weather map side B: a storm moment, contrast collapse ----
            yield return StormShot(todEye, todLook);

            // ---- Contact sheets: one glance per direction ----
            BuildContactSheet("contact_ref", 1, new[] { "ref_match_golden", "ref_match_overcast" });
            // Each sheet is a grid filled row by row from this order. An empty string or a name
            // with no thumbnail leaves a background cell, so contact_shafts is a 2x2 grid with an
            // empty fourth cell.
            BuildContactSheet("contact_scatter", 2, new[] { "scatter_verge", "scatter_wallbase", "scatter_debris", "scatter_treeline" });
            BuildContactSheet("contact_pond", 2, new[] { "pond_golden", "pond_midday" });
            BuildContactSheet("contact_shafts", 2, new[] { "shaft_roofline", "shaft_interior", "interior_shaft", "" });
            // Nine entries in three columns form a 3x3 sheet. interior_shaft and a blank pad out
            // the last row after the storm frame.
            BuildContactSheet("contact_tod", 3, new[] { "tod_0_dawn", "tod_1_morning", "tod_2_midday",
                "tod_3_golden", "tod_4_dusk", "tod_5_night", "tod_6_storm", "interior_shaft", "" });
            BuildContactSheet("contact_materials", 2, new[] { "mat_array_midday", "mat_array_golden" });
            BuildContactSheet("contact_cover", 2, new[] { "sky_clear_midday", "sky_overcast_midday" });
            BuildContactSheet("contact_depth", 3, new[] { "depth_midday", "depth_golden", "depth_dusk" });
            BuildContactSheet("contact_silhouette", 2, new[] { "silhouette_60m_dusk", "silhouette_60m_night" });
            BuildContactSheet("contact_pale", 2, new[] { "pale_lineup_day", "pale_lineup_golden",
                "pale_face_male", "pale_face_female" });
            BuildContactSheet("contact_players", 2, new[] { "player_lineup_day", "player_lineup_golden" });
            // Rebuilds the sweep names with the same rounding NightFloorSweep uses, so these
            // sheets find its thumbnails.
            string[] wallSweep = new string[NightFloorLadder.Length];
            string[] figSweep = new string[NightFloorLadder.Length];
            for (int i = 0; i < NightFloorLadder.Length; i++)
            {
                string tag = Mathf.RoundToInt(NightFloorLadder[i] * 100f).ToString("000");
                wallSweep[i] = "sweep_nightfloor_" + tag + "_wall";
                figSweep[i] = "sweep_nightfloor_" + tag + "_fig";
            }
            BuildContactSheet("contact_sweep_nightfloor_wall", 3, wallSweep);
            BuildContactSheet("contact_sweep_nightfloor_fig", 3, figSweep);

            // Finish writes the results and quits the application.
            Finish();
        }

        // ------------------------------------------------------------------ scene setup
        /// The place holds still: no zombies, no moving NPCs, no floating labels.
        void StillTheWorld(Player player)
        {
            // Ambient spawning is switched off so nothing respawns.
            PaleDirector.AmbientSpawningEnabled = false;
            // Destroy takes effect at the end of the frame, which is why Run yields once before
            // the first shot.
            foreach (var z in FindObjectsByType<PaleZombie>(FindObjectsSortMode.None))
                if (z != null) Destroy(z.gameObject);
            // NPCs are stopped and disabled where they stand.
            foreach (var n in FindObjectsByType<NPCBase>(FindObjectsSortMode.None))
            {
                // The NavMeshAgent is stopped before the NPC component is disabled, so a body does
                // not keep sliding along a path it was already given.
                if (n == null) continue;
                var agent = n.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (agent != null) agent.isStopped = true;
                n.enabled = false;
            }
            // Only the MeshRenderer of each TextMesh is disabled; the objects themselves stay in
            // the scene.
            foreach (var t in FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
                if (t != null)
                {
                    var mr = t.GetComponent<MeshRenderer>();
                    if (mr != null) mr.enabled = false;
                }
            // Makes the player invulnerable and teleports them to (0, 200, -30).
            PlayerStats.Invulnerable = true;
            if (player != null) player.Teleport(new Vector3(0, 200, -30));
        }

        /// <summary>
        /// Builds 8 materials x 4 damage states as 32 unit cubes on a 2 m pitch over a ground slab.
        /// Material m and state s sit at local (2m + 0.5, 0.5, 2s + 0.5), so the last pad (m = 7, s
        /// = 3) is at (14.5, 0.5, 6.5). The slab is 34 x 22 centred on (7.5, -0.5, 3.5) with its
        /// top face at local y = 0, and that centre is the arrayEye x in Run.
        /// </summary>
        GameObject BuildMaterialArray(Vector3 origin)
        {
            GameObject root = new GameObject("ArtScrub_MaterialArray");
            root.transform.position = origin;
            var mats = new[] { CellMaterial.Terrain, CellMaterial.WoodSoft, CellMaterial.WoodHard,
                               CellMaterial.Stone, CellMaterial.Concrete, CellMaterial.MetalLight,
                               CellMaterial.MetalHeavy, CellMaterial.Composite };
            // Damage states are fed straight into SubmeshKey.State as bytes 0 to 3.
            var states = new byte[] { 0, 1, 2, 3 };
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "ArrayGround";
            ground.transform.SetParent(root.transform, false);
            ground.transform.localPosition = new Vector3(7.5f, -0.5f, 3.5f);
            ground.transform.localScale = new Vector3(34f, 1f, 22f);
            ground.GetComponent<Renderer>().sharedMaterial = VisualFactory.GroundMat();
            // Colliders are removed from every prop so nothing in the scene can collide with them
            // during the captures.
            Destroy(ground.GetComponent<Collider>());
            for (int m = 0; m < mats.Length; m++)
                for (int s = 0; s < states.Length; s++)
            {
                // Rubble and Burning are held false so each pad varies only by material and damage
                // state.
                var key = new GridMesher.SubmeshKey { Mat = mats[m], State = states[s],
                                                      Rubble = false, Burning = false };
                GameObject pad = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pad.name = string.Format("{0}_{1}", mats[m], states[s]);
                pad.transform.SetParent(root.transform, false);
                pad.transform.localPosition = new Vector3(m * 2f + 0.5f, 0.5f, s * 2f + 0.5f);
                pad.transform.localScale = Vector3.one;
                pad.GetComponent<Renderer>().sharedMaterial = VisualFactory.CellMat(key);
                Destroy(pad.GetComponent<Collider>());
            }
            return root;
        }

        /// <summary>
        /// Builds a ground slab 60 x 130 centred at pos + (0, -0.5, -30). With pos (0, 200, 60) it
        /// spans z -35 to 95 with its top at y = 200. Three bodies stand at z 24, 38 and 60, and
        /// the concrete slab stands at z 25.5 just behind the near figure. The root is the slab, so
        /// hiding it hides everything.
        /// </summary>
        GameObject BuildSilhouetteFigure(Vector3 pos)
        {
            GameObject root = GameObject.CreatePrimitive(PrimitiveType.Cube);
            root.name = "ArtScrub_SilhouetteGround";
            root.transform.position = pos + new Vector3(0, -0.5f, -30f);
            root.transform.localScale = new Vector3(60f, 1f, 130f);
            root.GetComponent<Renderer>().sharedMaterial = VisualFactory.GroundMat();
            Destroy(root.GetComponent<Collider>());
            // A pale concrete wall for the silhouette to stand against.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "ArtScrub_SilhouetteSlab";
            wall.transform.position = pos + new Vector3(3.4f, 1.4f, -34.5f);
            wall.transform.localScale = new Vector3(7f, 3f, 0.4f);
            wall.GetComponent<Renderer>().sharedMaterial = VisualFactory.CellMat(CellMaterial.Concrete);
            // worldPositionStays = true keeps each child's world placement and size even though
            // the root carries a non-uniform 60 x 1 x 130 scale.
            wall.transform.SetParent(root.transform, true);
            Destroy(wall.GetComponent<Collider>());
            // Up close, at mid, and far in a haze band.
            GameObject near = VisualFactory.PaleBody(pos + new Vector3(2.2f, 0, -36f),
                PaleVariant.Fresh, PaleSex.Male, "ArtScrub_Fig_Near");
            near.transform.SetParent(root.transform, true);
            GameObject mid = VisualFactory.PaleBody(pos + new Vector3(-3.0f, 0, -22f),
                PaleVariant.Common, PaleSex.Female, "ArtScrub_Fig_Mid");
            mid.transform.SetParent(root.transform, true);
            GameObject far = VisualFactory.PaleBody(pos + new Vector3(0f, 0, 0f),
                PaleVariant.Withered, PaleSex.Male, "ArtScrub_Fig_Far");
            far.transform.SetParent(root.transform, true);
            return root;
        }

        /// Six Pale bodies in a row, both sexes in each variant, with a concrete
        /// slab standing behind them.
        GameObject BuildPaleLineup(Vector3 pos)
        {
            GameObject root = GameObject.CreatePrimitive(PrimitiveType.Cube);
            root.name = "ArtScrub_PaleGround";
            root.transform.position = pos + new Vector3(0, -0.5f, 1f);
            root.transform.localScale = new Vector3(22f, 1f, 12f);
            root.GetComponent<Renderer>().sharedMaterial = VisualFactory.GroundMat();
            Destroy(root.GetComponent<Collider>());
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "ArtScrub_PaleBackdrop";
            wall.transform.position = pos + new Vector3(0f, 1.6f, 1.7f);
            wall.transform.localScale = new Vector3(8f, 3.4f, 0.4f);
            wall.GetComponent<Renderer>().sharedMaterial = VisualFactory.CellMat(CellMaterial.Concrete);
            wall.transform.SetParent(root.transform, true);
            Destroy(wall.GetComponent<Collider>());
            var cells = new[] { (PaleVariant.Fresh, PaleSex.Male), (PaleVariant.Fresh, PaleSex.Female),
                                (PaleVariant.Common, PaleSex.Male), (PaleVariant.Common, PaleSex.Female),
                                (PaleVariant.Withered, PaleSex.Male), (PaleVariant.Withered, PaleSex.Female) };
            for (int i = 0; i < cells.Length; i++)
            {
                GameObject f = VisualFactory.PaleBody(
                    pos + new Vector3(-2.125f + i * 0.85f, 0f, 0f),
                    cells[i].Item1, cells[i].Item2, string.Format("ArtScrub_Pale_{0}_{1}", cells[i].Item1, cells[i].Item2));
                // Withered bodies are scaled 1.08 on x and z and 1.02 on y.
                if (cells[i].Item1 == PaleVariant.Withered) f.transform.localScale = new Vector3(1.08f, 1.02f, 1.08f);
                f.transform.rotation = Quaternion.Euler(0f, 180f, 0f);   // face -z, the camera
                f.transform.SetParent(root.transform, true);
            }
            return root;
        }

        /// Every player catalog body and every town NPC model in one row, the
        /// NPCs armed, with a concrete slab standing behind them.
        GameObject BuildPlayerLineup(Vector3 pos)
        {
            GameObject root = GameObject.CreatePrimitive(PrimitiveType.Cube);
            root.name = "ArtScrub_PlayerGround";
            root.transform.position = pos + new Vector3(0, -0.5f, 1f);
            root.transform.localScale = new Vector3(22f, 1f, 12f);
            root.GetComponent<Renderer>().sharedMaterial = VisualFactory.GroundMat();
            Destroy(root.GetComponent<Collider>());
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "ArtScrub_PlayerBackdrop";
            wall.transform.position = pos + new Vector3(0f, 1.6f, 1.7f);
            wall.transform.localScale = new Vector3(8f, 3.4f, 0.4f);
            wall.GetComponent<Renderer>().sharedMaterial = VisualFactory.CellMat(CellMaterial.Concrete);
            wall.transform.SetParent(root.transform, true);
            Destroy(wall.GetComponent<Collider>());
            int players = CharacterLibrary.PlayerCatalogCount;
            List<string> npcs = CharacterLibrary.NpcModels;
            int count = players + npcs.Count;
            for (int i = 0; i < count; i++)
            {
                Vector3 at = pos + new Vector3(-0.6f * (count - 1) + i * 1.2f, 0f, 0f);
                GameObject b;
                if (i < players)
                {
                    // A per-iteration copy of i. The loop variable of a for loop is shared by
                    // closures in C#, so capturing i directly would make every body read the final
                    // count.
                    int idx = i;
                    // Cell 0 the survivor, the others the wanderer's held kind.
                    byte heldKind = i == 0 ? (byte)HeldKind.Fists : (byte)HeldKind.Bat;
                    b = VisualFactory.PlayerBody(at, () => idx, string.Format("ArtScrub_Player_{0}", i),
                        false, null, null, false, () => heldKind);
                }
                else
                {
                    string model = npcs[i - players];
                    // One packed animation byte is built once and returned by every NPC body's
                    // callback.
                    byte armedByte = PlayerAnim.Pack(false, false, false, 0, true);
                    // The two colours passed here are the same for every NPC model.
                    b = VisualFactory.NpcBody(at, model, new Color(0.25f, 0.40f, 0.50f),
                        new Color(0.78f, 0.62f, 0.50f), "ArtScrub_Npc_" + model,
                        null, () => armedByte, () => (byte)HeldKind.Pistol);
                }
                // Turned 180 degrees to face -z, where the lineup eye stands.
                b.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                b.transform.SetParent(root.transform, true);
            }
            return root;
        }

        // ------------------------------------------------------------------ frames
        /// Polls until every body in the lineup has attached (or fallen back),
        /// or the timeout passes.
        IEnumerator WaitForBodies(GameObject lineup, float timeout)
        {
            if (lineup == null) yield break;
            float deadline = Time.realtimeSinceStartup + timeout;
            while (Time.realtimeSinceStartup < deadline)
            {
                bool ready = true;
                foreach (var h in lineup.GetComponentsInChildren<PaleBodyHandle>()) if (h.Animator == null && !h.FellBack) ready = false;
                foreach (var h in lineup.GetComponentsInChildren<PlayerBodyHandle>()) if (!h.Attached && !h.FellBack) ready = false;
                if (ready) yield break;
                yield return null;
            }
            Debug.LogWarning(string.Format("[ArtScrub] {0}: not every body attached within {1:0}s", lineup.name, timeout));
        }

        /// <summary>
        /// Tagged MainCamera and given a 55 degree vertical field of view with clip planes of 0.05
        /// to 600 m. It renders into a 1600x900 target with a 24-bit depth buffer and antiAliasing
        /// 1, so no MSAA resolves into the captures. The player's own camera is disabled so only
        /// this one renders the view.
        /// </summary>
        void SpawnSpectator(Player player)
        {
            GameObject camGO = new GameObject("ArtScrubCam");
            camGO.tag = "MainCamera";
            _cam = camGO.AddComponent<Camera>();
            _cam.fieldOfView = 55f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 600f;
            PostFX.EnableCamera(_cam);
            player.Cam.enabled = false;
            _rt = new RenderTexture(FrameW, FrameH, 24, RenderTextureFormat.ARGB32);
            _rt.antiAliasing = 1;
            _rt.name = "ArtScrubRT";
            _cam.targetTexture = _rt;
        }

        /// <summary>
        /// Keeps the current day and changes only the hour. After applying the lighting it waits
        /// one frame, then 0.35 s of scaled time before any capture.
        /// </summary>
        IEnumerator SetHour(float hour)
        {
            TimeManager.Instance.SetTime(TimeManager.Instance.Day, hour);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return new WaitForSeconds(0.35f);   // let the lighting settle
        }

        IEnumerator TodShot(string name, float hour, Vector3 eye, Vector3 look, string detail)
        {
            yield return SetHour(hour);
            yield return Shot(name, eye, look, detail);
        }

        /// The wall section and the silhouette figure again at each candidate
        /// night value floor, at 23:00.
        IEnumerator NightFloorSweep(Vector3 wallEye, Vector3 wallLook,
                                    Vector3 silEye, Vector3 silLook)
        {
            // Builds its own figure set, since the one from Run's silhouette shots was only
            // hidden.
            GameObject figure = BuildSilhouetteFigure(new Vector3(0, 200, 60));
            yield return SetHour(23.0f);
            foreach (float c in NightFloorLadder)
            {
                // Each rung overrides the floor and re-applies lighting. The extra frame lets that
                // render before Shot's settle window starts.
                TimeManager.NightFloorOverride = c;
                TimeManager.Instance.ApplyLighting();
                yield return null;
                string tag = Mathf.RoundToInt(c * 100f).ToString("000");
                yield return Shot("sweep_nightfloor_" + tag + "_wall", wallEye, wallLook,
                    string.Format("night value floor {0:0.00} - wall section at 23:00", c));
                yield return Shot("sweep_nightfloor_" + tag + "_fig", silEye, silLook,
                    string.Format("night value floor {0:0.00} - figure at 60 m, 23:00", c));
            }
            // Later shots must see the game's own floor, not the last rung.
            TimeManager.NightFloorOverride = -1f;
            // Re-applied so the restored floor is in effect before the next step shoots.
            TimeManager.Instance.ApplyLighting();
            if (figure != null) figure.SetActive(false);
            yield return null;
        }

        /// The clearest and the most overcast non-storm days within 40 days of
        /// today. False if no non-storm day was found.
        bool FindCoverDays(out int clearDay, out int coverDay, out float clearBest, out float coverBest)
        {
            int seed = s_results.seed;
            int day = TimeManager.Instance.Day;
            clearDay = -1; coverDay = -1;
            clearBest = 2f; coverBest = -1f;
            for (int d = day; d < day + 40; d++)
            {
                if (Weather.StormOnDay(seed, d)) continue;
                float c = Weather.OvercastOn(seed, d);
                if (c < clearBest) { clearBest = c; clearDay = d; }
                if (c > coverBest) { coverBest = c; coverDay = d; }
            }
            return clearDay >= 0 && coverDay >= 0;
        }

        /// <summary>
        /// Logs only, never records an error. A ruin is listed when its centre lies within 140 m
        /// horizontally and within 40 degrees of the flattened view direction, slightly inside the
        /// frame's horizontal half-angle of about 42.8 degrees (55 degree vertical FOV at 16:9). A
        /// ruin 100 m ahead at 50 degrees off-axis is skipped.
        /// </summary>
        void LogFrameContents(Vector3 eye, Vector3 look)
        {
            Vector3 fwd = (look - eye).normalized;
            var plan = WorldBlueprints.PlanFor(s_results.seed);
            var sb = new StringBuilder("[ArtScrub] ref_match frame contents:");
            int seen = 0;
            foreach (var r in plan.Ruins)
            {
                Vector3 to = new Vector3(r.CenterX - eye.x, 0f, r.CenterZ - eye.z);
                float dist = to.magnitude;
                if (dist > 140f) continue;
                float off = Vector3.Angle(new Vector3(fwd.x, 0f, fwd.z).normalized, to.normalized);
                if (off > 40f) continue;
                seen++;
                sb.AppendFormat("\n  {0}/{1} {2}x{3} at ({4:0.0}, {5:0.0})  dist {6:0} m  off-axis {7:0} deg",
                    r.Shell, r.Condition, r.W, r.D, r.CenterX, r.CenterZ, dist, off);
            }
            if (seen == 0) sb.Append("  NONE — the framing has no ruins in it, re-aim before judging anything against it");
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Uses the same eye and look that ScatterRead later passes to MeasureScatterCost, so the
        /// frame cost is measured at the reference pose.
        /// </summary>
        IEnumerator RefMatch()
        {
            Vector3 eye = new Vector3(-1f, 1.6f, -60f);
            Vector3 look = new Vector3(20.8f, 6.3f, 27.3f);
            LogFrameContents(eye, look);
            int clearDay, coverDay;
            float clearCover, heavyCover;
            // Without a non-storm day there is nothing to compare. The step records an error,
            // which fails the run, and takes no shots.
            if (!FindCoverDays(out clearDay, out coverDay, out clearCover, out heavyCover))
            {
                s_results.errors.Add("ref match: no non-storm day found in a 40-day scan");
                yield break;
            }
            // Golden hour on the clearest non-storm day.
            TimeManager.Instance.SetTime(clearDay, 17.3f);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            // Switching day as well as hour gets 0.4 s to settle, a little longer than SetHour's
            // 0.35 s.
            yield return new WaitForSeconds(0.4f);
            yield return Shot("ref_match_golden", eye, look,
                string.Format("THE TARGET FRAME — low sun, road away, ruins midground, wide sky (day {0}, cover {1:0.00}, 17.3h)", clearDay, clearCover));
            // Same view under the heaviest non-storm sky, at midday.
            TimeManager.Instance.SetTime(coverDay, 12.0f);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("ref_match_overcast", eye, look,
                string.Format("same composition under the heaviest scheduled non-storm sky (day {0}, cover {1:0.00}, midday)", coverDay, heavyCover));
        }

        /// Scatter and pond shots on the clearest non-storm day, then the
        /// scatter's frame cost at the reference pose.
        IEnumerator ScatterRead()
        {
            int clearDay, coverDay;
            float clearCover, heavyCover;
            if (!FindCoverDays(out clearDay, out coverDay, out clearCover, out heavyCover))
            {
                s_results.errors.Add("scatter read: no non-storm day found in a 40-day scan");
                yield break;
            }
            TimeManager.Instance.SetTime(clearDay, 17.3f);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return new WaitForSeconds(0.4f);
            // The road verge at eye-to-knee height.
            yield return Shot("scatter_verge", new Vector3(6f, 0.95f, -40f), new Vector3(3.4f, 0.18f, -18f),
                string.Format("road edge at eye-to-knee height, golden rake (day {0}, cover {1:0.00}) - seams, verge, bare asphalt", clearDay, clearCover));
            // The Hearth's east wall run: grass banked against the foundation.
            yield return Shot("scatter_wallbase", new Vector3(24f, 1.05f, -18.6f), new Vector3(19f, 0.30f, -16.6f),
                "the Hearth's east wall base - tufts banked against the foundation, thinning outward");
            // The breached ruin at (-21,3): spill piles on the rubble cells,
            // debris banked at the surviving walls.
            yield return Shot("scatter_debris", new Vector3(-13f, 1.2f, -7f), new Vector3(-20f, 0.35f, 1.5f),
                "the breached concrete ruin at (-21,3) - spill piles on its rubble cells, debris banked at its walls");
            // The woodland edge and the hedgerows, against open ground and sky.
            yield return Shot("scatter_treeline", new Vector3(-96f, 1.55f, 26f), new Vector3(-150f, 8.5f, 68f),
                string.Format("the woodland edge and hedgerows from open ground (day {0}) - P6 silhouette against sky", clearDay));
            // The pond from its east bank at golden hour.
            yield return Shot("pond_golden", new Vector3(-30f, 1.55f, 47f), new Vector3(-56f, -0.2f, 36f),
                string.Format("the pond from its east bank, golden hour (day {0}) - sky reflection, sun glint, reeds, wet margin", clearDay));
            // Flat noon and a high look across the pond: its outline.
            TimeManager.Instance.SetTime(clearDay, 12.0f);
            // Only one frame is given here. Shot's own TAA settle window follows before the
            // capture.
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return Shot("pond_midday", new Vector3(-24f, 7f, 20f), new Vector3(-50f, -0.3f, 42f),
                "the pond's outline from the south-east, flat light - basin, shoreline curve, floor through the shallows");
            TimeManager.Instance.SetTime(clearDay, 17.3f);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return MeasureScatterCost(new Vector3(-1f, 1.6f, -60f), new Vector3(20.8f, 6.3f, 27.3f));
        }

        /// Frame cost at one pose with all scatter on, with the trees off, and
        /// with every scatter field off.
        IEnumerator MeasureScatterCost(Vector3 eye, Vector3 look)
        {
            GrassField grass = GrassField.Instance;
            DebrisScatter debris = DebrisScatter.Instance;
            TreeScatter trees = TreeScatter.Instance;
            if (grass == null && debris == null && trees == null)
            {
                s_results.grassStats = "scatter fields absent";
                yield break;
            }
            int vsync = QualitySettings.vSyncCount;
            int cap = Application.targetFrameRate;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            _cam.transform.position = eye;
            _cam.transform.LookAt(look);
            // Warming at the eye brings each field up to date at this pose, so the first timed
            // frames measure steady rendering.
            grass?.Warm(eye);
            debris?.Warm(eye);
            trees?.Warm(eye);
            s_results.grassStats = grass != null ? grass.StatsLine() : "grass field absent";
            s_results.debrisStats = debris != null ? debris.StatsLine() : "debris field absent";
            s_results.treeStats = trees != null ? trees.StatsLine() : "tree scatter absent";
            s_results.treeCensus = trees != null ? trees.Census() : "";
            SetScatterVisible(grass, debris, trees, true);
            yield return Measure(v => s_results.frameMsWithGrass = v);
            trees?.SetVisible(false);
            yield return Measure(v => s_results.frameMsWithoutTrees = v);
            trees?.SetVisible(true);
            SetScatterVisible(grass, debris, trees, false);
            yield return Measure(v => s_results.frameMsWithoutGrass = v);
            SetScatterVisible(grass, debris, trees, true);
            QualitySettings.vSyncCount = vsync;
            Application.targetFrameRate = cap;
            Debug.Log("[ArtScrub] scatter cost @ ref_match pose: "
                + string.Format("{0:0.00} ms all on, ", s_results.frameMsWithGrass)
                + string.Format("{0:0.00} ms without TREES, {1:0.00} ms with none", s_results.frameMsWithoutTrees, s_results.frameMsWithoutGrass)
                + "\n  grass: " + s_results.grassStats
                + "\n  debris: " + s_results.debrisStats
                + "\n  trees: " + s_results.treeStats
                + "\n  " + s_results.treeCensus);
        }

        /// <summary>
        /// Applies one visibility to whichever of the three fields exist.
        /// </summary>
        static void SetScatterVisible(GrassField grass, DebrisScatter debris, TreeScatter trees, bool on)
        {
            grass?.SetVisible(on);
            debris?.SetVisible(on);
            trees?.SetVisible(on);
        }

        /// <summary>
        /// Discards 20 frames to let toggles take effect, then averages realtime over 90 frames.
        /// For example, 1.5 s over 90 frames reports 16.67 ms.
        /// </summary>
        IEnumerator Measure(System.Action<float> report)
        {
            for (int i = 0; i < 20; i++) yield return null;
            float t0 = Time.realtimeSinceStartup;
            for (int i = 0; i < 90; i++) yield return null;
            report((Time.realtimeSinceStartup - t0) * 1000f / 90f);
        }

        /// The clearest and the heaviest non-storm cover at midday, same view.
        IEnumerator CoverPair(Vector3 eye, Vector3 look)
        {
            int clearDay, coverDay;
            float clearBest, coverBest;
            if (!FindCoverDays(out clearDay, out coverDay, out clearBest, out coverBest))
            {
                s_results.errors.Add("cover pair: no non-storm day found in a 40-day scan");
                yield break;
            }
            // Midday: the contrast between the two skies is the whole subject.
            TimeManager.Instance.SetTime(clearDay, 12f);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("sky_clear_midday", eye, look,
                string.Format("clearest scheduled day (day {0}, cover {1:0.00}) - direct sun as the EVENT", clearDay, clearBest));
            TimeManager.Instance.SetTime(coverDay, 12f);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("sky_overcast_midday", eye, look,
                string.Format("heaviest non-storm cover (day {0}, cover {1:0.00}) - the DEFAULT working light", coverDay, coverBest));
        }

        /// <summary>
        /// The roofline shot at 17.3 and the interior at 7.4 are on the clearest day. The earlier
        /// interior_shaft TodShot used 7.5 on whatever day the clock then held, and both share the
        /// contact_shafts sheet.
        /// </summary>
        IEnumerator ShaftPair()
        {
            int clearDay, coverDay;
            float clearBest, coverBest;
            if (!FindCoverDays(out clearDay, out coverDay, out clearBest, out coverBest))
            {
                s_results.errors.Add("shaft pair: no non-storm day found in a 40-day scan");
                yield break;
            }
            // Golden sun over the Hearth roofline on the clearest day.
            TimeManager.Instance.SetTime(clearDay, 17.3f);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("shaft_roofline", new Vector3(11.0f, 1.6f, -29f), new Vector3(33.9f, 5.1f, 3.8f),
                string.Format("golden sun clearing the Hearth roofline by ~2 deg on the clearest day (day {0}, cover {1:0.00}) - the shaft boundary", clearDay, clearBest));
            // Low morning sun through the Holdout gap.
            TimeManager.Instance.SetTime(clearDay, 7.4f);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("shaft_interior", new Vector3(57.6f, 1.7f, -73.6f), new Vector3(59.8f, 0.3f, -77.6f),
                "low sun through the Holdout gap on a clear day - interiors are lit by the holes in them");
        }

        /// <summary>
        /// Looks at up to 32 days for storm days, takes each storm's start hour plus 1.5 h as its
        /// middle, and picks the day whose middle is nearest 13:00, keeping the earlier day on
        /// ties. For example, a start of 10.0 gives a miss of 1.5 and a start of 12.0 gives a miss
        /// of 0.5, so the second day wins.
        /// </summary>
        IEnumerator StormShot(Vector3 eye, Vector3 look)
        {
            // Nearest seeded storm day at/after the run day, mid-storm hour.
            int seed = s_results.seed;
            int day = TimeManager.Instance.Day;
            int found = -1;
            float bestMiss = float.MaxValue;
            for (int d = day; d < day + 32; d++)
            {
                if (!Weather.StormOnDay(seed, d)) continue;
                float mid = Weather.StormStartHour(seed, d) + 1.5f;
                float miss = Mathf.Abs(mid - 13f);
                if (miss < bestMiss) { bestMiss = miss; found = d; }
            }
            if (found < 0)
            {
                s_results.errors.Add(string.Format("no storm day found within 32 days of day {0} for seed {1}", day, seed));
                yield break;
            }
            float h = Weather.StormStartHour(seed, found) + 1.5f;
            TimeManager.Instance.SetTime(found, h);
            TimeManager.Instance.ApplyLighting();
            yield return null;
            yield return new WaitForSeconds(0.5f);
            yield return Shot("tod_6_storm", eye, look,
                string.Format("seeded storm (day {0}, {1:0.0}h) - contrast collapses, world goes near-monochrome", found, h));
        }

        // ------------------------------------------------------------------ temporal instrumentation
        /// Luminance difference between two frames: the mean, the mean over the
        /// top 40% of rows (540-900), the 99th percentile and the percentage of
        /// pixels differing by 2 or more.
        static void Diff(Texture2D a, Texture2D b, out float mean, out float topMean, out float p99, out float pctOver2)
        {
            // The whole-frame form of Diff.
            Diff(a, b, new RectInt(0, 0, FrameW, FrameH), out mean, out topMean, out p99, out pctOver2);
        }

        static void Diff(Texture2D a, Texture2D b, RectInt rect, out float mean, out float topMean, out float p99, out float pctOver2)
        {
            Color32[] ca = a.GetPixels32(), cb = b.GetPixels32();
            int[] hist = new int[256];
            // Round(900 * 0.6) = 540. Texture rows count up from the bottom, so rows 540 and above
            // are the upper 40% of the picture. The split uses the absolute row even when a
            // smaller rect is given, so a rect wholly below row 540 returns a topMean of 0.
            int splitRow = Mathf.RoundToInt(FrameH * 0.6f);
            // The rect is clamped to the frame, so a padded GhostRect running off-screen reads
            // only the visible part.
            int x0 = Mathf.Clamp(rect.xMin, 0, FrameW), x1 = Mathf.Clamp(rect.xMax, 0, FrameW);
            int y0 = Mathf.Clamp(rect.yMin, 0, FrameH), y1 = Mathf.Clamp(rect.yMax, 0, FrameH);
            long sumAll = 0, sumTop = 0;
            int nAll = 0, nTop = 0;
            for (int y = y0; y < y1; y++)
            {
                int row = y * FrameW;
                for (int x = x0; x < x1; x++)
                {
                    int i = row + x;
                    // Skips any index past the end of either pixel array.
                    if (i >= ca.Length || i >= cb.Length) continue;
                    // Integer luma with weights 306, 601 and 117, which sum to 1024, so the shift
                    // by 10 keeps the result in 0 to 255. Pure white gives (1024 * 255) >> 10 =
                    // 255.
                    int la = (306 * ca[i].r + 601 * ca[i].g + 117 * ca[i].b) >> 10;
                    int lb = (306 * cb[i].r + 601 * cb[i].g + 117 * cb[i].b) >> 10;
                    int d = la > lb ? la - lb : lb - la;
                    if (d > 255) d = 255;
                    hist[d]++;
                    sumAll += d; nAll++;
                    if (y >= splitRow) { sumTop += d; nTop++; }
                }
            }
            // An empty rect leaves both counts at 0, and every output then reports 0 instead of
            // dividing by zero.
            mean = nAll > 0 ? (float)sumAll / nAll : 0f;
            topMean = nTop > 0 ? (float)sumTop / nTop : 0f;
            // p99 is the smallest difference value whose running count reaches 99% of the pixels.
            // With 10,000 pixels the target is 9,900, and if the 9,900th pixel falls in bucket 3
            // then p99 is 3. With no pixels the target is 0 and p99 comes out 0.
            int target = Mathf.RoundToInt(nAll * 0.99f), acc = 0;
            p99 = 255f;
            for (int v = 0; v < 256; v++) { acc += hist[v]; if (acc >= target) { p99 = v; break; } }
            int over = 0;
            // Counts differences of 2 or more, so "over 2" here includes exactly 2.
            for (int v = 2; v < 256; v++) over += hist[v];
            pctOver2 = nAll > 0 ? 100f * over / nAll : 0f;
        }

        /// <summary>
        /// Runs at noon on the current day. It reads three framings with wind, then the source
        /// decomposition, then the TAA ladder. The closing log prints every reading collected,
        /// including groups left at 0 by readings that do not measure them.
        /// </summary>
        IEnumerator TemporalRead()
        {
            yield return SetHour(12.0f);
            yield return TemporalFraming("temporal_depth", DepthEye, DepthLook,
                "long town view - ground, roads and ruins running to the far edge", includeWind: true);
            yield return TemporalFraming("temporal_treeline", new Vector3(-96f, 1.55f, 26f), new Vector3(-150f, 8.5f, 68f),
                "the woodland edge from open ground - sub-pixel canopy against sky", includeWind: true);
            // Near-field control: the wall is close.
            yield return TemporalFraming("temporal_wall", new Vector3(10.0f, 1.6f, -26.5f),
                new Vector3(13.0f, 1.3f, -20.2f), "the Hearth's south wall at 6 m - near-field control, should be near zero", includeWind: true);
            // Source decomposition on the depth composition: each contributor
            // disabled alone, still frames only.
            yield return TemporalSources();
            // The TAA ladder: each rung read on the same view, with its ghost.
            yield return TemporalLadder();
            foreach (var t in s_results.temporal)
                Debug.Log("[ArtScrub] temporal " + t.name + ": "
                    + string.Format("still {0:0.000} (top {1:0.000}, p99 {2:0}, {3:0.00}% fizzing) | ",
                        t.stillMean, t.stillTop, t.stillP99, t.stillPctOver2)
                    + string.Format("wind {0:0.000} (top {1:0.000}) | ", t.windMean, t.windTop)
                    + string.Format("motion {0:0.000} (top {1:0.000}, p99 {2:0}, {3:0.00}%) | ",
                        t.motionMean, t.motionTop, t.motionP99, t.motionPctOver2)
                    + string.Format("ghost {0:0.000} (p99 {1:0}, {2:0.00}%)",
                        t.ghostMean, t.ghostP99, t.ghostPctOver2));
        }

        /// Everything the depth composition shows, each disabled alone, still
        /// frames only: the AO feature, the atmosphere quad, the three scatter
        /// fields and the sun's shadows.
        IEnumerator TemporalSources()
        {
            ScreenSpaceAmbientOcclusion ssao = FindSsaoFeature();
            GrassField grass = GrassField.Instance;
            DebrisScatter debris = DebrisScatter.Instance;
            TreeScatter trees = TreeScatter.Instance;
            Transform atmosphere = _cam.transform.Find("AtmosphereQuad");

            yield return SourceReading("src_all_on", null);
            if (ssao != null) yield return SourceReading("src_no_ssao", () => ssao.SetActive(false));
            if (ssao != null) ssao.SetActive(true);
            if (atmosphere != null) yield return SourceReading("src_no_atmosphere", () => atmosphere.gameObject.SetActive(false));
            if (atmosphere != null) atmosphere.gameObject.SetActive(true);
            if (grass != null) yield return SourceReading("src_no_grass", () => grass.SetVisible(false));
            if (grass != null) grass.SetVisible(true);
            if (trees != null) yield return SourceReading("src_no_trees", () => trees.SetVisible(false));
            if (trees != null) trees.SetVisible(true);
            if (debris != null) yield return SourceReading("src_no_debris", () => debris.SetVisible(false));
            if (debris != null) debris.SetVisible(true);
            Light sun = FindSun();
            if (sun != null)
            {
                // The previous shadow mode is kept and restored after the reading, rather than
                // forcing one back on.
                LightShadows had = sun.shadows;
                yield return SourceReading("src_no_shadows", () => sun.shadows = LightShadows.None);
                sun.shadows = had;
            }
            yield return null;
        }

        /// <summary>
        /// Prefers RenderSettings.sun. Otherwise it returns the first directional light found, and
        /// with FindObjectsSortMode.None that order is not defined.
        /// </summary>
        static Light FindSun()
        {
            if (RenderSettings.sun != null) return RenderSettings.sun;
            foreach (Light l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l != null && l.type == LightType.Directional) return l;
            return null;
        }

        /// <summary>
        /// Runs the disable action first and gives it one frame to take effect, then poses the
        /// camera at DepthEye, freezes the clock, settles TAA and grabs two consecutive frames.
        /// Only the still group is filled. The caller restores whatever was disabled.
        /// </summary>
        IEnumerator SourceReading(string name, Action disable)
        {
            disable?.Invoke();
            yield return null;
            TemporalReading r = new TemporalReading { name = name, detail = "temporal source decomposition (still only)" };
            _cam.transform.position = DepthEye;
            _cam.transform.LookAt(DepthLook);
            TimeManager.ClockFrozen = true;
            for (int i = 0; i < PostFX.TaaSettleFrames; i++) yield return null;
            yield return new WaitForEndOfFrame();
            Texture2D f0 = Grab(FrameW, FrameH);
            yield return null;
            yield return new WaitForEndOfFrame();
            Texture2D f1 = Grab(FrameW, FrameH);
            Diff(f0, f1, out r.stillMean, out r.stillTop, out r.stillP99, out r.stillPctOver2);
            Destroy(f0); Destroy(f1);
            TimeManager.ClockFrozen = false;
            s_results.temporal.Add(r);
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns loaded assets, so this finds the SSAO renderer feature
        /// even though it is not a scene object. If there are several, the first is used.
        /// </summary>
        static ScreenSpaceAmbientOcclusion FindSsaoFeature()
        {
            var all = Resources.FindObjectsOfTypeAll<ScreenSpaceAmbientOcclusion>();
            return (all != null && all.Length > 0) ? all[0] : null;
        }

        /// Each TAA rung: apply its overrides, read the temporal framing on the
        /// depth view, then the ghost. The overrides are cleared afterwards.
        IEnumerator TemporalLadder()
        {
            // Arguments are tag, blend, clamp, quality, sharpen and optional jitter, which
            // defaults to 1. j_jitter60 is the only rung that changes jitter, to 0.6.
            TaaRung[] rungs =
            {
                new TaaRung("a_shipped", 0.870f, 0.8f, 0, 0.25f),
                new TaaRung("b_clamp10", 0.870f, 1.0f, 0, 0.25f),
                new TaaRung("c_blend94", 0.940f, 1.0f, 0, 0.25f),
                new TaaRung("d_veryhigh", 0.940f, 1.0f, 1, 0.25f),
                new TaaRung("e_cas15", 0.940f, 1.0f, 1, 0.15f),
                new TaaRung("f_nocas", 0.940f, 1.0f, 1, 0.0f),
                new TaaRung("g_clamp125", 0.940f, 1.25f, 1, 0.15f),
                new TaaRung("h_blend97", 0.970f, 1.0f, 1, 0.15f),
                new TaaRung("i_blend90", 0.900f, 1.0f, 1, 0.15f),
                new TaaRung("j_jitter60", 0.940f, 1.0f, 1, 0.15f, 0.6f),
            };
            foreach (TaaRung rung in rungs)
            {
                PostFX.TaaBlendOverride = rung.Blend;
                PostFX.TaaClampOverride = rung.Clamp;
                PostFX.TaaQualityOverride = rung.Quality;
                PostFX.TaaSharpenOverride = rung.Cas;
                PostFX.TaaJitterOverride = rung.Jitter;
                PostFX.ApplyTaa(_cam);
                yield return null;
                yield return TemporalFraming("ladder_" + rung.Tag, DepthEye, DepthLook,
                    "TAA ladder: " + PostFX.TaaLine(), includeWind: false);
                // Relies on TemporalFraming having just appended exactly one reading, so the last
                // element is this rung's.
                yield return GhostReading(s_results.temporal[s_results.temporal.Count - 1]);
            }
            PostFX.TaaBlendOverride = -1f;
            PostFX.TaaClampOverride = -1f;
            PostFX.TaaQualityOverride = -1;
            PostFX.TaaSharpenOverride = -1f;
            PostFX.TaaJitterOverride = -1f;
            PostFX.ApplyTaa(_cam);
            if (_ghostBox != null) Destroy(_ghostBox);
            yield return null;
        }

        /// <summary>
        /// One TAA test configuration, read only by TemporalLadder.
        /// </summary>
        readonly struct TaaRung
        {
            public readonly string Tag;
            public readonly float Blend, Clamp, Cas, Jitter;
            public readonly int Quality;
            public TaaRung(string tag, float blend, float clamp, int quality, float cas, float jitter = 1f)
            {
                Tag = tag; Blend = blend; Clamp = clamp; Quality = quality; Cas = cas; Jitter = jitter;
            }
        }

        /// A box 15 m out along the depth view is captured settled at its parked
        /// pose (the reference), then again right after it has slid laterally
        /// back onto that pose step by step with the clock frozen; the remaining
        /// difference is the ghost.
        GameObject _ghostBox;
        /// <summary>
        /// 20 steps of 0.07 m make 1.4 m of lateral travel into the parked pose.
        /// </summary>
        const int GhostSteps = 20;
        const float GhostStepMetres = 0.07f;

        /// <summary>
        /// The box parks 15 m out along the depth view. lateral = up x forward points to the
        /// camera's right, so the box starts 1.4 m to the left and slides right. The reference is
        /// grabbed after a full settle at the parked pose, and the arrival is grabbed on the very
        /// frame the box lands there. Any leftover TAA history of its path then shows up as a
        /// difference.
        /// </summary>
        IEnumerator GhostReading(TemporalReading r)
        {
            Vector3 fwd = (DepthLook - DepthEye).normalized;
            Vector3 parked = DepthEye + fwd * 15f;
            Vector3 lateral = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 start = parked - lateral * (GhostSteps * GhostStepMetres);
            // Created once and reused for every rung: a 1.2 m grey cube with no collider and a
            // "GHOST" label. TemporalLadder destroys it at the end.
            if (_ghostBox == null)
            {
                _ghostBox = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _ghostBox.name = "ArtScrub_GhostBox";
                Destroy(_ghostBox.GetComponent<Collider>());
                _ghostBox.transform.localScale = Vector3.one * 1.2f;
                _ghostBox.GetComponent<MeshRenderer>().sharedMaterial =
                    VisualFactory.Mat(new Color(0.62f, 0.60f, 0.56f), false);
                VisualFactory.Label(_ghostBox, "GHOST", Color.white, 1.1f);
            }
            _ghostBox.SetActive(true);
            _cam.transform.position = DepthEye;
            _cam.transform.LookAt(DepthLook);
            TimeManager.ClockFrozen = true;
            // The reference: the box at its parked pose, fully settled.
            _ghostBox.transform.position = parked;
            for (int i = 0; i < PostFX.TaaSettleFrames; i++) yield return null;
            yield return new WaitForEndOfFrame();
            Texture2D reference = Grab(FrameW, FrameH);
            // The arrival: the box steps laterally back onto the parked pose.
            _ghostBox.transform.position = start;
            for (int i = 0; i < PostFX.TaaSettleFrames; i++) yield return null;
            // Each step ends on WaitForEndOfFrame, so the box renders once per position. Step 20
            // lands exactly on the parked pose before the grab.
            for (int i = 1; i <= GhostSteps; i++)
            {
                _ghostBox.transform.position = start + lateral * (i * GhostStepMetres);
                yield return new WaitForEndOfFrame();
            }
            Texture2D arrived = Grab(FrameW, FrameH);
            // Measure only around the box's path.
            Diff(reference, arrived, GhostRect(start, parked), out r.ghostMean, out r.ghostTop, out r.ghostP99, out r.ghostPctOver2);
            Destroy(reference); Destroy(arrived);
            _ghostBox.SetActive(false);
            TimeManager.ClockFrozen = false;
            yield return null;
        }

        /// The pixel region the ghost metrics diff: the bounding box of the box's
        /// corners at both ends of its path, padded for edge halos. An empty
        /// projection falls back to the whole frame rather than a zero-size read.
        RectInt GhostRect(Vector3 start, Vector3 end)
        {
            const float S = 0.8f;
            const float Top = 2.0f;
            Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 centre in new[] { start, end })
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = centre + new Vector3((i & 1) == 0 ? -S : S, (i & 2) == 0 ? -S : Top, (i & 4) == 0 ? -S : S);
                    Vector3 p = _cam.WorldToScreenPoint(c);
                    if (p.z <= 0f) continue;
                    lo = Vector2.Min(lo, new Vector2(p.x, p.y));
                    hi = Vector2.Max(hi, new Vector2(p.x, p.y));
                }
            // If every corner was skipped, lo stays at MaxValue above hi.
            if (lo.x > hi.x) return new RectInt(0, 0, FrameW, FrameH);
            const int pad = 32;
            int x = Mathf.FloorToInt(lo.x) - pad, y = Mathf.FloorToInt(lo.y) - pad;
            int x2 = Mathf.CeilToInt(hi.x) + pad, y2 = Mathf.CeilToInt(hi.y) + pad;
            return new RectInt(x, y, x2 - x, y2 - y);
        }

        /// <summary>
        /// Makes one reading at a pose. The still pair is two consecutive frames with the clock
        /// frozen. The motion pair compares that settled first frame with the frame in which a 2 m
        /// dolly returns to the same pose, so in principle the two should match. The wind pair,
        /// when included, repeats the still pair with the clock running, so only animated motion
        /// differs.
        /// </summary>
        IEnumerator TemporalFraming(string name, Vector3 eye, Vector3 look, string detail, bool includeWind)
        {
            TemporalReading r = new TemporalReading { name = name, detail = detail };
            int settle = PostFX.TaaSettleFrames;
            _cam.transform.position = eye;
            _cam.transform.LookAt(look);
            GrassField.Instance?.Warm(eye);
            DebrisScatter.Instance?.Warm(eye);
            TreeScatter.Instance?.Warm(eye);
            // Still pair: consecutive frames, clock frozen.
            TimeManager.ClockFrozen = true;
            for (int i = 0; i < settle; i++) yield return null;
            // Capture after the frame has rendered, so A and B are consecutive
            // post-render reads and Diff(A,B) is a genuine one-frame still.
            yield return new WaitForEndOfFrame();
            Texture2D f0 = Grab(FrameW, FrameH);
            yield return null;
            yield return new WaitForEndOfFrame();
            Texture2D f1 = Grab(FrameW, FrameH);
            Diff(f0, f1, out r.stillMean, out r.stillTop, out r.stillP99, out r.stillPctOver2);
            // f0 is kept as the settled reference for the motion comparison.
            Destroy(f1);
            // Motion pair, same composition, clock still frozen: approach from a
            // pose pulled back by 2 m along the view axis over 20 frames.
            Vector3 back = eye - (look - eye).normalized * MotionDollyMetres;
            _cam.transform.position = back;
            _cam.transform.LookAt(look);
            GrassField.Instance?.Warm(back);
            DebrisScatter.Instance?.Warm(back);
            TreeScatter.Instance?.Warm(back);
            // The camera settles at the pulled-back pose before the walk, so the history at
            // arrival holds only the dolly.
            for (int i = 0; i < settle; i++) yield return null;
            for (int i = 1; i <= MotionDollySteps; i++)
            {
                // The pose is re-aimed every step so the dolly stays on the view axis. Step 20
                // lands exactly on the eye.
                _cam.transform.position = Vector3.Lerp(back, eye, (float)i / MotionDollySteps);
                _cam.transform.LookAt(look);
                yield return new WaitForEndOfFrame();
            }
            Texture2D f2 = Grab(FrameW, FrameH);
            Diff(f0, f2, out r.motionMean, out r.motionTop, out r.motionP99, out r.motionPctOver2);
            Destroy(f2); Destroy(f0);
            TimeManager.ClockFrozen = false;
            // The camera returns to the eye before the wind pair.
            _cam.transform.position = eye;
            _cam.transform.LookAt(look);
            // Wind-driven sway: clock running again, camera still.
            if (includeWind)
            {
                for (int i = 0; i < settle; i++) yield return null;
                yield return new WaitForEndOfFrame();
                Texture2D g0 = Grab(FrameW, FrameH);
                yield return null;
                yield return new WaitForEndOfFrame();
                Texture2D g1 = Grab(FrameW, FrameH);
                Diff(g0, g1, out r.windMean, out r.windTop, out r.windP99, out r.windPctOver2);
                Destroy(g0); Destroy(g1);
            }
            s_results.temporal.Add(r);
            yield return null;
        }

        /// <summary>
        /// Poses the camera, warms the scatter at the eye, waits the TAA settle frames and grabs
        /// the full frame for the PNG. The thumbnail comes from the same rendered _rt with no frame
        /// in between, so both show the same picture.
        /// </summary>
        IEnumerator Shot(string name, Vector3 eye, Vector3 look, string detail)
        {
            _cam.transform.position = eye;
            _cam.transform.LookAt(look);
            GrassField.Instance?.Warm(eye);
            DebrisScatter.Instance?.Warm(eye);
            TreeScatter.Instance?.Warm(eye);
            // Every still gets the same settle window the temporal pairs use.
            for (int i = 0; i < PostFX.TaaSettleFrames; i++) yield return null;
            yield return new WaitForEndOfFrame();
            Texture2D full = Grab(FrameW, FrameH);
            string file = Path.Combine(OutDir, name + ".png");
            File.WriteAllBytes(file, full.EncodeToPNG());
            Destroy(full);
            _thumbs[name] = Grab(ThumbW, ThumbH);
            s_results.frames.Add(new Frame { name = name, detail = detail, file = file });
            Debug.Log("[ArtScrub] " + name + "  " + detail);
            yield return null;
        }

        /// <summary>
        /// Blits _rt into a temporary target of the requested size, which scales it, and reads that
        /// into a new RGB24 texture. The alpha is dropped. The previously active render target is
        /// restored and the temporary released. The caller owns the returned texture and must
        /// Destroy it.
        /// </summary>
        Texture2D Grab(int w, int h)
        {
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(_rt, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return tex;
        }

        /// <summary>
        /// rows = ceil(entries / cols), so 9 entries in 3 columns give 3 rows and a sheet of 3*800
        /// + 4*8 = 2432 by 3*450 + 4*8 = 1382 pixels. Cells fill left to right and then downward.
        /// </summary>
        void BuildContactSheet(string sheetName, int cols, string[] order)
        {
            int rows = Mathf.CeilToInt(order.Length / (float)cols);
            int pad = 8;
            int W = cols * ThumbW + (cols + 1) * pad, H = rows * ThumbH + (rows + 1) * pad;
            Texture2D sheet = new Texture2D(W, H, TextureFormat.RGB24, false);
            Color bg = new Color(0.09f, 0.09f, 0.10f);
            Color[] fillC = new Color[W * H];
            // Every cell starts as the dark background, so missing thumbnails leave visible gaps
            // rather than garbage.
            for (int i = 0; i < fillC.Length; i++) fillC[i] = bg;
            sheet.SetPixels(fillC);
            for (int n = 0; n < order.Length; n++)
            {
                Texture2D t;
                if (string.IsNullOrEmpty(order[n]) || !_thumbs.TryGetValue(order[n], out t)) continue;
                int c = n % cols, r = n / cols;
                int x = pad + c * (ThumbW + pad);
                // Texture rows count from the bottom, so this flips the layout. Row 0 lands at y =
                // H - (8 + 450), the top of the sheet.
                int y = H - (pad + (r + 1) * ThumbH + r * pad);  // top row first
                Color[] px = t.GetPixels();
                sheet.SetPixels(x, y, ThumbW, ThumbH, px);
            }
            sheet.Apply();
            string file = Path.Combine(OutDir, sheetName + ".png");
            File.WriteAllBytes(file, sheet.EncodeToPNG());
            s_results.contactSheets.Add(file);
            Destroy(sheet);
            Debug.Log("[ArtScrub] contact sheet -> " + file);
        }

        /// <summary>
        /// Runs once only: it fixes the counts and the pass flag before writing anything, writes
        /// the JSON, logs a summary, releases the textures and quits. A failed JSON write only logs
        /// a warning and does not change the pass already computed.
        /// </summary>
        void Finish()
        {
            if (_finished) return;
            _finished = true;
            s_results.frameCount = s_results.frames.Count;
            s_results.errorCount = s_results.errors.Count;
            // Pass needs at least one captured frame and no logged error.
            s_results.pass = s_results.frameCount > 0 && s_results.errorCount == 0;
            try
            {
                Directory.CreateDirectory(OutDir);
                File.WriteAllText(Path.Combine(OutDir, "artscrub.json"), JsonUtility.ToJson(s_results, true));
            }
            catch (Exception e) { Debug.LogWarning("[ArtScrub] could not write artscrub.json: " + e.Message); }
            Debug.Log(string.Format("[ArtScrub] {0} — {1} frames, ", s_results.pass ? "OK" : "PROBLEM", s_results.frameCount)
                + string.Format("{0} contact sheets, {1} errors -> {2}", s_results.contactSheets.Count, s_results.errorCount, OutDir));
            foreach (var t in _thumbs.Values) if (t != null) Destroy(t);
            _thumbs.Clear();
            // The camera is detached from _rt before the target is released.
            if (_cam != null) _cam.targetTexture = null;
            if (_rt != null) { _rt.Release(); Destroy(_rt); }
            // The exit code mirrors the pass flag: 0 on a pass, 1 otherwise.
            Application.Quit(s_results.pass ? 0 : 1);
        }
    }
}
