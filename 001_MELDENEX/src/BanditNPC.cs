using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// One of Kruger's crew guarding the camp. Bandits hold their post and fight whatever their
    /// faction is hostile to within reach: the Pale always, other factions, and players once the
    /// FactionManager counts the Bandits hostile to them.
    /// </summary>
    public class BanditNPC : NPCBase
    {
        public static BanditNPC Create(string npcId, Vector3 anchor, bool ranged)
        {
            var cat = NpcCatalog.Get(npcId);
            var go = new GameObject("NPC_" + npcId);
            var n = go.AddComponent<BanditNPC>();
            n.NpcId = npcId; n.DisplayName = cat != null ? cat.DisplayName : "Bandit"; n.NpcFaction = Faction.Bandits;
            Color body = cat != null ? cat.BodyColor : new Color(0.45f, 0.30f, 0.28f);
            Color head = cat != null ? cat.HeadColor : new Color(0.72f, 0.58f, 0.48f);
            Color label = cat != null ? cat.LabelColor : new Color(1f, 0.40f, 0.35f);
            n.BuildBody(anchor, body, head, n.DisplayName, label);
            // The gate guard carries a pistol; the other swings a club.
            if (ranged) { n.HasRanged = true; n.RangedDamage = 11f; n.RangedRange = 22f; n.RangedCooldownTime = 1.9f; }
            else { n.MeleeDamage = 16f; n.MeleeRange = 2.0f; n.MeleeCooldownTime = 1.05f; }
            NetAISync.OnNpcSpawned(n);
            return n;
        }

        protected override void Update()
        {
            base.Update();
            if (Net.WorldFrozen || IsDead) return;
            var (target, root, pos) = FindNearestHostile(GameConfig.BanditAttackRadius);
            if (target != null) { Engage(target, root, pos); return; }
            // Back to the post when pushed or lured more than about 2.45 m off it.
            if ((transform.position - HomePos).sqrMagnitude > 6f) MoveTo(HomePos, 3f); else StopMoving();
        }

        void Engage(IDamageable target, Transform root, Vector3 pos)
        {
            FaceTowards(pos);
            float d = Vector3.Distance(transform.position, pos);
            if (HasRanged)
            {
                SetArmed();
                if (d > RangedRange * 0.8f) MoveTo(pos, 3.6f); else StopMoving();
                TryRangedShot(target, root, pos);
            }
            else if (d > MeleeRange * 0.9f) MoveTo(pos, 4.4f);
            else { StopMoving(); TryMelee(target, pos); }
        }

        protected override void OnDamagedByPlayer(NetPlayer attacker)
        {
            // A player who strikes first makes the whole crew hostile, even before the reputations are set.
            if (!FactionManager.IsHostileToPlayer(NpcFaction)) FactionManager.MakeHostileToPlayer(NpcFaction);
        }
    }
}
