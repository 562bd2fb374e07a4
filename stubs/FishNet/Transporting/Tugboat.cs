// Stand-in for FishNet (FishNet.dll): the Tugboat transport's settings (port and the address a client dials).
using UnityEngine;

namespace FishNet.Transporting.Tugboat
{
    public class Tugboat : MonoBehaviour
    {
        public ushort Port = 7770;
        public string ClientAddress = "localhost";

        public void SetPort(ushort port) => Port = port;
        public ushort GetPort() => Port;
        public void SetClientAddress(string address) => ClientAddress = address;
        public string GetClientAddress() => ClientAddress;
    }
}
