/*
 * Runs one survivor NPC on the server, which can be a plain talker, a trader whose stock refills
 * each new day, or a recruitable companion. Create builds the body, picks ranged or melee combat
 * stats, hooks trader restocking to the day event and announces the spawn to NetAISync. Recruiting
 * binds an owning NetPlayer; when that owner leaves, their id is kept in PendingOwnerId so
 * TryBindPending or ApplySave can rebind them later. Each Update chooses one behaviour: follow the
 * owner, defend the current spot, or idle and wander near home. All three fight through
 * EngageTarget.
 */
using UnityEngine;

namespace MELDENEX
{
    /// <summary>Dialogue NPC / 可招募同伴 / 商人.</summary>
    public class SurvivorNPC : NPCBase, IInteractable
    {
        public bool Recruitable { get; private set; }
        public bool Recruited { get; private set; }
        public string DialogueTreeId { get; private set; }
        public Inventory TraderStock { get; private set; }
        public NetPlayer OwnerNet { get; private set; }
        /// <summary>
        /// Player id of a companion's owner who is not currently bound. It is set when the owner
        /// goes offline or a save loads before they connect, and BindOwner clears it.
        /// </summary>
        public string PendingOwnerId { get; private set; }

        public enum NpcMode { Idle, Follow, Wait }
        public NpcMode Mode { get; private set; } = NpcMode.Idle;

        /// <summary>
        /// Half-width of the square around HomePos that an unrecruited NPC wanders in; at 0.5 or
        /// below it stands still instead.
        /// </summary>
        private float _wanderRadius;
        private float _wanderTimer;
        private Color _labelColor;
        /// <summary>
        /// Unit direction toward the faceToward point given to Create, or zero when none was
        /// usable.
        /// </summary>
        private Vector3 _homeFacing;

        public static SurvivorNPC Create(string id, string displayName, Vector3 pos, Faction faction,
            string dialogueTreeId, Color bodyColor, Color labelColor,
            bool recruitable = false, bool isTrader = false, bool ranged = false, float wanderRadius = 0f, Vector3 faceToward = default)
        {
            var go = new GameObject("NPC_" + id);
            var n = go.AddComponent<SurvivorNPC>();
            n.NpcId = id; n.DisplayName = displayName; n.NpcFaction = faction; n.DialogueTreeId = dialogueTreeId;
            n.Recruitable = recruitable; n._wanderRadius = wanderRadius; n._labelColor = labelColor;
            // Chained assignment: Hp takes the value just given to MaxHp, so the NPC starts at
            // full health of 110.
            n.MaxHp = n.Hp = 110f;
            n.BuildBody(pos, bodyColor, new Color(0.78f, 0.62f, 0.5f), displayName, labelColor);
            // A default (zero) faceToward means no facing, so a point exactly at the world origin
            // is also treated as not given. A point under 0.1 units away horizontally (squared
            // 0.01) is skipped before it can be normalized.
            if (faceToward != default) { var d = faceToward - pos; d.y = 0f; if (d.sqrMagnitude > 0.01f) { n._homeFacing = d.normalized; n.transform.rotation = Quaternion.LookRotation(n._homeFacing); } }
            if (ranged) { n.HasRanged = true; n.RangedDamage = 13f; n.RangedRange = 24f; n.RangedCooldownTime = 1.7f; }
            else { n.MeleeDamage = 18f; n.MeleeRange = 2.0f; n.MeleeCooldownTime = 0.95f; }
            if (isTrader)
            {
                n.TraderStock = new Inventory(18);
                n.RestockDaily();
                // The subscription is made only if a TimeManager exists at creation; without one
                // the stock is filled just this once.
                if (TimeManager.Instance != null) TimeManager.Instance.OnNewDay += n.RestockDaily;
            }
            // Called after all stats and stock are set, so the spawn is announced with the
            // finished NPC.
            NetAISync.OnNpcSpawned(n);
            return n;
        }

        protected override void OnDestroy()
        {
            // Mirrors the subscription in Create, which exists only for traders, hence the
            // TraderStock check.
            if (TraderStock != null && TimeManager.Instance != null) TimeManager.Instance.OnNewDay -= RestockDaily;
            base.OnDestroy();
        }

