/*
 * Plain data types for items. Ingredient is an item id with a count, used for build costs and loot
 * results. WeaponStats holds combat numbers and flags. ItemDef combines both with defaults that
 * individual entries may override.
 */
using System;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// A struct, so each copy stands alone; changing one never affects another.
    /// </summary>
    [Serializable]
    public struct Ingredient
    {
        public string itemId;
        public int count;

        public Ingredient(string id, int c)
        {
            itemId = id;
            count = c;
        }
    }

    public class WeaponStats
    {
        public float Damage;
        public float Range;
        public float Cooldown;
        public float NoiseRadius;
        public bool Ranged;
        public string AmmoItemId;
        public int MagSize;
        public bool IsTorch;
        public bool IsHammer;
        public bool IsThrown;
        /// <summary>
        /// Blunt unless an item sets a different type.
        /// </summary>
        public DamageType DmgType = DamageType.Blunt;
    }

    public class ItemDef
    {
        public string Id;
        public string Name;
        public string Desc;
        public ItemCategory Category;
        public float HungerRestore;
        public float ThirstRestore;
        public float HealthRestore;
        public WeaponStats Weapon;

        /// <summary>
        /// True when any restore value is positive; zero or negative values do not count.
        /// </summary>
        public bool IsConsumable => HungerRestore > 0f || ThirstRestore > 0f || HealthRestore > 0f;

        public int MaxStack = 20;
        public int ScrapValue = 1;
        public string IconCode = "???";
        public Color IconColor = Color.gray;
    }
}
