// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode.Runtime), written from the plug-in's calls; not Unity's code.
// One process plays the local peer (host, server or client); remote peers exist only as ids that a
// test connects, sends bytes for (CustomMessagingManager.Deliver) and reads the outbox of (TakeSent).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode {
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public partial class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public partial class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public partial class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }

    // Netcode logs through Unity's console; the stand-in also keeps its own lines for tests.
    public static partial class NetworkLog {
        public static readonly List<string> Entries = new List<string>();
        public static void LogInfo(string message) { Entries.Add("Info: " + message); Debug.Log("[Netcode] " + message); }
        public static void LogWarning(string message) { Entries.Add("Warning: " + message); Debug.LogWarning("[Netcode] " + message); }
        public static void LogError(string message) { Entries.Add("Error: " + message); Debug.LogError("[Netcode] " + message); }
    }

    public partial struct NetworkTime {
        public NetworkTime(uint tickRate, double time) { TickRate = tickRate; Time = time; }
        public uint TickRate { get; }
        public double Time { get; }
        public float TimeAsFloat => (float)Time;
        public int Tick => (int)Math.Floor(Time * TickRate);
        public double FixedTime => Tick / (double)TickRate;
    }

    public partial class NetworkPrefab {
        public GameObject Prefab;
        public uint SourcePrefabGlobalObjectIdHash => Prefab && Prefab.GetComponent<NetworkObject>() is NetworkObject n && n ? n.PrefabIdHash : 0;
    }

    public partial class NetworkPrefabs {
        readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;
        public void Add(NetworkPrefab prefab) { if (prefab?.Prefab && !Contains(prefab.Prefab)) prefabs.Add(prefab); }
        public void Remove(NetworkPrefab prefab) => prefabs.Remove(prefab);
        public void Remove(GameObject prefab) => prefabs.RemoveAll(p => p.Prefab == prefab);
        public bool Contains(GameObject prefab) => prefabs.Any(p => p.Prefab == prefab);
        public bool Contains(uint hash) => hash != 0 && prefabs.Any(p => p.SourcePrefabGlobalObjectIdHash == hash);
    }

    public partial class NetworkConfig {
        /// <summary>
        /// Of this group of settings and ClientConnectionBufferTimeout below, this stub only ever
        /// reads TickRate, PlayerPrefab and Prefabs. ProtocolVersion, ConnectionApproval,
        /// ForceSamePrefabs, EnableSceneManagement and the timeout are stored but change nothing
        /// here, unlike Netcode, which uses them in its connection handshake and scene loading.
        /// </summary>
        public uint ProtocolVersion;
        public uint TickRate = 30;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public bool ConnectionApproval;
        public bool EnableSceneManagement = true;
        public bool ForceSamePrefabs = true;
        public int ClientConnectionBufferTimeout = 10;
    }

    public partial class NetworkClient {
        internal NetworkManager manager;
        public ulong ClientId;
        public NetworkObject PlayerObject;
        public List<NetworkObject> OwnedObjects => manager?.SpawnManager == null ? new List<NetworkObject>()
            : manager.SpawnManager.SpawnedObjectsList.Where(o => o.OwnerClientId == ClientId).ToList();
    }

    public partial class NetworkManager : MonoBehaviour {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        readonly List<ulong> clientIds = new List<ulong>();
        double startedAt;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        // Stand-in setting: the id this process takes when it joins with StartClient.
        public ulong StandInClientId = 1;

        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool IsApproved => IsConnectedClient;
        public bool ShutdownInProgress { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        // The server's lists; Netcode refuses them on a client.
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => IsServer ? clients : throw new NotServerException("ConnectedClients should only be accessed on server.");
        public IReadOnlyList<NetworkClient> ConnectedClientsList => IsServer ? clientIds.Select(id => clients[id]).ToList() : throw new NotServerException("ConnectedClientsList should only be accessed on server.");
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? clientIds.ToList() : throw new NotServerException("ConnectedClientsIds should only be accessed on server.");
        public NetworkClient LocalClient => clients.TryGetValue(LocalClientId, out var c) ? c : null;

        /// <summary>
        /// ServerTime here is just the unscaled seconds since Start, with no synchronisation with a
        /// server. LocalTime is the same value. In Netcode, the client keeps its server time in
        /// step with the server, and LocalTime runs ahead of ServerTime.
        /// </summary>
        public NetworkTime ServerTime => new NetworkTime(NetworkConfig.TickRate, IsListening ? Math.Max(0, Time.unscaledTime - startedAt) : 0);
        public NetworkTime LocalTime => ServerTime;

        void Awake() => SetSingleton();
        void OnDestroy() {
            if (IsListening) Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }
        public void SetSingleton() => Singleton = this;

        public bool StartHost() => Begin(true, true);
        public bool StartServer() => Begin(true, false);
        public bool StartClient() => Begin(false, true);

        bool Begin(bool server, bool client) {
            if (IsListening) { NetworkLog.LogWarning("Cannot start: the NetworkManager is already running."); return false; }
            if (!Singleton) SetSingleton();
            IsServer = server; IsClient = client; IsListening = true;
            LocalClientId = server ? ServerClientId : StandInClientId;
            startedAt = Time.unscaledTime;
            clients.Clear(); clientIds.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager(this);
            if (server) {
                if (client) AddClient(ServerClientId);
                OnServerStarted?.Invoke();
                if (client) { IsConnectedClient = true; OnClientStarted?.Invoke(); SpawnPlayer(ServerClientId); OnClientConnectedCallback?.Invoke(ServerClientId); }
            } else {
                // A stand-in client is connected at once; the server's objects reach it through SpawnManager.StandInAddReplica.
                IsConnectedClient = true;
                clients[LocalClientId] = new NetworkClient { manager = this, ClientId = LocalClientId };
                OnClientStarted?.Invoke();
                OnClientConnectedCallback?.Invoke(LocalClientId);
            }
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false) {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            bool wasHost = IsHost, wasServer = IsServer, wasClient = IsClient;
            foreach (var o in SpawnManager.SpawnedObjectsList.ToArray()) o.DespawnCore(true);
            CustomMessagingManager.Close();
            clients.Clear(); clientIds.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
            CustomMessagingManager = null;
            SpawnManager = null;
            ShutdownInProgress = false;
            if (wasServer) OnServerStopped?.Invoke(wasHost);
            if (wasClient) OnClientStopped?.Invoke(wasHost);
        }

        public void AddNetworkPrefab(GameObject prefab) {
            var network = prefab ? prefab.GetComponent<NetworkObject>() : null;
            if (!network) throw new Exception($"Prefab {(prefab ? prefab.name : "null")} has no NetworkObject component.");
            // The editor gives every prefab a hash; a stand-in prefab without one gets it from its name.
            if (network.PrefabIdHash == 0) network.SetPrefabHash(NameHash(prefab.name));
            var clash = NetworkConfig.Prefabs.Prefabs.FirstOrDefault(p => p.Prefab != prefab && p.SourcePrefabGlobalObjectIdHash == network.PrefabIdHash);
            if (clash != null) { NetworkLog.LogWarning($"Prefab {prefab.name} has the same GlobalObjectIdHash ({network.PrefabIdHash}) as {clash.Prefab.name}; not added."); return; }
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
        public void RemoveNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Remove(prefab);
        public bool IsRegisteredPrefabHash(uint hash) => NetworkConfig.Prefabs.Contains(hash);

        static uint NameHash(string name) {
            uint h = 2166136261;
            foreach (char c in name ?? "") h = unchecked((h ^ c) * 16777619);
            return h == 0 ? 1u : h;
        }

        void AddClient(ulong id) {
            clients[id] = new NetworkClient { manager = this, ClientId = id };
            clientIds.Add(id);
        }

        void SpawnPlayer(ulong id) {
            if (!NetworkConfig.PlayerPrefab) return;
            var player = Object.Instantiate(NetworkConfig.PlayerPrefab);
            player.GetComponent<NetworkObject>().SpawnAsPlayerObject(id);
        }

        // Stand-in helper: a remote client joins the running server.
        public NetworkClient ConnectRemoteClient(ulong clientId) {
            if (!IsListening || !IsServer) throw new NotServerException("Only a running server accepts clients.");
            if (clients.ContainsKey(clientId)) throw new ArgumentException($"Client {clientId} is already connected.");
            AddClient(clientId);
            SpawnPlayer(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
            return clients[clientId];
        }

        // Stand-in helper: a remote client leaves. Its objects go as Netcode does it: destroyed, or
        // handed to the server when DontDestroyWithOwner is set.
        public void DisconnectRemoteClient(ulong clientId) {
            if (!IsListening || !IsServer) throw new NotServerException("Only a running server disconnects clients.");
            if (clientId == LocalClientId) throw new ArgumentException("The host cannot disconnect itself; call Shutdown.");
            if (!clients.TryGetValue(clientId, out var client)) return;
            if (client.PlayerObject && client.PlayerObject.IsSpawned) client.PlayerObject.DespawnCore(true);
            foreach (var o in SpawnManager.SpawnedObjectsList.Where(o => o.OwnerClientId == clientId).ToArray()) {
                if (o.DontDestroyWithOwner) o.RemoveOwnership(); else o.DespawnCore(true);
            }
            clients.Remove(clientId); clientIds.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        public void DisconnectClient(ulong clientId) => DisconnectRemoteClient(clientId);
        /// <summary>
        /// The reason is dropped in this stub. Netcode sends it to the disconnected client, which
        /// can read it from its NetworkManager's DisconnectReason.
        /// </summary>
        public void DisconnectClient(ulong clientId, string reason) => DisconnectRemoteClient(clientId);
    }

    public partial class NetworkSpawnManager {
        ulong nextId = 1;
        public NetworkSpawnManager(NetworkManager manager) { NetworkManager = manager; }
        public NetworkManager NetworkManager { get; }
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();

        public NetworkObject GetPlayerNetworkObject(ulong clientId) => SpawnedObjectsList.FirstOrDefault(o => o.IsPlayerObject && o.OwnerClientId == clientId);
        public NetworkObject GetLocalPlayerObject() => GetPlayerNetworkObject(NetworkManager.LocalClientId);

        internal void Add(NetworkObject o, ulong id, ulong owner, bool player) {
            if (SpawnedObjects.ContainsKey(id)) throw new SpawnStateException($"A NetworkObject with id {id} is already spawned.");
            o.Attach(NetworkManager, id, owner, player);
            SpawnedObjects[id] = o;
            SpawnedObjectsList.Add(o);
            if (player && NetworkManager.IsServer && NetworkManager.ConnectedClients.TryGetValue(owner, out var c)) c.PlayerObject = o;
            o.NotifySpawn();
        }

        internal void Spawn(NetworkObject o, ulong owner, bool player) {
            if (o.PrefabIdHash != 0 && !NetworkManager.IsRegisteredPrefabHash(o.PrefabIdHash))
                NetworkLog.LogWarning($"{o.name} (GlobalObjectIdHash {o.PrefabIdHash}) is not a registered network prefab; clients could not create it.");
            Add(o, nextId++, owner, player);
        }

        internal void Remove(NetworkObject o) {
            if (SpawnedObjects.TryGetValue(o.NetworkObjectId, out var same) && ReferenceEquals(same, o)) SpawnedObjects.Remove(o.NetworkObjectId);
            SpawnedObjectsList.Remove(o);
            foreach (var c in NetworkManager.IsServer ? NetworkManager.ConnectedClientsList : Array.Empty<NetworkClient>())
                if (ReferenceEquals(c.PlayerObject, o)) c.PlayerObject = null;
        }

        // Stand-in helper for client mode: the server's object with this id has arrived here.
        public void StandInAddReplica(NetworkObject o, ulong networkObjectId, ulong ownerClientId = NetworkManager.ServerClientId, bool isPlayerObject = false) {
            if (o.IsSpawned) throw new SpawnStateException("Object is already spawned.");
            Add(o, networkObjectId, ownerClientId, isPlayerObject);
            if (networkObjectId >= nextId) nextId = networkObjectId + 1;
        }
    }

    public sealed partial class NetworkObject : MonoBehaviour {
        // Serialized with the prefab (so Instantiate copies it); set by reflection in the plug-in.
        private uint GlobalObjectIdHash;
        public bool DontDestroyWithOwner;
        public bool AutoObjectParentSync = true;
        public bool SynchronizeTransform = true;

        [NonSerialized] NetworkManager manager;
        [NonSerialized] bool spawned;
        [NonSerialized] ulong id, owner;
        [NonSerialized] bool player;

        public uint PrefabIdHash => GlobalObjectIdHash;
        internal void SetPrefabHash(uint hash) => GlobalObjectIdHash = hash;

        public NetworkManager NetworkManager => manager ? manager : NetworkManager.Singleton;
        public ulong NetworkObjectId => id;
        public ulong OwnerClientId => owner;
        public bool IsSpawned => spawned;
        public bool IsPlayerObject => player;
        public bool? IsSceneObject { get; internal set; }
        public bool DestroyWithScene { get; set; }
        public bool IsOwner => NetworkManager && owner == NetworkManager.LocalClientId;
        public bool IsOwnedByServer => owner == NetworkManager.ServerClientId;
        public bool IsLocalPlayer => player && IsOwner;

        // A copy made by Instantiate carries the original's runtime state; it starts unspawned.
        void Awake() {
            if (spawned && !(manager && manager.SpawnManager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && ReferenceEquals(o, this))) {
                manager = null; spawned = player = false; id = owner = 0;
            }
        }

        // Destroying a spawned object despawns it, as Netcode does on the server.
        void OnDestroy() { if (spawned) DespawnCore(false); }

        NetworkManager Server() {
            var m = NetworkManager;
            if (!m || !m.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects.");
            if (!m.IsServer) throw new NotServerException("Only server can spawn NetworkObjects.");
            if (spawned) throw new SpawnStateException("Object is already spawned.");
            return m;
        }

        public void Spawn(bool destroyWithScene = false) { var m = Server(); DestroyWithScene = destroyWithScene; IsSceneObject = false; m.SpawnManager.Spawn(this, NetworkManager.ServerClientId, false); }
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) { var m = Server(); DestroyWithScene = destroyWithScene; IsSceneObject = false; m.SpawnManager.Spawn(this, clientId, false); }
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) { var m = Server(); DestroyWithScene = destroyWithScene; IsSceneObject = false; m.SpawnManager.Spawn(this, clientId, true); }

        public void Despawn(bool destroy = true) {
            if (!spawned) { NetworkLog.LogError($"Despawn: {name} is not spawned."); return; }
            if (!NetworkManager.IsServer) throw new NotServerException("Only server can despawn objects.");
            DespawnCore(destroy);
        }

        internal void DespawnCore(bool destroy) {
            if (spawned) {
                foreach (var b in Behaviours()) Guard(b.OnNetworkDespawn);
                manager?.SpawnManager?.Remove(this);
                spawned = player = false;
            }
            if (destroy && this) Object.Destroy(gameObject);
        }

        internal void Attach(NetworkManager m, ulong networkObjectId, ulong ownerClientId, bool isPlayer) { manager = m; id = networkObjectId; owner = ownerClientId; player = isPlayer; spawned = true; }
        internal void NotifySpawn() { foreach (var b in Behaviours()) Guard(b.OnNetworkSpawn); }

        // Netcode logs exceptions thrown by these callbacks instead of letting them stop the spawn.
        static void Guard(Action callback) {
            try { callback(); } catch (Exception e) { NetworkLog.LogError(e.ToString()); }
        }

        internal List<NetworkBehaviour> Behaviours() => gameObject.GetComponentsInChildren<NetworkBehaviour>(true).Where(b => ReferenceEquals(b.NetworkObject, this)).ToList();

        public void ChangeOwnership(ulong newOwnerClientId) {
            var m = NetworkManager;
            if (!m || !m.IsServer) throw new NotServerException("Only the server can change ownership.");
            if (!spawned) throw new SpawnStateException("Object is not spawned.");
            if (newOwnerClientId == owner) return;
            bool wasLocal = IsOwner;
            owner = newOwnerClientId;
            foreach (var b in Behaviours()) {
                if (wasLocal) Guard(b.OnLostOwnership);
                if (IsOwner) Guard(b.OnGainedOwnership);
            }
        }
        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        public bool TrySetParent(Transform parent, bool worldPositionStays = true) {
            if (!parent) return TryRemoveParent(worldPositionStays);
            var target = parent.GetComponent<NetworkObject>();
            return target && TrySetParent(target, worldPositionStays);
        }
        public bool TrySetParent(GameObject parent, bool worldPositionStays = true) => parent ? TrySetParent(parent.transform, worldPositionStays) : TryRemoveParent(worldPositionStays);
        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true) {
            if (!parent) return TryRemoveParent(worldPositionStays);
            // AutoObjectParentSync is never checked here, so parenting succeeds even when it is
            // off. Netcode's TrySetParent returns false in that case.
            if (!spawned || !parent.IsSpawned || !NetworkManager.IsServer || ReferenceEquals(parent, this)) return false;
            transform.SetParent(parent.transform, worldPositionStays);
            return true;
        }
        public bool TryRemoveParent(bool worldPositionStays = true) {
            if (!spawned || !NetworkManager.IsServer) return false;
            transform.SetParent(null, worldPositionStays);
            return true;
        }
    }

    public abstract partial class NetworkBehaviour : MonoBehaviour {
        // Looked up each time (nearest NetworkObject on this object or above) so a copy never points at the original's.
        public NetworkObject NetworkObject {
            get {
                for (var t = transform; t; t = t.parent) {
                    var n = t.GetComponent<NetworkObject>();
                    if (n) return n;
                }
                return null;
            }
        }
        public bool HasNetworkObject => NetworkObject;
        public NetworkManager NetworkManager => NetworkObject is NetworkObject n && n ? n.NetworkManager : Unity.Netcode.NetworkManager.Singleton;
        public bool IsServer => NetworkManager is NetworkManager m && m && m.IsServer;
        public bool IsClient => NetworkManager is NetworkManager m && m && m.IsClient;
        public bool IsHost => NetworkManager is NetworkManager m && m && m.IsHost;
        public bool IsSpawned => NetworkObject is NetworkObject n && n && n.IsSpawned;
        public bool IsOwner => NetworkObject is NetworkObject n && n && n.IsOwner;
        public bool IsOwnedByServer => NetworkObject is NetworkObject n && n && n.IsOwnedByServer;
        public bool IsLocalPlayer => NetworkObject is NetworkObject n && n && n.IsLocalPlayer;
        public ulong OwnerClientId => NetworkObject is NetworkObject n && n ? n.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject is NetworkObject n && n ? n.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        /// <summary>
        /// This base OnDestroy is empty in this stub. In Netcode the base method releases the
        /// behaviour's network state, which is why overrides there call base.OnDestroy().
        /// </summary>
        public virtual void OnDestroy() { }

        public NetworkObject GetNetworkObject(ulong networkObjectId) =>
            NetworkManager?.SpawnManager != null && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var o) ? o : null;
    }

    public partial struct NetworkObjectReference : IEquatable<NetworkObjectReference> {
        ulong networkObjectId;
        public ulong NetworkObjectId { get => networkObjectId; set => networkObjectId = value; }

        public NetworkObjectReference(NetworkObject networkObject) {
            if (ReferenceEquals(networkObject, null)) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            networkObjectId = networkObject.NetworkObjectId;
        }
        public NetworkObjectReference(GameObject gameObject) {
            if (ReferenceEquals(gameObject, null)) throw new ArgumentNullException(nameof(gameObject));
            var n = gameObject.GetComponent<NetworkObject>();
            if (!n) throw new ArgumentException($"Cannot create NetworkObjectReference from {gameObject.name}: it has no NetworkObject.");
            this = new NetworkObjectReference(n);
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null) {
            var m = networkManager ? networkManager : NetworkManager.Singleton;
            networkObject = null;
            return m && m.SpawnManager != null && m.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out networkObject) && networkObject;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out var n) ? n : null;
        public static implicit operator GameObject(NetworkObjectReference reference) => reference.TryGet(out var n) ? n.gameObject : null;

        public bool Equals(NetworkObjectReference other) => networkObjectId == other.networkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference r && Equals(r);
        public override int GetHashCode() => networkObjectId.GetHashCode();
    }

    public partial class CustomMessagingManager {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // Largest payload a delivery without fragmentation carries (stand-in value for one transport packet).
        public static int NonFragmentedMessageMaxSize = 1300;

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly Dictionary<ulong, List<(string Name, byte[] Bytes)>> outbox = new Dictionary<ulong, List<(string Name, byte[] Bytes)>>();
        bool closed;

        public CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        // Stand-in record of handler exceptions, which Netcode logs and swallows.
        public readonly List<Exception> HandlerErrors = new List<Exception>();
        public int DroppedMessages { get; private set; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public bool HasNamedMessageHandler(string name) => handlers.ContainsKey(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Route(messageName, clientId, Payload(messageStream, networkDelivery));

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            byte[] bytes = Payload(messageStream, networkDelivery);
            foreach (ulong id in clientIds.ToArray()) Route(messageName, id, bytes);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) {
            if (!manager.IsServer) throw new NotServerException("Only the server can send to all clients.");
            SendNamedMessage(messageName, manager.ConnectedClientsIds, messageStream, networkDelivery);
        }

        static byte[] Payload(FastBufferWriter writer, NetworkDelivery delivery) {
            byte[] bytes = writer.ToArray();
            if (delivery != NetworkDelivery.ReliableFragmentedSequenced && bytes.Length > NonFragmentedMessageMaxSize)
                throw new OverflowException($"Given message size ({bytes.Length} bytes) is greater than the maximum allowed for the selected delivery method ({NonFragmentedMessageMaxSize} bytes). Try using ReliableFragmentedSequenced delivery method instead.");
            return bytes;
        }

        void Route(string name, ulong clientId, byte[] bytes) {
            if (closed || !manager.IsListening) { DroppedMessages++; return; }
            if (clientId == manager.LocalClientId) { Dispatch(name, manager.LocalClientId, bytes); return; }
            // A server reaches only connected clients; a client reaches only the server.
            bool reachable = manager.IsServer ? manager.ConnectedClients.ContainsKey(clientId) : clientId == NetworkManager.ServerClientId;
            if (!reachable) { DroppedMessages++; return; }
            if (!outbox.TryGetValue(clientId, out var list)) outbox[clientId] = list = new List<(string Name, byte[] Bytes)>();
            list.Add((name, (byte[])bytes.Clone()));
        }

        bool Dispatch(string name, ulong sender, byte[] bytes) {
            if (!handlers.TryGetValue(name, out var handler) || handler == null) return false;
            using var reader = new FastBufferReader(bytes, Allocator.Temp);
            try { handler(sender, reader); } catch (Exception e) { HandlerErrors.Add(e); NetworkLog.LogError($"Named message handler '{name}' threw: {e}"); }
            return true;
        }

        // Stand-in helper: the messages sent to a remote client since the last call, oldest first.
        public List<(string Name, byte[] Bytes)> TakeSent(ulong clientId) {
            if (!outbox.TryGetValue(clientId, out var list)) return new List<(string Name, byte[] Bytes)>();
            outbox.Remove(clientId);
            return list;
        }
        public IReadOnlyList<(string Name, byte[] Bytes)> PeekSent(ulong clientId) => outbox.TryGetValue(clientId, out var list) ? list.ToList() : new List<(string Name, byte[] Bytes)>();

        // Stand-in helper: bytes arrive as if the given remote peer had sent them; false when no handler takes the name.
        public bool Deliver(string messageName, ulong senderClientId, byte[] bytes) {
            if (closed || !manager.IsListening) return false;
            return Dispatch(messageName, senderClientId, bytes ?? Array.Empty<byte>());
        }

        internal void Close() { closed = true; handlers.Clear(); outbox.Clear(); }
    }

    // Both buffers keep their state in a shared object, so copies of the struct (by-value arguments,
    // `using` locals) see the same bytes and position, as Netcode's handle-based structs do.
    public partial struct FastBufferWriter : IDisposable {
        sealed class State { public byte[] Data; public int Position, Length, MaxCapacity, AllowedMark; public bool Disposed; }
        readonly State state;

        /// <summary>
        /// The allocator argument is ignored, and the bytes live in a managed array that the
        /// garbage collector frees. Netcode allocates native memory with that allocator, which
        /// Dispose must release.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            state = new State { Data = new byte[size], MaxCapacity = Math.Max(size, maxSize) };
        }

        State S => state == null ? throw new InvalidOperationException("FastBufferWriter is not initialized.") : state.Disposed ? throw new ObjectDisposedException(nameof(FastBufferWriter)) : state;
        public bool IsInitialized => state != null && !state.Disposed;
        public int Position => S.Position;
        public int Length => Math.Max(S.Position, S.Length);
        public int Capacity => S.Data.Length;
        public int MaxCapacity => S.MaxCapacity;

        public void Seek(int where) { var s = S; s.Length = Math.Max(s.Length, s.Position); s.Position = Math.Clamp(where, 0, s.Data.Length); }
        public void Truncate(int where = -1) { var s = S; if (where < 0) where = s.Position; s.Length = Math.Min(Math.Max(s.Length, s.Position), where); s.Position = Math.Min(s.Position, s.Length); }

        public bool TryBeginWrite(int bytes) {
            var s = S;
            int need = s.Position + bytes;
            if (need > s.Data.Length) {
                if (need > s.MaxCapacity) return false;
                var grown = new byte[Math.Min(s.MaxCapacity, Math.Max(need, s.Data.Length * 2))];
                Buffer.BlockCopy(s.Data, 0, grown, 0, s.Data.Length);
                s.Data = grown;
            }
            s.AllowedMark = Math.Max(s.AllowedMark, need);
            return true;
        }

        Span<byte> Take(int bytes, bool safe) {
            var s = S;
            if (safe) { if (!TryBeginWrite(bytes)) throw new OverflowException("Writing past the end of the buffer"); }
            else if (s.Position + bytes > s.AllowedMark) throw new OverflowException("Attempted to write without first calling TryBeginWrite()");
            var span = new Span<byte>(s.Data, s.Position, bytes);
            s.Position += bytes;
            return span;
        }

        // Unmanaged values go in their memory layout, which is little-endian on every host the stand-in runs on.
        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)).CopyTo(Take(Unsafe.SizeOf<T>(), true));
        public void WriteValue<T>(in T value) where T : unmanaged => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)).CopyTo(Take(Unsafe.SizeOf<T>(), false));
        public void WriteValueSafe<T>(T[] value) where T : unmanaged {
            if (!TryBeginWrite(sizeof(int) + value.Length * Unsafe.SizeOf<T>())) throw new OverflowException("Writing past the end of the buffer");
            WriteValue(value.Length);
            MemoryMarshal.AsBytes(value.AsSpan()).CopyTo(Take(value.Length * Unsafe.SizeOf<T>(), false));
        }
        // Strings: a uint count of characters, then UTF-16 code units (or one byte per char when asked).
        public void WriteValueSafe(string s, bool oneByteChars = false) {
            s ??= "";
            if (!TryBeginWrite(sizeof(uint) + s.Length * (oneByteChars ? 1 : 2))) throw new OverflowException("Writing past the end of the buffer");
            WriteValue((uint)s.Length);
            if (oneByteChars) { var span = Take(s.Length, false); for (int i = 0; i < s.Length; i++) span[i] = (byte)s[i]; }
            else MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(Take(s.Length * 2, false));
        }
        public void WriteByteSafe(byte value) => Take(1, true)[0] = value;
        public void WriteByte(byte value) => Take(1, false)[0] = value;
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) { if (size < 0) size = value.Length - offset; new ReadOnlySpan<byte>(value, offset, size).CopyTo(Take(size, true)); }
        public void WriteBytes(byte[] value, int size = -1, int offset = 0) { if (size < 0) size = value.Length - offset; new ReadOnlySpan<byte>(value, offset, size).CopyTo(Take(size, false)); }

        public byte[] ToArray() { var s = S; var bytes = new byte[Length]; Buffer.BlockCopy(s.Data, 0, bytes, 0, bytes.Length); return bytes; }
        public void Dispose() { if (state != null) state.Disposed = true; }
    }

    public partial struct FastBufferReader : IDisposable {
        sealed class State { public byte[] Data; public int Position, AllowedMark; public bool Disposed; }
        readonly State state;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0) : this(new ArraySegment<byte>(buffer), copyAllocator, length, offset) { }
        /// <summary>
        /// The copy allocator is ignored, and the bytes are always copied into a managed array.
        /// Netcode makes the copy in native memory taken from that allocator.
        /// </summary>
        public FastBufferReader(ArraySegment<byte> buffer, Allocator copyAllocator, int length = -1, int offset = 0) {
            if (length < 0) length = buffer.Count - offset;
            if (offset < 0 || offset + length > buffer.Count) throw new ArgumentOutOfRangeException(nameof(length));
            var data = new byte[length];
            Buffer.BlockCopy(buffer.Array, buffer.Offset + offset, data, 0, length);
            state = new State { Data = data };
        }
        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0) : this(writer.ToArray(), copyAllocator, length, offset) { }

        State S => state == null ? throw new InvalidOperationException("FastBufferReader is not initialized.") : state.Disposed ? throw new ObjectDisposedException(nameof(FastBufferReader)) : state;
        public bool IsInitialized => state != null && !state.Disposed;
        public int Position => S.Position;
        public int Length => S.Data.Length;

        public void Seek(int where) => S.Position = Math.Clamp(where, 0, S.Data.Length);

        public bool TryBeginRead(int bytes) {
            var s = S;
            if (bytes < 0 || s.Position + bytes > s.Data.Length) return false;
            s.AllowedMark = Math.Max(s.AllowedMark, s.Position + bytes);
            return true;
        }

        ReadOnlySpan<byte> Take(int bytes, bool safe) {
            var s = S;
            if (safe) { if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer"); }
            else if (s.Position + bytes > s.AllowedMark) throw new OverflowException("Attempted to read without first calling TryBeginRead()");
            var span = new ReadOnlySpan<byte>(s.Data, s.Position, bytes);
            s.Position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>(), true));
        public void ReadValue<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>(), false));
        public void ReadValueSafe<T>(out T[] value) where T : unmanaged {
            ReadValueSafe(out int count);
            if (count < 0) throw new OverflowException("Negative array length");
            var bytes = Take(checked(count * Unsafe.SizeOf<T>()), true);
            value = MemoryMarshal.Cast<byte, T>(bytes).ToArray();
        }
        public void ReadValueSafe(out string s, bool oneByteChars = false) {
            ReadValueSafe(out uint count);
            if (count > int.MaxValue / 2) throw new OverflowException("Reading past the end of the buffer");
            var bytes = Take((int)count * (oneByteChars ? 1 : 2), true);
            if (oneByteChars) { var chars = new char[count]; for (int i = 0; i < chars.Length; i++) chars[i] = (char)bytes[i]; s = new string(chars); }
            else s = new string(MemoryMarshal.Cast<byte, char>(bytes));
        }
        public void ReadByteSafe(out byte value) => value = Take(1, true)[0];
        public void ReadByte(out byte value) => value = Take(1, false)[0];
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Take(size, true).CopyTo(new Span<byte>(value, offset, size));
        public void ReadBytes(ref byte[] value, int size, int offset = 0) => Take(size, false).CopyTo(new Span<byte>(value, offset, size));

        public byte[] ToArray() => (byte[])S.Data.Clone();
        public void Dispose() { if (state != null) state.Disposed = true; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; public NetworkDelivery Delivery = NetworkDelivery.Reliable; }
    [AttributeUsage(AttributeTargets.Method)]
    public partial class ClientRpcAttribute : Attribute { public NetworkDelivery Delivery = NetworkDelivery.Reliable; }

    public partial struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public partial struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public partial struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public partial struct ClientRpcParams { public ClientRpcSendParams Send; }

    public partial class NetworkVariable<T> {
        T value;
        public NetworkVariable(T value = default) { this.value = value; }
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        public T Value {
            get => value;
            // The setter does no write-permission check and replicates nothing; it only stores the
            // value and raises OnValueChanged locally. In Netcode, only a peer with write
            // permission (by default the server) may set Value, and changes are sent to clients.
            set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; var old = this.value; this.value = value; OnValueChanged?.Invoke(old, value); }
        }
    }
}

namespace Unity.Netcode.Components {
    // Synchronises a transform in Netcode; here the transform is the only copy, so it holds its settings.
    public partial class NetworkTransform : NetworkBehaviour {
        public bool SyncPositionX = true, SyncPositionY = true, SyncPositionZ = true;
        public bool InLocalSpace;
        public bool Interpolate = true;
    }
}

namespace Unity.Netcode.Transports.UTP {
    // The transport sends nothing here; CustomMessagingManager routes in process.
    public partial class UnityTransport : MonoBehaviour { }
}
