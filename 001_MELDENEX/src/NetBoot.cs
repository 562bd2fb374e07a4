using System;
using FishNet.Managing;
using FishNet.Transporting.Tugboat;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Spawns one NetworkManager root from the ZG_NetworkHub prefab and starts the roles Net chose,
    /// keyed on Net.ServerRole / Net.ClientRole. Shutdown destroys it again.
    /// </summary>
    public static class NetBoot
    {
        public static NetworkManager Manager { get; private set; }

        static bool _clientDialed;

        public static void Start()
        {
            var hub = UnityEngine.Resources.Load<GameObject>("Net/ZG_NetworkHub");
            if (hub == null)
            {
                UnityEngine.Debug.LogError("[NetBoot] ZG_NetworkHub prefab missing from Settings/Resources/Net — run MELDENEX/Generate Net Prefabs.");
                return;
            }
            var go = UnityEngine.Object.Instantiate(hub);
            go.name = "NetworkHub";
            Manager = go.GetComponent<NetworkManager>();
            var tugboat = go.GetComponent<Tugboat>();
            // The port must be set before either connection starts, and the client uses the same
            // port as the server.
            tugboat.SetPort(Net.Port);
            _clientDialed = false;
            // Session state is reset on every Start, so a restart after Shutdown does not reuse
            // the previous authentication.
            ProtocolAuthenticator.ClearSession();
            SessionWatch.ClearResult();
            UnityEngine.Debug.Log("[Net] protocol p1 version 0.1.1");

            if (Net.ServerRole)
            {
                go.AddComponent<NetPlayerSpawner>();
                // The server is capped at 60 frames per second only when headless. A listen host
                // keeps the normal render rate.
                if (Net.Headless) Manager.ServerManager.SetFrameRate(GameConfig.ServerFrameRate);
                // The server starts before the client, so a host's loopback client below has
                // something to connect to.
                Manager.ServerManager.StartConnection();
                UnityEngine.Debug.Log($"[NetBoot] Server listening on UDP {Net.Port} (mode={Net.Mode})"
                    + (Net.Headless ? " at 60fps cap." : "."));
            }
            if (Net.ClientRole)
            {
                // Real clients dial the configured address; a local client dials loopback.
                tugboat.SetClientAddress(Net.Mode == NetMode.Client ? Net.ConnectAddress : "127.0.0.1");
                if (Net.Mode == NetMode.Client) go.AddComponent<SessionWatch>();
                // While the loading card is up, a real client's connect is deferred.
                if (Net.Mode == NetMode.Client && LoadingScreen.Active)
                    UnityEngine.Debug.Log($"[NetBoot] Connect to {Net.ConnectAddress}:{Net.Port} deferred until the art bundle has answered (loading card).");
                else ConnectClient();
            }
        }

        /// <summary>
        /// Starts the client connection once; repeat calls are ignored until RedialClient or Shutdown.
        /// </summary>
        public static void ConnectClient()
        {
            if (Manager == null || _clientDialed) return;
            // The guard is set before starting, so re-entrant or repeated calls cannot open a
            // second connection.
            _clientDialed = true;
            Manager.ClientManager.StartConnection();
            if (Net.Mode == NetMode.Client)
                UnityEngine.Debug.Log($"[NetBoot] Connecting to {Net.ConnectAddress}:{Net.Port}…");
        }

        /// <summary>Clears the dial guard and connects again (used by the test harness).</summary>
        public static void RedialClient()
        {
            if (Manager == null) return;
            _clientDialed = false;
            UnityEngine.Debug.Log($"[NetBoot] Redialing {Net.ConnectAddress}:{Net.Port} (harness).");
            ConnectClient();
        }

        public static void Shutdown()
        {
            // Destroy is deferred to the end of the frame, but Manager is cleared right away.
            // ServerReady and ConnectClient then treat the network as gone immediately.
            if (Manager != null) UnityEngine.Object.Destroy(Manager.gameObject);
            Manager = null;
            _clientDialed = false;
        }
    }
}
