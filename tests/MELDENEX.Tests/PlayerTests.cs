/*
 * Tests the player's vitals, bag, weapon slots and attacks with no network running. Objects a test
 * makes go through Keep and are destroyed in Dispose. ServerPlayer starts a NetPlayer as the
 * server would, so its Cmd methods act directly on the server-held Character. Vitals sets health,
 * hunger and thirst in one save record that ApplyRecordRemote or FromSave takes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace MELDENEX.Tests
{
    // The player's jobs through its own scripts: the host's rig as NetPlayer builds it, and a
    // player as the server holds it (NetPlayer started on the server, its requests run in place).
    public class PlayerTests : IDisposable
    {
        /// <summary>
        /// Holds every object a test makes. xUnit creates a new instance per test, so Dispose
        /// clears one test's objects.
        /// </summary>
        readonly List<Object> _made = new List<Object>();

        public void Dispose()
        {
            // Skips entries already destroyed, which Unity's overloaded null check reports as
            // null.
            foreach (var o in _made) if (o != null) Object.DestroyImmediate(o);
        }

        /// <summary>
        /// A component is tracked by its GameObject so the whole object is destroyed, and the
        /// argument is returned for inline use.
        /// </summary>
        T Keep<T>(T o) where T : Object { _made.Add(o is Component c ? c.gameObject : (Object)o); return o; }

        // A player the server holds, started as FishNet starts a spawned NetPlayer; with no owner
        // it is a remote player, whose vitals, bag and magazine the server keeps.
        NetPlayer ServerPlayer(Vector3 at)
        {
            var go = Keep(new GameObject("NetPlayer"));
            go.transform.position = at;
            var net = go.AddComponent<NetPlayer>();
            net.OnStartServer();
            return net;
        }

        /// <summary>
        /// Stamina is fixed at 100, the bag is empty and slot 1 is equipped; only the three needs
        /// vary.
        /// </summary>
        static PlayerSave Vitals(float health, float hunger, float thirst) =>
            new PlayerSave { health = health, hunger = hunger, thirst = thirst, stamina = 100f, items = new List<ItemStack>(), equippedSlot = 1 };

        [Fact]
        public void HostRigIsHurtDiesAndRespawnsThroughItsServerCharacter()
        {
            // A GameManager must exist for the death to show as PlayerDead.
            var gm = Keep(new GameObject("GameManager")).AddComponent<GameManager>();
            var go = Keep(new GameObject("NetPlayer"));
            var net = go.AddComponent<NetPlayer>();
            var player = Player.AttachLocalRig(go);
            // true builds the character over the host's local rig; the Same check shows the two
            // share one inventory.
            var character = new ServerCharacter(net, true);
            Assert.Same(player.Inventory, character.Inv);

            player.Stats.FromSave(Vitals(100f, 50f, 40f));
            character.Damage(30f);
            Assert.Equal(70f, player.Stats.Health);
            // The water bottle raises thirst from 40 to 90 and leaves hunger at 50.
            character.ApplyConsume(ItemDatabase.Get("water_bottle"));
            Assert.Equal((50f, 90f), (player.Stats.Hunger, player.Stats.Thirst));

            character.Damage(80f);
            Assert.True(player.IsDead);
            Assert.True(character.IsDead);
            Assert.True(gm.PlayerDead);
            // Healing a dead character does nothing: health stays at 0.
            character.Heal(50f);
            Assert.Equal(0f, player.Stats.Health);

            // Revive alone does not move the player. ApplyLocalRespawn sets the position and, with
            // it, health comes back at 55.
            character.Revive();
            player.ApplyLocalRespawn(new Vector3(4f, 1f, -26f), false);
            Assert.False(player.IsDead);
            Assert.False(gm.PlayerDead);
            Assert.Equal(55f, player.Stats.Health);
            Assert.Equal(new Vector3(4f, 1f, -26f), player.transform.position);
        }

        [Fact]
        public void NeedsDrainRegenerateAboveThresholdAndStarveWhenEmpty()
        {
            var c = ServerPlayer(new Vector3(500f, 0f, 400f)).Character;
            c.ApplyRecordRemote(Vitals(50f, 60f, 60f));
            // Ten seconds drain hunger by 0.14 and thirst by 0.19 a second. With both needs at 60,
            // health regenerates 0.7 a second: 50 to 57.
            c.TickRemote(10f);
            Assert.Equal(60f - 1.4f, c.Hunger, 3);
            Assert.Equal(60f - 1.9f, c.Thirst, 3);
            Assert.Equal(50f + 7f, c.Health, 3);

            // Below the threshold health holds; each empty need costs 1.4 a second.
            c.ApplyRecordRemote(Vitals(50f, 50f, 60f));
            // With hunger at 50 there is no gain in one second, while 60 above allowed one, so the
            // threshold lies above 50.
            c.TickRemote(1f);
            Assert.Equal(50f, c.Health, 3);
            c.ApplyRecordRemote(Vitals(50f, 0f, 0f));
            // Both needs empty for 2 s: 2 needs × 1.4 × 2 s = 5.6 health lost.
            c.TickRemote(2f);
            Assert.Equal(50f - 5.6f, c.Health, 3);
        }

        [Fact]
        public void DeathIsFinalUntilRespawnWhichRevivesWithFloorsAtTheSpawn()
        {
            var net = ServerPlayer(new Vector3(500f, 0f, 410f));
            var c = net.Character;
            c.ApplyRecordRemote(Vitals(10f, 12f, 80f));
            net.CmdRespawn();
            Assert.Equal(10f, c.Health);   // the living are not respawned

            c.Damage(25f);
            Assert.True(c.IsDead);
            c.Heal(40f);
            Assert.Equal(0f, c.Health);
            // Respawn gives health 55, raises hunger from 12 to its floor of 30, keeps thirst at
            // 80 and fills stamina.
            net.CmdRespawn();
            Assert.False(c.IsDead);
            Assert.Equal((55f, 30f, 80f, 100f), (c.Health, c.Hunger, c.Thirst, c.Stamina));
        }

        [Fact]
        public void UsingFoodAndDrinkRaisesNeedsUpToTheCapAndSpendsOne()
        {
            var net = ServerPlayer(new Vector3(500f, 0f, 420f));
            var c = net.Character;
            c.ApplyRecordRemote(Vitals(40f, 40f, 35f));
            c.Inv.Add("mre", 2);
            c.Inv.Add("water_bottle", 1);
            c.Inv.Add("medkit", 1);
            c.Inv.Add("scrap", 1);

            // Slot order follows the Add calls. The MRE takes hunger from 40 to the cap of 100 and
            // thirst from 35 to 45.
            net.CmdUseSlot(0);
            Assert.Equal((100f, 45f), (c.Hunger, c.Thirst));
            Assert.Equal(1, c.Inv.CountOf("mre"));
            // The water adds 50 to thirst: 45 to 95.
            net.CmdUseSlot(1);
            Assert.Equal(95f, c.Thirst);
            // The medkit brings health from 40 to 100.
            net.CmdUseSlot(2);
            Assert.Equal(100f, c.Health);
            net.CmdUseSlot(3);   // not a consumable
            Assert.Equal(1, c.Inv.CountOf("scrap"));
        }

        [Fact]
        public void BagSelectsAStackWhoseItemItDoesNotKnowAndWillNotUseIt()
        {
            var go = Keep(new GameObject("NetPlayer"));
            go.AddComponent<NetPlayer>();
            var player = Player.AttachLocalRig(go);
            // An item this build has no definition for, as a server's bag snapshot can hold.
            player.Inventory.ApplyNetJson("{\"slots\":[{\"itemId\":\"rope_ladder\",\"count\":2}]}");
            // Finds the bag's controls by name among the canvas's children: buttons Slot0 and Use,
            // and the Detail text.
            var canvas = Keep(UIFactory.CreateCanvas("BagCanvas", 1));
            new InventoryUI(canvas.transform).OpenPlayerOnly();
            Button Named(string name) => canvas.GetComponentsInChildren<Button>().First(b => b.name == name);

            Named("Slot0").onClick.Invoke();
            Assert.Contains("rope_ladder", canvas.GetComponentsInChildren<Text>().First(t => t.name == "Detail").text);
            // Use is disabled for the unknown item, and invoking its onClick anyway leaves both
            // units in the bag.
            Assert.False(Named("Use").interactable);
            Named("Use").onClick.Invoke();
            Assert.Equal(2, player.Inventory.CountOf("rope_ladder"));
        }

        [Fact]
        public void SlotsTakeTheBestItemOfTheirKindInTheBag()
        {
            var bag = new Inventory(24);
            // Slot 2 takes the bag's bat; with the bag empty it is null.
            Assert.Null(PlayerCombat.SlotItemIdFor(2, bag));
            bag.Add("baseball_bat", 1);
            Assert.Equal("baseball_bat", PlayerCombat.SlotItemIdFor(2, bag));
            bag.Add("spiked_bat", 1);
            bag.Add("pipe_pistol", 1);
            bag.Add("torch", 1);
            bag.Add("hammer", 1);
            bag.Add("molotov", 1);
            // With these items slots 1 and 7 stay null. spiked_bat beats baseball_bat for slot 2,
            // and slots 3 to 6 take the pistol, torch, hammer and molotov.
            Assert.Equal(new[] { null, "spiked_bat", "pipe_pistol", "torch", "hammer", "molotov", null },
                new[] { 1, 2, 3, 4, 5, 6, 7 }.Select(s => PlayerCombat.SlotItemIdFor(s, bag)));
        }

        [Fact]
        public void PistolShotsSpendTheMagazineAndReloadTakesOnlyWhatFits()
        {
            var net = ServerPlayer(new Vector3(500f, 0f, 430f));
            var c = net.Character;
            c.Inv.Add("pipe_pistol", 1);
            c.Inv.Add("pistol_ammo", 7);
            var pale = Keep(PaleZombie.Spawn(new Vector3(500f, 0f, 440f), PaleVariant.Common));
            Vector3 eye = new Vector3(500f, 1.5f, 430f);

            // Slot 3 is the pistol, whose magazine starts empty.
            net.CmdAttack(eye, Vector3.forward, 3);
            Assert.Equal(0, c.MagAmmo);   // empty: nothing fired
            // Reload fills the magazine to 6 from the 7 rounds, leaving 1 in the bag.
            net.CmdReload(3);
            Assert.Equal((6, 1), (c.MagAmmo, c.Inv.CountOf("pistol_ammo")));
            net.CmdAttack(eye, Vector3.forward, 3);
            Assert.Equal(5, c.MagAmmo);
            Assert.False(pale.IsDead);
            // The pale 10 m ahead dies on the second hit.
            net.CmdAttack(eye, Vector3.forward, 3);
            Assert.True(pale.IsDead);
            Assert.Equal(4, c.MagAmmo);

            // Reload takes only what fits and what is there: 1 round, so the magazine goes from 4
            // to 5 and the bag to 0.
            net.CmdReload(3);
            Assert.Equal((5, 0), (c.MagAmmo, c.Inv.CountOf("pistol_ammo")));
            net.CmdReload(3);   // no rounds left
            Assert.Equal(5, c.MagAmmo);
        }

        [Fact]
        public void BatSwingsStrikeThePaleInReach()
        {
            var net = ServerPlayer(new Vector3(500f, 0f, 450f));
            net.Character.Inv.Add("spiked_bat", 1);
            // The pale stands 1.6 m ahead, within bat reach, and takes two swings from slot 2.
            var pale = Keep(PaleZombie.Spawn(new Vector3(500f, 0f, 451.6f), PaleVariant.Common));
            Vector3 eye = new Vector3(500f, 1.5f, 450f);
            net.CmdAttack(eye, Vector3.forward, 2);
            Assert.False(pale.IsDead);
            net.CmdAttack(eye, Vector3.forward, 2);
            Assert.True(pale.IsDead);
        }

        [Fact]
        public void ThrownMolotovSetsTheWoodItLandsOnBurningAndTwoBeatsPutItOut()
        {
            var grid = Keep(new GameObject("GridSystem")).AddComponent<GridSystem>();
            for (int x = 30; x < 32; x++)
                Assert.True(grid.ServerTryPlace(x, 0, 30, CellClass.Block, CellMaterial.WoodSoft, 0, null, null, out string reason), reason);
            // The ground under the blocks gives the thrown molotov a surface to land on.
            var ground = Keep(new GameObject("Ground")).AddComponent<BoxCollider>();
            ground.transform.position = new Vector3(30f, -0.5f, 30f);
            ground.size = new Vector3(20f, 1f, 20f);
            var net = ServerPlayer(new Vector3(30.5f, 0f, 28f));
            net.Character.Inv.Add("molotov", 2);

            // Slot 6 throws a molotov down and forward at 45°. Both soft-wood blocks are burning
            // right after, and one of the two molotovs is spent.
            net.CmdAttack(new Vector3(30.5f, 1.6f, 28f), new Vector3(0f, -1f, 1f), 6);
            Assert.True(Cell.IsBurning(grid.Grid.Get(30, 0, 30)));
            Assert.True(Cell.IsBurning(grid.Grid.Get(31, 0, 30)));
            Assert.Equal(1, net.Character.Inv.CountOf("molotov"));

            // One douse is not enough. The second puts out (30, 0, 30) while its neighbour keeps
            // burning.
            net.CmdDouseCell(30, 0, 30);
            Assert.True(Cell.IsBurning(grid.Grid.Get(30, 0, 30)));
            net.CmdDouseCell(30, 0, 30);
            Assert.False(Cell.IsBurning(grid.Grid.Get(30, 0, 30)));
            Assert.True(Cell.IsBurning(grid.Grid.Get(31, 0, 30)));
        }
    }
}
