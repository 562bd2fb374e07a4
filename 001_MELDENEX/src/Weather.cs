using UnityEngine;

namespace MELDENEX
{
    // Weather is a pure function of (seed, day, hour) — every client and the server derive the same sky with
    // no sync. Storms are RARE (about a quarter of days) so each one is a real event.
    public static class Weather
    {
        public static bool StormOnDay(int seed, int day)
        {
            if (day < 1) return false;
            // Hash % 100 below 25 makes roughly a quarter of days stormy, and days before 1 never
            // are.
            return Hash(seed, day) % 100u < GameConfig.StormDayPercent;
        }

        /// <summary>Hour the storm breaks on a stormy day (during daylight).</summary>
        public static float StormStartHour(int seed, int day)
        {
            // Hash % 90 gives 0..89 tenths of an hour, so the start is 9.0 to 17.9, e.g. 42 gives
            // 13.2, and a storm never begins after 17.9.
            return 9f + (float)(Hash(seed, day * 7 + 3) % 90u) / 10f;    // 9:00 .. 18:00
        }

        public static bool StormActive(int seed, int day, float hour)
        {
            if (!StormOnDay(seed, day)) return false;
            float start = StormStartHour(seed, day);
            // A storm lasts three hours from its start, and the end hour itself is already clear.
            return hour >= start && hour < start + GameConfig.StormDurationHours;
        }

        /// <summary>The day's overcast — rain or fair. Every client picks the same number for the same world.</summary>
        public static float OvercastOn(int seed, int day)
        {
            return StormOnDay(seed, day) ? 1f : FairCover(seed, day);
        }

        // How much of the sky a fair day covers. Most days are bright; some are heavy and flat.
        private static float FairCover(int seed, int day)
        {
            if (day < 1) return GameConfig.OvercastBase;
            // Two draws averaged and squared tilts toward clear days — most days are bright and only some
            // close in.
            float a = (float)(Hash(seed, day * 13 + 5) % 1000u) / 999f;
            float b = (float)(Hash(seed, day * 29 + 11) % 1000u) / 999f;
            float u = (a + b) * 0.5f;
            // Squaring the averaged draw pushes cover low, e.g. u = 0.5 gives 0.25 and cover 0.06
            // + 0.44 * 0.25 = 0.17.
            return Mathf.Lerp(GameConfig.OvercastBase, GameConfig.OvercastFairMax, u * u);
        }

        /// <summary>
        /// How overcast the sky is right now, 0 clear .. 1 full cover. CLOUDINESS IS NOT PRECIPITATION — a
        /// fair day has cover too; it just stays dry.
        /// </summary>
        public static float CoverAt(int seed, int day, float hour)
        {
            if (!StormOnDay(seed, day)) return FairCover(seed, day);
            // The front ARRIVES — the sky thickens for two and a half hours before it breaks — and CLEARS after.
            float s = StormStartHour(seed, day), e = s + GameConfig.StormDurationHours;
            float fair = FairCover(seed, day);
            // The ramp starts 2.5 hours before the storm, e.g. with start 12 cover climbs from
            // fair at 9.5 to 0.95 at 12.
            if (hour < s) return Mathf.Lerp(fair, 0.95f, Mathf.Clamp01((hour - (s - GameConfig.StormCloudLeadHours)) / GameConfig.StormCloudLeadHours));
            if (hour < e) return 0.95f;
            // After the storm, cover returns to the fair value over two hours and then stays
            // there.
            return Mathf.Lerp(0.95f, fair, Mathf.Clamp01((hour - e) / GameConfig.StormCloudTailHours));
        }

        private static uint Hash(int seed, int n)
        {
            unchecked
            {
                // This is FNV-1a style mixing, and unchecked lets the multiplies wrap, so the same
                // inputs give the same value on every machine.
                uint h = 2166136261u;
                h = (h ^ (uint)seed) * 16777619u;
                h = (h ^ (uint)n) * 16777619u;
                h = (h ^ (h >> 13)) * 16777619u;
                return h ^ (h >> 16);
            }
        }
    }
}
