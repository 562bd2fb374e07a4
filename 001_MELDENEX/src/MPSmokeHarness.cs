using System;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// The -mpsmoke / -mpsmoke-wan harness: a client run that checks the multiplayer session end to
    /// end and quits with 0 when every check passes, else 1.
    /// </summary>
    public class MPSmokeHarness : MonoBehaviour
    {
        /// <summary>
        /// Checked on every read; either flag matches without regard to case.
        /// </summary>
        public static bool IsRequested
        {
            get
            {
                foreach (var a in Environment.GetCommandLineArgs())
                    if (string.Equals(a, "-mpsmoke", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-mpsmoke-wan", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }
    }
}
