/*
 * Builds every play panel once in Awake and routes keys to them each frame. _open holds the single
 * panel that is showing. Open and OpenStorage call CloseAll first, so opening one panel hides the
 * previous one; CloseAll also unpauses when the pause window was open and ends any conversation.
 * InputBlocked reads _open and the dialogue state, which is how PlayerInteraction stops while a
 * panel is up. The crafting window refreshes its cost lines only on frames when it is open, and
 * the build menu closes itself before handing off to BuildingSystem.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MELDENEX
{
    /// <summary>
    /// Owns the play canvas, its panels and the keys of GameConfig.ControlsHelp that open them:
    /// Tab inventory, C crafting, B build menu, F5/F9 save and load, F10 dev tools, Esc pause and
    /// F1 help. One panel is open at a time; while one is (or a conversation is), input is blocked.
    /// </summary>
    public class UIManager : MonoBehaviour
    {
        public static UIManager Instance { get; private set; }

        /// <summary>True while a panel or a conversation has the focus.</summary>
        public static bool InputBlocked =>
            (Instance != null && Instance._open != null) || DialogueSystem.Instance.Active;

        InventoryUI _inventory;
        DevPanelUI _dev;
        GameObject _crafting, _build, _help, _pause;
        Text _craftStatus;
        readonly List<(Recipe recipe, Text line)> _craftLines = new List<(Recipe, Text)>();
        // The open panel: one of the GameObjects above, _inventory or _dev.
        object _open;
        /// <summary>
        /// Build mode as it stood on the previous frame, used for the Esc handling in Update.
        /// </summary>
        bool _buildWas;

        void Awake()
        {
            Instance = this;
            var root = transform;
            _inventory = new InventoryUI(root);
            // _dev stays null without DevTools; the _dev?.Tick call and the F10 check rely on
            // that.
            if (Net.DevTools) _dev = new DevPanelUI(root);
            _crafting = BuildCrafting(root);
            _build = BuildBuildMenu(root);
            _help = Window(root, "HelpPanel", "HELP", new Vector2(900, 520));
            UIFactory.Label("Controls", _help.transform, GameConfig.ControlsHelp, 16, UIFactory.TextMain,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -60), new Vector2(850, 440));
            _pause = Window(root, "PausePanel", "PAUSED", new Vector2(420, 200));
            // Anchored at bottom centre with its pivot there, 30 units up. Clicking it calls
            // CloseAll, which also unpauses because _open is _pause.
            UIFactory.Button("Resume", _pause.transform, "Resume", new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                new Vector2(0, 30), new Vector2(220, 46), CloseAll, 18);
        }

        /// <summary>
        /// Only cleared when it still points here, so a newer manager's registration is kept.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void OpenContainer(LootContainer container)
        {
            if (container == null || Player.Local == null) return;
            OpenStorage(container.Contents, container.DisplayName);
        }

        public void OpenStorage(Inventory inv, string title)
        {
            if (inv == null || Player.Local == null) return;
            // Closing first hides the previous panel and ends any conversation; setting _open to
            // _inventory lets Tab later close the storage view as well.
            CloseAll();
            _inventory.OpenWithOther(inv, title);
            _open = _inventory;
        }

        public void CloseAll()
        {
            // _open is an object, so the type test picks the matching Hide; the window panels are
            // plain GameObjects and are just deactivated.
            if (_open is InventoryUI) _inventory.Hide();
            else if (_open is DevPanelUI) _dev.Hide();
            else if (_open is GameObject go) go.SetActive(false);
            // Only the pause window unpauses on close; ReferenceEquals compares identity because
            // _open is typed object.
            if (ReferenceEquals(_open, _pause) && GameManager.Instance != null && GameManager.Instance.IsPaused) GameManager.Instance.SetPaused(false);
            _open = null;
            if (DialogueSystem.Instance.Active) DialogueSystem.Instance.End();
        }

        void Update()
        {
            _dev?.Tick();
            var bs = BuildingSystem.Instance;
            bool building = bs != null && bs.InBuildMode;
            // Esc also leaves build mode (BuildingSystem), whichever of the two runs first this frame.
            bool buildEsc = building || _buildWas;
            _buildWas = building;
            if (Player.Local == null) return;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Esc first closes whatever is open or ends a conversation, and pauses only when
                // nothing is open and build mode is not active.
                if (_open != null || DialogueSystem.Instance.Active) CloseAll();
                else if (!buildEsc && GameManager.Instance != null)
                {
                    GameManager.Instance.SetPaused(true);
                    Open(_pause);
                }
                // Returning here keeps the Esc frame from also handling the other hotkeys.
                return;
            }
            // While paused, every other hotkey is ignored; only Esc or Resume leaves the pause.
            if (ReferenceEquals(_open, _pause)) return;
            // In this else-if chain at most one key acts per frame, checked in the order shown.
            if (Input.GetKeyDown(KeyCode.Tab)) Toggle(_inventory);
            else if (Input.GetKeyDown(KeyCode.C)) Toggle(_crafting);
            else if (Input.GetKeyDown(KeyCode.B)) Toggle(_build);
            else if (Input.GetKeyDown(KeyCode.F1)) Toggle(_help);
            else if (Input.GetKeyDown(KeyCode.F10) && Net.DevTools && _dev != null) Toggle(_dev);
            else if (Input.GetKeyDown(KeyCode.F5)) Save();
            else if (Input.GetKeyDown(KeyCode.F9)) SaveManager.RequestLoad();
            // This runs after the keys, so a crafting panel opened this frame already shows its
            // costs.
            if (ReferenceEquals(_open, _crafting)) RefreshCrafting();
        }

        void Save()
        {
            // Clients get a message, while a save attempted by a dead player is skipped without
            // one.
            if (!Net.ServerRole) { HUDController.Instance?.PushMessage("Only the host can save."); return; }
            if (Player.Local.IsDead) return;
            SaveManager.Save();
            HUDController.Instance?.PushMessage("Game saved.");
        }

        void Toggle(object panel)
        {
            if (ReferenceEquals(_open, panel)) { CloseAll(); return; }
            Open(panel);
        }

        void Open(object panel)
        {
            CloseAll();
            // Mirrors the dispatch in CloseAll; here the inventory opens for the player alone,
            // unlike in OpenStorage.
            if (panel is InventoryUI) _inventory.OpenPlayerOnly();
            else if (panel is DevPanelUI) _dev.Show();
            else ((GameObject)panel).SetActive(true);
            _open = panel;
        }

        static GameObject Window(Transform root, string name, string title, Vector2 size)
        {
            var panel = UIFactory.Panel(name, root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size, UIFactory.PanelBg);
            UIFactory.Label("Title", panel.transform, title, 24, UIFactory.Accent,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -16), new Vector2(400, 34));
            // Windows are created inactive, so every panel starts hidden until Open activates it.
            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        // ---- crafting: one button a recipe, with its cost and whether it can be made here ----

        GameObject BuildCrafting(Transform root)
        {
            var recipes = RecipeDatabase.All;
            // The height grows by 42 per recipe; for example, 5 recipes give 130 + 210 = 340.
            var go = Window(root, "CraftingPanel", "CRAFTING", new Vector2(760, 130 + recipes.Count * 42));
            for (int i = 0; i < recipes.Count; i++)
            {
                var r = recipes[i];
                var def = ItemDatabase.Get(r.OutputItemId);
                string name = (def != null ? def.Name : r.OutputItemId) + (r.OutputCount > 1 ? " x" + r.OutputCount : "");
                // Row i sits at y = -64 - 42i; its cost line is placed 18 lower, to the right of
                // the 230-wide button at x = 270.
                float y = -64 - i * 42;
                UIFactory.Button("Craft_" + r.Id, go.transform, name, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(24, y), new Vector2(230, 36), () => Craft(r), 16);
                var line = UIFactory.Label("Cost_" + r.Id, go.transform, "", 15, UIFactory.TextDim,
                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(270, y - 18), new Vector2(470, 18));
                _craftLines.Add((r, line));
            }
            _craftStatus = UIFactory.Label("Status", go.transform, "", 15, UIFactory.AccentCold,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 16), new Vector2(700, 26));
            return go;
        }

        void Craft(Recipe r)
        {
            var p = Player.Local;
            if (p == null) return;
            // CanCraft runs first to get a reason for refusal; after it passes, a false from Craft
            // still reports a failure.
            if (!CraftingSystem.CanCraft(r, p, out string reason)) { _craftStatus.text = "Cannot craft: " + reason; return; }
            _craftStatus.text = CraftingSystem.Craft(r, p) ? "Crafted." : "Crafting failed.";
        }

        void RefreshCrafting()
        {
            var p = Player.Local;
            foreach (var (r, line) in _craftLines)
            {
                var parts = new List<string>();
                foreach (var ing in r.Ingredients)
                {
                    var d = ItemDatabase.Get(ing.itemId);
                    parts.Add($"{ing.count} {(d != null ? d.Name : ing.itemId)}");
                }
                // The text is assigned only when it differs, so lines that have not changed are
                // not rewritten every frame.
                string s = string.Join(", ", parts) + (CraftingSystem.CanCraft(r, p, out string why) ? "  · ready" : "  · " + why);
                if (line.text != s) line.text = s;
            }
        }

        // ---- build menu: the pieces, then the structural grid's cells ----

        GameObject BuildBuildMenu(Transform root)
        {
            var pieces = BuildPieceDatabase.All;
            // This is ceil((n + 2) / 3): the n pieces plus two grid buttons, three to a row. For
            // example, 7 pieces give 9 buttons and (9 + 2) / 3 = 3 rows.
            int rows = (pieces.Count + 2 + 2) / 3;
            var go = Window(root, "BuildMenu", "BUILD", new Vector2(760, 120 + rows * 44));
            for (int i = 0; i < pieces.Count + 2; i++)
            {
                var pos = new Vector2(24 + (i % 3) * 240, -64 - (i / 3) * 44);
                if (i < pieces.Count)
                {
                    // The loop variable i is shared by every iteration of a for loop, so the id is
                    // copied into a local for the lambda to capture.
                    string id = pieces[i].Id;
                    UIFactory.Button("Piece_" + id, go.transform, pieces[i].Name, new Vector2(0, 1), new Vector2(0, 1),
                        pos, new Vector2(228, 38), () => StartBuild(bs => bs.StartPlacement(id)), 15);
                }
                else
                {
                    // Index n becomes the Block button and index n + 1 the Sheet button.
                    var cls = i == pieces.Count ? CellClass.Block : CellClass.Sheet;
                    UIFactory.Button("Grid_" + cls, go.transform, "Grid " + cls, new Vector2(0, 1), new Vector2(0, 1),
                        pos, new Vector2(228, 38), () => StartBuild(bs => bs.StartGridPlacement(cls)), 15);
                }
            }
            UIFactory.Label("Hint", go.transform, "Q/E rotate · LMB place · RMB or Esc cancel", 14, UIFactory.TextDim,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 14), new Vector2(700, 24));
            return go;
        }

        void StartBuild(System.Action<BuildingSystem> start)
        {
            // Closing first hides the menu and clears InputBlocked before placement starts.
            CloseAll();
            if (BuildingSystem.Instance != null) start(BuildingSystem.Instance);
        }
    }
}
