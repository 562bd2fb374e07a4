/*
 * Rolls weighted random loot from named tables that the static constructor fills. Roll first picks
 * a stack count, then for each stack walks the table subtracting weights until one entry claims
 * the random number. That entry's count is drawn from its own inclusive range.
 */
using System;
using System.Collections.Generic;

namespace MELDENEX
{
    // Weighted loot rolls for containers. Ids match ItemDatabase.
    public static class LootTables
    {
        /// <summary>
        /// Min and Max are both inclusive when rolled.
        /// </summary>
        public class Entry { public string ItemId; public int Weight; public int Min = 1; public int Max = 1; public Entry(string id,int weight,int min=1,int max=1){ItemId=id;Weight=weight;Min=min;Max=max;} }

        /// <summary>
        /// Assigned once in the static constructor, before any Roll call.
        /// </summary>
        static readonly Dictionary<string, List<Entry>> Tables;

        public static List<Ingredient> Roll(string tableId, System.Random rng, int minStacks=1, int maxStacks=3)
        {
            var result = new List<Ingredient>();
            // An unknown table id yields an empty list, not an error.
            if (!Tables.TryGetValue(tableId, out var table)) return result;
            // Random.Next excludes its upper bound, so the +1 makes maxStacks reachable; the
            // defaults give 1 to 3 stacks.
            int stacks = rng.Next(minStacks, maxStacks+1);
            int total = 0; foreach (var e in table) total += e.Weight;
            for (int i=0;i<stacks;i++)
            {
                // For kitchen, total is 100; r = 40 passes canned_beans (40-35=5, still not
                // negative) and lands on dirty_water (5-20=-15).
                int r = rng.Next(total);
                foreach (var e in table)
                {
                    r -= e.Weight; if (r >= 0) continue;
                    // Stacks are not merged, so the same item can appear several times in the
                    // result.
                    result.Add(new Ingredient(e.ItemId, rng.Next(e.Min, e.Max+1))); break;
                }
            }
            return result;
        }

        static LootTables()
        {
            // Every table's weights add up to 100, so each weight reads as a percent chance per
            // stack.
            Tables = new Dictionary<string, List<Entry>>
            {
                ["kitchen"] = new List<Entry>{ new Entry("canned_beans",35,1,2), new Entry("dirty_water",20,1,2), new Entry("water_bottle",12,1,1), new Entry("cloth",12,1,2), new Entry("scrap",21,2,6) },
                ["bedroom"] = new List<Entry>{ new Entry("cloth",34,1,3), new Entry("scrap",26,2,5), new Entry("bandage",12,1,1), new Entry("canned_beans",10,1,1), new Entry("duct_tape",8,1,1), new Entry("dirty_water",10,1,1) },
                ["medical"] = new List<Entry>{ new Entry("bandage",40,1,2), new Entry("cloth",22,1,2), new Entry("medkit",8,1,1), new Entry("duct_tape",12,1,1), new Entry("water_bottle",18,1,1) },
                ["garage"]  = new List<Entry>{ new Entry("nails",24,4,10), new Entry("scrap_metal",24,1,3), new Entry("pipe",14,1,2), new Entry("duct_tape",10,1,1), new Entry("wood_plank",18,1,3), new Entry("gunpowder",10,1,2) },
                ["military"]= new List<Entry>{ new Entry("pistol_ammo",28,3,8), new Entry("gunpowder",20,1,3), new Entry("mre",24,1,2), new Entry("medkit",10,1,1), new Entry("scrap_metal",18,1,3) },
                ["stash"]   = new List<Entry>{ new Entry("pistol_ammo",22,2,6), new Entry("canned_beans",22,1,3), new Entry("scrap",26,4,10), new Entry("gunpowder",12,1,2), new Entry("bandage",18,1,2) },
            };
        }
    }
}
