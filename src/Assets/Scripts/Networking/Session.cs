/*
 * Runs the play-session lifecycle as static state. HostOnline and Join sign in and allocate
 * through RelayConnector before starting NGO; HostPractice starts a loopback host with bots; Leave
 * tears everything down and returns to the main menu. Every start goes through Begin, which bumps
 * s_Attempt, and each async step compares its captured attempt after every await, stopping once
 * Leave or another Begin has moved it on. Initialize must run before any session so NetworkManager
 * connect, disconnect and transport-failure callbacks reach this class. All gameplay traffic uses
 * one named-message channel: the Send helpers write to it, and OnNamedMessage dispatches by
 * message type to MatchServer on the server or MatchClient on clients.
 */
using System;
using Unity.Netcode;
using Unity.Networking.Transport.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Owns the life of one play session over NGO + Relay: hosting online, joining by code, or a
    /// local practice game. Every session uses StartHost/StartClient and ends with Shutdown.
    /// </summary>
    public static class Session
    {
        /// <summary>
        /// Seconds a joining client waits for its own connection callback before Tick gives up.
        /// </summary>
        private const float ClientConnectTimeout = 25f;

        static bool s_Initialized;
        static bool s_Busy;
        /// <summary>
        /// Set by Leave and cleared by Begin. Fail checks it so that an error arriving after a
        /// deliberate leave does not call Leave a second time.
        /// </summary>
        static bool s_Cancelled;
        /// <summary>
        /// True from StartClient until the client's own connect callback or Leave. It keeps
        /// IsActive and IsBusy true during that gap.
        /// </summary>
        static bool s_WaitingForConnect;
        static float s_ConnectDeadline;
        static bool s_HandlerRegistered;
        static bool s_Quitting;
        static int s_Attempt;          // bumped each Begin; stale async continuations compare and stop

        public static string JoinCode { get; private set; } = "";
        public static string Status { get; private set; } = "";
        public static string LastError;
        public static bool IsPractice { get; private set; }

        public static event Action<string> StatusChanged;
        public static event Action<string> Failed;

        public static NetworkManager NM => SceneRefs.Network;

        public static bool IsActive => NM != null && NM.IsListening && !NM.ShutdownInProgress
                                       && (GameFlow.InSession || s_WaitingForConnect);
        public static bool IsServer => NM != null && NM.IsServer;
        public static bool IsHost => NM != null && NM.IsHost;
        public static ulong LocalClientId => NM != null ? NM.LocalClientId : 0;
        public static bool IsBusy => s_Busy || s_WaitingForConnect;
        /// <summary>
        /// A new session needs no attempt in flight and a NetworkManager that has fully stopped,
        /// including any shutdown still running.
        /// </summary>
        public static bool CanStartNewSession => !IsBusy && NM != null && !NM.IsListening && !NM.ShutdownInProgress;

        internal static void Initialize()
        {
            // Without a NetworkManager this returns before setting s_Initialized, so a later call
            // can still register the callbacks.
            if (s_Initialized || NM == null) return;
            s_Initialized = true;

            NM.OnClientConnectedCallback += OnClientConnected;
            NM.OnClientDisconnectCallback += OnClientDisconnected;
            NM.OnTransportFailure += OnTransportFailure;
            // Recording the quit lets Leave skip error reporting while the application exits.
            // Returning true lets the quit proceed.
            Application.wantsToQuit += () => { s_Quitting = true; return true; };
            Application.runInBackground = true;
        }

        // ---------------------------------------------------------------- host / join

        public static async void HostOnline()
        {
            if (!CanStartNewSession) return;
            Begin("Signing in...");
            // Captured so each continuation below can tell whether Leave or a newer start has
            // superseded this attempt.
            var attempt = s_Attempt;

            try
            {
                await RelayConnector.SignInAsync();
                if (attempt != s_Attempt) return;

                SetStatus("Creating your game...");
                var (allocation, code) = await RelayConnector.CreateAsync(3);
                if (attempt != s_Attempt) return;

                // The transport needs the relay allocation before StartHost, using DTLS.
                SceneRefs.Transport.SetRelayServerData(new RelayServerData(allocation, "dtls"));
                PrepareNetworkManager();
                JoinCode = code;
                IsPractice = false;

                // The match is set up before StartHost, so approvals and connection callbacks
                // raised by starting the host find it ready.
                MatchServer.Begin(practice: false, joinCode: code);

                if (!NM.StartHost()) throw new Exception("Couldn't start hosting (the network layer refused to start).");
                AfterStart();
                GameFlow.Set(FlowState.InSession);
                GameSettings.LastJoinCode = code;
            }
            catch (Exception e)
            {
                // Errors from the current attempt go through Leave with a friendly message. Errors
                // from superseded attempts are only logged.
                FailAttempt(attempt, RelayConnector.Friendly(e), e);
            }
            finally
            {
                // Only the current attempt clears s_Busy. If the counter has moved on, the flag
                // belongs to whatever moved it.
                if (attempt == s_Attempt) s_Busy = false;
            }
        }

        public static async void Join(string code)
        {
            if (!CanStartNewSession) return;
            code = NormalizeCode(code);
            // Normalizing strips non-alphanumerics and uppercases, so " ab-12 cd" becomes
            // "AB12CD". Anything shorter than four characters aborts through Leave, which shows
            // the message and returns to the menu without calling Begin.
            if (code.Length < 4) { Leave("Enter the join code the host sees in their lobby."); return; }

            Begin("Signing in...");
            var attempt = s_Attempt;

            try
            {
                await RelayConnector.SignInAsync();
                if (attempt != s_Attempt) return;

                SetStatus("Joining " + code + "...");
                var joinAllocation = await RelayConnector.JoinAsync(code);
                if (attempt != s_Attempt) return;

                SceneRefs.Transport.SetRelayServerData(new RelayServerData(joinAllocation, "dtls"));
                PrepareNetworkManager();
                JoinCode = code;
                IsPractice = false;

                // Join does not enter InSession here. OnClientConnected does that once the
                // connection completes, or Tick leaves after the timeout.
                if (!NM.StartClient()) throw new Exception("Couldn't start the network client.");
                AfterStart();

                SetStatus("Connecting to the host...");
                s_WaitingForConnect = true;
                s_ConnectDeadline = Time.time + ClientConnectTimeout;
                GameSettings.LastJoinCode = code;
            }
            catch (Exception e)
            {
                FailAttempt(attempt, RelayConnector.Friendly(e), e);
            }
            finally
            {
                if (attempt == s_Attempt) s_Busy = false;
            }
        }

        /// <summary>Offline practice: a listen server on loopback with bots on it.</summary>
        public static void HostPractice(int bots)
        {
            if (!CanStartNewSession) return;
            Begin("Starting practice...");

            try
            {
                // Random.Range with ints excludes the maximum, so the port is 20000 to 39999,
                // bound on loopback only.
                ushort port = (ushort)UnityEngine.Random.Range(20000, 40000);
                SceneRefs.Transport.SetConnectionData("127.0.0.1", port, "127.0.0.1");
                PrepareNetworkManager();
                JoinCode = "";
                IsPractice = true;

                MatchServer.Begin(practice: true, joinCode: "");
                if (!NM.StartHost()) throw new Exception("Couldn't start the practice game.");
                AfterStart();
                GameFlow.Set(FlowState.InSession);

                for (int i = 0; i < bots; i++) MatchServer.HostAddBot(1);
            }
            catch (Exception e)
            {
                // Practice start is synchronous, so there is no attempt check and the raw
                // exception message is shown.
                Fail(e.Message, e);
            }
            finally
            {
                s_Busy = false;
            }
        }

        public static void Leave(string message = null)
        {
            // Bumping s_Attempt makes every pending async continuation stop at its next check.
            // Begin clears s_Cancelled again.
            s_Cancelled = true;     // any in-flight async work is abandoned
            s_Attempt++;
            s_Busy = false;
            s_WaitingForConnect = false;

            Teardown();

            // Messages are not reported while the application is quitting.
            if (!string.IsNullOrEmpty(message) && !s_Quitting)
            {
                LastError = message;
                Failed?.Invoke(message);
            }

            GameFlow.Set(FlowState.MainMenu);
        }

        // ---------------------------------------------------------------- transport helpers

        public static void SendToServer(ref FastBufferWriter writer, NetworkDelivery delivery)
        {
            // The writer is disposed in finally whether or not anything is sent, so callers must
            // not reuse it. Sending happens only as a connected client, and failures are logged
            // rather than thrown.
            try
            {
                var cmm = NM != null ? NM.CustomMessagingManager : null;
                if (cmm != null && NM.IsConnectedClient)
                    cmm.SendNamedMessage(Wire.Channel, NetworkManager.ServerClientId, writer, delivery);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] Send to host failed: " + e.Message);
            }
            finally { writer.Dispose(); }
        }

        /// <summary>
        /// The default except value, ulong.MaxValue, excludes no client. The same writer is sent to
        /// each recipient and disposed once at the end.
        /// </summary>
        public static void SendToAllClients(ref FastBufferWriter writer, NetworkDelivery delivery, ulong except = ulong.MaxValue)
        {
            try
            {
                if (NM == null || !NM.IsServer || NM.CustomMessagingManager == null) return;

                ulong hostId = NM.LocalClientId;
                foreach (var id in NM.ConnectedClientsIds)
                {
                    // Never sends to the host's own client id.
                    if (id == hostId || id == except) continue;     // the host itself and the excluded client
                    NM.CustomMessagingManager.SendNamedMessage(Wire.Channel, id, writer, delivery);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] Broadcast failed: " + e.Message);
            }
            finally { writer.Dispose(); }
        }

        public static void SendToClient(ulong clientId, ref FastBufferWriter writer, NetworkDelivery delivery)
        {
            try
            {
                if (NM == null || !NM.IsServer || NM.CustomMessagingManager == null) return;
                // Sending to the host's own id does nothing, but the writer is still disposed.
                if (clientId == NM.LocalClientId) return;
                NM.CustomMessagingManager.SendNamedMessage(Wire.Channel, clientId, writer, delivery);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] Send to client " + clientId + " failed: " + e.Message);
            }
            finally { writer.Dispose(); }
        }

        /// <summary>Half the measured round-trip to a client, in seconds, clamped to 0..0.5.</summary>
        public static float OneWayLatencyTo(ulong clientId)
        {
            if (NM == null || SceneRefs.Transport == null || clientId == NM.LocalClientId) return 0f;
            try
            {
                ulong rtt = SceneRefs.Transport.GetCurrentRtt(clientId);
                // The transport reports RTT in milliseconds, so dividing by 2000 gives half of it
                // in seconds. For example, 120 ms gives 0.06 s, and 1200 ms would give 0.6 but is
                // capped at 0.5.
                return Mathf.Clamp(rtt / 2000f, 0f, 0.5f);
            }
            catch (Exception) { return 0f; }
        }

        public static int PingMs
        {
            get
            {
                // The full RTT in milliseconds, reported only on a pure client. The host, a
                // disconnected instance or a transport error yields 0.
                if (NM == null || !NM.IsConnectedClient || NM.IsServer || SceneRefs.Transport == null) return 0;
                try { return (int)SceneRefs.Transport.GetCurrentRtt(NetworkManager.ServerClientId); }
                catch (Exception) { return 0; }
            }
        }

        // ---------------------------------------------------------------- per-frame plumbing

        internal static void Tick()
        {
            // The timeout check returns early, so MatchServer.Tick is skipped in the frame the
            // session is left.
            if (s_WaitingForConnect && Time.time > s_ConnectDeadline)
            {
                Leave("Couldn't connect to the host (timed out).");
                return;
            }

            if (IsServer && GameFlow.InSession) MatchServer.Tick();
        }

        // ---------------------------------------------------------------- internals

        static void Begin(string status)
        {
            // Bumping the counter invalidates any earlier attempt before the new one starts and
            // switches the flow to Connecting.
            s_Attempt++;
            s_Busy = true;
            s_Cancelled = false;
            LastError = null;
            GameFlow.Set(FlowState.Connecting);
            SetStatus(status);
        }

        static void SetStatus(string status)
        {
            Status = status;
            StatusChanged?.Invoke(status);
        }

        static void FailAttempt(int attempt, string message, Exception e)
        {
            if (attempt != s_Attempt)
            {
                Debug.Log("[WeTank] Abandoned connection attempt ended: " + (e != null ? e.Message : message));
                return;
            }
            Fail(message, e);
        }

        static void Fail(string message, Exception e)
        {
            if (e != null) Debug.LogWarning("[WeTank] Session failed: " + e);
            // A user-initiated Leave has already torn down, so only the log remains.
            if (s_Cancelled) return;    // the user already left on purpose
            Leave(message);
        }

        static void PrepareNetworkManager()
        {
            // With approval on, MatchServer.Approve judges each incoming ConnectionData. This
            // instance's payload carries its player name and colour for the host's approval.
            NM.NetworkConfig.ConnectionApproval = true;
            NM.ConnectionApprovalCallback = MatchServer.Approve;
            NM.NetworkConfig.ConnectionData = Wire.BuildConnectPayload(GameSettings.PlayerName, GameSettings.ColorIndex);
            MatchClient.Reset();
        }

        /// <summary>Runs once a role has started (host listening or client connecting).</summary>
        static void AfterStart()
        {
            var cmm = NM.CustomMessagingManager;
            if (cmm != null)
            {
                // Registered once a role has started. s_HandlerRegistered lets Teardown unregister
                // only when this succeeded.
                cmm.RegisterNamedMessageHandler(Wire.Channel, OnNamedMessage);
                s_HandlerRegistered = true;
            }
            MenuBots.Stop();
        }

        static void Teardown()
        {
            try
            {
                // Exceptions while unregistering are swallowed so the rest of the teardown still
                // runs.
                if (s_HandlerRegistered && NM != null && NM.CustomMessagingManager != null)
                    NM.CustomMessagingManager.UnregisterNamedMessageHandler(Wire.Channel);
            }
            catch (Exception) { }
            s_HandlerRegistered = false;

            MatchServer.End();
            MatchClient.RemoveBots();

            // Shutdown runs only if the manager is still listening and not already shutting down.
            // Keeping the message queue lets already queued outgoing messages be sent.
            if (NM != null && NM.IsListening && !NM.ShutdownInProgress)
                NM.Shutdown(discardMessageQueue: false);

            BulletSystem.Instance?.Clear();
            BombSystem.Instance?.Clear();
            MatchClient.Reset();
            IsPractice = false;
            SetStatus("");
        }

        // ---------------------------------------------------------------- NGO callbacks

        static void OnClientConnected(ulong clientId)
        {
            // On the server every connection, the host's own included, is handed to MatchServer.
            if (NM.IsServer) { MatchServer.OnClientConnected(clientId); return; }

            // Client role: our own connection completing.
            if (clientId == NM.LocalClientId && s_WaitingForConnect)
            {
                s_WaitingForConnect = false;
                GameFlow.Set(FlowState.InSession);
            }
        }

        static void OnClientDisconnected(ulong clientId)
        {
            // The host's own disconnect is not forwarded to MatchServer.
            if (NM.IsServer)
            {
                if (clientId != NM.LocalClientId) MatchServer.OnClientDisconnected(clientId);
                return;
            }

            // Client role. clientId 0 is the server address.
            if (clientId != NM.LocalClientId && clientId != NetworkManager.ServerClientId) return;
            if (!GameFlow.InSession && !s_WaitingForConnect) return;    // already tearing down on purpose

            string reason = NM.DisconnectReason;
            // The host's disconnect reason is shown when there is one. Otherwise the wording
            // depends on whether the connection had ever completed.
            if (string.IsNullOrEmpty(reason)) reason = s_WaitingForConnect ? "The host didn't accept the connection." : "Lost connection to the host.";
            Leave(reason);
        }

        static void OnTransportFailure()
        {
            Leave("Network connection failed.");
        }

        static void OnNamedMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                // The first byte is the message type. Each case then reads its payload in the
                // order Wire defines, and a malformed payload throws into the catch below.
                var type = (MsgType)Wire.ReadByte(ref reader);

                if (NM.IsServer)
                {
                    // Only client-to-host message types are handled here; any other type is
                    // ignored.
                    switch (type)
                    {
                        case MsgType.Profile:
                            string name = Wire.ReadString(ref reader);
                            int color = Wire.ReadByte(ref reader);
                            MatchServer.OnProfile(sender, name, color);
                            break;
                        case MsgType.Ready:
                            MatchServer.OnReady(sender, Wire.ReadBool(ref reader));
                            break;
                        case MsgType.State:
                        {
                            TankState s = Wire.ReadTankState(ref reader);
                            MatchServer.OnState(sender, in s);
                            break;
                        }
                        case MsgType.Fire:
                        {
                            FireEvent f = Wire.ReadFire(ref reader);
                            MatchServer.OnFire(sender, in f);
                            break;
                        }
                        case MsgType.Hit:
                        {
                            HitReport h = Wire.ReadHit(ref reader);
                            MatchServer.OnHit(sender, in h);
                            break;
                        }
                        case MsgType.DropBomb:
                        {
                            BombDrop d = Wire.ReadBombDrop(ref reader);
                            MatchServer.OnDropBomb(sender, in d);
                            break;
                        }
                        case MsgType.BombTrigger:
                        {
                            BombTrigger t = Wire.ReadBombTrigger(ref reader);
                            MatchServer.OnBombTrigger(sender, in t);
                            break;
                        }
                    }
                    return;
                }

                // Client receiving from the host.
                if (sender != NetworkManager.ServerClientId) return;

                switch (type)
                {
                    case MsgType.Lobby:
                        MatchClient.ApplyLobby(Wire.ReadLobby(ref reader));
                        break;
                    case MsgType.StateRelay:
                    {
                        TankState s = Wire.ReadTankState(ref reader);
                        MatchClient.ApplyState(in s);
                        break;
                    }
                    case MsgType.FireRelay:
                    {
                        FireEvent f = Wire.ReadFire(ref reader);
                        // Age is advanced by the estimated one-way latency from the host, so the
                        // shot is placed as far along as it travelled in transit.
                        f.Age += OneWayLatencyTo(NetworkManager.ServerClientId);
                        MatchClient.ApplyFire(in f);
                        break;
                    }
                    case MsgType.Kill:
                    {
                        KillEvent k = Wire.ReadKill(ref reader);
                        MatchClient.ApplyKill(in k);
                        break;
                    }
                    case MsgType.Respawn:
                    {
                        RespawnEvent r = Wire.ReadRespawn(ref reader);
                        MatchClient.ApplyRespawn(in r);
                        break;
                    }
                    case MsgType.Notice:
                        MatchClient.ApplyNotice(Wire.ReadString(ref reader));
                        break;
                    case MsgType.BombDropped:
                    {
                        BombDrop d = Wire.ReadBombDrop(ref reader);
                        d.Age += OneWayLatencyTo(NetworkManager.ServerClientId);
                        MatchClient.ApplyBombDropped(in d);
                        break;
                    }
                    case MsgType.BombDetonated:
                    {
                        BombDetonation bd = Wire.ReadBombDetonation(ref reader);
                        MatchClient.ApplyBombDetonated(in bd);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[WeTank] Bad message from {sender}: {e.Message}");
            }
        }

        static string NormalizeCode(string code)
        {
            // Null or empty input becomes "", which Join then rejects as too short.
            if (string.IsNullOrEmpty(code)) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var c in code)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }
    }
}
