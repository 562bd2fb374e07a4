using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// A searchable cabinet, crate or trunk. Its loot is rolled once, on the server, the first
    /// time someone opens it; clients take the contents the server sends. Rolled containers ride
    /// in the save.
    /// </summary>
    public class LootContainer : MonoBehaviour, IInteractable
    {
        const int Capacity = 12;
        string _table;

        public string Id { get; private set; }
        public string DisplayName { get; private set; }
        public Inventory Contents { get; } = new Inventory(Capacity);
        public bool Rolled { get; private set; }

        public static LootContainer Attach(GameObject host, string id, string displayName, string lootTableId)
        {
            var c = host.AddComponent<LootContainer>();
            c.Id = id; c.DisplayName = displayName; c._table = lootTableId;
            WorldGenerator.Instance?.RegisterContainer(c);
            return c;
        }

        /// <summary>Rolls the loot the first time only. The roll follows the world seed and the id,
        /// so one world gives the same loot whoever opens it first.</summary>
        public void EnsureRolled()
        {
            if (Rolled) return;
            Rolled = true;
            int seed = WorldGenerator.Instance != null ? WorldGenerator.Instance.Seed : 0;
            var rng = new System.Random(seed * 31 ^ Id.GetHashCode());
            foreach (var ing in LootTables.Roll(_table, rng, 1, 3)) Contents.Add(ing.itemId, ing.count);
        }

        /// <summary>Client side: the server has rolled this one and sent what is in it.</summary>
        public void MarkRolledFromServer() => Rolled = true;

        public ContainerSave ToSave() => new ContainerSave { id = Id, rolled = Rolled, contents = Contents.ToSave() };

        public void FromSave(ContainerSave s)
        {
            Rolled = s.rolled;
            Contents.FromSave(s.contents);
        }

        public string GetPrompt(Player player) => Rolled && Contents.IsEmpty() ? $"Search {DisplayName} (empty)" : $"Search {DisplayName}";

        public void Interact(Player player) => player.Net?.CmdOpenContainer(Id);
    }
}
