/*
 * Puts a full-screen card on its own canvas during client start-up and, each frame in Update,
 * walks a fixed chain of checks: art loading, connecting and receiving the world (joiners only),
 * the local player appearing, its body attaching, nearby scatter going quiet, then a minimum hold.
 * The first unmet check sets the status line and bar fraction, and Note records how long each
 * phase lasted into PhaseLog. When every check passes, or the cap elapses with a player present,
 * BeginFade starts a fade, and Fade destroys the card once alpha reaches zero. Static latches keep
 * the outcome readable after the card is gone.
 */
using FishNet.Managing;
using UnityEngine;
using UnityEngine.UI;

namespace MELDENEX
{
    /// <summary>Cold-start cover card. Shows a title, a status line and a progress bar while the
    /// character art loads, the client connects, the world arrives, the local player is dressed and
    /// the nearby scatter settles, then fades out. A card with a player present is dropped after 40s.</summary>
    public class LoadingScreen : MonoBehaviour
    {
        public const string Title = "Z O M B I E   G A M E";

        public static LoadingScreen Instance { get; private set; }
        /// <summary>
        /// Stays true during the fade; it turns false only when the fade finishes.
        /// </summary>
        public static bool Active => Instance != null && Instance._active;
        /// <summary>Latched once a card has ever been created.</summary>
        public static bool EverShown { get; private set; }
        /// <summary>Latched once a card has come down, on either path - the normal chain or the cap.</summary>
        public static bool Dismissed { get; private set; }
        /// <summary>Latched once the cap, not the chain, brought the card down.</summary>
        public static bool DismissedByCap { get; private set; }
        /// <summary>Latched once a joiner's connect has been issued after the art loaded.</summary>
        public static bool ConnectGatedOnArt { get; private set; }
        /// <summary>How long the card was actually up, set once at dismissal.</summary>
        public static float ShownSeconds { get; private set; }
        /// <summary>Seconds each earlier phase cost, space separated.</summary>
        public static string PhaseLog { get; private set; } = "";

        public static LoadingScreen Create(SaveData pending)
        {
            // Headless runs and non-client roles get no card and a null return.
            if (Net.Headless || !Net.ClientRole) return null;
            // A card that is still up is returned instead of stacking a second; a finished card
            // has cleared Instance in OnDestroy, so a new one is built.
            if (Instance != null && Instance._active) return Instance;
            var canvas = UIFactory.CreateCanvas("LoadingCanvas", 100);
            var screen = canvas.gameObject.AddComponent<LoadingScreen>();
            // Must be set before Build, which reads it for the footer.
            screen._pending = pending;
            screen.Build(canvas.transform);
            screen._active = true;
            // The overall clock and the first phase span both start now on real time, so
            // Time.timeScale does not stretch the card.
            screen._t0 = screen._phaseT0 = Time.realtimeSinceStartup;
            Instance = screen;
            // Every latch is reset for this card except EverShown, which is never cleared.
            EverShown = true;
            Dismissed = false;
            DismissedByCap = false;
            ConnectGatedOnArt = false;
            ShownSeconds = 0f;
            PhaseLog = "";
            // Starts the art load; Update polls it each frame.
            CharacterLibrary.EnsureLoading();
            Debug.Log("[Loading] card up");
            return screen;
        }

        /// <summary>0 skips the hold; negative uses the default.</summary>
        public static float MinSecondsOverride = -1f;

        private static readonly Color Bg = new Color(0.045f, 0.040f, 0.035f, 1f);
        private static readonly Color Bone = new Color(0.80f, 0.76f, 0.70f, 1f);
        private static readonly Color Dim = new Color(0.52f, 0.50f, 0.46f, 1f);

        private CanvasGroup _group;
        private Text _status;
        private RectTransform _fill;
        private bool _active;
        /// <summary>
        /// _fadeT0 stays -1 until BeginFade; zero or more means the fade is running.
        /// </summary>
        private float _t0, _fadeT0 = -1f;
        private float _phaseT0;
        private string _phase = "";   // the phase whose span is currently open
        /// <summary>
        /// Makes the connect call happen once, on the first frame after the art has loaded.
        /// </summary>
        private bool _connectIssued;
        /// <summary>
        /// Consecutive frames in which no scatter built anything; any work resets it to 0.
        /// </summary>
        private int _settledFrames;
        private SaveData _pending;

