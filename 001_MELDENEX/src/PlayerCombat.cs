using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// The local player's hands: hotbar slots 1-6 (Fists, Bat, Pistol, Torch, Hammer, Molotov),
    /// left mouse to swing, shoot or throw, R to reload. The server resolves every attack; this
    /// side asks, plays its own feedback and shows the held item in first person.
    /// </summary>
    public class PlayerCombat : MonoBehaviour
    {
        /// <summary>Item ids per hotbar slot, best first; slot 1 is bare hands.</summary>
        static readonly string[][] SlotItems =
        {
            null, null, new[] { "spiked_bat", "baseball_bat" }, new[] { "pipe_pistol" },
            new[] { "torch" }, new[] { "hammer" }, new[] { "molotov" },
        };
        static readonly KeyCode[] SlotKeys =
            { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6 };

        /// <summary>Rises with every attack; the animation byte carries it to other players.</summary>
        public int ActionCount { get; private set; }
        /// <summary>Rounds in the pistol's magazine.</summary>
        public int MagAmmo { get; set; }
        public int EquippedSlot { get; private set; } = 1;

        Player _player;
        float _nextAttack;
        Transform _viewModel;
        HeldKind _viewKind;
        bool _viewBuilt, _viewAwaitingArt;

        /// <summary>The item the slot holds in <paramref name="inv"/>, or null (bare hands).</summary>
        public static string SlotItemIdFor(int slot, Inventory inv)
        {
            if (inv == null || slot < 0 || slot >= SlotItems.Length || SlotItems[slot] == null) return null;
            foreach (var id in SlotItems[slot]) if (inv.CountOf(id) > 0) return id;
            return null;
        }

        void Start() => _player = GetComponent<Player>();

        void Update()
        {
            if (_player == null || _player.IsDead || UIManager.InputBlocked) return;
            if (BuildingSystem.Instance != null && BuildingSystem.Instance.InBuildMode) return;
            for (int i = 0; i < SlotKeys.Length; i++)
                if (Input.GetKeyDown(SlotKeys[i])) Equip(i + 1);
            if (Input.GetMouseButtonDown(0) && Time.time >= _nextAttack) Attack();
            if (Input.GetKeyDown(KeyCode.R)) Reload();
        }

        void Equip(int slot)
        {
            if (slot == EquippedSlot) return;
            EquippedSlot = slot;
            _player.Net?.CmdReportEquipped(slot);
        }

        WeaponStats CurrentWeapon(out string itemId)
        {
            itemId = SlotItemIdFor(EquippedSlot, _player.Inventory);
            return itemId != null ? ItemDatabase.Get(itemId)?.Weapon : null;
        }

        void Attack()
        {
            var w = CurrentWeapon(out _);
            _nextAttack = Time.time + (w != null ? w.Cooldown : GameConfig.FistCooldown);
            ActionCount++;
            if (w != null && w.Ranged)
            {
                ProceduralAudio.PlayUI(MagAmmo > 0 ? Sfx.Gunshot : Sfx.DryFire, 0.8f);
                if (MagAmmo > 0) CameraShake.Add(0.15f);
            }
            else
            {
                if (w == null || !w.IsThrown) _player.Stats.SpendStamina(GameConfig.MeleeStaminaCost);
                ProceduralAudio.PlayUI(Sfx.MeleeSwing, 0.6f);
            }
            var eye = _player.Cam.transform;
            _player.Net?.CmdAttack(eye.position, eye.forward, EquippedSlot);
        }

        void Reload()
        {
            var w = CurrentWeapon(out _);
            if (w == null || !w.Ranged || MagAmmo >= w.MagSize) return;
            _player.Net?.CmdReload(EquippedSlot);
        }

        /// <summary>The server's verdict on an attack (<see cref="NetPlayer.AttackOutcome"/>).</summary>
        public void OnAttackResult(byte result, string detail)
        {
            var outcome = (NetPlayer.AttackOutcome)result;
            // A client's magazine count follows the server's; the host's is the server's own.
            bool client = _player != null && _player.Net != null && !_player.Net.IsServerInitialized;
            if (client && (outcome == NetPlayer.AttackOutcome.Fired || outcome == NetPlayer.AttackOutcome.FiredHit))
                MagAmmo = Mathf.Max(0, MagAmmo - 1);
            if (client && outcome == NetPlayer.AttackOutcome.NoAmmo) MagAmmo = 0;
            Debug.Log($"[PlayerCombat] attack: {outcome}{(detail != null ? " - " + detail : "")} (mag {MagAmmo})");
            if (outcome == NetPlayer.AttackOutcome.Hit || outcome == NetPlayer.AttackOutcome.FiredHit)
                ProceduralAudio.PlayUI(Sfx.MeleeHit, 0.5f);
            if (outcome == NetPlayer.AttackOutcome.NoAmmo) HUDController.Instance?.PushMessage("Empty. R to reload.");
            else if (!string.IsNullOrEmpty(detail)) HUDController.Instance?.PushMessage(detail);
        }

        public void OnReloadResult(int mag)
        {
            MagAmmo = mag;
            Debug.Log($"[PlayerCombat] reloaded: mag {mag}");
            ProceduralAudio.PlayUI(Sfx.Reload, 0.7f);
        }

        /// <summary>Slot and magazine from a save or the server.</summary>
        public void ApplyLoadout(int equippedSlot, int magAmmo)
        {
            EquippedSlot = Mathf.Clamp(equippedSlot, 1, SlotKeys.Length);
            MagAmmo = Mathf.Max(0, magAmmo);
        }

        // The held item in first person, under the camera (the own body carries no prop).
        void LateUpdate()
        {
            if (_player == null || _player.Cam == null || Net.Headless) return;
            var kind = HeldItem.KindFor(EquippedSlot, _player.Inventory);
            if (_viewBuilt && kind == _viewKind && !(_viewAwaitingArt && !ItemProp.ArtPending)) return;
            if (_viewModel != null) Destroy(_viewModel.gameObject);
            _viewModel = null;
            _viewBuilt = true;
            _viewKind = kind;
            _viewAwaitingArt = HeldItem.BuiltBeforeArt(kind);
            if (kind == HeldKind.Fists) return;
            var go = new GameObject($"View_{kind}");
            go.transform.SetParent(_player.Cam.transform, false);
            go.transform.localPosition = new Vector3(0.26f, -0.28f, 0.42f);
            go.transform.localRotation = HeldItem.PointsUp(kind) ? Quaternion.Euler(-80f, 0f, 0f) : Quaternion.identity;
            _viewModel = go.transform;
            HeldItem.Build(_viewModel, kind, firstPerson: true);
            VisualFactory.SetLayerRecursive(go, gameObject.layer);
        }
    }
}
