/*
 * Builds the fixed landmarks (home, waystation, bandit camp, holdout) and the scattered city-ruin
 * props out of primitive boxes, cylinders and spheres, and wires some of them to gameplay
 * components. Each builder makes an empty parent through Room, then places pieces in that parent's
 * local space. Loot boxes go through Container, which takes a fresh id from the WorldGenerator for
 * each call, so the order of Container calls decides which id each box gets. The ruin, car and
 * rock builders take seeded System.Random values, so the same seed gives the same layout.
 */
using System;
using FishNet.Object;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MELDENEX
{
    public static class RuinFactory
    {
        /// <summary>
        /// Makes an empty anchor under parent that turns only about the vertical axis; passing
        /// false to SetParent makes pos a local offset from parent rather than a world position.
        /// </summary>
        static GameObject Room(Transform parent, Vector3 pos, float yaw, string name)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            return g;
        }

        static void Container(WorldGenerator gen, Transform parent, Vector3 localPos, float yaw, string display, string table,
                              Vector3 size, Color c)
        {
            // The box is lifted by half its height so that localPos marks its bottom face. For
            // example, a 1 m tall cabinet at y 0.1 gets its center at 0.6.
            var go = VisualFactory.Box(parent, localPos + Vector3.up * (size.y * 0.5f), size, c, display);
            go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            // Each call takes a new id from the generator, so adding or reordering Container calls
            // shifts the ids of every container built after it.
            LootContainer.Attach(go, gen.NextContainerId(), display, table);
        }

        // ---------------- Hearth House (survivor home) ----------------
        public static void BuildHearthHouse(WorldGenerator gen, Transform parent, Vector3 pos)
        {
            var home = Room(parent, pos, 0, "HearthHouse");
            var door = Door.Create(home.transform,
                new Vector3(-0.95f, 0.98f, -3.5f), Quaternion.identity, 1.9f, 1.95f, WoodCol);
            // The door is registered with the generator as soon as it is created.
            gen.RegisterWorldDoor(door);

            Container(gen, home.transform, new Vector3(-3.2f, 0.1f, 2.6f), 0, "Kitchen Cabinet", "kitchen",
                      new Vector3(1.2f, 1f, 0.6f), new Color(0.5f, 0.42f, 0.3f));
            Container(gen, home.transform, new Vector3(3f, 0.1f, 2.6f), 0, "Dresser", "bedroom",
                      new Vector3(1.3f, 1.1f, 0.6f), new Color(0.42f, 0.33f, 0.24f));
            Container(gen, home.transform, new Vector3(3.4f, 0.1f, -2.6f), 90, "Medicine Box", "medical",
                      new Vector3(0.7f, 0.6f, 0.4f), new Color(0.7f, 0.68f, 0.64f));

            VisualFactory.Box(home.transform, new Vector3(-2f, 0.5f, -1.5f), new Vector3(1.6f, 0.8f, 0.9f), WoodCol, "Table");
            VisualFactory.Box(home.transform, new Vector3(-3.4f, 0.35f, -1.5f), new Vector3(0.5f, 0.5f, 0.5f), WoodCol * 0.85f, "Chair");
            // Pickups use world coordinates (pos plus offset) instead of being parented to home.
            // The bat height is the table's top (0.5 + 0.4 = 0.9) plus a small lift, and the
            // hammer sits above the 0.5 m chair the same way.
            ItemPickup.Spawn(pos + new Vector3(-2f, 0.8f + 0.25f, -1.5f), "baseball_bat", 1, "p_bat");
            ItemPickup.Spawn(pos + new Vector3(-3.4f, 0.35f + 0.4f, -1.5f), "hammer", 1, "p_hammer");
            ItemPickup.Spawn(pos + new Vector3(2.4f, 0.4f, -2.6f), "wood_plank", 4, "p_planks");
            ItemPickup.Spawn(pos + new Vector3(-3.6f, 0.4f, 1.5f), "water_bottle", 1, "p_water");
        }

        // ---------------- Waystation (neutral hub) ----------------
        public static Vector3 BuildWaystation(WorldGenerator gen, Transform parent, Vector3 pos)
        {
            var ws = Room(parent, pos, 0, "Waystation");
            VisualFactory.Box(ws.transform, new Vector3(0, 0.06f, 0), new Vector3(16f, 0.12f, 12f), new Color(0.42f, 0.42f, 0.44f), "Pad");
            VisualFactory.Box(ws.transform, new Vector3(0, 0.55f, 1.6f), new Vector3(6.5f, 1.1f, 0.7f), WoodCol, "Counter");

            // barrel-fire light ring
            var fire = VisualFactory.Cylinder(ws.transform, new Vector3(5.5f, 0.55f, -2.5f), 0.8f, 1.1f,
                                              new Color(0.35f, 0.3f, 0.28f), "BarrelFire");
            // The CampfireBehaviour is added to the barrel cylinder itself, so it sits 5.5 m
            // off-center.
            fire.AddComponent<CampfireBehaviour>();

            VisualFactory.Box(ws.transform, new Vector3(-3.6f, 0.5f, -2.2f), new Vector3(1f, 1f, 1f), WoodCol, "Crate");
            VisualFactory.Box(ws.transform, new Vector3(-3f, 0.4f, -3.2f), new Vector3(0.8f, 0.8f, 0.8f), WoodCol * 0.9f, "Crate");

            var sign = VisualFactory.Box(ws.transform, new Vector3(0, 1.6f, -5.5f), new Vector3(0.2f, 3.2f, 0.2f),
                                         new Color(0.4f, 0.4f, 0.42f), "SignPost");
            VisualFactory.Label(sign, "WAYSTATION\n« neutral ground »", new Color(0.9f, 0.8f, 0.55f), 3.4f);

            // The safe zone is centered on the waystation origin and uses the configured radius,
            // not the 16 by 12 pad size.
            gen.AddSafeZone(pos, GameConfig.PaleSafeZoneRadius);
            // Returns a point 2.8 m along +z from the origin. That is just behind the counter,
            // whose depth spans z 1.25 to 1.95.
            return pos + new Vector3(0f, 0f, 2.8f);
        }

        // ---------------- Bandit Camp (PvP hotspot) ----------------
        public static (Vector3 entry, Vector3 exit) BuildBanditCamp(WorldGenerator gen, Transform parent, Vector3 pos)
        {
            var camp = Room(parent, pos, 0, "BanditCamp");
            var fire = VisualFactory.Cylinder(camp.transform, new Vector3(0, 0.15f, 0), 1.4f, 0.3f,
                                              new Color(0.3f, 0.28f, 0.26f), "FirePit");
            fire.AddComponent<CampfireBehaviour>();

            for (int i = 0; i < 2; i++)
            {
                // The first pass builds the tent at x −3.5 and the second the one at x +3.5.
                float sx = i == 0 ? -3.5f : 3.5f;
                var tentA = VisualFactory.Box(camp.transform, new Vector3(sx - 0.9f, 1f, -2f), new Vector3(0.15f, 2.6f, 3f),
                                             new Color(0.35f, 0.32f, 0.28f), "TentA");
                // Rolling the left panel by −35° and the right by +35° tips both tops toward the
                // tent's center line, so the pair forms an A-frame.
                tentA.transform.localRotation = Quaternion.Euler(0, 0, -35);
                var tentB = VisualFactory.Box(camp.transform, new Vector3(sx + 0.9f, 1f, -2f), new Vector3(0.15f, 2.6f, 3f),
                                              new Color(0.33f, 0.3f, 0.26f), "TentB");
                tentB.transform.localRotation = Quaternion.Euler(0, 0, 35);
            }

            Container(gen, camp.transform, new Vector3(0, 0, -4f), 0, "Bandit Stash", "stash",
                      new Vector3(1.2f, 0.9f, 0.8f), new Color(0.45f, 0.38f, 0.28f));

            // spiked wood barricade ring
            for (int i = 0; i < 8; i++)
            {
                // The eight stakes are spaced 45° apart on a 7 m circle. For example, i = 2 gives
                // a = π/2, which puts the stake at (0, 0.5, 7).
                float a = i / 8f * Mathf.PI * 2f;
                var s = VisualFactory.Box(camp.transform, new Vector3(Mathf.Cos(a) * 7f, 0.5f, Mathf.Sin(a) * 7f),
                                          new Vector3(0.15f, 1.4f, 0.15f), WoodCol * 0.8f, "Stake");
                // The pitch comes from UnityEngine.Random, not from a seeded generator, so stake
                // tilt changes from run to run. The yaw turns each stake to match its angle around
                // the ring.
                s.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(15f, 30f), a * Mathf.Rad2Deg, 0);
            }

            // Returns two world points near the fire pit as a named tuple.
            return (entry: pos + new Vector3(-2.0f, 0, 1.5f), exit: pos + new Vector3(2.5f, 0, -0.5f));
        }

        // ---------------- Holdout (derelict squatter outpost) ----------------
        public static Vector3 BuildHoldout(WorldGenerator gen, Transform parent, Vector3 pos)
        {
            var hold = Room(parent, pos, 0, "Holdout");
            // boarded walls — two crossed boards on each of two sides
            for (int i = -1; i <= 1; i += 2)
            {
                // Both boards share one position and differ only in a ±25° roll, which crosses
                // them into an X. They have no colliders, so they are purely visual.
                var b = VisualFactory.Box(hold.transform, new Vector3(0.5f, 1.55f, 3.1f), new Vector3(1.9f, 0.18f, 0.08f), WoodCol, "Board", collider: false);
                b.transform.localRotation = Quaternion.Euler(0, 0, 25f * i);
            }
            for (int i = -1; i <= 1; i += 2)
            {
                var b = VisualFactory.Box(hold.transform, new Vector3(4.1f, 1.55f, 0.5f), new Vector3(1.9f, 0.18f, 0.08f), WoodCol, "Board", collider: false);
                // The extra 90° yaw turns the second X onto the side wall at x 4.1.
                b.transform.localRotation = Quaternion.Euler(0, 90, 25f * i);
            }

            Container(gen, hold.transform, new Vector3(-2.5f, 0.1f, 1.6f), 0, "Medicine Box", "medical",
                      new Vector3(0.7f, 0.6f, 0.4f), new Color(0.7f, 0.68f, 0.64f));
            VisualFactory.Box(hold.transform, new Vector3(1.2f, 0.3f, -1.2f), new Vector3(0.9f, 0.4f, 1.9f),
                              new Color(0.4f, 0.38f, 0.42f), "BedRoll");
            var sign = VisualFactory.Box(hold.transform, new Vector3(-1.6f, 1.2f, -4.2f), new Vector3(0.15f, 2.4f, 0.15f),
                                          WoodCol, "SignPost");
            VisualFactory.Label(sign, "KEEP OUT", new Color(0.85f, 0.4f, 0.3f), 2.6f);

            // Returns a world point offset (1.5, 0, 0.5) from the holdout origin.
            return pos + new Vector3(1.5f, 0f, 0.5f);
        }

        // ==================== CITY RUINS ====================

        public static void BuildRuinEntities(WorldGenerator gen, Transform parent, WorldBlueprints.FillerRuin r)
        {
            // Seeding from the ruin's PropSeed makes its container count, types, yaws and
            // positions repeat for the same blueprint.
            var rng = new System.Random(r.PropSeed);
            // The anchor sits at the footprint's center, so later world coordinates are turned
            // into local ones by subtracting that center.
            var ruin = Room(parent, new Vector3(r.X + r.W * 0.5f, 0, r.Z + r.D * 0.5f), 0, "Ruin");

            // collapsed-building loot — a couple of containers scattered inside
            string[] tables = { "kitchen", "bedroom", "medical", "garage" };
            string[] names = { "Kitchen Cabinet", "Dresser", "Medicine Box", "Toolbox" };
            // rng.Next(0, 3) yields 0 to 2, so each ruin tries to place between 1 and 3
            // containers.
            int count = 1 + rng.Next(0, 3);
            var baseline = WorldBlueprints.BaselineFor(gen.Seed);
            // Positions are kept 1.8 m inside every edge of the footprint.
            float x0 = r.X + 1.8f, x1 = r.X + r.W - 1.8f, z0 = r.Z + 1.8f, z1 = r.Z + r.D - 1.8f;
            // A footprint 3.6 m or less across on either axis leaves no room, so the method
            // returns with the empty Ruin anchor already created.
            if (x1 <= x0 || z1 <= z0) return;
            for (int i = 0; i < count; i++)
            {
                int k = rng.Next(tables.Length);
                float yaw = rng.Next(4) * 90f;
                // Index 2, the medicine box, gets the smaller box, and all other tables share one
                // size.
                var size = k == 2 ? new Vector3(0.7f, 0.6f, 0.4f) : new Vector3(1.1f, 0.9f, 0.6f);
                int guard = 0;
                // Each container gets up to 8 random tries. If every sampled ground cell is solid
                // or rubble, that container is skipped. Because retries consume rng draws, they
                // also shift the draws for later containers.
                while (guard++ < 8)
                {
                    float wx = x0 + (float)rng.NextDouble() * (x1 - x0);
                    float wz = z0 + (float)rng.NextDouble() * (z1 - z0);
                    // Only the cell at height 0 under the chosen point is checked.
                    ushort cell = baseline.Get(Mathf.FloorToInt(wx), 0, Mathf.FloorToInt(wz));
                    if (Cell.IsBlock(cell) || Cell.IsRubble(cell)) continue; // don't spawn buried or floating
                    Container(gen, ruin.transform, new Vector3(wx - (r.X + r.W * 0.5f), 0.1f, wz - (r.Z + r.D * 0.5f)),
                              yaw, names[k], tables[k], size, new Color(0.45f + k * 0.03f, 0.38f, 0.28f));
                    break;
                }
            }
        }

        public static void BuildCarWreck(WorldGenerator gen, Transform parent, Vector3 pos, float yaw, System.Random rng, bool withTrunk)
        {
            var car = Room(parent, pos, yaw, "CarWreck");
            // Only the red channel varies, across the range 0.35 to 0.50.
            var hull = new Color(0.35f + (float)rng.NextDouble() * 0.15f, 0.3f, 0.28f);
            VisualFactory.Box(car.transform, new Vector3(0, 0.55f, 0), new Vector3(1.9f, 0.7f, 4.4f), hull, "Body");
            VisualFactory.Box(car.transform, new Vector3(0, 1.15f, -0.3f), new Vector3(1.7f, 0.55f, 2.2f), hull * 0.85f, "Cabin");
            // wheels
            for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2)
                    VisualFactory.Box(car.transform, new Vector3(a * 0.95f, 0.3f, b * 1.5f), new Vector3(0.25f, 0.6f, 0.6f),
                                      new Color(0.15f, 0.15f, 0.16f), "Wheel", collider: false);
            if (withTrunk)
                Container(gen, car.transform, new Vector3(0, 0.9f, 1.6f), 0, "Car Trunk", "garage",
                          new Vector3(1.5f, 0.3f, 0.9f), hull * 0.7f);
        }

        public static void BuildArmyTruck(WorldGenerator gen, Transform parent, Vector3 pos, float yaw)
        {
            var truck = Room(parent, pos, yaw, "ArmyTruck");
            var drab = new Color(0.3f, 0.34f, 0.24f);
            VisualFactory.Box(truck.transform, new Vector3(0, 0.8f, 0), new Vector3(2.4f, 1f, 7f), drab, "Bed");      // flatbed
            VisualFactory.Box(truck.transform, new Vector3(0, 1.8f, -2.6f), new Vector3(2.3f, 1.4f, 1.8f), drab * 0.9f, "Cab");
            VisualFactory.Box(truck.transform, new Vector3(0, 2.1f, 0.8f), new Vector3(2.4f, 1.4f, 4.6f),
                              new Color(0.26f, 0.29f, 0.22f), "Canvas"); // tarped cargo
            // The bed top is 0.8 + 0.5 = 1.3, so both crates stand on the flatbed under the
            // canvas.
            Container(gen, truck.transform, new Vector3(0, 1.3f, 2.2f), 0, "Military Crate", "military",
                      new Vector3(1.4f, 0.7f, 1f), new Color(0.32f, 0.36f, 0.26f));
            Container(gen, truck.transform, new Vector3(0.6f, 1.3f, 0.6f), 0, "Ammo Box", "military",
                      new Vector3(0.8f, 0.5f, 0.6f), new Color(0.35f, 0.38f, 0.3f));
        }

        public static void BuildRock(Transform parent, Vector3 pos, System.Random rng)
        {
            // The scale factor s falls in the range 0.6 to 2.0.
            float s = 0.6f + (float)rng.NextDouble() * 1.4f;
            var rock = VisualFactory.Sphere(parent, pos + Vector3.up * (s * 0.3f), s,
                                            new Color(0.44f, 0.44f, 0.42f), "Rock");
            // This replaces the scale set at creation with a flattened (s, 0.6s, 0.8s). The
            // earlier lift of 0.3s is half of that final height.
            rock.transform.localScale = new Vector3(s, s * 0.6f, s * 0.8f);
        }

        // Low concrete debris heap — a scatter of jagged slabs.
        public static void BuildDebrisPile(WorldGenerator gen, Transform parent, Vector3 pos, System.Random rng, string id)
        {
            // A random yaw of 0 to 90° is enough to vary how the rectangular chunks are laid out.
            var pile = Room(parent, pos, (float)rng.NextDouble() * 90f, "DebrisPile");
            for (int i = 0; i < 4; i++)
            {
                var c = VisualFactory.Box(pile.transform,
                    new Vector3((float)(rng.NextDouble() - 0.5) * 1.2f, 0.25f + i * 0.12f, (float)(rng.NextDouble() - 0.5) * 1.2f),
                    new Vector3(0.5f + (float)rng.NextDouble() * 0.8f, 0.3f, 0.4f + (float)rng.NextDouble() * 0.6f),
                    i % 2 == 0 ? new Color(0.42f, 0.36f, 0.3f) : new Color(0.45f, 0.45f, 0.43f), "Chunk");
                // Each chunk gets its own yaw plus a roll of up to ±8°.
                c.transform.localRotation = Quaternion.Euler(0, (float)rng.NextDouble() * 90f, (float)(rng.NextDouble() * 16 - 8));
            }
            // The pile is registered with its caller-supplied id after all four chunks exist.
            DebrisPile.Attach(pile, id, 4);
        }

        public static void BuildStreetlight(Transform parent, Vector3 pos, float yaw)
        {
            var sl = Room(parent, pos, yaw, "Streetlight");
            // A 4.8 m pole centered at 2.4 stands on the ground.
            VisualFactory.Cylinder(sl.transform, new Vector3(0, 2.4f, 0), 0.18f, 4.8f, new Color(0.3f, 0.32f, 0.34f), "Pole");
            // the arm that reaches out over the road (purely cosmetic)
            VisualFactory.Box(sl.transform, new Vector3(0.7f, 4.7f, 0), new Vector3(1.6f, 0.12f, 0.2f), new Color(0.3f, 0.32f, 0.34f), "Arm", collider: false);
        }

        // Survivor pond: a water surface (skipped on headless servers) and a box collider over the basin,
        // registered as a water source.
        public static void BuildPond(Transform parent, Vector3 pos)
        {
            var pond = Room(parent, pos, 0, "Pond");
            // WaterLevel is a world height, so subtracting pos.y turns it into a local height
            // under the pond anchor. Headless servers skip the mesh but still get the collider.
            if (!Net.Headless) VisualFactory.WaterSurface(pond.transform, Pond.WaterLevel - pos.y, Pond.Radius * Pond.RimMax);
            // collider covering the whole basin footprint
            float s = Pond.Radius * Pond.RimMax * 2f + 2f;
            var col = pond.AddComponent<BoxCollider>();
            // The collider is 3 m tall and centered on the anchor, so it reaches 1.5 m above and
            // below pos.
            col.size = new Vector3(s, 3f, s);
            col.center = new Vector3(0, 0, 0);
            WaterSource.Attach(pond);
        }

        /// <summary>
        /// Callers scale this shared color, for example by 0.8 or 0.85, to get darker wood shades.
        /// </summary>
        static readonly Color WoodCol = new Color(0.42f, 0.31f, 0.2f);
    }
}
