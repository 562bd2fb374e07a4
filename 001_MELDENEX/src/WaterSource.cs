/*
 * Lets a game object serve as a place to collect water. Attach turns its collider into a trigger
 * and adds this component, which keeps itself in a static list while enabled. AnyNear scans that
 * list by horizontal distance, and Interact passes the request on to the player's network command.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>A water source: interacting collects murky water.</summary>
    public class WaterSource : MonoBehaviour, IInteractable
    {
        public static readonly List<WaterSource> All = new();
        private Collider _collider;

        public static WaterSource Attach(GameObject host)
        {
            var col = host.GetComponent<Collider>();
            // A trigger lets players walk into the water instead of being blocked; a host without
            // a collider still works, and AnyNear then measures to its transform position.
            if (col != null) col.isTrigger = true;
            var ws = host.AddComponent<WaterSource>();
            ws._collider = col;
            return ws;
        }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>Is there a water source within range of pos (XZ)?</summary>
        public static bool AnyNear(Vector3 pos, float range)
        {
            foreach (var s in All)
            {
                if (s == null) continue;
                // ClosestPoint measures to the collider's surface, so on a wide pond a player 1.5
                // units from the shore passes a range of 2 even when the centre is far away.
                Vector3 c = s._collider != null ? s._collider.ClosestPoint(pos) : s.transform.position;
                var d = c - pos;
                // Height is dropped so standing above or below the water does not count against
                // the range.
                d.y = 0;
                if (d.sqrMagnitude <= range * range) return true;
            }
            return false;
        }

        public string GetPrompt(Player player) => "Collect murky water";

        public void Interact(Player player)
        {
            // If the player has no network component, nothing happens.
            player.Net?.CmdCollectWater();
        }
    }
}
