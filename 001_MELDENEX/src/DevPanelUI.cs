/*
 * Builds a hidden developer panel whose buttons forward playtest commands (gear kits, item grants,
 * clock and storm jumps, Pale spawning, godmode, teleports) to the local player's NetPlayer. Each
 * button closure resolves that player only at click time through Np, so clicks made while no local
 * player exists do nothing. The constructor lays out two columns by stepping a y cursor downward,
 * then hides the root. Show, Hide and Tick must be called from outside. Tick rewrites the clock
 * and storm forecast line at most twice per second while the panel is visible.
 */
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;

namespace MELDENEX
{
    /// <summary>
    /// Playtest tools: instant gear/materials, clock + storm jump, Pale spawning,
    /// and godmode toggles.
    /// </summary>
    public class DevPanelUI
    {
        readonly GameObject _root;
        readonly Text _clockLine;

        /// <summary>
        /// Evaluated on every access, so a button pressed before the local player exists, or after
        /// it is gone, yields null and the ?. calls skip the command.
        /// </summary>
        static NetPlayer Np => Player.Local != null ? Player.Local.Net : null;

        public DevPanelUI(Transform canvas)
        {
            Image panel = UIFactory.Panel("DevPanel", canvas,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(700, 560), UIFactory.PanelBg);
            _root = panel.gameObject;

            UIFactory.Label("Title", panel.transform, "DEV TOOLS", 24, UIFactory.Accent,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -16), new Vector2(300, 32));
            UIFactory.Label("Sub", panel.transform, "playtest build — every action runs on the server (F10 closes)",
                13, UIFactory.TextDim, new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -46), new Vector2(560, 20));

            // Left column starts at x 24 and right column at x 372; y is a top-left offset that
            // becomes more negative as rows are added.
            float x1 = 24f, x2 = 372f, y = -84f;

            Header(panel, "SUPPLY", x1, y); y -= 26f;
            foreach (var (label, id) in KitRows())
            {
                byte kit = id;
                UIFactory.Button("Kit" + kit, panel.transform, label, TL(), TL(), new Vector2(x1, y), new Vector2(300, 36),
                    () => Np?.CmdDevKit(kit), 16); y -= 42f;
            }
            y -= 6f;
            // Generic give-by-id pairs (two per row) — covers materials/ammo/food/water/medical.
            var gives = new[] {
                ("+50 Planks", "wood_plank", 50), ("+50 Nails", "nails", 50), ("+50 Stone", "stone_chunk", 50),
                ("+30 Metal", "scrap_metal", 30), ("+30 Scrap", "scrap", 30), ("+30 Rounds", "pistol_ammo", 30),
                ("+3 Molotov", "molotov", 3), ("+2 Medkit", "medkit", 2), ("+5 MRE", "mre", 5), ("+5 Water", "water_bottle", 5)
            };
            for (int g = 0; g < gives.Length; g++)
            {
                // lbl, item and cnt are declared inside the loop body, so each button's closure
                // keeps its own item id and count rather than the last pair's.
                var (lbl, item, cnt) = gives[g];
                // Even indices sit at x1 and odd ones 154 to the right; for example g = 3 gives gx
                // = 24 + 154 = 178, and y then drops 40 so g = 4 starts a new row.
                float gx = x1 + (g % 2) * 154f;
                UIFactory.Button("Give_" + item + cnt, panel.transform, lbl, TL(), TL(), new Vector2(gx, y), new Vector2(146, 34),
                    () => Np?.CmdDevGive(item, cnt), 14);
                if (g % 2 == 1) y -= 40f;
            }

            // ---- right column: world controls ----
            y = -84f;
            Header(panel, "TIME & SKY", x2, y); y -= 24f;
            _clockLine = UIFactory.Label("ClockLine", panel.transform, "", 14, UIFactory.AccentCold, TL(), TL(), new Vector2(x2, y), new Vector2(304, 36));
            y -= 40f;
            var hours = new[] { ("Dawn 06:00", 6f), ("Noon 12:00", 12f), ("Dusk 20:30", 20.5f), ("Night 22:00", 22f) };
            // The four hours fill two rows of two, reusing the same even/odd offset and row drop
            // as the give buttons.
            for (int h = 0; h < hours.Length; h++)
            {
                var (lbl, hr) = hours[h];
                float hx = x2 + (h % 2) * 156f;
                UIFactory.Button("Hour" + h, panel.transform, lbl, TL(), TL(), new Vector2(hx, y), new Vector2(148, 34),
                    () => Np?.CmdDevSetHour(hr), 14);
                if (h % 2 == 1) y -= 40f;
            }
            UIFactory.Button("AdvDay", panel.transform, "+1 day (runs weather)", TL(), TL(), new Vector2(x2, y), new Vector2(148, 34), () => Np?.CmdDevAdvanceDay(), 13);
            UIFactory.Button("Storm", panel.transform, "Jump to next storm", TL(), TL(), new Vector2(x2 + 156f, y), new Vector2(148, 34), () => Np?.CmdDevJumpToStorm(), 13);
            y -= 48f;

