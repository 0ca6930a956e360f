// Stand-in for Unity Netcode for GameObjects: network managers, network objects and behaviours,
// network variables, server-RPC parameters and named messages over byte buffers. There is no
// transport: managers joined with Connect pass messages to each other inside one process, and
// while a peer handles a message, NetworkManager.Singleton is that peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; set; }

        private static ulong _nextObjectId = 1;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkClient LocalClient { get; private set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>The managers this one exchanges messages with, by client id.</summary>
        internal readonly Dictionary<ulong, NetworkManager> Peers = new Dictionary<ulong, NetworkManager>();

        public bool StartHost()
        {
            return Start(true, true, ServerClientId);
        }

        public bool StartServer()
        {
            return Start(true, false, ServerClientId);
        }

        public bool StartClient()
        {
            return Start(false, true, ServerClientId);
        }

        private bool Start(bool server, bool client, ulong id)
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
            IsServer = server;
            IsClient = client;
            IsListening = true;
            LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (client)
            {
                LocalClient = new NetworkClient { ClientId = id };
                ConnectedClients[id] = LocalClient;
            }
            // Starting always succeeds here, with no transport or server involved; Netcode's start
            // methods return false when startup fails.
            return true;
        }

        /// <summary>
        /// Joins a started client to this started server under the given id, as a transport would,
        /// and raises the server's client-connected callback.
        /// </summary>
        public void Connect(NetworkManager client, ulong clientId)
        {
            client.LocalClientId = clientId;
            client.LocalClient.ClientId = clientId;
            client.ConnectedClients.Clear();
            client.ConnectedClients[clientId] = client.LocalClient;
            ConnectedClients[clientId] = client.LocalClient;
            Peers[clientId] = client;
            client.Peers[ServerClientId] = this;
            RunAs(this, () => OnClientConnectedCallback?.Invoke(clientId));
        }

        public void Shutdown()
        {
            IsListening = false;
            IsServer = false;
            IsClient = false;
            Peers.Clear();
            ConnectedClients.Clear();
        }

        internal static ulong NextObjectId()
        {
            return _nextObjectId++;
        }

        internal static void RunAs(NetworkManager target, Action action)
        {
            NetworkManager saved = Singleton;
            Singleton = target;
            try
            {
                action();
            }
            finally
            {
                Singleton = saved;
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            _handlers.Remove(name);
        }

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (_owner.Peers.TryGetValue(clientId, out NetworkManager peer))
            {
                // Delivery happens at once, inside this call, and networkDelivery is ignored;
                // Netcode hands the message to its transport, and the receiver's handler runs on a
                // later network update.
                peer.CustomMessagingManager.Receive(name, _owner.LocalClientId, messageStream.ToArray());
            }
        }

        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in new List<ulong>(_owner.Peers.Keys))
            {
                SendNamedMessage(name, id, messageStream, networkDelivery);
            }
        }

        private void Receive(string name, ulong sender, byte[] payload)
        {
            if (_owner.IsListening && _handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                NetworkManager.RunAs(_owner, () => handler(sender, new FastBufferReader(payload)));
            }
        }
    }

    /// <summary>Writes values into a byte buffer of the size given (or maxSize, when larger); strings carry a length prefix.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream _stream;
        private BinaryWriter _writer;
        private int _max;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _stream = new MemoryStream(Math.Max(size, 0));
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
            _max = Math.Max(size, maxSize);
        }

        public int Length => (int)_stream.Length;

        /// <summary>A uint length, then two bytes a char, or with oneByteChars only each char's low byte (ASCII alone survives).</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s = s ?? "";
            if (_stream.Length + sizeof(uint) + s.Length * (oneByteChars ? 1 : 2) > _max) throw new OverflowException("Writing past the end of the buffer");
            _writer.Write((uint)s.Length);
            foreach (char c in s)
            {
                if (oneByteChars) _writer.Write((byte)c);
                else _writer.Write((ushort)c);
            }
        }

        /// <summary>
        /// These writes have no size check; Netcode's WriteValueSafe throws OverflowException for
        /// any value that would pass the end of the buffer.
        /// </summary>
        public void WriteValueSafe(bool value) => _writer.Write(value);
        public void WriteValueSafe(int value) => _writer.Write(value);
        public void WriteValueSafe(long value) => _writer.Write(value);
        public void WriteValueSafe(ulong value) => _writer.Write(value);
        public void WriteValueSafe(float value) => _writer.Write(value);

        public byte[] ToArray() => _stream.ToArray();

        public void Dispose()
        {
            _writer?.Dispose();
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly BinaryReader _reader;

        public FastBufferReader(byte[] data)
        {
            _reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            char[] chars = new char[_reader.ReadUInt32()];
            for (int i = 0; i < chars.Length; i++) chars[i] = oneByteChars ? (char)_reader.ReadByte() : (char)_reader.ReadUInt16();
            s = new string(chars);
        }
        /// <summary>
        /// Reading past the end throws EndOfStreamException from BinaryReader here; Netcode's
        /// ReadValueSafe throws OverflowException instead.
        /// </summary>
        public void ReadValueSafe(out bool value) => value = _reader.ReadBoolean();
        public void ReadValueSafe(out int value) => value = _reader.ReadInt32();
        public void ReadValueSafe(out long value) => value = _reader.ReadInt64();
        public void ReadValueSafe(out ulong value) => value = _reader.ReadUInt64();
        public void ReadValueSafe(out float value) => value = _reader.ReadSingle();

        public void Dispose()
        {
            _reader?.Dispose();
        }
    }

    public class NetworkVariable<T> : ICloneable
    {
        /// <summary>A copy holding the same value, for objects instantiated from a prefab.</summary>
        public object Clone() => new NetworkVariable<T>(_value);

        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        private T _value;

        public NetworkVariable(T value = default(T))
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                // The value changes only on this peer, and any peer may write it; Netcode checks
                // write permission and sends server-side changes to the clients.
                T old = _value;
                _value = value;
                if (!EqualityComparer<T>.Default.Equals(old, value))
                {
                    OnValueChanged?.Invoke(old, value);
                }
            }
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; set; }
        /// <summary>
        /// With no manager this reports ownership; Netcode's NetworkObject reports false when it
        /// has no NetworkManager.
        /// </summary>
        public bool IsOwner => NetworkManager.Singleton == null || NetworkManager.Singleton.LocalClientId == OwnerClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            // Spawning works on any peer and reaches no other peer; Netcode lets only the server
            // spawn, and it replicates the object to clients.
            if (IsSpawned)
            {
                return;
            }
            NetworkObjectId = NetworkManager.NextObjectId();
            IsSpawned = true;
            foreach (NetworkBehaviour b in GetComponents<NetworkBehaviour>())
            {
                b.OnNetworkSpawn();
            }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                return;
            }
            IsSpawned = false;
            foreach (NetworkBehaviour b in GetComponents<NetworkBehaviour>())
            {
                b.OnNetworkDespawn();
            }
            if (destroy)
            {
                Destroy(gameObject);
            }
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsOwner => NetworkObject == null || NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }
    }
}
