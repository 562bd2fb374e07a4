/*
 * Builds and drives the inventory panel. The constructor lays out a hidden panel once, and
 * OpenPlayerOnly or OpenWithOther set the second inventory before calling Show, which subscribes
 * Rebuild to each inventory's Changed event. Rebuild destroys every spawned slot cell, redraws
 * both grids, then refreshes the detail text and buttons. Clicks never edit inventories here: with
 * a second inventory open they send a transfer command through the local player's Net, otherwise
 * they only select a slot, and Use and Drop send commands for that slot. Hide unsubscribes and
 * closes the remote session only when a second inventory was open.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MELDENEX
{
    /// <summary>Single-panel inventory: your stacks with detail + Use/Drop, plus an
    /// optional side panel for the open container. Click an item to move it; click a container stack
    /// to pull it into your bag.</summary>
    public class InventoryUI
    {
        private readonly GameObject _root;
        private readonly Transform _playerGrid;
        private readonly Transform _otherGrid;
        private readonly GameObject _otherSection;
        private readonly Text _title;
        private readonly Text _otherTitle;
        private readonly Text _detailText;
        private readonly Button _useButton;
        private readonly Button _dropButton;
        /// <summary>
        /// The inventory shown beside the player's bag, or null when only the bag is open; whether
        /// it is null switches every click and the detail area between transfer mode and select
        /// mode.
        /// </summary>
        private Inventory _other;
        /// <summary>
        /// Player bag slot picked for Use/Drop; -1 means none. It is reset on every Show and is
        /// only set while no second inventory is open.
        /// </summary>
        private int _selectedSlot = -1;
        /// <summary>
        /// Every slot cell BuildGrid created across both grids, so Rebuild can destroy them all
        /// before drawing again; chip and label children go with their cell.
        /// </summary>
        private readonly List<GameObject> _spawnedCells = new List<GameObject>();

        public InventoryUI(Transform canvas)
        {
            var panel = UIFactory.Panel("InventoryPanel", canvas, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(980, 560), UIFactory.PanelBg);
            _root = panel.gameObject;
            _title = UIFactory.Label("Title", panel.transform, "INVENTORY", 24, UIFactory.Accent,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -16), new Vector2(400, 34));

            _playerGrid = UIFactory.Rect("PlayerGrid", panel.transform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(24, -70), new Vector2(560, 400)).transform;
            _detailText = UIFactory.Label("Detail", panel.transform, "", 17, UIFactory.TextMain,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -76), new Vector2(330, 240));
            _useButton = UIFactory.Button("Use", panel.transform, "Use", new Vector2(1, 0), new Vector2(1, 0),
                new Vector2(-200, 28), new Vector2(150, 44), OnUseClicked, 17);
            _dropButton = UIFactory.Button("Drop", panel.transform, "Drop", new Vector2(1, 0), new Vector2(1, 0),
                new Vector2(-30, 28), new Vector2(150, 44), OnDropClicked, 17);

            var otherSection = UIFactory.Rect("OtherSection", panel.transform, new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-24, -16), new Vector2(360, 520));
            _otherSection = otherSection.gameObject;
            _otherTitle = UIFactory.Label("OtherTitle", otherSection, "", 22, UIFactory.AccentCold,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 0), new Vector2(360, 30));
            _otherGrid = UIFactory.Rect("OtherGrid", otherSection, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, -46), new Vector2(360, 400)).transform;

            UIFactory.Label("Hint", panel.transform,
                "Click a stack to move it · Consumables: select then Use · Equip weapons with 1-5",
                14, UIFactory.TextDim, new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 12), new Vector2(700, 24));
            // The panel starts hidden; Hide reads activeSelf to tell whether it is open.
            _root.SetActive(false);
        }

        /// <summary>Open just your bag.</summary>
        public void OpenPlayerOnly()
        {
            // Clearing _other before Show keeps Show from subscribing to an old container and
            // makes slot clicks select instead of transfer.
            _other = null;
            _title.text = "INVENTORY";
            _otherSection.SetActive(false);
            Show();
        }

        /// <summary>Open against another inventory, such as a container.</summary>
        public void OpenWithOther(Inventory other, string otherName)
        {
            _other = other;
            _title.text = "INVENTORY";
            // otherName must not be null, since ToUpperInvariant is called on it.
            _otherTitle.text = otherName.ToUpperInvariant();
            _otherSection.SetActive(true);
            Show();
        }

        private void Show()
        {
            _selectedSlot = -1;
            _root.SetActive(true);
            // Subscribed here and removed in Hide, so any change to the inventory, including one
            // made by a sent command, redraws the panel without the UI tracking it itself.
            Player.Local.Inventory.Changed += Rebuild;
            if (_other != null) _other.Changed += Rebuild;
            Rebuild();
        }

        public void Hide()
        {
            // Returns early when already hidden, so handlers are not removed twice and no close
            // command goes out for a session that isn't open.
            if (!_root.activeSelf) return;
            Player.Local.Inventory.Changed -= Rebuild;
            if (_other != null)
            {
                _other.Changed -= Rebuild;
                _other = null;
                // Closing the session only happens when a second inventory was open; the
                // null-conditional skips the command when the local player has no Net.
                Player.Local.Net?.CmdCloseSession();
            }
            _root.SetActive(false);
        }

        private void Rebuild()
        {
            foreach (var g in _spawnedCells) Object.Destroy(g);
            _spawnedCells.Clear();
            // The bag grid uses 6 columns of 88-unit cells; a capacity of 24 would give 4 rows.
            BuildGrid(_playerGrid, Player.Local.Inventory, 6, 88f, _other != null, true);
            // The second grid uses 4 columns and passes isPlayerInv false, so its slots are never
            // highlighted as selected.
            if (_other != null) BuildGrid(_otherGrid, _other, 4, 88f, false, false);
            RefreshDetail();
        }

        private void BuildGrid(Transform host, Inventory inv, int cols, float cell, bool clickMovesToOther, bool isPlayerInv)
        {
            for (int i = 0; i < inv.Capacity; i++)
            {
                // Per-iteration copy of the loop index, so each button's lambda captures its own
                // slot rather than the shared loop variable.
                int slotIndex = i;
                var stack = inv.Slots[i];
                // Cells flow left to right then down: with 6 columns and 88-unit cells, slot 7
                // sits at x = 88, y = -88; the drawn cell is 8 units smaller to leave a gap.
                float x = (i % cols) * cell, y = -(i / cols) * cell;
                var cellImg = UIFactory.Panel($"Slot{i}", host, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, y), new Vector2(cell - 8, cell - 8),
                    (_selectedSlot == i && isPlayerInv && _other == null) ? UIFactory.PanelBg2 * 1.6f : UIFactory.PanelBg2);
                _spawnedCells.Add(cellImg.gameObject);
                // Every cell gets a button, empty ones included, so clicking an empty bag slot can
                // clear the selection.
                var btn = cellImg.gameObject.AddComponent<Button>();
                btn.targetGraphic = cellImg;
                btn.onClick.AddListener(() => { ProceduralAudio.PlayUI(Sfx.UiClick, 0.4f); OnSlotClicked(inv, slotIndex, clickMovesToOther, isPlayerInv); });
                // Empty slots, and stacks whose item id has no definition, get no chip or labels.
                if (stack == null) continue;
                var def = ItemDatabase.Get(stack.itemId);
                if (def == null) continue;
                UIFactory.Panel("Chip", cellImg.transform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -8), new Vector2(34, 24), def.IconColor);
                UIFactory.Label("Code", cellImg.transform, def.IconCode, 14, UIFactory.TextMain, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(0, -4), new Vector2(cell, 20), TextAnchor.MiddleCenter);
                // A single item shows no count label.
                if (stack.count > 1)
                    UIFactory.Label("Count", cellImg.transform, "x" + stack.count, 14, UIFactory.Accent,
                        new Vector2(1, 0), new Vector2(1, 0), new Vector2(-6, 4), new Vector2(50, 18), TextAnchor.LowerRight);
            }
        }

        private void OnSlotClicked(Inventory inv, int slot, bool movesToOther, bool isPlayerInv)
        {
            // The slot is read at click time, so the click acts on what the slot holds now.
            var stack = inv.Slots[slot];
            if (stack == null)
            {
                // An empty bag slot in bag-only mode clears the selection; in transfer mode, or on
                // the second grid, an empty slot does nothing.
                if (isPlayerInv && _other == null) { _selectedSlot = -1; Rebuild(); }
                return;
            }
            if (_other != null)
            {
                // The second argument is true when the clicked slot belongs to the second
                // inventory; the panel redraws only when Changed fires after the command takes
                // effect.
                Player.Local.Net?.CmdTransferSlot(slot, inv == _other);
            }
            else
            {
                // Selecting moves nothing; only Use or Drop act on the slot.
                _selectedSlot = slot;
                Rebuild();
            }
        }

        private void RefreshDetail()
        {
            // The detail text and both buttons are shown only in bag-only mode; in transfer mode
            // they are hidden and nothing else is updated.
            bool viewingPlayerOnly = _other == null;
            _detailText.gameObject.SetActive(viewingPlayerOnly);
            _useButton.gameObject.SetActive(viewingPlayerOnly);
            _dropButton.gameObject.SetActive(viewingPlayerOnly);
            if (!viewingPlayerOnly) return;
            var stack = SelectedStack();
            if (stack == null) { _detailText.text = "Select an item."; _useButton.interactable = false; _dropButton.interactable = false; return; }
            var def = ItemDatabase.Get(stack.itemId);
            // An item with no definition shows its id and can only be dropped.
            if (def == null) { _detailText.text = $"<b>{stack.itemId}</b>"; _useButton.interactable = false; _dropButton.interactable = true; return; }
            // Consumables get an effect line appended after the value line, and items with weapon
            // data a damage line.
            _detailText.text = $"<b>{def.Name}</b>\n\n{def.Desc}\n\nValue: {def.ScrapValue} scrap"
                               + (def.IsConsumable ? EffectLine(def) : "")
                               + (def.Weapon != null ? $"\nDamage: {def.Weapon.Damage}" : "");
            _useButton.interactable = def.IsConsumable;
            _dropButton.interactable = true;
        }

        private string EffectLine(ItemDef def)
        {
            var parts = new List<string>();
            // The :0 format shows each amount without decimals.
            if (def.HungerRestore > 0) parts.Add($"+{def.HungerRestore:0} hunger");
            if (def.ThirstRestore > 0) parts.Add($"+{def.ThirstRestore:0} thirst");
            if (def.HealthRestore > 0) parts.Add($"+{def.HealthRestore:0} health");
            // A consumable that restores none of the three stats yields a lone newline.
            return "\n" + string.Join(", ", parts);
        }

        private ItemStack SelectedStack()
        {
            var inv = Player.Local.Inventory;
            // Covers both the no-selection value -1 and a selection beyond the current capacity.
            if (_selectedSlot < 0 || _selectedSlot >= inv.Capacity) return null;
            return inv.Slots[_selectedSlot];
        }

        private void OnUseClicked()
        {
            var stack = SelectedStack();
            if (stack == null) return;
            var def = ItemDatabase.Get(stack.itemId);
            // Repeats the checks that decide whether Use is enabled, against the stack in the slot
            // at click time.
            if (def == null || !def.IsConsumable) return;
            // Only the slot index is sent; the panel redraws when Changed fires.
            Player.Local.Net?.CmdUseSlot(_selectedSlot);
        }

        private void OnDropClicked()
        {
            var stack = SelectedStack();
            if (stack == null) return;
            // Drop is allowed for any non-empty slot, even one without an item definition.
            Player.Local.Net?.CmdDropSlot(_selectedSlot);
        }
    }
}
