// Stand-in for Netcode's NetworkBehaviour, NetworkObject and the RPC attributes: ids, ownership and spawning against NetworkManager.Singleton.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    public partial class NetworkObject : MonoBehaviour
    {
        [field: System.NonSerialized] public ulong NetworkObjectId { get; private set; }
        [field: System.NonSerialized] public ulong OwnerClientId { get; private set; }
        [field: System.NonSerialized] public bool IsSpawned { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;

        // Ids count up from 1 per manager, so two processes that spawn in the same order agree.
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            // No server check and no message to clients here: the object is only registered
            // locally, whereas Netcode spawns only on the server and replicates the spawn.
            var spawnManager = NetworkManager.SpawnManager;
            NetworkObjectId = spawnManager.NextObjectId++;
            OwnerClientId = clientId;
            IsSpawned = true;
            spawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        public void Despawn(bool destroy = true)
        {
            NetworkManager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (IsSpawned && NetworkManager != null) NetworkManager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject networkObject;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => networkObject != null ? networkObject : networkObject = FindNetworkObject();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsOwner => NetworkObject.IsOwner;
        public bool IsOwnedByServer => NetworkObject.IsOwnedByServer;
        public bool IsSpawned => NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;

        // The NetworkObject on this object or a parent, else one added here.
        private NetworkObject FindNetworkObject()
        {
            var found = GetComponentInParent<NetworkObject>();
            // Adds a NetworkObject when none is found, unlike Netcode, where the property gives
            // null.
            return found != null ? found : gameObject.AddComponent<NetworkObject>();
        }
    }
}
