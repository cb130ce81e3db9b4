/*
 * Tests joining a match in two ways: with real player processes, and against a server started
 * inside this process. PlayerProcess runs the player assembly with dotnet in its own fresh profile
 * directory. Console commands are sent on standard input, and its output is collected for WaitFor
 * and Log. StartServer, Slot and Hello build the in-process server and send hello RPCs as any
 * client id; FlowTests reuses these helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Assets.Scripts;
using HexaWars.Player;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

namespace HexaWars.Tests
{
    public class JoinTests
    {
        // A player process of the start, with its console on standard input and its log collected.
        internal sealed class PlayerProcess : IDisposable
        {
            /// <summary>
            /// m_Lines is filled on the output-reading thread and read on the test thread, so every
            /// access takes a lock on it.
            /// </summary>
            private readonly Process m_Process;
            private readonly List<string> m_Lines = new List<string>();

            public PlayerProcess(params string[] args)
            {
                // Input and output are redirected, so commands go to stdin and output is read
                // asynchronously instead of going to the test's console.
                var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HexaWars.Player.dll"));
                info.ArgumentList.Add("--profile");
                // Each process gets a new, randomly named profile directory under the temp folder,
                // then the caller's arguments follow.
                info.ArgumentList.Add(Path.Combine(Path.GetTempPath(), "hexawars-tests", Path.GetRandomFileName()));
                foreach (string a in args) info.ArgumentList.Add(a);
                m_Process = Process.Start(info);
                // A null line marks the end of the output stream and is skipped.
                m_Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (m_Lines) m_Lines.Add(e.Data); };
                m_Process.BeginOutputReadLine();
            }

            public void Send(string command) => m_Process.StandardInput.WriteLine(command);

            /// <summary>
            /// Polls every 100 ms until any collected line contains the text, or returns false at
            /// the deadline. Lines printed before the call count too.
            /// </summary>
            public bool WaitFor(string text, int seconds = 30)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < deadline)
                {
                    lock (m_Lines) if (m_Lines.Any(l => l.Contains(text))) return true;
                    Thread.Sleep(100);
                }
                return false;
            }

            /// <summary>
            /// A joined snapshot of all output so far, used as the assertion message.
            /// </summary>
            public string Log { get { lock (m_Lines) return string.Join("\n", m_Lines); } }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree, and only while the process is still
                // running.
                if (!m_Process.HasExited) m_Process.Kill(true);
                m_Process.Dispose();
            }
        }

        [Fact]
        public void DeveloperMenu_ServerAndClientProcesses_RegisterThePlayer()
        {
            using var server = new PlayerProcess("--scene", Scenes.Intro);
            server.Send("click btnServerStart");
            Assert.True(server.WaitFor("Netcode server started on port 7777"), server.Log);

            using var client = new PlayerProcess("--scene", Scenes.Intro);
            client.Send("type txtPlayerName Tester");
            client.Send("type txtServerIPPort 127.0.0.1:7777");
            client.Send("click btnConnectToServer");

            // The server's hello line reports the connected count out of the prepared slots, then
            // the team assigned.
            Assert.True(server.WaitFor("Player 'Tester' hello. Connected: 1/2 team=1"), server.Log);
            Assert.Contains("[Netcode] client 1 connected", server.Log);
        }

        [Fact]
        public void ConnectForm_ChecksTheAddressAndTheName()
        {
            GameConsole console = StartTests.StartClient(Scenes.Intro);
            string Warning() => GameObject.Find("warningText").GetComponent<TMPro.TMP_Text>().text;

            // The form checks the address's presence first, then the name, then the IP:PORT
            // format. Each click shows only the first failing check, and the network is never
            // started.
            console.Execute("click btnConnectToServer");
            Assert.Equal("IP и порт не указаны!", Warning());
            console.Execute("type txtServerIPPort 127.0.0.1");
            console.Execute("click btnConnectToServer");
            Assert.Equal("Введите имя игрока!", Warning());
            console.Execute("type txtPlayerName Tester");
            console.Execute("click btnConnectToServer");
            Assert.StartsWith("Неверный формат IP:PORT", Warning());
            Assert.False(NetworkManager.Singleton.IsListening);
        }

        // A game server in this process, with the slots prepared as the developer menu does.
        internal static ServerGameManager StartServer(params ExpectedPlayerSlot[] slots)
        {
            StartTests.StartClient();
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData("127.0.0.1", 0);
            Assert.True(NetworkManager.Singleton.StartServer());
            // HelloStage is set before the slots are prepared, since hellos are handled by stage.
            ServerStageManager.setStage("HelloStage");
            ServerGameManager.Instance.PrepareExpectedPlayers(slots.ToList());
            return ServerGameManager.Instance;
        }

        /// <summary>
        /// Builds a slot from a player id, empty for an anonymous slot, and a team; the
        /// constructor's other arguments are derived from the team.
        /// </summary>
        internal static ExpectedPlayerSlot Slot(string id, int team) => new ExpectedPlayerSlot("", id, team, team, team - 1, false);

        /// <summary>
        /// Sends the hello RPC as if from clientId, with the name "name-" + the id and empty
        /// remaining arguments.
        /// </summary>
        internal static void Hello(ServerGameManager server, ulong clientId, string playerId) =>
            server.HelloMessageServerRpc(playerId, "name-" + playerId, "", new int[0],
                new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = clientId } });

        [Fact]
        public void SlotAssignment_ByIdFirst_ThenAnonymous_AndAReconnectGetsItsOwnSlot()
        {
            // Three slots: anonymous on team 1, reserved for p2 on team 2, anonymous on team 3.
            ServerGameManager server = StartServer(Slot("", 1), Slot("p2", 2), Slot("", 3));

            // p2 gets its reserved slot, team 2, even though that slot is second. The unknown p9
            // takes the first anonymous slot, team 1, and that slot records p9's id.
            Hello(server, 21, "p2");
            Hello(server, 22, "p9");
            Assert.Equal(2, server.playersList[21].TeamId);
            Assert.Equal(1, server.playersList[22].TeamId);
            Assert.Equal("p9", server.expectedPlayers[0].PlayerGlobalId);

            // p9's connection drops; it comes back on another connection, after the stage moved on
            server.expectedPlayers[0].IsConnected = false;
            ServerStageManager.setStage("MapLoadingStage");
            // p9 returns on client 23 after the stage has moved on. Its old entry 22 is removed,
            // and the same slot is now assigned to 23 and marked connected.
            Hello(server, 23, "p9");
            Assert.False(server.playersList.ContainsKey(22));
            Assert.Equal(1, server.playersList[23].TeamId);
            Assert.Equal(23UL, server.expectedPlayers[0].AssignedClientId);
            Assert.True(server.expectedPlayers[0].IsConnected);
        }

        [Fact]
        public void Hello_IgnoresADuplicate_RefusesASurplusPlayerAndALateOne()
        {
            ServerGameManager server = StartServer(Slot("", 1), Slot("", 2));

            Hello(server, 31, "a");
            // A second hello from the same client id is ignored, and the first player id stays.
            Hello(server, 31, "a-again");
            Assert.Single(server.playersList);
            Assert.Equal("a", server.playersList[31].PlayerGlobalId);

            // Slot 0 is held by a, and slot 1 is forced taken, so no slot is free and b is
            // refused.
            server.expectedPlayers[1].IsTaken = true;   // the last slot is held by someone else
            Hello(server, 32, "b");
            Assert.False(server.playersList.ContainsKey(32));

            server.expectedPlayers[1].IsTaken = false;
            // The slot is free again, but the match has begun, so the late hello is refused and
            // the slot stays untaken.
            ServerStageManager.setStage("GameStartedStage");
            Hello(server, 33, "c");
            Assert.False(server.playersList.ContainsKey(33));
            Assert.False(server.expectedPlayers[1].IsTaken);
        }
    }
}
