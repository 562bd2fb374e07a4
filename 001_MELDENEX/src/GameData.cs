/*
 * Holds static game data lookups: per-material tables for placed cells, the named NPC cast, the
 * crafting recipes and a serializable item stack. Material queries take either a packed cell
 * value, whose sheet flag and material come from Cell, or an explicit class and material. Those
 * queries index parallel arrays whose slot 0 is an unused placeholder. The NPC and recipe tables
 * are built lazily on first access and then reused, so callers never construct them. Cost queries
 * return Ingredient arrays, and CostArrayText turns them into display text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Per-material tables for placed cells: weight, damage capacity, glue, diagonal, vertical cost, integrity,
    /// build cost, salvage, damage scaling, repair, fire and weathering. Tables are indexed by material; index 0 is unused.
    /// </summary>
    public static class MaterialDatabase
    {
        /// <summary>
        /// Divisor used by RepairAmount; raising it makes each swing restore less, e.g. 4 would
        /// give 30 per swing for a material with 120 integrity.
        /// </summary>
        const int RepairSwingsFromZero = 2;

        /// <summary>
        /// Every table here has eight slots, one per material index 0 to 7, and they must keep that
        /// length and order. The ushort accessors index them with no bounds check, so a cell whose
        /// material index is 8 or more throws IndexOutOfRangeException.
        /// </summary>
        static readonly int[] BlockWeight    = { 0, 2, 3, 8, 10, 4, 9, 3 };
        static readonly int[] SheetWeight    = { 0, 1, 2, 4, 5, 2, 5, 2 };
        /// <summary>
        /// Sheet capacity is 40 percent of block capacity for every material, e.g. 60 becomes 24
        /// and 400 becomes 160.
        /// </summary>
        static readonly int[] BlockCapacity  = { 0, 60, 90, 200, 280, 120, 400, 70 };
        static readonly int[] SheetCapacity  = { 0, 24, 36, 80, 112, 48, 160, 28 };
        /// <summary>
        /// Sheets get higher glue and diagonal values than blocks of the same material, e.g. glue
        /// 30 against 38 and diagonal 10 against 13 at index 1.
        /// </summary>
        static readonly int[] BlockGlue      = { 0, 30, 26, 46, 56, 22, 16, 40 };
        static readonly int[] SheetGlue      = { 0, 38, 33, 58, 70, 28, 20, 50 };
        /// <summary>
        /// Vertical cost has no sheet variant, so VertCost returns the same value for both cell
        /// classes.
        /// </summary>
        static readonly int[] VerticalCost   = { 0, 2, 2, 1, 1, 1, 1, 2 };
        static readonly int[] BlockDiagonal  = { 0, 10, 9, 14, 17, 8, 5, 12 };
        static readonly int[] SheetDiagonal  = { 0, 13, 11, 17, 21, 10, 6, 15 };
        /// <summary>
        /// Integrity also depends only on material; RepairAmount derives its per-swing amount from
        /// it.
        /// </summary>
        static readonly int[] MaxIntegrityTable = { 0, 120, 200, 400, 560, 300, 800, 160 };
        /// <summary>
        /// CostOf checks its index only against BlockCost.Length, so SheetCost must keep the same
        /// eight slots.
        /// </summary>
        static readonly Ingredient[][] BlockCost =
        {
            null,
            new[]{new Ingredient("wood_plank",2)},
            new[]{new Ingredient("wood_plank",2), new Ingredient("nails",2)},
            new[]{new Ingredient("stone_chunk",3)},
            new[]{new Ingredient("stone_chunk",3), new Ingredient("scrap",2)},
            new[]{new Ingredient("scrap_metal",2), new Ingredient("nails",1)},
            new[]{new Ingredient("scrap_metal",4)},
            new[]{new Ingredient("scrap",3)}
        };
        /// <summary>
        /// Each sheet recipe uses the same items as the block recipe for that material, in equal or
        /// smaller counts.
        /// </summary>
        static readonly Ingredient[][] SheetCost =
        {
            null,
            new[]{new Ingredient("wood_plank",1)},
            new[]{new Ingredient("wood_plank",1), new Ingredient("nails",1)},
            new[]{new Ingredient("stone_chunk",2)},
            new[]{new Ingredient("stone_chunk",2), new Ingredient("scrap",1)},
            new[]{new Ingredient("scrap_metal",1), new Ingredient("nails",1)},
            new[]{new Ingredient("scrap_metal",2)},
            new[]{new Ingredient("scrap",2)}
        };

        /// <summary>What demolition yields.</summary>
        static readonly string[] SalvageItem =
        {
            null, "wood_plank", "wood_plank", "stone_chunk", "stone_chunk", "scrap_metal", "scrap_metal", "scrap"
        };
        /// <summary>
        /// SalvageCountOf returns 0 outside 1 to 7, matching SalvageOf's null, so an unknown
        /// material yields neither an item nor a count.
        /// </summary>
        static readonly int[] SalvageCount = { 0, 1, 1, 2, 2, 1, 2, 2 };

        /// <summary>
        /// Percent a hit's base damage is scaled by against each material, indexed [damageType][material].
        /// </summary>
        static readonly int[][] DamageMatrix =
        {
            new[] { 0, 100, 90, 70, 40, 60, 25, 110 },
            new[] { 0, 120, 100, 40, 30, 50, 20, 120 },
            new[] { 0, 70, 60, 45, 35, 65, 30, 90 },
            new[] { 0, 130, 120, 100, 60, 110, 50, 140 },
            new[] { 0, 150, 130, 15, 10, 40, 20, 120 }
        };

        /// <summary>The material ONE repair swing consumes.</summary>
        static readonly string[] RepairItem =
        {
            null, "wood_plank", "wood_plank", "stone_chunk", "stone_chunk", "scrap_metal", "scrap_metal", "scrap"
        };

        /// <summary>Whether the material burns, and for how many ticks once lit.</summary>
        static readonly bool[] FlammableTable = { false, true, true, false, false, false, false, true };
        /// <summary>
        /// Non-flammable materials carry 0 fuel, and BurnFuelTicks also returns 0 for index 0 or
        /// out of range.
        /// </summary>
        static readonly int[] BurnFuelTable = { 0, 6, 8, 0, 0, 0, 0, 5 };

        /// <summary>Daily weathering chance in percent.</summary>
        static readonly int[] WeatherDailyPct = { 0, 6, 4, 1, 1, 2, 0, 8 };
        /// <summary>The next material on the upgrade ladder; Terrain marks the top.</summary>
        static readonly CellMaterial[] UpgradeTarget =
        {
            CellMaterial.Terrain, CellMaterial.WoodHard, CellMaterial.Stone, CellMaterial.Concrete, CellMaterial.MetalHeavy, CellMaterial.MetalHeavy, CellMaterial.Terrain, CellMaterial.MetalLight
        };

        /// <summary>
        /// The block or sheet table is chosen by Cell.IsSheet, e.g. a block cell of material index
        /// 4 weighs 10 and a sheet of the same material weighs 5.
        /// </summary>
        public static int Weight(ushort c) => Cell.IsSheet(c) ? SheetWeight[MatIdx(c)] : BlockWeight[MatIdx(c)];
        public static int Capacity(ushort c) => Cell.IsSheet(c) ? SheetCapacity[MatIdx(c)] : BlockCapacity[MatIdx(c)];
        public static int Glue(ushort c) => Cell.IsSheet(c) ? SheetGlue[MatIdx(c)] : BlockGlue[MatIdx(c)];
        public static int Diagonal(ushort c) => Cell.IsSheet(c) ? SheetDiagonal[MatIdx(c)] : BlockDiagonal[MatIdx(c)];
        public static int VertCost(ushort c) => VerticalCost[MatIdx(c)];
        public static int MaxIntegrity(ushort c) => MaxIntegrityTable[MatIdx(c)];
        /// <summary>
        /// These overloads need no packed cell; they index the tables directly by enum value, again
        /// with no bounds check.
        /// </summary>
        public static int Glue(CellClass cls, CellMaterial m) => cls == CellClass.Sheet ? SheetGlue[(int)m] : BlockGlue[(int)m];
        public static int Diagonal(CellClass cls, CellMaterial m) => cls == CellClass.Sheet ? SheetDiagonal[(int)m] : BlockDiagonal[(int)m];
        public static int VertCost(CellMaterial m) => VerticalCost[(int)m];
        static int MatIdx(ushort c) => (byte)Cell.Mat(c);

        /// <summary>
        /// Build cost of material `m` on a cell of `cls`, or null for an unknown material.
        /// </summary>
        public static Ingredient[] CostOf(CellClass cls, CellMaterial m)
        {
            int i = (int)m;
            // Index 0 and anything at or past the table length give null, e.g. CostOf for a sheet
            // of index 3 returns 2 stone_chunk, while index 8 returns null.
            if (i <= 0 || i >= BlockCost.Length) return null;
            return cls == CellClass.Sheet ? SheetCost[i] : BlockCost[i];
        }

        /// <summary>What demolishing a build of this material gives back.</summary>
        public static string SalvageOf(CellMaterial m)
        {
            int i = (int)m;
            return i > 0 && i < SalvageItem.Length ? SalvageItem[i] : null;
        }
        public static int SalvageCountOf(CellMaterial m)
        {
            int i = (int)m;
            return i > 0 && i < SalvageCount.Length ? SalvageCount[i] : 0;
        }
        public static int DamageMultiplierPercent(DamageType type, CellMaterial m)
        {
            // Each index is checked against its own row, so an unknown damage type or material
            // gives 0 percent and ScaledDamage then returns 0. Material 0 passes the check but
            // holds 0 in every row.
            int ti = (int)type, mi = (int)m;
            return ti >= 0 && ti < DamageMatrix.Length && mi >= 0 && mi < DamageMatrix[ti].Length ? DamageMatrix[ti][mi] : 0;
        }

        /// <summary>The hit's base damage TIMES the material's matrix percent. Floors at zero.</summary>
        public static int ScaledDamage(float baseDamage, DamageType type, CellMaterial m)
        {
            int mult = DamageMultiplierPercent(type, m);
            // The product is truncated to int before dividing, e.g. base 25 of type 0 on material
            // index 4 gives 25 × 40 = 1000, then 1000 / 100 = 10; base 2.5 on index 1 gives 250 /
            // 100 = 2.
            int v = (int)(baseDamage * mult) / 100;
            return v < 0 ? 0 : v;
        }

        /// <summary>What ONE repair swing consumes, or null when the material has no repair recipe.</summary>
        public static Ingredient? RepairCostOf(CellMaterial m)
        {
            int i = (int)m;
            // The item list matches SalvageItem slot for slot, but the count is always 1; indexes
            // 1 to 7 all have an item, so null comes only for index 0 or out of range.
            return i > 0 && i < RepairItem.Length && RepairItem[i] != null ? (Ingredient?)new Ingredient(RepairItem[i], 1) : null;
        }

        /// <summary>Structural damage one swing repairs: half the material's integrity, so two swings restore a cell from zero.</summary>
        public static int RepairAmount(ushort cell)
        {
            // E.g. integrity 120 gives 60 per swing, and 800 gives 400.
            int hp = MaxIntegrity(cell) / RepairSwingsFromZero;
            // Material index 0 has integrity 0, so the division yields 0; the floor of 1 keeps
            // every swing restoring something.
            return hp < 1 ? 1 : hp;
        }

        /// <summary>The next material up, or null at the top of the ladder.</summary>
        public static CellMaterial? UpgradeTargetOf(CellMaterial m)
        {
            // Trace through the table: index 1 leads to WoodHard, indexes 4 and 5 both lead to
            // MetalHeavy, and index 7 leads to MetalLight.
            int i = (int)m;
            if (i <= 0 || i >= UpgradeTarget.Length) return null;
            CellMaterial t = UpgradeTarget[i];
            // Terrain in the upgrade table means there is no next step. Index 0 maps to Terrain,
            // and MetalHeavy (index 6) sits at the top.
            return t == CellMaterial.Terrain ? (CellMaterial?)null : t;
        }

        /// <summary>What turns a `from` build into `to` on the same cell: the DIFFERENCE of the two costs, null when `to` has no cost.</summary>
        public static Ingredient[] UpgradeCost(CellClass cls, CellMaterial from, CellMaterial to)
        {
            // A null target cost, for index 0 or an unknown target, ends early; an unknown source
            // only means nothing is credited, so the full target cost comes back.
            Ingredient[] toCost = CostOf(cls, to);
            if (toCost == null) return null;
            Ingredient[] fromCost = CostOf(cls, from);
            var rest = new List<Ingredient>(toCost.Length);
            foreach (var ing in toCost)
            {
                // Only the first matching source ingredient is credited, and source items absent
                // from the target are not refunded. E.g. block index 1 (2 wood_plank) to index 2
                // (2 wood_plank, 2 nails) leaves 2 nails.
                int have = 0;
                if (fromCost != null)
                    foreach (var f in fromCost)
                        if (f.itemId == ing.itemId) { have = f.count; break; }
                int need = ing.count - have;
                // Covered ingredients are dropped, so a fully covered upgrade returns an empty
                // array rather than null, which CostArrayText shows as free.
                if (need > 0) rest.Add(new Ingredient(ing.itemId, need));
            }
            return rest.ToArray();
        }

        /// <summary>
        /// Out-of-range materials count as non-flammable instead of throwing.
        /// </summary>
        public static bool Flammable(CellMaterial m) { int i = (int)m; return i > 0 && i < FlammableTable.Length && FlammableTable[i]; }
        public static bool Flammable(ushort c) => Flammable(Cell.Mat(c));
        public static int BurnFuelTicks(ushort c) { int i = MatIdx(c); return i > 0 && i < BurnFuelTable.Length ? BurnFuelTable[i] : 0; }
        /// <summary>
        /// Out of range gives 0 percent, the same value index 6 holds in the table.
        /// </summary>
        public static int WeatherDailyPercent(CellMaterial m) { int i = (int)m; return i > 0 && i < WeatherDailyPct.Length ? WeatherDailyPct[i] : 0; }

        public static string CostText(CellClass cls, CellMaterial m) => CostArrayText(CostOf(cls, m));
        public static string CostArrayText(Ingredient[] cost)
        {
            // A null cost (unknown material) and an empty one (fully covered upgrade) both read as
            // free.
            if (cost == null || cost.Length == 0) return "free";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < cost.Length; i++)
            {
                if (i > 0) sb.Append(" + ");
                // Uses the item's display name when ItemDatabase knows the id, otherwise the raw
                // id; each part is count, space, name, joined by " + ".
                ItemDef d = ItemDatabase.Get(cost[i].itemId);
                sb.Append(cost[i].count).Append(' ').Append(d != null ? d.Name : cost[i].itemId);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Plain data for one catalog NPC. NpcCatalog fills each entry once and hands out that same
    /// instance on every lookup, so changes to it are seen by all callers.
    /// </summary>
    public class NpcCatalogEntry
    {
        public string Id;
        public string DisplayName;
        public string DialogueTreeId;
        public Color BodyColor;
        public Color HeadColor;
        public Color LabelColor;
        public bool Bandana;
        public bool Recruitable;
        /// <summary>
        /// Left null on every entry except the one with id "maria".
        /// </summary>
        public string BodyModel;
    }

    /// <summary>
    /// The named cast: display name, dialogue tree, colors and body model per NPC id. Only Dev is recruitable;
    /// bandits wear a bandana and have no dialogue.
    /// </summary>
    public static class NpcCatalog
    {
        /// <summary>
        /// Null until the first Get, after which EnsureBuilt has filled it.
        /// </summary>
        static Dictionary<string, NpcCatalogEntry> _entries;

        public static NpcCatalogEntry Get(string id)
        {
            EnsureBuilt();
            // A null or unknown id returns null instead of throwing.
            return id != null && _entries.TryGetValue(id, out var e) ? e : null;
        }

        static void EnsureBuilt()
        {
            if (_entries != null) return;
            _entries = new Dictionary<string, NpcCatalogEntry>();
            // Lookups go by Id, not DisplayName, so this entry is found under its id even though
            // its display name differs.
            Add(new NpcCatalogEntry { Id = "maria", DisplayName = "Petra", DialogueTreeId = "maria",
                BodyColor = new Color(0.25f, 0.40f, 0.50f), HeadColor = new Color(0.78f, 0.62f, 0.50f),
                LabelColor = new Color(0.60f, 0.85f, 0.90f), BodyModel = "npc_trader" });
            Add(new NpcCatalogEntry { Id = "dev", DisplayName = "Dev", DialogueTreeId = "dev", BodyColor = new Color(0.30f, 0.45f, 0.30f), HeadColor = new Color(0.78f, 0.62f, 0.50f), LabelColor = new Color(0.65f, 0.90f, 0.65f), Recruitable = true });
            // Both bandit ids come from one template, each getting its own entry with identical
            // values.
            Add(Bandit("bandit1"));
            Add(Bandit("bandit2"));
        }

        static NpcCatalogEntry Bandit(string id) => new NpcCatalogEntry
        {
            Id = id, DisplayName = "Bandit", DialogueTreeId = null,
            BodyColor = new Color(0.45f, 0.30f, 0.28f), HeadColor = new Color(0.72f, 0.58f, 0.48f),
            LabelColor = new Color(1f, 0.40f, 0.35f), Bandana = true
        };

        /// <summary>
        /// Assigns by key, so a repeated Id replaces the earlier entry instead of throwing as
        /// Dictionary.Add would.
        /// </summary>
        static void Add(NpcCatalogEntry e) => _entries[e.Id] = e;
    }

    /// <summary>
    /// OutputCount is how many items one craft yields, e.g. r_nails turns 1 scrap_metal into 4
    /// nails.
    /// </summary>
    public class Recipe
    {
        public string Id;
        public string OutputItemId;
        public Ingredient[] Ingredients;
        public int OutputCount = 1;
        public CraftStation Station = CraftStation.None;
    }

    /// <summary>The built-in crafting recipes, built on first access.</summary>
    public static class RecipeDatabase
    {
        static List<Recipe> _recipes;

        public static IReadOnlyList<Recipe> All
        {
            // The first read builds the list and later reads return that same list, so indexes
            // from IndexOf stay valid between calls.
            get { if (_recipes == null) Build(); return _recipes; }
        }

        /// <summary>
        /// Returns null for any index outside the list, including the -1 that IndexOf gives for a
        /// miss.
        /// </summary>
        public static Recipe At(int index) => index >= 0 && index < All.Count ? All[index] : null;
        public static int IndexOf(Recipe recipe)
        {
            var all = All;
            // Compares references, so only a Recipe instance taken from this list matches; a
            // separate object with equal fields returns -1.
            for (int i = 0; i < all.Count; i++) if (all[i] == recipe) return i;
            return -1;
        }

        static void Build()
        {
            // Recipes without a Station craft from the inventory; the rest need their station.
            _recipes = new List<Recipe>
            {
                new Recipe { Id = "r_bandage", OutputItemId = "bandage",
                    Ingredients = new[] { new Ingredient("cloth", 2) } },
                new Recipe { Id = "r_torch", OutputItemId = "torch",
                    Ingredients = new[] { new Ingredient("wood_plank", 1), new Ingredient("cloth", 1) } },
                new Recipe { Id = "r_spiked_bat", OutputItemId = "spiked_bat",
                    Ingredients = new[] { new Ingredient("baseball_bat", 1), new Ingredient("nails", 4), new Ingredient("duct_tape", 1) } },
                new Recipe { Id = "r_purify", OutputItemId = "water_bottle", Station = CraftStation.Campfire,
                    Ingredients = new[] { new Ingredient("dirty_water", 1) } },
                new Recipe { Id = "r_nails", OutputItemId = "nails", OutputCount = 4, Station = CraftStation.Workbench,
                    Ingredients = new[] { new Ingredient("scrap_metal", 1) } },
                new Recipe { Id = "r_pipe_pistol", OutputItemId = "pipe_pistol", Station = CraftStation.Workbench,
                    Ingredients = new[] { new Ingredient("pipe", 2), new Ingredient("scrap_metal", 1), new Ingredient("duct_tape", 1) } },
                new Recipe { Id = "r_ammo", OutputItemId = "pistol_ammo", OutputCount = 4, Station = CraftStation.Workbench,
                    Ingredients = new[] { new Ingredient("scrap_metal", 1), new Ingredient("gunpowder", 1) } },
                new Recipe { Id = "r_medkit", OutputItemId = "medkit", Station = CraftStation.Workbench,
                    Ingredients = new[] { new Ingredient("bandage", 2), new Ingredient("duct_tape", 1) } },
                new Recipe { Id = "r_molotov", OutputItemId = "molotov", Station = CraftStation.Campfire,
                    Ingredients = new[] { new Ingredient("cloth", 2), new Ingredient("gunpowder", 1), new Ingredient("scrap", 1) } },
            };
        }
    }

    /// <summary>
    /// Mutable pair of item id and count; Serializable with public fields so Unity can serialize it
    /// inside other objects.
    /// </summary>
    [Serializable]
    public class ItemStack
    {
        public string itemId;
        public int count;
        public ItemStack(string id, int c) { itemId = id; count = c; }
    }
}
