/*
 * Holds this machine's copy of the match lobby. It carries local actions to the match server and
 * applies what the server sends back. Every send or request method does nothing without an active
 * session. On the hosting machine it calls MatchServer directly with the local client id;
 * otherwise it serializes through Wire and sends to the server. The Apply methods update the
 * shared Lobby, tanks, shells and bombs, then raise events whose handlers run one at a time with
 * their exceptions logged. Lobby and PhaseEndsAt stay until the next snapshot or Reset.
 */
using Unity.Netcode;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The latest lobby snapshot and a set of events the orchestrator reacts to.
    /// </summary>
    public static class MatchClient
    {
        /// <summary>
        /// Replaced whole by ApplyLobby and Reset and never null, so Phase and the lookups below
        /// can be read before any snapshot arrives.
        /// </summary>
        public static LobbySnapshot Lobby { get; private set; } = new LobbySnapshot();
        public static MatchPhase Phase => Lobby.Phase;
        /// <summary>
        /// A local Time.time value set when a snapshot arrives: a snapshot taken in at Time.time
        /// 100 with PhaseRemaining 5 gives 105.
        /// </summary>
        public static float PhaseEndsAt { get; private set; }
        /// <summary>
        /// Clamped at zero, so with PhaseEndsAt 105 and Time.time 107 it reports 0, not -2.
        /// </summary>
        public static float PhaseSecondsLeft => Mathf.Max(0f, PhaseEndsAt - Time.time);

        /// <summary>How many times a shell bounces. In a session this is read from the
        /// lobby, so every machine uses the same count; outside a session it is 3.</summary>
        public static int Bounces => GameFlow.InSession ? Mathf.Max(0, Lobby.Bounces) : 3;

        /// <summary>Our own actor id once the session is live, -1 before that.</summary>
        public static int LocalActorId => Session.IsActive ? (int)Session.LocalClientId : -1;

        /// <summary>The lobby entry for us, null if the lobby holds none.</summary>
        public static PlayerEntry LocalEntry => Lobby.Find(LocalActorId);

        /// <summary>Tears down every bot tank.</summary>
        internal static void RemoveBots()
        {
            // Bots are gathered first and torn down in a second pass, which keeps the teardown out
            // of the enumeration of ActorRegistry.All.
            s_BotScratch.Clear();
            foreach (TankActor tank in ActorRegistry.All)
            {
                // Unity objects that were already destroyed compare equal to null, so they are
                // skipped.
                if (tank != null && tank.Kind == TankKind.Bot) s_BotScratch.Add(tank);
            }

            foreach (TankActor tank in s_BotScratch)
            {
                // The tank is detached from input and unbound, then deactivated, because Destroy
                // only takes effect at the end of the frame and the tank should stop acting at
                // once.
                tank.InputSource = null;
                tank.Unbind();
                tank.gameObject.SetActive(false);
                Object.Destroy(tank.gameObject);
            }
            // Cleared again so the static list keeps no references to destroyed tanks.
            s_BotScratch.Clear();
        }

        /// <summary>Forget everything between sessions and tell listeners the lobby changed.</summary>
        internal static void Reset()
        {
            // PhaseEndsAt of 0 makes PhaseSecondsLeft read 0. Only LobbyChanged is raised here,
            // not PhaseChanged.
            Lobby = new LobbySnapshot();
            PhaseEndsAt = 0f;
            Raise(LobbyChanged);
        }

        // ----- events -----

        public static event System.Action LobbyChanged;
        /// <summary>
        /// Raised with the previous and current phase, only when an applied snapshot carries a
        /// different phase.
        /// </summary>
        public static event System.Action<MatchPhase, MatchPhase> PhaseChanged;
        /// <summary>
        /// Raised after the victim tank is set dead and its lobby entry is marked not alive.
        /// </summary>
        public static event System.Action<KillEvent> Killed;
        public static event System.Action<RespawnEvent> Respawned;
        /// <summary>
        /// Null or empty notice text is dropped before this is raised.
        /// </summary>
        public static event System.Action<string> Noticed;

        // ----- client to server -----

        /// <summary>On the server the call goes straight to the match server instead of
        /// over the network.</summary>
        public static void SendState(in TankState state)
        {
            // Same pattern in every sender below: the host skips serialization and hands the
            // message to MatchServer as if it came from its own client id.
            if (!Session.IsActive) return;
            if (Session.IsServer)
            {
                MatchServer.OnState(Session.LocalClientId, state);
                return;
            }

            FastBufferWriter w = Wire.Begin(MsgType.State, 64);
            Wire.Write(ref w, state);
            // Unreliable sequenced: lost state packets are not resent, and older ones arriving
            // after newer ones are dropped.
            Session.SendToServer(ref w, NetworkDelivery.UnreliableSequenced);
        }

        public static void SendFire(in FireEvent shot)
        {
            if (!Session.IsActive) return;
            if (Session.IsServer)
            {
                MatchServer.OnFire(Session.LocalClientId, shot);
                return;
            }

            FastBufferWriter w = Wire.Begin(MsgType.Fire, 64);
            Wire.Write(ref w, shot);
            // Reliable sequenced, so every shot reaches the server, and in order.
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        public static void SendDropBomb(in BombDrop drop)
        {
            if (!Session.IsActive) return;
            if (Session.IsServer)
            {
                MatchServer.OnDropBomb(Session.LocalClientId, drop);
                return;
            }

            FastBufferWriter w = Wire.Begin(MsgType.DropBomb, 48);
            Wire.Write(ref w, drop);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        public static void SendBombTrigger(in BombTrigger trigger)
        {
            if (!Session.IsActive) return;
            if (Session.IsServer)
            {
                MatchServer.OnBombTrigger(Session.LocalClientId, trigger);
                return;
            }

            FastBufferWriter w = Wire.Begin(MsgType.BombTrigger, 32);
            Wire.Write(ref w, trigger);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        public static void ReportHit(in HitReport hit)
        {
            if (!Session.IsActive) return;
            if (Session.IsServer)
            {
                MatchServer.OnHit(Session.LocalClientId, hit);
                return;
            }

            FastBufferWriter w = Wire.Begin(MsgType.Hit, 64);
            Wire.Write(ref w, hit);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        public static void RequestProfile(string name, int color)
        {
            // The name is sanitized before the session check, so both the host path and the wire
            // path carry the sanitized name.
            name = GameSettings.SanitizeName(name);
            if (!Session.IsActive) return;
            if (Session.IsServer)
            {
                MatchServer.OnProfile(Session.LocalClientId, name, color);
                return;
            }

            FastBufferWriter w = Wire.Begin(MsgType.Profile, 64);
            Wire.WriteString(ref w, name);
            // On the wire the color goes through Palette.Clamp and is written as a single byte;
            // the host path passes the raw value.
            Wire.WriteByte(ref w, (byte)Palette.Clamp(color));
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        public static void RequestReady(bool ready)
        {
            if (!Session.IsActive) return;
            if (Session.IsServer)
            {
                MatchServer.OnReady(Session.LocalClientId, ready);
                return;
            }

            FastBufferWriter w = Wire.Begin(MsgType.Ready, 16);
            Wire.WriteBool(ref w, ready);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        // ----- apply -----

        internal static void ApplyLobby(LobbySnapshot snapshot)
        {
            // Both values must be read before Lobby is replaced. firstReceived is true while the
            // held lobby lists no players, as right after Reset.
            MatchPhase previous = Lobby.Phase;
            bool firstReceived = Lobby.Players.Count == 0;
            Lobby = snapshot;
            // Turns the server's remaining seconds into a local deadline.
            PhaseEndsAt = Time.time + snapshot.PhaseRemaining;

            // Runs for every snapshot, not only when the map index changes.
            ArenaBuilder.Build(snapshot.MapIndex);

            foreach (PlayerEntry entry in snapshot.Players)
            {
                TankActor tank = ActorRegistry.Get(entry.ActorId);
                // A client creates the bots it does not have yet.
                if (tank == null && entry.IsBot && !Session.IsServer)
                {
                    // A new bot starts at the arena centre with yaw 0.
                    tank = TankFactory.CreateStandaloneTank(entry.ActorId, TankKind.Bot, false, SceneRefs.ArenaCenter, 0f);
                }
                // A human entry with no registered tank is skipped, and so is a bot on the server
                // that has none.
                if (tank == null) continue;

                tank.SetProfile(entry.Name, entry.ColorIndex);
                // Alive is copied only from the first snapshot; after that ApplyKill and
                // ApplyRespawn keep tanks and entries current.
                if (firstReceived) tank.ApplyAliveFromSnapshot(entry.Alive);
            }

            // A client drops the bots the snapshot no longer lists.
            if (!Session.IsServer)
            {
                // Ids are collected first and destroyed in a second loop, so Destroy is not called
                // while ActorRegistry.All is enumerated.
                s_Scratch.Clear();
                foreach (TankActor tank in ActorRegistry.All)
                {
                    if (tank.Kind == TankKind.Bot && snapshot.Find(tank.ActorId) == null)
                        s_Scratch.Add(tank.ActorId);
                }

                foreach (int id in s_Scratch)
                {
                    TankActor tank = ActorRegistry.Get(id);
                    if (tank != null) Object.Destroy(tank.gameObject);
                }
            }

            // PhaseChanged fires before LobbyChanged, and both see the new snapshot already in
            // Lobby.
            if (previous != snapshot.Phase) OnPhaseChanged(previous, snapshot.Phase);
            Raise(LobbyChanged);
        }

        private static void OnPhaseChanged(MatchPhase previous, MatchPhase current)
        {
            // A new round or a return to the lobby starts from a clean arena.
            if (current == MatchPhase.Countdown || current == MatchPhase.Lobby)
            {
                // Null-conditional, so a scene without these systems still changes phase.
                BulletSystem.Instance?.Clear();
                BombSystem.Instance?.Clear();
            }
            Raise(PhaseChanged, previous, current);
        }

        /// <summary>A tank announced itself, so it may already own a profile.</summary>
        internal static void OnActorRegistered(TankActor tank)
        {
            // A lobby profile wins. Otherwise a tank whose color index is still negative gets a
            // default: the saved setting for the local human, 0 for any other tank.
            PlayerEntry entry = Lobby.Find(tank.ActorId);
            if (entry != null)
            {
                tank.SetProfile(entry.Name, entry.ColorIndex);
            }
            else if (tank.ColorIndex < 0)
            {
                tank.SetProfile(tank.DisplayName, tank.IsLocalHuman ? GameSettings.ColorIndex : 0);
            }
        }

        internal static void ApplyState(in TankState state)
        {
            TankActor tank = ActorRegistry.Get(state.ActorId);
            // A tank with authority produces its own state, so remote state for it is ignored.
            if (tank != null && !tank.HasAuthority) tank.Sync.OnRemoteState(state);
        }

        internal static void ApplyFire(in FireEvent shot)
        {
            TankActor shooter = ActorRegistry.Get(shot.ShooterId);
            // A shooter with authority has already spawned its own shell.
            if (shooter != null && shooter.HasAuthority) return;

            // Bounces makes every machine in a session use the lobby's bounce count.
            BulletSystem.Instance?.Spawn(shot, Bounces);

            if (shooter != null)
            {
                // Shot yaw in degrees about the up axis rotates forward into the shot direction,
                // so yaw 90 gives +X.
                Vector3 dir = Quaternion.Euler(0f, shot.Yaw, 0f) * Vector3.forward;
                Effects.MuzzleFlash(shot.Origin, dir, shooter.ColorIndex);
                Sfx.Play(SfxId.Fire, shot.Origin, 0.8f);
            }
        }

        internal static void ApplyBombDropped(in BombDrop drop)
        {
            TankActor owner = ActorRegistry.Get(drop.OwnerId);
            // An owner with authority has already spawned its own bomb.
            if (owner != null && owner.HasAuthority) return;
            BombSystem.Instance?.Spawn(drop, false);
        }

        internal static void ApplyBombDetonated(in BombDetonation det)
        {
            BombSystem.Instance?.Detonate(det);
        }

        internal static void ApplyKill(in KillEvent kill)
        {
            TankActor victim = ActorRegistry.Get(kill.VictimId);
            // Removes the shell that scored the kill, found by shooter id and shot id.
            BulletSystem.Instance?.Remove(kill.ShooterId, kill.ShotId, false);

            // The explosion uses the victim's position while it is still alive, else the position
            // carried in the kill event.
            Vector3 at = victim != null && victim.IsAlive ? victim.Position : kill.Position;
            if (victim != null)
            {
                Effects.TankExplosion(at, victim.ColorIndex, victim.IsLocalHuman);
                victim.SetDead();
            }
            else
            {
                // With no registered victim, the explosion is drawn at the reported position with
                // color 0.
                Effects.TankExplosion(kill.Position, 0, false);
            }
            Sfx.Play(SfxId.Explode, at, 1f);

            PlayerEntry entry = Lobby.Find(kill.VictimId);
            // Keeps the lobby entry in step, since later snapshots do not overwrite Alive.
            if (entry != null) entry.Alive = false;

            Raise(Killed, kill);
        }

        internal static void ApplyRespawn(in RespawnEvent e)
        {
            TankActor tank = ActorRegistry.Get(e.ActorId);
            // Even without a registered tank, the entry is still marked alive and Respawned is
            // still raised.
            if (tank != null) tank.Respawn(e.Position, e.Yaw, e.Protection, e.Teleport);

            PlayerEntry entry = Lobby.Find(e.ActorId);
            if (entry != null) entry.Alive = true;

            Raise(Respawned, e);
        }

        internal static void ApplyNotice(string text)
        {
            if (!string.IsNullOrEmpty(text)) Raise(Noticed, text);
        }

        /// <summary>
        /// Lookup order is the lobby entry, then the registered tank, then "???".
        /// </summary>
        public static string NameOf(int actorId)
        {
            PlayerEntry entry = Lobby.Find(actorId);
            if (entry != null) return entry.Name;
            TankActor tank = ActorRegistry.Get(actorId);
            return tank != null ? tank.DisplayName : "???";
        }

        public static int ColorOf(int actorId)
        {
            PlayerEntry entry = Lobby.Find(actorId);
            if (entry != null) return entry.ColorIndex;
            TankActor tank = ActorRegistry.Get(actorId);
            // A tank whose color index is still negative reports 0.
            return tank != null ? Mathf.Max(0, tank.ColorIndex) : 0;
        }

        // Handlers are invoked one by one so a single bad listener cannot take the
        // rest of them down with it.

        private static void Raise(System.Action handlers)
        {
            // GetInvocationList yields each subscriber separately; a handler that throws is logged
            // and the remaining handlers still run.
            if (handlers == null) return;
            foreach (System.Delegate d in handlers.GetInvocationList())
            {
                try { ((System.Action)d)(); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        private static void Raise<T>(System.Action<T> handlers, T arg)
        {
            if (handlers == null) return;
            foreach (System.Delegate d in handlers.GetInvocationList())
            {
                try { ((System.Action<T>)d)(arg); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        private static void Raise<T1, T2>(System.Action<T1, T2> handlers, T1 a, T2 b)
        {
            if (handlers == null) return;
            foreach (System.Delegate d in handlers.GetInvocationList())
            {
                try { ((System.Action<T1, T2>)d)(a, b); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Reused between calls instead of allocating a list each time; each use clears it first.
        /// </summary>
        private static readonly System.Collections.Generic.List<int> s_Scratch =
            new System.Collections.Generic.List<int>();
        private static readonly System.Collections.Generic.List<TankActor> s_BotScratch =
            new System.Collections.Generic.List<TankActor>();
    }
}
