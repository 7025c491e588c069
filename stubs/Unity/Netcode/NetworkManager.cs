// Stand-in for Netcode's NetworkManager and NetworkSpawnManager: host or client, connected client ids, spawned objects, named messages drained on the frame thread.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextObjectId = 1;
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        // The client id a client started without a socket (Port 0) gets.
        public const ulong SocketlessClientId = 1;

        // The TCP port on 127.0.0.1: the host listens on it, a client connects to it. 0: no socket
        // (the host hears nobody, the client is connected at once as SocketlessClientId).
        public static int Port;

        public static NetworkManager Singleton { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedIds;
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private readonly List<ulong> connectedIds = new List<ulong>();
        private readonly Dictionary<ulong, LoopbackTransport.Link> links = new Dictionary<ulong, LoopbackTransport.Link>();
        private readonly Queue<(int Session, Action Action)> inbox = new Queue<(int, Action)>();
        private LoopbackTransport transport;
        private LoopbackTransport.Link server;
        private ulong nextClientId;
        private int session; // Work queued for an earlier session is dropped.

        private void Awake()
        {
            Singleton = this;
            SpawnManager = new NetworkSpawnManager();
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            if (IsListening) return false;
            Begin(true, ServerClientId);
            if (Port != 0)
            {
                try
                {
                    transport.Listen(Port);
                }
                catch (SocketException e)
                {
                    Console.Error.WriteLine($"NetworkManager: cannot listen on 127.0.0.1:{Port}: {e.Message}");
                    Shutdown();
                    return false;
                }
            }
            Joined(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            Begin(false, ServerClientId);
            if (Port == 0)
            {
                LocalClientId = SocketlessClientId;
                Joined(SocketlessClientId);
            }
            else
            {
                transport.Connect(Port);
            }
            return true;
        }

        /// <summary>
        /// discardMessageQueue is ignored and all state is cleared before the call returns.
        /// Netcode's Shutdown uses the flag to choose whether queued outgoing messages are sent or
        /// dropped, and it only finishes the shutdown later in the frame.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            session++;
            transport?.Close();
            transport = null;
            server = null;
            links.Clear();
            connectedIds.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
            CustomMessagingManager = null;
            lock (inbox) inbox.Clear();
        }

        // Test hooks: a client id the host counts as connected without a socket; messages to it are
        // only recorded. Both raise the callbacks as a real join or leave does.
        public void AddRemoteClient(ulong clientId)
        {
            nextClientId = Math.Max(nextClientId, clientId + 1);
            Joined(clientId);
        }

        public void RemoveRemoteClient(ulong clientId)
        {
            if (connectedIds.Contains(clientId)) Left(clientId);
        }

        // Runs, on the frame thread, what the sockets queued up to now: joins, messages, leaves.
        public void Update()
        {
            int count;
            lock (inbox) count = inbox.Count;
            while (count-- > 0)
            {
                (int Session, Action Action) item;
                lock (inbox)
                {
                    if (inbox.Count == 0) return; // A handler shut the manager down.
                    item = inbox.Dequeue();
                }
                if (item.Session != session) continue;
                try
                {
                    item.Action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("NetworkManager: " + e);
                }
            }
        }

        internal void Post(int forSession, Action action)
        {
            lock (inbox) inbox.Enqueue((forSession, action));
        }

        internal void Transmit(string name, ulong clientId, byte[] payload)
        {
            if (IsServer && clientId == LocalClientId) Post(session, () => Received(name, LocalClientId, payload));
            else if (IsServer && links.TryGetValue(clientId, out var link)) transport.Send(link, name, payload);
            else if (!IsServer && clientId == ServerClientId && server != null) transport.Send(server, name, payload);
        }

        internal void Received(string name, ulong senderClientId, byte[] payload) => CustomMessagingManager?.Deliver(name, senderClientId, payload);

        internal void Accepted(LoopbackTransport.Link link)
        {
            link.ClientId = nextClientId++;
            links[link.ClientId] = link;
            transport.Admit(link);
            Joined(link.ClientId);
        }

        internal void Assigned(LoopbackTransport.Link link, ulong clientId)
        {
            server = link;
            LocalClientId = clientId;
            Joined(clientId);
        }

        internal void Lost(LoopbackTransport.Link link)
        {
            if (IsServer)
            {
                if (links.Remove(link.ClientId)) Left(link.ClientId);
                return;
            }
            Left(LocalClientId);
            Shutdown();
        }

        private void Begin(bool asServer, ulong clientId)
        {
            Shutdown();
            IsServer = asServer;
            IsClient = IsListening = true;
            LocalClientId = clientId;
            nextClientId = 1;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (Port != 0) transport = new LoopbackTransport(this, session);
        }

        private void Joined(ulong clientId)
        {
            if (!connectedIds.Contains(clientId)) connectedIds.Add(clientId);
            if (clientId == LocalClientId) IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(clientId);
        }

        private void Left(ulong clientId)
        {
            connectedIds.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }
}
