/*
 * An abstract MonoBehaviour base for NPCs that builds their body, movement, combat, damage, death
 * and save state. Each enabled instance registers itself in the static All list, which the hostile
 * search and the id lookup scan. BuildBody must run after NpcId is set, because it looks up the
 * catalog entry by NpcId, and before any movement, because it creates the NavMeshAgent that MoveTo
 * and StopMoving need. Melee and ranged attacks share one AttackCooldown, which Update counts
 * down. Damage flows from TakeDamage to OnDamagedByPlayer and then to Die and DropLoot, and
 * NetAISync is notified along the way.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MELDENEX
{
    /// <summary>
    /// Base for living townsfolk. Gives them: identity (id, name, faction),
    /// a humanoid body with a name over their head, a NavMesh agent, hostility-driven
    /// combat (melee / ranged) AI helpers, and persistence (save/load state).
    /// </summary>
    public abstract class NPCBase : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Holds only enabled NPCs: entries are added in OnEnable and removed in OnDisable, so a
        /// disabled NPC is skipped by FindNearestHostile and FindById.
        /// </summary>
        public static readonly List<NPCBase> All = new List<NPCBase>();

        // --- identity ---
        public string NpcId { get; protected set; }
        public string DisplayName { get; protected set; }
        public Faction NpcFaction { get; protected set; }
        public bool IsDead { get; protected set; }
        public Vector3 HomePos { get; protected set; }

        /// <summary>
        /// Subclasses that override this or OnDisable must call the base method, or the All list
        /// goes stale.
        /// </summary>
        protected virtual void OnEnable() { All.Add(this); }
        protected virtual void OnDisable() { All.Remove(this); }
        protected virtual void OnDestroy()
        {
            // Removal from All is left to OnDisable, which Unity calls before OnDestroy when an
            // enabled object is destroyed.
            NetAISync.OnNpcDestroyed(this);
        }

        // --- body ---
        public PlayerBodyHandle BodyHandle { get; private set; }

        /// <summary>Whether the NPC recently drew / armed a weapon (lets it show).</summary>
        public bool Armed { get => _armedUntil > Time.time; }
        /// <summary>
        /// Incremented once per ranged shot in TryRangedShot and packed into AnimByte. Melee swings
        /// do not change it.
        /// </summary>
        public int ActionCount { get; private set; }

        /// <summary>Anim byte = shared posture/action encoding (see PlayerAnim).</summary>
        public byte AnimByte { get => PlayerAnim.Pack(false, false, IsDead, ActionCount, Armed); }
        /// <summary>
        /// While Armed, the held item is the pistol, otherwise 0. Because _armedUntil starts at 0,
        /// a new NPC is unarmed until SetArmed is called.
        /// </summary>
        public byte HeldByte { get => Armed ? (byte)HeldKind.Pistol : (byte)0; }

        /// <summary>
        /// Each call pushes the armed window forward, so repeated calls keep the weapon shown.
        /// </summary>
        protected void SetArmed() { _armedUntil = Time.time + GameConfig.NpcArmedHoldSeconds; }

        public bool HasBodyVisual { get => BodyHandle != null && BodyHandle.Attached; }

        /// <summary>
        /// Build a humanoid body at <paramref name="position"/>, its name label
        /// above it.
        /// </summary>
        protected void BuildBody(Vector3 position, Color bodyColor, Color headColor, string labelText, Color labelColor)
        {
            HomePos = position;
            transform.position = position;

            // The shared, synced humanoid body. Speed channel = nav agent velocity.
            // Body model comes from the NPC catalog entry, if any.
            NpcCatalogEntry cat = NpcCatalog.Get(NpcId);
            string bodyModel = cat != null ? cat.BodyModel : null;
            GameObject body = VisualFactory.NpcBody(
                position,
                bodyModel,
                bodyColor,
                headColor,
                name + "_Body",
                () => (Agent != null && Agent.enabled && Agent.isOnNavMesh) ? Agent.velocity.magnitude : 0f,
                () => AnimByte,
                () => HeldByte);
            body.transform.SetParent(transform, true);
            // Parenting keeps the world pose, then the zero local position snaps the body onto the
            // root.
            body.transform.localPosition = Vector3.zero;
            BodyHandle = body.GetComponent<PlayerBodyHandle>();

            // Kinematic rigidbody on the root.
            gameObject.layer = GameConfig.LayerCharacters;
            Rigidbody rb = gameObject.AddComponent<Rigidbody>();
            // Kinematic, so the physics engine does not push this root. The agent and the code
            // move it.
            rb.isKinematic = true;

            // NavMesh agent for pathfinding.
            Agent = gameObject.AddComponent<NavMeshAgent>();
            Agent.radius = 0.35f;
            Agent.height = 1.9f;
            Agent.speed = 3.4f;
            Agent.angularSpeed = 420f;
            Agent.acceleration = 24f;
            // Stopping distance 1.3 is inside MeleeRange 1.9, so an agent sent to a target's
            // position halts within reach of TryMelee.
            Agent.stoppingDistance = 1.3f;

            Label = VisualFactory.Label(gameObject, labelText, labelColor, 2.35f);
            Flash = gameObject.AddComponent<HitFlash>();
        }

        protected TextMesh Label;
        protected HitFlash Flash;
        protected NavMeshAgent Agent;

        // --- combat state ---
        public float MaxHp { get; protected set; } = 100f;
        public float Hp { get; protected set; } = 100f;
        protected float MeleeDamage = 15f;
        protected float MeleeRange = 1.9f;
        protected float MeleeCooldownTime = 1.0f;
        protected float RangedDamage = 12f;
        protected float RangedRange = 26f;
        protected float RangedCooldownTime = 1.6f;
        /// <summary>
        /// One timer for both attack kinds: a melee swing also blocks a ranged shot until it runs
        /// out, and the reverse.
        /// </summary>
        protected float AttackCooldown;
        protected bool HasRanged;

        private float _armedUntil;

        protected void MoveTo(Vector3 pos, float speed)
        {
            // Does nothing before BuildBody has created the agent, or while the NPC is off the
            // NavMesh.
            if (Agent == null || !Agent.isOnNavMesh) return;
            Agent.speed = speed;
            Agent.isStopped = false;
            Agent.SetDestination(pos);
        }

        protected void StopMoving()
        {
            if (Agent == null || !Agent.isOnNavMesh) return;
            Agent.isStopped = true;
        }

        protected void FaceTowards(Vector3 point)
        {
            Vector3 dir = point - transform.position;
            dir.y = 0;
            // Skips points closer than 0.1 units horizontally, where LookRotation would get a
            // near-zero vector. At 60 fps each frame turns about 1/6 of the remaining angle.
            if (dir.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), 10f * Time.deltaTime);
        }

        /// <summary>
        /// Returns true if a melee swing was performed against the target.
        /// Faction is checked by the caller.
        /// </summary>
        protected bool TryMelee(IDamageable target, Vector3 targetPos)
        {
            if (AttackCooldown > 0) return false;
            float sqrDist = (targetPos - transform.position).sqrMagnitude;
            // Squared comparison: with MeleeRange 1.9, targets up to sqrDist 3.61 are hit.
            if (sqrDist > MeleeRange * MeleeRange) return false;
            // The cooldown is set before damage is applied. Unlike a ranged shot, a swing neither
            // arms the NPC nor bumps ActionCount.
            AttackCooldown = MeleeCooldownTime;
            target.TakeDamage(MeleeDamage, transform);
            NoiseSystem.Emit(transform.position, 12f, transform);
            ProceduralAudio.Play(Sfx.MeleeHit, transform.position, 0.5f);
            return true;
        }

        /// <summary>Returns true if a ranged shot fired (needs range and line of sight).</summary>
        protected bool TryRangedShot(IDamageable target, Transform targetRoot, Vector3 targetPos)
        {
            if (AttackCooldown > 0) return false;
            float dist = (targetPos - transform.position).magnitude;
            if (dist > RangedRange) return false;

            Vector3 muzzle = transform.position + Vector3.up * 1.6f;
            // Line of sight runs from a muzzle 1.6 units above the feet to a point 1.1 units up on
            // the target. A blocked view returns false without using the cooldown.
            if (!AIUtil.HasLineOfSight(transform, muzzle, targetRoot, targetPos + Vector3.up * 1.1f)) return false;

            AttackCooldown = RangedCooldownTime;
            ActionCount++;
            target.TakeDamage(RangedDamage, transform);
            NoiseSystem.Emit(transform.position, 60f, transform);
            ProceduralAudio.Play(Sfx.Gunshot, transform.position, 0.8f);
            PlayerHeldProp prop = GetComponentInChildren<PlayerHeldProp>();
            // Uses the held pistol's muzzle when one is shown, otherwise a point half a unit in
            // front of the chest-height muzzle.
            Vector3 flashPos = prop != null && prop.Current == HeldKind.Pistol
                ? prop.MuzzleWorld()
                : muzzle + transform.forward * 0.5f;
            VisualFactory.LightFlash(flashPos, new Color(1f, 0.8f, 0.4f), 2f, 5f, 0.06f);
            return true;
        }

        protected (IDamageable, Transform, Vector3) FindNearestHostile(float range)
        {
            IDamageable best = null;
            Transform tr = null;
            Vector3 pos = Vector3.zero;
            // Starting at range squared means only candidates strictly closer than range qualify.
            // If none do, the result is (null, null, Vector3.zero).
            float bestDist = range * range;

            // Pale zombies (always a threat once spotted).
            foreach (var z in PaleZombie.All)
            {
                // Pale zombies are taken regardless of faction.
                if (z == null || z.IsDead) continue;
                float d = (z.transform.position - transform.position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = z; tr = z.transform; pos = z.transform.position; }
            }

            // Players, if this NPC's faction is hostile to them: any living NetPlayer on the server.
            if (FactionManager.AreHostile(NpcFaction, Faction.Player))
            {
                foreach (NetPlayer np in NetPlayer.All)
                {
                    // Players are considered only when the faction is hostile to Faction.Player,
                    // and dead players are skipped.
                    if (np == null || !np.IsLivingOnServer) continue;
                    float d = (np.transform.position - transform.position).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d; best = np.Damageable;
                        tr = np.transform; pos = np.transform.position;
                    }
                }
            }

            // Other NPCs whose factions are hostile to this one.
            foreach (NPCBase other in All)
            {
                if (other == this || other.IsDead) continue;
                if (!FactionManager.AreHostile(NpcFaction, other.NpcFaction)) continue;
                float d = (other.transform.position - transform.position).sqrMagnitude;
                // Strict less-than keeps the earlier candidate on a tie, so at equal distance
                // zombies win over players and players win over NPCs.
                if (d < bestDist)
                {
                    bestDist = d; best = other;
                    tr = other.transform; pos = other.transform.position;
                }
            }

            return (best, tr, pos);
        }

        // --- IDamageable implementation ---
        public virtual void TakeDamage(float amount, Transform source)
        {
            // Damage to a dead NPC is ignored, so Die runs at most once through this path.
            if (IsDead) return;
            Hp -= amount;
            Flash?.Flash();
            ProceduralAudio.Play(Sfx.PaleHit, transform.position, 0.4f);

            // The attacker counts as a player only if the source's root object carries a
            // NetPlayer.
            var attacker = source != null ? source.root.GetComponent<NetPlayer>() : null;

            // Runs before Die, so subclasses react even to a killing blow.
            if (attacker != null)
                OnDamagedByPlayer(attacker);

            // Hp can drop below zero here; Die clamps it to 0.
            if (Hp <= 0) Die(attacker != null);

            NetAISync.RefreshNpc(this);
        }

        protected virtual void OnDamagedByPlayer(NetPlayer attacker)
        {
            // Subclasses override to react.
        }

        protected virtual void Die(bool byPlayer)
        {
            IsDead = true;
            Hp = 0;

            // Disabling the agent and every child collider stops movement and hit detection. The
            // label text is cleared so the name disappears.
            if (Agent != null) Agent.enabled = false;
            foreach (Collider col in GetComponentsInChildren<Collider>()) col.enabled = false;
            if (Label != null) Label.text = "";

            ProceduralAudio.Play(Sfx.PaleDeath, transform.position, 0.7f);
            // Pitches the body back by 80 degrees to lie it down, keeping its heading.
            transform.rotation = Quaternion.Euler(-80f, transform.eulerAngles.y, 0f);

            FadeAndDestroy fade = gameObject.AddComponent<FadeAndDestroy>();
            // The corpse gets a FadeAndDestroy component with a 20-second delay.
            fade.Delay = 20f;

            DropLoot();
            NetAISync.RefreshNpc(this);
        }

        protected virtual void DropLoot()
        {
            // Override in subclasses for specific loot
        }

        protected virtual void Update()
        {
            if (Net.WorldFrozen) return;
            // Counts down only while the world is not frozen. It can end slightly below zero,
            // which the attack checks treat as ready: a 1.0 s cooldown at 0.016 s per frame is
            // ready after 63 frames.
            if (AttackCooldown > 0) AttackCooldown -= Time.deltaTime;
        }

        // --- persistence ---

        public virtual NpcSave ToSave() => new NpcSave
        {
            id = NpcId,
            dead = IsDead,
            hostileToPlayer = FactionManager.IsHostileToPlayer(NpcFaction),
            position = transform.position,
            hp = Hp,
        };

        /// <summary>
        /// Saved HP is applied first. A dead save then goes through Die(false), which also plays
        /// the death sound and calls DropLoot. A living NPC is warped when the agent is on the
        /// NavMesh, otherwise moved directly.
        /// </summary>
        public virtual void ApplySave(NpcSave s)
        {
            Hp = s.hp;
            if (s.dead) { Hp = 0; Die(false); }
            else if (Agent != null && Agent.isOnNavMesh) Agent.Warp(s.position);
            else transform.position = s.position;
        }

        // --- helpers ---

        /// <summary>Find a live NPC by id (for dialogue / save bookkeeping).</summary>
        public static NPCBase FindById(string id)
        {
            // Linear scan that returns the first match, or null when no enabled NPC has that id.
            foreach (NPCBase b in All) if (b.NpcId == id) return b;
            return null;
        }
    }
}
