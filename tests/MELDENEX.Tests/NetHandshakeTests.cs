using System.Reflection;
using FishNet.Managing;
using UnityEngine;
using Xunit;

namespace MELDENEX.Tests
{
    // The join handshake as a host runs it: the hub prefab's NetworkManager and ProtocolAuthenticator, the
    // local client's hello and the server's answer crossing as broadcasts (written and read back) in a hub frame.
    [Collection("Net hub")]
    public class NetHandshakeTests
    {
        internal static NetworkManager Handshake(int claimedProtocol)
        {
            // What the engine's load hooks do at start: the game's generated writers and readers are registered.
            foreach (string n in new[] { "GeneratedWriters___Internal", "GeneratedReaders___Internal" })
                typeof(ProtocolHello).Assembly.GetType("FishNet.Serializing.Generated." + n)
                    .GetMethod("InitializeOnce", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            // What -protocol-override N sets (0: none, the build's protocol 1).
            typeof(Net).GetProperty(nameof(Net.ProtocolOverride)).SetValue(null, claimedProtocol);
            ProtocolAuthenticator.ClearSession();
            GameObject hub = Object.Instantiate(Resources.Load<GameObject>("Net/ZG_NetworkHub"));
            var nm = hub.GetComponent<NetworkManager>();
            nm.ServerManager.StartConnection();
            nm.ClientManager.StartConnection();
            hub.SendMessage("Update", null, SendMessageOptions.DontRequireReceiver);
            Net.ClearProtocolOverride();
            return nm;
        }

        [Fact]
        public void ProtocolOneIsLetIn()
        {
            NetworkManager nm = Handshake(0);
            Assert.True(ProtocolAuthenticator.LastResult?.passed);
            Assert.Equal("online world p1 v0.1.1", ProtocolAuthenticator.LastResultText);
            Assert.Equal(1, ProtocolAuthenticator.AcceptCount);
            Assert.True(nm.ClientManager.Connection.IsAuthenticated);
            Assert.Single(nm.ServerManager.Clients);
            Object.DestroyImmediate(nm.gameObject);
        }

        [Fact]
        public void AnotherProtocolIsRefusedWithItsReasonAndDropped()
        {
            NetworkManager nm = Handshake(2);
            Assert.False(ProtocolAuthenticator.LastResult?.passed);
            Assert.Equal("The online world runs p1; this build is p2. Update to play online.", ProtocolAuthenticator.LastResultText);
            Assert.Equal(1, ProtocolAuthenticator.RejectCount);
            Assert.False(nm.ClientManager.Started);
            Assert.Empty(nm.ServerManager.Clients);
            Object.DestroyImmediate(nm.gameObject);
        }
    }
}
