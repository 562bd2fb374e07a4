/*
 * Network entry points for the player object. Client-to-server RPCs pass combat, respawn and
 * developer commands straight to the matching Server-prefixed methods of this class. Target RPCs
 * send results back to one connection and route them into the local Player's combat or stats
 * components.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;

namespace MELDENEX
{
    public partial class NetPlayer : NetworkBehaviour
    {
        /// <summary>
        /// The conn argument only chooses which client receives the call. The body acts on
        /// Player.Local, and the null-conditional makes it a no-op if no local player exists yet.
        /// </summary>
        [TargetRpc]
        private void TargetAttackResult(NetworkConnection conn, byte result, string detail)
        {
            Player.Local?.Combat.OnAttackResult(result, detail);
        }

        [ObserversRpc(ExcludeOwner = true)]
        private void ObserversAttackFx(byte kind)
        {
            if (IsOwner || Net.Headless) return;                  // authority + dedi already played it
            // The byte is cast straight back to AttackFx, so the sender must encode a value of
            // that enum.
            PlayRemoteAttackFx((AttackFx)kind);
        }

        [ServerRpc]
        private void RpcReload(int slot)
        {
            ServerReload(slot);
        }

        [TargetRpc]
        private void TargetReloadResult(NetworkConnection conn, int magAmmo)
        {
            Player.Local?.Combat.OnReloadResult(magAmmo);
        }

        [ServerRpc]
        private void RpcReportEquipped(int slot)
        {
            // Records the slot on the server's Character only. Nothing is sent back, and the
            // report is dropped while Character is null.
            if (Character != null) Character.EquippedSlot = slot;
        }

        [ServerRpc]
        private void RpcRespawn()
        {
            ServerRespawn();
        }

        /// <summary>
        /// The position and the usedBed flag travel together, so the client applies exactly where
        /// the server placed it.
        /// </summary>
        [TargetRpc]
        private void TargetRespawned(NetworkConnection conn, Vector3 pos, bool usedBed)
        {
            Player.Local?.ApplyLocalRespawn(pos, usedBed);
        }

        [TargetRpc]
        private void TargetDied(NetworkConnection conn)
        {
            Player.Local?.Stats.SetDeadFromServer();
        }

        /// <summary>
        /// Only the amount reaches the client, which uses it for feedback. Death arrives separately
        /// through TargetDied.
        /// </summary>
        [TargetRpc]
        private void TargetDamaged(NetworkConnection conn, float amount)
        {
            Player.Local?.Stats.ApplyServerDamageFeedback(amount);
        }

        [ServerRpc]
        private void RpcSmokeKill()
        {
            ServerSmokeKill();
        }

        /// <summary>
        /// Each dev RPC from here to the end forwards its raw arguments unchanged to the server
        /// handler of the same name.
        /// </summary>
        [ServerRpc]
        private void RpcDevGive(string itemId, int count)
        {
            ServerDevGive(itemId, count);
        }

        [ServerRpc]
        private void RpcDevKit(byte kitIndex) => ServerDevKit(kitIndex);

        [ServerRpc]
        private void RpcDevSetHour(float hour)
        {
            ServerDevSetHour(hour);
        }

        [ServerRpc]
        private void RpcDevAdvanceDay()
        {
            ServerDevAdvanceDay();
        }

        [ServerRpc]
        private void RpcDevJumpToStorm()
        {
            ServerDevJumpToStorm();
        }

        [ServerRpc]
        private void RpcDevSpawnPale(byte variant)
        {
            ServerDevSpawnPale(variant);
        }

        [ServerRpc]
        private void RpcDevClearPale()
        {
            ServerDevClearPale();
        }

        [ServerRpc]
        private void RpcDevAmbientPale(bool on)
        {
            ServerDevAmbientPale(on);
        }

        [ServerRpc]
        private void RpcDevRestore()
        {
            ServerDevRestore();
        }

        [ServerRpc]
        private void RpcDevGodmode(bool on)
        {
            ServerDevGodmode(on);
        }

        [ServerRpc]
        private void RpcDevTeleport(byte poi)
        {
            ServerDevTeleport(poi);
        }
    }
}
