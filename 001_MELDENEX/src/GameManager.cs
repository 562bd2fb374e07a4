/*
 * Keeps game-wide session state (pause flag, local death) on a single static instance. On the
 * server side only, Update runs a sleep check once per second and an autosave every
 * GameConfig.AutosaveSeconds. Saves are skipped while the player is dead, and one more is
 * attempted on quit.
 */
using UnityEngine;

namespace MELDENEX
{
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points at this object, so destroying
        /// an older instance never nulls a newer one.
        /// </summary>
        public static GameManager Instance { get; private set; }
        public bool IsPaused { get; private set; }
        public bool PlayerDead { get; private set; }

        float _autosaveAt;
        float _sleepCheckAt;

        void Awake()
        {
            Instance = this;
            _autosaveAt = Time.time + GameConfig.AutosaveSeconds;
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            if (!Net.ServerRole || Net.WorldFrozen) return;
            if (Time.time >= _sleepCheckAt)
            {
                // _sleepCheckAt starts at zero, so the first server frame runs the sleep check
                // immediately.
                _sleepCheckAt = Time.time + 1f;
                NetPlayer.ServerTrySleepCycle();
            }
            if (Time.time < _autosaveAt) return;
            _autosaveAt = Time.time + GameConfig.AutosaveSeconds;
            if (!PlayerDead) SaveManager.Save(); // never checkpoint a corpse
        }

        // Only scales time in the offline path, when no remote clients are connected.
        public void SetPaused(bool paused)
        {
            IsPaused = paused;
            if (Net.ServerRole && Net.RemoteClientCount == 0) Time.timeScale = paused ? 0f : 1f;
        }

        public void OnPlayerDied()
        {
            // Repeated death calls show the death screen only once, until ClearLocalDeath resets
            // the flag.
            if (PlayerDead) return;
            PlayerDead = true;
            HUDController.Instance?.ShowDeathScreen();
        }

        public void ClearLocalDeath() => PlayerDead = false;

        // Client asks the server for a respawn.
        public void RespawnPlayer()
        {
            Player.Local?.Net?.CmdRespawn();
        }

        void OnApplicationQuit()
        {
            if (Net.ServerRole && !PlayerDead && Player.Local != null) SaveManager.Save();
        }
    }
}
