using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Assets.Scripts;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

namespace HexaWars.Tests
{
    // A game server in this process with two players on TestMap01, brought through the stages as a match is:
    // hello -> the map loads (its capture points and bunkers spawn) -> the players' units are placed -> game.
    // Player 1 is a real connection (a bare socket that records what the server sends it); player 2 only
    // exists on the server.
    internal sealed class UnitMatch : IDisposable
    {
        public readonly ServerGameManager Server;
        public readonly PlayerInfo P1, P2;
        private readonly Observer m_Observer;
        private readonly List<string> m_Log = new List<string>();

        public static HexGridManagerRuntime Grid => HexGridManagerRuntime.Instance;

        public UnitMatch(Action<UnitMatch> beforeStart = null,
            IEnumerable<(int type, int x, int y)> units1 = null, IEnumerable<(int type, int x, int y)> units2 = null)
        {
            // Subscribed before the server starts, so the map-loaded line awaited below is already
            // collected.
            Debug.LogWritten += Collect;
            StartTests.StartClient();
            // Port 0 lets the OS pick a free port; the listener is stopped so the server can bind
            // that port.
            int port = FreePort();
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData("127.0.0.1", (ushort)port);
            Assert.True(NetworkManager.Singleton.StartServer());
            Server = ServerGameManager.Instance;
            ServerSettings.Instance.mapId.Value = "TestMap01";
            ServerSettings.Instance.timerMoveEnable.Value = false;
            ServerStageManager.setStage("HelloStage");
            Server.PrepareExpectedPlayers(new List<ExpectedPlayerSlot>
            {
                new ExpectedPlayerSlot("", "p1", 0, 1, 0, false),
                new ExpectedPlayerSlot("", "p2", 1, 2, 1, false),
            });

            // The first connecting client gets id 1, because the Netcode server holds id 0.
            m_Observer = new Observer(port);
            // Player 2 never connects; it exists only through its hello below.
            Assert.True(MapTests.RunUntil(() => NetworkManager.Singleton.ConnectedClientsIds.Contains(1UL)));   // the accept runs on another thread
            Hello(1, "p1");
            Hello(2, "p2");
            P1 = Server.playersList[1];
            P2 = Server.playersList[2];

            // The map loads asynchronously, so its completion is detected from the server log.
            Assert.True(MapTests.RunUntil(() => Log.Contains("ServerGameStageComplete called: stage MapLoadingStage")), "the map did not load\n" + Log);
            // The stage advances once both players have reported. The first pair moves
            // MapLoadingStage to BuyUnitsOnMapStage, and the second pair starts the game.
            ServerStageManager.PlayerGameStageCompleted(P1);   // the clients have loaded the map too
            ServerStageManager.PlayerGameStageCompleted(P2);
            Assert.Equal("BuyUnitsOnMapStage", ServerStageManager.GetCurrentStage());
            // Runs while units can still be bought, before any player unit is placed.
            beforeStart?.Invoke(this);
            // Units have to be selected before the stage completes below, since that completion
            // starts the game.
            foreach (var u in units1 ?? Enumerable.Empty<(int, int, int)>())
                P1.selectedUnits.Add(new SelectedUnitInfo { unitTypeId = u.type, location = new Vector2Int(u.x, u.y) });
            foreach (var u in units2 ?? Enumerable.Empty<(int, int, int)>())
                P2.selectedUnits.Add(new SelectedUnitInfo { unitTypeId = u.type, location = new Vector2Int(u.x, u.y) });
            ServerStageManager.PlayerGameStageCompleted(P1);
            ServerStageManager.PlayerGameStageCompleted(P2);
            Assert.Equal("GameStartedStage", ServerStageManager.GetCurrentStage());
        }

