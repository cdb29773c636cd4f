/*
 * Runs the host's authority over a tank match: it admits or refuses joining clients, keeps the
 * shared lobby roster, moves the match through lobby, countdown, playing and round-over, and
 * checks every client report before acting on it or relaying it. Everything is static, so one
 * session's state lives in these fields until Begin resets it. Network handlers (Approve,
 * OnClientConnected, OnState, OnFire, OnHit, OnDropBomb, OnBombTrigger) feed changes in, and
 * state-changing paths end in MarkDirty. Tick, called repeatedly while Active, advances timed
 * phases, fires due respawns and sends the roster to all clients at most every 0.1 s. The host's
 * own copy is updated through MatchClient.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Host-side match logic: the lobby roster, connection approval, match phases,
    /// kills, respawns and bomb validation. Messages from clients are checked here
    /// and relayed to everyone else.
    /// </summary>
    public static class MatchServer
    {
        /// <summary>
        /// The roster and match settings replicated to every client; Begin replaces it with a fresh
        /// instance.
        /// </summary>
        static LobbySnapshot s_State = new LobbySnapshot();
        /// <summary>
        /// Actor id to the Time.time at which that dead tank respawns; filled by Kill and drained
        /// by Tick.
        /// </summary>
        static readonly Dictionary<int, float> s_RespawnAt = new Dictionary<int, float>();
        /// <summary>
        /// Per-shooter token bucket for shots: the time of the last accepted shot, paired with the
        /// credit left at that moment in s_FireTokens.
        /// </summary>
        static readonly Dictionary<int, float> s_LastFire = new Dictionary<int, float>();
        static readonly Dictionary<int, float> s_FireTokens = new Dictionary<int, float>();
        /// <summary>
        /// Per-actor respawn counter carried in each RespawnEvent; it is kept across matches and
        /// only Begin resets it.
        /// </summary>
        static readonly Dictionary<int, byte> s_Teleports = new Dictionary<int, byte>();
        /// <summary>
        /// Per-owner token bucket for bomb drops, the same scheme as shots with a one-per-second
        /// refill.
        /// </summary>
        static readonly Dictionary<int, float> s_LastBomb = new Dictionary<int, float>();
        static readonly Dictionary<int, float> s_BombTokens = new Dictionary<int, float>();
        /// <summary>
        /// Scratch id list shared by End and Tick; each fills it and uses it before returning.
        /// </summary>
        static readonly List<int> s_Temp = new List<int>();
        static readonly List<ushort> s_BombTemp = new List<ushort>();
        /// <summary>
        /// Time.time at which the current Countdown or RoundOver phase ends; 0 outside timed
        /// phases.
        /// </summary>
        static float s_PhaseEndsAt;
        const float FireBurst = 3f, BombBurst = 2f;
        const float BombDropSlack = 16f;     // claimed drop vs. the sender's real tank
        const float BombTriggerSlack = 6f;
        /// <summary>
        /// Set by MarkDirty; Tick clears it when it sends the roster, so many changes in one frame
        /// cost one broadcast.
        /// </summary>
        static bool s_Dirty;
        static float s_NextBroadcast;
        /// <summary>
        /// Next id handed to a bot; bots count up from 100000, which MayControl relies on to tell
        /// bot ids from client ids.
        /// </summary>
        static int s_NextBotId;

        static readonly string[] s_BotNames = { "Sarge", "Bolt", "Rusty", "Tread", "Boomer", "Sprocket", "Ace", "Dozer" };

        public static bool Active { get; private set; }
        public static LobbySnapshot State => s_State;

        // ------------------------------------------------------------------
        // Session lifecycle
        // ------------------------------------------------------------------

        public static void Begin(bool practice, string joinCode)
        {
            Active = true;
            // The map index is taken from GameSettings and the arena is built for it before anyone
            // joins, so spawn poses exist for Approve.
            s_State = new LobbySnapshot { Practice = practice, JoinCode = joinCode ?? "", MapIndex = GameSettings.MapIndex };
            ArenaBuilder.Build(s_State.MapIndex);
            s_PhaseEndsAt = 0f;
            s_RespawnAt.Clear();
            s_LastFire.Clear();
            s_FireTokens.Clear();
            s_Teleports.Clear();
            s_LastBomb.Clear();
            s_BombTokens.Clear();
            // Restarting at 100000 keeps bot ids inside the 100000 to 199999 range that MayControl
            // grants the host.
            s_NextBotId = 100000;
            s_Dirty = true;
        }

        public static void End()
        {
            if (!Active) return;
            Active = false;
            // Bot ids are gathered first and looked up again before destroying, so
            // ActorRegistry.All is not enumerated while tanks are being destroyed.
            s_Temp.Clear();
            foreach (var tank in ActorRegistry.All)
                if (tank.Kind == TankKind.Bot) s_Temp.Add(tank.ActorId);
            foreach (var id in s_Temp)
            {
                var tank = ActorRegistry.Get(id);
                if (tank != null) UnityEngine.Object.Destroy(tank.gameObject);
            }
            s_RespawnAt.Clear();
        }

        public static void SetJoinCode(string code)
        {
            s_State.JoinCode = code ?? "";
            MarkDirty();
        }

        /// <summary>
        /// Every request gets an answer with Pending false. The host's own connection skips the
        /// practice, headcount and seat checks. A client is seated with its network id as its actor
        /// id, a de-duplicated name and a free colour, and spawns at the pose PickSpawn judges
        /// farthest from other tanks.
        /// </summary>
        public static void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            response.Pending = false;
            response.CreatePlayerObject = true;

            var clientId = request.ClientNetworkId;
            bool hostItself = clientId == NetworkManager.ServerClientId;

            if (!Wire.TryReadConnectPayload(request.Payload, out int version, out string name, out int color))
            {
                Reject(response, "Your game couldn't send its player info. Make sure both players run the same version.");
                return;
            }
            // The payload's version must be exactly 7; any other value is refused with a message
            // naming both versions.
            if (version != 7)
            {
                Reject(response, $"Version mismatch: the host runs v7, you run v{version}. Everyone needs the same build.");
                return;
            }
            if (!hostItself)
            {
                if (s_State.Practice)
                {
                    Reject(response, "That is a private practice game.");
                    return;
                }
                // Humans are capped at four. Seats are capped at six, counting bots, so a fifth
                // seat-taker only gets in if a bot can be dropped.
                if (s_State.HumanCount >= 4)
                {
                    Reject(response, "The game is full (4 players max).");
                    return;
                }
                // Make room for a human by dropping a bot.
                if (s_State.Players.Count >= 6 && !RemoveOneBot())
                {
                    Reject(response, "The game is full.");
                    return;
                }
            }

            int actorId = (int)clientId;
            // Drops any stale entry under the same actor id so a reconnect never leaves two
            // entries for one client.
            s_State.Players.RemoveAll(p => p.ActorId == actorId);
            var entry = new PlayerEntry
            {
                ActorId = actorId,
                ClientId = clientId,
                IsHost = hostItself,
                Name = UniqueName(string.IsNullOrEmpty(name) ? "Player" : name, actorId),
                ColorIndex = FreeColor(color, actorId),
                Ready = hostItself || s_State.Phase != MatchPhase.Lobby,
                Alive = true
            };
            s_State.Players.Add(entry);

            SpawnPose pose = PickSpawn(actorId);
            response.Position = SceneRefs.OnGround(pose.Position.x, pose.Position.z);
            response.Rotation = Quaternion.Euler(0f, pose.Yaw, 0f);
            response.Approved = true;
            MarkDirty();
            Debug.Log($"[WeTank] Approved client {clientId} as '{entry.Name}' ({Palette.Name(entry.ColorIndex)})");
        }

        static void Reject(NetworkManager.ConnectionApprovalResponse response, string reason)
        {
            response.Approved = false;
            response.CreatePlayerObject = false;
            response.Reason = reason;
            Debug.Log($"[WeTank] Rejected connection: {reason}");
        }

        /// <summary>
        /// Runs after Approve has seated the client. Remote clients get a full roster and a join
        /// notice; during Countdown or Playing the joiner is also respawned with 1.75 s protection
        /// so every peer places it, and remote clients are sent the bombs already live.
        /// </summary>
        internal static void OnClientConnected(ulong clientId)
        {
            var entry = s_State.Find((int)clientId);
            if (entry == null) return;
            if (clientId != NetworkManager.ServerClientId)
            {
                SendLobbyTo(clientId);
                BroadcastNotice($"<color={Palette.Hex(entry.ColorIndex)}>{entry.Name}</color> joined");
            }
            if (s_State.Phase == MatchPhase.Playing || s_State.Phase == MatchPhase.Countdown)
            {
                // Someone joining a running match gets a fresh spawn that everyone is told about.
                SpawnPose pose = PickSpawn(entry.ActorId);
                SendRespawn(entry.ActorId, pose, protection: 1.75f);
            }
            if (clientId != NetworkManager.ServerClientId) SendBombsTo(clientId);
            MarkDirty();
        }

        static void SendLobbyTo(ulong clientId)
        {
            // PhaseRemaining is seconds left in the timed phase, floored at 0, so a joiner can
            // show the same countdown.
            s_State.PhaseRemaining = Mathf.Max(0f, s_PhaseEndsAt - Time.time);
            var snapshot = s_State.Clone();
            var writer = Wire.Begin(MsgType.Lobby, 512);
            Wire.Write(ref writer, snapshot);
            Session.SendToClient(clientId, ref writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>Tell a late joiner about every bomb that is still live.</summary>
        static void SendBombsTo(ulong clientId)
        {
            var live = BombSystem.Live;
            for (int i = 0; i < live.Count; i++)
            {
                var bomb = live[i];
                // Dead bombs and bombs marked MenuWorld are not sent.
                if (bomb.Dead || bomb.MenuWorld) continue;
                var drop = new BombDrop { OwnerId = bomb.OwnerId, BombId = bomb.BombId, Position = bomb.Position, Age = bomb.Age, ColorIndex = bomb.ColorIndex };
                var writer = Wire.Begin(MsgType.BombDropped, 48);
                Wire.Write(ref writer, drop);
                Session.SendToClient(clientId, ref writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Removes the seat, any pending respawn and the player's live bombs (as fizzles). A match
        /// that falls below two seats goes back to the lobby.
        /// </summary>
        internal static void OnClientDisconnected(ulong clientId)
        {
            var entry = s_State.Find((int)clientId);
            if (entry == null) return;
            s_State.Players.Remove(entry);
            s_RespawnAt.Remove(entry.ActorId);
            FizzleBombsOf(entry.ActorId);
            BroadcastNotice($"<color={Palette.Hex(entry.ColorIndex)}>{entry.Name}</color> left");
            if (s_State.Phase != MatchPhase.Lobby && s_State.Players.Count < 2)
                ReturnToLobby("Not enough tanks left - back to the lobby.");
            MarkDirty();
        }

        internal static void OnProfile(ulong sender, string name, int color)
        {
            var entry = s_State.Find((int)sender);
            if (entry == null) return;
            // An empty name keeps the old one; a colour already held by someone else is ignored
            // rather than reassigned.
            if (!string.IsNullOrEmpty(name)) entry.Name = UniqueName(name, entry.ActorId);
            color = Palette.Clamp(color);
            if (!s_State.IsColorTaken(color, entry.ActorId)) entry.ColorIndex = color;
            MarkDirty();
        }

        internal static void OnReady(ulong sender, bool ready)
        {
            var entry = s_State.Find((int)sender);
            if (entry == null) return;
            // The host is always ready whatever it sends.
            entry.Ready = entry.IsHost || ready;
            MarkDirty();
        }

        /// <summary>
        /// A state for a tank the sender may not control is dropped. The host applies remote states
        /// to its own view, then relays to all other clients unreliably, since a newer state
        /// replaces a lost one.
        /// </summary>
        internal static void OnState(ulong sender, in TankState state)
        {
            if (!MayControl(sender, state.ActorId)) return;
            if (sender != Session.LocalClientId) MatchClient.ApplyState(state);
            var writer = Wire.Begin(MsgType.StateRelay, 64);
            Wire.Write(ref writer, state);
            Session.SendToAllClients(ref writer, NetworkDelivery.UnreliableSequenced, except: sender);
        }

        internal static void OnFire(ulong sender, in FireEvent shot)
        {
            // Shots count only while Playing and only from a seated, living shooter.
            if (!MayControl(sender, shot.ShooterId) || s_State.Phase != MatchPhase.Playing) return;
            var entry = s_State.Find(shot.ShooterId);
            if (entry == null || !entry.Alive) return;

            // Rate-limit at the authority: refuse shots faster than the cadence allows,
            // banking up to a short burst of credit. A tank refills one shot every 0.5s.
            float now = Time.time;
            // First shot: no history, so credit starts full at 3. Later, with 0 tokens left at
            // t=10 and a shot at t=10.75, credit is min(3, 0 + 0.75 / 0.5) = 1.5, the shot is
            // allowed and 0.5 is kept.
            float credit = FireBurst;
            if (s_LastFire.TryGetValue(shot.ShooterId, out float last) &&
                s_FireTokens.TryGetValue(shot.ShooterId, out float tokens))
                credit = Mathf.Min(FireBurst, tokens + (now - last) / 0.5f);
            if (credit < 1f) return;
            s_FireTokens[shot.ShooterId] = credit - 1f;
            s_LastFire[shot.ShooterId] = now;

            // Age the shot by the sender's one-way latency before relaying it.
            var forAll = shot;
            // The relayed copy is aged by the sender's one-way latency so receivers can advance it
            // to where it is by now; the sender is left out of the relay.
            forAll.Age += Session.OneWayLatencyTo(sender);
            var writer = Wire.Begin(MsgType.FireRelay, 64);
            Wire.Write(ref writer, forAll);
            Session.SendToAllClients(ref writer, NetworkDelivery.ReliableSequenced, except: sender);
            if (sender != Session.LocalClientId) MatchClient.ApplyFire(forAll);
        }

        /// <summary>
        /// The victim reports its own hit, so only the victim's controller is believed. The kill
        /// goes through Kill, which ignores an already-dead victim.
        /// </summary>
        internal static void OnHit(ulong sender, in HitReport hit)
        {
            if (!MayControl(sender, hit.VictimId) || s_State.Phase != MatchPhase.Playing) return;
            // A report whose shot id has bit 0x8000 set and that names the victim as its own
            // shooter is ignored.
            if ((hit.ShotId & 0x8000) != 0 && hit.ShooterId == hit.VictimId) return;
            var victim = s_State.Find(hit.VictimId);
            if (victim == null || !victim.Alive) return;
            Kill(hit.VictimId, hit.ShooterId, hit.ShotId, hit.Position);
        }

        // ------------------------------------------------------------------
        // Bombs
        // ------------------------------------------------------------------

        /// <summary>
        /// Validate a bomb drop. A refused drop is answered with a fizzle so the
        /// dropper removes its bomb; an accepted one is simulated here and relayed
        /// to everyone else.
        /// </summary>
        internal static void OnDropBomb(ulong sender, in BombDrop drop)
        {
            if (!MayControl(sender, drop.OwnerId)) return;
            // True when the drop comes from the host's own tank, which has already simulated it
            // and is answered locally instead of over the network.
            bool mine = sender == Session.LocalClientId;

            BombSystem bombs = BombSystem.Instance;
            var entry = s_State.Find(drop.OwnerId);
            // Position components must be finite and inside the play area; NaN or infinity is
            // refused before any distance maths.
            bool ok =
                bombs != null &&
                entry != null && entry.Alive &&
                s_State.Phase == MatchPhase.Playing &&
                IsFinite(drop.Position.x) && IsFinite(drop.Position.z) &&
                SceneRefs.InsidePlayArea(drop.Position, 0f);

            // At most two bombs out at once; a drop of a bomb already live here does
            // not count against itself.
            if (ok)
            {
                int held = BombSystem.CountFor(drop.OwnerId);
                // A re-sent drop of a bomb already live is not counted against its own limit, so
                // with one bomb out the re-send still sees held = 0.
                if (bombs.Find(drop.OwnerId, drop.BombId) != null) held--;
                ok = held < 2;
            }

            if (ok && !mine)
            {
                var tank = ActorRegistry.Get(drop.OwnerId);
                // The nearness check is skipped when the sender's tank is not registered.
                if (tank != null)
                {
                    // The claimed drop must be near the sender's real tank.
                    var apart = tank.Position - drop.Position; apart.y = 0f;
                    // Distance is measured on the ground plane only, with y zeroed; a drop up to
                    // 16 units from the tank is accepted.
                    ok = apart.magnitude <= BombDropSlack;
                }
            }

            if (ok)
            {
                // Rate-limit: a burst of two, refilling one bomb per second.
                float now = Time.time;
                // Credit refills one bomb per second up to 2. With 0.2 tokens left and 1.1 s
                // elapsed, credit is 1.3, the drop is accepted and 0.3 remains; after only 0.5 s
                // it would be 0.7 and refused.
                float credit = BombBurst;
                if (s_LastBomb.TryGetValue(drop.OwnerId, out float last) &&
                    s_BombTokens.TryGetValue(drop.OwnerId, out float tokens))
                    credit = Mathf.Min(BombBurst, tokens + (now - last));
                ok = credit >= 1f;
                if (ok) { s_BombTokens[drop.OwnerId] = credit - 1f; s_LastBomb[drop.OwnerId] = now; }
            }

            // A refused drop is answered with a fizzle only to its sender (or applied locally for
            // the host), so the dropper removes the bomb it already shows; other clients never
            // hear of it.
            if (!ok)
            {
                var fizzle = new BombDetonation
                    { OwnerId = drop.OwnerId, BombId = drop.BombId, Position = drop.Position, CauseShooterId = -1, Fizzle = true };
                if (mine) bombs?.Detonate(fizzle);
                else
                {
                    var writer = Wire.Begin(MsgType.BombDetonated, 48);
                    Wire.Write(ref writer, fizzle);
                    Session.SendToClient(sender, ref writer, NetworkDelivery.ReliableSequenced);
                }
                return;
            }

            // The host decides the bomb's colour.
            var approved = drop;
            // The colour comes from the owner's seat, whatever the client claimed.
            approved.ColorIndex = entry.ColorIndex;

            // Age the bomb by the sender's latency, capped at 0.3s.
            approved.Age = Mathf.Min(Session.OneWayLatencyTo(sender), 0.3f);

            // A host drop is already simulated locally.
            if (!mine) bombs.Spawn(approved, false);

            var bombWriter = Wire.Begin(MsgType.BombDropped, 48);
            Wire.Write(ref bombWriter, approved);
            // The sender already has the bomb, so the relay leaves it out.
            Session.SendToAllClients(ref bombWriter, NetworkDelivery.ReliableSequenced, except: sender);
        }

        /// <summary>A tank reporting itself close enough to a bomb to set it off.</summary>
        internal static void OnBombTrigger(ulong sender, in BombTrigger trigger)
        {
            // A tank can never trigger its own bomb.
            if (!MayControl(sender, trigger.TriggererId) || trigger.TriggererId == trigger.OwnerId) return;
            // Triggers are also accepted during RoundOver, unlike drops and shots.
            if (s_State.Phase != MatchPhase.Playing && s_State.Phase != MatchPhase.RoundOver) return;

            var who = s_State.Find(trigger.TriggererId);
            var bomb = BombSystem.Instance != null ? BombSystem.Instance.Find(trigger.OwnerId, trigger.BombId) : null;
            // A bomb younger than 0.5 s cannot be set off.
            if (who == null || !who.Alive || bomb == null || bomb.Age < 0.5f) return;

            var tank = ActorRegistry.Get(trigger.TriggererId);
            // With the tank registered, its hull must be within 8.5 units of the bomb; without it
            // the distance check is skipped.
            if (tank != null && BombSystem.HullDistance(tank, bomb.Position) > 8.5f)
            {
                if (CommandLine.Trace) Debug.Log($"[WeTank:Auto] BOMB trigger rejected: {trigger.TriggererId} is {BombSystem.HullDistance(tank, bomb.Position):F1} from {trigger.OwnerId}:{trigger.BombId}");
                return;
            }

            Debug.Log($"[WeTank] Bomb {trigger.OwnerId}:{trigger.BombId} set off by {who.Name} ({trigger.TriggererId})");
            // A trigger detonation carries no causing shot: shooter -1, shot 0.
            DetonateBomb(trigger.OwnerId, trigger.BombId, -1, 0, false);
        }

        /// <summary>
        /// Detonate a bomb on every peer and here. No-op for a bomb that is
        /// already gone.
        /// </summary>
        internal static void DetonateBomb(int ownerId, ushort bombId, int causeShooterId, ushort causeShotId, bool fizzle)
        {
            // Looks the bomb up first so its true position goes into the message; a bomb already
            // gone sends nothing, which makes repeat calls harmless.
            var bombs = BombSystem.Instance;
            var bomb = bombs != null ? bombs.Find(ownerId, bombId) : null;
            if (bomb == null) return;

            var detonation = new BombDetonation
            {
                OwnerId = ownerId, BombId = bombId, Position = bomb.Position,
                CauseShooterId = causeShooterId, CauseShotId = causeShotId, Fizzle = fizzle
            };
            var writer = Wire.Begin(MsgType.BombDetonated, 48);
            Wire.Write(ref writer, detonation);
            // Sent to all clients with ulong.MaxValue as the excluded id, whereas the relays above
            // exclude the sender; the host then detonates its own copy.
            Session.SendToAllClients(ref writer, NetworkDelivery.ReliableSequenced, except: ulong.MaxValue);
            bombs.Detonate(detonation);
        }

        /// <summary>The live bombs of a player who leaves fizzle.</summary>
        static void FizzleBombsOf(int ownerId)
        {
            // Bomb ids are collected before any detonation, so the loop over Live ends before
            // DetonateBomb runs.
            s_BombTemp.Clear();
            var live = BombSystem.Live;
            for (int i = 0; i < live.Count; i++)
                if (!live[i].Dead && live[i].OwnerId == ownerId) s_BombTemp.Add(live[i].BombId);
            foreach (var bombId in s_BombTemp) DetonateBomb(ownerId, bombId, -1, 0, true);
            s_BombTemp.Clear();
        }

        /// <summary>A client controls its own tank; the host also controls the bots.</summary>
        static bool MayControl(ulong sender, int actorId)
        {
            // An actor id equal to the sender's network id is that client's own tank. Only the
            // host's local client may also speak for ids from 100000 to 199999, the bot range.
            if (actorId == (int)sender) return true;
            return sender == Session.LocalClientId && actorId >= 100000 && actorId < 200000;
        }

        // ------------------------------------------------------------------
        // Decisions
        // ------------------------------------------------------------------

        public static bool CanStart(out string why)
        {
            // why is empty on success. Checks run in order and the first failure wins: not
            // hosting, match running, fewer than two seats, then the first human non-host not
            // ready.
            why = "";
            if (!Active) { why = "Not hosting."; return false; }
            if (s_State.Phase != MatchPhase.Lobby) { why = "A match is already running."; return false; }
            if (s_State.Players.Count < 2) { why = "Need at least 2 tanks - invite a friend or add a bot."; return false; }
            foreach (var entry in s_State.Players)
            {
                if (entry.IsBot || entry.IsHost) continue;
                if (!entry.Ready) { why = $"Waiting for {entry.Name} to get ready."; return false; }
            }
            return true;
        }

        /// <summary>
        /// Resets every seat's score, opens a 3 s countdown, clears pending respawns and both
        /// rate-limit histories, and respawns everyone. The 4.75 s protection is the 3 s countdown
        /// plus the 1.75 s given on other respawns.
        /// </summary>
        public static bool HostStartMatch()
        {
            if (!CanStart(out _)) return false;
            foreach (var entry in s_State.Players)
            {
                entry.Kills = 0;
                entry.Deaths = 0;
                entry.Alive = true;
            }
            s_State.WinnerId = -1;
            s_State.Phase = MatchPhase.Countdown;
            s_PhaseEndsAt = Time.time + 3f;
            s_RespawnAt.Clear();
            s_LastFire.Clear();
            s_FireTokens.Clear();
            s_LastBomb.Clear();
            s_BombTokens.Clear();
            SpawnEveryone(protection: 4.75f);
            BroadcastNotice($"{ArenaMaps.NameOf(s_State.MapIndex)}: first to {s_State.ScoreLimit} wins!");
            MarkDirty();
            return true;
        }

        public static void HostReturnToLobby()
        {
            // After RoundOver no notice is sent, since the win was already announced.
            if (s_State.Phase != MatchPhase.Lobby)
                ReturnToLobby(s_State.Phase == MatchPhase.RoundOver ? null : "The host ended the match.");
        }

        /// <summary>
        /// Refused when not hosting or when six seats are filled. Bots get the next id; the name
        /// cycles through the eight names by id, so id 100009 takes index 1, then UniqueName adds a
        /// number if it is taken. The colour is random, then moved to a free one.
        /// </summary>
        public static bool HostAddBot(int skill = 1)
        {
            if (!Active || s_State.Players.Count >= 6) return false;
            int actorId = s_NextBotId++;
            int color = UnityEngine.Random.Range(0, Palette.Count);
            var entry = new PlayerEntry
            {
                ActorId = actorId, ClientId = ulong.MaxValue, IsBot = true,
                Name = UniqueName(s_BotNames[(actorId - 100000) % s_BotNames.Length], actorId),
                ColorIndex = FreeColor(color, actorId), Ready = true, Alive = true,
                BotSkill = Mathf.Clamp(skill, 0, 2)
            };
            s_State.Players.Add(entry);
            SpawnPose pose = PickSpawn(actorId);
            // Bots are created directly on the host rather than as network player objects;
            // TankBrain drives them.
            var tank = TankFactory.CreateStandaloneTank(
                actorId, TankKind.Bot, true,
                SceneRefs.OnGround(pose.Position.x, pose.Position.z), pose.Yaw);
            tank.InputSource = new TankBrain(entry.BotSkill);
            tank.SetProfile(entry.Name, entry.ColorIndex);
            // Only during Playing is the new bot announced with a respawn; in other phases it is
            // only created here.
            if (s_State.Phase == MatchPhase.Playing) SendRespawn(actorId, pose, protection: 1.75f);
            MarkDirty();
            return true;
        }

        /// <summary>
        /// Ignores non-bots, so a human can never be removed here. The bot's pending respawn and
        /// live bombs go too, and a running match that drops below two seats returns to the lobby.
        /// </summary>
        public static void HostRemoveBot(int actorId)
        {
            var entry = s_State.Find(actorId);
            if (entry == null || !entry.IsBot) return;
            s_State.Players.Remove(entry);
            s_RespawnAt.Remove(actorId);
            FizzleBombsOf(actorId);
            var tank = ActorRegistry.Get(actorId);
            if (tank != null) UnityEngine.Object.Destroy(tank.gameObject);
            if (s_State.Phase != MatchPhase.Lobby && s_State.Players.Count < 2)
                ReturnToLobby("Not enough tanks left - back to the lobby.");
            MarkDirty();
        }

        public static void HostSetBotSkill(int actorId, int skill)
        {
            var entry = s_State.Find(actorId);
            var tank = ActorRegistry.Get(actorId);
            if (entry == null || !entry.IsBot) return;
            entry.BotSkill = Mathf.Clamp(skill, 0, 2);
            // A fresh brain is built so the new skill applies at once.
            if (tank != null) tank.InputSource = new TankBrain(entry.BotSkill);
            MarkDirty();
        }

        public static void HostSetScoreLimit(int limit)
        {
            // Settings change only in the lobby; limits are clamped to 1 to 99.
            if (s_State.Phase == MatchPhase.Lobby)
            { s_State.ScoreLimit = Mathf.Clamp(limit, 1, 99); MarkDirty(); }
        }

        public static void HostSetMap(int index)
        {
            index = ArenaMaps.Clamp(index);
            // The index is clamped before comparing, so an out-of-range request for the current
            // map does nothing.
            if (!Active || s_State.Phase != MatchPhase.Lobby || index == s_State.MapIndex) return;
            s_State.MapIndex = index;
            GameSettings.MapIndex = index;
            ArenaBuilder.Build(index);
            // The roster with the new map index goes out immediately, ahead of the respawns,
            // instead of waiting for the throttled broadcast.
            BroadcastLobby();
            SpawnEveryone(protection: 0f);
            MarkDirty();
        }

        public static void HostSetBounces(int bounces)
        {
            // Bounce count is clamped to 0 to 9, lobby only.
            if (s_State.Phase == MatchPhase.Lobby)
            { s_State.Bounces = Mathf.Clamp(bounces, 0, 9); MarkDirty(); }
        }

        // ------------------------------------------------------------------
        // Tick
        // ------------------------------------------------------------------

        internal static void Tick()
        {
            // Called each frame on the host. Timed phases advance here: Countdown turns into
            // Playing, and RoundOver returns to the lobby silently once its 7 s pass.
            if (!Active) return;
            float now = Time.time;

            switch (s_State.Phase)
            {
                case MatchPhase.Countdown:
                    if (now >= s_PhaseEndsAt) { s_State.Phase = MatchPhase.Playing; MarkDirty(); }
                    break;
                case MatchPhase.RoundOver:
                    if (now >= s_PhaseEndsAt) ReturnToLobby(null);
                    break;
            }

            if (s_RespawnAt.Count > 0)
            {
                // Due ids are copied out first because the dictionary cannot be changed while it
                // is enumerated. A due actor whose seat has since gone is dropped without
                // respawning.
                s_Temp.Clear();
                foreach (var kv in s_RespawnAt)
                    if (now >= kv.Value) s_Temp.Add(kv.Key);
                foreach (var id in s_Temp)
                {
                    s_RespawnAt.Remove(id);
                    if (s_State.Find(id) == null) continue;
                    SendRespawn(id, PickSpawn(id), 1.75f);
                }
            }

            AutoStartForTests();

            // Throttles roster broadcasts to one per 0.1 s; a change made during the wait stays
            // dirty and goes out on the next allowed tick.
            if (s_Dirty && now >= s_NextBroadcast)
            {
                s_Dirty = false;
                s_NextBroadcast = now + 0.1f;
                BroadcastLobby();
            }
        }

        /// <summary>Test hook: start once this many tanks are seated.</summary>
        static void AutoStartForTests()
        {
            // A non-positive AutoStartTanks from the command line disables this; otherwise the
            // match starts once that many seats are filled and CanStart agrees.
            int want = CommandLine.AutoStartTanks;
            if (want <= 0 || s_State.Phase != MatchPhase.Lobby || s_State.Players.Count < want) return;
            if (CanStart(out _)) HostStartMatch();
        }

        // ------------------------------------------------------------------
        // Combat
        // ------------------------------------------------------------------

        static void Kill(int victimId, int shooterId, ushort shotId, Vector3 position)
        {
            var victim = s_State.Find(victimId);
            if (victim == null || !victim.Alive) return;
            victim.Alive = false;
            victim.Deaths++;
            var shooter = shooterId != victimId ? s_State.Find(shooterId) : null;
            if (shooter != null) shooter.Kills++;

            var kill = new KillEvent { VictimId = victimId, ShooterId = shooterId, ShotId = shotId, Position = position };
            // The host applies the kill to its own view and tells every client, then schedules the
            // respawn 2.5 s later.
            MatchClient.ApplyKill(kill);
            var writer = Wire.Begin(MsgType.Kill, 64);
            Wire.Write(ref writer, kill);
            Session.SendToAllClients(ref writer, NetworkDelivery.ReliableSequenced, except: ulong.MaxValue);

            s_RespawnAt[victimId] = Time.time + 2.5f;

            // Reaching the score limit while Playing ends the round: the winner is recorded and
            // RoundOver lasts 7 s before Tick returns to the lobby. Kills during RoundOver still
            // count but cannot start another.
            if (shooter != null && shooter.Kills >= s_State.ScoreLimit && s_State.Phase == MatchPhase.Playing)
            {
                s_State.Phase = MatchPhase.RoundOver;
                s_State.WinnerId = shooter.ActorId;
                s_PhaseEndsAt = Time.time + 7f;
                BroadcastNotice($"<color={Palette.Hex(shooter.ColorIndex)}>{shooter.Name}</color> wins the round!");
            }
            MarkDirty();
        }

        static void ReturnToLobby(string notice)
        {
            s_State.Phase = MatchPhase.Lobby;
            s_PhaseEndsAt = 0f;
            s_RespawnAt.Clear();
            // Humans other than the host must ready up again; bots and the host stay ready.
            foreach (var entry in s_State.Players)
            {
                if (entry.IsBot || entry.IsHost) continue;
                entry.Ready = false;
            }
            SpawnEveryone(protection: 0f);
            if (!string.IsNullOrEmpty(notice)) BroadcastNotice(notice);
            MarkDirty();
        }

        /// <summary>Put everyone at distinct spawn points, in a shuffled order.</summary>
        static void SpawnEveryone(float protection)
        {
            var poses = SpawnManager.GetSpawnPoses();
            // Fisher-Yates shuffle so seats do not always get the same points. With more players
            // than poses, i % poses.Count wraps and poses are reused.
            for (int i = poses.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (poses[i], poses[j]) = (poses[j], poses[i]);
            }
            for (int i = 0; i < s_State.Players.Count; i++)
            {
                var entry = s_State.Players[i];
                entry.Alive = true;
                SendRespawn(entry.ActorId, poses[i % poses.Count], protection);
            }
        }

        /// <summary>
        /// Marks the seat alive, bumps the actor's teleport counter (the byte wraps from 255 to 0)
        /// and places the tank at ground height. The host's view is updated directly, and every
        /// client gets the same event.
        /// </summary>
        static void SendRespawn(int actorId, SpawnPose pose, float protection)
        {
            var entry = s_State.Find(actorId);
            if (entry != null) entry.Alive = true;
            byte teleport = (byte)(s_Teleports.TryGetValue(actorId, out var t) ? t + 1 : 1);
            s_Teleports[actorId] = teleport;
            var respawn = new RespawnEvent { ActorId = actorId, Position = SceneRefs.OnGround(pose.Position.x, pose.Position.z), Yaw = pose.Yaw, Protection = protection, Teleport = teleport };
            MatchClient.ApplyRespawn(respawn);
            var writer = Wire.Begin(MsgType.Respawn, 64);
            Wire.Write(ref writer, respawn);
            Session.SendToAllClients(ref writer, NetworkDelivery.ReliableSequenced, except: ulong.MaxValue);
            MarkDirty();
        }

        // ------------------------------------------------------------------
        // Replication helpers
        // ------------------------------------------------------------------

        static void BroadcastLobby()
        {
            // The clone is what is sent and applied, so the host's view does not share the live
            // roster object.
            s_State.PhaseRemaining = Mathf.Max(0f, s_PhaseEndsAt - Time.time);
            var snapshot = s_State.Clone();
            var writer = Wire.Begin(MsgType.Lobby, 512);
            Wire.Write(ref writer, snapshot);
            Session.SendToAllClients(ref writer, NetworkDelivery.ReliableFragmentedSequenced, except: ulong.MaxValue);
            MatchClient.ApplyLobby(snapshot);
        }

        /// <summary>
        /// The host shows the notice itself too, since the broadcast goes out to clients.
        /// </summary>
        public static void BroadcastNotice(string text)
        {
            MatchClient.ApplyNotice(text);
            var writer = Wire.Begin(MsgType.Notice, 128);
            Wire.WriteString(ref writer, text);
            Session.SendToAllClients(ref writer, NetworkDelivery.ReliableSequenced, except: ulong.MaxValue);
        }

        static void MarkDirty() => s_Dirty = true;

        // ------------------------------------------------------------------
        // Placement
        // ------------------------------------------------------------------

        static SpawnPose PickSpawn(int actorId)
        {
            // Each pose is scored by its distance to the nearest living tank other than this
            // actor, ignoring MenuBot tanks, plus up to 4 units of random jitter; the highest
            // score wins. With no other tanks every pose scores 999 plus jitter, so the choice is
            // random. Pose A at 20 units can lose to pose B at 18 if B's jitter is more than 2
            // higher.
            var poses = SpawnManager.GetSpawnPoses();
            SpawnPose best = poses[0];
            float bestScore = float.MinValue;
            for (int i = 0; i < poses.Count; i++)
            {
                float nearest = 999f;
                foreach (var tank in ActorRegistry.All)
                    if (tank.ActorId != actorId && tank.IsAlive && tank.Kind != TankKind.MenuBot)
                        nearest = Mathf.Min(nearest, Vector3.Distance(tank.Position, poses[i].Position));
                float score = nearest + UnityEngine.Random.Range(0f, 4f);
                if (score > bestScore) { bestScore = score; best = poses[i]; }
            }
            return best;
        }

        static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        static bool RemoveOneBot()
        {
            // Scans from the end of the roster, so the most recently seated bot is removed first.
            for (int i = s_State.Players.Count - 1; i >= 0; i--)
                if (s_State.Players[i].IsBot) { HostRemoveBot(s_State.Players[i].ActorId); return true; }
            return false;
        }

        static int FreeColor(int preferred, int actorId)
        {
            // Tries the preferred colour, then each next one, wrapping around: with 8 colours and
            // 6 taken, a preference of 6 tries 7, 0, 1, and so on. If every colour is taken, the
            // preference is returned even though it is shared.
            preferred = Palette.Clamp(preferred);
            if (!s_State.IsColorTaken(preferred, actorId)) return preferred;
            for (int i = 1; i < Palette.Count; i++)
            {
                int c = (preferred + i) % Palette.Count;
                if (!s_State.IsColorTaken(c, actorId)) return c;
            }
            return preferred;
        }

        static string UniqueName(string name, int actorId)
        {
            // Names are sanitized first; an empty result becomes "Player". Comparison ignores case
            // and skips the actor's own entry, so renaming to one's current name is allowed.
            name = GameSettings.SanitizeName(name);
            if (string.IsNullOrEmpty(name)) name = "Player";
            string candidate = name;
            for (int attempt = 2; attempt < 20; attempt++)
            {
                bool taken = false;
                foreach (var entry in s_State.Players)
                    if (entry.ActorId != actorId && string.Equals(entry.Name, candidate, StringComparison.OrdinalIgnoreCase))
                    { taken = true; break; }
                if (!taken) return candidate;
                var suffix = " " + attempt;
                // The number is appended with a space, and the base is cut so the result stays
                // within 12 characters: a taken 12-character name keeps its first 10 and gets "
                // 2". Attempts go up to 19, and the last candidate is returned without a further
                // check.
                candidate = (name.Length + suffix.Length > 12 ? name.Substring(0, 12 - suffix.Length) : name) + suffix;
            }
            return candidate;
        }
    }
}
