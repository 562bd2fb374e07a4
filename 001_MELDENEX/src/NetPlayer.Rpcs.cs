/*
 * Partial player class that forwards client requests to server-side handlers and receives
 * per-client replies through FishNet RPCs. Each ServerRpc passes its arguments unchanged to a
 * matching Server method. The TargetRpcs run on one connection and only touch local UI, audio and
 * the cached "other" inventory. That cache is set when a crate opens, refreshed by later inventory
 * pushes and cleared when the session closes, so updates only land while a crate panel is open.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Server-authoritative player actions.
    /// </summary>
    public partial class NetPlayer
    {
        // ---------- Storage crates ----------
        [ServerRpc]
        public void RpcOpenCrate(NetStructure shell) => ServerOpenCrate(shell);

        /// <summary>
        /// Gets or creates the client-side twin storage for the crate, overwrites it from the
        /// server's JSON, then caches it so later TargetOtherInventory pushes reach the same
        /// object; a null shell leaves the panel closed.
        /// </summary>
        [TargetRpc]
        void TargetOpenCrate(NetworkConnection conn, NetStructure shell, string contentsJson)
        {
            if (shell == null) return;
            var inv = shell.EnsureTwinStorage();
            inv.ApplyNetJson(contentsJson);
            _cliOtherInv  = inv;                 // show it on the "other" side of the panel
            UIManager.Instance?.OpenStorage(inv, "Storage Crate");
        }

        [TargetRpc]
        void TargetOtherInventory(NetworkConnection conn, string json)
        {
            // Does nothing if no crate has been opened or the session was closed, so late pushes
            // are dropped.
            _cliOtherInv?.ApplyNetJson(json);  // keep the open container panel live
        }

        [ServerRpc]
        public void RpcCloseSession() => ServerCloseSession(notifyOwner: false);

        [TargetRpc]
        void TargetSessionClosed(NetworkConnection conn)
        {
            // Clearing the cache first stops further inventory pushes from writing into a closed
            // panel.
            _cliOtherInv = null;
            UIManager.Instance?.CloseAll();
        }

        [ServerRpc]
        public void RpcTransferSlot(int slotIndex, bool fromOther) => ServerTransferSlot(slotIndex, fromOther);

        // ---------- Inventory / consumables ----------
        [ServerRpc]
        public void RpcUseSlot(int slotIndex) => ServerUseSlot(slotIndex);

        [TargetRpc]
        void TargetConsumed(NetworkConnection conn, string itemId)
        {
            // Unknown item ids return null and play no sound.
            var d = ItemDatabase.Get(itemId);
            if (d != null) PlayerStats.PlayConsumeAudio(d);
        }

        [ServerRpc]
        public void RpcDropSlot(int slotIndex) => ServerDropSlot(slotIndex);

        // ---------- World pickups ----------
        [ServerRpc]
        public void RpcTakeWorldPickup(string pickupId) => ServerTakeWorldPickup(pickupId);

        [ServerRpc]
        public void RpcTakeNetPickup(NetPickup pickup) => ServerTakeNetPickup(pickup);

        [ServerRpc]
        public void RpcHarvestDebris(string debrisId) => ServerHarvestDebris(debrisId);

        [ServerRpc]
        public void RpcCollectWater() => ServerCollectWater();

        // ---------- Crafting / building ----------
        [ServerRpc]
        public void RpcCraft(int recipeIndex) => ServerCraft(recipeIndex);

        [ServerRpc]
        public void RpcPlace(int pieceIndex, Vector3 pos, float yaw) => ServerPlace(pieceIndex, pos, yaw);

        [TargetRpc]
        void TargetPlaceResult(NetworkConnection conn, bool ok)
        {
            // A failed placement plays nothing, so the client gets no audible feedback for it.
            if (ok) ProceduralAudio.PlayUI(Sfx.Place, .9f);
        }

        [ServerRpc]
        public void RpcPlaceCell(int x, int y, int z, byte cls, byte mat, byte orient)
            => ServerPlaceCell(x, y, z, cls, mat, orient);

        [ServerRpc]
        public void RpcRemoveCell(int x, int y, int z) => ServerRemoveCell(x, y, z);

        [ServerRpc]
        public void RpcUpgradeCell(int x, int y, int z) => ServerUpgradeCell(x, y, z);
    }
}
