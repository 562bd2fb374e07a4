using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// An item lying in the world, generated with the world on every peer. Pickups with an id
    /// are registered with the generator, so the server can find, shrink and remove them and the
    /// save and world diff can name them. Taking one is the server's job (CmdTakeWorldPickup).
    /// </summary>
    public class ItemPickup : MonoBehaviour, IInteractable
    {
        public string Id { get; private set; }
        public string ItemId { get; private set; }
        public int Count { get; private set; }

        public static ItemPickup Spawn(Vector3 pos, string itemId, int count, string pickupId)
        {
            var def = ItemDatabase.Get(itemId);
            if (def == null || count <= 0) return null;
            var go = new GameObject("Pickup_" + itemId);
            go.transform.position = pos;
            var p = go.AddComponent<ItemPickup>();
            p.Id = pickupId; p.ItemId = itemId; p.Count = count;
            BuildVisual(go.transform, def);
            // A trigger, so it can be aimed at without blocking the way.
            var col = go.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 0.35f;
            if (pickupId != null) WorldGenerator.Instance?.RegisterPickup(p);
            return p;
        }

        /// <summary>A small crate in the item's icon colour, without a collider.</summary>
        public static void BuildVisual(Transform root, ItemDef def)
        {
            VisualFactory.Box(root, new Vector3(0f, 0.12f, 0f), new Vector3(0.34f, 0.24f, 0.34f), def.IconColor, "PickupVisual", collider: false);
        }

        public void SetCount(int count) => Count = count;

        public string GetPrompt(Player player)
        {
            // A pickup without an id is a local leftover the server cannot name, so it offers nothing.
            if (Id == null || Count <= 0) return null;
            var def = ItemDatabase.Get(ItemId);
            return Count > 1 ? $"Take {def.Name} x{Count}" : $"Take {def.Name}";
        }

        public void Interact(Player player)
        {
            if (Id == null) return;
            player.Net?.CmdTakeWorldPickup(Id);
        }
    }
}
