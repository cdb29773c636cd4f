// Stand-in for Unity.Netcode.NetworkManager and NetworkConfig (Netcode for GameObjects): host/client start and
// shutdown, connection approval, client ids, connect/disconnect callbacks, player objects on every copy.
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>What a NetworkManager starts with.</summary>
    public class NetworkConfig
    {
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
    }

    /// <summary>Runs one host or client over the UnityTransport next to it (or NetworkConfig.NetworkTransport).</summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        // Messages inside transport data frames.
        const byte MsgConnect = 1, MsgApproved = 2, MsgRejected = 3, MsgNamed = 4, MsgSpawn = 5, MsgDespawn = 6;

        /// <summary>
        /// This list only feeds the polling in PollAll; Netcode also keeps a static
        /// NetworkManager.Singleton, which this stub does not have.
        /// </summary>
        static readonly List<NetworkManager> s_Live = new List<NetworkManager>();

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnTransportFailure;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        /// <summary>
        /// Always false here, because Shutdown finishes before it returns, while Netcode defers the
        /// shutdown to a later frame and reports true until then.
        /// </summary>
        public bool ShutdownInProgress => false;
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => m_Clients;
        /// <summary>On a client: the reason the server gave when it refused or dropped us.</summary>
        public string DisconnectReason { get; private set; } = "";
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        readonly List<ulong> m_Clients = new List<ulong>();
        readonly List<NetworkObject> m_Spawned = new List<NetworkObject>();
        UnityTransport m_Transport;
        ulong m_NextObjectId;

        public bool StartHost()
        {
            if (!Begin() || !m_Transport.StartServer())
            {
                End();
                return false;
            }
            IsServer = true;
            IsClient = true;
            var response = Decide(ServerClientId, NetworkConfig.ConnectionData);
            if (!response.Approved)
            {
                Debug.LogWarning("[Netcode] The host refused itself: " + response.Reason);
                Shutdown();
                return false;
            }
            m_Clients.Add(ServerClientId);
            IsConnectedClient = true;
            if (response.CreatePlayerObject)
            {
                Spawn(++m_NextObjectId, ServerClientId, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
            }
            Raise(OnClientConnectedCallback, ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (!Begin() || !m_Transport.StartClient())
            {
                End();
                return false;
            }
            IsClient = true;
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening)
            {
                return;
            }
            // discardMessageQueue has no effect in this stub.
            IsListening = false;
            for (int i = m_Spawned.Count - 1; i >= 0; i--)
            {
                Despawn(m_Spawned[i]);
            }
            m_Transport?.Shutdown();
            End();
        }

        bool Begin()
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Already running; shut down first.");
                return false;
            }
            m_Transport = NetworkConfig.NetworkTransport as UnityTransport;
            if (m_Transport == null)
            {
                m_Transport = GetComponent<UnityTransport>();
            }
            if (m_Transport == null)
            {
                Debug.LogError("[Netcode] No UnityTransport to run on.");
                return false;
            }
            m_Clients.Clear();
            m_NextObjectId = 0;
            LocalClientId = 0;
            DisconnectReason = "";
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
            if (!s_Live.Contains(this))
            {
                s_Live.Add(this);
            }
            PlayerLoop.EarlyUpdate -= PollAll;
            PlayerLoop.EarlyUpdate += PollAll;
            return true;
        }

        void End()
        {
            IsListening = false;
            IsServer = false;
            IsClient = false;
            IsConnectedClient = false;
            m_Clients.Clear();
            CustomMessagingManager = null;
            s_Live.Remove(this);
        }

        internal override void OnDestroyedInternal()
        {
            Shutdown();
            base.OnDestroyedInternal();
        }

        // ---------------------------------------------------------------- main-thread polling

        static void PollAll()
        {
            foreach (var nm in s_Live.ToArray())
            {
                nm.Poll();
            }
        }

        void Poll()
        {
            var transport = m_Transport;
            if (!IsListening || transport == null)
            {
                return;
            }
            transport.Tick();
            for (int budget = 4096; budget > 0 && IsListening && m_Transport == transport && transport.Poll(out var e); budget--)
            {
                try
                {
                    Handle(e);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        void Handle(UnityTransport.Event e)
        {
            switch (e.Kind)
            {
                case UnityTransport.EventKind.Failure:
                    Debug.LogWarning("[Netcode] Transport failure.");
                    OnTransportFailure?.Invoke();
                    Shutdown();
                    break;
                case UnityTransport.EventKind.Connected:
                    if (!IsServer)
                    {
                        Send(ServerClientId, MsgConnect, w => w.Write(NetworkConfig.ConnectionData ?? new byte[0]));
                    }
                    break;
                case UnityTransport.EventKind.Disconnected:
                    if (IsServer)
                    {
                        if (m_Clients.Contains(e.ClientId))
                        {
                            ClientLeft(e.ClientId);
                        }
                    }
                    else
                    {
                        IsConnectedClient = false;
                        Raise(OnClientDisconnectCallback, LocalClientId);
                        Shutdown();
                    }
                    break;
                case UnityTransport.EventKind.Data:
                    using (var r = new BinaryReader(new MemoryStream(e.Data)))
                    {
                        HandleMessage(e.ClientId, r.ReadByte(), r);
                    }
                    break;
            }
        }

        void HandleMessage(ulong sender, byte kind, BinaryReader r)
        {
            if (IsServer)
            {
                if (kind == MsgConnect && !m_Clients.Contains(sender))
                {
                    Approve(sender, r.ReadBytes((int)(r.BaseStream.Length - 1)));
                }
                else if (kind == MsgNamed && m_Clients.Contains(sender))
                {
                    CustomMessagingManager.Deliver(sender, r.ReadString(), Rest(r));
                }
                return;
            }
            switch (kind)
            {
                case MsgApproved:
                    LocalClientId = r.ReadUInt64();
                    for (int n = r.ReadInt32(); n > 0; n--)
                    {
                        ReadSpawn(r);
                    }
                    IsConnectedClient = true;
                    Raise(OnClientConnectedCallback, LocalClientId);
                    break;
                case MsgRejected:
                    DisconnectReason = r.ReadString();
                    break;
                case MsgNamed:
                    CustomMessagingManager.Deliver(ServerClientId, r.ReadString(), Rest(r));
                    break;
                case MsgSpawn:
                    ReadSpawn(r);
                    break;
                case MsgDespawn:
                    ulong id = r.ReadUInt64();
                    var obj = m_Spawned.Find(o => o.NetworkObjectId == id);
                    if (obj is not null)
                    {
                        Despawn(obj);
                    }
                    break;
            }
        }

        static byte[] Rest(BinaryReader r) => r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));

        // ---------------------------------------------------------------- server side

        ConnectionApprovalResponse Decide(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = true };
            // Pending is never read here, so the decision stands as soon as the callback returns;
            // in Netcode, setting Pending lets the approval finish later.
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                try
                {
                    ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = clientId }, response);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    response.Approved = false;
                }
            }
            return response;
        }

        void Approve(ulong clientId, byte[] payload)
        {
            var response = Decide(clientId, payload);
            if (!response.Approved)
            {
                Send(clientId, MsgRejected, w => w.Write(response.Reason ?? ""));
                m_Transport.DisconnectRemote(clientId);
                return;
            }
            m_Clients.Add(clientId);
            NetworkObject player = null;
            if (response.CreatePlayerObject)
            {
                player = Spawn(++m_NextObjectId, clientId, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
            }
            Send(clientId, MsgApproved, w =>
            {
                w.Write(clientId);
                w.Write(m_Spawned.Count);
                foreach (var o in m_Spawned)
                {
                    WriteSpawn(w, o);
                }
            });
            if (player is not null)
            {
                foreach (var other in m_Clients)
                {
                    if (other != LocalClientId && other != clientId)
                    {
                        Send(other, MsgSpawn, w => WriteSpawn(w, player));
                    }
                }
            }
            Raise(OnClientConnectedCallback, clientId);
        }

        void ClientLeft(ulong clientId)
        {
            m_Clients.Remove(clientId);
            foreach (var o in m_Spawned.ToArray())
            {
                if (o.OwnerClientId != clientId)
                {
                    continue;
                }
                ulong id = o.NetworkObjectId;
                Despawn(o);
                foreach (var other in m_Clients)
                {
                    if (other != LocalClientId)
                    {
                        Send(other, MsgDespawn, w => w.Write(id));
                    }
                }
            }
            Raise(OnClientDisconnectCallback, clientId);
        }

        // ---------------------------------------------------------------- player objects

        static void WriteSpawn(BinaryWriter w, NetworkObject o)
        {
            w.Write(o.NetworkObjectId);
            w.Write(o.OwnerClientId);
            Vector3 p = o.transform.position;
            Quaternion q = o.transform.rotation;
            w.Write(p.x); w.Write(p.y); w.Write(p.z);
            w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
        }

        void ReadSpawn(BinaryReader r)
        {
            ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
            var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (m_Spawned.Find(o => o.NetworkObjectId == id) is null)
            {
                Spawn(id, owner, p, q);
            }
        }

        NetworkObject Spawn(ulong objectId, ulong owner, Vector3 position, Quaternion rotation)
        {
            // Every player gets NetworkConfig.PlayerPrefab here; Netcode's approval response can
            // also choose another prefab through PlayerPrefabHash, which this stub does not have.
            var prefab = NetworkConfig.PlayerPrefab;
            if (prefab == null)
            {
                return null;
            }
            var go = Instantiate(prefab, position, rotation);
            var no = go.GetComponent<NetworkObject>();
            // A prefab without a NetworkObject gets one added here, whereas Netcode needs the
            // player prefab to carry its own NetworkObject.
            if (no == null)
            {
                no = go.AddComponent<NetworkObject>();
            }
            no.Manager = this;
            no.NetworkObjectId = objectId;
            no.OwnerClientId = owner;
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }
            no.IsSpawned = true;
            m_Spawned.Add(no);
            foreach (var b in go.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                try
                {
                    b.OnNetworkSpawn();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return no;
        }

        void Despawn(NetworkObject no)
        {
            m_Spawned.Remove(no);
            if (no == null)
            {
                return;     // destroyed by the game already
            }
            foreach (var b in no.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                try
                {
                    b.OnNetworkDespawn();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            no.IsSpawned = false;
            Destroy(no.gameObject);
        }

        // ---------------------------------------------------------------- sending

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening)
            {
                throw new InvalidOperationException("The NetworkManager is not running.");
            }
            bool reachable = IsServer ? clientId != LocalClientId && m_Clients.Contains(clientId) : clientId == ServerClientId;
            if (reachable)
            {
                Send(clientId, MsgNamed, w =>
                {
                    w.Write(name);
                    w.Write(payload);
                });
            }
        }

        void Send(ulong clientId, byte kind, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(kind);
                body(w);
            }
            m_Transport?.Send(clientId, ms.ToArray());
        }

        static void Raise(Action<ulong> callback, ulong clientId)
        {
            try
            {
                callback?.Invoke(clientId);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
