/*
 * Builds a placed building piece and runs its life from spawn to destruction. Create makes the
 * GameObject and gives it full hp. It then builds the primitive visual with BuildVisual, which
 * ghost previews share, and AttachSpecial adds the component for the piece's kind. Damage enters
 * through TakeDamage, and every change is reported to NetStructureSync. When hp reaches zero,
 * DestroyStructure drops storage contents, frees a linked doorway and the respawn bed, and
 * unregisters from BuildingSystem. The small behaviours below pass crate and bed interactions to
 * the player's net commands, and the satchel and spike trap push damage back into their own
 * structure.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// A placed building piece. Procedural 3D built from primitives; takes damage; typed behaviours attached per piece kind.
    /// </summary>
    public class BuiltStructure : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Def is set only in Create. A BuiltStructure added any other way has a null Def, so MaxHp
        /// and AttachSpecial would throw a NullReferenceException.
        /// </summary>
        public BuildPieceDef Def { get; private set; }
        public float Hp { get; private set; }
        public float MaxHp { get => Def.MaxHp; }
        /// <summary>
        /// Overkill leaves Hp negative until DestroyStructure pins it to zero, so the test is &lt;=
        /// rather than ==.
        /// </summary>
        public bool IsDead { get => Hp <= 0f; }
        /// <summary>
        /// This is non-null only for Storage pieces. DestroyStructure and ToSave treat null as
        /// "holds no items".
        /// </summary>
        public Inventory StorageInv { get; private set; }
        public bool HasDoor { get; set; }
        /// <summary>
        /// When this piece is destroyed, the doorway named here gets HasDoor cleared and that
        /// change is synced.
        /// </summary>
        public BuiltStructure LinkedDoorway { get; set; }
        public int Index { get; set; } = -1;

        /// <summary>
        /// Def and Hp must be assigned before BuildVisual and AttachSpecial, because both read
        /// Def's Size, Tint, Id and Special.
        /// </summary>
        public static BuiltStructure Create(BuildPieceDef def, Vector3 position, float yaw)
        {
            GameObject go = new GameObject("Built_" + def.Id);
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            BuiltStructure b = go.AddComponent<BuiltStructure>();
            b.Def = def;
            b.Hp = def.MaxHp;
            // ghost is false here, so a campfire gets its ember and a door gets no placeholder
            // leaf, since its Door component builds the leaf.
            BuildVisual(go.transform, def, false);
            b.AttachSpecial();
            return b;
        }

        /// <summary>Visual only (used by ghost too). Local space at root origin; y = bottom of the piece.</summary>
        public static void BuildVisual(Transform root, BuildPieceDef def, bool ghost)
        {
            // The root sits at the piece's bottom, so full-size boxes are centred at h * 0.5.
            float w = def.Size.x, h = def.Size.y, d = def.Size.z;
            Color c = def.Tint;

            // Ids not listed fall through to a single Size box named Generic.
            switch (def.Id)
            {
                case "foundation":
                    VisualFactory.Box(root, new Vector3(0f, h * 0.5f, 0f), def.Size, c, "Slab");
                    break;

                case "wall":
                    VisualFactory.Box(root, new Vector3(0f, h * 0.5f, 0f), def.Size, c, "Wall");
                    // The seam strips are 0.02 wider and deeper than the wall, so they stand proud
                    // of its faces at one third and two thirds of the height.
                    VisualFactory.Box(root, new Vector3(0f, h * 0.33f, 0f), new Vector3(w + 0.02f, 0.04f, d + 0.02f), c * 0.75f, "Seam1", false);
                    VisualFactory.Box(root, new Vector3(0f, h * 0.66f, 0f), new Vector3(w + 0.02f, 0.04f, d + 0.02f), c * 0.75f, "Seam2", false);
                    break;

                case "doorway":
                    // The 0.4-wide posts centred at ±0.8 leave inner faces at ±0.6. The 1.2-wide
                    // lintel spans exactly that gap and runs from h - 0.6 to h.
                    VisualFactory.Box(root, new Vector3(-0.8f, h * 0.5f, 0f), new Vector3(0.4f, h, d), c, "PostL");
                    VisualFactory.Box(root, new Vector3(0.8f, h * 0.5f, 0f), new Vector3(0.4f, h, d), c, "PostR");
                    VisualFactory.Box(root, new Vector3(0f, h - 0.3f, 0f), new Vector3(1.2f, 0.6f, d), c, "Lintel");
                    break;

                case "window_wall":
                    // The sill covers 0 to 0.9 and the posts cover 0.9 to 1.8. The header covers h
                    // - 0.6 to h, so with h = 2.4 the pieces meet with no gap. Posts centred at
                    // ±(w/2 - 0.2) with width 0.4 sit flush with the wall's ends.
                    VisualFactory.Box(root, new Vector3(0f, 0.45f, 0f), new Vector3(w, 0.9f, d), c, "Sill");
                    VisualFactory.Box(root, new Vector3(0f, h - 0.3f, 0f), new Vector3(w, 0.6f, d), c, "Header");
                    VisualFactory.Box(root, new Vector3(-(w * 0.5f - 0.2f), 1.35f, 0f), new Vector3(0.4f, 0.9f, d), c, "PostL");
                    VisualFactory.Box(root, new Vector3(w * 0.5f - 0.2f, 1.35f, 0f), new Vector3(0.4f, 0.9f, d), c, "PostR");
                    break;

                case "door":
                    if (ghost)
                    {
                        VisualFactory.Box(root, new Vector3(0f, h * 0.5f, 0f), def.Size, c, "LeafGhost");
                    }
                    // The actual door visual is created by the Door component at runtime.
                    break;

                case "roof":
                    VisualFactory.Box(root, new Vector3(0f, h * 0.5f, 0f), def.Size, c, "Panel");
                    break;

                case "barricade":
                    // PlankA and PlankB are rolled to +32° and -32° to form a cross. They are
                    // offset 0.06 apart in z, and PlankC sits 0.06 behind, so the planks don't
                    // occupy the same space.
                    GameObject p = VisualFactory.Box(root, new Vector3(0f, 0.85f, 0f), new Vector3(1.7f, 0.22f, 0.1f), c, "PlankA");
                    p.transform.localRotation = Quaternion.Euler(0f, 0f, 32f);
                    GameObject q = VisualFactory.Box(root, new Vector3(0f, 0.85f, 0.06f), new Vector3(1.7f, 0.22f, 0.1f), c * 0.85f, "PlankB");
                    q.transform.localRotation = Quaternion.Euler(0f, 0f, -32f);
                    VisualFactory.Box(root, new Vector3(0f, 0.85f, -0.06f), new Vector3(1.5f, 0.2f, 0.1f), c * 0.7f, "PlankC");
                    break;

                case "spike_trap":
                    VisualFactory.Box(root, new Vector3(0f, 0.07f, 0f), new Vector3(w, 0.14f, d), c, "Base");
                    // This makes a 3 x 3 grid of nine spikes, 0.55 apart. Each one is tilted 45°
                    // on two axes so it shows a point.
                    for (int sx = -1; sx <= 1; sx++)
                    {
                        for (int sz = -1; sz <= 1; sz++)
                        {
                            GameObject spike = VisualFactory.Box(root, new Vector3(sx * 0.55f, 0.35f, sz * 0.55f), new Vector3(0.14f, 0.5f, 0.14f), new Color(0.72f, 0.72f, 0.76f), "Spike", false);
                            spike.transform.localRotation = Quaternion.Euler(45f, 45f, 0f);
                        }
                    }
                    break;

                case "campfire":
                    // Six stones are spaced 60° apart on a ring of radius 0.5. For s = 1 the angle
                    // is 60°, giving x ≈ 0.25 and z ≈ 0.43.
                    for (int s = 0; s < 6; s++)
                    {
                        float a = s * 60f * Mathf.Deg2Rad;
                        VisualFactory.Box(root, new Vector3(Mathf.Cos(a) * 0.5f, 0.12f, Mathf.Sin(a) * 0.5f), new Vector3(0.26f, 0.24f, 0.26f), new Color(0.42f, 0.42f, 0.4f), "Stone");
                    }
                    // Logs.
                    VisualFactory.Box(root, new Vector3(0f, 0.15f, 0f), new Vector3(0.5f, 0.14f, 0.14f), new Color(0.30f, 0.20f, 0.12f), "LogA", false);
                    VisualFactory.Box(root, new Vector3(0f, 0.22f, 0f), new Vector3(0.14f, 0.14f, 0.5f), new Color(0.34f, 0.22f, 0.13f), "LogB", false);
                    // The glowing ember is left out of ghost previews.
                    if (!ghost)
                    {
                        VisualFactory.Sphere(root, new Vector3(0f, 0.28f, 0f), 0.3f, new Color(1f, 0.55f, 0.15f), "Ember", false, true);
                    }
                    break;

                case "workbench":
                    VisualFactory.Box(root, new Vector3(0f, 0.92f, 0f), new Vector3(1.8f, 0.12f, 0.9f), c, "Top");
                    VisualFactory.Box(root, new Vector3(-0.8f, 0.45f, -0.35f), new Vector3(0.12f, 0.9f, 0.12f), c * 0.8f, "Leg1");
                    VisualFactory.Box(root, new Vector3(0.8f, 0.45f, -0.35f), new Vector3(0.12f, 0.9f, 0.12f), c * 0.8f, "Leg2");
                    VisualFactory.Box(root, new Vector3(-0.8f, 0.45f, 0.35f), new Vector3(0.12f, 0.9f, 0.12f), c * 0.8f, "Leg3");
                    VisualFactory.Box(root, new Vector3(0.8f, 0.45f, 0.35f), new Vector3(0.12f, 0.9f, 0.12f), c * 0.8f, "Leg4");
                    VisualFactory.Box(root, new Vector3(0.6f, 1.06f, 0f), new Vector3(0.25f, 0.16f, 0.2f), new Color(0.45f, 0.47f, 0.5f), "Vise", false);
                    break;

                case "storage_crate":
                    VisualFactory.Box(root, new Vector3(0f, 0.45f, 0f), new Vector3(1f, 0.9f, 1f), c, "Crate");
                    VisualFactory.Box(root, new Vector3(0f, 0.92f, 0f), new Vector3(1.06f, 0.08f, 1.06f), c * 0.8f, "Lid", false);
                    break;

                case "bed":
                    VisualFactory.Box(root, new Vector3(0f, 0.15f, 0f), new Vector3(1.0f, 0.3f, 2.0f), new Color(0.4f, 0.3f, 0.2f), "Frame");
                    VisualFactory.Box(root, new Vector3(0f, 0.36f, 0f), new Vector3(0.92f, 0.14f, 1.92f), new Color(0.6f, 0.58f, 0.62f), "Mattress", false);
                    VisualFactory.Box(root, new Vector3(0f, 0.46f, -0.75f), new Vector3(0.6f, 0.1f, 0.35f), new Color(0.75f, 0.73f, 0.7f), "Pillow", false);
                    break;

                case "satchel_charge":
                    VisualFactory.Box(root, new Vector3(0f, 0.16f, 0f), new Vector3(0.5f, 0.32f, 0.36f), c, "Bag");
                    VisualFactory.Box(root, new Vector3(0f, 0.20f, 0f), new Vector3(0.54f, 0.08f, 0.4f), new Color(0.55f, 0.15f, 0.12f), "Strap", false);
                    VisualFactory.Box(root, new Vector3(0.16f, 0.34f, 0.1f), new Vector3(0.1f, 0.06f, 0.1f), new Color(0.25f, 0.26f, 0.28f), "Detonator", false);
                    break;

                default:
                    VisualFactory.Box(root, new Vector3(0f, h * 0.5f, 0f), def.Size, c, "Generic");
                    break;
            }
        }

        /// <summary>
        /// This adds the runtime component for Def.Special. Any value not listed adds nothing
        /// beyond the visual.
        /// </summary>
        private void AttachSpecial()
        {
            switch (Def.Special)
            {
                case PieceSpecial.Door:
                    // The door leaf is anchored at the left edge (-Size.x / 2) at mid-height and
                    // takes the piece's full width, height and tint.
                    Door.Create(transform, new Vector3(-Def.Size.x * 0.5f, Def.Size.y * 0.5f, 0f), Quaternion.identity, Def.Size.x, Def.Size.y, Def.Tint);
                    break;
                case PieceSpecial.Campfire:
                    gameObject.AddComponent<CampfireBehaviour>();
                    break;
                case PieceSpecial.Workbench:
                    gameObject.AddComponent<WorkbenchBehaviour>();
                    break;
                case PieceSpecial.Storage:
                    // A 16-slot inventory is created here. Its non-null value is what marks this
                    // piece as a container elsewhere in this class.
                    StorageInv = new Inventory(16);
                    gameObject.AddComponent<StorageCrateBehaviour>();
                    break;
                case PieceSpecial.Bed:
                    gameObject.AddComponent<BedBehaviour>();
                    break;
                case PieceSpecial.SpikeTrap:
                    // This trigger is what OnTriggerStay in SpikeTrapBehaviour reacts to. It
                    // covers 95% of the footprint and spans heights 0.05 to 0.65 (centre 0.35,
                    // size 0.6).
                    BoxCollider col = gameObject.AddComponent<BoxCollider>();
                    col.isTrigger = true;
                    col.center = new Vector3(0f, 0.35f, 0f);
                    col.size = new Vector3(Def.Size.x * 0.95f, 0.6f, Def.Size.z * 0.95f);
                    gameObject.AddComponent<SpikeTrapBehaviour>();
                    break;
                case PieceSpecial.Satchel:
                    gameObject.AddComponent<SatchelBehaviour>();
                    break;
            }
        }

        /// <summary>
        /// The IsDead guard stops further hits from running DestroyStructure a second time. Sound
        /// and hp sync happen on every accepted hit, including the fatal one.
        /// </summary>
        public void TakeDamage(float amount, Transform source)
        {
            if (IsDead) return;
            Hp -= amount;
            ProceduralAudio.Play(Sfx.MeleeHit, transform.position, 0.4f);
            NetStructureSync.OnHpChanged(this);
            if (Hp <= 0f) DestroyStructure();
        }

        /// <summary>
        /// Hp is capped at MaxHp. For example, Hp 90 with MaxHp 100 and amount 25 gives 100, not
        /// 115.
        /// </summary>
        public void Repair(float amount)
        {
            Hp = Mathf.Min(MaxHp, Hp + amount);
            NetStructureSync.OnHpChanged(this);
        }

        /// <summary>
        /// Hp is pinned to 0 so the structure reads as dead while the cleanup runs. Chips, pickups
        /// and unlinking all finish before the GameObject is destroyed.
        /// </summary>
        private void DestroyStructure()
        {
            Hp = 0f;
            ProceduralAudio.Play(Sfx.StructureBreak, transform.position, 1f);
            for (int i = 0; i < 3; i++)
            {
                // The chips have no parent, so they outlive the destroyed piece. They are stacked
                // at heights 0.4, 0.6 and 0.8 with up to 0.4 of random jitter, and each fades
                // after a 2 second delay.
                GameObject chip = VisualFactory.Box(null, Vector3.zero, Vector3.one * Random.Range(0.15f, 0.3f), Def.Tint * 0.8f, "Chip", false);
                chip.transform.position = transform.position + Vector3.up * (0.4f + i * 0.2f) + Random.insideUnitSphere * 0.4f;
                FadeAndDestroy f = chip.AddComponent<FadeAndDestroy>();
                f.Delay = 2f;
            }
            if (StorageInv != null)
            {
                // Each stored stack becomes a separate pickup, spawned 0.5 above the piece with a
                // small random scatter.
                foreach (ItemStack s in StorageInv.ToSave()) NetPickup.ServerSpawn(transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.3f, s.itemId, s.count);
            }
            if (LinkedDoorway != null)
            {
                LinkedDoorway.HasDoor = false;
                NetStructureSync.OnDoorwayLinkChanged(LinkedDoorway);
            }
            // The bed component lives on this same GameObject, so matching transforms means the
            // respawn bed itself is being destroyed.
            if (BedBehaviour.RespawnBed != null && BedBehaviour.RespawnBed.transform == transform) BedBehaviour.RespawnBed = null;
            BuildingSystem.Instance?.Unregister(this);
            BuildingSystem.Instance?.MarkNavDirty();
            Destroy(gameObject);
        }

        /// <summary>
        /// Pieces without storage save an empty list rather than null.
        /// </summary>
        public StructureSave ToSave() => new StructureSave
        {
            pieceId = Def.Id,
            position = transform.position,
            yaw = transform.eulerAngles.y,
            hp = Hp,
            contents = StorageInv != null ? StorageInv.ToSave() : new List<ItemStack>(),
        };

        /// <summary>
        /// hp is applied directly, with no death check, and contents are restored only when both
        /// this piece and the save have storage.
        /// </summary>
        public void ApplySave(StructureSave s)
        {
            Hp = s.hp;
            if (StorageInv != null && s.contents != null) StorageInv.FromSave(s.contents);
            NetStructureSync.OnHpChanged(this);
        }
    }

    /// <summary>
    /// This passes the open request to the player's net layer. Nothing happens when player.Net is
    /// null.
    /// </summary>
    public class StorageCrateBehaviour : MonoBehaviour, IInteractable
    {
        private BuiltStructure _structure;
        private void Awake() { _structure = GetComponent<BuiltStructure>(); }
        public string GetPrompt(Player player) => "Open storage crate";
        public void Interact(Player player)
        {
            player.Net?.CmdOpenCrateLocal(_structure);
        }
    }

    public class BedBehaviour : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// This single static field holds one respawn bed for the whole process. Claiming another
        /// bed replaces it.
        /// </summary>
        public static BedBehaviour RespawnBed { get; set; }
        public string GetPrompt(Player player)
        {
            if (RespawnBed != this) return "Claim bed (set respawn)";
            if (TimeManager.Instance.IsNight) return "Sleep until dawn";
            return "Your bed";
        }
        /// <summary>
        /// Interacting with an unclaimed bed claims it. Interacting with the claimed bed sends a
        /// sleep command, whatever the time of day; only the prompt text depends on night.
        /// </summary>
        public void Interact(Player player)
        {
            BuiltStructure b = GetComponent<BuiltStructure>();
            if (b == null || player.Net == null) return;
            if (RespawnBed != this) player.Net.CmdClaimBedLocal(b);
            else player.Net.CmdSleepLocal(b);
        }
    }

    /// <summary>
    /// Clients only ask to arm the charge. ServerArm and the fuse countdown in Update run only
    /// where Net.ServerRole is true.
    /// </summary>
    public class SatchelBehaviour : MonoBehaviour, IInteractable
    {
        public bool Armed { get; private set; }
        private float _fuse;
        private BuiltStructure _structure;
        private void Awake() { _structure = GetComponent<BuiltStructure>(); }
        /// <summary>
        /// A null prompt is returned once the charge is armed.
        /// </summary>
        public string GetPrompt(Player player) => Armed ? null : "Arm the satchel charge";
        public void Interact(Player player)
        {
            player.Net?.CmdArmSatchelLocal(_structure);
        }
        public void ServerArm()
        {
            // Repeat arms are ignored, as are calls off the server and calls on a missing or dead
            // structure.
            if (Armed || !Net.ServerRole || _structure == null || _structure.IsDead) return;
            Armed = true;
            _fuse = GameConfig.SatchelFuseSeconds;
            NetStructureSync.OnSatchelArmed(_structure);
            NoiseSystem.Emit(transform.position, 10f);
            if (!Net.Headless) ProceduralAudio.Play(Sfx.UiClick, transform.position, 0.8f);
        }

        private void Update()
        {
            if (!Armed || !Net.ServerRole) return;
            // Server-only: the countdown pauses while the world is frozen.
            if (Net.WorldFrozen) return;
            _fuse -= Time.deltaTime;
            // When the fuse runs out, Armed is cleared first so the detonation runs once. The
            // blast point is taken before the satchel destroys itself with float.MaxValue damage,
            // which exceeds any hp.
            if (_fuse > 0f) return;
            Armed = false;
            Vector3 at = transform.position + Vector3.up * 0.15f;
            _structure.TakeDamage(float.MaxValue, null);
            Explosion.ServerDetonate(at, GameConfig.SatchelRadius, GameConfig.SatchelBaseDamage, GameConfig.SatchelSplashDamage, GameConfig.SatchelKnockback);
        }
    }

    /// <summary>Damages non-player entities that step on it. Visual comes from BuiltStructure.BuildVisual.</summary>
    public class SpikeTrapBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Each target takes 7 damage at most once every 0.55 s, and each such tick also wears 4 hp
        /// off the trap.
        /// </summary>
        private const float DamagePerTick = 7f;
        private const float TickInterval = 0.55f;
        private const float SelfWearPerTick = 4f;
        private BuiltStructure _structure;
        private void Awake() { _structure = GetComponent<BuiltStructure>(); }

        /// <summary>
        /// This records the last time each damageable was hit, so the cooldown is per target rather
        /// than shared.
        /// </summary>
        private readonly Dictionary<IDamageable, float> _lastTick = new Dictionary<IDamageable, float>();

        /// <summary>
        /// Hits on the trap's own hierarchy, players, networked players and other structures are
        /// skipped. For example, a target hit at t = 1.0 is next damaged at t ≥ 1.55.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (_structure == null || _structure.IsDead) return;
            if (other.transform.root == transform.root) return;
            IDamageable d = other.GetComponentInParent<IDamageable>();
            if (d == null || d.IsDead) return;
            if (d is Player || d is NetPlayerDamageable) return;
            if (d is BuiltStructure) return;
            if (_lastTick.TryGetValue(d, out float t) && Time.time - t < TickInterval) return;
            _lastTick[d] = Time.time;
            d.TakeDamage(DamagePerTick, transform);
            _structure.TakeDamage(SelfWearPerTick, null);
        }
    }
}
