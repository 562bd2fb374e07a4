/*
 * Handles a player's world actions: attacks and throws, crafting and building, beds and sleep,
 * satchels, doors, dousing and the companion. Most public Cmd methods test IsServerInitialized: on
 * the host they call the Server* method directly, and on a client they send a ServerRpc that runs
 * the same Server* method on the server. The *Local variants take the server object itself and act
 * only on the host. Server* methods check the character, its life and a 5.5 m reach before acting.
 * They report back through DenyOwner or NotifyOwner, through direct calls to Player.Local when the
 * owner is local, or through TargetRpcs to a remote owner.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Attacks and throws, building, beds and sleep, satchels, doors, the companion and blast
    /// knockback. Every Cmd runs its Server* method on the host and otherwise asks the server.
    /// </summary>
    public partial class NetPlayer
    {
        // ---- Attacks (melee, ranged, thrown) ------------------------------

        /// <summary>Bare hands: used when the slot holds nothing.</summary>
        static readonly WeaponStats Fists = new WeaponStats
        {
            Damage = GameConfig.FistDamage, Range = GameConfig.FistRange,
            Cooldown = GameConfig.FistCooldown, NoiseRadius = GameConfig.NoiseWalk,
        };

        /// <summary>Uses whatever hotbar slot <paramref name="slot"/> holds, from the owner's eye
        /// along its aim.</summary>
        public void CmdAttack(Vector3 origin, Vector3 dir, int slot)
        {
            // On a host this runs in-process; a remote client's call is carried to the server by
            // RpcAttack.
            if (IsServerInitialized) ServerAttack(origin, dir, slot);
            else RpcAttack(origin, dir, slot);
        }

        [ServerRpc]
        private void RpcAttack(Vector3 origin, Vector3 dir, int slot) => ServerAttack(origin, dir, slot);

        /// <summary>
        /// The slot resolves to an item and its weapon stats. A thrown weapon wins over a ranged
        /// one. Anything else falls back to melee, using the fists when the item has no weapon. A
        /// dead attacker or a near-zero aim leaves the result Rejected with no effect, but the
        /// owner is still told.
        /// </summary>
        private void ServerAttack(Vector3 origin, Vector3 dir, int slot)
        {
            if (Character == null) return;
            string detail = null;
            var result = AttackOutcome.Rejected;
            var fx = AttackFx.None;
            string itemId = PlayerCombat.SlotItemIdFor(slot, Character.Inv);
            WeaponStats w = itemId != null ? ItemDatabase.Get(itemId)?.Weapon : null;
            // The limit is squared: aims shorter than 0.01 are refused before normalizing.
            if (!Character.IsDead && dir.sqrMagnitude > 0.0001f)
            {
                dir = dir.normalized;
                if (w != null && w.IsThrown) { result = ServerThrow(origin, dir, itemId); fx = AttackFx.Throw; }
                else if (w != null && w.Ranged)
                {
                    result = ServerFireRanged(origin, dir, w);
                    // An empty magazine clicks for the shooter only.
                    if (result != AttackOutcome.NoAmmo) fx = AttackFx.Shot;
                }
                else { result = ServerMelee(origin, dir, w ?? Fists, out detail); fx = AttackFx.Swing; }
            }
            // A local owner hears the result directly; a remote owner gets it by TargetRpc. With
            // no owner, nobody is told.
            if (Owner != null && Owner.IsLocalClient) Player.Local?.Combat.OnAttackResult((byte)result, detail);
            else if (Owner != null) TargetAttackResult(Owner, (byte)result, detail);
            // Effects go to observers only when something was attempted: a swing, a throw, or a
            // shot that had ammo.
            if (fx != AttackFx.None) ObserversAttackFx((byte)fx);
        }

        /// <summary>One molotov leaves the bag, flies from the eye and bursts where it first
        /// strikes: the grid cells there catch fire and creatures near it are burned.</summary>
        private AttackOutcome ServerThrow(Vector3 origin, Vector3 dir, string itemId)
        {
            // The molotov leaves the inventory before the arc is traced; if removing it fails,
            // nothing is thrown.
            if (!Character.Inv.Remove(itemId, 1)) return AttackOutcome.Rejected;
            // The start velocity is the aim scaled by the throw speed; gravity is added step by
            // step in ThrowImpact.
            Vector3 at = ThrowImpact(origin, dir * GameConfig.MolotovThrowSpeed);
            GridSystem.Instance?.ServerMolotovStrike(at);
            float r = GameConfig.MolotovRadius;
            // Burn falls off linearly: full at the burst, none at the radius.
            foreach (var z in PaleZombie.All.ToArray())
            {
                if (z == null || z.IsDead) continue;
                float d = Vector3.Distance(z.transform.position, at);
                if (d < r) z.TakeDamage(GameConfig.MolotovSplashDamage * (r - d) / r, transform);
            }
            foreach (var npc in NPCBase.All.ToArray())
            {
                if (npc == null || npc.IsDead) continue;
                float d = Vector3.Distance(npc.transform.position, at);
                if (d < r) npc.TakeDamage(GameConfig.MolotovSplashDamage * (r - d) / r, transform);
            }
            NoiseSystem.Emit(at, GameConfig.MolotovNoiseRadius, transform);
            // A host with graphics draws its own burst; the broadcast below carries it to the
            // others.
            if (!Net.Headless) VisualFactory.MolotovFx(at);
            NetWorld.Instance?.ServerBroadcastMolotov(at);
            return AttackOutcome.Thrown;
        }

        /// <summary>Steps a thrown arc (0.05 s steps, up to 6 s) until it meets anything other
        /// than a player; without a hit the last point of the arc is the burst.</summary>
        private static Vector3 ThrowImpact(Vector3 from, Vector3 velocity)
        {
            // 120 steps of 0.05 s give the 6 s cap. Each step moves with the old velocity and then
            // adds gravity. RaycastAll returns hits in no set order, so they are sorted by
            // distance and the nearest hit that is not a player wins. Triggers are ignored.
            const float step = 0.05f;
            for (int i = 0; i < 120; i++)
            {
                Vector3 next = from + velocity * step;
                velocity.y -= 9.81f * step;
                Vector3 seg = next - from;
                RaycastHit[] hits = Physics.RaycastAll(from, seg.normalized, seg.magnitude,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit h in hits)
                    if (!IsPlayerRoot(h.transform)) return h.point;
                from = next;
            }
            // With no hit, the burst sits where the arc ends after 6 s.
            return from;
        }

        private void PlayRemoteAttackFx(AttackFx kind)
        {
            // Sound comes from the held prop's muzzle when there is one, else from 1.5 m above the
            // body. The per-kind counters record how many remote effects played.
            Vector3 at = _heldProp != null ? _heldProp.MuzzleWorld() : transform.position + Vector3.up * 1.5f;
            if (kind == AttackFx.Shot) { RemoteShotFxCount++; ProceduralAudio.Play(Sfx.Gunshot, at, 0.9f); }
            else if (kind == AttackFx.Throw) { RemoteThrowFxCount++; ProceduralAudio.Play(Sfx.MeleeSwing, at, 0.7f); }
            else if (kind == AttackFx.Swing) { RemoteSwingFxCount++; ProceduralAudio.Play(Sfx.MeleeSwing, at, 0.6f); }
        }

        /// <summary>A blast push without damage. The owner moves its own body, so the push is
        /// handed to its controller.</summary>
        public void ServerApplyKnockback(Vector3 impulse)
        {
            // The owner's controller moves its body, so the impulse goes to that controller:
            // directly on the host, or by TargetRpc to a remote owner.
            if (Owner != null && Owner.IsLocalClient) Player.Local?.Controller?.AddImpulse(impulse);
            else if (Owner != null) TargetKnockback(Owner, impulse);
        }

        [TargetRpc]
        private void TargetKnockback(NetworkConnection conn, Vector3 impulse) =>
            Player.Local?.Controller?.AddImpulse(impulse);

        // ---- Crafting and building -----------------------------------------

        private bool ServerCraft(int recipeIndex)
        {
            // A bad index yields no recipe and a silent false; a refused craft tells the owner
            // why.
            Recipe recipe = RecipeDatabase.At(recipeIndex);
            if (recipe == null || Character == null) return false;
            if (!CraftingSystem.ServerCraft(recipe, Character, out string reason))
            { DenyOwner("Can't craft: " + reason + "."); return false; }
            NotifyOwner($"Crafted {ItemDatabase.Get(recipe.OutputItemId)?.Name} x{recipe.OutputCount}", Sfx.Craft);
            return true;
        }

        /// <summary>On a client the answer only means the request was sent.</summary>
        public bool CmdPlace(int pieceIndex, Vector3 pos, float yaw)
        {
            // On the host this returns the real outcome; a client gets true at once, and the
            // verdict comes later by TargetPlaceResult.
            if (IsServerInitialized) return ServerPlace(pieceIndex, pos, yaw);
            RpcPlace(pieceIndex, pos, yaw);
            return true;
        }

        private bool ServerPlace(int pieceIndex, Vector3 pos, float yaw)
        {
            var pieces = BuildPieceDatabase.All;
            // Out-of-range piece indexes are dropped without a message.
            if (Character == null || BuildingSystem.Instance == null || pieceIndex < 0 || pieceIndex >= pieces.Count) return false;
            bool ok = BuildingSystem.Instance.ServerPlace(pieces[pieceIndex], pos, yaw, Character, PlayerId, out string reason);
            if (!ok) DenyOwner("Can't build: " + reason + ".");
            // A remote owner hears both success and failure here; ServerPlaceCell below sends a
            // result only on success.
            if (Owner != null && !Owner.IsLocalClient) TargetPlaceResult(Owner, ok);
            return ok;
        }

        public bool CmdPlaceCell(int x, int y, int z, byte cls, byte mat, byte orient)
        {
            if (IsServerInitialized) return ServerPlaceCell(x, y, z, cls, mat, orient);
            RpcPlaceCell(x, y, z, cls, mat, orient);
            return true;
        }

        private bool ServerPlaceCell(int x, int y, int z, byte cls, byte mat, byte orient)
        {
            var grid = GridSystem.Instance;
            if (grid == null || Character == null) return false;
            bool ok = grid.ServerTryPlace(x, y, z, (CellClass)cls, (CellMaterial)mat, orient, Character, PlayerId, out string reason);
            if (!ok) DenyOwner("Can't build: " + reason + ".");
            else if (Owner != null && !Owner.IsLocalClient) TargetPlaceResult(Owner, true);
            return ok;
        }

        public bool CmdRemoveCell(int x, int y, int z)
        {
            if (IsServerInitialized) return ServerRemoveCell(x, y, z);
            RpcRemoveCell(x, y, z);
            return true;
        }

        private bool ServerRemoveCell(int x, int y, int z)
        {
            var grid = GridSystem.Instance;
            if (grid == null || Character == null) return false;
            // Salvage is null when the dismantled cell gives nothing back, so no note is sent.
            if (!grid.ServerTryRemove(x, y, z, Character, out string reason, out string salvage))
            { DenyOwner("Can't dismantle: " + reason + "."); return false; }
            if (salvage != null) NotifyOwner("Salvaged " + salvage + ".");
            return true;
        }

        private void ServerUpgradeCell(int x, int y, int z)
        {
            var grid = GridSystem.Instance;
            if (grid == null || Character == null) return;
            if (!grid.ServerTryUpgradeCell(x, y, z, Character, out string reason)) DenyOwner("Can't reinforce: " + reason + ".");
        }

        /// <summary>Host alone: opens a trader's stock through the same lock as a crate.</summary>
        public void CmdOpenTradeLocal(SurvivorNPC trader)
        {
            // Cleared first, so any reason read afterwards belongs to this attempt.
            LastDenyReason = null;
            if (!IsServerInitialized || trader == null || trader.TraderStock == null) return;
            // A refused lock, such as the stock already being in use, becomes the deny message and
            // the window stays shut.
            if (!ServerTryLockOther(trader.TraderStock, trader, out string deny))
            {
                DenyOwner(deny); return;
            }
            UIManager.Instance?.OpenStorage(trader.TraderStock, trader.DisplayName);
        }

        // ---- Beds and sleep --------------------------------------------------

        public void CmdClaimBed(NetStructure shell)
        {
            // The networked shell maps to the server's own structure; a null shell becomes a null
            // bed, which ServerClaimBed ignores.
            if (IsServerInitialized) ServerClaimBed(shell != null ? shell.ServerStructure : null, shell);
            else RpcClaimBed(shell);
        }

        [ServerRpc]
        private void RpcClaimBed(NetStructure shell) => ServerClaimBed(shell != null ? shell.ServerStructure : null, shell);

        /// <summary>Host alone: claims the server structure's bed directly.</summary>
        public void CmdClaimBedLocal(BuiltStructure bed)
        {
            if (IsServerInitialized) ServerClaimBed(bed, NetStructureSync.ShellOf(bed));
        }

        private void ServerClaimBed(BuiltStructure bed, NetStructure shell)
        {
            // Only a structure with a BedBehaviour can be claimed.
            if (Character == null || bed == null || bed.GetComponent<BedBehaviour>() == null) return;
            if (!InRange(bed.transform.position, 5.5f)) { DenyOwner("You're too far away."); return; }
            // The claim lives on the server character. A host owner also sets its respawn bed and
            // claimed shell locally; a remote owner learns of it by TargetRpc.
            Character.Bed = bed;
            if (Owner != null && Owner.IsLocalClient)
            {
                BedBehaviour.RespawnBed = bed.GetComponent<BedBehaviour>();
                LocalClaimedBed = shell;
                LocalNotify(BedClaimedText, (int)Sfx.UiClick);
            }
            else if (Owner != null) TargetBedClaimed(Owner, shell, false);
        }

        const string BedClaimedText = "Bed claimed. You'll wake up here.";

        /// <summary>The owner's claimed bed (null: none). Quiet updates come from a restored
        /// record or a removed bed.</summary>
        [TargetRpc]
        private void TargetBedClaimed(NetworkConnection conn, NetStructure shell, bool quiet)
        {
            // A null shell means no bed is claimed. Quiet calls update the claimed bed without a
            // toast.
            LocalClaimedBed = shell;
            if (!quiet) LocalNotify(BedClaimedText, (int)Sfx.UiClick);
        }

        public void CmdSleep(NetStructure shell)
        {
            if (IsServerInitialized) ServerSleep(shell != null ? shell.ServerStructure : null);
            else RpcSleep(shell);
        }

        [ServerRpc]
        private void RpcSleep(NetStructure shell) => ServerSleep(shell != null ? shell.ServerStructure : null);

        public void CmdSleepLocal(BuiltStructure bed)
        {
            if (IsServerInitialized) ServerSleep(bed);
        }

        /// <summary>Lies down for the night; the night passes once every living player has.</summary>
        private void ServerSleep(BuiltStructure bed)
        {
            // Sleeping only records a wish; ServerTrySleepCycle decides when the night passes.
            if (Character == null || Character.IsDead || bed == null) return;
            if (!InRange(bed.transform.position, 5.5f)) { DenyOwner("You're too far away."); return; }
            var tm = TimeManager.Instance;
            if (tm == null || !tm.IsNight) { DenyOwner("You can only sleep at night."); return; }
            Character.WantsSleep = true;
            NotifyOwner("You lie down to sleep.");
        }

        /// <summary>Server, once a second: when every living player lies down at night, the clock
        /// skips to morning. Wishes left over from a night that has ended are dropped.</summary>
        public static void ServerTrySleepCycle()
        {
            // Counts living players and sleepers. With 3 living and 2 asleep at night, nothing
            // happens. With all 3 asleep, every wish is cleared, the clock skips to morning and
            // each living player is told. During the day any leftover wish is cleared without a
            // skip. With no sleepers, it returns at once. Dead players do not count, but their
            // wishes are cleared too.
            var tm = TimeManager.Instance;
            if (tm == null) return;
            int living = 0, sleeping = 0;
            foreach (var p in All)
            {
                if (p == null || !p.IsLivingOnServer) continue;
                living++;
                if (p.Character.WantsSleep) sleeping++;
            }
            if (sleeping == 0 || (tm.IsNight && sleeping < living)) return;
            foreach (var p in All) if (p != null && p.Character != null) p.Character.WantsSleep = false;
            if (!tm.IsNight) return;
            tm.SleepUntilMorning();
            foreach (var p in All) if (p != null && p.IsLivingOnServer) p.NotifyOwner("You sleep until dawn.");
        }

        // ---- Satchels, doors and the companion ---------------------------

        public void CmdArmSatchel(NetStructure shell)
        {
            if (IsServerInitialized) ServerArmSatchel(shell != null ? shell.ServerStructure : null);
            else RpcArmSatchel(shell);
        }

        [ServerRpc]
        private void RpcArmSatchel(NetStructure shell) => ServerArmSatchel(shell != null ? shell.ServerStructure : null);

        public void CmdArmSatchelLocal(BuiltStructure s)
        {
            if (IsServerInitialized) ServerArmSatchel(s);
        }

        private void ServerArmSatchel(BuiltStructure s)
        {
            var satchel = s != null ? s.GetComponent<SatchelBehaviour>() : null;
            // An already armed satchel returns quietly, with no message.
            if (satchel == null || satchel.Armed || Character == null || Character.IsDead) return;
            if (!InRange(s.transform.position, 5.5f)) { DenyOwner("You're too far away."); return; }
            satchel.ServerArm();
            NotifyOwner("Satchel armed. Get clear!");
        }

        public void CmdToggleDoor(NetStructure shell)
        {
            if (IsServerInitialized) ServerToggleDoor(shell);
            else RpcToggleDoor(shell);
        }

        [ServerRpc]
        private void RpcToggleDoor(NetStructure shell) => ServerToggleDoor(shell);

        private void ServerToggleDoor(NetStructure shell)
        {
            var s = shell != null ? shell.ServerStructure : null;
            var door = s != null ? s.GetComponentInChildren<Door>() : null;
            // A door out of reach is ignored quietly, unlike beds and satchels, which send a deny
            // message.
            if (door != null && InRange(door.transform.position, 5.5f)) door.Toggle();
        }

        public void CmdToggleWorldDoor(int id)
        {
            if (IsServerInitialized) ServerToggleWorldDoor(id);
            else RpcToggleWorldDoor(id);
        }

        [ServerRpc]
        private void RpcToggleWorldDoor(int id) => ServerToggleWorldDoor(id);

        private void ServerToggleWorldDoor(int id)
        {
            var doors = WorldGenerator.Instance != null ? WorldGenerator.Instance.WorldDoors : null;
            // The id is an index into the generator's door list, bounds-checked before use.
            if (doors == null || id < 0 || id >= doors.Count || doors[id] == null) return;
            if (InRange(doors[id].transform.position, 5.5f)) doors[id].Toggle();
        }

        /// <summary>E at a burning grid cell: two beats put the flames out.</summary>
        public void CmdDouseCell(int x, int y, int z)
        {
            if (IsServerInitialized) ServerDouseCell(x, y, z);
            else RpcDouseCell(x, y, z);
        }

        [ServerRpc]
        private void RpcDouseCell(int x, int y, int z) => ServerDouseCell(x, y, z);

        private void ServerDouseCell(int x, int y, int z)
        {
            var grid = GridSystem.Instance;
            if (grid == null || Character == null || Character.IsDead) return;
            // Reach is measured to the centre of the cell, half a unit in from its integer corner.
            if (!InRange(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f), 5.5f)) { DenyOwner("You're too far away."); return; }
            if (grid.ServerTryDouseCell(x, y, z, out string message)) NotifyOwner(message);
        }

        public void CmdCompanionToggle()
        {
            if (IsServerInitialized) ServerCompanionToggle();
            else RpcCompanionToggle();
        }

        [ServerRpc]
        private void RpcCompanionToggle() => ServerCompanionToggle();

        private void ServerCompanionToggle()
        {
            // Does nothing without a companion; otherwise it switches between follow and wait.
            if (Character != null && Character.Companion != null) Character.Companion.ToggleFollowWait();
        }
    }
}
