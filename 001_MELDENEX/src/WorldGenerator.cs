/*
 * Builds the world from a seed, then serves as the registry where other code looks up containers,
 * pickups, debris piles and doors by id. Generate lays out the ground and borders, the fixed
 * landmarks (keeping the NPC anchor points they return) and the filler ruins. It then draws
 * roadside props and rocks from one System.Random in a fixed order, so reordering those calls
 * changes what a given seed produces. SpawnCharacters depends on the anchors set by Generate, and
 * SpawnInitialPale uses the registered safe zones and the navmesh. Container and debris ids follow
 * creation order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MELDENEX
{
    /// <summary>
    /// Deterministic world generation from a seed.
    /// Also the registry of loot containers, pickups, debris piles and world doors.
    /// </summary>
    public class WorldGenerator : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only if it still points at this instance, so a second
        /// generator being destroyed does not wipe out the live one.
        /// </summary>
        public static WorldGenerator Instance { get; private set; }
        public int Seed { get; private set; }
        public GameObject WorldRoot { get; private set; }
        /// <summary>
        /// IsSpotFree and SpawnInitialPale keep props and pale away from this point.
        /// </summary>
        public Vector3 PlayerSpawn { get; private set; } = new Vector3(0f, 0.1f, -26f);

        public readonly List<LootContainer> Containers = new();
        public readonly List<ItemPickup> Pickups = new();
        public readonly List<DebrisPile> Debris = new();
        public readonly List<string> KnownNpcIds = new();
        /// <summary>
        /// Filled by MarkPickupTaken and replaced wholesale by RestoreTakenIds.
        /// </summary>
        public readonly List<string> TakenPickupIds = new();
        public readonly List<Door> WorldDoors = new();

        // Anchors for named encounters.
        private Vector3 _mariaAnchor, _devAnchor, _bandit1Anchor, _bandit2Anchor;
        /// <summary>
        /// Filled by AddSafeZone and read by IsInSafeZone and SpawnInitialPale.
        /// </summary>
        private readonly List<(Vector3 pos, float radius)> _safeZones = new();
        // ---- Ids ----
        private int _containerCounter;
        /// <summary>
        /// Post-incremented by the id methods, so the first ids handed out are "c0" and "d0".
        /// </summary>
        private int _debrisCounter;

        private static readonly Vector3 HearthHousePos = new Vector3(14f, 0f, -16f);
        private static readonly Vector3 WaystationPos = new Vector3(70f, 0f, 60f);
        private static readonly Vector3 BanditCampPos = new Vector3(-80f, 0f, -70f);
        private static readonly Vector3 HoldoutPos = new Vector3(60f, 0f, -75f);
        public static readonly Vector3 PondPos = new Vector3(-50f, 0f, 40f);

        /// <summary>
        /// Named points that sit near, but not on, the build positions above, raised 0.4 on y.
        /// </summary>
        public static readonly (string name, Vector3 pos)[] DevPois =
        {
            ("Waystation", new Vector3(62f, 0.4f, 52f)),
            ("Hearth House", new Vector3(7f, 0.4f, -9f)),
            ("The Holdout", new Vector3(52f, 0.4f, -67f)),
            ("Bandit Camp", new Vector3(-71f, 0.4f, -61f)),
            ("The Pond", new Vector3(-31f, 0.4f, 40f)),
        };

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public string NextContainerId() => "c" + _containerCounter++;
        private string NextDebrisId() => "d" + _debrisCounter++;

        public void RegisterContainer(LootContainer c) => Containers.Add(c);
        public void RegisterPickup(ItemPickup p) => Pickups.Add(p);
        public void RegisterDebris(DebrisPile d) => Debris.Add(d);
        public void MarkPickupTaken(string id) => TakenPickupIds.Add(id);
        /// <summary>
        /// Clears the list first, so the given list replaces the taken set rather than being merged
        /// into it.
        /// </summary>
        public void RestoreTakenIds(List<string> ids)
        {
            TakenPickupIds.Clear();
            TakenPickupIds.AddRange(ids);
        }

        public void AddSafeZone(Vector3 pos, float radius) => _safeZones.Add((pos, radius));

        /// <summary>
        /// The comparison is strict, so a point exactly on a zone's radius counts as outside.
        /// </summary>
        public bool IsInSafeZone(Vector3 pos)
        {
            foreach (var (center, radius) in _safeZones)
                if ((pos - center).sqrMagnitude < radius * radius) return true;
            return false;
        }

        public void RegisterWorldDoor(Door door)
        {
            // A door's id is its index in WorldDoors, so ApplyWorldDoor can index directly. Ids
            // only line up between runs when doors register in the same order.
            door.WorldDoorId = WorldDoors.Count;
            WorldDoors.Add(door);
        }

        public void ApplyWorldDoor(int id, bool open, bool quiet = false)
        {
            // Out-of-range ids and destroyed doors are ignored silently.
            if (id < 0 || id >= WorldDoors.Count || WorldDoors[id] == null) return;
            WorldDoors[id].SetOpen(open, true, quiet);
        }

        public LootContainer FindContainer(string id)
        {
            // Linear search that skips destroyed entries; the first matching id wins.
            foreach (var c in Containers) if (c != null && c.Id == id) return c;
            return null;
        }

        public ItemPickup FindPickup(string id)
        {
            foreach (var p in Pickups) if (p != null && p.Id == id) return p;
            return null;
        }

        public DebrisPile FindDebris(string id)
        {
            foreach (var d in Debris) if (d != null && d.Id == id) return d;
            return null;
        }

        /// <summary>
        /// Only the game object is destroyed, and its entry stays in Pickups. Once destroyed it
        /// compares equal to null, so the Find methods skip it.
        /// </summary>
        public void DestroyPickup(string id)
        {
            foreach (var p in Pickups)
                if (p != null && p.Id == id) { Destroy(p.gameObject); return; }
        }

        // ------------------------------------------------------------------
        // Main entry point (server only)
        // ------------------------------------------------------------------

        public void Generate(int seed)
        {
            // Seed is stored first because GroundY, the ground builders and the blueprint lookups
            // all read it.
            Seed = seed;
            ScatterField.Reset();
            var rng = new System.Random(seed);
            WorldRoot = new GameObject("World");

            // Ground and the walkable surface come before the landmarks and props that are placed
            // on them.
            BuildGroundAndRoads();
            RuinFactory.BuildHearthHouse(this, WorldRoot.transform, HearthHousePos);
            _mariaAnchor = RuinFactory.BuildWaystation(this, WorldRoot.transform, WaystationPos);
            var bandits = RuinFactory.BuildBanditCamp(this, WorldRoot.transform, BanditCampPos);
            _bandit1Anchor = bandits.Item1;
            _bandit2Anchor = bandits.Item2;
            _devAnchor = RuinFactory.BuildHoldout(this, WorldRoot.transform, HoldoutPos);
            RuinFactory.BuildPond(WorldRoot.transform, PondPos);
            RuinFactory.BuildArmyTruck(this, WorldRoot.transform, new Vector3(4.5f, 0f, 84f), 12f);
            BuildFillerRuins();
            // Roadside props and nature share rng, so nature's layout depends on how many draws
            // the props used.
            BuildRoadsideProps(rng);
            BuildNature(rng);
            // Trees take the seed directly rather than rng.
            TreeScatter.Plant(WorldRoot.transform, Seed);
        }

        private void BuildGroundAndRoads()
        {
            GroundMesh.BuildWalkableSurface(WorldRoot.transform);
            // The walkable surface and border colliders are always built; the visual layers are
            // built only when not headless.
            if (!Net.Headless)
            {
                GroundMesh.BuildGround(WorldRoot.transform, Seed);
                GroundMesh.BuildRoad(WorldRoot.transform, Seed, true);
                GroundMesh.BuildRoad(WorldRoot.transform, Seed, false);
                GrassField.Create(WorldRoot.transform, Seed);
                DebrisScatter.Create(WorldRoot.transform, Seed);
                VisualFactory.PrewarmPaleBodies();
            }
            // Each wall is 2 thick and centred at ±187, spans 374 along its side, and rises from 0
            // to 6. IsSpotFree keeps props within ±175, inside these walls.
            float e = 187f;
            var borders = new[]
            {
                (new Vector3(0, 3, e), new Vector3(e * 2, 6, 2)),
                (new Vector3(0, 3, -e), new Vector3(e * 2, 6, 2)),
                (new Vector3(e, 3, 0), new Vector3(2, 6, e * 2)),
                (new Vector3(-e, 3, 0), new Vector3(2, 6, e * 2)),
            };
            foreach (var (pos, size) in borders)
            {
                var go = new GameObject("Border");
                go.transform.SetParent(WorldRoot.transform, false);
                go.transform.localPosition = pos;
                var col = go.AddComponent<BoxCollider>();
                col.size = size;
            }
        }

        private void BuildFillerRuins()
        {
            var plan = WorldBlueprints.PlanFor(Seed);
            foreach (var filler in plan.Ruins)
                RuinFactory.BuildRuinEntities(this, WorldRoot.transform, filler);
        }

        private void BuildRoadsideProps(System.Random rng)
        {
            // Wrecks along the roads
            for (int i = 0; i < 8; i++)
            {
                // Each wreck lies within 3 units of an axis and within 140 along it; when
                // horizontal is true the position is (across, 0, along). A spot that fails the
                // check is skipped rather than retried, so fewer than 8 wrecks can appear.
                bool horizontal = rng.NextDouble() < 0.5;
                float along = (float)(rng.NextDouble() * 2 - 1) * 140f;
                float across = (float)(rng.NextDouble() * 6 - 3);
                Vector3 p = horizontal ? new Vector3(across, 0f, along) : new Vector3(along, 0f, across);
                if (!IsSpotFree(p, 10f, null)) continue;
                RuinFactory.BuildCarWreck(this, WorldRoot.transform, p, (float)rng.NextDouble() * 360f, rng, rng.NextDouble() < 0.5);
            }
            // Debris piles scattered across the map
            for (int i = 0; i < 16; i++)
            {
                // Positions range over ±130 on x and z; the height is set only after the spot
                // passes.
                Vector3 p = new Vector3((float)(rng.NextDouble() * 2 - 1) * 130f, 0f, (float)(rng.NextDouble() * 2 - 1) * 130f);
                if (!IsSpotFree(p, 6f, null)) continue;
                p.y = GroundY(p.x, p.z);
                RuinFactory.BuildDebrisPile(this, WorldRoot.transform, p, rng, NextDebrisId());
            }
            // f runs −120, −80, …, 120, which is 7 values, so 14 lights: one line at x=5.5 and one
            // at z=−5.5 turned 90°.
            for (float f = -120f; f <= 120f; f += 40f)
            {
                RuinFactory.BuildStreetlight(WorldRoot.transform, new Vector3(5.5f, 0f, f), 0f);
                RuinFactory.BuildStreetlight(WorldRoot.transform, new Vector3(f, 0f, -5.5f), 90f);
            }

            // World pickups (nudged off baseline walls)
            ItemPickup.Spawn(FreeOfBaseline(new Vector3(-12f, 0.3f, 8f)), "cloth", 2, "p_str1");
            ItemPickup.Spawn(FreeOfBaseline(new Vector3(30f, 0.3f, 4f)), "scrap", 4, "p_str2");
            ItemPickup.Spawn(FreeOfBaseline(new Vector3(-4f, 0.3f, 44f)), "pipe", 1, "p_str3");
            ItemPickup.Spawn(FreeOfBaseline(new Vector3(-64f, 0.3f, -20f)), "canned_beans", 1, "p_str4");
        }

        /// <summary>Nudges p in +x until it is off a baseline wall or rubble cell (up to 8 steps).</summary>
        private Vector3 FreeOfBaseline(Vector3 p)
        {
            // The cell is sampled at the floored x and z at layer 0. A point at x=−12 on a wall is
            // tried at −11, −10 and so on; after 8 blocked cells it returns x+8 without checking
            // again.
            CellGrid g = WorldBlueprints.BaselineFor(Seed);
            for (int i = 0; i < 8; i++)
            {
                ushort c = g.Get(Mathf.FloorToInt(p.x), 0, Mathf.FloorToInt(p.z));
                if (!Cell.IsBlock(c) && !Cell.IsRubble(c)) return p;
                p.x += 1f;
            }
            return p;
        }

        public float GroundY(float x, float z) => GroundMesh.Height(Seed, x, z);

        private void BuildNature(System.Random rng)
        {
            for (int i = 0; i < 30; i++)
            {
                Vector3 p = new Vector3((float)(rng.NextDouble() * 2 - 1) * 165f, 0f, (float)(rng.NextDouble() * 2 - 1) * 165f);
                // Drops rocks within 6 units of either axis, where the road lines run.
                if (Mathf.Abs(p.x) < 6f || Mathf.Abs(p.z) < 6f) continue;
                if (!IsSpotFree(p, 5f, null)) continue;
                p.y = GroundY(p.x, p.z);
                RuinFactory.BuildRock(WorldRoot.transform, p, rng);
            }
        }

        private bool IsSpotFree(Vector3 pos, float clearance, List<Vector3> others)
        {
            if (Mathf.Abs(pos.x) > 175f || Mathf.Abs(pos.z) > 175f) return false;
            // Clearance is padded by 14 around each landmark, the spawn and the truck position;
            // with clearance 10 a spot must be 24 units away.
            foreach (var anchor in new[] { HearthHousePos, WaystationPos, BanditCampPos, HoldoutPos, PondPos, PlayerSpawn, new Vector3(4.5f, 0, 84f) })
                if ((pos - anchor).sqrMagnitude < (clearance + 14f) * (clearance + 14f)) return false;
            // Half the clearance is used as the radius for the building-overlap test.
            if (WorldBlueprints.OverlapsBuilding(Seed, pos.x, pos.z, clearance * 0.5f)) return false;
            if (others != null)
            {
                // Points in others need clearance+6 of separation.
                foreach (var o in others)
                    if ((pos - o).sqrMagnitude < (clearance + 6f) * (clearance + 6f)) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Spawning characters and initial pale (server only)
        // ------------------------------------------------------------------

        public void SpawnCharacters()
        {
            // Must run after Generate: the anchors are set there and are otherwise zero.
            var maria = NpcCatalog.Get("maria");
            var dev = NpcCatalog.Get("dev");
            // Maria's second position is her anchor plus Vector3.back, one unit toward −z.
            SurvivorNPC.Create("maria", maria.DisplayName, _mariaAnchor, Faction.Traders, maria.DialogueTreeId,
                maria.BodyColor, maria.LabelColor, false, true, true, 0f, _mariaAnchor + Vector3.back);
            KnownNpcIds.Add("maria");

            SurvivorNPC.Create("dev", dev.DisplayName, _devAnchor, Faction.Holdout, dev.DialogueTreeId,
                dev.BodyColor, dev.LabelColor, true, false, false, 1.5f, default(Vector3));
            KnownNpcIds.Add("dev");

            BanditNPC.Create("bandit1", _bandit1Anchor, true);
            KnownNpcIds.Add("bandit1");
            BanditNPC.Create("bandit2", _bandit2Anchor, false);
            KnownNpcIds.Add("bandit2");
        }

        public void SpawnInitialPale(int count)
        {
            // A separate generator derived from the seed keeps pale positions independent of how
            // many draws Generate made. The product wraps rather than throws in C#'s default
            // unchecked context.
            System.Random rng = new System.Random(Seed * 7 + 1);
            int spawned = 0;
            // The 200-attempt cap can leave fewer than count spawned; a count of zero or less
            // spawns none.
            for (int attempts = 0; spawned < count && attempts < 200; attempts++)
            {
                // Candidates range over ±150 on x and z.
                var pos = new Vector3((float)(rng.NextDouble() * 2 - 1) * 150f, 0f, (float)(rng.NextDouble() * 2 - 1) * 150f);
                if (IsInSafeZone(pos)) continue;
                // Keeps pale at least 40 units from the player spawn and 30 from the Hearth House,
                // on top of the safe zones.
                if ((pos - PlayerSpawn).sqrMagnitude < 40f * 40f) continue;
                if ((pos - HearthHousePos).sqrMagnitude < 30f * 30f) continue;
                // Candidates with no navmesh within 4 units are dropped; the rest spawn at the
                // sampled navmesh point.
                if (!NavMesh.SamplePosition(pos, out var hit, 4f, NavMesh.AllAreas)) continue;
                PaleZombie.Spawn(hit.position, PaleDirector.RollVariant());
                spawned++;
            }
        }
    }
}
