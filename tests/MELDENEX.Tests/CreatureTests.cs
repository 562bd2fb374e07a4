/*
 * Each test gets a fresh local player rig and the catalog's "dev" survivor, built after
 * FactionManager is reset. Dispose ends any open dialogue, destroys both objects and resets the
 * factions again. The dialogue tests drive the shared DialogueSystem singleton through Interact
 * and Pick, then check the inventory, recruit state and mode after each step. The trade and Pale
 * tests start a FishNet server of their own and tear it down in a finally block, so no listener or
 * spawned object carries into the next test.
 */
using System;
using System.Linq;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting.Tugboat;
using UnityEngine;
using Xunit;

namespace MELDENEX.Tests
{
    // The creatures' rules through their own scripts: the dialogue's conditions and actions on a
    // survivor, a Pale's death and network byte, and the bandits' hostility.
    public class CreatureTests : IDisposable
    {
        readonly Player _player;
        readonly SurvivorNPC _dev;

        public CreatureTests()
        {
            // Reputation is static state, so it is cleared before each test; otherwise a test that
            // changes bandit standing would change the others.
            FactionManager.Reset();
            var go = new GameObject("Player");
            go.AddComponent<NetPlayer>();
            _player = Player.AttachLocalRig(go);
            var cat = NpcCatalog.Get("dev");
            _dev = SurvivorNPC.Create("dev", cat.DisplayName, new Vector3(300f, 0f, 300f), Faction.Holdout, cat.DialogueTreeId,
                cat.BodyColor, cat.LabelColor, true, false, false, 1.5f);
        }

        public void Dispose()
        {
            // DialogueSystem.Instance outlives the test object, so a talk left open here would
            // still be active when the next test's survivor is interacted with.
            DialogueSystem.Instance.End();
            UnityEngine.Object.DestroyImmediate(_dev.gameObject);
            UnityEngine.Object.DestroyImmediate(_player.gameObject);
            FactionManager.Reset();
        }

        static DialogueSystem Dialogue => DialogueSystem.Instance;

        /// <summary>
        /// Gives the labels of the options the current node shows right now, in their shown order,
        /// so conditions such as "has food" are evaluated at the moment of the call.
        /// </summary>
        static string[] Labels() => Dialogue.GetVisibleOptions().Select(o => o.Label).ToArray();

        /// <summary>
        /// Chooses the first visible option whose label starts with the prefix; First throws when
        /// none matches, so a missing option fails the test without a separate assert.
        /// </summary>
        static void Pick(string labelStart) => Dialogue.Choose(Dialogue.GetVisibleOptions().First(o => o.Label.StartsWith(labelStart)));

        [Fact]
        public void FoodRecruitsTheSurvivorWhoThenWaitsAndFollowsOnCommand()
        {
            // Two MREs are given so that a count of 1 afterwards proves exactly one was taken, not
            // the whole stack.
            _player.Inventory.Add("mre", 2);
            _dev.Interact(_player);
            Assert.True(Dialogue.Active);
            Assert.Equal("Dev", Dialogue.SpeakerName);
            Pick("Easy.");
            Pick("[Give food]");
            Assert.Equal(1, _player.Inventory.CountOf("mre"));
            Assert.True(_dev.Recruited);
            // The recruiting player's network identity becomes the survivor's owner, which is what
            // later routes its Interact to the companion menu.
            Assert.Same(_player.Net, _dev.OwnerNet);
            Assert.Equal(SurvivorNPC.NpcMode.Follow, _dev.Mode);
            Assert.Equal("joined", Dialogue.CurrentNode.Id);
            Pick("Welcome aboard");
            Assert.False(Dialogue.Active);

            // Its owner now opens the companion menu.
            _dev.Interact(_player);
            Assert.Equal("companion", Dialogue.CurrentNode.Id);
            Pick("Wait here.");
            Assert.Equal(SurvivorNPC.NpcMode.Wait, _dev.Mode);
            // Each companion command closes the talk, so every further command needs a fresh
            // Interact first.
            Assert.False(Dialogue.Active);
            _dev.Interact(_player);
            Pick("Follow me.");
            Assert.Equal(SurvivorNPC.NpcMode.Follow, _dev.Mode);
        }

