using System;
using System.IO;
using System.Threading.Tasks;
using Assets.Scripts;
using Assets.Scripts.NakamaDir;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;
using HexaWars.NakamaServer;
using HexaWars.Player;
using Nakama;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace HexaWars.Tests
{
    // How a match ends: on the game server (ServerGameManager) and on a client (the result, the
    // stats screen, the way back to the menu).
    public class MatchEndTests : IDisposable
    {
        /// <summary>
        /// Set only by the client test that needs a backend, so it stays null elsewhere and Dispose
        /// skips it.
        /// </summary>
        private NakamaStandIn nakama;

        // after the test: off the frame loop's context, which the server's shutdown would wait for
        public void Dispose() => nakama?.Dispose();

        // The winner that ServerGameManager announces while `act` runs (null: the match goes on).
        private static int? Winner(Action act)
        {
            int? winner = null;
            // ServerGameFinished is static, so the handler must come off in the finally. One left
            // behind would record the winners of later tests. If the event fires twice, the last
            // team is kept.
            Action<int> finished = team => winner = team;
            ServerGameManager.ServerGameFinished += finished;
            try { act(); }
            finally { ServerGameManager.ServerGameFinished -= finished; }
            return winner;
        }

        // ---- the win rules, at the end of a turn on a bare game server (-1: the match goes on) ----

        [Theory]
        [InlineData(100, 0, new int[0], 1)]          // a team reaches the score
        [InlineData(100, 100, new int[0], 0)]        // two teams reach it at once: draw
        [InlineData(90, 0, new int[0], -1)]          // nobody
        [InlineData(0, 0, new[] { 2, 1 }, 1)]        // team 2 lost its last important unit to team 1
        [InlineData(0, 0, new[] { 2, 1, 1, 2 }, 0)]  // both in one turn: draw
        [InlineData(0, 0, new[] { 2, 0 }, 0)]        // to a neutral: nobody qualifies, draw
        [InlineData(100, 0, new[] { 1, 2 }, 0)]      // team 1 scores as team 2 eliminates it: draw
        public void WinRules_ScoreAndEliminationsOfTheTurn(int score1, int score2, int[] eliminated, int winner)
        {
            // Empty slot names. This test never joins players and drives the win rules directly.
            ServerGameManager server = JoinTests.StartServer(JoinTests.Slot("", 1), JoinTests.Slot("", 2));
            server.teamScores[1] = score1;
            server.teamScores[2] = score2;
            // ExecuteMode is static and shared by every server in the process. This is one reason
            // the assembly runs its tests one at a time.
            ServerGameManager.ExecuteMode.Value = true;
            int? finished = Winner(() =>
            {
                // The array holds pairs (eliminated team, killer team), taken two at a time. An
                // odd length throws on eliminated[i + 1].
                for (int i = 0; i < eliminated.Length; i += 2)
                    server.RegisterTeamElimination(eliminated[i], eliminated[i + 1]);
                Assert.False(server.GameFinished);   // during a turn the result waits for its end
                server.StopExecuteMode();
            });
            // A null winner maps to -1, the "match goes on" value of the rows.
            Assert.Equal(winner, finished ?? -1);
            Assert.Equal(winner >= 0, server.GameFinished);

            // outside a turn an elimination is resolved at once
            if (!server.GameFinished)
                Assert.Equal(1, Winner(() => server.RegisterTeamElimination(2, 1)));
        }

        // ---- each ending in a match on TestMap01 ----

        [Fact]
        public void Score_ReachedAtTheEndOfATurn_Wins()
        {
            using var match = new UnitMatch();
            // The capture point scores 10 a turn, so 90 + 10 = 100 reaches the winning score after
            // one turn.
            match.UnitAt(4, 4).setPlayerInfo(match.P1);   // the capture point, 10 a turn
            match.Server.teamScores[1] = match.Server.teamScores[2] = 90;

            Assert.Equal(1, Winner(() => match.Turn()));
            Assert.Contains("GameFinishedClientRpc", match.ReceivedByPlayer1);
            // A move that arrives after the end must not start another turn.
            match.Server.AcceptPlayerMove(match.P1.ClientId, "");
            Assert.False(ServerGameManager.ExecuteMode.Value);   // no turns after the end
        }

        [Fact]
        public void Elimination_TheLastImportantUnitOfATeamDestroyed_TheOtherTeamWinsAtTheTurnEnd()
        {
            // The first Turn kills one scout, and team 2 still has the other, so only the second
            // kill ends the match.
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Tank, 4, 1) });
            UnitData tank = match.UnitAt(4, 1);
            UnitData first = match.Spawn(UnitPrefabs.Scout, 4, 5, match.P2), last = match.Spawn(UnitPrefabs.Scout, 4, 6, match.P2);
            match.UnitAt(9, 4).setPlayerInfo(match.P2);   // a capture point is no unit to win with

            Assert.Null(Winner(() => match.Turn((tank, tank.GetComponent<AttackTwinGuns>().Prepare(first.location)))));
            Assert.True(first.isDead());
            Assert.Equal(1, Winner(() => match.Turn((tank, tank.GetComponent<AttackTwinGuns>().Prepare(last.location)))));
            // The text must match the server's log message exactly.
            Assert.Contains("Команда 2 осталась без important-юнитов (убийца: команда 1)", match.Log);
        }

        [Fact]
        public void Surrender_AskedByAPlayer_TheOtherTeamWins_AndTheClientsAreTold()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 1) });
            // Builds the params Netcode fills in for a received RPC, carrying the sender's client
            // id.
            static ServerRpcParams From(ulong client) => new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = client } };

            // Client 9 holds no slot: nothing happens.
            Assert.Null(Winner(() => match.Server.SurrenderServerRpc(From(9))));   // no player of the match
            Assert.Equal(2, Winner(() => match.Server.SurrenderServerRpc(From(1))));
            Assert.True(match.P1.Surrendered);
            // After the end, a surrender changes neither the result nor the player's flag.
            Assert.Null(Winner(() => match.Server.SurrenderServerRpc(From(2))));   // the match is over
            Assert.False(match.P2.Surrendered);
            Assert.Contains("PlayerSurrenderedClientRpc", match.ReceivedByPlayer1);
            Assert.Contains("GameFinishedClientRpc", match.ReceivedByPlayer1);
        }

        // Player b surrenders; its teammate plays on: each turn starts once the others have sent their moves, also
        // after b's connection came back.
        [Fact]
        public void Surrender_ThePlayerIsLeftOutOfTheTurns_AlsoAfterAReconnect()
        {
            // Client ids follow Hello's first argument: playersList[2] is b. b and c share team 2,
            // so b's surrender leaves team 2 in the match.
            ServerGameManager server = JoinTests.StartServer(JoinTests.Slot("a", 1), JoinTests.Slot("b", 2), JoinTests.Slot("c", 2));
            JoinTests.Hello(server, 1, "a");
            JoinTests.Hello(server, 2, "b");
            JoinTests.Hello(server, 3, "c");
            ServerStageManager.setStage("GameStartedStage");
            Assert.Null(Winner(() => server.SurrenderPlayer(server.playersList[2])));

            void TurnOfAAndC()
            {
                server.AcceptPlayerMove(1, "");
                server.AcceptPlayerMove(3, "");
                // The turn starts on a's and c's moves alone. A missing move from b must not hold
                // it back.
                Assert.True(ServerGameManager.ExecuteMode.Value);
                server.StopExecuteMode();
            }
            TurnOfAAndC();
            TurnOfAAndC();

            // expectedPlayers is in slot order: index 1 is b. The Hello under a new client id 4
            // takes b's slot again, and the surrendered flag must carry over to it.
            server.expectedPlayers[1].IsConnected = false;   // b's connection drops and comes back
            JoinTests.Hello(server, 4, "b");
            Assert.True(server.playersList[4].Surrendered);
            TurnOfAAndC();
        }

        [Fact]
        public void Abandon_EveryPlayerDisconnected_TheMatchEndsAfterItsTimeout_AndTheServerQuits()
        {
            using var match = new UnitMatch();
            match.Server.abandonedMatchTimeout = 3f;
            // P1 is dropped through Netcode below. P2 is marked by hand because it has no
            // connection to drop.
            match.P2.IsConnected = false;   // player 2 has no connection of its own here
            NetworkManager.Singleton.DisconnectClient(1);
            Assert.True(UnitMatch.RunUntil(() => !match.P1.IsConnected, 2f));
            Assert.False(match.Server.GameFinished);

            Assert.Equal(ServerGameManager.DrawTeamId, Winner(() => UnitMatch.RunUntil(() => match.Server.GameFinished, 4f)));
            Assert.Contains("Матч брошен (all_players_disconnected)", match.Log);
            // The quit comes after the end, within 6 s.
            Assert.True(UnitMatch.RunUntil(() => Engine.QuitRequested, 6f));
        }

        // ---- the client: the result, the stats screen, Close ----

        // A ClientRpc run as the client's Netcode runs one received from the server (this process is no server).
        private static void Receive(NetworkBehaviour target, string rpc, params object[] args) =>
            typeof(NetworkManager).Assembly.GetType("Unity.Netcode.RpcMethods").GetMethod("InvokeReceived")
                .Invoke(null, new object[] { target, target.GetType().GetMethod(rpc), args });

        /// <summary>
        /// False also when no element has that name.
        /// </summary>
        private static bool Shown(string name) => GameConsole.Find(name) is VisualElement e && GameConsole.IsShown(e);
        private static string Text(string name) => ((TextElement)GameConsole.Find(name)).text;

        // A lobby match as the backend records it when the lobby is started: a host and an AI seat. The calls run
        // off the main thread, whose context only the frame loop serves.
        private static string LobbyMatch(NakamaStandIn server) => Task.Run(async () =>
        {
            server.Backend.UnitSelectSeconds = 0;
            var client = new Client("http", server.Host, server.Port, "defaultkey", HttpRequestAdapter.WithGzip(), autoRefreshSession: false);
            ISession host = await client.AuthenticateCustomAsync("dev:Host", "Host", true);
            async Task<string> Rpc(string id, string payload) => (await client.RpcAsync(host, id, payload)).Payload;
            string lobby = JsonUtility.FromJson<LobbyInfo>(await Rpc("lobby:create", "{\"map_name\":\"TestMap01\"}")).lobby_id;
            await Rpc("lobby:update_player", $"{{\"lobby_id\":\"{lobby}\",\"color\":\"Red\",\"spawn_point\":1,\"ready\":true,\"ai_user_id\":\"\"}}");
            await Rpc("lobby:set_slot", $"{{\"lobby_id\":\"{lobby}\",\"slot\":2,\"kind\":\"ai\"}}");
            await Rpc("lobby:start", $"{{\"lobby_id\":\"{lobby}\"}}");
            server.Backend.Tick();   // the squad pick is over at once
            return lobby;
        }).Result;

        [Theory]
        [InlineData(true, 1, "txtYouLose", "You lose!")]
        [InlineData(false, 0, "txtYouWin", "Draw!")]
        public void Client_ShowsTheResult_ThenTheStats_AndCloseReturnsToTheMainMenuOrQuits(bool signedIn, int winner, string panel, string result)
        {
            // Kept in the field so Dispose stops the backend even when an assertion fails.
            NakamaStandIn server = nakama = NakamaStandIn.Start();
            GameConsole console = StartTests.StartClient(options: new PlayerOptions
            {
                ProfileDir = Path.Combine(Path.GetTempPath(), "hexawars-tests", Path.GetRandomFileName()),
                NakamaHost = server.Host, NakamaPort = server.Port,
            });
            if (signedIn)
            {
                console.Execute("click ManualTokenToggleButton");
                console.Execute("type ManualTokenField tok-end");
                console.Execute("click ManualTokenSignInButton");
                Assert.True(MapTests.RunUntil(() => Shown("MainMenuPanel")));
                // Only the signed-in case has a lobby id. Without one, the stats screen reports a
                // match outside a Nakama lobby.
                ClientManager.Instance.SetLobbyContext(LobbyMatch(server), "", "");
            }
            SceneManager.LoadScene(Scenes.Battle, LoadSceneMode.Additive);
            Engine.RunFrames(2);
            // The client is on team 2. Winner 1 is a loss, and winner 0 is a draw, shown on the
            // txtYouWin panel as "Draw!".
            ClientManager.InfoAboutMe.TeamId = 2;

            Receive(ClientManager.Instance, "GameFinishedClientRpc", winner);
            Assert.Contains($"{panel}: Text \"{result}\"", console.Execute("ui"));
            Assert.False(Shown("MatchStatsPanel"));

            Assert.True(MapTests.RunUntil(() => Shown("MatchStatsPanel")));   // after ClientManager.resultSeconds
            Assert.DoesNotContain(panel, console.Execute("ui"));
            console.Execute("click MatchStatsTabScore");
            Assert.True(Shown("MatchStatsScorePage") && !Shown("MatchStatsSummaryPage"));
            console.Execute("click MatchStatsTabSummary");
            if (signedIn)
            {
                // the server pushes no snapshot in this build: the stats come from Nakama, the teams as it knows them
                Assert.True(MapTests.RunUntil(() => GameConsole.Find("Host") != null && GameConsole.Find("Bot 2") != null));
                console.Execute("click MatchStatsRefreshButton");
                // The label ends in a single ellipsis character, not three dots.
                Assert.Equal("Loading match stats…", Text("MatchStatsStatusLabel"));
                Assert.True(MapTests.RunUntil(() => GameConsole.Find("Host") != null && GameConsole.Find("MatchStatsRefreshButton").enabledSelf));
            }
            else
            {
                Assert.StartsWith("This match was played outside a Nakama lobby", Text("MatchStatsStatusLabel"));
                Assert.False(Shown("MatchStatsRefreshButton"));
            }

            console.Execute("click MatchStatsCloseButton");
            // Close quits a signed-out client, and returns a signed-in one to the main menu.
            Assert.Equal(!signedIn, Engine.QuitRequested);
            if (signedIn)
            {
                Assert.True(MapTests.RunUntil(() => !SceneManager.GetSceneByName(Scenes.Battle).isLoaded));
                Assert.True(MapTests.RunUntil(() => Shown("MainMenuPanel") && Text("MainMenuCreditsLabel") != ""));
                Assert.Null(GameConsole.Find("MatchStatsPanel"));
                Assert.Equal("", ClientManager.Instance.LobbyId);
            }
        }
    }
}