        private const float BarWidth = 520f;

        private void Build(Transform root)
        {
            // Fade dims this group; it sits on the canvas object, so it covers every child.
            _group = gameObject.AddComponent<CanvasGroup>();
            UIFactory.Stretch("Bg", root, Bg);
            var mid = new Vector2(0.5f, 0.5f);
            UIFactory.Label("Title", root, Title, 54, Bone, mid, mid, new Vector2(0f, 70f), new Vector2(1600f, 90f), TextAnchor.MiddleCenter);
            _status = UIFactory.Label("Status", root, "", 22, Dim, mid, mid, new Vector2(0f, -22f), new Vector2(1000f, 40f), TextAnchor.MiddleCenter);
            var track = UIFactory.Panel("Bar", root, mid, mid, new Vector2(0f, -66f), new Vector2(BarWidth, 3f), new Color(1f, 1f, 1f, 0.08f));
            _fill = UIFactory.Panel("Fill", track.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, new Vector2(0f, 3f), new Color(Bone.r, Bone.g, Bone.b, 0.85f)).rectTransform;
            // A joiner sees address and port, a start with a save shows its day, and anything else
            // shows the new-world line.
            var footer = Net.Mode == NetMode.Client ? $"Joining {Net.ConnectAddress}:{Net.Port}"
                : _pending != null ? $"Day {_pending.day}"
                : "Day 1  ·  a new world";
            UIFactory.Label("Footer", root, footer, 18, Dim,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(40f, 34f), new Vector2(900f, 30f), TextAnchor.LowerLeft);
            UIFactory.Label("Version", root, "v0.1.1 · p1", 16, Dim,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-40f, 34f), new Vector2(300f, 30f), TextAnchor.LowerRight);
        }

