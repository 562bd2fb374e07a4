/*
 * A fixed-size slot inventory that stacks items up to each item's MaxStack from ItemDatabase. Add
 * tops up existing stacks before using empty slots, and Remove drains matching slots from the last
 * index backwards. ConsumeAll checks a recipe cost with Has before removing anything. Methods that
 * change slots raise Changed. Saves are a compact list of non-empty stacks, while the network
 * snapshot keeps every slot in order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>固定格子背包：多格堆叠、统一放入/移除/配方扣料。持久化用 ItemStack 列表。</summary>
    public class Inventory
    {
        public readonly int Capacity;
        private readonly List<ItemStack> _slots;

        public event Action Changed;

        public Inventory(int capacity)
        {
            Capacity = capacity;
            _slots = new List<ItemStack>(capacity);
            // Pre-fill with nulls so every index up to Capacity is addressable and Slots always
            // reports Capacity entries.
            for (int i = 0; i < capacity; i++) _slots.Add(null);
        }

        /// <summary>格子只读视图（长度 = Capacity）。</summary>
        public IReadOnlyList<ItemStack> Slots => _slots;

        private void NotifyChanged() { Changed?.Invoke(); }

        // 返回实际放入数量（背包不够则不足数）
        public int Add(string itemId, int count)
        {
            ItemDef def = ItemDatabase.Get(itemId);
            // Unknown ids and non-positive counts put nothing in and raise no event.
            if (def == null || count <= 0) return 0;
            int left = count;
            // 先补已有堆
            for (int i = 0; i < _slots.Count && left > 0; i++)
            {
                var s = _slots[i];
                // Example: with MaxStack 10, a slot holding 7 takes 3 here; adding 15 leaves 12,
                // which the second loop splits into new stacks of 10 and 2 if two empty slots
                // exist.
                if (s == null || s.itemId != itemId || s.count >= def.MaxStack) continue;
                int space = def.MaxStack - s.count;
                int put = Mathf.Min(space, left);
                s.count += put; left -= put;
            }
            // 再占空格
            for (int i = 0; i < _slots.Count && left > 0; i++)
            {
                if (_slots[i] != null) continue;
                int put = Mathf.Min(def.MaxStack, left);
                _slots[i] = new ItemStack(itemId, put); left -= put;
            }
            // Changed fires only if at least one item fit; the return value tells the caller how
            // many did not.
            if (left != count) NotifyChanged();
            return count - left;
        }

        public int CountOf(string itemId)
        {
            int n = 0;
            foreach (var s in _slots) if (s != null && s.itemId == itemId) n += s.count;
            return n;
        }

        public bool Remove(string itemId, int count)
        {
            // The total is checked first, so a short inventory is left untouched and false is
            // returned.
            if (CountOf(itemId) < count) return false;
            int left = count;
            for (int i = _slots.Count - 1; i >= 0 && left > 0; i--)
            {
                var s = _slots[i];
                if (s == null || s.itemId != itemId) continue;
                int take = Mathf.Min(s.count, left);
                s.count -= take; left -= take;
                if (s.count <= 0) _slots[i] = null;
            }
            NotifyChanged();
            return true;
        }

        public bool Has(IEnumerable<Ingredient> cost)
        {
            foreach (var ing in cost) if (CountOf(ing.itemId) < ing.count) return false;
            return true;
        }

        public bool ConsumeAll(IEnumerable<Ingredient> cost)
        {
            if (!Has(cost)) return false;
            // Remove's results are not checked here; Has has already compared each ingredient
            // against the stored totals.
            foreach (var ing in cost) Remove(ing.itemId, ing.count);
            return true;
        }

        /// <summary>取出某格物品。取走整格，返回原 stack；空格返回 null。</summary>
        public ItemStack TakeSlot(int index)
        {
            if (index < 0 || index >= _slots.Count || _slots[index] == null) return null;
            var s = _slots[index];
            _slots[index] = null;
            NotifyChanged();
            return s;
        }

        /// <summary>背包是否为空（所有格都没东西）。</summary>
        public bool IsEmpty()
        {
            foreach (var s in _slots) if (s != null) return false;
            return true;
        }

        public void Clear()
        {
            for (int i = 0; i < _slots.Count; i++) _slots[i] = null;
            NotifyChanged();
        }

        public List<ItemStack> ToSave()
        {
            var list = new List<ItemStack>();
            foreach (var s in _slots) if (s != null) list.Add(new ItemStack(s.itemId, s.count));
            return list;
        }

        public void FromSave(List<ItemStack> data)
        {
            Clear();
            if (data == null) return;
            // Reloading goes through Add, so stacks are repacked from the first slots, original
            // slot positions are not kept, and ids missing from ItemDatabase are dropped.
            foreach (var s in data) Add(s.itemId, s.count);
        }

        // ---- 联机快照（所有格，保证索引与解码端对齐） ----
        [Serializable]
        private class NetSnapshot { public List<ItemStack> slots = new List<ItemStack>(); }

        public string ToNetJson()
        {
            var snap = new NetSnapshot();
            // Empty slots are written as an empty-id, zero-count entry so list index i always
            // matches slot i on the receiving side.
            foreach (var s in _slots) snap.slots.Add(s != null ? new ItemStack(s.itemId, s.count) : new ItemStack("", 0));
            return JsonUtility.ToJson(snap);
        }

        public void ApplyNetJson(string json)
        {
            var snap = JsonUtility.FromJson<NetSnapshot>(json);
            if (snap == null) return;
            for (int i = 0; i < _slots.Count; i++)
            {
                var e = i < snap.slots.Count ? snap.slots[i] : null;
                // Entries that are missing, have an empty id or a non-positive count clear the
                // slot, and entries beyond Capacity are ignored.
                _slots[i] = (e != null && !string.IsNullOrEmpty(e.itemId) && e.count > 0) ? new ItemStack(e.itemId, e.count) : null;
            }
            NotifyChanged();
        }
    }
}
