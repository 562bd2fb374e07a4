using System;
using FishNet.Authenticating;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>The versioned join handshake.
    ///
    /// Client: once connected, it broadcasts a ProtocolHello carrying its protocol number, game version
    /// and player id. Server: it answers with a ProtocolResult and reports the authentication result.
    /// A connection that is already authenticated and sends another hello is disconnected.</summary>
    public class ProtocolAuthenticator : Authenticator
    {
        /// <summary>
        /// Raised once per hello the server receives, carrying pass or fail.
        /// </summary>
        public override event Action<NetworkConnection, bool> OnAuthenticationResult;

        /// <summary>
        /// Client-side record of the last answer; null means no answer has arrived since the last
        /// clear.
        /// </summary>
        public static ProtocolResult? LastResult { get; private set; }
        public static string LastResultText { get; private set; } = "";
        public static int HelloCount { get; private set; }
        public static int AcceptCount { get; private set; }
        public static int RejectCount { get; private set; }

        public static void ClearSession()
        {
            LastResult = null; LastResultText = "";
            HelloCount = 0; AcceptCount = 0; RejectCount = 0;
        }

        /// <summary>Drops the recorded answer only, leaving the attempt counters intact.</summary>
        public static void ClearResult() { LastResult = null; LastResultText = ""; }

        public override void InitializeOnce(NetworkManager networkManager)
        {
            base.InitializeOnce(networkManager);
            NetworkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
            // Hellos must be accepted before authentication, otherwise no client could ever
            // authenticate.
            NetworkManager.ServerManager.RegisterBroadcast<ProtocolHello>(OnHello, requireAuthentication: false);
            NetworkManager.ClientManager.RegisterBroadcast<ProtocolResult>(OnResult);
        }

        void OnDestroy()
        {
            if (NetworkManager == null) return;
            if (NetworkManager.ClientManager != null) NetworkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
        }

        void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            // Sends one hello per transition to Started, so each reconnect counts as a new attempt
            // in HelloCount.
            if (args.ConnectionState != LocalConnectionState.Started) return;
            var hello = new ProtocolHello {
                protocol = Net.ProtocolOverride > 0 ? Net.ProtocolOverride : 1,
                gameVersion = "0.1.1", playerId = Net.PlayerId
            };
            HelloCount++;
            NetworkManager.ClientManager.Broadcast(hello, Channel.Reliable);
        }

        void OnResult(ProtocolResult r, Channel channel)
        {
            LastResult = r;
            LastResultText = TextFor(r);
            if (r.passed) Debug.Log("[Net] protocol accepted: " + LastResultText);
            else Debug.LogWarning("[Net] protocol REJECTED: " + LastResultText);
        }

        void OnHello(NetworkConnection conn, ProtocolHello hello, Channel channel)
        {
            // A client that already passed authentication must never send another hello: without this a
            // malformed or stale packet from an authenticated connection would be accepted as a fresh join.
            if (conn.IsAuthenticated) { conn.Disconnect(true); return; }
            var r = Evaluate(hello.protocol);
            // The answer is sent before the authentication result is reported, so a rejected
            // client receives its reason.
            NetworkManager.ServerManager.Broadcast(conn, r, false, Channel.Reliable);
            if (r.passed) { AcceptCount++; Debug.Log($"[Net] accepted conn {conn.ClientId}: p{hello.protocol} v{hello.gameVersion} ({hello.playerId})"); }
            else { RejectCount++; Debug.Log($"[Net] rejected conn {conn.ClientId}: client p{hello.protocol} v{hello.gameVersion} ({hello.playerId}) - server p{r.serverProtocol} v{r.serverVersion}"); }
            OnAuthenticationResult?.Invoke(conn, r.passed);
        }

        /// <summary>The server's only rule today: protocol numbers must match exactly.</summary>
        public static ProtocolResult Evaluate(int clientProtocol)
        {
            // Only the protocol number decides the result; the client's gameVersion is logged but
            // never compared.
            bool ok = clientProtocol == 1;
            return new ProtocolResult {
                passed = ok, reason = ok ? "" : "protocol",
                serverProtocol = 1, serverVersion = "0.1.1",
                clientProtocol = clientProtocol
            };
        }

        public static string TextFor(ProtocolResult r)
        {
            if (r.passed) return $"online world p{r.serverProtocol} v{r.serverVersion}";
            // The reason string "protocol" is a key shared with Evaluate; any other non-empty
            // reason is shown as it stands.
            if (r.reason == "protocol")
                return $"The online world runs p{r.serverProtocol}; this build is p{r.clientProtocol}. Update to play online.";
            if (string.IsNullOrEmpty(r.reason)) return "Rejected by the server.";
            return r.reason;
        }
    }
}
