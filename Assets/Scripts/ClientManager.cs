/*
 * Runs the client side of a match. ConnectToGameServer starts the Netcode client. The connect
 * callback sends a hello with identity and options, and the server then pushes the player list,
 * scores, surrenders, log events, the result and chunked stats through ClientRpcs. The local turn
 * plan is kept in unitsWithCommands: each RegisterPlannedCommand recomputes command points and
 * sends a preview to the server, and SubmitMove sends the same JSON as the move. The static
 * InfoAboutMe is shared with other scripts. The leavingMatch flag decides whether a disconnect is
 * logged as normal. ResetForNextMatch clears all of this between matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.GameLog;
using Assets.Scripts.NakamaDir;
using Assets.Scripts.UI;
using Assets.Scripts.UI.MatchStats;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

// Клиентская сторона матча: подключение к игровому серверу, список игроков, план хода,
// события для панелей боя. Живёт в BootstrapScene (DontDestroyOnLoad).
public class ClientManager : NetworkBehaviour
{
    // Сколько секунд висит итог матча перед экраном статистики.
    public float resultSeconds = 5f;

    /// <summary>
    /// Set by the first Awake; any later copy destroys itself, so one instance survives scene
    /// loads.
    /// </summary>
    public static ClientManager Instance { get; private set; }
    /// <summary>
    /// Static and shared: team, colour and client id are overwritten from the server's player list,
    /// while name, global id and clan tag persist across ResetForNextMatch.
    /// </summary>
    public static PlayerInfo InfoAboutMe = new PlayerInfo();

    /// <summary>
    /// Replaced as a whole by SendPlayersListClientRpc; PlayerSurrenderedClientRpc only flags
    /// entries already in it.
    /// </summary>
    public List<PlayerInfo> playersList = new List<PlayerInfo>();

    public string LobbyId { get; private set; } = "";
    public string LobbyChatTarget { get; private set; } = "";
    public string TeamChatTarget { get; private set; } = "";
    /// <summary>
    /// Set by the local Surrender call or by the server's surrender broadcast for this player; it
    /// turns a win for my team into the lose panel.
    /// </summary>
    public bool SurrenderedLocally { get; private set; }

    /// <summary>
    /// Held from ConnectToGameServer until the connect callback sends the hello; an empty array,
    /// never null, when no options are given.
    /// </summary>
    private int[] helloOptions = new int[0];
    /// <summary>
    /// Units currently holding a plan command, each at most once; Unity-destroyed units may linger,
    /// so every reader skips null entries.
    /// </summary>
    private readonly List<UnitData> unitsWithCommands = new List<UnitData>();
    /// <summary>
    /// Reassembly buffer for PushMatchStatsClientRpc, where slot i holds chunk i; it is null
    /// between transfers.
    /// </summary>
    private string[] statsChunks;
    private bool leavingMatch;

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

    /// <summary>
    /// Subscribes only on a client; OnNetworkDespawn removes the same handler.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsClient)
            ServerGameManager.ExecuteMode.OnValueChanged += ExecuteModeChanged;
    }

    public override void OnNetworkDespawn()
    {
        if (ServerGameManager.Instance != null)
            ServerGameManager.ExecuteMode.OnValueChanged -= ExecuteModeChanged;
    }

    /// <summary>
    /// Re-raises ExecuteMode changes so UI listens here instead of on ServerGameManager.
    /// </summary>
    private void ExecuteModeChanged(bool previous, bool current)
    {
        OnExecuteModeChanged?.Invoke(previous, current);
    }

    public void SetLobbyContext(string lobbyId, string chatTarget, string teamChatTarget)
    {
        // Nulls are stored as empty strings so readers can compare without null checks.
        LobbyId = lobbyId ?? "";
        LobbyChatTarget = chatTarget ?? "";
        TeamChatTarget = teamChatTarget ?? "";
    }

    /// <summary>
    /// Returns 0 until the player list arrives and again after ResetForNextMatch.
    /// </summary>
    public int getMyTeamId()
    {
        return InfoAboutMe.TeamId;
    }

    // Подключение к игровому серверу; после подключения — hello с опциями сервера.
    public void ConnectToGameServer(string host, ushort port, int[] options)
    {
        helloOptions = options ?? new int[0];
        // Clears the flag left by a previous match, so an early drop in this one is reported as an
        // error.
        leavingMatch = false;
        NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData(host, port);
        // Remove-then-add keeps each handler registered once, however many times this is called.
        NetworkManager.Singleton.OnClientConnectedCallback -= OnConnectedToGameServer;
        NetworkManager.Singleton.OnClientConnectedCallback += OnConnectedToGameServer;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnDisconnectedFromGameServer;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnDisconnectedFromGameServer;
        NetworkManager.Singleton.StartClient();
    }

    // Разрыв с игровым сервером: при выходе из матча — ожидаемый, иначе — ошибка.
    private void OnDisconnectedFromGameServer(ulong clientId)
    {
        // One-shot handler: it removes itself, and the next ConnectToGameServer adds it again.
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnDisconnectedFromGameServer;
        if (leavingMatch)
            Debug.Log("[ClientManager] отключились от игрового сервера (выход из матча).");
        else
            Debug.LogError("[ClientManager] связь с игровым сервером потеряна: " + NetworkManager.Singleton.DisconnectReason);
    }

    private void OnConnectedToGameServer(ulong clientId)
    {
        // The callback can also fire for other client ids; only our own connection triggers the
        // hello.
        if (clientId != NetworkManager.Singleton.LocalClientId)
            return;
        // Unsubscribing here means the hello goes out once per connection.
        NetworkManager.Singleton.OnClientConnectedCallback -= OnConnectedToGameServer;
        InfoAboutMe.ClientId = clientId;
        ServerGameManager.Instance.HelloMessageServerRpc(InfoAboutMe.PlayerGlobalId, InfoAboutMe.Name, InfoAboutMe.ClanTag, helloOptions);
        OnGameServerConnected?.Invoke();
    }

    // Конец HelloStage: все игроки матча; свои команда и цвет — как у сервера.
    [ClientRpc]
    public void SendPlayersListClientRpc(PlayerInfo[] players)
    {
        // The array is copied into a new list; null becomes an empty list.
        playersList = new List<PlayerInfo>(players ?? new PlayerInfo[0]);
        // Matches on PlayerGlobalId; if we are missing from the list, InfoAboutMe keeps its
        // earlier team and colour.
        foreach (PlayerInfo player in playersList)
        {
            if (player.PlayerGlobalId != InfoAboutMe.PlayerGlobalId)
                continue;
            InfoAboutMe.TeamId = player.TeamId;
            InfoAboutMe.ColorId = player.ColorId;
            InfoAboutMe.ClientId = player.ClientId;
        }
        // Raised after InfoAboutMe is updated, so listeners already see our own team and colour.
        LobbyStartedAction?.Invoke();
    }

    // Итог матча: панель победы/поражения/ничьей, затем экран статистики и выход в меню.
    [ClientRpc]
    public void GameFinishedClientRpc(int winnerTeamId)
    {
        Debug.Log($"[ClientManager] матч окончен, победила команда {winnerTeamId} (моя {getMyTeamId()}).");
        PlayerPanel panel = PlayerPanel.Instance;
        if (panel != null)
        {
            panel.SetLegacyCanvasVisible(true);
            // Draw is checked first. Example: winner 2, my team 2, surrendered locally → lose
            // panel; winner 2, my team 1 → lose panel.
            if (winnerTeamId == ServerGameManager.DrawTeamId)
                panel.DrawPanel();
            else if (winnerTeamId == getMyTeamId() && !SurrenderedLocally)
                panel.YouWinPanel();
            else
                panel.YouLosePanel();
        }
        // Set before the server drops the connection, so the coming disconnect is logged as
        // normal.
        BeginLeavingMatch();
        StartCoroutine(ShowStatsAfterResult());
    }

    private IEnumerator ShowStatsAfterResult()
    {
        yield return new WaitForSeconds(resultSeconds);
        MatchExit.ShowMatchStatsThenReturnToMenu();
    }

    // Снимок статистики матча частями по 2000 символов.
    [ClientRpc]
    public void PushMatchStatsClientRpc(string chunk, int chunkIndex, int chunkCount, ClientRpcParams p = default)
    {
        // A new buffer is made for the first chunk or when the count changes. Example: count 3,
        // with indices arriving 0, 2, 1, fills in place.
        if (statsChunks == null || statsChunks.Length != chunkCount)
            statsChunks = new string[chunkCount];
        statsChunks[chunkIndex] = chunk;
        // Waits until every slot is filled; concatenation then runs in index order 0, 1, 2,
        // whatever the arrival order.
        if (Array.IndexOf(statsChunks, null) >= 0)
            return;
        LocalMatchStats.Set(JsonUtility.FromJson<MatchStatsResponse>(string.Concat(statsChunks)));
        // Cleared so the next transfer starts with a fresh buffer.
        statsChunks = null;
    }

    // Сервер: событие игрового лога клиентам (всем или адресатам p).
    public void PublishGameLogEvent(GameLogger.GameLogEventDto dto, ClientRpcParams p = default)
    {
        // A null event is dropped; otherwise it is sent as a JSON string.
        if (dto != null)
            GameLogEventClientRpc(GameLogger.ToJson(dto), p);
    }

    [ClientRpc]
    private void GameLogEventClientRpc(string json, ClientRpcParams p = default)
    {
        GameLogger.GameLogEventDto dto = GameLogger.FromJson(json);
        // An event whose JSON yields null raises nothing.
        if (dto != null)
            OnGameLogEventReceived?.Invoke(dto);
    }

    [ClientRpc]
    public void PlayerSurrenderedClientRpc(string playerGlobalId)
    {
        foreach (PlayerInfo player in playersList)
        {
            if (player.PlayerGlobalId == playerGlobalId)
                player.Surrendered = true;
        }
        // The local flag is also set when the broadcast names us, covering surrenders that did not
        // pass through Surrender here.
        if (playerGlobalId == InfoAboutMe.PlayerGlobalId)
            SurrenderedLocally = true;
    }

    [ClientRpc]
    public void TeamScoreUpdateClientRpc(int teamId, int totalScore, int deltaThisTurn)
    {
        // Routed to my or the enemy label by team id; the event fires even when no panel exists.
        if (PlayerPanel.Instance != null)
        {
            if (teamId == getMyTeamId())
                PlayerPanel.Instance.YourTeamScoreUpdate(totalScore);
            else
                PlayerPanel.Instance.EnemyTeamScoreUpdate(totalScore);
        }
        OnTeamScoreUpdated?.Invoke(teamId, totalScore, deltaThisTurn);
    }

    // План союзника: показывается, пока зажат Alt (UnitCommand.ShowAllyPlan / HideAllyPlan).
    [ClientRpc]
    public void AllyPlanPreviewClientRpc(string playerGlobalId, string jsonCommands, ClientRpcParams p)
    {
        // An empty or null string means the ally has no plan: previews are hidden and nothing is
        // drawn.
        List<NetworkCommand> commands = string.IsNullOrEmpty(jsonCommands)
            ? null
            : JsonUtility.FromJson<NetworkCommandList>(jsonCommands)?.commands;
        // Every preview on that ally's units is hidden first, so a replaced plan leaves no stale
        // markers.
        foreach (UnitData unit in FindObjectsByType<UnitData>(FindObjectsSortMode.None))
        {
            if (unit.getPlayerOwner() != playerGlobalId)
                continue;
            foreach (UnitCommand command in unit.GetComponents<UnitCommand>())
                command.HideAllyPlan();
        }
        if (commands == null)
            return;
        foreach (NetworkCommand command in commands)
        {
            CommandItem item = CommandItem.BuildFromNetworkCommand(command, out UnitData unit);
            // Skips items that cannot be built and commands on units owned by someone else.
            if (item != null && unit.getPlayerOwner() == playerGlobalId)
                item.CommandType.ShowAllyPlan(item);
        }
    }

    // ── План хода ───────────────────────────────────────────────────────────────

    // Юнит получил (или сменил) команду на этот ход: план и очки команд обновляются.
    public void RegisterPlannedCommand(UnitData unit)
    {
        if (unit == null)
            return;
        // A unit whose commandItem is null had its command removed and leaves the list; otherwise
        // it is added once.
        if (unit.commandItem == null)
            unitsWithCommands.Remove(unit);
        else if (!unitsWithCommands.Contains(unit))
            unitsWithCommands.Add(unit);
        // Points and the server preview are refreshed on every registration, including removals.
        OnCommandPointsChanged?.Invoke(MyCommandsCost());
        ServerGameManager.Instance.PlanPreviewServerRpc(PlanJson());
    }

    private string PlanJson()
    {
        var commands = new List<NetworkCommand>();
        foreach (UnitData unit in unitsWithCommands)
        {
            if (unit != null && unit.commandItem != null)
                commands.Add(unit.commandItem.ToNetworkCommand(unit.NetworkObjectId));
        }
        return JsonUtility.ToJson(new NetworkCommandList(commands));
    }

    public void SubmitMove()
    {
        // Sends the same JSON as the preview; the local plan is not cleared here.
        ServerGameManager.Instance.MakeMoveServerRpc(PlanJson());
    }

    public void ClearListUnitsWithCommand()
    {
        // Each command's visuals are hidden and the command is dropped before the list empties, so
        // no unit keeps a stale order.
        foreach (UnitData unit in unitsWithCommands)
        {
            if (unit != null && unit.commandItem != null)
            {
                unit.commandItem.CommandType.VisualisationHide();
                unit.commandItem = null;
            }
        }
        unitsWithCommands.Clear();
        OnCommandPointsChanged?.Invoke(0);
    }

    public List<UnitData> GetUnitsWithCommands()
    {
        // Destroyed units are purged first; callers get a copy and cannot change the internal
        // list.
        unitsWithCommands.RemoveAll(u => u == null);
        return new List<UnitData>(unitsWithCommands);
    }

    public int MyCommandsCost()
    {
        // Example: two planned commands costing 2 and 3 → 5; units without a command add nothing.
        int cost = 0;
        foreach (UnitData unit in unitsWithCommands)
        {
            if (unit != null && unit.commandItem != null)
                cost += unit.commandItem.Cost;
        }
        return cost;
    }

    // Свои живые юниты на поле; с includeBuildings — и постройки, и захваченные точки.
    public List<UnitData> GetMyUnits(bool includeBuildings)
    {
        var units = new List<UnitData>();
        // Sorted by instance id for a stable order; unspawned, dead and foreign units are skipped.
        foreach (UnitData unit in FindObjectsByType<UnitData>(FindObjectsSortMode.InstanceID))
        {
            if (!unit.IsSpawned || unit.isDead() || unit.getPlayerOwner() != InfoAboutMe.PlayerGlobalId)
                continue;
            // Without includeBuildings, buildings and IsCapturable units are left out.
            if (!includeBuildings && (unit.isBuilding || unit is IsCapturable))
                continue;
            units.Add(unit);
        }
        return units;
    }

    public void Surrender()
    {
        if (SurrenderedLocally)
            return;
        // Set before the RPC, so a repeated call sends nothing more.
        SurrenderedLocally = true;
        ServerGameManager.Instance.SurrenderServerRpc();
    }

    /// <summary>Впереди намеренный разрыв с игровым сервером — не ошибка.</summary>
    public void BeginLeavingMatch()
    {
        leavingMatch = true;
    }

    public void ResetForNextMatch()
    {
        unitsWithCommands.Clear();
        playersList.Clear();
        statsChunks = null;
        SurrenderedLocally = false;
        leavingMatch = false;
        SetLobbyContext("", "", "");
        // Only team, colour and spawn point are reset; name and global id stay for the next match.
        InfoAboutMe.TeamId = 0;
        InfoAboutMe.ColorId = 0;
        InfoAboutMe.setPlayerSpawnPoint(null);
    }
}
