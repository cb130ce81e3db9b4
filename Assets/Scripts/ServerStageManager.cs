/*
 * Moves the server through the match stages in a fixed chain: HelloStage, then MapLoadingStage,
 * then BuyUnitsOnMapStage, then GameStartedStage. Players report completion through the server
 * RPC, and the server reports its own completion through ServerGameStageComplete. Both paths end
 * in one check, which advances only when enough players are done and the server's own status is
 * Done. On advance it runs the work for the stage being left, raises GameStageChanged, resets
 * connected players to InitByServer and sends the old and new stage names to clients. The stage
 * and the server status are static, so every caller shares them.
 */
using Assets.Scripts.GameEvents;
using Assets.Scripts.MatchRecord;
using Assets.Scripts.Units;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts
{
    internal class ServerStageManager : NetworkBehaviour
    {
        public static ServerStageManager Instance { get; private set; }
        public static event Action<string, string> GameStageChanged;
        private static string CurrentStage = "";
        /// <summary>
        /// This is the server's own readiness for the current stage. InitByServer blocks advancing
        /// until ServerGameStageComplete sets it to Done. A stage set with Done waits only on the
        /// players.
        /// </summary>
        private static PlayerInfo.PlayerStatus ServerStageStatus = PlayerInfo.PlayerStatus.Done;
        private void Awake()
        {
            // If an instance already exists, destroy this one
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // Instance setup
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        /// <summary>
        /// Returns true only if this report was the one that moved the match to the next stage.
        /// </summary>
        public static bool PlayerGameStageCompleted(PlayerInfo player)
        {
            player.status = PlayerInfo.PlayerStatus.Done;
            Debug.Log($"Player {player.Name} completed stage: {CurrentStage} ServerStatus: {ServerStageStatus}");
            return CheckAllPlayersCompleteTheStageAndProceed();

        }
        public static bool CheckAllPlayersCompleteTheStageAndProceed()
        {
            string prevStage = "";
            if (CheckIfAllPlayersCompleteTheStage() && ServerStageStatus == PlayerInfo.PlayerStatus.Done)
            {
                Debug.Log($"All players completed stage: {CurrentStage}");
                // The stage name is captured before the switch, because setStage inside a case
                // overwrites CurrentStage.
                prevStage = CurrentStage;
                // A stage without a case, such as GameStartedStage, leaves CurrentStage unchanged.
                // The event and the client RPC still fire with equal old and new names, and the
                // players are still reset.
                switch (CurrentStage)
                {


                    case "HelloStage":
                        
                        var players = ServerGameManager.Instance.playersList.Values.ToArray();
                        ClientManager.Instance.SendPlayersListClientRpc(players);
                        // MapLoadingStage starts with InitByServer, so all players finishing it is
                        // not enough. The match stays there until
                        // ServerGameStageComplete("MapLoadingStage") is also called.
                        setStage("MapLoadingStage", PlayerInfo.PlayerStatus.InitByServer);
                        Bootstrap.Instance.LoadSelectedMap(ServerSettings.Instance.mapUrl, ServerSettings.Instance.mapId.Value.ToString());
                        break;
                    case "MapLoadingStage":
                        // BuyUnitsOnMapStage is set with Done, so it advances as soon as enough
                        // players report.
                        setStage("BuyUnitsOnMapStage", PlayerInfo.PlayerStatus.Done);
                        var playersList = ServerGameManager.Instance.playersList.Values.ToArray();
                        for(int i=0; i < playersList.Length; i++)
                        {
                            PlayerSpawnPoint.findSpawnPointToPlayer(playersList[i]);
                        }
                        MapEventsControl.Instance.ProceedManuallyNetworkSpawnUnits();
                        UnitStatsRegistry.Reset();
                        MatchTimeline.Reset();
                        MatchStatsBuilder.CaptureMatchSettings();
                        MatchRecorder.BeginMatch();
                        break;
                    case "BuyUnitsOnMapStage":
                        // put all units on map (from buy screen), show them on real location in field
                        MapEventsControl.PutUnitsOnLocation();
                        MatchRecorder.RecordSetupFinished();
                        ServerGameManager.Instance.StartPlayerMoveTimer();
                        setStage("GameStartedStage", PlayerInfo.PlayerStatus.Done);
                        break;
                }
                Debug.Log($"GameStageChanged From: {prevStage} to {CurrentStage}");
                GameStageChanged?.Invoke(prevStage, CurrentStage);
                // Connected players go back to InitByServer so their Done from the old stage does
                // not count for the new one. Disconnected players keep their status, and the count
                // treats them as ready anyway.
                ResetReadyForAllPlayers(PlayerInfo.PlayerStatus.InitByServer);
                ClientStageManager.Instance.GameStageChangeClientRpc(prevStage, CurrentStage);
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// With the default Done, only the players gate the new stage.
        /// </summary>
        public static void setStage(string _stage, PlayerInfo.PlayerStatus _stageStatus = PlayerInfo.PlayerStatus.Done)
        {
            CurrentStage = _stage;
            ServerStageStatus = _stageStatus;
        }
        /// <summary>
        /// This counts players who are Done or disconnected and compares the count with maxPlayers.
        /// Example: with maxPlayers 2, A is Done and B is connected but not done, so 1 &lt; 2 and
        /// the result is false. Once B disconnects, 2 &gt;= 2 and the result is true. If fewer
        /// players are registered than maxPlayers, the result is never true.
        /// </summary>
        private static bool CheckIfAllPlayersCompleteTheStage()
        {

            // Local mode skips the count entirely, so only the server status can hold a stage.
            if (ServerSettings.Instance.LocalMode)
            {
                return true;
            }
            int PlayersReadyCounter = 0;
            foreach (KeyValuePair<ulong, PlayerInfo> p in ServerGameManager.Instance.playersList)
            {
                PlayerInfo player = p.Value;
                if (player.status == PlayerInfo.PlayerStatus.Done || player.IsConnected == false)
                {
                    PlayersReadyCounter++;
                }
            }
            if (PlayersReadyCounter >= ServerSettings.Instance.maxPlayers.Value)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        private static void ResetReadyForAllPlayers(PlayerInfo.PlayerStatus _value = PlayerInfo.PlayerStatus.InitByServer)
        {
            foreach (KeyValuePair<ulong, PlayerInfo> p in ServerGameManager.Instance.playersList)
            {
                PlayerInfo player = p.Value;
                if (player.IsConnected == true)
                {
                    player.status = _value;
                }
            }
        }

        public static string GetCurrentStage()
        {
            return CurrentStage;
        }
        /// <summary>
        /// Any client may call this RPC. A report whose stage name does not exactly match the
        /// current stage, whether stale or early, is logged and dropped.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void PlayerGameStageCompleteServerRpc(string stage, ServerRpcParams rpcParams = default)
        {
            if (stage != CurrentStage)
            {
                Debug.LogError($"wrong stage. CurrentStage: {CurrentStage} RequestedStage: {stage}");
                return;
            }
            Debug.Log($"PlayerGameStageCompleteServerRpc called: stage {stage}");
            // The player is found from the sender's client id, not from any argument the client
            // sends.
            var player = ServerGameManager.Instance.getPlayerInfoByClientID(rpcParams.Receive.SenderClientId);
            // Unregistered sender — can't mark a player done if we don't know them.
            // Drop the RPC instead of null-deref crashing the whole server.
            if (player == null)
            {
                Debug.LogWarning($"PlayerGameStageCompleteServerRpc from unregistered client {rpcParams.Receive.SenderClientId} — ignored.");
                return;
            }
            PlayerGameStageCompleted(player);
        }
        /// <summary>
        /// This is the server-side counterpart of the player RPC. The boolean result of the advance
        /// attempt is discarded.
        /// </summary>
        public void ServerGameStageComplete(string stage)
        {
            if (stage != CurrentStage)
            {
                Debug.LogError($"Wrong stage for server. CurrentStage: {CurrentStage} Server try to complete stage: {stage}");
                return;
            }
            Debug.Log($"ServerGameStageComplete called: stage {stage}");
            ServerStageStatus = PlayerInfo.PlayerStatus.Done;
            CheckAllPlayersCompleteTheStageAndProceed();
        }
    }
}
