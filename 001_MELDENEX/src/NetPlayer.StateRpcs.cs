using System.Runtime.CompilerServices;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MELDENEX
{
    public partial class NetPlayer : NetworkBehaviour
    {
        // ---- Networked actions -------------------------------------------------------------

        /// <summary>The owner's movement/action state; remote proxies animate from this.</summary>
        [ServerRpc(RequireOwnership = true)]
        private void RpcAnimState(byte state) => AnimState.Value = state;

        /// <summary>
        /// Locks in the survivor's persistent identity (its <see cref="MELDENEX.SaveManager"/> id) from the
        /// handshake. The server replaces the char-cycle pick with the body bound to that account, so
        /// a survivor keeps their avatar across sessions.
        /// </summary>
        [ServerRpc(RequireOwnership = true)]
        private void RpcSetIdentity(string id)
        {
            PlayerId = id;
            ServerAssignBody(id);

            // A known returning player gets their own survivor record applied, with the world spawn
            // as the fallback position. Skipped for a listen-host's own player — their
            // transform is client-driven and was already restored on their own machine.
            if (Owner != null && !Owner.IsLocalClient
                && SaveManager.TryGetKnownRecord(id, out PlayerSave rec))
                ServerApplyRecord(rec,
                    WorldGenerator.Instance != null ? WorldGenerator.Instance.PlayerSpawn : Vector3.zero);

            SurvivorNPC.TryBindPending(this); // a returning player's surviving scout reconnects to them
        }

        /// <summary>Tells this client its (authoritative) inventory as JSON.</summary>
        [TargetRpc]
        private void TargetInventory(NetworkConnection conn, string json)
        {
            Player.Local?.Inventory.ApplyNetJson(json);
        }

        /// <summary>Tells this client its own health / meters, plus whether they are dead.</summary>
        [TargetRpc]
        private void TargetStats(NetworkConnection conn, float health, float hunger, float thirst, bool dead)
        {
            Player.Local?.Stats.ApplyServerStats(health, hunger, thirst, dead);
        }

        /// <summary>Tells this client its equipped slot and the magazine count of its equipped weapon.</summary>
        [TargetRpc]
        private void TargetLoadout(NetworkConnection conn, int equippedSlot, int magAmmo)
        {
            Player.Local?.Combat.ApplyLoadout(equippedSlot, magAmmo);
        }

        /// <summary>Places this client at a position with a facing — its spawn, or back where they were.</summary>
        [TargetRpc]
        private void TargetPose(NetworkConnection conn, Vector3 pos, float yaw, float pitch, bool fromRecord)
        {
            Player lp = Player.Local;
            if (lp == null) return;
            lp.Teleport(pos);
            lp.Controller.Yaw = yaw;
            lp.Controller.Pitch = pitch;
            lp.Controller.ApplyLook();
            if (fromRecord)
                HUDController.Instance?.PushMessage("Your survivor's state was restored.");
        }

        /// <summary>A notification for just this client (successful interactions).</summary>
        [TargetRpc]
        private void TargetNotify(NetworkConnection conn, string message, int sfx)
        {
            LocalNotify(message, sfx);
        }

        /// <summary>Tells this client whether it has a companion (survivor).</summary>
        [TargetRpc]
        private void TargetCompanionFlag(NetworkConnection conn, bool has)
        {
            LocalHasCompanion = has;
        }

        /// <summary>Tells this client its interaction was refused, with a reason.</summary>
        [TargetRpc]
        private void TargetDenied(NetworkConnection conn, string reason)
        {
            LastDenyReason = reason;
            LocalNotify(reason, -1);
        }

        // ---- Containers (loot crates / cans) -------------------------------------------------
        // The player names the container by its replicated id; the server resolves it and serves
        // its shared state.

        /// <summary>Asks the server to open the container with this id.</summary>
        [ServerRpc(RequireOwnership = true)]
        private void RpcOpenContainer(string containerId) => ServerOpenContainer(containerId);

        /// <summary>Tells this client, which asked to loot a container, to show its shared contents.</summary>
        [TargetRpc]
        private void TargetOpenContainer(NetworkConnection conn, string containerId, string contentsJson)
        {
            LootContainer c = WorldGenerator.Instance != null ? WorldGenerator.Instance.FindContainer(containerId) : null;
            if (c == null) return;
            c.MarkRolledFromServer();
            c.Contents.ApplyNetJson(contentsJson);
            _cliOtherInv = c.Contents;
            UIManager.Instance?.OpenContainer(c);
        }
    }
}
