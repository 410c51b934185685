// Stand-in for Netcode for GameObjects' CustomMessagingManager (netcode stand-in): named messages.
// A named message travels as its name and the written bytes of the sender's FastBufferWriter; the
// receiver's handler gets the sender's client id and a reader over exactly those bytes. A host
// sending to its own id gets the message on its next Pump, as if it had crossed the transport.
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager m_NetworkManager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            m_Handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            m_Handlers.Remove(name);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] body = Encode(messageName, messageStream);
            m_NetworkManager.SendFrame(clientId, body);
        }

        // Each listed client gets the message once, however often it is listed.
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!m_NetworkManager.IsServer)
            {
                Debug.LogError("[Netcode] Only the server can send named messages to a list of clients.");
                return;
            }

            byte[] body = Encode(messageName, messageStream);
            var sent = new HashSet<ulong>();
            for (int i = 0; i < clientIds.Count; i++)
            {
                if (sent.Add(clientIds[i]))
                {
                    m_NetworkManager.SendFrame(clientIds[i], body);
                }
            }
        }

        private static byte[] Encode(string messageName, FastBufferWriter messageStream)
        {
            var writer = new FastBufferWriter(64 + messageStream.Length, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe((byte)MessageType.Named);
            writer.WriteValueSafe(messageName);
            writer.WriteValueSafe(messageStream.Length);
            writer.WriteBytesSafe(messageStream.ToArray());
            return writer.ToArray();
        }

        internal void Receive(ulong senderClientId, ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out string name);
            reader.ReadValueSafe(out int length);
            byte[] payload = null;
            reader.ReadBytesSafe(ref payload, length);
            if (!m_Handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                return;
            }

            var payloadReader = new FastBufferReader(payload, Allocator.Temp);
            try
            {
                handler(senderClientId, payloadReader);
            }
            finally
            {
                payloadReader.Dispose();
            }
        }
    }
}