        private void Hello(ulong clientId, string playerId) =>
            Server.HelloMessageServerRpc(playerId, "name-" + playerId, "", new int[0],
                new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = clientId } });

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public UnitData UnitAt(int x, int y) => Grid.GetHexCell(x, y).unitData;
        public T UnitAt<T>(int x, int y) where T : UnitData => (T)UnitAt(x, y);
        public HexCellRuntime Cell(int x, int y) => Grid.GetHexCell(x, y);

        public UnitData Spawn(int type, int x, int y, PlayerInfo owner) =>
            UnitManager.Instance.SpawnUnitOnHex(new SelectedUnitInfo { unitTypeId = type, location = new Vector2Int(x, y) }, owner);

        // A turn: both players submit (the given plans go through the server's validation), all is executed,
        // frames run until the turn has ended.
        public void Turn(params (UnitData unit, CommandItem plan)[] plans)
        {
            // Both players submit, even an empty list, because the assert below expects execution
            // to have begun.
            foreach (PlayerInfo player in new[] { P1, P2 })
            {
                // A plan whose unit belongs to neither player is dropped.
                var commands = plans.Where(p => p.unit.getPlayerInfo().PlayerGlobalId == player.PlayerGlobalId)
                    .Select(p => p.plan.ToNetworkCommand(p.unit.NetworkObjectId)).ToList();
                Server.AcceptPlayerMove(player.ClientId, JsonUtility.ToJson(new NetworkCommandList(commands)));
            }
            Assert.True(ServerGameManager.ExecuteMode.Value, "the turn did not start");
            // At most 3600 frames of 1/30 s; the result is not checked.
            RunUntil(() => !ServerGameManager.ExecuteMode.Value, 120f);
        }

        /// <summary>
        /// Seconds become whole frames at 30 per second, for example 5f gives 150 frames of 1/30 s.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float seconds) =>
            Engine.RunUntil(condition, (int)(seconds * 30), 1f / 30f);

        // what the server sent to player 1's connection
        public string ReceivedByPlayer1 => m_Observer.Text;

        private void Collect(LogType type, string line)
        {
            // Log lines can arrive from other threads, so this lock is shared with the Log getter.
            lock (m_Log) m_Log.Add(type + ": " + line);
        }

        // the server's log since the match started
        public string Log
        {
            get { lock (m_Log) return string.Join("\n", m_Log); }
        }

        // the errors, exceptions and warnings of the log
        public string Problems =>
            string.Join("\n", Log.Split('\n').Where(l => l.StartsWith("Error") || l.StartsWith("Exception") || l.StartsWith("Warning")));

        public void Dispose()
        {
            // Unsubscribed first, so nothing from the reset reaches this match's log.
            Debug.LogWritten -= Collect;
            m_Observer.Dispose();
            Engine.Reset();
        }

        // A bare TCP peer of the Netcode stand-in: it is approved as a client and keeps the bytes it receives.
        private sealed class Observer : IDisposable
        {
            private readonly TcpClient m_Client = new TcpClient();
            private readonly MemoryStream m_Received = new MemoryStream();

            public Observer(int port)
            {
                m_Client.Connect(IPAddress.Loopback, port);
                // Background, so a blocked read never keeps the test process alive.
                new Thread(Read) { IsBackground = true }.Start();
            }

            private void Read()
            {
                var buffer = new byte[65536];
                try
                {
                    int n;
                    // Read returns 0 when the server closes the connection. When Dispose closes
                    // the socket, Read throws and the catch ends the thread.
                    while ((n = m_Client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                        lock (m_Received) m_Received.Write(buffer, 0, n);
                }
                catch (Exception) { }
            }

            public string Text
            {
                get
                {
                    // Gives bytes still in flight time to arrive; the snapshot can still be
                    // incomplete.
                    Thread.Sleep(100);
                    // The whole stream is decoded as text, so tests can only search it for
                    // substrings.
                    lock (m_Received) return Encoding.UTF8.GetString(m_Received.ToArray());
                }
            }

            public void Dispose() => m_Client.Dispose();
        }
    }
}
