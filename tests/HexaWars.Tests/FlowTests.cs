/*
 * Drives a match end to end in separate player processes, and checks the server's stage and deploy
 * rules inside this process. The first test starts a server process and two clients through the
 * intro scene's connect form. It then follows their logs through map loading, deployment, the
 * first planning turn, a refused third client and one resolved move. Process tests advance only by
 * waiting for log text, so each WaitFor is both a synchronisation point and an assertion. The
 * other two tests call the server RPCs directly, on a server from JoinTests.StartServer or on a
 * UnitMatch.
 */
using System.Linq;
using Assets.Scripts;
using HexaWars.Player;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace HexaWars.Tests
{
    // The match flow from the players' join to the first turn.
    public class FlowTests
    {
        /// <summary>
        /// Starts a client process on the intro scene and fills its connect form; the commands are
        /// only queued on standard input, so callers wait for the server's hello line before
        /// relying on the connection.
        /// </summary>
        private static JoinTests.PlayerProcess Player(string name)
        {
            var player = new JoinTests.PlayerProcess("--scene", Scenes.Intro);
            player.Send("type txtPlayerName " + name);
            player.Send("type txtServerIPPort 127.0.0.1:7777");
            player.Send("click btnConnectToServer");
            return player;
        }

        // Sends `cell X Y` and `ui` until the player's screen shows the text (a unit drives for some seconds).
        private static bool SeesInCell(JoinTests.PlayerProcess player, string cell, string text)
        {
            // The loop allows 15 rounds of up to 2 seconds, about 30 seconds in all. WaitFor
            // searches the whole log, so a match printed in any earlier round also counts.
            for (int i = 0; i < 15; i++)
            {
                player.Send("cell " + cell);
                player.Send("ui");
                if (player.WaitFor(text, 2)) return true;
            }
            return false;
        }

        [Fact]
        public void DeveloperMenu_ServerAndTwoClients_LoadTheMap_DeployAndPlayTheFirstTurn_AThirdIsRefused()
        {
            // The server is started and its port line awaited before any client exists, so the
            // clients connect to a listening server.
            using var server = new JoinTests.PlayerProcess("--scene", Scenes.Intro);
            server.Send("click btnServerStart");
            Assert.True(server.WaitFor("Netcode server started on port 7777"), server.Log);
            using var alice = Player("Alice");
            // Alice's hello is awaited before Bob starts, so the two players cannot race for the
            // first slot.
            Assert.True(server.WaitFor("Player 'Alice' hello"), server.Log);   // the first slot: the south zone
            using var bob = Player("Bob");

            // Each player selects the scout button, places one scout on its given cell, and lets
            // the random placement deploy the rest: Alice at 4 1, Bob at 6 6.
            foreach ((JoinTests.PlayerProcess p, string scoutCell) in new[] { (alice, "4 1"), (bob, "6 6") })
            {
                Assert.True(p.WaitFor("MapLoadingStage → BuyUnitsOnMapStage", 60), p.Log);
                p.Send("click SCO");
                p.Send("cell " + scoutCell);
                p.Send("click btnPlaceAllRandom");
                // Only Alice is checked mid-deployment: she has deployed while Bob has not, so her
                // button hides and the stage does not move on yet.
                if (p != alice) continue;
                p.Send("ui");   // Bob has not deployed yet: Alice waits for him
                Assert.True(p.WaitFor("btnPlaceAllRandom (hidden)"), p.Log);
                Assert.Contains("All units deployed", p.Log);
            }
            // The server leaves BuyUnitsOnMapStage only after both players have deployed; 60
            // seconds allows for slow map loading.
            Assert.True(server.WaitFor("GameStageChanged From: BuyUnitsOnMapStage to GameStartedStage", 60), server.Log);
            foreach (JoinTests.PlayerProcess p in new[] { alice, bob })
            {
                Assert.True(p.WaitFor("BuyUnitsOnMapStage → GameStartedStage"), p.Log);
                p.Send("ui");
                Assert.True(p.WaitFor("PLANNING TURN"), p.Log);
                Assert.True(p.WaitFor("Label \"SCO\""), p.Log);   // the player's own scouts on the panel
            }

            // a third player is refused and disconnected, and gets nothing of the match to build
            using (var carol = Player("Carol"))
            {
                Assert.True(carol.WaitFor("связь с игровым сервером потеряна"), carol.Log);
                Assert.DoesNotContain("Exception", carol.Log);
            }

            // each player orders its scout a Move and ends the turn; the other player sees the scout in its new cell
            foreach (string line in new[] { "cell 4 1", "click ActionButton_1", "cell 5 2", "click btnMoveFinish" }) alice.Send(line);
            foreach (string line in new[] { "cell 6 6", "click ActionButton_1", "cell 6 4", "click btnMoveFinish" }) bob.Send(line);
            // The server resolves the turn only once both players have ended it; each side then
            // looks for the other's scout at its new cell.
            Assert.True(server.WaitFor("All players have made their move"), server.Log);
            Assert.True(SeesInCell(alice, "6 4", "txtSelectedUnitOwner \"Owner: Bob\""), alice.Log);
            Assert.True(SeesInCell(bob, "5 2", "txtSelectedUnitOwner \"Owner: Alice\""), bob.Log);
        }

        [Fact]
        public void StageCompletion_IgnoresAWrongStageAndAnUnknownSender_AndCountsADisconnectedPlayerDone()
        {
            // Two anonymous slots, of which only client 41 fills one, so the stage stays at
            // HelloStage.
            ServerGameManager server = JoinTests.StartServer(JoinTests.Slot("", 1), JoinTests.Slot("", 2));
            var fromA = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 41 } };
            JoinTests.Hello(server, 41, "a");

            // A completion report for a stage that is not the current one, then one from unknown
            // client 99; neither may move the stage.
            ServerStageManager.Instance.PlayerGameStageCompleteServerRpc("MapLoadingStage", fromA);
            ServerStageManager.Instance.PlayerGameStageCompleteServerRpc("HelloStage",
                new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 99 } });
            Assert.Equal("HelloStage", ServerStageManager.GetCurrentStage());

            // The second hello fills the last slot, which by itself advances the stage to
            // MapLoadingStage.
            JoinTests.Hello(server, 42, "b");
            Assert.Equal("MapLoadingStage", ServerStageManager.GetCurrentStage());

            // With b marked disconnected, a's report and the server's own completion for
            // MapLoadingStage are enough to reach BuyUnitsOnMapStage, so b counts as done.
            server.playersList[42].IsConnected = false;   // b dropped out while the map loads
            ServerStageManager.Instance.PlayerGameStageCompleteServerRpc("MapLoadingStage", fromA);
            ServerStageManager.Instance.ServerGameStageComplete("MapLoadingStage");
            Assert.Equal("BuyUnitsOnMapStage", ServerStageManager.GetCurrentStage());
        }

        [Fact]
        public void Deploy_TakesCellsOfTheOwnSpawnZoneOnly_AndPlacesTheUnitsThere()
        {
            Vector2Int inside = default, outside = default;
            // All three choices come from client 1 inside the UnitMatch callback: unit 1 into the
            // rival's zone, unit 2 into its own zone, then unit 1 into that same cell.
            using var match = new UnitMatch(m =>
            {
                var p1 = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 1 } };
                inside = m.P1.getPlayerSpawnPoint().hexCells[0];
                outside = m.P2.getPlayerSpawnPoint().hexCells[0];
                ServerLobbyManager.Instance.ChoiseUnitServerRpc(1, outside, p1);
                ServerLobbyManager.Instance.ChoiseUnitServerRpc(2, inside, p1);
                ServerLobbyManager.Instance.ChoiseUnitServerRpc(1, inside, p1);
            });

            // Exactly one unit ends up selected, at the cell inside the own zone. The cell still
            // holds unit 2, so the later choice of an occupied cell did not replace it. The
            // rival's cell stays empty.
            Assert.Equal(new[] { inside }, match.P1.selectedUnits.Select(u => u.location));
            Assert.Equal(2, UnitMatch.Grid.GetHexCell(inside).unitData.unitID);
            Assert.Null(UnitMatch.Grid.GetHexCell(outside).unitData);
        }
    }
}