        // --- IInteractable ---
        public string GetPrompt(Player player)
        {
            // Dead NPCs and NPCs whose faction is hostile to the player get no prompt text.
            if (IsDead) return null;
            if (FactionManager.IsHostileToPlayer(NpcFaction)) return null;
            return "Talk to " + DisplayName;
        }

        public void Interact(Player player)
        {
            // Both flags require Recruited; isOwnCompanion is also limited to the player who owns this
            // companion.
            DialogueSystem.Instance.StartDialogue(NpcId, DialogueTreeId, DisplayName,
                isOwnCompanion: Recruited && OwnerNet == player.Net, isRecruited: Recruited);
        }

        // ================= 招募 / 同伴 =================
        public void Recruit(NetPlayer recruiter, bool silent = false)
        {
            // A second Recruit call is ignored, so the first recruiter keeps the companion.
            if (Recruited || recruiter == null) return;
            Recruited = true; Mode = NpcMode.Follow;
            BindOwner(recruiter);
            RecruitmentSystem.Register(this);
            if (Label != null) Label.text = DisplayName + " — Companion";
            if (!silent)
            {
                // The reputation gain goes to the Holdout faction whatever this NPC's own faction
                // is; silent recruits skip both this and the notice.
                FactionManager.AddRep(Faction.Holdout, 25);
                recruiter.ServerNotify(DisplayName + " joined you. (T: follow/wait)");
            }
            NetAISync.RefreshNpc(this);
        }

        private void BindOwner(NetPlayer owner)
        {
            OwnerNet = owner; PendingOwnerId = null;
            if (owner.Character != null) owner.Character.Companion = this;
            owner.ServerSetCompanionFlag(true);
        }

        public void OwnerWentOffline()
        {
            // If no owner is bound, the existing pending id is kept rather than overwritten with
            // null.
            PendingOwnerId = OwnerNet != null ? OwnerNet.PlayerId : PendingOwnerId;
            OwnerNet = null;
            if (Mode == NpcMode.Follow) Mode = NpcMode.Wait; // 主人离线 → 守住当前位置
            NetAISync.RefreshNpc(this);
        }

        /// <summary>主人重连时找回挂在自己身上的同伴 (服务端)。</summary>
        public static void TryBindPending(NetPlayer np)
        {
            // A player without an id cannot match any pending companion.
            if (np == null || string.IsNullOrEmpty(np.PlayerId)) return;
            foreach (var n in NPCBase.All)
            {
                if (!(n is SurvivorNPC s) || s.IsDead) continue;
                // Every ownerless companion left pending for this id is rebound in the loop, not
                // just the first.
                if (s.Recruited && s.OwnerNet == null && s.PendingOwnerId == np.PlayerId)
                {
                    s.BindOwner(np); NetAISync.RefreshNpc(s);
                    np.ServerNotify(s.DisplayName + " is still with you.");
                }
            }
        }

        public void ToggleFollowWait()
        {
            if (!Recruited) return;
            SetMode(Mode == NpcMode.Follow ? NpcMode.Wait : NpcMode.Follow);
        }

        public void SetMode(NpcMode mode)
        {
            Mode = mode;
            // The spoken line reaches the owner only while recruited and bound; with no owner the
            // mode still changes silently.
            if (Recruited) OwnerNet?.ServerNotify(mode == NpcMode.Follow ? DisplayName + ": \"Right behind you.\"" : DisplayName + ": \"I'll hold here.\"");
        }

        // ================= AI (server) =================
        protected override void Update()
        {
            base.Update();
            // While the world is frozen or the NPC is dead, no AI runs after base.Update.
            if (Net.WorldFrozen || IsDead) return;
            if (Recruited && Mode == NpcMode.Follow) TickFollow();
            else if (Recruited && Mode == NpcMode.Wait) TickDefendSpot(transform.position, 8f);
            else TickIdleAtHome();
        }