        [Fact]
        public void OptionsFollowFoodAndWhetherTheSurvivorIsRecruited()
        {
            _dev.Interact(_player);
            Pick("Easy.");
            // Without food only the leave option shows; adding canned beans adds the give option,
            // so food items other than MRE also satisfy the condition.
            Assert.Equal(new[] { "I'll come back with food." }, Labels());
            _player.Inventory.Add("canned_beans", 1);
            Assert.Equal(2, Labels().Length);

            // Recruited by someone else: the stranger's opening no longer offers to join.
            Dialogue.StartDialogue("dev", "dev", "Dev", isOwnCompanion: false, isRecruited: true);
            Assert.Equal(new[] { "I'll leave you be." }, Labels());
        }

        [Fact]
        public void LetsTradeOpensTheStockSoAStackMovesIntoTheBagAndBack()
        {
            // A host as NetBoot starts one: the hub's server and local client, the player spawned for that client.
            NetworkManager nm = NetHandshakeTests.Handshake(0);
            var petra = SurvivorNPC.Create("maria", "Petra", new Vector3(320f, 0f, 300f), Faction.Traders, "maria", Color.white, Color.white, isTrader: true);
            var go = new GameObject("Host");
            try
            {
                go.AddComponent<NetworkObject>();
                var net = go.AddComponent<NetPlayer>();
                // Spawns the host's player object owned by the only connected client, so the
                // NetPlayer's commands below act for that client.
                nm.ServerManager.Spawn(go, nm.ServerManager.Clients.Values.Single());
                petra.Interact(Player.Local);
                Pick("Let's trade.");
                // Index of the trader's gunpowder stack; the later asserts show it holds 6 and
                // that the whole stack moves in one transfer.
                int slot = petra.TraderStock.Slots.ToList().FindIndex(s => s != null && s.itemId == "gunpowder");
                // fromOther: true moves the slot out of the trader's stock into the player's bag;
                // false moves a bag slot back to the trader.
                net.CmdTransferSlot(slot, fromOther: true);
                Assert.Equal(6, Player.Local.Inventory.CountOf("gunpowder"));
                Assert.Equal(0, petra.TraderStock.CountOf("gunpowder"));
                // The bag slot is looked up again because the moved stack can land in any free
                // slot of the bag.
                net.CmdTransferSlot(Player.Local.Inventory.Slots.ToList().FindIndex(s => s != null && s.itemId == "gunpowder"), fromOther: false);
                Assert.Equal(6, petra.TraderStock.CountOf("gunpowder"));

                // Closing the panel ends the session: nothing more moves.
                net.CmdCloseSession();
                // The same stock index is tried again after closing; the bag staying at 0 shows
                // that transfers need an open trade session.
                net.CmdTransferSlot(slot, fromOther: true);
                Assert.Equal(0, Player.Local.Inventory.CountOf("gunpowder"));
            }
            finally
            {
                // Stopping the server and destroying the manager, host and trader releases the
                // port and the spawned objects even when an assert above failed.
                nm.ServerManager.StopConnection(false);
                UnityEngine.Object.DestroyImmediate(nm.gameObject);
                UnityEngine.Object.DestroyImmediate(go);
                UnityEngine.Object.DestroyImmediate(petra.gameObject);
            }
        }

        [Fact]
        public void GivingFoodThatIsGoneEndsTheTalkWithoutRecruiting()
        {
            _player.Inventory.Add("mre", 1);
            _dev.Interact(_player);
            Pick("Easy.");
            // The first visible option is taken as the give option, and it is held while the food
            // is removed, so the choice is made on a stale list and the action has to recheck the
            // bag.
            var give = Dialogue.GetVisibleOptions()[0];
            _player.Inventory.Remove("mre", 1);
            Dialogue.Choose(give);
            Assert.False(Dialogue.Active);
            Assert.False(_dev.Recruited);
        }

