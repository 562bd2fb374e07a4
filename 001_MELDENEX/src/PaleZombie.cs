/*
 * Runs a server-side Pale: Spawn builds the root with its body, NavMeshAgent and flash, then tells
 * the network layer. While enabled, the Pale sits in All and listens to NoiseSystem. Each Update
 * ticks timers, applies knockback and drops a dead quarry. Every SenseInterval it may look for a
 * new one, then it chases, investigates or wanders and sets VisState, which the body's animator
 * reads back through the callbacks given at spawn. TakeDamage can provoke or kill it, and dying
 * disables movement and colliders, may drop an item and fades the object out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MELDENEX
{
    /// <summary>
    /// The server's Pale: it shambles about, walks to noises it hears, chases what it sees and
    /// strikes players and NPCs in reach. Clients never hold one; they see its NetPale shell.
    /// </summary>
    public class PaleZombie : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Holds only enabled Pales; OnEnable and OnDisable keep it current.
        /// </summary>
        public static readonly List<PaleZombie> All = new List<PaleZombie>();

        public PaleVariant Variant { get; private set; }
        public PaleSex Sex { get; private set; }
        public bool IsDead { get; private set; }
        public PaleAnimState VisState { get; private set; }
        public bool IsChasing => _target != null;

        /// <summary>
        /// Item ids for the death drop, one picked uniformly.
        /// </summary>
        static readonly string[] Drops = { "scrap", "cloth", "bandage", "canned_beans" };
        /// <summary>
        /// Senses run every 0.25 s, and since each unseen check adds 0.25 to _lostFor, a chase is
        /// dropped only after 17 unseen checks in a row (4.25 s).
        /// </summary>
        const float SenseInterval = 0.25f;
        const float LoseAfter = 4f;

        NavMeshAgent _agent;
        HitFlash _flash;
        float _hp, _speedMult = 1f;
        /// <summary>
        /// _attackCd spaces strikes, _attackShow holds the attack pose, _sense counts to the next
        /// sense check, _timer paces investigating and wandering, and _lostFor is how long the
        /// quarry has gone unseen.
        /// </summary>
        float _attackCd, _attackShow, _sense, _timer, _lostFor;
        Transform _target;
        IDamageable _targetDmg;
        bool _investigating;
        /// <summary>
        /// _goal is the point being investigated; _knock is a horizontal push velocity that decays
        /// each frame.
        /// </summary>
        Vector3 _goal, _knock;

        /// <summary>
        /// Speed reads zero once the agent is disabled, which Die does.
        /// </summary>
        float Speed => _agent != null && _agent.enabled ? _agent.velocity.magnitude : 0f;
        /// <summary>
        /// Without a TimeManager, the sight radius falls back to the day value.
        /// </summary>
        float Sight => TimeManager.Instance != null ? TimeManager.Instance.PaleSight : GameConfig.PaleSightDay;

        /// <summary>Server: a new Pale on a NavMesh point, mirrored to clients at once.</summary>
        public static PaleZombie Spawn(Vector3 pos, PaleVariant v)
        {
            var sex = Random.value < 0.5f ? PaleSex.Male : PaleSex.Female;
            var go = new GameObject("Pale_" + v);
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            go.layer = GameConfig.LayerCharacters;
            var z = go.AddComponent<PaleZombie>();
            z.Variant = v; z.Sex = sex;
            // Fresh and Withered take their configured speed and health multipliers, and any other
            // variant uses 1.
            z._speedMult = v == PaleVariant.Fresh ? GameConfig.FreshSpeedMult : v == PaleVariant.Withered ? GameConfig.WitheredSpeedMult : 1f;
            z._hp = GameConfig.PaleHealth * (v == PaleVariant.Fresh ? GameConfig.FreshHealthMult : v == PaleVariant.Withered ? GameConfig.WitheredHealthMult : 1f);

            // The hit colliders sit under this root, so a server hit finds the Pale through
            // GetComponentInParent<IDamageable>.
            var body = VisualFactory.PaleBody(pos, v, sex, "Body", () => z.Speed, () => z.VisState);
            body.transform.SetParent(go.transform, false);
            body.transform.localPosition = Vector3.zero;
            if (v == PaleVariant.Withered) body.transform.localScale = new Vector3(1.08f, 1.02f, 1.08f);

            // Kinematic, so trigger volumes such as spike traps notice it.
            go.AddComponent<Rigidbody>().isKinematic = true;
            z._agent = go.AddComponent<NavMeshAgent>();
            z._agent.radius = 0.35f;
            z._agent.height = 1.8f;
            z._agent.angularSpeed = 300f;
            z._agent.acceleration = 10f;
            // Stopping at 70% of the attack range lets the agent halt inside the range that Chase
            // tests.
            z._agent.stoppingDistance = GameConfig.PaleAttackRange * 0.7f;
            z._agent.speed = GameConfig.PaleWalkSpeed * z._speedMult;
            // Added after the body, so the flash captures its renderers.
            z._flash = go.AddComponent<HitFlash>();
            // A random first delay of 1 to 4 s keeps Pales spawned together from starting to
            // wander in step.
            z._timer = Random.Range(1f, 4f);
            // Called last, so the network sees the finished variant, sex and body.
            NetAISync.OnPaleSpawned(z);
            return z;
        }

        void OnEnable() { All.Add(this); NoiseSystem.OnNoise += Hear; }
        void OnDisable() { All.Remove(this); NoiseSystem.OnNoise -= Hear; }
        void OnDestroy() => NetAISync.OnPaleDestroyed(this);

        // ---- network byte: variant in the high bits, sex in bit 0 ----
        public static byte PackNetByte(PaleVariant v, PaleSex sex) => (byte)(((int)v << 1) | ((int)sex & 1));

        /// <summary>
        /// Byte 5 unpacks to variant 2 and sex 1; high bits beyond Withered's value clamp to
        /// Withered.
        /// </summary>
        public static void UnpackNetByte(byte b, out PaleVariant v, out PaleSex sex)
        {
            v = (PaleVariant)Mathf.Min(b >> 1, (int)PaleVariant.Withered);
            sex = (PaleSex)(b & 1);
        }

        /// <summary>Skin and head tint per variant; every channel is above zero.</summary>
        public static void VariantLook(PaleVariant v, out Color body, out Color head)
        {
            // Every variant other than Fresh or Withered takes the default tint.
            switch (v)
            {
                case PaleVariant.Fresh: body = new Color(0.80f, 0.66f, 0.62f); head = new Color(0.84f, 0.70f, 0.66f); break;
                case PaleVariant.Withered: body = new Color(0.55f, 0.57f, 0.50f); head = new Color(0.60f, 0.61f, 0.54f); break;
                default: body = new Color(0.76f, 0.75f, 0.71f); head = new Color(0.81f, 0.80f, 0.76f); break;
            }
        }

        // ---- damage ----
        public void TakeDamage(float amount, Transform source)
        {
            if (IsDead) return;
            _hp -= amount;
            _flash?.Flash();
            ProceduralAudio.Play(Sfx.PaleHit, transform.position, 0.5f);
            // A killing blow returns before any provoking.
            if (_hp <= 0f) { Die(); return; }
            // Whoever hurt it becomes its quarry.
            if (source != null && _target == null) Provoke(source.root);
        }

        public void AddKnockback(Vector3 impulse)
        {
            if (IsDead) return;
            // Only the horizontal part is kept; the vertical component is dropped.
            _knock += new Vector3(impulse.x, 0f, impulse.z);
        }

        void Provoke(Transform root)
        {
            var np = root.GetComponent<NetPlayer>();
            // A living player is checked first; a root that is neither a living player nor a
            // living NPC leaves the Pale as it was.
            if (np != null && np.IsLivingOnServer) { SetTarget(np.transform, np.Damageable); return; }
            var npc = root.GetComponent<NPCBase>();
            if (npc != null && !npc.IsDead) SetTarget(npc.transform, npc);
        }

        void SetTarget(Transform t, IDamageable d)
        {
            // A new quarry also ends any investigation and resets the lost timer.
            _target = t; _targetDmg = d; _lostFor = 0f; _investigating = false;
        }

        void Die()
        {
            IsDead = true;
            VisState = PaleAnimState.Dead;
            _target = null; _targetDmg = null;
            // With the agent off, Speed reads zero and MoveTo and Stop do nothing.
            if (_agent != null) _agent.enabled = false;
            // Turning off every child collider stops further hits on the corpse.
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            ProceduralAudio.Play(Sfx.PaleDeath, transform.position, 0.7f);
            // Tips the body back by 80 degrees and keeps its heading.
            transform.rotation = Quaternion.Euler(-80f, transform.eulerAngles.y, 0f);
            // Now and then the body leaves something behind, claimable by any player.
            if (Random.value < 0.4f)
                NetPickup.ServerSpawn(transform.position + Vector3.up * 0.4f, Drops[Random.Range(0, Drops.Length)], 1);
            gameObject.AddComponent<FadeAndDestroy>().Delay = 8f;
        }

        // ---- senses ----
        void Hear(Vector3 pos, float radius, Transform source)
        {
            // A chasing Pale ignores noises.
            if (IsDead || _target != null) return;
            // The noise radius is scaled by the time-of-day hearing factor, and squared distances
            // avoid a square root.
            float r = radius * (TimeManager.Instance != null ? TimeManager.Instance.PaleHearingMult : 1f);
            if ((pos - transform.position).sqrMagnitude > r * r) return;
            // An investigation gives up after at most 15 s.
            _investigating = true; _goal = pos; _timer = 15f;
            MoveTo(pos, GameConfig.PaleInvestigateSpeed * _speedMult);
        }

        /// <summary>The nearest living player or NPC in the sight cone with a clear line, or
        /// anyone in the clear within arm's reach behind it.</summary>
        void Look()
        {
            // Sees lowers best to each accepted distance, so a later candidate must be strictly
            // nearer; players come first, so a player wins a tie with an NPC.
            float best = Sight * Sight;
            Transform bt = null; IDamageable bd = null;
            foreach (var np in NetPlayer.All)
                if (np != null && np.IsLivingOnServer && Sees(np.transform, ref best)) { bt = np.transform; bd = np.Damageable; }
            foreach (var n in NPCBase.All)
                if (n != null && !n.IsDead && Sees(n.transform, ref best)) { bt = n.transform; bd = n; }
            if (bt != null) SetTarget(bt, bd);
        }

        bool Sees(Transform t, ref float best)
        {
            Vector3 d = t.position - transform.position;
            float sq = d.sqrMagnitude;
            // The range test uses full 3D distance, taken before the height is flattened away.
            if (sq >= best) return false;
            d.y = 0f;
            bool close = sq <= GameConfig.PaleProximityAggro * GameConfig.PaleProximityAggro;
            // Within the proximity radius the cone is skipped, so it notices someone right behind
            // it.
            if (!close && Vector3.Angle(transform.forward, d) > GameConfig.PaleSightAngle * 0.5f) return false;
            // Line of sight runs from eye height 1.6 m to the target's chest at 1.1 m.
            if (!AIUtil.HasLineOfSight(transform, transform.position + Vector3.up * 1.6f, t, t.position + Vector3.up * 1.1f)) return false;
            best = sq;
            return true;
        }

        // ---- behaviour (server) ----
        void Update()
        {
            // While the world is frozen, every timer pauses too.
            if (IsDead || Net.WorldFrozen) return;
            float dt = Time.deltaTime;
            if (_attackCd > 0f) _attackCd -= dt;
            if (_attackShow > 0f) _attackShow -= dt;
            Knockback(dt);

            // A destroyed quarry compares equal to null.
            if (_target == null || _targetDmg == null || _targetDmg.IsDead) { _target = null; _targetDmg = null; }
            _sense -= dt;
            bool sense = _sense <= 0f;
            // sense is true on one frame per interval, about every 15th frame at 60 fps.
            if (sense) _sense = SenseInterval;
            if (_target == null && sense) Look();

            if (_target != null) Chase(sense);
            else if (_investigating) Investigate(dt);
            else Wander(dt);

            // The attack pose beats chase, chase beats investigate, and walk or idle comes only
            // from the agent's speed.
            VisState = _attackShow > 0f ? PaleAnimState.Attack
                : _target != null ? PaleAnimState.Chase
                : _investigating ? PaleAnimState.Investigate
                : Speed > 0.1f ? PaleAnimState.Walk : PaleAnimState.Idle;
        }

        void Chase(bool sense)
        {
            Vector3 tp = _target.position;
            Vector3 flat = tp - transform.position; flat.y = 0f;
            if (sense)
            {
                // A chase keeps tracking out to 1.5 times the sight radius and ignores the cone,
                // needing only a clear line.
                bool seen = flat.magnitude <= Sight * 1.5f
                    && AIUtil.HasLineOfSight(transform, transform.position + Vector3.up * 1.6f, _target, tp + Vector3.up * 1.1f);
                _lostFor = seen ? 0f : _lostFor + SenseInterval;
                // Out of sight too long: it goes to where it last knew the quarry to be.
                if (_lostFor > LoseAfter)
                {
                    _target = null; _targetDmg = null;
                    _investigating = true; _goal = tp; _timer = 15f;
                    MoveTo(tp, GameConfig.PaleInvestigateSpeed * _speedMult);
                    return;
                }
            }
            // Reach is tested on flat distance, so height differences don't count.
            if (flat.magnitude <= GameConfig.PaleAttackRange)
            {
                Stop();
                Face(tp);
                if (_attackCd <= 0f)
                {
                    _attackCd = GameConfig.PaleAttackCooldown;
                    // Attack shows for less than the cooldown, so every swing is a fresh change.
                    _attackShow = 0.4f;
                    // The cooldown is set before the damage call, so at most one hit lands per
                    // cooldown.
                    _targetDmg.TakeDamage(GameConfig.PaleAttackDamage, transform);
                }
            }
            else
            {
                // Chase speed follows time of day, with the day value as the fallback.
                float speed = TimeManager.Instance != null ? TimeManager.Instance.PaleChaseSpeed : GameConfig.PaleChaseSpeedDay;
                MoveTo(tp, speed * _speedMult);
            }
        }

        void Investigate(float dt)
        {
            _timer -= dt;
            Vector3 flat = _goal - transform.position; flat.y = 0f;
            // Investigation ends within 1.5 m of the goal or when the timer runs out.
            if (flat.sqrMagnitude > 1.5f * 1.5f && _timer > 0f) return;
            _investigating = false;
            // After investigating, it waits 2 to 5 s before its next wander choice.
            _timer = Random.Range(2f, 5f);
            Stop();
        }

        void Wander(float dt)
        {
            _timer -= dt;
            if (_timer > 0f) return;
            _timer = Random.Range(4f, 9f);
            // A third of the time it simply stands.
            if (Random.value < 0.35f) { Stop(); return; }
            // Heads for a random point within 8 m on each axis at walking speed.
            MoveTo(transform.position + new Vector3(Random.Range(-8f, 8f), 0f, Random.Range(-8f, 8f)), GameConfig.PaleWalkSpeed * _speedMult);
        }

        void Knockback(float dt)
        {
            if (_knock.sqrMagnitude < 0.01f) return;
            // Off the NavMesh, the push moves the transform directly.
            if (_agent != null && _agent.isOnNavMesh) _agent.Move(_knock * dt); else transform.position += _knock * dt;
            // The push loses 14 m/s each second, so a 7 m/s push is gone in half a second.
            _knock = Vector3.MoveTowards(_knock, Vector3.zero, 14f * dt);
        }

        void MoveTo(Vector3 p, float speed)
        {
            // Does nothing when there is no agent or it is off the NavMesh, so a Pale placed
            // off-mesh stays where it is.
            if (_agent == null || !_agent.isOnNavMesh) return;
            _agent.speed = speed;
            _agent.isStopped = false;
            _agent.SetDestination(p);
        }

        void Stop()
        {
            if (_agent != null && _agent.isOnNavMesh) _agent.isStopped = true;
        }

        void Face(Vector3 point)
        {
            Vector3 d = point - transform.position; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) return;
            // Turns toward the point gradually, at a rate of 10 per second scaled by dt.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), 10f * Time.deltaTime);
        }
    }
}
