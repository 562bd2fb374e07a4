/*
 * Runs world systems as the server does, each test adding what it needs through Add, which records
 * every GameObject for Dispose. Dispose also removes the grid chunk objects the systems create
 * themselves, found by their GridChunkTag. Where a frame's Update or LateUpdate would act, the
 * tests call the step directly or reach a private method through reflection. Several tests join
 * the Net hub collection, and one of them starts a real server hub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting.Tugboat;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MELDENEX.Tests
{
    // The world's jobs as the server runs them: pickups, debris, water, loot, building, the grid,
    // doors, beds, crafting and blasts, for a player the server holds (NetPlayer started on the server).
    [Collection("Net hub")]
    public class WorldTests : IDisposable
    {
        readonly List<Object> _made = new List<Object>();

        public void Dispose()
        {
            foreach (var o in _made) if (o != null) Object.DestroyImmediate(o);
            // Chunk views made by the grid are not in _made, so they are found by their tag
            // component.
            foreach (var t in Object.FindObjectsByType<GridChunkTag>(FindObjectsSortMode.None)) Object.DestroyImmediate(t.gameObject);
        }

        /// <summary>
        /// Each component gets its own GameObject, named after the type.
        /// </summary>
        T Add<T>() where T : Component { var go = new GameObject(typeof(T).Name); _made.Add(go); return go.AddComponent<T>(); }

        NetPlayer ServerPlayer(Vector3 at)
        {
            var net = Add<NetPlayer>();
            net.transform.position = at;
            net.OnStartServer();
            return net;
        }

        /// <summary>
        /// A 40 × 40 m slab whose top face lies at the centre's height, for raycasts to land on.
        /// </summary>
        void Ground(Vector3 center)
        {
            var col = Add<BoxCollider>();
            col.transform.position = center + Vector3.down * 0.5f;
            col.size = new Vector3(40f, 1f, 40f);
        }

        /// <summary>
        /// Lists the non-empty slots as (item, count) pairs, so two bags compare by value.
        /// </summary>
        static (string, int)[] Stacks(Inventory inv) => inv.Slots.Where(s => s != null).Select(s => (s.itemId, s.count)).ToArray();

        [Fact]
        public void PickupGoesIntoTheBagOnlyWithinReach()
        {
            var world = Add<WorldGenerator>();
            _made.Add(ItemPickup.Spawn(new Vector3(160f, 0.3f, 100f), "cloth", 2, "p_test").gameObject);
            var net = ServerPlayer(new Vector3(166f, 0f, 100f));
            // From 6 m away the pickup is refused; from 1 m it is taken.
            net.CmdTakeWorldPickup("p_test");
            Assert.Equal(0, net.Character.Inv.CountOf("cloth"));

            net.transform.position = new Vector3(161f, 0f, 100f);
            net.CmdTakeWorldPickup("p_test");
            Assert.Equal(2, net.Character.Inv.CountOf("cloth"));
            // The taken id is recorded in the WorldGenerator.
            Assert.Contains("p_test", world.TakenPickupIds);
        }

        [Fact]
        public void DebrisYieldsUntilSpentAndThePondGivesWaterOnlyNearIt()
        {
            var net = ServerPlayer(new Vector3(100f, 0f, 160f));
            var pile = DebrisPile.Attach(new GameObject("Pile"), "d_test", 2);
            _made.Add(pile.gameObject);
            // A pile of 2 yields twice and then refuses. Whatever the two yields were, together
            // they fill the whole bag.
            Assert.True(pile.ServerHarvest(net.Character.Inv, net.transform, out _, out int a));
            Assert.True(pile.ServerHarvest(net.Character.Inv, net.transform, out _, out int b));
            Assert.False(pile.ServerHarvest(net.Character.Inv, net.transform, out _, out _));
            Assert.Equal(a + b, net.Character.Inv.Slots.Where(s => s != null).Sum(s => s.count));

            var pond = Add<BoxCollider>();
            pond.transform.position = new Vector3(110f, 0f, 160f);
            pond.size = new Vector3(4f, 3f, 4f);
            WaterSource.Attach(pond.gameObject);
            // The pond spans x 108 to 112, so the player at 100 is 8 m from it and gets nothing.
            // At 104 the gap is 4 m and one dirty water is given.
            net.CmdCollectWater();
            Assert.Equal(0, net.Character.Inv.CountOf("dirty_water"));
            net.transform.position = new Vector3(104f, 0f, 160f);
            net.CmdCollectWater();
            Assert.Equal(1, net.Character.Inv.CountOf("dirty_water"));
        }

        [Fact]
        public void LootIsRolledOnceAndKeptThroughTheSave()
        {
            var box = LootContainer.Attach(new GameObject("Box"), "c_test", "Medicine Box", "medical");
            _made.Add(box.gameObject);
            box.EnsureRolled();
            Assert.True(box.Rolled);
            Assert.NotEmpty(Stacks(box.Contents));
            box.Contents.TakeSlot(0);
            var left = Stacks(box.Contents);
            // After slot 0 is taken, a second EnsureRolled leaves the rest as it was, so the box
            // is rolled only once.
            box.EnsureRolled();
            Assert.Equal(left, Stacks(box.Contents));

            var loaded = LootContainer.Attach(new GameObject("Box"), "c_test", "Medicine Box", "medical");
            _made.Add(loaded.gameObject);
            // A fresh box loaded from the save reports Rolled and holds the same stacks, so
            // EnsureRolled adds nothing.
            loaded.FromSave(box.ToSave());
            loaded.EnsureRolled();
            Assert.True(loaded.Rolled);
            Assert.Equal(left, Stacks(loaded.Contents));
        }

        [Fact]
        public void WallIsBuiltWhereItsGhostStood()
        {
            Ground(new Vector3(140f, 0f, 140f));
            var grid = Add<GridSystem>();
            var bs = Add<BuildingSystem>();
            var net = Add<NetPlayer>();
            net.transform.position = new Vector3(140f, 0f, 136f);
            var player = Player.AttachLocalRig(net.gameObject);
            net.OnStartServer();
            // Both the local rig's bag and the server character's bag are stocked.
            foreach (var inv in new[] { player.Inventory, net.Character.Inv }) { inv.Add("wood_plank", 10); inv.Add("nails", 10); }
            // Looking down at the ground 3 m ahead, (140, 0, 139): the wall snaps to the line z = 139.
            player.Controller.Pitch = Mathf.Atan2(1.62f, 3f) * Mathf.Rad2Deg;
            // atan(1.62 / 3) pitches the view down from 1.62 m above the feet to the ground 3 m
            // ahead.
            player.Controller.ApplyLook();

            bs.StartPlacement("wall");
            // The ghost tiles' colliders go at the end of the frame (Object.Destroy), before the first Update.
            foreach (var c in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None)) if (c.name == "StampCell") Object.DestroyImmediate(c);
            // The ghost is posed, then placed, in that order.
            foreach (string step in new[] { "UpdateGhost", "Place" })
                typeof(BuildingSystem).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bs, null);
            // The wall fills x 139 to 140 and y 0 to 2 on z = 139, six cells.
            for (int x = 139; x <= 140; x++)
                for (int y = 0; y < 3; y++)
                    Assert.Equal(CellOrient.WallZ, Cell.Orient(grid.Grid.Get(x, y, 139)));
            // Cell (0, 0, 0) stays empty.
            Assert.Equal(0, grid.Grid.Get(0, 0, 0));
            // The wall's six cells cost 6 planks.
            Assert.Equal(10 - 6, net.Character.Inv.CountOf("wood_plank"));
        }

        [Fact]
        public void WallSnappedToAFoundationEdgeIsPlacedOnThatEdge()
        {
            Add<GridSystem>();
            var bs = Add<BuildingSystem>();
            var who = ServerPlayer(new Vector3(116f, 0f, 96f)).Character;
            who.Inv.Add("wood_plank", 20);
            who.Inv.Add("nails", 20);
            // The foundation at (120, 0, 100) lays floor sheets on x 119 to 120 and z 99 to 100,
            // and costs 4 planks.
            Assert.True(bs.ServerPlace(BuildPieceDatabase.Get("foundation"), new Vector3(120f, 0f, 100f), 0f, who, "p", out string reason), reason);

            // Aimed at the foundation's east edge (x = 121), as the ghost snaps it.
            var snap = typeof(BuildingSystem).GetMethod("SnapToCellEdge", BindingFlags.NonPublic | BindingFlags.Instance);
            // Aiming at (121.1, 0.1, 100.3) snaps to the edge x = 121 at the foundation's centre
            // z, turned 90°.
            var (pos, yaw) = ((Vector3, float))snap.Invoke(bs, new object[] { new Vector3(121.1f, 0.1f, 100.3f) });
            Assert.Equal((new Vector3(121f, 0f, 100f), 90f), (pos, yaw));
            Assert.True(bs.ServerPlace(BuildPieceDatabase.Get("wall"), pos, yaw, who, "p", out reason), reason);

            var grid = GridSystem.Instance.Grid;
            for (int y = 0; y < 3; y++)
                for (int z = 99; z <= 100; z++)
                    Assert.Equal(CellOrient.WallX, Cell.Orient(grid.Get(121, y, z)));
            for (int x = 119; x <= 120; x++)
                for (int z = 99; z <= 100; z++)
                    Assert.Equal((true, CellOrient.PlateY), (Cell.IsSheet(grid.Get(x, 0, z)), Cell.Orient(grid.Get(x, 0, z))));
            // 20 planks minus 4 for the foundation and 6 for the wall leave 10.
            Assert.Equal(20 - 4 - 6, who.Inv.CountOf("wood_plank"));
        }

        [Fact]
        public void GridCellPlacedThenRemovedGivesBackItsSalvage()
        {
            var grid = Add<GridSystem>();
            var who = ServerPlayer(new Vector3(136f, 0f, 100f)).Character;
            who.Inv.Add("wood_plank", 5);
            who.Inv.Add("stone_chunk", 3);
            // A soft-wood block costs 2 planks and a stone block 3 stone chunks, so a second stone
            // block cannot be paid for.
            Assert.True(grid.ServerTryPlace(140, 0, 100, CellClass.Block, CellMaterial.WoodSoft, 0, who, "p", out string reason), reason);
            Assert.True(grid.ServerTryPlace(141, 0, 100, CellClass.Block, CellMaterial.Stone, 0, who, "p", out reason), reason);
            Assert.Equal((3, 0), (who.Inv.CountOf("wood_plank"), who.Inv.CountOf("stone_chunk")));
            Assert.False(grid.ServerTryPlace(142, 0, 100, CellClass.Block, CellMaterial.Stone, 0, who, "p", out reason));
            Assert.Equal("missing materials", reason);

            // Salvage is less than the cost: 1 of 2 planks and 2 of 3 stones, added to the bag for
            // 3 + 1 planks and 0 + 2 stones.
            Assert.True(grid.ServerTryRemove(140, 0, 100, who, out reason, out string salvage), reason);
            Assert.Equal("1 Salvaged Plank", salvage);
            Assert.True(grid.ServerTryRemove(141, 0, 100, who, out reason, out salvage), reason);
            Assert.Equal("2 Stone", salvage);
            Assert.Equal((4, 2), (who.Inv.CountOf("wood_plank"), who.Inv.CountOf("stone_chunk")));
            // The same cell, removed again, is found empty.
            Assert.False(grid.ServerTryRemove(140, 0, 100, who, out reason, out _));
            Assert.Equal("nothing there", reason);
        }

        [Fact]
        public void DoorHangsInAGridDoorwayAndSwingsOpenAndShut()
        {
            var grid = Add<GridSystem>();
            var bs = Add<BuildingSystem>();
            // Two walls at x 98 and 102 flank a doorway at 100, all on z = 121, placed without a
            // player or a cost.
            foreach (var (id, x) in new[] { ("wall", 98f), ("wall", 102f), ("doorway", 100f) })
                Assert.True(grid.ServerTryPlaceStamp(id, new Vector3(x, 0f, 121f), 0f, null, null, out string why), why);
            grid.FlushDirtyViews(true);   // the chunk colliders, as LateUpdate builds them

            // Searching from (100.2, 0, 120.4) within 1.6 m finds the doorway and centres the door
            // on x = 100 at z 121.05.
            Assert.True(bs.TryFindGridDoorwayPose(new Vector3(100.2f, 0f, 120.4f), 1.6f, out Vector3 pos, out float yaw));
            Assert.Equal(new Vector3(100f, 0f, 121.05f), pos);
            var who = ServerPlayer(new Vector3(100f, 0f, 118f)).Character;
            who.Inv.Add("wood_plank", 1);
            who.Inv.Add("scrap_metal", 1);
            Assert.True(bs.ServerPlace(BuildPieceDatabase.Get("door"), pos, yaw, who, "p", out string reason), reason);

            // Placed holds only the door, and its Door component sits on a child.
            var door = bs.Placed.Single().GetComponentInChildren<Door>();
            door.Toggle();
            Assert.True(door.IsOpen);
            door.Toggle();
            Assert.False(door.IsOpen);
        }

        [Fact]
        public void ClaimedBedIsSleptInAndIsWhereThePlayerRespawns()
        {
            // A server hub on port 7792 lets the NetPlayer be spawned as a network object. The
            // finally block stops it even when an assertion fails.
            var hub = Object.Instantiate(Resources.Load<GameObject>("Net/ZG_NetworkHub"));
            _made.Add(hub);
            hub.GetComponent<Tugboat>().SetPort(7792);
            var nm = hub.GetComponent<NetworkManager>();
            nm.ServerManager.StartConnection();
            try
            {
                Ground(new Vector3(100f, 0f, 140f));
                var bs = Add<BuildingSystem>();
                var net = Add<NetPlayer>();
                net.gameObject.AddComponent<NetworkObject>();
                net.transform.position = new Vector3(100f, 0f, 138f);
                nm.ServerManager.Spawn(net.gameObject);
                var c = net.Character;
                // With no bed claimed, the respawn position is zero.
                Assert.Equal(Vector3.zero, net.ServerRespawnPosition());
                c.Inv.Add("wood_plank", 2);
                c.Inv.Add("cloth", 4);
                Assert.True(bs.ServerPlace(BuildPieceDatabase.Get("bed"), new Vector3(100f, 0f, 140f), 0f, c, "p", out string reason), reason);

                net.CmdClaimBedLocal(bs.Placed.Single());
                Assert.Same(bs.Placed.Single(), c.Bed);

                // Asleep before midnight, the night ends on the next day; after midnight the day
                // has already begun, so morning comes on it with no second new day.
                var tm = Add<TimeManager>();
                int newDays = 0;
                tm.OnNewDay += () => newDays++;
                // Each case gives the start day and hour, then the morning's day and the new-day
                // events expected. Day 1 at 23:00 wakes on day 2 at 6 with one event; day 3 at
                // 02:00 wakes on day 3 with none.
                foreach (var (day, hour, morning, days) in new[] { (1, 23f, 2, 1), (3, 2f, 3, 0) })
                {
                    tm.SetTime(day, hour);
                    newDays = 0;
                    net.CmdSleepLocal(bs.Placed.Single());
                    NetPlayer.ServerTrySleepCycle();
                    Assert.Equal((morning, 6f, days), (tm.Day, tm.Hour, newDays));
                }
                c.Damage(500f);
                Assert.True(c.IsDead);
                net.CmdRespawn();
                Assert.False(c.IsDead);
                // The respawn is at the bed: 1.2 up and 0.8 along z from its origin at (100, 0,
                // 140).
                Assert.Equal(new Vector3(100f, 1.2f, 140.8f), net.ServerRespawnPosition());
            }
            finally { nm.ServerManager.StopConnection(false); }
        }

        [Fact]
        public void DebrisChunkOnADenseRubbleFieldDrawsEveryPiece()
        {
            var grid = Add<GridSystem>();
            // Fills a 20 × 20 area of concrete rubble at ground level.
            for (int x = 100; x < 120; x++)
                for (int z = 100; z < 120; z++)
                    grid.Grid.Set(x, 0, z, Cell.Make(CellClass.Rubble, CellMaterial.Concrete));
            var scatter = DebrisScatter.Create(null, 1337);
            _made.Add(scatter.gameObject);
            // Chunk (5, 5) spans x and z 100 to 120, all rubble.
            var chunk = typeof(DebrisScatter).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scatter, new object[] { 5, 5 });
            // Build returns a chunk object whose Mesh and Tris fields are read by reflection.
            var mesh = (Mesh)chunk.GetType().GetField("Mesh").GetValue(chunk);
            // More than 65535 vertices will not fit a 16-bit index buffer. The triangle count
            // matching Tris shows that every piece was still drawn.
            Assert.True(mesh.vertexCount > 65535);
            Assert.Equal((int)chunk.GetType().GetField("Tris").GetValue(chunk), mesh.triangles.Length / 3);
        }

        [Fact]
        public void TreeLodsOfOneVariantLeanAlikeAndTheirFoliageFacesOut()
        {
            // The centre of the trunk's top ring (5 rings of 6 sides near, 3 of 4 far) is the lean.
            Vector3 Top(Mesh m, int sides, int rings)
            {
                var v = m.vertices;
                // The top ring's vertices start at rings × (sides + 1): 35 to 40 near, 15 to 18
                // far. Their average is the ring's centre.
                return Enumerable.Range(rings * (sides + 1), sides).Aggregate(Vector3.zero, (a, i) => a + v[i]) / sides;
            }
            var near = TreeMeshFactory.Build(VisualFactory.TreeSpecies.Willow, VisualFactory.TreeLod.Near, 1);
            var far = TreeMeshFactory.Build(VisualFactory.TreeSpecies.Willow, VisualFactory.TreeLod.Far, 1);
            // The two LODs' top centres must agree within 1 cm.
            Assert.True((Top(near, 6, 5) - Top(far, 4, 3)).magnitude < 0.01f);
            foreach (var m in new[] { near, far })
            {
                var v = m.vertices;
                var n = m.normals;
                // In submesh 1, each triangle's winding normal must point the same way as the sum
                // of its vertex normals.
                var t = m.GetTriangles(1);
                for (int i = 0; i < t.Length; i += 3)
                    Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) > 0f);
            }
        }

        // A player the server holds 2 m from a workbench they built at (100, 0, z), with the given scrap left for
        // the nail recipe.
        NetPlayer AtWorkbench(float z, int scrap)
        {
            Ground(new Vector3(100f, 0f, z));
            var bs = Add<BuildingSystem>();
            var net = ServerPlayer(new Vector3(100f, 0f, z - 2f));
            foreach (var (id, n) in new[] { ("wood_plank", 4), ("scrap_metal", scrap), ("nails", 4) }) net.Character.Inv.Add(id, n);
            // The bench is paid from the stock. The craft tests show it takes 2 scrap and all 4
            // nails.
            Assert.True(bs.ServerPlace(BuildPieceDatabase.Get("workbench"), new Vector3(100f, 0f, z), 0f, net.Character, "p", out string reason), reason);
            return net;
        }

        static Recipe Nails => RecipeDatabase.All.Single(r => r.Id == "r_nails");

        [Fact]
        public void CraftingAtAWorkbenchTurnsIngredientsIntoTheProduct()
        {
            // After the bench, 1 scrap is left. The recipe spends it and makes 4 nails.
            var who = AtWorkbench(180f, 3).Character;
            Assert.True(CraftingSystem.ServerCraft(Nails, who, out string reason), reason);
            Assert.Equal((0, 4), (who.Inv.CountOf("scrap_metal"), who.Inv.CountOf("nails")));
        }

        [Fact]
        public void CraftIsRefusedWithoutIngredientsOrAwayFromTheStationAndTakesNothing()
        {
            var net = AtWorkbench(200f, 2);
            var who = net.Character;
            // With 2 scrap at the start, none is left after the bench.
            Assert.False(CraftingSystem.ServerCraft(Nails, who, out string reason));
            Assert.Equal("missing materials", reason);

            who.Inv.Add("scrap_metal", 1);
            // Moved to 5 m from the bench at z 200, the player is refused, and the refusal takes
            // nothing.
            net.transform.position = new Vector3(100f, 0f, 205f);
            Assert.False(CraftingSystem.ServerCraft(Nails, who, out reason));
            Assert.Equal("needs a workbench", reason);
            Assert.Equal((1, 0), (who.Inv.CountOf("scrap_metal"), who.Inv.CountOf("nails")));
        }

        [Fact]
        public void SatchelBlastDamagesCellsAroundItAndWhatItHeldUpFalls()
        {
            var grid = Add<GridSystem>();
            // A pillar with an arm toward -z, and a lone block on the ground 2.6 m off.
            foreach (var (x, y, z) in new[] { (180, 0, 100), (180, 1, 100), (180, 1, 99), (180, 1, 98), (177, 0, 100) })
                Assert.True(grid.ServerTryPlace(x, y, z, CellClass.Block, CellMaterial.WoodSoft, 0, null, null, out string why), why);

            // The lone block at x 177 lies about 2.6 m from this blast point.
            Explosion.ServerDetonate(new Vector3(179.61f, 0.15f, 100.54f), 3.2f, 220, 90f, GameConfig.SatchelKnockback);
            // The arm's tip is only scratched by the blast: it stands until its support is gone.
            Assert.True(Cell.IsBlock(grid.Grid.Get(180, 1, 98)));
            // Forty solver ticks let the collapse run here.
            for (int i = 0; i < 40; i++) grid.Solver.Tick(50d, 0.02f);

            foreach (var (x, y, z) in new[] { (180, 0, 100), (180, 1, 100), (180, 1, 99), (180, 1, 98) })
                Assert.False(Cell.IsBlock(grid.Grid.Get(x, y, z)), $"{x},{y},{z} still stands");
            ushort lone = grid.Grid.Get(177, 0, 100);
            Assert.True(Cell.IsBlock(lone));
            // The lone block stands, but its state has moved off 0 after the blast.
            Assert.True(Cell.State(lone) > 0);
        }
    }
}