            Header(panel, "THE PALE", x2, y); y -= 26f;
            var variantNames = new[] { "Common", "Fresh", "Withered" };
            for (int p = 0; p < 3; p++)
            {
                // The loop index is copied per iteration so each spawn button sends its own
                // variant index, 0 to 2, matching its position in variantNames.
                byte variant = (byte)p;
                UIFactory.Button("Pale" + p, panel.transform, variantNames[p], TL(), TL(), new Vector2(x2 + p * 104f, y), new Vector2(96, 34),
                    () => Np?.CmdDevSpawnPale(variant), 14);
            }
            y -= 40f;
            UIFactory.Button("ClearPale", panel.transform, "Clear all", TL(), TL(), new Vector2(x2, y), new Vector2(148, 34), () => Np?.CmdDevClearPale(), 14);
            var ambientBtn = UIFactory.Button("Ambient", panel.transform, "", TL(), TL(), new Vector2(x2 + 156f, y), new Vector2(148, 34), ToggleAmbient, 13);
            // The toggle buttons are created with empty text; their Text children are kept so
            // RefreshToggleLabels can write the state in later.
            _ambientLabel = ambientBtn.GetComponentInChildren<Text>();
            y -= 48f;

            Header(panel, "PLAYER", x2, y); y -= 26f;
            UIFactory.Button("Restore", panel.transform, "Restore full", TL(), TL(), new Vector2(x2, y), new Vector2(148, 34), () => Np?.CmdDevRestore(), 14);
            var godBtn = UIFactory.Button("Godmode", panel.transform, "", TL(), TL(), new Vector2(x2 + 156f, y), new Vector2(148, 34), ToggleGodmode, 13);
            _godmodeLabel = godBtn.GetComponentInChildren<Text>();
            y -= 48f;

            Header(panel, "TRAVEL", x2, y); y -= 26f;
            // Each button sends its index into WorldGenerator.DevPois as a byte, so the teleport
            // target depends on that array's order.
            for (int i = 0; i < WorldGenerator.DevPois.Length; i++)
            {
                byte tp = (byte)i;
                float tx = x2 + (i % 2) * 156f;
                UIFactory.Button("Poi" + i, panel.transform, WorldGenerator.DevPois[i].Item1, TL(), TL(), new Vector2(tx, y), new Vector2(148, 34),
                    () => Np?.CmdDevTeleport(tp), 13);
                if (i % 2 == 1) y -= 40f;
            }

            // Runs after both toggle labels are assigned, so the initial captions reflect the
            // starting flag values.
            RefreshToggleLabels();
            _root.SetActive(false);
        }

        static Vector2 TL() => new Vector2(0, 1);   // top-left pivot shorthand

        static void Header(Image p, string text, float x, float y)
            => UIFactory.Label("H_" + text, p.transform, text, 15, UIFactory.TextDim, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, y), new Vector2(300, 22));

        /// <summary>
        /// Yields each kit's name with its index in DevTools.Kits; that index is what CmdDevKit
        /// receives.
        /// </summary>
        static System.Collections.Generic.IEnumerable<(string, byte)> KitRows()
        {
            for (byte i = 0; i < DevTools.Kits.Length; i++) yield return (DevTools.Kits[i].Name, i);
        }

        /// <summary>
        /// The flag flips locally before being sent, and the caption then shows this panel's last
        /// sent value; no state is read back from the server.
        /// </summary>
        void ToggleGodmode() { _godmodeOn = !_godmodeOn; Np?.CmdDevGodmode(_godmodeOn); RefreshToggleLabels(); }
        void ToggleAmbient() { _ambientOn = !_ambientOn; Np?.CmdDevAmbientPale(_ambientOn); RefreshToggleLabels(); }
        void RefreshToggleLabels()
        {
            if (_godmodeLabel != null) _godmodeLabel.text = _godmodeOn ? "Godmode: ON" : "Godmode: off";
            if (_ambientLabel != null) _ambientLabel.text = _ambientOn ? "Ambient: ON" : "Ambient: paused";
        }

        /// <summary>
        /// Zeroing _nextRefresh makes the throttle check in Tick pass at once, so the clock line is
        /// current as soon as the panel opens.
        /// </summary>
        public void Show() { _root.SetActive(true); _nextRefresh = 0f; Tick(); }
        public void Hide() => _root.SetActive(false);

        float _nextRefresh;
        /// <summary>
        /// Ambient starts true and godmode false, so the first captions read "Ambient: ON" and
        /// "Godmode: off".
        /// </summary>
        bool _godmodeOn, _ambientOn = true;
        readonly Text _godmodeLabel, _ambientLabel;

        /// <summary>Cheap live readout of the clock + storm forecast while the panel is open.</summary>
        public void Tick()
        {
            // Unscaled time keeps the half-second throttle running even when Time.timeScale is
            // zero.
            if (!_root.activeSelf || Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.5f;
            var tm = TimeManager.Instance;
            // With no TimeManager the clock part is empty, but the forecast still follows the
            // newline.
            if (_clockLine != null) _clockLine.text = (tm != null ? tm.ClockText : "") + "\n" + DevTools.StormForecast();
        }
    }
}