        private void Update()
        {
            if (!_active) return;
            // While fading, no phase work runs: no polling, no scatter pumping and no cap check.
            if (_fadeT0 >= 0f) { Fade(); return; }
            CharacterLibrary.Poll();

            float t = Time.realtimeSinceStartup - _t0;
            // MinSecondsOverride wins when it is zero or more, so 0 removes the hold; -1 falls
            // back to the config value.
            float floor = MinSecondsOverride >= 0 ? MinSecondsOverride : GameConfig.LoadingMinSeconds;
            bool asClient = Net.Mode == NetMode.Client;
            NetworkManager mgr = NetBoot.Manager;
            Player me = Player.Local;

            string phase;
            float frac;
            // Only the first unmet check applies each frame, so a later phase is never reported
            // before the earlier ones finish.
            if (!CharacterLibrary.Loaded)
            {
                phase = "art";
                // Art progress 0–1 maps onto 5–50% of the bar; half loaded shows 27.5%.
                frac = 0.05f + 0.45f * CharacterLibrary.Progress;
                Status("Loading the world's art");
            }
            else if (asClient && !_connectIssued)
            {
                // This branch runs for a single frame; after that, the checks below take over.
                _connectIssued = true;
                ConnectGatedOnArt = true;
                NetBoot.ConnectClient();
                phase = "connect";
                frac = 0.52f;
                Status($"Reaching {Net.ConnectAddress}:{Net.Port}");
            }
            else if (asClient && (mgr == null || !mgr.ClientManager.Started
                || mgr.ClientManager.Connection == null || !mgr.ClientManager.Connection.IsAuthenticated))
            {
                // Waits until the client manager has started and its connection is authenticated;
                // the seconds shown count from when the card went up.
                phase = "connect";
                frac = 0.55f;
                Status($"Reaching {Net.ConnectAddress}:{Net.Port}  ·  {t:0}s");
            }
            else if (asClient && WorldGenerator.Instance == null)
            {
                phase = "world";
                frac = 0.62f;
                Status("Receiving the world");
            }
            else if (me == null)
            {
                // Hosts skip the connect and world checks and start here, waiting for the local
                // player.
                phase = "rig";
                frac = 0.7f;
                Status(asClient ? "Entering the world" : "Waking up");
            }
            else if (me.OwnBody != null && !me.OwnBody.Attached && !me.OwnBody.FellBack)
            {
                // A body that has neither attached nor fallen back is still dressing; a player
                // with no OwnBody skips this phase.
                phase = "body";
                frac = 0.78f;
                Status("Dressing");
            }
            else if (!ScatterSettled(me.transform.position))
            {
                // Scatter is only pumped from here, once every earlier check has passed.
                phase = "ground";
                frac = 0.88f;
                Status("Growing the ground");
            }
            else if (t < floor)
            {
                // Everything is ready, but the card stays until the floor passes; t counts from
                // Create, so earlier phases count toward it.
                phase = "hold";
                frac = 0.98f;
                Status("Ready");
            }
            else
            {
                BeginFade("ready");
                return;
            }

            // The cap applies only once a player exists, so a client stuck connecting or receiving
            // the world is never dropped by it.
            if (me != null && t > GameConfig.LoadingCapSeconds)
            {
                Debug.LogWarning($"[Loading] cap: {t:0.0}s up with a rig present, still in '{phase}' - dropping the card ({PhaseLog})");
                DismissedByCap = true;
                // The current phase isn't passed to Note first; BeginFade's Note("fade") closes
                // whichever span is open.
                BeginFade("cap");
            }
            else
            {
                Note(phase);
                // Bar width is the clamped fraction of 520; 0.78 draws about 406.
                _fill.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(frac), _fill.sizeDelta.y);
            }
        }

        /// <summary>Pumps the tree, grass and debris scatter around the player; settled once none of
        /// them reports work for three frames in a row.</summary>
        private bool ScatterSettled(Vector3 pos)
        {
            float budgetMs = GameConfig.LoadingStreamBudgetMs;
            int built = 0;
            if (TreeScatter.Instance != null) built += TreeScatter.Instance.Pump(pos, budgetMs);
            if (GrassField.Instance != null) built += GrassField.Instance.Pump(pos, budgetMs);
            if (DebrisScatter.Instance != null) built += DebrisScatter.Instance.Pump(pos, budgetMs);
            // Missing scatters count as no work. Sums of 0, 0, 2, 0, 0, 0 settle on the sixth
            // frame, because the 2 resets the streak.
            _settledFrames = built == 0 ? _settledFrames + 1 : 0;
            return _settledFrames >= 3;
        }

        /// <summary>
        /// Writes only when the text differs, so an unchanged status is not reassigned every frame.
        /// </summary>
        private void Status(string s) { if (_status != null && _status.text != s) _status.text = s; }

        private void Note(string phase)
        {
            // Repeated frames in the same phase are ignored; only a change closes a span.
            if (phase == _phase) return;
            float now = Time.realtimeSinceStartup;
            // The first call has no open phase, so nothing is logged; a span opened at 1.0s and
            // closed at 3.5s appends "art=2.5s ".
            if (_phase.Length > 0) PhaseLog += $"{_phase}={now - _phaseT0:0.0}s ";
            _phase = phase;
            _phaseT0 = now;
        }

        private void BeginFade(string why)
        {
            // Closes the last phase span; the "fade" span it opens is never logged.
            Note("fade");
            // ShownSeconds excludes the fade itself.
            ShownSeconds = Time.realtimeSinceStartup - _t0;
            _fadeT0 = Time.realtimeSinceStartup;
            Debug.Log($"[Loading] card down ({why}) after {ShownSeconds:0.0}s: {PhaseLog.Trim()}");
        }

        private void Fade()
        {
            // The Max keeps a zero fade length from dividing by zero, so the fade then ends on the
            // next frame.
            float k = (Time.realtimeSinceStartup - _fadeT0) / Mathf.Max(0.01f, GameConfig.LoadingFadeSeconds);
            _group.alpha = 1f - Mathf.Clamp01(k);
            if (k >= 1f)
            {
                // Dismissed latches only when the fade completes, not when it begins.
                _active = false;
                Dismissed = true;
                // Destroys the whole canvas the card was built on, since this component sits on
                // it.
                Destroy(gameObject);
            }
        }

        /// <summary>Starts the fade-out now, if the card is up and not already fading.</summary>
        public void ForceDismiss() { if (_active && _fadeT0 < 0f) BeginFade("forced"); }

        /// <summary>
        /// Clears Instance only when it still points here, so destroying an older card cannot unset
        /// a newer one.
        /// </summary>
        private void OnDestroy() { if (Instance == this) { _active = false; Instance = null; } }
    }
}
