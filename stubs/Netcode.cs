// Stand-in for the game's netcode (Unity.Netcode, Unity.Collections); not the real package. There is
// no transport: sent named messages are recorded, and the host hands one in with Deliver.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        public bool IsServer { get; set; }
        public bool IsListening { get; set; }
        public ulong LocalClientId { get; set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; set; } = new CustomMessagingManager();
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream _bytes = new MemoryStream();
        readonly int _capacity;
        public FastBufferWriter(int size, Allocator allocator) { _capacity = size; }

        public void WriteBytesSafe(byte[] value)
        {
            if (_bytes.Length + value.Length > _capacity) throw new OverflowException("Writing past the end of the buffer");
            _bytes.Write(value, 0, value.Length);
        }

        public byte[] ToArray() => _bytes.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] _data;
        int _pos;
        public FastBufferReader(byte[] data) { _data = data ?? new byte[0]; }

        public void ReadBytesSafe(ref byte[] value, int bytesToRead)
        {
            if (_pos + bytesToRead > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            Array.Copy(_data, _pos, value, 0, bytesToRead);
            _pos += bytesToRead;
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // A message this peer sent: the host reads them.
        public sealed class Sent
        {
            public string Name;
            public ulong ClientId;
            public byte[] Bytes;
            public NetworkDelivery Delivery;
        }

        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public readonly List<Sent> SentMessages = new List<Sent>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SentMessages.Add(new Sent { Name = messageName, ClientId = clientId, Bytes = messageStream.ToArray(), Delivery = networkDelivery });

        // The host's call: a message from another peer arrives. False when no handler has the name.
        public bool Deliver(string name, ulong senderClientId, byte[] bytes)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return false;
            handler(senderClientId, new FastBufferReader(bytes));
            return true;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong _nextId = 1;
        public ulong NetworkObjectId { get; private set; }
        /// <summary>
        /// Anyone can set this here; in Netcode the setter is not public and ownership moves
        /// through ChangeOwnership on the server.
        /// </summary>
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Spawns with no checks, where Netcode throws when the NetworkManager is not listening or
        /// this peer is not the server; ids here come from one static counter.
        /// </summary>
        public void Spawn()
        {
            if (IsSpawned) return;
            NetworkObjectId = _nextId++;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkManager.Singleton != null && NetworkObject != null
            && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}
