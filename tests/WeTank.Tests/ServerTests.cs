/*
 * Drives the host side of the game through its lobby UI and its network entry points, then checks
 * what the lobby, the approval callback and the wire format report back. Each test brings a
 * session up with Game.Practice, Session.HostOnline or Game.Boot, and most end with
 * Game.BackToMenu. UI checks poll with Game.RunUntil because the client's view (MatchClient.Lobby)
 * can lag behind the server's state (MatchServer.State). Approve calls the NetworkManager's
 * approval callback directly with a hand-built request, so no second process has to connect.
 */
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// True when any active text label reads exactly text, so hidden panels with the same words
        /// don't count.
        /// </summary>
        static bool Showing(string text) =>
            Object.FindObjectsOfType<TextMeshProUGUI>().Any(t => t.gameObject.activeInHierarchy && t.text == text);

        /// <summary>
        /// Clicks the button at index on the single Segmented control named name; Single throws,
        /// and so fails the test, if no control or several controls share that name.
        /// </summary>
        static void PickSegment(string name, int index) =>
            Object.FindObjectsOfType<Segmented>().Single(s => s.name == name).Buttons[index].onClick.Invoke();

        [Fact]
        public void TheHostSetsUpThePracticeLobbyAndStartsWhenAllowed()
        {
            // The argument is the bot count, so the lobby opens with the one bot that Remove Bot
            // takes away next.
            Game.Practice(1);
            Assert.True(Game.RunUntil(() => Showing("PRACTICE MATCH (offline)"), 2f));

            Play.Click("Remove Bot");
            Assert.True(Game.RunUntil(() => MatchClient.Lobby.Players.Count == 1 && Play.Bots.Length == 0, 1f));
            // With only the host left, CanStart is false, and its reason must be the text shown
            // beside the disabled START MATCH button.
            Assert.False(MatchServer.CanStart(out string why));
            Assert.True(Game.RunUntil(() => !Play.Button("START MATCH").interactable && Showing(why), 1f));

            Play.Click("ADD BOT");
            Play.Click("ADD BOT");
            // The wait checks both the lobby snapshot and Play.Bots, because the two are updated
            // separately.
            Assert.True(Game.RunUntil(() => MatchClient.Lobby.Players.Count(p => p.IsBot) == 2 && Play.Bots.Length == 2, 1f));
            Assert.True(Game.RunUntil(() => Play.Button("START MATCH").interactable, 1f));

            // bot is the server's own entry, so a click changes its BotSkill at once, while the
            // HARD label waits for the snapshot to reach the UI.
            PlayerEntry bot = MatchServer.State.Players.First(p => p.IsBot);
            Play.Click("Skill Button");                                 // the first bot's row
            Assert.Equal(2, bot.BotSkill);                              // NORMAL -> HARD
            Assert.True(Game.RunUntil(() => Showing("HARD"), 1f));
            // From 2 the skill wraps back to 0 rather than going on to 3.
            Play.Click("Skill Button");
            Assert.Equal(0, bot.BotSkill);                              // -> EASY

            // Segment indexes pick entries of Tuning's option tables, so the lobby must report the
            // option value and not the index.
            PickSegment("Score Limit", 2);
            PickSegment("Bounces", 1);
            Assert.True(Game.RunUntil(() => MatchClient.Lobby.ScoreLimit == Tuning.ScoreLimitOptions[2]
                                         && MatchClient.Lobby.Bounces == Tuning.BounceOptions[1], 1f));

            // Five Next Arena clicks must show five distinct maps and come back to the first,
            // which holds only if the rotation has exactly five arenas.
            int first = MatchServer.State.MapIndex;
            var visited = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < 5; i++)
            {
                Play.Click("Next Arena");
                visited.Add(ArenaBuilder.Current);
                // The built arena must already match the server's index right after the click, and
                // its name is compared upper-cased against the label.
                Assert.Equal(MatchServer.State.MapIndex, ArenaBuilder.Current);
                Assert.True(Game.RunUntil(() => Showing(ArenaMaps.NameOf(ArenaBuilder.Current).ToUpperInvariant()), 1f));
            }
            Assert.Equal(5, visited.Count);
            Assert.Equal(first, MatchServer.State.MapIndex);

            Play.Click("START MATCH");
            // Starting moves the match into Countdown rather than straight to Playing.
            Assert.True(Game.RunUntil(() => MatchClient.Phase == MatchPhase.Countdown, 1f));
            Game.BackToMenu();
        }

        /// <summary>
        /// Fills a request with payload and client id, runs the NetworkManager's approval callback
        /// on it and returns the response so tests can read Approved and Reason.
        /// </summary>
        static NetworkManager.ConnectionApprovalResponse Approve(ulong client, byte[] payload)
        {
            var response = new NetworkManager.ConnectionApprovalResponse();
            SceneRefs.Network.ConnectionApprovalCallback(new NetworkManager.ConnectionApprovalRequest { Payload = payload, ClientNetworkId = client }, response);
            return response;
        }

        [Fact]
        public void NameAndColourChangeInTheLobby()
        {
            // The saved name and colour are restored and saved in finally, because the lobby UI
            // changes them.
            string name = GameSettings.PlayerName;
            int color = GameSettings.ColorIndex;
            try
            {
                Game.Practice(1);
                // Two frames let the lobby UI build before the name field is found by its
                // placeholder.
                Game.Frames(2);
                TMP_InputField field = Object.FindObjectsOfType<TMP_InputField>()
                    .Single(f => f.gameObject.activeInHierarchy && ((TMP_Text)f.placeholder).text == "Your name");
                // Twelve backspaces erase up to twelve characters of the current name; the
                // trailing newline submits the field.
                field.SimulateTyping(new string('\b', 12) + "Lobbyist\n");
                int pick = Enumerable.Range(0, Palette.Count).First(i => !MatchClient.Lobby.IsColorTaken(i, -1));   // held by no one, me included
                Game.Click(Object.FindObjectsOfType<ColorPickerCell>().Single(c => c.gameObject.activeInHierarchy && c.name == "Colour " + Palette.Name(pick)));
                // The name and colour reach the local entry through the server, so the check
                // polls; the tank's own colour is checked after it.
                Assert.True(Game.RunUntil(() => MatchClient.LocalEntry.Name == "Lobbyist" && MatchClient.LocalEntry.ColorIndex == pick, 2f));
                Assert.Equal(pick, ActorRegistry.LocalPlayer.ColorIndex);
            }
            finally
            {
                GameSettings.PlayerName = name;
                GameSettings.ColorIndex = color;
                GameSettings.Save();
                Game.BackToMenu();
            }
        }

        [Fact]
        public void TheHostRejectsWrongVersionsPracticeJoinsAndAFullGameWithTheirReasons()
        {
            // ann is a current-version payload; old writes the same layout field by field (int
            // version, name, colour byte) but with version 6.
            byte[] ann = Wire.BuildConnectPayload("Ann", 2);
            var old = new FastBufferWriter(64, Allocator.Temp);
            Wire.WriteInt(ref old, 6);
            Wire.WriteString(ref old, "Ann");
            Wire.WriteByte(ref old, 2);

            Game.Practice(1);
            // A practice host turns a joiner away even when the version matches.
            Assert.Equal("That is a private practice game.", Approve(1, ann).Reason);
            var response = Approve(1, old.ToArray());
            Assert.False(response.Approved);
            // StartsWith lets the reason carry more text after the version sentence.
            Assert.StartsWith("Version mismatch: the host runs v7, you run v6.", response.Reason);
            // A two-byte payload is too short to parse, so it is refused.
            Assert.False(Approve(1, new byte[] { 1, 2 }).Approved);

            Game.BackToMenu();
            Session.HostOnline();
            // The online host gets up to 10 s to reach InSession; on a timeout the assertion
            // message is Session.LastError.
            Assert.True(Game.RunUntil(() => GameFlow.InSession, 10f), Session.LastError);
            Assert.True(Approve(1, ann).Approved);
            Assert.True(Approve(2, ann).Approved);
            Assert.Equal("Ann 2", MatchServer.State.Find(2).Name);       // names are kept unique
            // Host plus two clients make three players, and three bots bring that to six, so a
            // fourth bot is refused.
            for (int i = 0; i < 3; i++) Assert.True(MatchServer.HostAddBot(1));
            Assert.False(MatchServer.HostAddBot(1));                       // 6 tanks at most

            // A third human is still approved and one bot leaves, so the total stays 6 while the
            // bots drop from 3 to 2.
            Assert.True(Approve(3, ann).Approved);                         // a bot makes room for a human
            Assert.Equal(6, MatchServer.State.Players.Count);
            Assert.Equal(2, MatchServer.State.Players.Count(p => p.IsBot));
            // A fourth human is refused by the separate four-human cap, even though two bots could
            // still give way.
            response = Approve(4, ann);
            Assert.False(response.Approved);
            Assert.Equal("The game is full (4 players max).", response.Reason);
            Game.BackToMenu();
        }

        [Fact]
        public void TheConnectPayloadAndMatchMessagesSurviveTheWire()
        {
            // Boot brings the game up without a session, which is enough for serialisation checks.
            Game.Boot();
            Assert.True(Wire.TryReadConnectPayload(Wire.BuildConnectPayload("Ann", 4), out int version, out string name, out int color));
            // Version 7 is the one the host reports in the mismatch message above.
            Assert.Equal((7, "Ann", 4), (version, name, color));

            var fire = new FireEvent { ShooterId = 100001, ShotId = 31000, Origin = new Vector3(1.5f, -0.2f, 40.25f), Yaw = 271.5f, Age = 0.125f };
            // Begin writes the message type byte first, so the reader takes that byte before the
            // body.
            FastBufferWriter w = Wire.Begin(MsgType.FireRelay);
            Wire.Write(ref w, fire);
            var r = new FastBufferReader(w.ToArray(), Allocator.Temp);
            Assert.Equal(MsgType.FireRelay, (MsgType)Wire.ReadByte(ref r));
            Assert.Equal(fire, Wire.ReadFire(ref r));

            var lobby = new LobbySnapshot { Phase = MatchPhase.RoundOver, PhaseRemaining = 6.5f, MapIndex = 3, ScoreLimit = 10, Bounces = 5, WinnerId = 100000, JoinCode = "AB12CD" };
            lobby.Players.Add(new PlayerEntry { ActorId = 0, ClientId = 0, Name = "Host", IsHost = true, Ready = true, ColorIndex = 2, Kills = 10, Deaths = 3 });
            // ClientId ulong.MaxValue checks that the full 64-bit client id survives the trip.
            lobby.Players.Add(new PlayerEntry { ActorId = 100000, ClientId = ulong.MaxValue, Name = "Sarge", IsBot = true, Alive = false, ColorIndex = 5, Kills = 1, Deaths = 12, BotSkill = 2 });
            w = Wire.Begin(MsgType.Lobby, 512);
            Wire.Write(ref w, lobby);
            r = new FastBufferReader(w.ToArray(), Allocator.Temp);
            Assert.Equal(MsgType.Lobby, (MsgType)Wire.ReadByte(ref r));
            LobbySnapshot back = Wire.ReadLobby(ref r);
            // Practice is compared though it is never set, so its default value must round-trip
            // too.
            Assert.Equal((lobby.Phase, lobby.PhaseRemaining, lobby.MapIndex, lobby.ScoreLimit, lobby.Bounces, lobby.WinnerId, lobby.Practice, lobby.JoinCode),
                         (back.Phase, back.PhaseRemaining, back.MapIndex, back.ScoreLimit, back.Bounces, back.WinnerId, back.Practice, back.JoinCode));
            for (int i = 0; i < 2; i++)
            {
                PlayerEntry a = lobby.Players[i], b = back.Players[i];
                Assert.Equal((a.ActorId, a.ClientId, a.Name, a.IsHost, a.IsBot, a.Ready, a.Alive, a.ColorIndex, a.Kills, a.Deaths, a.BotSkill),
                             (b.ActorId, b.ClientId, b.Name, b.IsHost, b.IsBot, b.Ready, b.Alive, b.ColorIndex, b.Kills, b.Deaths, b.BotSkill));
            }
            // Two entries must come back; a trailing extra entry would fail this check.
            Assert.Equal(2, back.Players.Count);
        }

        [Fact]
        public void AStaleRespawnNeitherMovesNorRevivesAReplicaTank()
        {
            Game.BackToMenu();
            // A standalone tank with actor id 4242 at x 20 stands in as the replica that the
            // respawns target, with no session running.
            TankActor replica = TankFactory.CreateStandaloneTank(4242, TankKind.Bot, false, new Vector3(20f, 0f, 30f), 0f);
            try
            {
                // This respawn applies: the tank moves to x 40 and its teleport counter becomes 6.
                MatchClient.ApplyRespawn(new RespawnEvent { ActorId = 4242, Position = new Vector3(40f, 0f, 30f), Teleport = 6 });
                replica.SetDead();
                // Once the tank is dead, a respawn with the lower counter 5 is stale and must be
                // ignored, leaving it dead at x 40 with counter 6.
                MatchClient.ApplyRespawn(new RespawnEvent { ActorId = 4242, Position = new Vector3(60f, 0f, 30f), Teleport = 5 });
                // Two frames give any deferred handling time to run before the checks.
                Game.Frames(2);
                Assert.False(replica.IsAlive);
                Assert.Equal(6, replica.TeleportCounter);
                Assert.Equal(40f, replica.Position.x, 1);
            }
            finally { Object.Destroy(replica.gameObject); }
        }
    }
}
