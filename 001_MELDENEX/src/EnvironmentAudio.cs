/*
 * Plays two ambient procedural sounds from per-frame countdown timers. A fire crackle plays every
 * 1.6 s at the nearest burning cell within 24 m of the main camera. A wind gust plays at a random
 * interval, but only while TimeManager reports a storm. FindNearestBurning walks the chunks of
 * GridSystem's grid, skips those that are empty or far away, and checks all 4096 cells of each
 * remaining chunk.
 */
namespace MELDENEX
{
    using UnityEngine;

    // Chunked procedural audio: fire crackle within 24 m, gusts during storm.
    public class EnvironmentAudio : MonoBehaviour
    {
        private const float CrackleInterval = 1.6f;
        private const float CrackleRange = 24f;
        private const float GustIntervalMin = 2.2f;
        private const float GustIntervalMax = 4.5f;

        private float _crackleTimer;
        private float _gustTimer;

        private void Update()
        {
            if (Net.Headless) return;
            var cam = Camera.main;
            if (cam == null) return;

            _crackleTimer -= Time.deltaTime;
            if (_crackleTimer <= 0f)
            {
                _crackleTimer = CrackleInterval;
                // Volume is 1.2 minus dist/24, clamped to 0..1: full volume up to 4.8 m, 0.7 at 12
                // m and 0.2 at 24 m.
                if (FindNearestBurning(cam.transform.position, out var origin, out float dist))
                    ProceduralAudio.Play(Sfx.FireCrackle, origin,
                        Mathf.Clamp01(1.2f - dist / CrackleRange));
            }

            _gustTimer -= Time.deltaTime;
            if (_gustTimer <= 0f)
            {
                _gustTimer = Random.Range(GustIntervalMin, GustIntervalMax);
                bool storm = TimeManager.Instance != null && TimeManager.Instance.StormActive;
                if (storm)
                {
                    // The gust sits 6 m from the camera horizontally, in a random compass
                    // direction, and is raised 3 m.
                    var offset = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 6f;
                    ProceduralAudio.Play(Sfx.WindGust, cam.transform.position + offset + Vector3.up * 3f, 0.8f);
                }
            }
        }

        private bool FindNearestBurning(Vector3 pos, out Vector3 at, out float dist)
        {
            at = default;
            dist = float.MaxValue;
            var gs = GridSystem.Instance;
            if (gs == null) return false;

            foreach (var kv in gs.Grid.Chunks)
            {
                var c = kv.Value;
                if (c.NonAir == 0) continue;
                CellGrid.UnKey(kv.Key, out int cx, out int cy, out int cz);
                var chunkCenter = new Vector3(cx * 16 + 8, cy * 16 + 8, cz * 16 + 8);
                // Skips chunks whose centre is more than 38 m away; the extra 14 m covers the
                // centre-to-corner distance of a 16 m chunk, which is about 13.9 m.
                if ((chunkCenter - pos).sqrMagnitude > (CrackleRange + 14f) * (CrackleRange + 14f))
                    continue;
                for (int i = 0; i < 4096; i++)
                {
                    ushort cell = c.Get(i);
                    if (!Cell.IsBurning(cell)) continue;
                    // The cell index packs x in bits 0-3, z in bits 4-7 and y in bits 8-11; for
                    // example, 291 gives x 3, z 2, y 1.
                    int lx = i & 15, lz = (i >> 4) & 15, ly = (i >> 8) & 15;
                    var wp = new Vector3(cx * 16 + lx + 0.5f, cy * 16 + ly + 0.5f,
                        cz * 16 + lz + 0.5f);
                    float dd = Vector3.Distance(wp, pos);
                    if (dd < dist) { dist = dd; at = wp; }
                }
            }
            // Returns false when nothing burns within range; dist stays float.MaxValue if no
            // burning cell was seen.
            return dist <= CrackleRange;
        }
    }
}
