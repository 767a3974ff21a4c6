// Stand-in for Unity Netcode's transport components (Unity.Netcode.NetworkTransport and
// Unity.Netcode.Transports.UTP.UnityTransport): only the connection data. The TCP link itself is in
// NetworkManager.cs and uses this address and port; port 0 means no socket.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1" };

        public void SetConnectionData(string ipv4Address, ushort port) =>
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port };
    }
}
