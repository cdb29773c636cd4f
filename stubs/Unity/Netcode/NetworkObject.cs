// Stand-in for Unity.Netcode.NetworkObject, NetworkBehaviour and NetworkVariable (Netcode for GameObjects):
// player objects spawned by the NetworkManager on every copy, each knowing its owner.
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Marks a networked object; the NetworkManager fills these in when it spawns one.</summary>
    public class NetworkObject : MonoBehaviour
    {
        internal NetworkManager Manager;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsOwner => IsSpawned && Manager != null && Manager.LocalClientId == OwnerClientId;
        public NetworkManager NetworkManager => Manager;
    }

    /// <summary>A behaviour on a networked object: ownership and the spawn/despawn hooks.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject m_Object;

        public NetworkObject NetworkObject => m_Object != null ? m_Object : (m_Object = GetComponentInParent<NetworkObject>(true));
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.Manager : null;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public enum NetworkVariableReadPermission { Everyone }
    public enum NetworkVariableWritePermission { Server }

    /// <summary>A value kept locally (the game's only users are unattached earlier components).</summary>
    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>Transform sync component; the game strips it from its prefab and syncs tanks itself.</summary>
    public class NetworkTransform : NetworkBehaviour { }

    /// <summary>Rigidbody sync component; the game strips it from its prefab.</summary>
    public class NetworkRigidbody : NetworkBehaviour { }
}
