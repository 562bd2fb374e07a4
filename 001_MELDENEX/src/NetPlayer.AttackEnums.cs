/*
 * Declares two byte-backed enums nested in NetPlayer: the visual kind of an attack, and the result
 * reported for it across melee, shot, thrown and repair actions.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine.SceneManagement;

namespace MELDENEX
{
    public partial class NetPlayer : NetworkBehaviour
    {
        public enum AttackFx : byte
        {
            None = 0,
            Swing = 1,
            Shot = 2,
            Throw = 3,
        }

        /// <summary>
        /// The byte underlying type keeps each value to one byte wherever these enums are
        /// serialized.
        /// </summary>
        public enum AttackOutcome : byte
        {
            Miss = 0,
            Hit = 1,
            Repaired = 2,
            RepairFull = 3,
            RepairNoPlanks = 4,
            Fired = 5,
            FiredHit = 6,
            NoAmmo = 7,
            Rejected = 8,
            Thrown = 9,
        }
    }
}
