/*
 * Defines every item once, in a dictionary keyed by id that is filled lazily on first access.
 * Entries fall into three groups: crafting materials, consumables, and weapons or tools.
 * Consumables set restore amounts, which make ItemDef.IsConsumable true. Weapons and tools attach
 * WeaponStats, and those flags and damage types separate melee, ranged, thrown, torch and hammer
 * use. Get logs and returns null for a null or unknown id. Has answers the same question without
 * logging. The ids here are the ones that build costs and loot tables refer to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// All item definitions.
    /// </summary>
    public static class ItemDatabase
    {
        /// <summary>
        /// Id-to-definition map; null until EnsureBuilt fills it.
        /// </summary>
        static Dictionary<string, ItemDef> _items;

        /// <summary>
        /// Returns the dictionary's Values view, whose enumeration order Dictionary does not
        /// promise to match insertion order.
        /// </summary>
        public static IEnumerable<ItemDef> All { get { EnsureBuilt(); return _items.Values; } }

        public static ItemDef Get(string id)
        {
            EnsureBuilt();
            // A null id is checked before TryGetValue, which throws on null keys; failures log and
            // return null.
            if (id != null && _items.TryGetValue(id, out var d)) return d;
            Debug.LogError($"[ItemDatabase] Unknown item id '{id}'");
            return null;
        }

        /// <summary>
        /// Silent existence check, for callers where a missing id is expected rather than an error.
        /// </summary>
        public static bool Has(string id) { EnsureBuilt(); return id != null && _items.ContainsKey(id); }

        static void EnsureBuilt()
        {
            // Build once; every later call returns here.
            if (_items != null) return;
            _items = new Dictionary<string, ItemDef>();

            // Local helper; a repeated Id would silently replace the earlier definition.
            void Add(ItemDef def) => _items[def.Id] = def;

            // ---------------- MATERIALS ----------------
            Add(new ItemDef { Id = "scrap",      Name = "Scrap",           Desc = "Odds and ends. The closest thing to money left.",
                Category = ItemCategory.Material, MaxStack = 500, ScrapValue = 1,
                IconCode = "SCR", IconColor = new Color(.65f,.60f,.50f) });
            // Planks appear in almost every build cost and in the garage loot table.
            Add(new ItemDef { Id = "wood_plank", Name = "Salvaged Plank",  Desc = "Pried from something that used to matter.",
                Category = ItemCategory.Material, MaxStack = 100, ScrapValue = 2,
                IconCode = "PLK", IconColor = new Color(.55f,.38f,.20f) });
            // Used in door and workbench build costs and dropped by garage and military loot.
            Add(new ItemDef { Id = "scrap_metal",Name = "Scrap Metal",     Desc = "Rusty but honest.",
                Category = ItemCategory.Material, MaxStack = 100, ScrapValue = 3,
                IconCode = "MTL", IconColor = new Color(.45f,.47f,.50f) });
            // Stacks to 200, higher than most materials, matching loot rolls of 4 to 10 at a time.
            Add(new ItemDef { Id = "nails",      Name = "Nails",           Desc = "Civilization, in its smallest unit.",
                Category = ItemCategory.Material, MaxStack = 200, ScrapValue = 1,
                IconCode = "NLS", IconColor = new Color(.75f,.75f,.78f) });
            // Needed for the bed and satchel charge and common in bedroom loot.
            Add(new ItemDef { Id = "cloth",      Name = "Cloth",           Desc = "Curtains, shirts, flags. All the same now.",
                Category = ItemCategory.Material, MaxStack = 100, ScrapValue = 2,
                IconCode = "CLT", IconColor = new Color(.80f,.72f,.55f) });
            // Stack size 20 is the same as ItemDef's default, set explicitly here.
            Add(new ItemDef { Id = "duct_tape",  Name = "Duct Tape",       Desc = "The old world's one true religion.",
                Category = ItemCategory.Material, MaxStack = 20,  ScrapValue = 4,
                IconCode = "TPE", IconColor = new Color(.70f,.70f,.72f) });
            // Only the campfire cost uses stone among the pieces listed.
            Add(new ItemDef { Id = "stone_chunk",Name = "Stone",           Desc = "Heavy. Reliable. Doesn't burn.",
                Category = ItemCategory.Material, MaxStack = 100, ScrapValue = 1,
                IconCode = "STN", IconColor = new Color(.50f,.50f,.48f) });
            // Small stack of 20, like duct tape; garage loot yields 1 or 2.
            Add(new ItemDef { Id = "pipe",       Name = "Metal Pipe",      Desc = "Plumbing, weaponry — a matter of perspective.",
                Category = ItemCategory.Material, MaxStack = 20,  ScrapValue = 3,
                IconCode = "PIP", IconColor = new Color(.40f,.42f,.46f) });
            // Highest material ScrapValue at 6; consumed by the satchel charge and found in
            // garage, military and stash loot.
            Add(new ItemDef { Id = "gunpowder",  Name = "Gunpowder",       Desc = "Scraped from shells and firework corpses.",
                Category = ItemCategory.Material, MaxStack = 50,  ScrapValue = 6,
                IconCode = "GPW", IconColor = new Color(.25f,.23f,.20f) });

            // ---------------- CONSUMABLES ----------------
            Add(new ItemDef { Id = "canned_beans",Name = "Canned Beans",   Desc = "Expiry dates stopped meaning anything years ago.",
                Category = ItemCategory.Food, MaxStack = 10, ScrapValue = 5, HungerRestore = 45,
                IconCode = "BNS", IconColor = new Color(.72f,.45f,.20f) });
            // Restores both hunger and thirst, so either restore value alone makes it consumable.
            Add(new ItemDef { Id = "mre",        Name = "MRE",             Desc = "Meal, Ready-to-Eat. Military grade calories.",
                Category = ItemCategory.Food, MaxStack = 5, ScrapValue = 12, HungerRestore = 80, ThirstRestore = 10,
                IconCode = "MRE", IconColor = new Color(.35f,.42f,.30f) });
            // Drink category; restores 50 thirst against 22 for murky water.
            Add(new ItemDef { Id = "water_bottle",Name = "Clean Water",    Desc = "Boiled and safe. Worth more than gold.",
                Category = ItemCategory.Drink, MaxStack = 10, ScrapValue = 5, ThirstRestore = 50,
                IconCode = "H2O", IconColor = new Color(.35f,.60f,.85f) });
            // Lowest drink value, ScrapValue 1.
            Add(new ItemDef { Id = "dirty_water",Name = "Murky Water",     Desc = "Drinkable, if you're brave or desperate. Boil it.",
                Category = ItemCategory.Drink, MaxStack = 10, ScrapValue = 1, ThirstRestore = 22,
                IconCode = "MRK", IconColor = new Color(.45f,.50f,.42f) });
            // Health only; 25 per use against 65 for a medkit.
            Add(new ItemDef { Id = "bandage",    Name = "Bandage",         Desc = "Clean-ish cloth, tight knot, gritted teeth.",
                Category = ItemCategory.Medical, MaxStack = 20, ScrapValue = 4, HealthRestore = 25,
                IconCode = "BND", IconColor = new Color(.90f,.88f,.85f) });
            // Smallest medical stack at 5, and only the medical and military tables drop it.
            Add(new ItemDef { Id = "medkit",     Name = "Field Medkit",    Desc = "Real supplies from the old world.",
                Category = ItemCategory.Medical, MaxStack = 5,  ScrapValue = 15, HealthRestore = 65,
                IconCode = "MED", IconColor = new Color(.85f,.30f,.30f) });

            // ---------------- WEAPONS & TOOLS ----------------
            Add(new ItemDef { Id = "baseball_bat",Name="Baseball Bat",     Desc = "America's pastime.",
                Category = ItemCategory.Weapon, MaxStack = 1, ScrapValue = 8,
                Weapon = new WeaponStats { Damage = 25, Range = 2.3f, Cooldown = 0.6f, NoiseRadius = 18f },
                IconCode = "BAT", IconColor = new Color(.6f,.45f,.25f) });
            // Sets DmgType to Sharp, overriding the Blunt default that the plain bat keeps; damage
            // rises from 25 to 40 with a slightly longer cooldown.
            Add(new ItemDef { Id = "spiked_bat", Name="Spiked Bat",        Desc = "The nails were a good idea.",
                Category = ItemCategory.Weapon, MaxStack = 1, ScrapValue = 15,
                Weapon = new WeaponStats { Damage = 40, Range = 2.3f, Cooldown = 0.7f, NoiseRadius = 18f, DmgType = DamageType.Sharp},
                IconCode = "SPB", IconColor = new Color(.50f,.30f,.20f) });
            // Ranged weapon fed by pistol_ammo with a six-round magazine; its noise radius of 80
            // is far above the 18 of melee bats.
            Add(new ItemDef { Id = "pipe_pistol",Name="Pipe Pistol",       Desc = "Loud, crude, effective. The Pale will hear it.",
                Category = ItemCategory.Weapon, MaxStack = 1, ScrapValue = 25,
                Weapon = new WeaponStats { Damage = 50, Range = 60f, Cooldown = 0.5f, NoiseRadius = 80f,
                                           Ranged = true, AmmoItemId = "pistol_ammo", MagSize = 6, DmgType = DamageType.Ballistic },
                IconCode = "PST", IconColor = new Color(.30f,.32f,.36f) });
            // A full stack of 60 fills ten six-round magazines.
            Add(new ItemDef { Id = "pistol_ammo",Name = "Pistol Rounds",   Desc = "Hand-loaded. Mostly reliable.",
                Category = ItemCategory.Ammo, MaxStack = 60, ScrapValue = 2,
                IconCode = "AMO", IconColor = new Color(.75f,.62f,.30f) });
            // Tool category but still carries WeaponStats, so it can strike; IsTorch marks its
            // special use and the damage type stays Blunt.
            Add(new ItemDef { Id = "torch",      Name = "Torch",           Desc = "Light in one hand is a choice.",
                Category = ItemCategory.Tool, MaxStack = 1, ScrapValue = 3,
                Weapon = new WeaponStats { Damage = 10, Range = 1.9f, Cooldown = 0.8f, NoiseRadius = 10f, IsTorch = true },
                IconCode = "TRC", IconColor = new Color(.95f,.65f,.25f) });
            // Tool with IsHammer set; the flag, not the category, marks it apart from the torch.
            Add(new ItemDef { Id = "hammer",     Name = "Claw Hammer",     Desc = "Builds walls. Repairs walls. Ends arguments.",
                Category = ItemCategory.Tool, MaxStack = 1, ScrapValue = 4,
                Weapon = new WeaponStats { Damage = 15, Range = 2.0f, Cooldown = 0.65f, NoiseRadius = 14f, IsHammer = true},
                IconCode = "HMR", IconColor = new Color(.55f,.50f,.45f) });
			// The one Weapon entry that stacks above 1 (up to 5); IsThrown with Fire damage, and
			// range 30 sits between melee and the pistol.
			Add(new ItemDef { Id = "molotov",    Name = "Molotov",         Desc = "A bottle of bad decisions with a burning rag.",
                Category = ItemCategory.Weapon, MaxStack = 5, ScrapValue = 12,
                Weapon = new WeaponStats { Damage = 30, Range = 30f, Cooldown = 1.2f, NoiseRadius = 30f,
                                           IsThrown = true, DmgType = DamageType.Fire },
                IconCode = "MLT", IconColor = new Color(.90f,.50f,.15f) });
        }
    }
}
