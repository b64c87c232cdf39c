// Stand-in for Unity Netcode for GameObjects (and Unity.Collections' Allocator): one process, the host only.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;
        public void Add(NetworkPrefab networkPrefab) => prefabs.Add(networkPrefab);
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong LastId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        private bool listening;
        private readonly List<ulong> connectedIds = new List<ulong>();

        public bool IsServer => listening;
        public bool IsHost => listening;
        public bool IsClient => listening;
        public bool IsConnectedClient => listening;
        public ulong LocalClientId => 0;
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedIds;
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        /// <summary>
        /// StartHost starts no transport and cannot fail in this stub, so it always returns true,
        /// while Netcode's returns false when the host does not start.
        /// </summary>
        public bool StartHost()
        {
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            connectedIds.Add(LocalClientId);
            listening = true;
            return true;
        }

        public void Shutdown()
        {
            if (!listening) return;
            foreach (var no in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values)) no.Despawn(true);
            listening = false;
            connectedIds.Clear();
            SpawnManager = null;
            CustomMessagingManager = null;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        // Peers match spawned objects to prefabs by this hash.
        public uint GlobalObjectIdHash;
        [field: NoClone] public ulong NetworkObjectId { get; internal set; }
        [field: NoClone] public bool IsSpawned { get; internal set; }
        [field: NoClone] public ulong OwnerClientId { get; internal set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored in this stub, so the object is not destroyed when its scene
        /// unloads, unlike Netcode, which destroys such objects with their scene.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager;
            // Netcode throws NotServerException here, not InvalidOperationException, so a catch
            // written for one of the two does not catch the other.
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
            NetworkObjectId = ++nm.SpawnManager.LastId;
            OwnerClientId = NetworkManager.ServerClientId;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (var b in Behaviours()) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroyObject = true)
        {
            // This stub does not check that the caller is the server, and it returns quietly for
            // an object that is not spawned, while Netcode throws NotServerException on a client
            // and logs an error for an unspawned object.
            if (!IsSpawned) return;
            foreach (var b in Behaviours()) b.OnNetworkDespawn();
            IsSpawned = false;
            NetworkManager?.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
            if (destroyObject) Destroy(gameObject);
        }

        // Destroying a spawned object despawns it, as in Netcode.
        void OnDestroy()
        {
            if (IsSpawned) Despawn(false);
        }

        // The NetworkBehaviours this object owns (those under a nested NetworkObject belong to it).
        List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) list.Add(b);
            return list;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }
        /// <summary>
        /// Netcode's constructor throws for a null or unspawned object. In this stub null gives a
        /// NullReferenceException, and an unspawned object gives a reference carrying whatever
        /// NetworkObjectId it still holds.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager ?? NetworkManager.Singleton;
            return nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(messageName, manager.ConnectedClientsIds, messageStream, networkDelivery);

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        // Delivered at once: every connected client lives in this process, so the handler
        // registered under the name reads a copy of the bytes, sent by this peer.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!manager.ConnectedClientsIds.Contains(clientId) || !handlers.TryGetValue(messageName, out var handler)) return;
            using var reader = new FastBufferReader(messageStream, Allocator.Temp);
            handler(manager.LocalClientId, reader);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        class Buffer { public byte[] Data; public int Position, Length, MaxCapacity; }
        private readonly Buffer buf;   // shared by copies of the struct, like Netcode's native buffer

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buf = new Buffer { Data = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Position => buf.Position;
        public int Length => buf.Length;

        public void WriteByteSafe(byte value)
        {
            if (buf.Position + 1 > buf.Data.Length)
            {
                if (buf.Position + 1 > buf.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref buf.Data, Math.Min(Math.Max(buf.Data.Length * 2, buf.Position + 1), buf.MaxCapacity));
            }
            buf.Data[buf.Position++] = value;
            buf.Length = Math.Max(buf.Length, buf.Position);
        }

        public byte[] ToArray()
        {
            var a = new byte[buf.Length];
            Array.Copy(buf.Data, a, buf.Length);
            return a;
        }

        public void Dispose() => buf.Data = null;
    }

    public struct FastBufferReader : IDisposable
    {
        class Buffer { public byte[] Data; public int Position; }
        private readonly Buffer buf;   // shared by copies of the struct, like Netcode's native buffer

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            buf = new Buffer { Data = new byte[length < 0 ? buffer.Length - offset : length] };
            Array.Copy(buffer, offset, buf.Data, 0, buf.Data.Length);
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }

        public int Position => buf.Position;
        public int Length => buf.Data.Length;

        public void ReadByteSafe(out byte value)
        {
            if (buf.Position + 1 > buf.Data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = buf.Data[buf.Position++];
        }

        public void Dispose() => buf.Data = null;
    }
}