        private void TickFollow()
        {
            var owner = OwnerNet;
            // With the owner missing or not living, it defends wherever it is. The anchor is its
            // own position, so it never walks back, and it fights within 8 units.
            if (owner == null || !owner.IsLivingOnServer) { TickDefendSpot(transform.position, 8f); return; }
            Vector3 op = owner.transform.position;
            float d = Vector3.Distance(transform.position, op);
            // More than 40 units from the owner, it is warped 2 units behind them and skips combat
            // for this tick.
            if (d > 40f && Agent != null && Agent.isOnNavMesh) { Agent.Warp(op - owner.transform.forward * 2f); return; }

            var (dmgTarget, tRoot, tPos) = FindNearestHostile(11f);
            // Hostiles are searched within 11 units of the NPC, then engaged only if within 10 of
            // the owner (100 squared) or 6 of the NPC (36). For example, one 9 away from the NPC
            // but 12 from the owner is ignored.
            bool nearOwner = dmgTarget != null && (tPos - op).sqrMagnitude < 100f;
            bool nearSelf = dmgTarget != null && (tPos - transform.position).sqrMagnitude < 36f;
            if (dmgTarget != null && (nearOwner || nearSelf)) { EngageTarget(dmgTarget, tRoot, tPos); return; }

            // Beyond 3.5 units it walks to 1.4 units behind the owner, at 5.6 speed past 9 units
            // to catch up, otherwise 3.6.
            if (d > 3.5f) { float sp = d > 9f ? 5.6f : 3.6f; MoveTo(op - owner.transform.forward * 1.4f, sp); }
            else { StopMoving(); FaceTowards(op); }
        }

        private void TickDefendSpot(Vector3 anchor, float radius)
        {
            var (dmgTarget, tRoot, tPos) = FindNearestHostile(radius);
            if (dmgTarget != null) { EngageTarget(dmgTarget, tRoot, tPos); return; }
            // Squared 4 means it returns to the anchor once more than 2 units away.
            if ((transform.position - anchor).sqrMagnitude > 4f) MoveTo(anchor, 3f); else StopMoving();
        }

        private void TickIdleAtHome()
        {
            // Detection reaches 20 units for ranged NPCs and 12 for melee ones.
            var (dmgTarget, tRoot, tPos) = FindNearestHostile(HasRanged ? 20f : 12f);
            if (dmgTarget != null) { EngageTarget(dmgTarget, tRoot, tPos); return; }
            // Squared 6 allows drift of about 2.45 units from home before walking back; a wanderer
            // may also reach the corner of its square, the wander radius times root 2.
            if ((transform.position - HomePos).sqrMagnitude > Mathf.Max(6f, 2f * _wanderRadius * _wanderRadius)) { MoveTo(HomePos, 3f); return; }
            if (_wanderRadius > 0.5f)
            {
                _wanderTimer -= Time.deltaTime;
                if (_wanderTimer <= 0f)
                {
                    // The timer starts at zero, so the first wander happens on the first tick.
                    // Each later step waits a random 5 to 12 seconds.
                    _wanderTimer = Random.Range(5f, 12f);
                    // The destination is a random point in the square of half-width _wanderRadius
                    // around HomePos, with no vertical offset.
                    Vector3 dest = HomePos + new Vector3(Random.Range(-_wanderRadius, _wanderRadius), 0, Random.Range(-_wanderRadius, _wanderRadius));
                    MoveTo(dest, 1.6f);
                }
            }
            else { StopMoving(); if (_homeFacing != Vector3.zero) FaceTowards(transform.position + _homeFacing); }
        }

        private void EngageTarget(IDamageable target, Transform root, Vector3 pos)
        {
            FaceTowards(pos);
            if (HasRanged)
            {
                SetArmed();
                // Ranged NPCs close in only until 80% of their range, 24 × 0.8 = 19.2 units with
                // Create's stats, and attempt a shot every tick.
                float desired = RangedRange * 0.8f;
                if (Vector3.Distance(transform.position, pos) > desired) MoveTo(pos, 3.6f); else StopMoving();
                TryRangedShot(target, root, pos);
            }
            else
            {
                float d = Vector3.Distance(transform.position, pos);
                // Melee NPCs approach to 90% of MeleeRange, 2.0 × 0.9 = 1.8 units, before stopping
                // to strike.
                if (d > MeleeRange * 0.9f) MoveTo(pos, 4.6f); else { StopMoving(); TryMelee(target, pos); }
            }
        }

