/*
 * Once per second, keeps pale zombies around living players. It snapshots living player positions
 * and, while ambient spawning is on, tops the live count up toward the time manager's cap. It then
 * deletes at most one non-chasing pale that is beyond the despawn distance from every player.
 * Nothing happens without a time manager or a living player.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace MELDENEX
{
    public class PaleDirector : MonoBehaviour
    {
        public static PaleDirector Instance { get; private set; }
        /// <summary>
        /// Awake sets this back to true, so a new director starts with ambient spawning on.
        /// </summary>
        public static bool AmbientSpawningEnabled = true;
        private float _tick;
        /// <summary>
        /// Refilled each tick and shared by the spawn and cull passes.
        /// </summary>
        private static readonly List<Vector3> _playerPositions = new List<Vector3>();

        private void Awake() { Instance = this; AmbientSpawningEnabled = true; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            _tick -= Time.deltaTime;
            if (_tick > 0f) return;
            // Set to a flat 1 second, so a long frame doesn't queue extra passes.
            _tick = 1f;
            if (TimeManager.Instance == null) return;

            _playerPositions.Clear();
            foreach (var p in NetPlayer.All)
                if (p != null && p.IsLivingOnServer) _playerPositions.Add(p.transform.position);
            if (_playerPositions.Count == 0) return;

            int alive = 0;
            foreach (var z in PaleZombie.All) if (z != null && !z.IsDead) alive++;
            int cap = TimeManager.Instance.PaleCap;

            // Ambient spawning tops the map up towards the cap while it is enabled.
            if (AmbientSpawningEnabled)
            {
                // At most two spawns per tick, and each success counts toward the cap: with cap 10
                // and 9 alive, only one spawns.
                for (int n = 0; n < 2 && alive < cap; n++)
                {
                    var target = _playerPositions[Random.Range(0, _playerPositions.Count)];
                    if (TrySpawnAround(target)) alive++;
                }
            }

            // Outside the 130m band an idle pale is deleted; chasing ones are left alone.
            foreach (var z in PaleZombie.All)
            {
                if (z == null || z.IsDead) continue;
                if (z.IsChasing) continue;
                float nearest = float.MaxValue;
                foreach (var pp in _playerPositions)
                    nearest = Mathf.Min(nearest, (z.transform.position - pp).sqrMagnitude);
                // Squared distances are compared to skip square roots, and the break limits
                // culling to one pale per tick.
                if (nearest > GameConfig.PaleDespawnDistance * GameConfig.PaleDespawnDistance) { Destroy(z.gameObject); break; } // cull pass
            }
        }

        private bool TrySpawnAround(Vector3 center)
        {
            // Tries six random ring points and skips any outside the square playable bounds, in a
            // safe zone, or without a NavMesh point within 5 units.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float a = Random.value * Mathf.PI * 2f;
                float d = Random.Range(GameConfig.PaleSpawnRingMin, GameConfig.PaleSpawnRingMax);
                Vector3 cand = center + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                if (Mathf.Abs(cand.x) > GameConfig.PlayableRadius || Mathf.Abs(cand.z) > GameConfig.PlayableRadius) continue;
                if (WorldGenerator.Instance != null && WorldGenerator.Instance.IsInSafeZone(cand)) continue;
                if (!NavMesh.SamplePosition(cand, out var hit, 5f, NavMesh.AllAreas)) continue;
                PaleZombie.Spawn(hit.position, RollVariant());
                return true;
            }
            return false;
        }

        public static PaleVariant RollVariant()
        {
            // Fresh below 0.22 (22%), Withered up to 0.38 (16%), otherwise Common (62%).
            float r = Random.value;
            if (r < 0.22f) return PaleVariant.Fresh;
            if (r < 0.38f) return PaleVariant.Withered;
            return PaleVariant.Common;
        }

        public void ClearAll()
        {
            // Loops over an array copy rather than over All itself.
            foreach (var z in PaleZombie.All.ToArray()) if (z != null) Destroy(z.gameObject);
        }
    }
}
