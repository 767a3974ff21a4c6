// Stand-in for Unity Netcode's networked objects (Unity.Netcode.NetworkObject, NetworkBehaviour): the game
// stand-in sets ids and owners; Spawn only registers the object in the manager's SpawnedObjects.
using UnityEngine;

namespace Unity.Netcode;

public sealed class NetworkObject : MonoBehaviour
{
    public ulong NetworkObjectId { get; internal set; }
    public ulong OwnerClientId { get; internal set; }
    public bool IsSpawned { get; internal set; }

    public void Spawn(bool destroyWithScene = false)
    {
        NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        IsSpawned = true;
    }
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    // The NetworkObject on this object or the nearest parent.
    public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
    public NetworkManager NetworkManager => NetworkManager.Singleton;

    public bool IsOwner
    {
        get
        {
            NetworkObject o = NetworkObject;
            NetworkManager nm = NetworkManager;
            return o != null && nm != null && o.OwnerClientId == nm.LocalClientId;
        }
    }

}