        protected override void OnDamagedByPlayer(NetPlayer attacker)
        {
            // 同伴被玩家误伤时不报仇, 避免把同伴推成敌对
            if (Recruited) return;
            // The whole faction turns hostile, not just this NPC, which also stops trader restocks
            // and hides talk prompts.
            FactionManager.MakeHostileToPlayer(NpcFaction);
            if (Label != null) Label.color = new Color(1f, 0.35f, 0.3f);
            attacker?.ServerNotify(TraderStock != null ? DisplayName + " will not forget this. The Waystation is closed to you." : DisplayName + " now sees you as a threat.");
        }

        protected override void Die(bool byPlayer)
        {
            base.Die(byPlayer);
            // Clears the owner's companion link only if it still points here, then drops the
            // registration.
            if (Recruited) // 同伴死亡: 解除归属
            {
                if (OwnerNet != null)
                {
                    if (OwnerNet.Character != null && OwnerNet.Character.Companion == this) OwnerNet.Character.Companion = null;
                    OwnerNet.ServerSetCompanionFlag(false);
                    OwnerNet.ServerNotify(DisplayName + " is gone. The world is quieter for it.");
                }
                RecruitmentSystem.Unregister(this);
            }
            // Any kill by a player costs this NPC's faction 100 reputation, companions included.
            if (byPlayer) FactionManager.AddRep(NpcFaction, -100);
        }

        protected override void DropLoot()
        {
            // Only traders drop loot: at most the first three saved stacks, each capped at 3
            // items, scattered within 0.6 units and raised 0.4.
            if (TraderStock == null) return;
            var items = TraderStock.ToSave();
            for (int i = 0; i < Mathf.Min(3, items.Count); i++)
                NetPickup.ServerSpawn(transform.position + Random.insideUnitSphere * 0.6f + Vector3.up * 0.4f, items[i].itemId, Mathf.Min(items[i].count, 3));
        }

        // ----- 商人每日补货 -----
        public void RestockDaily()
        {
            // A dead trader, or one whose faction is hostile, keeps whatever stock it has.
            if (TraderStock == null || IsDead || FactionManager.IsHostileToPlayer(NpcFaction)) return;
            // Clearing first means unsold items do not pile up across days; each restock resets to
            // the same fixed list.
            TraderStock.Clear();
            TraderStock.Add("water_bottle", 6); TraderStock.Add("canned_beans", 6); TraderStock.Add("bandage", 4); TraderStock.Add("nails", 40);
            TraderStock.Add("pistol_ammo", 18); TraderStock.Add("medkit", 1); TraderStock.Add("gunpowder", 6); TraderStock.Add("wood_plank", 20); TraderStock.Add("duct_tape", 3);
        }

        // ----- 存档 -----
        public override NpcSave ToSave()
        {
            var s = base.ToSave();
            s.recruited = Recruited; s.mode = (int)Mode;
            // The bound owner's id wins, then a pending id, and an empty string when neither
            // exists.
            s.ownerId = OwnerNet != null ? (OwnerNet.PlayerId ?? "") : (PendingOwnerId ?? "");
            return s;
        }

        public override void ApplySave(NpcSave s)
        {
            base.ApplySave(s);
            // Dead NPCs load without companion state.
            if (IsDead) return;
            if (s.recruited)
            {
                // An empty saved owner id falls back to Net.PlayerId.
                string owner = string.IsNullOrEmpty(s.ownerId) ? Net.PlayerId : s.ownerId;
                Recruited = true; Mode = (NpcMode)s.mode;
                RecruitmentSystem.Register(this);
                if (Label != null) Label.text = DisplayName + " — Companion";
                NetPlayer ownerPlayer = null;
                // Only a server-initialized player with a matching id is bound. Otherwise the id
                // waits as pending and Follow becomes Wait until that player returns.
                foreach (var p in NetPlayer.All) if (p != null && p.IsServerInitialized && p.PlayerId == owner) { ownerPlayer = p; break; }
                if (ownerPlayer != null) BindOwner(ownerPlayer);
                else { PendingOwnerId = owner; if (Mode == NpcMode.Follow) Mode = NpcMode.Wait; } // 主人尚未上线/重连
                NetAISync.RefreshNpc(this);
            }
        }
    }
}
