/*
 * Runs the server side of a turn-based hex match as a single persistent network object. It
 * registers players from hello messages into prepared slots, including reconnects, and gathers and
 * validates each player's submitted commands. Once every move is in, or the move timer runs out,
 * it switches to execute mode and starts the units' commands. A per-tick watchdog ends the turn
 * after two ticks with no active tasks, and a coroutine timeout backs it up. StopExecuteMode then
 * scores capture points, settles win conditions, advances the turn and restarts the move timer.
 * GameFinish and AbandonMatch end the match, and both quit the application after a delay.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using System;
using Assets.Scripts;
using Assets.Scripts.GameEvents;
using Assets.Scripts.Units;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.UnitCommands.GroupCommands;
using System.Linq;
using Assets.Scripts.GameLog;
using Assets.Scripts.MatchRecord;
using Assets.Scripts.NakamaDir;
using System.Collections;
using System.Threading.Tasks;


public class ServerGameManager : NetworkBehaviour
{
    /// <summary>
    /// Set in Awake; the static accessors below dereference it, so using them before any instance
    /// has woken throws a NullReferenceException.
    /// </summary>
    public static ServerGameManager Instance { get; private set; }

    /// <summary>
    /// Менеджер задач серверного хода (активные + отложенные). Его view-модель
    /// отдаётся клиенту как <see cref="TurnProgressInfo"/>.
    /// </summary>
    public static TurnTaskRegistry Tasks => Instance.taskRegistry;

    /// <summary>Серверное время симуляции (0, если NetworkManager отсутствует). Источник истины для всех таймеров задач.</summary>
    public static double ServerNow() => NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : 0;

    /// <summary>
    /// Loops that call into units (force stop, withdraw, auto-guard) iterate over a copy of this
    /// list, so changes to it during those calls don't break the enumeration.
    /// </summary>
    public List<UnitData> AllUnitsInGame;
    /// <summary>
    /// Counts consecutive network ticks in execute mode with no active task; it is reset to zero
    /// whenever a task is active or execute mode is off.
    /// </summary>
    private int emptyTicks;
    /// <summary>
    /// With a value of 2, the turn ends on the second empty tick in a row: tick one raises the
    /// counter to 1, tick two raises it to 2 and calls StopExecuteMode.
    /// </summary>
    private const int EmptyTicksBeforeStop = 2;
    /// <summary>
    /// Backstop coroutine restarted at each turn start with watchdogTimeout; it force-ends the turn
    /// if execute mode is still on when it fires.
    /// </summary>
    Coroutine executionTimeoutRoutine;
    Coroutine playerMoveTimerRoutine;
    /// <summary>
    /// After the move timer reaches zero, the server waits this many extra seconds before forcing
    /// the turn, so a move arriving right at the end is still accepted.
    /// </summary>
    private const float lateSubmitGraceSeconds = 2f;
    /// <summary>
    /// When this task is set and unfinished at exit time, ExitAfterDelay waits for it, but for no
    /// longer than NakamaReportWaitSeconds of real time.
    /// </summary>
    private System.Threading.Tasks.Task nakamaReportTask;
    private const float NakamaReportWaitSeconds = 25f;

    /// <summary>
    /// Keyed by network client id. A disconnected player's entry stays here with IsConnected false,
    /// so surrender state and end-of-match results survive a reconnect.
    /// </summary>
    public Dictionary<ulong, PlayerInfo> playersList = new Dictionary<ulong, PlayerInfo>();
    public List<PlayerSpawnPoint> spawnPoints = new List<PlayerSpawnPoint>();
    /// <summary>
    /// Per client: true once that player's move for the current turn counts as submitted.
    /// ProcessPlayerMoves recomputes every entry at the start of each turn.
    /// </summary>
    public Dictionary<ulong, bool> playerMoves = new Dictionary<ulong, bool>();
    /// <summary>
    /// Accepted commands buffered between submission and turn start; ProcessPlayerMoves empties it
    /// after starting them, and StopExecuteMode empties it again at turn end.
    /// </summary>
    List<NetworkCommand> playerCommands = new List<NetworkCommand>();

    readonly TurnTaskRegistry taskRegistry = new TurnTaskRegistry();
    NetworkVariable<bool> _executeMode = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Starts at 1 and goes up by one at the end of every turn that does not finish the match.
    /// </summary>
    NetworkVariable<int> _currentTurnNumber = new NetworkVariable<int>(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public static NetworkVariable<bool> ExecuteMode => Instance._executeMode;
    public static NetworkVariable<int> CurrentTurnNumber => Instance._currentTurnNumber;
    /// <summary>
    /// Entries are created lazily in AddPointsToTeams, so a team with no entry has scored nothing
    /// yet; ResolveWinConditions compares each value against scoreWinCondition.
    /// </summary>
    public Dictionary<int, int> teamScores = new Dictionary<int, int>();

    [SerializeField] public GameEvent OnTurnStart = new GameEvent();
    [SerializeField] public GameEvent OnTurnEnd = new GameEvent();
    [System.Serializable] public class GameEvent : UnityEvent { }

    /// <summary>
    /// Seconds that ExecutionTimeout waits before forcing the end of a turn whose tasks never ran
    /// out.
    /// </summary>
    float watchdogTimeout = 70; //таймаут для watchdog

    /// <summary>
    /// Seconds left for players to submit; reset from timeForMove and decremented once per second
    /// by MoveTimerCoroutine.
    /// </summary>
    NetworkVariable<int> _moveTimer = new NetworkVariable<int>(60, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public static NetworkVariable<int> moveTimer => Instance._moveTimer;

    NetworkVariable<TurnProgressInfo> _turnProgress = new NetworkVariable<TurnProgressInfo>(
        default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Состояние хода для клиента: когда реально стартовал ход и текущая оценка его длительности.
    /// <c>duration</c> меняется во время хода — клиент реконструирует кольцо прогресса каждый кадр.
    /// </summary>
    public static NetworkVariable<TurnProgressInfo> TurnProgress => Instance._turnProgress;

    [SerializeField] public OnTeamsScoreChangesEvent OnTeamsScoreChanges = new OnTeamsScoreChangesEvent();
    public class OnTeamsScoreChangesEvent : UnityEvent<int, int> { }

    /// <summary>
    /// Both sets gather results only between calls to ResolveWinConditions, which clears them every
    /// time it runs, even when the match is already over.
    /// </summary>
    private readonly HashSet<int> eliminatedTeams = new HashSet<int>();   // team ids, loss by eliminate
    private readonly HashSet<int> eliminationWinners = new HashSet<int>(); // team ids, win by eliminate

    /// <summary>Сколько живёт брошенный матч без подключённых игроков, секунд.</summary>
    public float abandonedMatchTimeout = 120f;

    /// <summary>
    /// Filled by PrepareExpectedPlayers. TryAssignSlot binds connecting clients to these slots, and
    /// ResolveSurrenderOutcome reads them to find which teams are still in play.
    /// </summary>
    public List<ExpectedPlayerSlot> expectedPlayers = new List<ExpectedPlayerSlot>();

    /// <summary>Команда «ничья» в GameFinish.</summary>
    public const int DrawTeamId = 0;

    // ── Причины завершения матча ──
    public const string EndReasonScore = "score";
    public const string EndReasonElimination = "elimination";
    public const string EndReasonDraw = "draw";
    public const string EndReasonSurrender = "surrender";
    /// <summary>Матч брошен — все игроки отключились без реконнекта.</summary>
    public const string EndReasonAborted = "aborted";

    /// <summary>
    /// Non-null only while the abandon countdown runs; StartAbandonTimer checks it so repeated
    /// disconnects don't stack countdowns.
    /// </summary>
    Coroutine abandonRoutine;

    #region Server


    /// <summary>
    /// Keeps a single instance: a later copy destroys its own GameObject, and the first one is kept
    /// across scene loads.
    /// </summary>
    public void Awake()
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
    /// Returns everything the player's whole team sees: the visibleCells of every unit on the same
    /// team are merged in a set. For example, two allied units that both see a cell add it once.
    /// </summary>
    public List<HexCellRuntime> GetVisibilityCellsForPlayer(PlayerInfo playerInfo)
    {
        HashSet<HexCellRuntime> result = new HashSet<HexCellRuntime>();
        foreach (UnitData unit in AllUnitsInGame)
        {
            if (unit.getPlayerInfo().TeamId == playerInfo.TeamId)
            {
                result.UnionWith(unit.visibleCells);
            }
        }
        return new List<HexCellRuntime>(result);
    }
    /// <summary>
    /// In local mode an exact key match wins; failing that, the entry whose PlayerGlobalId equals
    /// the local client's own is returned, so an unknown id resolves to the local player. Otherwise
    /// only an exact key match counts, and a miss is logged and returns null.
    /// </summary>
    public PlayerInfo getPlayerInfoByClientID(ulong clientID)
    {
        if (ServerSettings.Instance.LocalMode)
        {
            if (playersList.TryGetValue(clientID, out PlayerInfo direct) && direct != null)
                return direct;
            foreach (var keyvalue in Instance.playersList)
            {
                PlayerInfo player = keyvalue.Value;
                if (player.PlayerGlobalId == ClientManager.InfoAboutMe.PlayerGlobalId)
                    return player;
            }
            return null;
        }
        else
        {
            if (playersList.ContainsKey(clientID))
            {
                // A mismatch is only logged; the dictionary entry is still returned.
                if (clientID!=playersList[clientID].ClientId) Debug.LogError("clientID in playerInfo: "+playersList[clientID].ClientId+" and in dictionary "+clientID+" are different !!!");
                return playersList[clientID];
            }
            Debug.LogError("playerInfo for " + clientID + " not found !!!");

            return null;
        }
    }

    public override void OnNetworkSpawn()
    {
        // Runs on server and clients alike, so every spawn starts with no recorded moves; only the
        // server then subscribes to unit moves, disconnects, ticks and estimate changes.
        playerMoves.Clear();
        if (IsServer)
        {
            UnitData.OnUnitChangeCell.AddListener(OnUnitChangeCell);
            NetworkManager.OnClientDisconnectCallback += OnClientDisconnected;
            // Тиковый watchdog: завершает ход, когда активных задач не осталось.
            NetworkManager.NetworkTickSystem.Tick += OnNetworkTick;
            taskRegistry.OnEstimateChanged += OnTurnEstimateChanged;
        }
    }

    /// <summary>
    /// Undoes each server subscription made in OnNetworkSpawn; removing the tick handler sits in a
    /// try/catch so an error there can't skip the base despawn call.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        if (IsServer)
        {
            UnitData.OnUnitChangeCell.RemoveListener(OnUnitChangeCell);
            taskRegistry.OnEstimateChanged -= OnTurnEstimateChanged;
            if (NetworkManager != null)
            {
                NetworkManager.OnClientDisconnectCallback -= OnClientDisconnected;
                try { NetworkManager.NetworkTickSystem.Tick -= OnNetworkTick; } catch { }
            }
        }
        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Frees the client's slot for a reconnect and marks its PlayerInfo disconnected, keeping the
    /// entry. The last human leaving starts the abandon countdown. Otherwise the player's stage and
    /// move are treated as done so the others aren't left waiting.
    /// </summary>
    private void OnClientDisconnected(ulong clientId)
    {
        if (!IsServer) return;

        // Освобождаем expected слот — место ждёт переподключения
        ExpectedPlayerSlot disconnectedSlot = GetSlotByClientId(clientId);
        if (disconnectedSlot != null)
            disconnectedSlot.IsConnected = false;

        // A client that never sent hello has no PlayerInfo; only its slot, if any, is freed.
        if (!playersList.TryGetValue(clientId, out PlayerInfo info)) return;

        Debug.LogWarning($"[ServerGameManager] Player '{info.Name}' (client {clientId}) disconnected.");

        // Помечаем игрока отключённым вместо удаления: его запись остаётся
        // в playersList для реконнекта и подведения итогов.
        info.IsConnected = false;
        MatchRecorder.RecordPlayerConnection(info, false);

        // Подключённых больше нет — ждём реконнекта, затем матч завершается как брошенный.
        if (!HasConnectedPlayers())
        {
            info.status = PlayerInfo.PlayerStatus.Done;
            StartAbandonTimer();
            return;
        }

        info.status = PlayerInfo.PlayerStatus.Done;
        // The status was just set to Done, so the stage manager no longer waits for this player
        // before moving on.
        ServerStageManager.CheckAllPlayersCompleteTheStageAndProceed();

        // Ход отключившегося считаем сданным.
        if (playerMoves.ContainsKey(clientId))
        {
            playerMoves[clientId] = true;
            // Если ход не выполняется — проверяем, сдали ли ходы остальные.
            if (!ExecuteMode.Value)
                CheckAllPlayersMadeMove();
        }
    }
    /// <summary>
    /// Three passes in priority order: a disconnected slot holding the same global id (reconnect),
    /// then an untaken slot reserved for that id, then any untaken slot with no id. Returns null
    /// when none fits, and the caller disconnects the client.
    /// </summary>
    private ExpectedPlayerSlot TryAssignSlot(string playerGlobalId, ulong clientId)
    {
        // 1. Если playerGlobalId совпадает с существующим (но временно отключённым) слотом —
        //    возвращаем тому же участнику его прежнее место (реконнект).
        foreach (ExpectedPlayerSlot slot in expectedPlayers)
        {
            if (slot.IsTaken && !slot.IsConnected &&
                !string.IsNullOrEmpty(slot.PlayerGlobalId) &&
                string.Equals(slot.PlayerGlobalId, playerGlobalId, System.StringComparison.Ordinal))
            {
                // A reconnecting client usually gets a new network id; the entries under the old
                // id are removed so that id no longer counts in move checks or player lookups.
                ulong oldClientId = slot.AssignedClientId;
                if (oldClientId != clientId)
                {
                    // Удаляем запись о старом clientId (если она ещё есть)
                    playersList.Remove(oldClientId);
                    playerMoves.Remove(oldClientId);
                }
                slot.AssignedClientId = clientId;
                slot.IsConnected = true;
                Debug.Log($"[ServerGameManager] Reconnect: PlayerGlobalId='{playerGlobalId}' вернулся в свой слот (oldClientId={oldClientId} → clientId={clientId})");
                return slot;
            }
        }

        // 2. Ищем слот с совпадающим PlayerGlobalId — игрок явно выбран по имени
        foreach (ExpectedPlayerSlot slot in expectedPlayers)
        {
            if (!slot.IsTaken && !string.IsNullOrEmpty(slot.PlayerGlobalId) &&
                string.Equals(slot.PlayerGlobalId, playerGlobalId, System.StringComparison.Ordinal))
            {
                slot.IsTaken          = true;
                slot.AssignedClientId = clientId;
                slot.IsConnected      = true;
                Debug.Log($"[ServerGameManager] Slot matched by PlayerGlobalId='{playerGlobalId}' → " +
                          $"team={slot.TeamId} color={slot.ColorId}({PlayerColorPalette.IdToName(slot.ColorId)}) spawnIdx={slot.SpawnIndex}");
                return slot;
            }
        }

        // 3. Ищем свободный слот без назначенного игрока (вариант "свободный")
        foreach (ExpectedPlayerSlot slot in expectedPlayers)
        {
            // The anonymous slot takes on the player's global id, so if this player later drops,
            // the reconnect pass finds this same slot.
            if (!slot.IsTaken && string.IsNullOrEmpty(slot.PlayerGlobalId))
            {
                slot.IsTaken          = true;
                slot.PlayerGlobalId   = playerGlobalId;
                slot.AssignedClientId = clientId;
                slot.IsConnected      = true;
                Debug.Log($"[ServerGameManager] Anonymous slot assigned to PlayerGlobalId='{playerGlobalId}' → " +
                          $"team={slot.TeamId} color={slot.ColorId}({PlayerColorPalette.IdToName(slot.ColorId)}) spawnIdx={slot.SpawnIndex}");
                return slot;
            }
        }

        return null; // свободных слотов нет
    }

    /// <summary>
    /// Returns the first taken slot bound to this client id, or null; untaken slots are skipped
    /// even if they still hold an old id.
    /// </summary>
    public ExpectedPlayerSlot GetSlotByClientId(ulong clientId)
    {
        foreach (ExpectedPlayerSlot slot in expectedPlayers)
        {
            if (slot.IsTaken && slot.AssignedClientId == clientId)
                return slot;
        }
        return null;
    }

    /// <summary>
    /// RequireOwnership is false, so any connected client may call this; the sender comes from the
    /// RPC params, not from the arguments.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void HelloMessageServerRpc(string playerGlobalId, string playerName, string clanTag, int[] options, ServerRpcParams rpcParams = default)
    {
        ulong clientId = rpcParams.Receive.SenderClientId;

        // Повторный hello от уже зарегистрированного клиента игнорируем.
        if (playersList.ContainsKey(clientId))
        {
            Debug.LogWarning($"[ServerGameManager] Duplicate HelloMessage from client {clientId} ('{playerName}', id={playerGlobalId}) — ignored.");
            return;
        }

        string currentStage = ServerStageManager.GetCurrentStage();

        // Реконнект в идущий матч разрешён на любой стадии,
        // новый игрок принимается только на HelloStage.
        bool reconnection = expectedPlayers.Any(s =>
            s.IsTaken && !s.IsConnected &&
            !string.IsNullOrEmpty(s.PlayerGlobalId) &&
            string.Equals(s.PlayerGlobalId, playerGlobalId, StringComparison.Ordinal));
        // New players get in only during HelloStage; a returning player whose slot is waiting may
        // join at any stage.
        if (currentStage != "HelloStage" && !reconnection)
        {
            Debug.LogWarning($"[ServerGameManager] HelloMessage from client {clientId} ('{playerName}') on stage '{currentStage}' — rejected, disconnecting.");
            NetworkManager.Singleton.DisconnectClient(clientId);
            return;
        }

        PlayerInfo playerInfo = new PlayerInfo(clientId, playerGlobalId, playerName, clanTag);
        playerInfo.status = PlayerInfo.PlayerStatus.Done;
        // Сдавшийся остаётся сдавшимся и после реконнекта.
        PlayerInfo previous = reconnection ? playersList.Values.FirstOrDefault(p => p.PlayerGlobalId == playerGlobalId) : null;
        if (previous != null)
        {
            playerInfo.Surrendered = previous.Surrendered;
            playerInfo.SurrenderedAtTurn = previous.SurrenderedAtTurn;
        }

        // Назначаем слот
        if (expectedPlayers.Count > 0)
        {
            ExpectedPlayerSlot slot = TryAssignSlot(playerGlobalId, clientId);
            if (slot != null)
            {
                playerInfo.ColorId = slot.ColorId;
                playerInfo.TeamId  = slot.TeamId;
                // A copy, so changes to the player's planned units don't alter the slot's list.
                playerInfo.plannedUnits = new List<PlannedUnit>(slot.PlannedUnits); // копия списка слота
            }
            else
            {
                Debug.LogError($"[ServerGameManager] No available slot for player '{playerName}' (id={playerGlobalId}). Disconnecting client {clientId}.");
                NetworkManager.Singleton.DisconnectClient(clientId);
                return;
            }
        }
        else
        {
            // Слоты не подготовлены
            Debug.LogWarning($"[ServerGameManager] expectedPlayers is empty — slot assignment skipped for '{playerName}'. Using default ColorId/TeamId.");
        }

        if (playersList.ContainsKey(clientId))
        {
            // Reconnect: заменяем stale PlayerInfo на новый
            playersList[clientId] = playerInfo;
        }
        else
        {
            playersList.Add(clientId, playerInfo);
        }

        // False means the player must still submit. A player who reconnects while commands run
        // gets true because the current turn has already started, and a surrendered player always
        // gets true so the others never wait on them.
        playerMoves[clientId] = (reconnection && ExecuteMode.Value) || playerInfo.Surrendered;
        if (reconnection)
            MatchRecorder.RecordPlayerConnection(playerInfo, true);
        // The count shown is the number of PlayerInfo entries, which includes disconnected
        // players.
        Debug.Log($"[ServerGameManager] Player '{playerName}' hello. Connected: {playersList.Count}/{ServerSettings.Instance.maxPlayers.Value} team={playerInfo.TeamId} color={playerInfo.ColorId}");

        // Вернулся игрок — снимаем таймер брошенного матча (если он шёл).
        StopAbandonTimer();

        // Runs on every hello, but only the first non-empty option list is applied.
        OptionsAnalyser(options);

        // Игрок прошёл HelloStage — отмечаем завершение стадии.
        if (currentStage == "HelloStage")
        {
            // Only during HelloStage; a player reconnecting later doesn't report stage completion.
            ServerStageManager.PlayerGameStageCompleted(playerInfo);
        }

    }

    /// <summary>
    /// Applies debug switches sent with hello. An empty list returns before alreadySet is marked,
    /// so a later player's options can still apply. ApplyServerConfig locks options out entirely.
    /// An unknown value is logged and the remaining values still apply.
    /// </summary>
    public void OptionsAnalyser(int[] options)
    {
        if (options.Length == 0) return;

        if (ServerSettings.Instance.alreadySet) return;
        if (ServerSettings.Instance.optionsLocked)
        {
            Debug.LogWarning("[ServerGameManager] Hello-options ignored: server settings are locked by lobby config.");
            return;
        }

        foreach (int option in options)
        {

            switch (option)
            {
                case 1:
                    ServerSettings.Instance.withoutMoveLimit.Value = true;
                    Debug.Log("withoutMoveLimit option enabled");
                    break;
                case 3:
                    ServerSettings.Instance.FogOfWar.Value = false;
                    Debug.Log("disableFogOfWar option enabled");
                    break;
                case 4:
                    ServerSettings.Instance.UnitsFriendlyFire.Value = true;
                    Debug.Log("FriendlyFire option enabled");
                    break;
                case 5:
                    ServerSettings.Instance.timerMoveEnable.Value = false;
                    Debug.Log("DisableMoveTimer option enabled");
                    break;
                default:
                    Debug.LogWarning("Unknown option: " + option);
                    break;
            }


        }
        // Set after the loop, so the whole list from one hello is applied before any later list is
        // ignored.
        ServerSettings.Instance.alreadySet = true;

    }

    void OnNetworkTick()
    {
        // Outside execute mode, after the match ends or on a client, the counter is held at zero
        // so a new turn always starts from a clean count.
        if (!IsServer || GameFinished || !ExecuteMode.Value)
        {
            emptyTicks = 0;
            return;
        }

        // Через EmptyTicksBeforeStop тиков без активных задач считаем ход выполненным.
        if (taskRegistry.ActiveCount > 0)
        {
            emptyTicks = 0;
            return;
        }
        emptyTicks++;
        if (emptyTicks >= EmptyTicksBeforeStop)
        {
            emptyTicks = 0;
            StopExecuteMode();
        }
    }

    /// <summary>
    /// Every time the registry changes its duration estimate, the new value is republished so the
    /// clients' progress ring follows it.
    /// </summary>
    void OnTurnEstimateChanged()
    {
        PublishTurnProgress();
    }

    /// <summary>Публикует TurnProgressInfo для клиентов. forceStopped=true — ход показывается остановленным.</summary>
    void PublishTurnProgress(bool forceStopped = false)
    {
        if (!IsServer) return;
        // Start time and duration come from the task registry; running is false when the caller
        // forces a stop or execute mode is off.
        _turnProgress.Value = new TurnProgressInfo
        {
            startTime = taskRegistry.TurnStartTime,
            duration  = taskRegistry.EstimatedDuration,
            running   = !forceStopped && ExecuteMode.Value,
        };
    }

    // Ждём нужное время, чтобы клиент успел обработать сообщения
    private System.Collections.IEnumerator ExitAfterDelay(float delaySeconds)
    {
        Debug.Log("Выход из игры через " + delaySeconds + " секунд...");
        yield return new WaitForSeconds(delaySeconds);

        // Дожидаемся отправки итога в Nakama до выхода, но не навечно: если
        // сеть лежит, игра всё равно закрывается по таймауту.
        if (nakamaReportTask != null && !nakamaReportTask.IsCompleted)
        {
            float deadline = Time.realtimeSinceStartup + NakamaReportWaitSeconds;
            while (!nakamaReportTask.IsCompleted && Time.realtimeSinceStartup < deadline)
                yield return null;

            if (!nakamaReportTask.IsCompleted)
                Debug.LogWarning($"[ServerGameManager] Итог матча не отправлен в Nakama за {NakamaReportWaitSeconds} с — выходим без подтверждения.");
        }

        Application.Quit();
    }

    /// <summary>Матч завершён — ходы больше не принимаются.</summary>
    public bool GameFinished { get; private set; }
    /// <summary>
    /// Receives the winning team id; draws and abandoned matches both pass DrawTeamId.
    /// </summary>
    public static event System.Action<int> ServerGameFinished;

    /// <summary>
    /// Команда потеряла всех important-юнитов. Факт фиксируется,
    /// итог подводится в конце хода.
    /// </summary>
    public void RegisterTeamElimination(int eliminatedTeamId, int killerTeamId)
    {
        if (!IsServer || GameFinished) return;
        eliminatedTeams.Add(eliminatedTeamId);
        if (killerTeamId > 0 && killerTeamId != eliminatedTeamId)
            eliminationWinners.Add(killerTeamId);
        Debug.Log($"[ServerGameManager] Команда {eliminatedTeamId} осталась без important-юнитов (убийца: команда {killerTeamId}). Итог — в конце хода.");

        // Вне выполнения хода — подводим итог сразу.
        if (!ExecuteMode.Value)
            ResolveWinConditions();
    }

    /// <summary>
    /// Подводит итог матча по очкам и элиминациям.
    /// Вызывается из StopExecuteMode после AddPointsToTeams и из
    /// RegisterTeamElimination, когда ExecuteMode выключен.
    /// </summary>
    private void ResolveWinConditions()
    {
        // An already finished match only has its elimination records cleared, so they don't carry
        // over.
        if (GameFinished) { eliminatedTeams.Clear(); eliminationWinners.Clear(); return; }

        HashSet<int> scoreWinners = new HashSet<int>();
        foreach (KeyValuePair<int, int> pair in teamScores)
        {
            if (pair.Value >= ServerSettings.Instance.scoreWinCondition.Value)
                scoreWinners.Add(pair.Key);
        }

        HashSet<int> winners = new HashSet<int>(scoreWinners);
        foreach (int winnerId in eliminationWinners)
        {
            if (!eliminatedTeams.Contains(winnerId))
                winners.Add(winnerId);
        }

        bool anyElimination = eliminatedTeams.Count > 0;
        eliminatedTeams.Clear();
        eliminationWinners.Clear();

        if (winners.Count >= 2)
        {
            Debug.Log($"[ServerGameManager] Условие победы выполнили сразу несколько команд ({string.Join(", ", winners)}) — ничья.");
            GameFinish(DrawTeamId, EndReasonDraw);
        }
        else if (winners.Count == 1)
        {
            int teamId = winners.First();
            // Победил по очкам — так и пишем; иначе — элиминация
            GameFinish(teamId, scoreWinners.Contains(teamId) ? EndReasonScore : EndReasonElimination);
        }
        else if (anyElimination)
        {
            Debug.Log("[ServerGameManager] Взаимное уничтожение important-юнитов без набранных очков — ничья.");
            GameFinish(DrawTeamId, EndReasonDraw);
        }
    }

    /// <summary>
    /// Завершение матча: фиксирует итог, рассылает статистику клиентам
    /// и закрывает сервер с задержкой. winnerTeamId == <see cref="DrawTeamId"/> — ничья.
    /// </summary>
    public void GameFinish(int winnerTeamId, string endReason = null)
    {
        if (GameFinished)
        {
            Debug.LogWarning($"GameFinish({winnerTeamId}) called again — ignored, game already finished.");
            return;
        }
        if (winnerTeamId == DrawTeamId)
            Debug.Log("[ServerGameManager] GameFinish: ничья.");

        GameFinished = true;

        ServerGameFinished?.Invoke(winnerTeamId);

        // Матч окончен — fog of war больше не нужен
        ServerSettings.Instance.FogOfWar.Value = false;

        // Матч окончен — таймер хода больше не нужен.
        ServerSettings.Instance.timerMoveEnable.Value = false;

        StopPlayerMoveTimer();
        // Ход, прерванный концом матча (сдача), больше не исполняется и очков не начисляет.
        ExecuteMode.Value = false;
        if (executionTimeoutRoutine != null)
        {
            StopCoroutine(executionTimeoutRoutine);
            executionTimeoutRoutine = null;
        }
        taskRegistry.StopAll();
        PublishTurnProgress(forceStopped: true);

        MatchTimeline.CaptureTurn(CurrentTurnNumber.Value);

        // Причина по умолчанию — победа счетом (любой вызов без явной причины).
        if (string.IsNullOrEmpty(endReason))
            endReason = (winnerTeamId == DrawTeamId) ? EndReasonDraw : EndReasonScore;

        MatchRecorder.RecordGameFinish(winnerTeamId, endReason);

        UnitStatsRegistry.LogMatchSummary();

        // Итоговая статистика уходит клиентам до сообщения о конце игры.
        PushMatchStatsToClients("finished", endReason, winnerTeamId);

        // Отправляем RPC всем клиентам о завершении игры
        ClientManager.Instance.GameFinishedClientRpc(winnerTeamId);

        // Запускаем корутину для закрытия приложения с задержкой
        StartCoroutine(ExitAfterDelay(20)); // Задержка 20 секунд для показа результата
    }

    /// <summary>
    /// Шлём всем клиентам итоговую статистику матча,
    /// разбитую на чанки по 2000 символов.
    /// </summary>
    private void PushMatchStatsToClients(string status, string endReason, int winnerTeamId)
    {
        if (!IsServer || ClientManager.Instance == null) return;

        try
        {
            MatchStatsResponse stats = MatchStatsBuilder.Build(status, endReason, winnerTeamId);
            if (stats == null) return;

            string json = JsonUtility.ToJson(stats);
            int chunkSize = 2000;
            int chunkCount = Mathf.Max(1, (json.Length + chunkSize - 1) / chunkSize);
            Debug.Log("[ServerGameManager] снимок статистики матча клиентам: " + $"{json.Length} символов, {chunkCount} часть(ей).");
            for (int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
            {
                int offset = chunkIndex * chunkSize;
                int length = Mathf.Min(chunkSize, json.Length - offset);
                ClientManager.Instance.PushMatchStatsClientRpc(json.Substring(offset, length), chunkIndex, chunkCount, default);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[ServerGameManager] снимок статистики матча не отправлен: " + ex);
        }
    }

    /// <summary>
    /// Проверяет, остался ли в матче хоть один подключённый игрок, не являющийся AI.
    /// </summary>
    public bool HasConnectedPlayers()
    {
        if (ServerSettings.Instance.LocalMode) return true;

        bool anyTracked = false;
        foreach (PlayerInfo info in playersList.Values)
        {
            if (info == null || info.IsAI) continue;
            anyTracked = true;
            if (info.IsConnected) return true;
        }
        // Нет отслеживаемых игроков — матч не «брошен».
        return !anyTracked;
    }

    /// <summary>Все отключились в живом матче — ждём реконнекта до таймаута или возврата игрока.</summary>
    void StartAbandonTimer()
    {
        // Does nothing once the match is over or while a countdown already runs;
        // HelloMessageServerRpc cancels the countdown through StopAbandonTimer.
        if (GameFinished || abandonRoutine != null) return;
        Debug.LogWarning($"[ServerGameManager] Все игроки отключились. Ждём реконнекта {abandonedMatchTimeout} с, затем матч завершается как брошенный.");
        abandonRoutine = StartCoroutine(AbandonMatchAfterDelay(abandonedMatchTimeout));
    }

    /// <summary>Вернулся хоть один игрок — матч не брошен, таймер снимается.</summary>
    void StopAbandonTimer()
    {
        if (abandonRoutine == null) return;
        StopCoroutine(abandonRoutine);
        abandonRoutine = null;
        Debug.Log("[ServerGameManager] Игрок вернулся — таймер брошенного матча снят.");
    }

    IEnumerator AbandonMatchAfterDelay(float delaySeconds)
    {
        yield return new WaitForSeconds(delaySeconds);
        // The handle is cleared before the check, so a later disconnect can start a fresh
        // countdown.
        abandonRoutine = null;

        // Checked again after the wait: the match may have ended, or a player may have come back
        // in the meantime.
        if (GameFinished || HasConnectedPlayers()) yield break;
        AbandonMatch("all_players_disconnected");
    }

    /// <summary>
    /// Матч закончен без победителя: команды юнитов останавливаются,
    /// abort записывается в журнал, клиентам уходит статистика, сервер закрывается.
    /// </summary>
    public void AbandonMatch(string reason)
    {
        if (GameFinished) return;

        Debug.LogWarning($"[ServerGameManager] Матч брошен ({reason}) — завершаем без победителя.");
        GameFinished = true;

        ServerGameFinished?.Invoke(DrawTeamId);
        ExecuteMode.Value = false;
        StopPlayerMoveTimer();
        if (executionTimeoutRoutine != null)
        {
            StopCoroutine(executionTimeoutRoutine);
            executionTimeoutRoutine = null;
        }
        foreach (UnitData unit in new List<UnitData>(AllUnitsInGame))
        {
            try { unit.ForceStopCommand(); }
            catch (Exception ex) { Debug.LogError($"ForceStopCommand (abandon) failed for unit {unit.name}: {ex}"); }
        }
        taskRegistry.StopAll();
        PublishTurnProgress(forceStopped: true);

        MatchTimeline.CaptureTurn(CurrentTurnNumber.Value);
        MatchRecorder.RecordMatchAbandoned(reason);
        UnitStatsRegistry.LogMatchSummary();

        PushMatchStatsToClients(EndReasonAborted, EndReasonAborted, -1);

        StartCoroutine(ExitAfterDelay(5));
    }

    /// <summary>
    /// Takes the sender from the RPC params and ignores the request after the match ends, outside
    /// GameStartedStage, from an unknown client, or when the player has already surrendered.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void SurrenderServerRpc(ServerRpcParams rpcParams = default)
    {
        ulong clientId = rpcParams.Receive.SenderClientId;
        if (ServerSettings.Instance.LocalMode)
        {
            // локально отправитель найдётся по ID
            PlayerInfo localInfo = getPlayerInfoByClientID(clientId);
            if (localInfo != null) clientId = localInfo.ClientId;
        }

        if (GameFinished)
        {
            Debug.LogWarning("[ServerGameManager] SurrenderServerRpc после конца игры — игнорируем.");
            return;
        }

        string stageNow = ServerStageManager.GetCurrentStage();
        if (stageNow != "GameStartedStage")
        {
            Debug.LogWarning($"[ServerGameManager] SurrenderServerRpc от клиента {clientId} на стадии '{stageNow}' — игнорируем, игра ещё не началась.");
            return;
        }

        if (!playersList.TryGetValue(clientId, out PlayerInfo player))
        {
            Debug.LogWarning($"[ServerGameManager] SurrenderServerRpc от незарегистрированного клиента {clientId} — игнорируем.");
            return;
        }

        if (player.Surrendered)
        {
            Debug.LogWarning("[ServerGameManager] Игрок '" + player.Name + "' уже сдался — повтор игнорируем.");
            return;
        }

        SurrenderPlayer(player);
    }

    /// <summary>
    /// Marks the player surrendered at the current turn and withdraws their living units, leaving
    /// capture points on the field. It tells clients and counts the player's move as submitted. If
    /// the surrender decides the match it stops there; otherwise, outside execution, it checks
    /// whether this was the last move being waited on.
    /// </summary>
    public void SurrenderPlayer(PlayerInfo player)
    {
        if (!IsServer || GameFinished || player == null || player.Surrendered) return;

        player.Surrendered = true;
        player.SurrenderedAtTurn = CurrentTurnNumber.Value;
        player.status = PlayerInfo.PlayerStatus.Done;
        Debug.LogWarning($"[ServerGameManager] Игрок '{player.Name}' (team {player.TeamId}) сдался на ходу {player.SurrenderedAtTurn}.");
        MatchRecorder.RecordPlayerSurrendered(player);

        // Уводим с поля все живые юниты сдавшегося, кроме точек захвата.
        int withdrawnCount = 0;
        foreach (UnitData unit in new List<UnitData>(AllUnitsInGame))
        {
            if (unit == null || unit.isDead()) continue;
            PlayerInfo owner = unit.getPlayerInfo();
            // Ownership is matched by global id, so units stay linked to the player even after a
            // reconnect with a new client id.
            if (owner == null || owner.PlayerGlobalId != player.PlayerGlobalId || unit is IsCapturable) continue;
            try
            {
                unit.WithdrawFromBattle();
                withdrawnCount++;
            }
            catch (Exception ex)
            {
                Debug.LogError($"WithdrawFromBattle failed for unit {unit.name}: {ex}");
            }
        }
        Debug.Log($"[ServerGameManager] Сдача: с поля уведено {withdrawnCount} юнитов игрока '{player.Name}'.");

        GameLogger.GameLogEventDto logEvent = GameLogger.Create("player_surrendered", player.Name + " has left the battlefield", "#F0A070FF");
        logEvent.actorTeamId = player.TeamId;
        logEvent.actorPlayerGlobalId = player.PlayerGlobalId ?? "";
        logEvent.actorPlayerName = player.Name ?? "";
        if (ClientManager.Instance != null)
        {
            ClientManager.Instance.PublishGameLogEvent(logEvent, default);
            ClientManager.Instance.PlayerSurrenderedClientRpc(player.PlayerGlobalId ?? "");
        }

        // Ход сдавшегося считаем сданным.
        if (playerMoves.ContainsKey(player.ClientId))
            playerMoves[player.ClientId] = true;

        // When the surrender ends the match, GameFinish has already run, so no move check is
        // needed.
        if (ResolveSurrenderOutcome()) return;

        if (!ExecuteMode.Value)
            CheckAllPlayersMadeMove();
    }

    /// <summary>
    /// Если в матче осталась одна несдавшаяся команда — она побеждает,
    /// если не осталось ни одной — ничья. Возвращает true, когда матч завершён.
    /// </summary>
    private bool ResolveSurrenderOutcome()
    {
        HashSet<string> surrenderedIds = new HashSet<string>();
        foreach (PlayerInfo info in playersList.Values)
        {
            if (info != null && info.Surrendered && !string.IsNullOrEmpty(info.PlayerGlobalId))
                surrenderedIds.Add(info.PlayerGlobalId);
        }

        HashSet<int> activeTeams = new HashSet<int>();
        foreach (ExpectedPlayerSlot slot in expectedPlayers)
        {
            if (slot == null || slot.TeamId <= 0) continue;
            if (string.IsNullOrEmpty(slot.PlayerGlobalId) || !surrenderedIds.Contains(slot.PlayerGlobalId))
                activeTeams.Add(slot.TeamId);
        }

        if (activeTeams.Count > 1) return false;

        if (activeTeams.Count == 1)
        {
            int winnerTeamId = activeTeams.First();
            Debug.Log($"[ServerGameManager] Все соперники команды {winnerTeamId} сдались — победа по сдаче.");
            GameFinish(winnerTeamId, EndReasonSurrender);
        }
        else
        {
            Debug.Log("[ServerGameManager] Сдались все — ничья.");
            GameFinish(DrawTeamId, EndReasonDraw);
        }
        return true;
    }

    #endregion


    /// <summary>
    /// Ends the turn in this order: execute mode off and progress published, watchdog stopped,
    /// points added, turn captured, win conditions settled. If the match is not over, unit commands
    /// are force-stopped and the registry, deactivated marks and buffered commands are cleared.
    /// OnTurnEnd fires, the turn number goes up, and the move timer restarts.
    /// </summary>
    public void StopExecuteMode()
    {
        ExecuteMode.Value = false;
        PublishTurnProgress();
        if (executionTimeoutRoutine != null)
            StopCoroutine(executionTimeoutRoutine);

        AddPointsToTeams(); // начисляем очки командам

        MatchTimeline.CaptureTurn(CurrentTurnNumber.Value);

        // Итог матча подводится в конце хода.
        ResolveWinConditions();
        // GameFinish has already stopped the tasks and timers, so the per-turn cleanup and the
        // turn increment are skipped.
        if (GameFinished) return;

        foreach (UnitData unit in new List<UnitData>(AllUnitsInGame))
        {
            try
            {
                unit.ForceStopCommand();
            }
            catch (Exception ex)
            {
                Debug.LogError($"ForceStopCommand failed for unit {unit.name}: {ex}");
            }
        }
        taskRegistry.StopAll();

        UnitData.ClearAllDeactivated();
        playerCommands.Clear();

        OnTurnEnd?.Invoke();
        CurrentTurnNumber.Value += 1;
        MatchRecorder.RecordTurnEnd();
        StartPlayerMoveTimer();
    }

    /// <summary>
    /// Each capture point with a positive team id scores for that team unless it was deactivated
    /// this turn (only recorded) or an enemy blocks it (only logged). Example: team 2 has 4 points
    /// and holds points worth 3 and 5; it ends with 12. OnTeamsScoreChanges fires twice (7, then
    /// 12), while the record and the client RPC run once with total 12 and gain 8.
    /// </summary>
    public void AddPointsToTeams()
    {

        List<IsCapturable> allCapturables = UnityEngine.Object.FindObjectsByType<IsCapturable>(FindObjectsSortMode.None).ToList();
        Dictionary<int, int> scoresThisTurn = new Dictionary<int, int>();
        foreach (IsCapturable capturable in allCapturables)
        {
            int teamId = capturable.getPlayerTeam();
            if (teamId > 0 ) 
            { 
                if (capturable.IsDeactivated)
                {
                    Debug.Log($"{capturable.unitName}: очки команде {teamId} не начислены — точка деактивирована в этом ходу");
                    string eventTag = "control_point_score_deactivated";
                    Dictionary<string, object> data = new Dictionary<string, object>
                    {
                        { "unit", MatchSnapshot.UnitRef(capturable) },
                        { "team", teamId },
                        { "amount", capturable.scoreAddToOwner }
                    };
                    MatchRecorder.RecordEvent(eventTag, data);
                }
                else if (capturable.IsScoreBlockedByEnemy())
                {
                    Debug.Log($"{capturable.unitName}: очки команде {teamId} не начислены — в зоне захвата юнит соперника");
                    capturable.PublishScoreBlockedLog();
                }
                else
                {
                    int scoreToAdd = capturable.scoreAddToOwner;
                    if (!teamScores.ContainsKey(teamId))
                        teamScores.Add(teamId, 0);
                    teamScores[teamId] += scoreToAdd;
                    if (!scoresThisTurn.ContainsKey(teamId))
                        scoresThisTurn.Add(teamId, scoreToAdd);
                    else
                        scoresThisTurn[teamId] += scoreToAdd;

                    OnTeamsScoreChanges?.Invoke(teamId, teamScores[teamId]);
                }
            }
        }
        // Runs once per team that gained points this turn; teams with no gain get no update.
        foreach (int teamId in scoresThisTurn.Keys)
        {
            MatchRecorder.RecordScore(teamId, teamScores[teamId], scoresThisTurn[teamId]);
            ClientManager.Instance.TeamScoreUpdateClientRpc(teamId, teamScores[teamId], scoresThisTurn[teamId]);
        }
    }

    /// <summary>
    /// Does nothing when the move timer is disabled, and only warns when a timer is already
    /// running, so the countdown in progress is not reset.
    /// </summary>
    public void StartPlayerMoveTimer()
    {
        if (!ServerSettings.Instance.timerMoveEnable.Value) return;
        if (playerMoveTimerRoutine != null)
        {
            Debug.LogWarning("StartPlayerMoveTimer was called while timer is already running.");
            return;
        }
        moveTimer.Value = ServerSettings.Instance.timeForMove.Value;
        playerMoveTimerRoutine = StartCoroutine(MoveTimerCoroutine());
    }

    /// <summary>
    /// Safe to call when no timer runs; clearing the handle lets StartPlayerMoveTimer start a new
    /// one.
    /// </summary>
    private void StopPlayerMoveTimer()
    {
        if (playerMoveTimerRoutine == null)
        {
            return;
        }
        StopCoroutine(playerMoveTimerRoutine);
        playerMoveTimerRoutine = null;
    }


    #region Calculation

    /// <summary>Приём хода игрока по сети; проверка и запись выполняются в AcceptPlayerMove.</summary>
    [ServerRpc(RequireOwnership = false)]
    public void MakeMoveServerRpc(string jsonCommands, ServerRpcParams rpcParams=default)
    {
        ulong clientId = rpcParams.Receive.SenderClientId;
        if (ServerSettings.Instance.LocalMode)
        {
            // локально отправитель найдётся по ID
            PlayerInfo playerInfo = getPlayerInfoByClientID(clientId);  
            if (playerInfo!=null) clientId = playerInfo.ClientId;
        }
        AcceptPlayerMove(clientId, jsonCommands);
        
    }

    /// <summary>
    /// The move is refused after the match ends, outside GameStartedStage, during execution, from a
    /// client with no move entry, or when it was already submitted. It is parsed before being
    /// marked as submitted. Each command is then checked, recorded with the verdict, and buffered
    /// only when accepted.
    /// </summary>
    public void AcceptPlayerMove(ulong senderClientId, string jsonCommands)
    {
        if (!IsServer) return;

        if (GameFinished)
        {
            Debug.LogWarning("Received MakeMoveServerRpc after game finish. Ignoring commands.");
            return;
        }

        // ── Ход принимается только на стадии GameStartedStage. ──────────
        string stageNow = ServerStageManager.GetCurrentStage();
        if (stageNow != "GameStartedStage")
        {
            Debug.LogWarning($"Received MakeMoveServerRpc from client {senderClientId} on stage '{stageNow}' — ignored.");
            return;
        }

        if (ExecuteMode.Value)
        {
            Debug.LogWarning("Received MakeMoveServerRpc while in ExecuteMode. Ignoring commands.");
            return;
        }

        if (!playerMoves.ContainsKey(senderClientId))
        {
            Debug.LogWarning($"MakeMoveServerRpc from unregistered client {senderClientId} — ignored.");
            return;
        }

        if (playerMoves[senderClientId])
        {
            Debug.LogWarning($"Player {senderClientId} already submitted commands this turn. Ignoring duplicate.");
            return;
        }

        // Пустая строка — ход без команд.
        bool noCommands = string.IsNullOrEmpty(jsonCommands);
        List<NetworkCommand> commands = null;
        // ── Разбор до записи хода: битый JSON не помечает ход сданным.
        if (!noCommands)
        {
            Debug.Log("serverReceivedCommands: " + jsonCommands);
            try
            {
                // If parsing yields no list (null result or null field), commands stays null and
                // the move is recorded as empty instead of rejected.
                commands = JsonUtility.FromJson<NetworkCommandList>(jsonCommands)?.commands;
            }
            catch (Exception ex)
            {
                Debug.LogError($"MakeMoveServerRpc: не удалось разобрать команды от клиента {senderClientId}: {ex.Message}");
                return;
            }
        }

        // Marked only after a successful parse, so a malformed payload leaves the player free to
        // resubmit this turn.
        playerMoves[senderClientId] = true;

        PlayerInfo senderInfo = getPlayerInfoByClientID(senderClientId);
        MatchRecorder.RecordPlayerSubmitted(senderInfo, noCommands || commands == null || commands.Count == 0);
        if (!noCommands && commands != null && commands.Count > 0)
        {
            // Каждая пришедшая команда — в журнал целиком, с решением сервера.
            int costSum = 0;
            foreach (NetworkCommand cmd in commands)
            {
                bool accepted = ValidateCommand(cmd, senderClientId, ref costSum, out string rejectReason);
                MatchRecorder.RecordSubmittedCommand(senderInfo, cmd, accepted, rejectReason);
                if (accepted)
                    playerCommands.Add(cmd);
            }
        }

        // Runs after every accepted submission, so the last player to submit starts the turn.
        CheckAllPlayersMadeMove();


    }

    /// <summary>Пересылает план хода игрока его союзникам по команде.</summary>
    [ServerRpc(RequireOwnership = false)]
    public void PlanPreviewServerRpc(string jsonCommands, ServerRpcParams rpcParams = default)
    {
        ulong clientId = rpcParams.Receive.SenderClientId;
        if (ServerSettings.Instance.LocalMode)
        {
            // локально отправитель найдётся по ID
            PlayerInfo localInfo = getPlayerInfoByClientID(clientId);
            if (localInfo != null) clientId = localInfo.ClientId;
        }

        if (GameFinished || ExecuteMode.Value) return;
        if (ServerStageManager.GetCurrentStage() != "GameStartedStage") return;
        if (ClientManager.Instance == null) return;
        if (!playersList.TryGetValue(clientId, out PlayerInfo sender) || sender == null) return;
        if (sender.TeamId <= 0) return;

        List<ulong> allyClientIds = new List<ulong>();
        foreach (PlayerInfo player in playersList.Values)
        {
            if (player != null && player.IsConnected && !player.Surrendered && player.TeamId == sender.TeamId && player.ClientId != clientId)
                allyClientIds.Add(player.ClientId);
        }
        if (allyClientIds.Count == 0) return;

        ClientRpcParams allyParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = allyClientIds.ToArray() } };
        ClientManager.Instance.AllyPlanPreviewClientRpc(sender.PlayerGlobalId, jsonCommands, allyParams);
    }

    /// <summary>
    /// Проверка команды клиента: юнит существует, жив и принадлежит отправителю,
    /// команда есть у юнита и не на кулдауне, путь по сетке корректен,
    /// суммарная стоимость хода в пределах лимита.
    /// </summary>
    private bool ValidateCommand(NetworkCommand command, ulong senderClientId, ref int spentCost, out string reason)
    {
        reason = null;
        if (command == null)
        {
            reason = "null_command";
            return false;
        }

        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(command.UnitNetworkId, out NetworkObject unitObject) || unitObject == null)
        {
            reason = "unit_not_found";
            Debug.LogWarning($"[Validate] клиент {senderClientId}: юнит {command.UnitNetworkId} не найден — команда отклонена");
            return false;
        }

        UnitData unit = unitObject.GetComponent<UnitData>();
        if (unit == null || unit.isDead())
        {
            reason = "unit_dead_or_not_unit";
            Debug.LogWarning($"[Validate] клиент {senderClientId}: объект {command.UnitNetworkId} не юнит или мёртв — команда отклонена");
            return false;
        }

        PlayerInfo sender = getPlayerInfoByClientID(senderClientId);
        if (sender == null)
        {
            reason = "sender_unknown";
            return false;
        }

        if (!string.Equals(unit.getPlayerOwner(), sender.PlayerGlobalId, StringComparison.Ordinal))
        {
            reason = "not_owner";
            Debug.LogWarning($"[Validate] клиент {senderClientId} прислал команду ЧУЖОМУ юниту '{unit.unitName}' — отклонено");
            return false;
        }

        Type commandType = CommandItem.ResolveCommandType(command.CommandType);
        if (commandType == null)
        {
            reason = "unknown_command_type";
            Debug.LogWarning($"[Validate] клиент {senderClientId}: неизвестный тип команды '{command.CommandType}' — отклонено");
            return false;
        }

        UnitCommand unitCommand = CommandItem.FindCommandComponent(unit, commandType);
        if (unitCommand == null)
        {
            reason = "command_not_on_unit";
            Debug.LogWarning($"[Validate] клиент {senderClientId}: у юнита '{unit.unitName}' нет команды {commandType.Name} — отклонено");
            return false;
        }

        if (unitCommand.getCurrentCooldown() > 0)
        {
            reason = "cooldown";
            Debug.LogWarning($"[Validate] клиент {senderClientId}: команда {commandType.Name} юнита '{unit.unitName}' на кулдауне — отклонено");
            return false;
        }

        // Every listed coordinate must exist on the grid; one missing cell rejects the whole
        // command.
        List<HexCellRuntime> path = new List<HexCellRuntime>();
        if (command.way != null)
        {
            foreach (Vector2Int coordinates in command.way)
            {
                HexCellRuntime cell = HexGridManagerRuntime.Instance.GetHexCell(coordinates);
                if (cell == null)
                {
                    reason = "cell_not_on_grid";
                    Debug.LogWarning($"[Validate] клиент {senderClientId}: в пути указана несуществующая клетка {coordinates} — команда отклонена");
                    return false;
                }
                path.Add(cell);
            }
        }

        // With no move limit, the cost is neither computed nor added, so spentCost stays at zero
        // for the whole submission.
        if (!ServerSettings.Instance.withoutMoveLimit.Value)
        {
            // A target coordinate not on the grid gives a null target cell, which is passed to
            // CalculateCost as is.
            HexCellRuntime targetCell = command.HaveTarget ? HexGridManagerRuntime.Instance.GetHexCell(command.TargetCoordinates) : null;
            int cost = unitCommand.CalculateCost(path, targetCell);
            if (spentCost + cost > ServerSettings.Instance.maxCostPerMove.Value)
            {
                reason = "cost_limit";
                Debug.LogWarning($"[Validate] клиент {senderClientId}: превышен лимит стоимости хода ({spentCost} + {cost} > {ServerSettings.Instance.maxCostPerMove.Value}) — команда отклонена");
                return false;
            }
            spentCost += cost;
        }

        // Only Move and LeaveContainer with at least two cells are checked. Each consecutive pair
        // must be connected and the step's destination must pass isOK. Example: the path a, b, c
        // checks a to b and then b to c. The earlier loop already proved every cell exists.
        if ((unitCommand is Move || unitCommand is LeaveContainer) && command.way != null && command.way.Count > 1)
        {
            for (int i = 1; i < command.way.Count; i++)
            {
                HexCellRuntime fromCell = HexGridManagerRuntime.Instance.GetHexCell(command.way[i - 1]);
                HexCellRuntime toCell = HexGridManagerRuntime.Instance.GetHexCell(command.way[i]);
                if (!toCell.isOK() || !HexGridManagerRuntime.Instance.haveWay(fromCell, toCell))
                {
                    reason = "path_not_walkable";
                    Debug.LogWarning($"[Validate] клиент {senderClientId}: путь юнита '{unit.unitName}' содержит непроходимый/несоседний переход {fromCell.OffsetCoordinates} → {toCell.OffsetCoordinates} — команда отклонена");
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns without acting while nobody is connected. In local mode only the local player's
    /// entries are checked, and an entry with no move record doesn't block. Otherwise every entry
    /// must be true, so an empty dictionary also passes.
    /// </summary>
    private void CheckAllPlayersMadeMove()
    {
        if (!HasConnectedPlayers())
        {
            Debug.Log("[ServerGameManager] Подключённых игроков нет — обработку хода не запускаем.");
            return;
        }

        if (!ServerSettings.Instance.LocalMode)
        {
            foreach (KeyValuePair<ulong, bool> move in playerMoves)
            {
                if (!move.Value) return;
            }
        }
        else
        {
            // Локально ждём только ход своего игрока.
            foreach (KeyValuePair<ulong, PlayerInfo> pair in playersList)
            {
                PlayerInfo player = pair.Value;
                if (player == null || player.PlayerGlobalId != ClientManager.InfoAboutMe.PlayerGlobalId) continue;
                if (playerMoves.TryGetValue(pair.Key, out bool moved) && !moved) return;
            }
        }

        Debug.Log("All players have made their move. Processing actions...");
        ProcessPlayerMoves("all_players_submitted");
    }

    /// <summary>
    /// Starts the turn: stops the move timer, records the start reason and sets execute mode on. It
    /// opens the registry's turn at the current server time, publishes progress, resets unit flags
    /// and charges, and restarts the watchdog before any command starts.
    /// </summary>
    public void ProcessPlayerMoves(string startReason = "all_players_submitted")
    {
        // Called by CheckAllPlayersMadeMove and by the move timer; either way a finished match or
        // a wrong stage stops it here.
        if (GameFinished) return;

        string stageNow = ServerStageManager.GetCurrentStage();
        if (stageNow != "GameStartedStage")
        {
            Debug.LogWarning("[ServerGameManager] ProcessPlayerMoves на стадии '" + stageNow + "' — игнорируем, игра ещё не началась.");
            return;
        }

        StopPlayerMoveTimer();
        MatchRecorder.RecordExecuteStart(startReason);
        ExecuteMode.Value = true;
        emptyTicks = 0;
        taskRegistry.BeginTurn(ServerNow());
        PublishTurnProgress();

        foreach (UnitData unit in AllUnitsInGame)
        {
            unit.unitMadeMoveThisTurn = false;
            unit.ResetChargesForTurn();
        }

        if (executionTimeoutRoutine != null)
            StopCoroutine(executionTimeoutRoutine);
        executionTimeoutRoutine = StartCoroutine(ExecutionTimeout(watchdogTimeout));

        OnTurnStart?.Invoke();

        // Команды, оставшиеся у юнитов с прошлого хода.
        HashSet<ulong> carriedOverUnits = new HashSet<ulong>();
        foreach (UnitData unit in AllUnitsInGame)
        {
            if (unit.commandItem != null)
            {
                playerCommands.Add(unit.commandItem.ToNetworkCommand(unit.NetworkObjectId));
                carriedOverUnits.Add(unit.NetworkObjectId);
            }
        }

        if (playerCommands == null || playerCommands.Count == 0)
            Console.WriteLine("no any unit with command");

        // Built from the full list, carried-over entries included, so default guarding goes only
        // to units with nothing scheduled.
        AssignDefaultGuardCommands(new HashSet<ulong>(playerCommands.Select(c => c.UnitNetworkId)));

        HashSet<ulong> startedUnits = new HashSet<ulong>();
        foreach (NetworkCommand command in playerCommands)
        {
            // HashSet.Add returns false for a unit already started this turn, so a unit runs at
            // most one command per turn.
            if (!startedUnits.Add(command.UnitNetworkId))
            {
                Debug.LogWarning("Duplicate command for unit " + command.UnitNetworkId + " — skipped.");
                continue;
            }
            // A failure for one unit is logged and the remaining units still start.
            try
            {
                UnitData unit = CommandItem.GetUnitDataFromNetworkCommand(command);
                if (unit == null)
                {
                    Debug.LogError("Can not find UnitData for ObjNetwID: " + command.UnitNetworkId);
                    continue;
                }
                if (unit.commandItem != null && carriedOverUnits.Contains(command.UnitNetworkId))
                    unit.commandItem.source = "carried_over";
                unit.StartCommandExecution(true, null);
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to start command for unit " + command.UnitNetworkId + ": " + ex);
            }
        }
        playerCommands.Clear();

        foreach (UnitData unit in AllUnitsInGame)
            unit.PublishChargesPreview();

        // Новый ход: отключившиеся и сдавшиеся считаются уже сдавшими ход.
        foreach (ulong clientId in playerMoves.Keys.ToList())
        {
            playerMoves[clientId] = playersList.TryGetValue(clientId, out PlayerInfo player) && (!player.IsConnected || player.Surrendered);
        }
    }

    /// <summary>Юнитам без команды, у которых Guard включён по умолчанию, назначается охрана.</summary>
    private void AssignDefaultGuardCommands(HashSet<ulong> scheduledUnits)
    {
        foreach (UnitData unit in new List<UnitData>(AllUnitsInGame))
        {
            if (unit == null || unit.isDead() || unit.DisfunctionalUnit || unit.commandItem != null || scheduledUnits.Contains(unit.NetworkObjectId)) continue;

            Guard guard = unit.GetComponent<Guard>();
            if (guard == null || !guard.ByDefaultEnabled || !guard.canExecute.Value || unit.unitTags.Contains("Guarding")) continue;

            try
            {
                unit.commandItem = new CommandItem { CommandType = guard, HaveTarget = false, Cost = 0, source = "auto_guard" };
                unit.StartCommandExecution(false, null);
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to auto-assign Guard for unit " + unit.unitName + ": " + ex);
            }
        }
    }

    /// <summary>
    /// Runs for every unit move. Each other living, functional defender tagged Guarding, holding a
    /// usable AttackSimple and not already attacking, scans for enemies within its step range. It
    /// attacks the first enemy that is important to win, not a capture point, not on team 0, and
    /// visible to the defender's player. A move with no previous cell triggers nothing.
    /// </summary>
    public void OnUnitChangeCell(UnitData unit, HexCellRuntime prevCell)
    {
       
        if (!prevCell) return;
        

        List<UnitData> allUnits = new List<UnitData>(AllUnitsInGame);

        foreach (UnitData defenderUnit in allUnits)
        {
            if (defenderUnit == null || defenderUnit == unit) continue;
            if (defenderUnit.isDead()) continue;
            if (defenderUnit.DisfunctionalUnit) continue;
            if (defenderUnit.HasRunningTaskOf<AttackSimple>()) continue;
            if (!defenderUnit.unitTags.Contains("Guarding")) continue;

            AttackSimple attackSimple = defenderUnit.GetComponent<AttackSimple>();
            if (attackSimple == null) continue; //если не этот тип атаки, то пропускаем

            if (!attackSimple.canExecute.Value) continue;

            foreach (UnitData enemyUnit in GameMapController.GetEnemyUnitsAtVisibleDistance(defenderUnit.location, attackSimple.MaxDistanceForStep, defenderUnit.getPlayerTeam()))
            {
                if (enemyUnit.getPlayerTeam() == 0) continue;
                if (!enemyUnit.isImportantToWin) continue;
                // Точки захвата охрана не атакует.
                if (enemyUnit is IsCapturable) continue;

                if (!enemyUnit.location.isVisibleForPlayer(defenderUnit.getPlayerInfo())) continue;

                OptionClass reactOption = new OptionClass
                {
                    passiveMode = true,
                    isTrack     = true
                };
                // Registered as an active task, so the tick watchdog keeps the turn open until the
                // reaction attack ends.
                defenderUnit.RunTask(attackSimple, attackSimple.Execute(null, reactOption), TaskKind.Active, null, "guard_reaction", attackSimple.EstimateDuration(null, reactOption));
                // Охрана срабатывает один раз.
                defenderUnit.unitTags.Remove("Guarding");
                // The Guarding tag was just removed, so this defender can't react again until the
                // tag is set once more.
                break; //атакуем только одного юнита
            }
        }
    }

    #endregion

    #region Game 

    public static bool isExecuteMode()
    {
        return ExecuteMode.Value;
    }

    /// <summary>
    /// Fires once, maxTime seconds after the turn starts. If execute mode is still on, every unit
    /// with active tasks is force-stopped and the registry cleared before StopExecuteMode scores
    /// and advances the turn. A turn that ended normally has stopped this coroutine, or left
    /// execute mode off, so it does nothing.
    /// </summary>
    private IEnumerator ExecutionTimeout(float maxTime)
    {
        yield return new WaitForSeconds(maxTime);
        if (ExecuteMode.Value)
        {
            Debug.LogWarning("Время выполнения команд превысило лимит! Сбрасываем ExecuteMode.");
            MatchRecorder.RecordExecutionTimeout();
            foreach (UnitTask activeTask in new List<UnitTask>(taskRegistry.ActiveTasks()))
                Debug.LogWarning("Force stop command by timeout: " + activeTask);

            foreach (UnitData unit in new List<UnitData>(AllUnitsInGame))
            {
                if (unit.activeTasks.Count > 0)
                {
                    try
                    {
                        unit.ForceStopAllTasks();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"ForceStopAllTasks (timeout) failed for unit {unit.name}: {ex}");
                    }
                }
            }
            taskRegistry.StopAll();

            StopExecuteMode();
        }
    }


    /// <summary>
    /// Counts down one second at a time and quits early once execution starts. Example with
    /// timeForMove 60: 60 one-second waits reach zero, then the 2-second grace follows, so the turn
    /// is forced about 62 seconds after the timer started.
    /// </summary>
    IEnumerator MoveTimerCoroutine()
    {
        while (moveTimer.Value > 0)
        {
            yield return new WaitForSeconds(1);
            if (ExecuteMode.Value)
            {
                playerMoveTimerRoutine = null;
                yield break;
            }
            moveTimer.Value -= 1;
        }
        // Короткая пауза для ходов, пришедших в последний момент.
        yield return new WaitForSeconds(lateSubmitGraceSeconds);

        if (ExecuteMode.Value || GameFinished)
        {
            playerMoveTimerRoutine = null;
            yield break;
        }
        // Подключённых игроков нет — ход не обрабатываем, ждём реконнекта.
        if (!HasConnectedPlayers())
        {
            Debug.Log("[Server] Таймер завершён, но подключённых игроков нет — ход пропускаем.");
            playerMoveTimerRoutine = null;
            // The handle was cleared first, so the restart is not refused as already running; the
            // countdown repeats until a player returns or the match ends.
            StartPlayerMoveTimer();  // перезапускаем таймер
            yield break;
        }

        Debug.Log("[Server] Таймер завершён. Принудительно запускаем обработку ходов");
        playerMoveTimerRoutine = null;
        // Forces the turn even if some players never submitted; their entries stay false until
        // ProcessPlayerMoves recomputes them.
        ProcessPlayerMoves("move_timer");

    }

    #endregion

    public static string[] PlayerColorNames => PlayerColorPalette.Names;

    public static int ColorNameToId(string colorName)
    {
        return PlayerColorPalette.NameToId(colorName);
    }

    /// <summary>
    /// Replaces all slots and sets maxPlayers to their count. A null or empty list is ignored and
    /// keeps the previous slots. When ApplyServerConfig is also used, whichever call runs last
    /// decides maxPlayers.
    /// </summary>
    public void PrepareExpectedPlayers(List<ExpectedPlayerSlot> slots)
    {
        if (slots == null || slots.Count == 0)
        {
            Debug.LogWarning("[ServerGameManager] PrepareExpectedPlayers called with empty slots list.");
            return;
        }

        expectedPlayers.Clear();
        expectedPlayers.AddRange(slots);
        ServerSettings.Instance.maxPlayers.Value = slots.Count;

        Debug.Log($"[ServerGameManager] Prepared {slots.Count} expected player slot(s):");
        foreach (ExpectedPlayerSlot slot in slots)
        {
            Debug.Log("  slot: id='" + slot.PlayerGlobalId + "' name='" + slot.PlayerName + "' " +
                      $"team={slot.TeamId} color={slot.ColorId}" + "(" + PlayerColorPalette.IdToName(slot.ColorId) + ") " +
                      $"spawnIdx={slot.SpawnIndex}");
        }
    }

    public void ApplyServerConfig(ServerGameConfig config)
    {
        if (config == null)
        {
            Debug.LogWarning("[ServerGameManager] ApplyServerConfig called with null config — skipped.");
            return;
        }

        // MapId is preferred, and MapName is used when MapId is blank; both blank only logs an
        // error and the settings are still written.
        string mapId = !string.IsNullOrWhiteSpace(config.MapId) ? config.MapId : config.MapName;
        if (string.IsNullOrWhiteSpace(mapId))
            Debug.LogError("[ServerGameManager] ApplyServerConfig: карта не задана (MapId и MapName пустые) — загрузка карты упадёт.");

        ServerSettings.Instance.mapName.Value = config.MapName;
        ServerSettings.Instance.mapId.Value = mapId;
        ServerSettings.Instance.maxPlayers.Value = config.MaxPlayers;
        ServerSettings.Instance.maxUnitsPerPlayer.Value = config.MaxUnitsPerPlayer;
        ServerSettings.Instance.FogOfWar.Value = config.FogOfWar;
        ServerSettings.Instance.timeForMove.Value = config.TimeForMove;
        // Locks out hello options, so OptionsAnalyser ignores every later client request.
        ServerSettings.Instance.optionsLocked = true;

        Debug.Log("[ServerGameManager] Config applied — map='" + config.MapName + "' (id='" + mapId + "') " +
                  $"maxPlayers={config.MaxPlayers} " +
                  $"maxUnits={config.MaxUnitsPerPlayer} " +
                  $"fogOfWar={config.FogOfWar} " +
                  $"timeForMove={config.TimeForMove}");
    }

    /// <summary>
    /// Binds the transport to all interfaces on the given port, starts a dedicated server and
    /// stores the server role in PlayerPrefs. It then sets HelloStage, the only stage in which
    /// HelloMessageServerRpc accepts new players.
    /// </summary>
    public void StartGameServer(ushort port = 7777)
    {
        NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData("0.0.0.0", port, null);
        NetworkManager.Singleton.StartServer();
        PlayerPrefs.SetString("WhoIAm", "server");
        ServerStageManager.setStage("HelloStage", PlayerInfo.PlayerStatus.Done);
        Debug.Log($"[ServerGameManager] Netcode server started on port {port}");
    }

}
