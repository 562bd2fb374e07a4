/*
 * Static helpers for a developer panel: they scan Weather.StormOnDay day by day to find upcoming
 * storms, format fractional hours as clock text, and hold fixed item kits. StormForecast reads the
 * current day and hour from TimeManager.Instance and builds one forecast line, falling back to
 * NextStormDay when today has no storm still to come.
 */
namespace MELDENEX
{
    using UnityEngine;

    // Real logic behind the DevPanelUI buttons (no Unity objects).
    public static class DevTools
    {
        // ---- Which storm is coming? (deterministic via Weather.StormOnDay) ----
        public static int NextStormDay(int seed, int fromDay, int horizonDays = 60)
        {
            // Scans days fromDay+1 through fromDay+horizonDays inclusive, so today is never
            // checked, and returns the first storm day found.
            for (int d = fromDay + 1; d <= fromDay + horizonDays; d++)
            {
                if (Weather.StormOnDay(seed, d)) return d;
            }
            return -1; // nothing in horizon
        }

        public static string FmtHour(float h)
        {
            h = Mathf.Repeat(h, 24f);
            // Minutes come from the fractional part, so 13.75 gives 13:45; Repeat wraps 25.5 to
            // 01:30 and -1 to 23:00.
            return string.Format("{0:00}:{1:00}", (int)h, (int)((h % 1f) * 60f));
        }

        // Themed starter loadouts
        public struct Kit
        {
            public string Name;
            public (string, int)[] Items;
        }

        public static readonly Kit[] Kits = new[]
        {
            new Kit { Name = "Builder kit", Items = new[] {
                ("wood_plank", 80), ("nails", 80), ("stone_chunk", 60), ("scrap_metal", 40),
                ("scrap", 40), ("hammer", 1) } },
            new Kit { Name = "Fighter kit", Items = new[] {
                ("spiked_bat", 1), ("pipe_pistol", 1), ("pistol_ammo", 60),
                ("molotov", 5), ("bandage", 6) } },
            new Kit { Name = "Aid kit", Items = new[] {
                ("mre", 6), ("water_bottle", 6), ("medkit", 4), ("bandage", 6) } },
        };

        // Full forecast line for the DevPanelUI clock line
        public static string StormForecast()
        {
            var t = TimeManager.Instance;
            if (t == null) return "";
            int seed = TimeManager.WorldSeedSafe;
            if (Weather.StormOnDay(seed, t.Day))
            {
                float start = Weather.StormStartHour(seed, t.Day);
                float end = start + GameConfig.StormDurationHours;
                if (t.StormActive) return "STORM NOW — until " + FmtHour(end);
                // When today's storm is neither active nor still ahead, control falls through and
                // the search below reports a later day.
                if (t.Hour < start) return "Storm today " + FmtHour(start) + "–" + FmtHour(end);
            }
            int d = NextStormDay(seed, t.Day);
            return d < 0 ? "No storm on the 60-day horizon"
                : $"Next storm: Day {d}, {FmtHour(Weather.StormStartHour(seed, d))}";
        }
    }
}
