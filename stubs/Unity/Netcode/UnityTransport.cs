// Stand-in for Unity.Netcode.Transports.UTP.UnityTransport and Unity.Netcode.NetworkTransport (Unity Transport):
// carries frames over TCP on loopback; a reader thread per socket, events drained on the main thread.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Base of the transports a NetworkManager can use.</summary>
    public abstract class NetworkTransport : MonoBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>Loopback TCP transport: SetConnectionData for practice, SetRelayServerData for online.</summary>
    public class UnityTransport : NetworkTransport
    {
        internal enum EventKind { Connected, Data, Disconnected, Failure }

        internal struct Event
        {
            public EventKind Kind;
            public ulong ClientId;
            public byte[] Data;
        }

        const byte FrameData = 0, FramePing = 1, FramePong = 2;
        const int MaxFrame = 1 << 20;
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        ushort m_Port;
        bool m_UseRelay;
        RelayServerData m_Relay;
        Net m_Net;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            // Addresses are loopback only here, whatever is named.
            m_Port = port;
            m_UseRelay = false;
        }

        public void SetRelayServerData(RelayServerData serverData)
        {
            m_Relay = serverData;
            m_UseRelay = true;
        }

        /// <summary>Round-trip time to a peer in milliseconds, measured with ping frames.</summary>
        public ulong GetCurrentRtt(ulong clientId)
        {
            var net = m_Net;
            return net != null && net.Links.TryGetValue(clientId, out var link) ? (ulong)link.RttMs : 0;
        }

        internal bool StartServer()
        {
            Shutdown();
            TcpListener listener;
            if (m_UseRelay)
            {
                listener = m_Relay.Allocation?.Listener;
                if (listener == null)
                {
                    UnityEngine.Debug.LogError("[Transport] Relay server data has no host allocation.");
                    return false;
                }
            }
            else
            {
                // Unlike Unity Transport, which logs a failure to bind and does not start the
                // server, a busy port here makes the server fall back to a free port picked by the
                // system. In relay mode, the listener is instead the one the allocation already
                // opened.
                listener = new TcpListener(IPAddress.Loopback, m_Port);
                try
                {
                    listener.Start();
                }
                catch (SocketException e)
                {
                    UnityEngine.Debug.LogWarning($"[Transport] Port {m_Port} unavailable ({e.SocketErrorCode}); using a free one.");
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                }
            }
            var net = new Net { Listener = listener, Relay = m_UseRelay ? m_Relay.Allocation : null };
            m_Net = net;
            StartThread(() => net.AcceptLoop(), "wetank-accept");
            return true;
        }

        internal bool StartClient()
        {
            Shutdown();
            int port = m_UseRelay ? m_Relay.Port : m_Port;
            if (port <= 0)
            {
                UnityEngine.Debug.LogError("[Transport] No port to connect to.");
                return false;
            }
            var net = new Net();
            m_Net = net;
            StartThread(() => net.Connect(port), "wetank-connect");
            return true;
        }

        internal bool Poll(out Event e)
        {
            e = default;
            return m_Net != null && m_Net.Events.TryDequeue(out e);
        }

        /// <summary>
        /// Unity Transport's Send takes a NetworkDelivery and can send unreliably, but this one has
        /// no delivery mode: every payload goes reliably and in order over the link's TCP stream.
        /// </summary>
        internal void Send(ulong clientId, byte[] payload)
        {
            if (m_Net != null && m_Net.Links.TryGetValue(clientId, out var link))
            {
                link.Send(FrameData, payload);
            }
        }

        /// <summary>Closes one link after what was sent to it has gone out.</summary>
        internal void DisconnectRemote(ulong clientId)
        {
            if (m_Net != null && m_Net.Links.TryRemove(clientId, out var link))
            {
                link.Close();
            }
        }

        /// <summary>Sends a ping on each link now and then.</summary>
        internal void Tick()
        {
            var net = m_Net;
            if (net == null || s_Clock.ElapsedMilliseconds < net.NextPing)
            {
                return;
            }
            net.NextPing = s_Clock.ElapsedMilliseconds + 500;
            foreach (var link in net.Links.Values)
            {
                link.Send(FramePing, BitConverter.GetBytes(s_Clock.ElapsedTicks));
            }
        }

        internal void Shutdown()
        {
            var net = m_Net;
            m_Net = null;
            net?.Close();
        }

        static void StartThread(ThreadStart body, string name)
        {
            new Thread(body) { IsBackground = true, Name = name }.Start();
        }

        /// <summary>One started server or client: its sockets, threads and event queue.</summary>
        sealed class Net
        {
            public readonly ConcurrentQueue<Event> Events = new ConcurrentQueue<Event>();
            public readonly ConcurrentDictionary<ulong, Link> Links = new ConcurrentDictionary<ulong, Link>();
            public TcpListener Listener;
            public Unity.Services.Relay.Models.Allocation Relay;
            public long NextPing;
            volatile bool m_Closed;
            long m_NextId;

            public void AcceptLoop()
            {
                try
                {
                    while (!m_Closed)
                    {
                        var tcp = Listener.AcceptTcpClient();
                        ulong id = (ulong)Interlocked.Increment(ref m_NextId);
                        Begin(new Link(this, id, tcp));
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    if (!m_Closed)
                    {
                        Events.Enqueue(new Event { Kind = EventKind.Failure });
                    }
                }
            }

            public void Connect(int port)
            {
                var tcp = new TcpClient();
                try
                {
                    if (!tcp.ConnectAsync(IPAddress.Loopback, port).Wait(5000))
                    {
                        throw new TimeoutException();
                    }
                }
                catch (Exception)
                {
                    tcp.Dispose();
                    if (!m_Closed)
                    {
                        Events.Enqueue(new Event { Kind = EventKind.Disconnected, ClientId = NetworkManager.ServerClientId });
                    }
                    return;
                }
                Begin(new Link(this, NetworkManager.ServerClientId, tcp));
            }

            void Begin(Link link)
            {
                if (m_Closed)
                {
                    link.Close();
                    return;
                }
                Links[link.Id] = link;
                Events.Enqueue(new Event { Kind = EventKind.Connected, ClientId = link.Id });
                StartThread(link.ReadLoop, "wetank-read-" + link.Id);
            }

            public void Lost(Link link)
            {
                if (!m_Closed && Links.TryRemove(link.Id, out _))
                {
                    Events.Enqueue(new Event { Kind = EventKind.Disconnected, ClientId = link.Id });
                }
            }

            public void Close()
            {
                m_Closed = true;
                foreach (var link in Links.Values)
                {
                    link.Close();
                }
                Links.Clear();
                try
                {
                    Listener?.Stop();
                }
                catch (Exception)
                {
                }
                Relay?.Release();
            }
        }

        /// <summary>One TCP connection: length-prefixed frames, written under a lock, read on its own thread.</summary>
        sealed class Link
        {
            public readonly ulong Id;
            public volatile int RttMs;
            readonly Net m_Net;
            readonly TcpClient m_Tcp;
            readonly NetworkStream m_Stream;
            readonly object m_WriteLock = new object();
            int m_Closing;

            public Link(Net net, ulong id, TcpClient tcp)
            {
                m_Net = net;
                Id = id;
                m_Tcp = tcp;
                tcp.NoDelay = true;
                m_Stream = tcp.GetStream();
            }

            public void Send(byte kind, byte[] payload)
            {
                var frame = new byte[5 + payload.Length];
                BitConverter.TryWriteBytes(frame.AsSpan(0, 4), payload.Length + 1);
                frame[4] = kind;
                payload.CopyTo(frame, 5);
                try
                {
                    lock (m_WriteLock)
                    {
                        m_Stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The reader thread reports the lost link.
                }
            }

            public void ReadLoop()
            {
                var header = new byte[4];
                try
                {
                    while (true)
                    {
                        m_Stream.ReadExactly(header, 0, 4);
                        int length = BitConverter.ToInt32(header, 0);
                        if (length < 1 || length > MaxFrame)
                        {
                            break;
                        }
                        var body = new byte[length];
                        m_Stream.ReadExactly(body, 0, length);
                        var payload = body.AsSpan(1).ToArray();
                        switch (body[0])
                        {
                            case FrameData:
                                if (Volatile.Read(ref m_Closing) == 0)
                                {
                                    m_Net.Events.Enqueue(new Event { Kind = EventKind.Data, ClientId = Id, Data = payload });
                                }
                                break;
                            case FramePing:
                                Send(FramePong, payload);
                                break;
                            case FramePong when payload.Length == 8:
                                long sent = BitConverter.ToInt64(payload, 0);
                                RttMs = (int)((s_Clock.ElapsedTicks - sent) * 1000 / Stopwatch.Frequency);
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    // End of stream or a dropped socket: the link is gone.
                }
                m_Net.Lost(this);
                Dispose();
            }

            /// <summary>Ends our side of the stream so what was written still arrives, then drops the socket soon after.</summary>
            public void Close()
            {
                if (Interlocked.Exchange(ref m_Closing, 1) != 0)
                {
                    return;
                }
                try
                {
                    m_Tcp.Client.Shutdown(SocketShutdown.Send);
                }
                catch (Exception)
                {
                }
                System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ => Dispose());
            }

            void Dispose()
            {
                try
                {
                    m_Tcp.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
