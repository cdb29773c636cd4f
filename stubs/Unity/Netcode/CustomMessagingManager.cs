// Stand-in for Unity.Netcode.CustomMessagingManager (Netcode for GameObjects): named messages, their handlers
// run on the main thread with the sender's client id.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Sends named messages and calls the handler registered for each name.</summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager m_Manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            m_Manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => m_Handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => m_Handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The networkDelivery argument is ignored here, unlike Netcode, which sends the
            // message with the chosen delivery mode.
            m_Manager.SendNamed(messageName, clientId, messageStream.ToArray());
        }

        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            if (!m_Handlers.TryGetValue(name, out var handler))
            {
                return;
            }
            var reader = new FastBufferReader(payload, Allocator.Temp);
            try
            {
                handler(sender, reader);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                reader.Dispose();
            }
        }
    }
}
