/*
 * Keeps a static table of each faction's reputation with the player and decides who is hostile to
 * whom. Reset seeds the defaults, AddRep and MakeHostileToPlayer change the values, and
 * IsHostileToPlayer and AreHostile read them. ToSave and FromSave store the three tracked values
 * as a list in a fixed order.
 */
using System.Collections.Generic;

namespace MELDENEX
{
    // Static rep + hostility matrix (no Unity objects).
    public static class FactionManager
    {
        private static readonly Dictionary<Faction, int> RepWithPlayer = new Dictionary<Faction, int>();

        public static void Reset()
        {
            RepWithPlayer.Clear();
            RepWithPlayer[Faction.Traders] = 0;
            RepWithPlayer[Faction.Holdout] = 0;
            RepWithPlayer[Faction.Bandits] = -100;
        }

        /// <summary>
        /// Factions without an entry read as 0, so this also works before Reset has run.
        /// </summary>
        public static int GetRep(Faction f) => RepWithPlayer.TryGetValue(f, out int r) ? r : 0;

        public static void AddRep(Faction f, int delta)
        {
            if (f == Faction.Player || f == Faction.Pale) return;
            RepWithPlayer[f] = GetRep(f) + delta;
        }

        public static void MakeHostileToPlayer(Faction f) => RepWithPlayer[f] = -100;

        private const int HostileThreshold = -50;

        public static bool IsHostileToPlayer(Faction f)
        {
            if (f == Faction.Pale) return true;
            if (f == Faction.Player) return false;
            // A rep of -50 or lower counts as hostile: Bandits start at -100, and Traders starting
            // at 0 turn hostile after losing 50.
            return GetRep(f) <= HostileThreshold;
        }

        // Who attacks whom regardless of the player (Pale hunts all).
        public static bool AreHostile(Faction a, Faction b)
        {
            if (a == b) return false;
            if (a == Faction.Pale || b == Faction.Pale) return true;
            if (a == Faction.Player) return IsHostileToPlayer(b);
            if (b == Faction.Player) return IsHostileToPlayer(a);
            // Two factions that are neither Player nor Pale fight only if one of them is Bandits,
            // so Traders and Holdout never fight each other.
            return a == Faction.Bandits || b == Faction.Bandits; // bandits vs everyone else
        }

        // Save/load block (fixed order: Traders, Holdout, Bandits).
        public static List<int> ToSave() => new List<int>
        {
            GetRep(Faction.Traders), GetRep(Faction.Holdout), GetRep(Faction.Bandits),
        };

        public static void FromSave(List<int> data)
        {
            // Reset runs first, so a null or short list leaves the defaults in place.
            Reset(); // defaults ensure missing/old blocks are safe
            if (data == null || data.Count < 3) return;
            RepWithPlayer[Faction.Traders] = data[0];
            RepWithPlayer[Faction.Holdout] = data[1];
            RepWithPlayer[Faction.Bandits] = data[2];
        }
    }
}
