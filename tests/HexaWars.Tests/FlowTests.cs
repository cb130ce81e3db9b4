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
        private static JoinTests.PlayerProcess Player(string name)
        {
            var player = new JoinTests.PlayerProcess("--scene", Scenes.Intro);
            player.Send("type txtPlayerName " + name);
            player.Send("type txtServerIPPort 127.0.0.1:7777");
            player.Send("click btnConnectToServer");
            return player;
        }

        [Fact]
        public void DeveloperMenu_ServerAndTwoClients_LoadTheMap_DeployAndReachTheFirstTurn()
        {
            using var server = new JoinTests.PlayerProcess("--scene", Scenes.Intro);
            server.Send("click btnServerStart");
            Assert.True(server.WaitFor("Netcode server started on port 7777"), server.Log);
            using var alice = Player("Alice");
            using var bob = Player("Bob");

            foreach (JoinTests.PlayerProcess p in new[] { alice, bob })
            {
                Assert.True(p.WaitFor("MapLoadingStage → BuyUnitsOnMapStage", 60), p.Log);
                p.Send("click btnPlaceAllRandom");
            }
            Assert.True(server.WaitFor("GameStageChanged From: BuyUnitsOnMapStage to GameStartedStage", 60), server.Log);
            foreach (JoinTests.PlayerProcess p in new[] { alice, bob })
            {
                Assert.True(p.WaitFor("BuyUnitsOnMapStage → GameStartedStage"), p.Log);
                p.Send("ui");
                Assert.True(p.WaitFor("PLANNING TURN"), p.Log);
                Assert.True(p.WaitFor("Label \"SCO\""), p.Log);   // the player's own scouts on the panel
            }
        }

        [Fact]
        public void StageCompletion_IgnoresAWrongStageAndAnUnknownSender_AndCountsADisconnectedPlayerDone()
        {
            ServerGameManager server = JoinTests.StartServer(JoinTests.Slot("", 1), JoinTests.Slot("", 2));
            var fromA = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 41 } };
            JoinTests.Hello(server, 41, "a");

            ServerStageManager.Instance.PlayerGameStageCompleteServerRpc("MapLoadingStage", fromA);
            ServerStageManager.Instance.PlayerGameStageCompleteServerRpc("HelloStage",
                new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 99 } });
            Assert.Equal("HelloStage", ServerStageManager.GetCurrentStage());

            JoinTests.Hello(server, 42, "b");
            Assert.Equal("MapLoadingStage", ServerStageManager.GetCurrentStage());

            server.playersList[42].IsConnected = false;   // b dropped out while the map loads
            ServerStageManager.Instance.PlayerGameStageCompleteServerRpc("MapLoadingStage", fromA);
            ServerStageManager.Instance.ServerGameStageComplete("MapLoadingStage");
            Assert.Equal("BuyUnitsOnMapStage", ServerStageManager.GetCurrentStage());
        }

        [Fact]
        public void Deploy_TakesCellsOfTheOwnSpawnZoneOnly_AndPlacesTheUnitsThere()
        {
            Vector2Int inside = default, outside = default;
            using var match = new UnitMatch(m =>
            {
                var p1 = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 1 } };
                inside = m.P1.getPlayerSpawnPoint().hexCells[0];
                outside = m.P2.getPlayerSpawnPoint().hexCells[0];
                ServerLobbyManager.Instance.ChoiseUnitServerRpc(1, outside, p1);
                ServerLobbyManager.Instance.ChoiseUnitServerRpc(2, inside, p1);
                ServerLobbyManager.Instance.ChoiseUnitServerRpc(1, inside, p1);
            });

            Assert.Equal(new[] { inside }, match.P1.selectedUnits.Select(u => u.location));
            Assert.Equal(2, UnitMatch.Grid.GetHexCell(inside).unitData.unitID);
            Assert.Null(UnitMatch.Grid.GetHexCell(outside).unitData);
        }
    }
}
