// Stand-in for Netcode's CustomMessagingManager and NetworkDelivery: named messages to handlers, in order, with a record of what was sent.
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public partial class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public sealed class SentMessage
        {
            public readonly string Name;
            public readonly ulong ClientId;
            public readonly byte[] Payload;
            public readonly NetworkDelivery Delivery;

            internal SentMessage(string name, ulong clientId, byte[] payload, NetworkDelivery delivery)
            {
                Name = name;
                ClientId = clientId;
                Payload = payload;
                Delivery = delivery;
            }

            public FastBufferReader Reader() => new FastBufferReader(Payload, Allocator.Temp);

            public string ReadString(bool oneByteChars = false)
            {
                Reader().ReadValueSafe(out string text, oneByteChars);
                return text;
            }
        }

        // Every message this manager sent, in order (tests read and clear it).
        public readonly List<SentMessage> Sent = new List<SentMessage>();

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var payload = messageStream.ToArray();
            // The delivery mode is only recorded: Transmit gets no delivery, so every mode is sent
            // alike, while Netcode sends on a channel with that reliability.
            Sent.Add(new SentMessage(messageName, clientId, payload, networkDelivery));
            manager.Transmit(messageName, clientId, payload);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var clientId in new List<ulong>(clientIds)) SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            SendNamedMessage(messageName, manager.ConnectedClientsIds, messageStream, networkDelivery);
        }

        // Hands a message to its handler at once, as if it came from senderClientId; false when
        // no handler has that name (Netcode drops such a message).
        public bool Deliver(string name, ulong senderClientId, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var handler)) return false;
            handler(senderClientId, new FastBufferReader(payload, Allocator.Temp));
            return true;
        }

        public bool Deliver(string name, ulong senderClientId, FastBufferWriter payload) => Deliver(name, senderClientId, payload.ToArray());
    }
}
