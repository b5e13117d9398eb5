// Stand-in for Unity Netcode for GameObjects (and Unity.Collections' Allocator): the network
// manager with its named messages over TCP on 127.0.0.1, the message buffers, and NetworkBehaviour's ownership.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly ConcurrentQueue<(ulong Sender, string Name, byte[] Data)> _inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        internal readonly ConcurrentDictionary<ulong, BinaryWriter> Peers = new ConcurrentDictionary<ulong, BinaryWriter>();

        public static NetworkManager Singleton { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        /// <summary>Listens on 127.0.0.1 and hands out client ids 1, 2, 3 in order of connection.</summary>
        public void StartHost(int port)
        {
            Listen(true, ServerClientId);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                for (ulong clientId = 1; ; clientId++)
                {
                    var stream = listener.AcceptTcpClient().GetStream();
                    stream.Write(BitConverter.GetBytes(clientId));
                    Connect(clientId, stream);
                }
            }) { IsBackground = true }.Start();
        }

        public void StartClient(int port)
        {
            var stream = new TcpClient(IPAddress.Loopback.ToString(), port).GetStream();
            Listen(false, new BinaryReader(stream).ReadUInt64());
            Connect(ServerClientId, stream);
        }

        // Each peer's messages are read on a thread of their own and queued for Update.
        private void Connect(ulong peerId, NetworkStream stream)
        {
            Peers[peerId] = new BinaryWriter(stream);
            new Thread(() =>
            {
                var reader = new BinaryReader(stream);
                try
                {
                    while (true) _inbox.Enqueue((peerId, reader.ReadString(), reader.ReadBytes(reader.ReadInt32())));
                }
                catch (IOException)
                {
                    Peers.TryRemove(peerId, out _);
                }
            }) { IsBackground = true }.Start();
        }

        private void Listen(bool server, ulong localClientId)
        {
            (IsServer, LocalClientId, IsListening) = (server, localClientId, true);
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        // Received messages reach their handlers here, on the main thread.
        private void Update()
        {
            while (_inbox.TryDequeue(out var message)) CustomMessagingManager?.Handle(message.Sender, message.Name, message.Data);
        }

        internal void Send(ulong clientId, string name, byte[] data)
        {
            if (clientId == LocalClientId) _inbox.Enqueue((LocalClientId, name, data));
            else if (Peers.TryGetValue(clientId, out var peer))
                lock (peer)
                {
                    peer.Write(name);
                    peer.Write(data.Length);
                    peer.Write(data);
                    peer.Flush();
                }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            _manager.Send(clientId, name, messageStream.ToArray());

        /// <summary>Sends to every connected client and, on the host, to the host itself.</summary>
        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            foreach (var clientId in _manager.Peers.Keys) SendNamedMessage(name, clientId, messageStream, networkDelivery);
            if (_manager.IsServer) SendNamedMessage(name, _manager.LocalClientId, messageStream, networkDelivery);
        }

        internal void Handle(ulong sender, string name, byte[] data)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _buffer;

        /// <summary>
        /// The stream grows past size here. Netcode's writer, made without a maxSize, throws an
        /// OverflowException when a write goes past it.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator) => _buffer = new MemoryStream(size);

        public void WriteValueSafe(int value) => _buffer.Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(ulong value) => _buffer.Write(BitConverter.GetBytes(value));
        public byte[] ToArray() => _buffer.ToArray();
        public void Dispose() => _buffer.Dispose();
    }

    public class FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;

        internal FastBufferReader(byte[] data) => _data = data;

        public void ReadValueSafe(out int value) => (value, _position) = (BitConverter.ToInt32(_data, _position), _position + 4);
        public void ReadValueSafe(out ulong value) => (value, _position) = (BitConverter.ToUInt64(_data, _position), _position + 8);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Settable here; in Netcode, OwnerClientId, IsSpawned and NetworkObjectId are read-only
        /// and come from the spawned NetworkObject.
        /// </summary>
        public ulong OwnerClientId { get; set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsSpawned { get; set; }
        public ulong NetworkObjectId { get; set; }
    }
}
