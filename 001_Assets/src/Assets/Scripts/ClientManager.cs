using System;
using System.Collections.Generic;
using Assets.Scripts.GameLog;
using Assets.Scripts.Units;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

// Клиентская сторона матча: подключение к игровому серверу, список игроков, план хода,
// события для панелей боя. Живёт в BootstrapScene (DontDestroyOnLoad).
public class ClientManager : NetworkBehaviour
{
    private const string MatchFlow = "Match flow: from a lobby or the developer menu to the first turn, on both sides";
    private const string NetcodeJoin = "Netcode stand-in, and players joining a game server from the developer menu";
    private const string MatchEnd = "Match end: win, draw, surrender, abandon, the result and the match stats screen";

    public static ClientManager Instance { get; private set; }
    public static PlayerInfo InfoAboutMe = new PlayerInfo();

    public List<PlayerInfo> playersList = new List<PlayerInfo>();

    public string LobbyId { get; private set; } = "";
    public string LobbyChatTarget { get; private set; } = "";
    public string TeamChatTarget { get; private set; } = "";
    public bool SurrenderedLocally { get; private set; }

    private int[] helloOptions = new int[0];

    public event Action OnGameServerConnected;
    public event Action LobbyStartedAction;
    public event Action<int> OnCommandPointsChanged;
    public event Action<int, int, int> OnTeamScoreUpdated;
    public event Action<GameLogger.GameLogEventDto> OnGameLogEventReceived;
    public event Action<bool, bool> OnExecuteModeChanged;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void SetLobbyContext(string lobbyId, string chatTarget, string teamChatTarget)
    {
        LobbyId = lobbyId ?? "";
        LobbyChatTarget = chatTarget ?? "";
        TeamChatTarget = teamChatTarget ?? "";
    }

    public int getMyTeamId()
    {
        return InfoAboutMe.TeamId;
    }

    // Подключение к игровому серверу; после подключения — hello с опциями сервера.
    public void ConnectToGameServer(string host, ushort port, int[] options)
    {
        helloOptions = options ?? new int[0];
        NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData(host, port);
        NetworkManager.Singleton.OnClientConnectedCallback -= OnConnectedToGameServer;
        NetworkManager.Singleton.OnClientConnectedCallback += OnConnectedToGameServer;
        NetworkManager.Singleton.StartClient();
    }

    private void OnConnectedToGameServer(ulong clientId)
    {
        if (clientId != NetworkManager.Singleton.LocalClientId)
            return;
        NetworkManager.Singleton.OnClientConnectedCallback -= OnConnectedToGameServer;
        InfoAboutMe.ClientId = clientId;
        ServerGameManager.Instance.HelloMessageServerRpc(InfoAboutMe.PlayerGlobalId, InfoAboutMe.Name, InfoAboutMe.ClanTag, helloOptions);
        OnGameServerConnected?.Invoke();
    }

    // Конец HelloStage: все игроки матча; свои команда и цвет — как у сервера.
    [ClientRpc]
    public void SendPlayersListClientRpc(PlayerInfo[] players)
    {
        playersList = new List<PlayerInfo>(players ?? new PlayerInfo[0]);
        foreach (PlayerInfo player in playersList)
        {
            if (player.PlayerGlobalId != InfoAboutMe.PlayerGlobalId)
                continue;
            InfoAboutMe.TeamId = player.TeamId;
            InfoAboutMe.ColorId = player.ColorId;
            InfoAboutMe.ClientId = player.ClientId;
        }
        LobbyStartedAction?.Invoke();
    }

    [ClientRpc]
    public void GameFinishedClientRpc(int winnerTeamId) => throw new NotImplementedException(MatchEnd);

    [ClientRpc]
    public void PushMatchStatsClientRpc(string chunk, int chunkIndex, int chunkCount, ClientRpcParams p = default) =>
        throw new NotImplementedException(MatchEnd);

    public void PublishGameLogEvent(GameLogger.GameLogEventDto dto, ClientRpcParams p = default) => throw new NotImplementedException(MatchFlow);

    [ClientRpc]
    public void PlayerSurrenderedClientRpc(string playerGlobalId) => throw new NotImplementedException(MatchEnd);

    [ClientRpc]
    public void TeamScoreUpdateClientRpc(int teamId, int totalScore, int deltaThisTurn) => throw new NotImplementedException(MatchFlow);

    [ClientRpc]
    public void AllyPlanPreviewClientRpc(string playerGlobalId, string jsonCommands, ClientRpcParams p) => throw new NotImplementedException(MatchFlow);

    public void SubmitMove() => throw new NotImplementedException(MatchFlow);

    public void ClearListUnitsWithCommand() => throw new NotImplementedException(MatchFlow);

    public List<UnitData> GetUnitsWithCommands() => throw new NotImplementedException(MatchFlow);

    public int MyCommandsCost() => throw new NotImplementedException(MatchFlow);

    public List<UnitData> GetMyUnits(bool includeBuildings) => throw new NotImplementedException(MatchFlow);

    public void Surrender() => throw new NotImplementedException(MatchEnd);

    public void BeginLeavingMatch() => throw new NotImplementedException(MatchEnd);

    public void ResetForNextMatch() => throw new NotImplementedException(MatchEnd);
}