        [Fact]
        public void PaleDiesToDamageDropsLootAndItsRemovalDespawnsItsShell()
        {
            // A started server (the hub prefab on a port of its own), as NetBoot starts it.
            var hub = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Net/ZG_NetworkHub"));
            hub.GetComponent<Tugboat>().SetPort(7794);
            var nm = hub.GetComponent<NetworkManager>();
            // Sets the static NetBoot.Manager so game code that looks for the running manager
            // finds this hub; the finally block clears it again.
            typeof(NetBoot).GetProperty(nameof(NetBoot.Manager)).SetValue(null, nm);
            nm.ServerManager.StartConnection();
            try
            {
                var z = PaleZombie.Spawn(new Vector3(300f, 0f, 320f), PaleVariant.Common);
                // Single fails when no shell, or more than one shell, mirrors this zombie, so it
                // also checks that Spawn made exactly one networked shell.
                var shell = UnityEngine.Object.FindObjectsByType<NetPale>(FindObjectsSortMode.None).Single(p => p.ServerPale == z);
                Assert.True(shell.IsSpawned);

                // Half of the configured health leaves the Pale alive; the second half below must
                // kill it exactly.
                z.TakeDamage(GameConfig.PaleHealth / 2f, null);
                Assert.False(z.IsDead);
                // The first draw of the killing blow decides the drop; pick a seed that drops.
                int seed = 0;
                // Tries seeds 1, 2, 3 and so on until the first Random.value after InitState is
                // below 0.4, the value this test treats as a drop; the seed is then set again so
                // the killing blow draws that same first value.
                do UnityEngine.Random.InitState(++seed); while (UnityEngine.Random.value >= 0.4f);
                UnityEngine.Random.InitState(seed);
                z.TakeDamage(GameConfig.PaleHealth / 2f, null);
                Assert.True(z.IsDead);
                Assert.Equal(PaleAnimState.Dead, z.VisState);
                // Single also asserts that exactly one pickup was dropped.
                var drop = UnityEngine.Object.FindObjectsByType<NetPickup>(FindObjectsSortMode.None).Single();
                Assert.Contains(drop.ItemId.Value, new[] { "scrap", "cloth", "bandage", "canned_beans" });

                // Destroying the server Pale must both remove it from PaleZombie.All and despawn
                // its network shell, without any explicit despawn call.
                UnityEngine.Object.DestroyImmediate(z.gameObject);
                Assert.DoesNotContain(z, PaleZombie.All);
                Assert.False(shell.IsSpawned);
                // The pickup is despawned here so it does not remain for the next test's
                // FindObjectsByType.
                drop.Despawn();
            }
            finally
            {
                nm.ServerManager.StopConnection(false);
                typeof(NetBoot).GetProperty(nameof(NetBoot.Manager)).SetValue(null, null);
                UnityEngine.Object.DestroyImmediate(hub);
            }
        }

        [Fact]
        public void NetByteCarriesEveryVariantAndSex()
        {
            foreach (PaleVariant v in Enum.GetValues(typeof(PaleVariant)))
                foreach (PaleSex s in Enum.GetValues(typeof(PaleSex)))
                {
                    // Packing and then unpacking every variant and sex pair must give that pair
                    // back, which also shows that no two pairs share a byte.
                    PaleZombie.UnpackNetByte(PaleZombie.PackNetByte(v, s), out var v2, out var s2);
                    Assert.Equal((v, s), (v2, s2));
                }
        }

        [Fact]
        public void StrikingABanditTurnsTheWholeCrewHostile()
        {
            var bandit = BanditNPC.Create("bandit2", new Vector3(300f, 0f, 280f), false);
            try
            {
                // Reputation bought back to neutral: the crew leaves players alone until one strikes.
                FactionManager.AddRep(Faction.Bandits, 100);
                Assert.False(FactionManager.AreHostile(Faction.Bandits, Faction.Player));
                // The player's transform is passed as the attacker, so the hit is attributed to a
                // player and turns the faction hostile.
                bandit.TakeDamage(5f, _player.transform);
                Assert.True(FactionManager.AreHostile(Faction.Bandits, Faction.Player));
            }
            finally { UnityEngine.Object.DestroyImmediate(bandit.gameObject); }
        }
    }
}
