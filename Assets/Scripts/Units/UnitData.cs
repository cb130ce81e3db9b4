/*
 * Holds the networked state and behaviour shared by units and buildings: health, owner, grid
 * position, call sign and per-turn charges, kept in NetworkVariables that are mostly written by
 * the server. Moving into a cell through setLocation or changeCell updates the cell
 * back-references, recomputes the directed visibility zone and adjusts the per-team counters and
 * fog on the cells. On every network tick the server decides, client by client, whether to show or
 * hide this object. Commands run as coroutines wrapped in UnitTask records, which are kept in
 * activeTasks and a server registry and can be nested and stopped recursively. When health reaches
 * zero on the server, Collapse frees the cell, stops the tasks, waits network ticks, plays the
 * client animation and despawns the object.
 */
using Assets.Scripts.MapDefiners;
using Assets.Scripts.UnitCommands;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using static Assets.Scripts.MapDefiners.HexMetrics;


        namespace Assets.Scripts.Units
        {
            //Common class for every unit in game or building
            public class UnitData : NetworkBehaviour
            {
                /// <summary>
                /// Shown as the display name when no call sign is set, and used in log messages.
                /// </summary>
                public string unitName;
                public string shortName;
                /// <summary>
                /// Copied into SelectedUnitInfo.unitTypeId by GetSelectedUnitInfo.
                /// </summary>
                public int unitID;
                public string GlobalUnitId;
                public Sprite icon1;
                public bool isImportantToWin = true;
                public bool UnitInShop = true;
                public bool Defense = true;
                /// <summary>
                /// A building keeps its facing when it is relocated instead of taking it from the
                /// step, and clients create no floating health/ring view for it.
                /// </summary>
                public bool isBuilding = false;
                /// <summary>
                /// On the server ChangeHealth forces the delta to zero for such a unit, but the
                /// call still goes on to the collapse check and the view refresh.
                /// </summary>
                public bool isImmortal = false; // бессмертный: не получает ни урона, ни ремонта (UnitDefinition.isImmortal)
                public List<string> unitTags = new List<string>();

                /// <summary>
                /// Written only through the DisfunctionalUnit setter; NonSerialized keeps Unity
                /// from saving it with the prefab or scene.
                /// </summary>
                [NonSerialized]
                private bool disfunctionalByRepair = false;
                // деактивирован до конца текущего game-хода
                [NonSerialized]
                private bool deactivatedThisTurn = false;
                /// <summary>
                /// The getter joins both flags, but the setter only touches the repair flag, so
                /// assigning false does not end a turn deactivation; only ClearAllDeactivated ends
                /// that.
                /// </summary>
                public bool DisfunctionalUnit
                {
                    get { return disfunctionalByRepair || deactivatedThisTurn; }
                    set { disfunctionalByRepair = value; }
                }
                public bool IsDeactivated => deactivatedThisTurn;
                /// <summary>
                /// Static, so one list is shared by every instance. It keeps references until
                /// cleared, so a unit destroyed in the meantime stays in it.
                /// </summary>
                private static readonly List<UnitData> deactivatedUnits = new List<UnitData>(); // список юнитов, деактивированных на этом ходу, для сброса при закрытии хода

                // Деактивирует юнит до конца текущего game-хода. Серверный метод.
                public void DeactivateUntilTurnEnd()
                {
                    // Runs only on the server, and the flag is a plain field, so clients never see
                    // deactivatedThisTurn change.
                    if (!IsServer) return;
                    // Stops the running tasks and their side effects first, so nothing keeps
                    // acting while the unit is deactivated; this also drops the pending
                    // commandItem.
                    ForceStopAllTasks();
                    deactivatedThisTurn = true;
                    // The Contains check keeps one entry per unit even if it is deactivated
                    // several times in a turn.
                    if (!deactivatedUnits.Contains(this))
                        deactivatedUnits.Add(this);
                }

                public static void ClearAllDeactivated() // очистка всех юнитов, деактивированных на этом ходу
                {
                    foreach (UnitData u in deactivatedUnits)
                    {
                        // The null check relies on Unity's overloaded equality, which treats a
                        // destroyed unit left in the list as null.
                        if (u != null) u.deactivatedThisTurn = false;
                    }
                    deactivatedUnits.Clear();
                }
                [SerializeField]
                public float maxHealth;
                /// <summary>
                /// The initial 100 is replaced with maxHealth on the server in OnNetworkSpawn. With
                /// the default write permission only the server writes this value; clients react to
                /// it through OnHealthUpdate.
                /// </summary>
                public NetworkVariable<float> CurrentHealth = new NetworkVariable<float>(100, NetworkVariableReadPermission.Everyone); // hp
                /// <summary>
                /// Clients subscribe to its changes in OnNetworkSpawn to recolour the owner ring;
                /// TeamId 0 marks a neutral owner throughout this class.
                /// </summary>
                public NetworkVariable<PlayerInfo> playerInfo = new NetworkVariable<PlayerInfo>(new PlayerInfo(), NetworkVariableReadPermission.Everyone);
                /// <summary>
                /// (-1,-1) means no coordinates have been sent yet; OnNetworkSpawn tests for it,
                /// and clients pass it as the "old" value when they place the unit for the first
                /// time.
                /// </summary>
                public NetworkVariable<Vector2Int> OffsetCoordinates = new NetworkVariable<Vector2Int>(new Vector2Int(-1, -1), NetworkVariableReadPermission.Everyone); // Grid coordinates of unit
                /// <summary>
                /// Holds byte-sized left/max counts and is written only through SetCharges.
                /// </summary>
                public NetworkVariable<UnitChargesInfo> Charges =
                    new NetworkVariable<UnitChargesInfo>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
                [SerializeField]
                public Transform tower;
                public GameObject frontLeft; 
                public GameObject frontRight;
                public GameObject backLeft;
                /// <summary>
                /// The cell the unit stands on; setLocation keeps the cell's unitData
                /// back-reference pointing at this unit.
                /// </summary>
                public HexCellRuntime location;
                /// <summary>
                /// Copied into SelectedUnitInfo together with the cell coordinates.
                /// </summary>
                public Vector3 ShiftInCell = Vector3.zero;
                public Animator animator;
                public GameObject explosureEffect;
                /// <summary>
                /// Facing used for the directed visibility zone. It stays undefined until the first
                /// move and is then taken from the step between cells.
                /// </summary>
                public EdgeDirection direction = EdgeDirection.undefined;
                /// <summary>
                /// Passed as the radius to GetDirectedVisibleCells whenever the location changes.
                /// </summary>
                public int visibilityRadius = 4;
                /// <summary>
                /// Cells this unit currently adds to its team's visibility counters. Each entry is
                /// present once and stands for one increment on that cell.
                /// </summary>
                public List<HexCellRuntime> visibleCells = new List<HexCellRuntime>();
                protected UnitData prevEnemyUnitAttacked;
                /// <summary>
                /// Used as the lifetime of the explosion effect, and plus 0.2 s as the delay in
                /// Collapse before the object is deactivated and despawned.
                /// </summary>
                public float collapseAnimationDuration = 3f;
                /// <summary>
                /// Entries are added by TaskWrapper and removed either in its finally block or by
                /// StopTask.
                /// </summary>
                public readonly List<UnitTask> activeTasks = new List<UnitTask>(); // командные задачи юнита
                /// <summary>
                /// The pending command that StartCommandExecution runs; ForceStopAllTasks sets it
                /// to null.
                /// </summary>
                public CommandItem commandItem;
                /// <summary>
                /// RunTask sets it for every task it starts, passive ones included; nothing in this
                /// class resets it.
                /// </summary>
                public bool unitMadeMoveThisTurn;
                public UnitCommand autoAttack;                                              // авто-атака юнита по умолчанию
                /// <summary>
                /// WithdrawRoutine sets it as well, and once it is set ChangeHealth drops any
                /// healing.
                /// </summary>
                protected bool _collapseStarted = false;                                       // чтобы Collapse не вызывался несколько раз
                /// <summary>
                /// Created only on clients and only for non-buildings, in OnNetworkSpawn; destroyed
                /// in OnNetworkDespawn.
                /// </summary>
                private UnitViewUI unitUIView;
                /// <summary>
                /// The command that declared charges first this turn. Only it may read or spend
                /// them, and ResetChargesForTurn clears it.
                /// </summary>
                private UnitCommand chargesOwner;
                /// <summary>
                /// Created lazily by the BattleStats property.
                /// </summary>
                private UnitBattleStats battleStats;
                /// <summary>
                /// Stats of the last causer from another team that damaged this unit; that causer
                /// is credited with the kill on collapse.
                /// </summary>
                protected UnitBattleStats lastEnemyDamageStats;

                public UnitData()
                {
                }
                /// <summary>
                /// Raised on the server with the unit and the cell it left, after a move through
                /// changeCell and also when the unit collapses or withdraws.
                /// </summary>
                public static OnUnitChangedCell OnUnitChangeCell = new OnUnitChangedCell();
                public class OnUnitChangedCell : UnityEvent<UnitData, HexCellRuntime>
                { }
                /// <summary>
                /// Raised by setLocation after the visibility zone of a unit with a non-neutral
                /// team has been recomputed.
                /// </summary>
                public static OnUnitVisibilityZoneChangedEvent OnUnitVisibilityZoneChanged = new OnUnitVisibilityZoneChangedEvent();
                public class OnUnitVisibilityZoneChangedEvent : UnityEvent<UnitData>
                { }
                /// <summary>
                /// Raised by Collapse with the causer's PlayerInfo one network tick after cleanup;
                /// WithdrawRoutine does not raise it.
                /// </summary>
                public static OnUnitCollapseEvent OnUnitCollapse = new OnUnitCollapseEvent();
                public class OnUnitCollapseEvent : UnityEvent<UnitData, PlayerInfo>
                { }

                // ---------------------------------------------------------------
                // Индивидуальные имена юнитов (call sign).
                // Пустая строка = имя не задано, отображается типовой unitName.
                // ---------------------------------------------------------------
                public NetworkVariable<FixedString128Bytes> CallSign =
                    new NetworkVariable<FixedString128Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

                public bool HasCallSign => !CallSign.Value.IsEmpty;
                public string CallSignText => CallSign.Value.ToString();
                // Имя для отображения: задано — имя, иначе типовое название юнита
                public string DisplayName => HasCallSign ? CallSignText : unitName;

                /// <summary>
                /// The CallSign variable has Server write permission, so this setter takes effect
                /// on the server. For example, "  Alpha " is stored as "Alpha". Longer names are
                /// cut to the fixed capacity by CopyFromTruncated, and null, empty or whitespace
                /// input clears the name.
                /// </summary>
                public void SetCallSign(string callSign)
                {
                    if (string.IsNullOrWhiteSpace(callSign))
                        CallSign.Value = default;
                    else
                    {
                        var fixedName = new FixedString128Bytes();
                        fixedName.CopyFromTruncated(callSign.Trim());
                        CallSign.Value = fixedName;
                    }
                }

                /// <summary>
                /// Writing the network variable triggers OnOwnerChangedUpdateRing on clients, which
                /// recolours the owner ring.
                /// </summary>
                public void setPlayerInfo(PlayerInfo playerInfo)
                {
                    this.playerInfo.Value = playerInfo;
                }
                public PlayerInfo getPlayerInfo()
                {
                    return playerInfo.Value;
                }
                /// <summary>
                /// CheckVisibility compares this id against a client's PlayerGlobalId to recognise
                /// the owner.
                /// </summary>
                public string getPlayerOwner()
                {
                    return playerInfo.Value.PlayerGlobalId;
                }
                /// <summary>
                /// Indexes the per-team counters on cells; team 0 is neutral and setLocation does
                /// not track visibility for it.
                /// </summary>
                public int getPlayerTeam()
                {
                    return playerInfo.Value.TeamId;
                }
                /// <summary>
                /// The counters in visibleForTeams are shared by every unit of a team, so removing
                /// one unit's view only lowers a count. A cell goes back under fog on a client only
                /// when no unit of the local team still counts toward it.
                /// </summary>
                public void RemoveFromVisibilityCells(List<HexCellRuntime> removedFromVisibility)
                {
                    // Убираем клетки, вышедшие из области обзора юнита.
                    foreach (HexCellRuntime cellRuntime in removedFromVisibility)
                    {
                        if (cellRuntime.isVisibleForPlayer(getPlayerInfo()))
                        {
                            // Lowered only while the cell still counts as visible to this unit's
                            // player, so a counter is not decreased for a cell the player is not
                            // seeing.
                            cellRuntime.visibleForTeams[getPlayerTeam()]--;
                        }
                        visibleCells.Remove(cellRuntime);
                        // Fog is managed only on client instances, judged by the local player's
                        // team rather than this unit's team.
                        if (IsClient && !cellRuntime.isVisibleForTeam(ClientManager.Instance.getMyTeamId()))
                            cellRuntime.SetFog(true);
                    }
                }
                /// <summary>
                /// Wraps the single cell in a one-element list and uses the list overload.
                /// </summary>
                public void RemoveFromVisibilityCells(HexCellRuntime removedFromVisibility)
                {
                    RemoveFromVisibilityCells(new List<HexCellRuntime>{removedFromVisibility});
                }

                /// <summary>
                /// Each call adds one to the team's counter on every given cell. For example, two
                /// team-1 units that see the same cell leave its counter at 2; when one turns away
                /// it drops to 1 and the fog stays off.
                /// </summary>
                public void AddVisibilityCells(List<HexCellRuntime> addedToVisibility)
                {
                    foreach(var cellRuntime in addedToVisibility)
                    {
                        // Creates the team's entry at 0 the first time a unit of that team looks
                        // at the cell.
                        if (!cellRuntime.visibleForTeams.ContainsKey(getPlayerTeam()))
                        {
                            cellRuntime.visibleForTeams.Add(getPlayerTeam(), 0);
                        }
                        cellRuntime.visibleForTeams[getPlayerTeam()]++;
                        // visibleCells gets each cell once, even though the counter above is
                        // raised on every call.
                        if (!visibleCells.Contains(cellRuntime))
                            visibleCells.Add(cellRuntime);

                        // Only units of the local player's team clear fog on this client.
                        if (IsClient && getPlayerTeam() == ClientManager.Instance.getMyTeamId())
                            cellRuntime.SetFog(false);
                    }
                }
                public void AddVisibilityCells(HexCellRuntime addedToVisibility)
                {
                    AddVisibilityCells(new List<HexCellRuntime> { addedToVisibility });
                }
                /// <summary>
                /// Moves the unit's claim from the old cell to the new one, sets the facing and
                /// recomputes visibility as a difference between the old and new zones. Every path
                /// returns true. _location is dereferenced without a null check, so it must be set.
                /// </summary>
                public virtual bool setLocation(HexCellRuntime _location)
                {
                    // A dead unit ignores moves on the server but still reports true.
                    if (IsServer && isDead())
                    {
                        return true;
                    }
                    // A repeat move to the same cell does nothing on the server. Clients still go
                    // through, because OnOffsetCoordinatesChanged calls this after assigning the
                    // cell itself.
                    if (IsServer && location == _location)
                    {
                        return true;
                    }
                    // On first placement there is no previous cell to take a step direction from.
                    if (location == null)
                    {
                        direction = EdgeDirection.undefined;

                    }
                    else
                    {
                        // Clears the old cell only if it still points at this unit, so a unit that
                        // has already taken that cell is not evicted.
                        if(location.unitData == this)
                        {
                            location.unitData = null;
                        }
                        // Buildings keep their facing; only the "none" value is turned into
                        // "undefined".
                        if (isBuilding)
                        {
                            if (direction == EdgeDirection.none)
                            {
                                direction = EdgeDirection.undefined;
                            }
                        }
                        else
                        {
                            // The facing follows the step, from the old cell's cube coordinates to
                            // the new one's.
                            direction = HexMetrics.GetEdgeDirection(location.getCubeCoordinates(), _location.getCubeCoordinates());
                        }

                    }

                    location = _location;
                    location.unitData = this;
                    if (IsServer)
                    {
                        // Clients receive this in OnOffsetCoordinatesChanged and run setLocation
                        // locally to mirror the move.
                        OffsetCoordinates.Value = _location.OffsetCoordinates;
                        // Server-only, so cell listeners fire once per move and not once per
                        // client.
                        _location.OnUnitInCell?.Invoke(location);
                    }
                    // Neutral units (team 0) neither reveal cells nor raise the visibility event.
                    if (getPlayerTeam() > 0)
                    {
                        List<HexCellRuntime> newHexVisibilityZone = GameMapController.GetDirectedVisibleCells(_location, visibilityRadius, direction);

                        // Removal runs before addition. For example, an old zone {A,B,C} and a new
                        // zone {B,C,D} give removed {A} and added {D}, while B and C keep their
                        // counters unchanged.
                        List<HexCellRuntime> removedFromVisibility = visibleCells.Except(newHexVisibilityZone).ToList(); //клетки старой зоны, которых нет в новой: больше не видны
                        RemoveFromVisibilityCells(removedFromVisibility);

                        List<HexCellRuntime> addedToVisibility = newHexVisibilityZone.Except(visibleCells).ToList(); //очищаем новую зону от пересечений со старой чтобы узнать какие клетки следует добавить к видимости
                        AddVisibilityCells(addedToVisibility);

                        OnUnitVisibilityZoneChanged?.Invoke(this);
                    }
                    return true;
                }
                /// <summary>
                /// Returns false without moving when the target is occupied, unless force is set.
                /// Returns true after calling setLocation even when setLocation changed nothing.
                /// </summary>
                public virtual bool changeCell(HexCellRuntime destinationCell, bool force = false) //true if moved from last position
                 {
                    if (!force && (destinationCell.isFree() != true))
                    {
                        return false;
                    }
                    // Captured before setLocation overwrites location, so listeners receive the
                    // cell that was left.
                    var prevCell = location;
                    setLocation(destinationCell);
                    if (IsServer)
                        OnUnitChangeCell?.Invoke(this, prevCell);
                    return true;
                }
                /// <summary>
                /// location must be set, because its coordinates are read without a check.
                /// </summary>
                public SelectedUnitInfo GetSelectedUnitInfo()
                {
                    SelectedUnitInfo selectedUnitInfo = new SelectedUnitInfo();
                    selectedUnitInfo.unitTypeId = unitID;
                    selectedUnitInfo.location = location.OffsetCoordinates;
                    selectedUnitInfo.shiftInCell = ShiftInCell;
                    return selectedUnitInfo;
                }

                /// <summary>
                /// Прячет юнит с карты (UI, рендер, коллайдеры) и скрывает его NetworkObject
                /// от всех подключённых клиентов, не деспавня его.
                /// </summary>
                public void HideUnitOnMap()
                {
                    // Passing true also finds a Canvas on an inactive child, so a hidden canvas is
                    // still reached.
                    Canvas canvas = this.GetComponentInChildren<Canvas>(true);
                    if (canvas != null)
                        canvas.gameObject.SetActive(false);
                    foreach (Renderer rend in this.GetComponentsInChildren<Renderer>(true))
                        rend.enabled = false;
                    foreach (Collider col in this.GetComponentsInChildren<Collider>(true))
                        col.enabled = false;
                    // The object stays spawned; it is only hidden from each client that is
                    // connected at the time of the call.
                    foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
                        NetworkObject.NetworkHide(clientId);
                }

                /// <summary>
                /// Возвращает юниту UI, рендер и коллайдеры; по сети юнит показывается
                /// только тем клиентам, для которых выполняется CheckVisibility.
                /// </summary>
                public void ShowUnitOnMap()
                {
                    // Mirrors HideUnitOnMap for UI, renderers and colliders, but shows the object
                    // over the network only to clients that pass CheckVisibility.
                    Canvas canvas = this.GetComponentInChildren<Canvas>(true);
                    if (canvas != null)
                        canvas.gameObject.SetActive(true);
                    foreach (Renderer rend in this.GetComponentsInChildren<Renderer>(true))
                        rend.enabled = true;
                    foreach (Collider col in this.GetComponentsInChildren<Collider>(true))
                        col.enabled = true;
                    foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
                        if (CheckVisibility(clientId))
                            NetworkObject.NetworkShow(clientId);
                }

                /// <summary>
                /// Re-enables the animator even when the name is empty, which undoes
                /// PauseAnimation. Play is skipped when the same name was last requested and is
                /// still playing, so repeated calls do not restart the state.
                /// </summary>
                public virtual void RunAnimation(string AnimationName)
                {
                    if (animator == null)
                        return;

                    animator.enabled = true;
                  
                    if (string.IsNullOrEmpty(AnimationName))
                        return;

                    if (requestedAnimationName == AnimationName && IsAnimationPlaying(AnimationName))
                        return;

                    requestedAnimationName = AnimationName;
                    animator.Play(AnimationName);
                }

                /// <summary>
                /// Last name passed to Play; RunAnimation compares against it to avoid replaying
                /// the same state.
                /// </summary>
                private string requestedAnimationName;

                /// <summary>
                /// Checks only layer 0. A looping state always counts as playing; a one-shot counts
                /// until its normalizedTime reaches 1, so 0.6 gives true and 1.0 gives false.
                /// </summary>
                public bool IsAnimationPlaying(string AnimationName)
                {
                    if (animator == null || animator.runtimeAnimatorController == null)
                        return false;

                    if (animator.layerCount == 0)
                        return false;

                    AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
                    if (!stateInfo.IsName(AnimationName))
                        return false;

                    return stateInfo.loop || stateInfo.normalizedTime < 1.0f;
                }

                /// <summary>
                /// Disabling the animator freezes the pose; the next RunAnimation enables it again.
                /// </summary>
                public virtual void PauseAnimation()
                {
                    if (animator != null)
                        animator.enabled = false;
                   
                }

                /// <summary>
                /// Unity calls this in the editor when inspector values change; it snaps the object
                /// onto its assigned cell.
                /// </summary>
                public void OnValidate()
                {
                    if (location != null)
                        transform.position = location.transform.position;
                }

                public GameObject GetGameObject()
                {
                    return gameObject;
                }
                /// <summary>
                /// Статистика боя юнита. Лениво создаётся при первом обращении;
                /// на сервере регистрируется в UnitStatsRegistry.
                /// </summary>
                public UnitBattleStats BattleStats
                {
                    get
                    {
                        // A unit whose stats are first read before it is spawned as server gets a
                        // stats object that is not added to UnitStatsRegistry here.
                        if (battleStats == null)
                        {
                            battleStats = new UnitBattleStats();
                            // The identity snapshot is taken again on spawn, on destruction and on
                            // withdrawal, so later values overwrite this first capture.
                            battleStats.CaptureIdentity(this);
                            // Регистрация только на сервере
                            if (IsServer)
                                UnitStatsRegistry.Add(battleStats);
                        }
                        return battleStats;
                    }
                }

                /// <summary>
                /// Засчитывает статистику этого юнита статистике родительского юнита.
                /// </summary>
                public void SetStatsCreditTo(UnitData parentUnit)
                {
                    // Null and self are ignored, so a unit never credits its own stats to itself.
                    if (parentUnit == null || parentUnit == this) return;
                    // Only the link is set here; the crediting itself is handled by
                    // UnitBattleStats.
                    BattleStats.creditTo = parentUnit.BattleStats;
                }

                /// <summary>
                /// Учёт итога изменения health: сам юнит, его атакующий и лечащий.
                /// </summary>
                protected void RegisterHealthStats(float appliedDelta, UnitData causerUnit)
                {
                    // appliedDelta is the change that was actually applied after clamping:
                    // negative means damage and positive means healing.
                    if (Mathf.Approximately(appliedDelta, 0f)) return;
                    if (appliedDelta < 0f)
                    {
                        // Example: a delta of -30 adds 30 to damageTaken; an enemy causer gets 30
                        // as damage dealt and becomes the kill candidate.
                        float applied = -appliedDelta;
                        BattleStats.damageTaken += applied;
                        // Damage without a causer, or caused by the unit itself, is counted only
                        // as damage taken.
                        if (causerUnit == null || causerUnit == this)
                            return; // урон без атакующего
                        if (causerUnit.getPlayerTeam() == getPlayerTeam())
                        {
                            // Same-team damage is recorded as friendly fire and does not change
                            // lastEnemyDamageStats, so a teammate never gets the kill.
                            causerUnit.BattleStats.AddFriendlyFireDamage(applied);
                        }
                        else
                        {
                            causerUnit.BattleStats.AddDamageDealt(applied);
                            lastEnemyDamageStats = causerUnit.BattleStats;
                        }
                        return;
                    }
                    if (causerUnit == null || causerUnit == this)
                        return; // лечение без лечащего не учитывается
                    // Healing is credited to the healer; self-healing and healing without a source
                    // are not counted.
                    causerUnit.BattleStats.AddHealed(appliedDelta);
                }

                /// <summary>
                /// Учёт гибели: отметить смерть и записать убийство тому, кто последним
                /// нанёс этому юниту вражеский урон.
                /// </summary>
                protected void RegisterOwnDestructionStats()
                {
                    // The identity is captured again so the stats record the unit's state at the
                    // moment it is destroyed.
                    BattleStats.CaptureIdentity(this);
                    BattleStats.destroyed = true;
                    // The kill goes to the last enemy damage source, if there was one, and never
                    // to the unit's own stats.
                    if (lastEnemyDamageStats != null && lastEnemyDamageStats != battleStats)
                        lastEnemyDamageStats.AddKill();
                }

                /// <summary>
                /// Clients call this when the replicated health changes. The values are ignored,
                /// and ChangeHealth(0) redraws the bar and, on a host, only re-clamps the health.
                /// </summary>
                public void OnHealthUpdate(float oldValue, float newValue) // нужно для событий при взаимодействие со сценой а не с пользователем.
                {
                    ChangeHealth(0);
                }
                /// <summary>
                /// The server applies the delta, clamps it to [0, maxHealth] and logs and counts
                /// only the part that actually changed. For example, with 20 of 100 HP a delta of
                /// -50 gives 0 and records -20, and with 90 HP a heal of +30 records +10. Clients
                /// only refresh the view.
                /// </summary>
                public virtual void ChangeHealth(float deltaHealthPoints, PlayerInfo causerPlayerInfo = null, bool groupModify = false, string source = null, UnitData causerUnit = null) //сервер может менять здоровье или запрашивать изменения здоровья у строений
                {
                    if (IsServer)
                    {
                        // The delta becomes zero, so the rest of the path runs without changing
                        // health.
                        if (isImmortal)
                            deltaHealthPoints = 0;
                        // После начала Collapse лечение не применяется.
                        if (_collapseStarted && deltaHealthPoints > 0)
                            return;
                        float oldHealth = CurrentHealth.Value;
                        CurrentHealth.Value += deltaHealthPoints;
                        if(CurrentHealth.Value > maxHealth)
                            CurrentHealth.Value = maxHealth;
                        if (CurrentHealth.Value < 0)
                            CurrentHealth.Value = 0;
                        // Запись в лог — только если здоровье фактически изменилось
                        if (!Mathf.Approximately(CurrentHealth.Value, oldHealth))
                        {
                            // лечение уже мёртвого юнита не записывается
                            if (!(oldHealth <= 0 && deltaHealthPoints > 0))
                            {
                                Assets.Scripts.MatchRecord.MatchRecorder.RecordHealthChange(
                                    this,
                                    CurrentHealth.Value - oldHealth,
                                    CurrentHealth.Value,
                                    causerPlayerInfo,
                                    source);
                                RegisterHealthStats(CurrentHealth.Value - oldHealth, causerUnit);
                            }
                        }
                    }
                    // StartCoroutine needs an active, enabled behaviour, so an inactive unit
                    // neither starts collapsing nor refreshes its view.
                    if (!isActiveAndEnabled)
                        return;
                    if (CurrentHealth.Value <= 0 && IsServer)
                    {
                        // Every server call at zero health starts a Collapse coroutine; the
                        // repeats stop at its _collapseStarted guard.
                        StartCoroutine(Collapse(causerPlayerInfo));
                    }
                    UpdateHealthView();
                }
                protected void UpdateHealthView()
                {
                    if (unitUIView != null)
                    {
                        // Passes the health fraction, for example 45 of 150 gives 0.3.
                        unitUIView.changeHealth(CurrentHealth.Value / maxHealth);
                    }
                }
                public bool isDead()
                {
                    // Zero counts as dead, and health is never stored below zero on the server.
                    if (CurrentHealth.Value <= 0)
                        return true;
                    return false;
                }
                public float getHealth()
                {
                    return CurrentHealth.Value;
                }

                /// <summary>
                /// An empty hook for subclasses that apply extra values from a SelectedUnitInfo.
                /// </summary>
                public virtual void ApplySelectedUnitInfoParams(SelectedUnitInfo sui)
                {

                }
                /// <summary>
                /// The server resets health and subscribes to the visibility hooks. Clients place
                /// the unit, draw health, subscribe to changes and create the UI view. Both sides
                /// then look up the tower and the animator if they are not set.
                /// </summary>
                public override void OnNetworkSpawn()
                {
                    if (IsServer)
                    {
                        CurrentHealth.Value = maxHealth;
                        BattleStats.CaptureIdentity(this);
                    }

                    if (IsServer)
                    {
                        // These two subscriptions are removed in Collapse, in WithdrawRoutine and
                        // in OnNetworkDespawn.
                        NetworkObject.CheckObjectVisibility += CheckVisibility; // регистрируем проверку видимости юнита для игроков
                        NetworkManager.NetworkTickSystem.Tick += OnNetworkTick;   // учитываем изменение видимости юнита
                        // A unit placed in the scene with its cell set in the inspector still
                        // holds the (-1,-1) sentinel, so it sends its own coordinates and claims
                        // its cell.
                        if (location != null && OffsetCoordinates.Value == new Vector2Int(-1, -1)) // если юнит создан на поле и ещё не успел передать свои координаты по сети
                        {
                            OffsetCoordinates.Value = location.OffsetCoordinates;
                            location.unitData = this;
                        }
                        if (getPlayerInfo().TeamId == 0)
                        {

                            Debug.Log("unit " + unitName + " player: " + getPlayerInfo().Name + " " + location + " spawned as Neutral (TeamId = 0)");   // клетки может ещё не быть
                        }
                    }



                    if (IsClient)
                    {
                       // Treats the current coordinates as a change from the sentinel, so the
                       // client puts the unit into its cell at spawn.
                       OnOffsetCoordinatesChanged(new Vector2Int(-1, -1), OffsetCoordinates.Value);

                        if (gameObject.activeInHierarchy) //просто отрисовываем полоску, ни к чему её пересчитывать в ченджхэлс при ините
                            ChangeHealth(0);

                        // Removing the handler before adding it keeps a single subscription if the
                        // object is spawned again.
                        CurrentHealth.OnValueChanged -= OnHealthUpdate; // на каждом клиенте отслеживаем значения здоровья
                        CurrentHealth.OnValueChanged += OnHealthUpdate;
                    }

                    if (IsClient && !isBuilding && unitUIView == null)
                    {
                        // Each non-building unit gets its own view instance, attached to it and
                        // coloured by its current owner.
                        unitUIView = Instantiate(PrefabStorage.Instance.UnitViewUIPrefab);
                        unitUIView.AttachTo(this);
                        UpdateOwnerRing(getPlayerInfo());
                    }

                    if (IsClient)
                    {
                        // Remove-then-add again prevents duplicate handlers across respawns.
                        playerInfo.OnValueChanged -= OnOwnerChangedUpdateRing;
                        playerInfo.OnValueChanged += OnOwnerChangedUpdateRing;
                    }

                    if ((tower == null))
                    {
                        // Falls back to a direct child named "tower" when none was assigned.
                        tower = transform.Find("tower");
                    }
                    if (animator == null)
                        animator = GetComponent<Animator>();
                }
                /// <summary>
                /// Only the new owner matters for recolouring.
                /// </summary>
                private void OnOwnerChangedUpdateRing(PlayerInfo oldOwner, PlayerInfo newOwner)
                {
                    UpdateOwnerRing(newOwner);
                }
                private void UpdateOwnerRing(PlayerInfo owner)
                {
                    if (unitUIView == null)
                        return;

                    // Neutral or missing owners have the ring hidden instead of being given a
                    // colour.
                    if (owner == null || owner.TeamId == 0)
                    {
                        unitUIView.setRingVisible(false);
                        return;
                    }

                    unitUIView.setRingVisible(true);
                    unitUIView.setOwnerColor(PlayerColorPalette.GetUnityColor(owner.ColorId));
                }

                /// <summary>
                /// Checks run in order: not spawned, dead or unknown client give false; the owner,
                /// any client for a neutral unit and teammates give true; everyone else sees the
                /// unit only while its cell is visible to them. Netcode calls this at spawn, and
                /// OnNetworkTick and ShowUnitOnMap call it as well.
                /// </summary>
                public virtual bool CheckVisibility(ulong clientId)  // юнит видим владельцу, своей команде, нейтральный — всем; иначе если его клетка видна игроку
                {
                    if (!IsSpawned)
                        return false;
                    // Dead units are hidden from everyone, owner included.
                    if (isDead())
                        return false;
                    PlayerInfo playerInfo = ServerGameManager.Instance.getPlayerInfoByClientID(clientId);
                    if (playerInfo == null)
                        return false;
                    if (getPlayerOwner() == playerInfo.PlayerGlobalId)
                        return true;
                    if (getPlayerInfo().TeamId == 0)
                        return true;
                    if (getPlayerInfo().TeamId == playerInfo.TeamId)
                        return true;
                    if (location != null && location.isVisibleForPlayer(playerInfo))
                        return true;
                    return false;
                }

                /// <summary>
                /// Runs on the server every network tick and calls Show or Hide only for clients
                /// whose desired visibility differs from the current one, so unchanged clients get
                /// no calls.
                /// </summary>
                protected virtual void OnNetworkTick()
                {
                    if (NetworkObject == null || !NetworkObject.IsSpawned) // sanity
                        return;
                    foreach (var clientId in NetworkManager.ConnectedClientsIds)
                    {
                        bool visibleToClient = CheckVisibility(clientId);
                        bool currentlyVisible = NetworkObject.IsNetworkVisibleTo(clientId);

                        if (visibleToClient && !currentlyVisible)
                            NetworkObject.NetworkShow(clientId);
                        else if (!visibleToClient && currentlyVisible)
                            NetworkObject.NetworkHide(clientId);
                    }
                }
                /// <summary>
                /// Non-server instances listen for coordinate changes while enabled; OnDisable and
                /// OnNetworkDespawn remove the listener.
                /// </summary>
                private void OnEnable()
                {
                    if (!IsServer)
                    {
                        OffsetCoordinates.OnValueChanged += OnOffsetCoordinatesChanged;
                        if (gameObject.activeInHierarchy) //просто отрисовываем полоску, ни к чему её пересчитывать в ченджхэлс при ините
                            ChangeHealth(0);
                    }
                }

                private void OnDisable()
                {
                    if (!IsServer)
                        OffsetCoordinates.OnValueChanged -= OnOffsetCoordinatesChanged;
                }

                // слушатель смены координат на клиентах: переносит юнит в новую клетку
                protected void OnOffsetCoordinatesChanged(Vector2Int oldValue, Vector2Int newValue)
                {
                    // Clears the old cell only if it still points at this unit, then claims the
                    // new cell and runs setLocation, which recomputes facing and client-side
                    // visibility. The new coordinates must map to an existing cell, because
                    // newCell is used without a check.
                    if (IsClient)
                    {
                        HexCellRuntime oldCell = HexGridManagerRuntime.Instance.GetHexCell(oldValue);
                        if (oldCell != null && oldCell.unitData == this) oldCell.unitData = null;
                        HexCellRuntime newCell = HexGridManagerRuntime.Instance.GetHexCell(newValue);
                        newCell.unitData = this;
                        setLocation(newCell);
                    }
                }

                public virtual UnitCommand[] GetUnitsCommands()
                {
                    // Collects every UnitCommand component on this unit's own GameObject.
                    return GetComponents<UnitCommand>();
                }

                // Вызывается перед основной корутиной задачи верхнего уровня.
                public virtual IEnumerator BeforeCommandExecute(UnitCommand command)
                {
                    // By default this only waits one frame before a top-level task starts its
                    // routine.
                    yield return null;
                }

                // Запускает корутину как новую задачу юнита.
                // parent != null — сабтаск родительской задачи.
                // source — имя источника команды; попадает в лог.
                public UnitTask RunTask(UnitCommand command, IEnumerator routine, TaskKind kind,
                                         UnitTask parent = null, string source = "",
                                         float estimatedDuration = 0f)
                {
                    // Nothing to run: no task is created and no turn flag is set.
                    if (routine == null)
                        return null;

                    // A subtask would sit at parent.Depth + 1 and is refused with a warning when
                    // that exceeds UnitTask.MaxDepth.
                    if (parent != null && parent.Depth + 1 > UnitTask.MaxDepth)
                    {
                        Debug.LogWarning($"[UnitData] {unitName}: слишком глубокий каскад задач, {(command != null ? command.GetType().Name : "routine")} не запущена");
                        return null;
                    }

                    // Всегда пассивные команды верхнего уровня запускаются как пассивные задачи.
                    if (command != null && command.AlwaysPassive && parent == null)
                        kind = TaskKind.Passive;

                    // estimatedDuration is kept only for Command tasks, with negative values
                    // clamped to 0. For example, a Passive task with 5 gets 0, and a Command task
                    // with -2 also gets 0.
                    UnitTask task = new UnitTask
                    {
                        command = command,
                        unit = this,
                        owner = this,
                        routine = routine,
                        kind = kind,
                        parent = parent,
                        source = source,
                        commandName = command != null ? command.GetType().Name : "routine",
                        // таймер только для командных задач
                        estimatedDuration = kind == TaskKind.Command ? Mathf.Max(0f, estimatedDuration) : 0f
                    };
                    unitMadeMoveThisTurn = true;
                    // StartCoroutine runs the wrapper synchronously up to its first yield, so the
                    // task is already in activeTasks and registered when RunTask returns. The
                    // handle is kept so StopTask can stop the wrapper.
                    task.wrapperHandle = StartCoroutine(TaskWrapper(task));
                    return task;
                }

                private IEnumerator TaskWrapper(UnitTask task)
                {
                    // Becomes true only after the inner coroutine has run to its end, which lets
                    // the end record tell "completed" from "stopped".
                    bool completed = false;
                    activeTasks.Add(task);
                    if (task.parent != null)
                        task.parent.children.Add(task);
                    ServerGameManager.Tasks.Register(task, ServerGameManager.ServerNow());
                    Assets.Scripts.MatchRecord.MatchRecorder.RecordTaskStart(task);
                    try
                    {
                        // Only top-level tasks get the BeforeCommandExecute step; subtasks start
                        // their routine at once.
                        if (task.parent == null)
                            yield return BeforeCommandExecute(task.command);

                        // The routine runs as a separate coroutine, so StopTask has to stop this
                        // handle as well as the wrapper.
                        task.handle = StartCoroutine(task.routine);
                        yield return task.handle;
                        completed = true;
                    }
                    finally
                    {
                        // This cleanup has to match the one in StopTask, whose finished guard
                        // keeps the two paths from both logging the same task.
                        task.finished = true;
                        Assets.Scripts.MatchRecord.MatchRecorder.RecordTaskEnd(task, completed ? "completed" : "stopped");
                        activeTasks.Remove(task);
                        if (task.parent != null)
                            task.parent.children.Remove(task);
                        ServerGameManager.Tasks.Unregister(task);
                    }
                }

                // Если у юнита уже запущена задача этой команды — возвращает её.
                public UnitTask FindRunningTask(UnitCommand command)
                {
                    if (command == null)
                        return null;
                    // Matches the command by reference and returns the first unfinished task
                    // found.
                    foreach (UnitTask t in activeTasks)
                        if (t.command == command && !t.finished)
                            return t;
                    return null;
                }

                // Есть ли у юнита активная задача.
                public bool HasActiveTask()
                {
                    // Counts only tasks whose IsActive is true and that are not finished.
                    foreach (UnitTask t in activeTasks)
                        if (t.IsActive && !t.finished)
                            return true;
                    return false;
                }

                public void ResetChargesForTurn()
                {
                    // Server-only. It frees charge ownership and publishes {0,0} so a new turn
                    // starts with no declared charges.
                    if (!IsServer)
                        return;

                    chargesOwner = null;
                    SetCharges(0, 0);
                }

                // Публикует ожидаемое число зарядов на ход, пока ни одна команда их не объявила.
                public void PublishChargesPreview()
                {
                    // Shows an expected charge count before any command declares one. The preview
                    // does not take ownership, so a later DeclareCharges replaces it.
                    if (!IsServer || chargesOwner != null)
                        return;

                    int charges = 0;
                    UnitCommand command = commandItem != null ? commandItem.CommandType : null;
                    if (command != null)
                        charges = command.ChargesPerTurn(false);
                    if (charges <= 0)
                    {
                        AttackSimple attack = GetComponent<AttackSimple>();
                        if (attack != null && attack.canExecute.Value)
                            charges = attack.ChargesPerTurn(true);
                    }
                    // When no source gives a positive count, the current Charges value is left as
                    // it is.
                    if (charges <= 0)
                        return;

                    SetCharges(charges, charges);
                }

                public void DeclareCharges(UnitCommand command, int max)
                {
                    if (!IsServer || command == null || max <= 0)
                        return;
                    // The first declaration in a turn wins; later ones are ignored until
                    // ResetChargesForTurn.
                    if (chargesOwner != null)
                        return;

                    chargesOwner = command;
                    SetCharges(max, max);
                }

                public int ChargesLeft(UnitCommand command)
                {
                    // -1 means "not the owner", which keeps it apart from an owner that has 0
                    // left.
                    if (command == null || command != chargesOwner)
                        return -1;
                    return Charges.Value.left;
                }

                /// <summary>
                /// Only the owning command spends. Each call takes one and leaves max unchanged, so
                /// {3,3} becomes {2,3}, and nothing happens at 0.
                /// </summary>
                public void SpendCharge(UnitCommand command)
                {
                    if (!IsServer || command == null || command != chargesOwner)
                        return;

                    var current = Charges.Value;
                    if (current.left == 0)
                        return;
                    SetCharges(current.left - 1, current.max);
                }

                private void SetCharges(int left, int max)
                {
                    // Values are clamped before the byte cast, so 300 becomes 255 and -1 becomes 0
                    // instead of wrapping.
                    Charges.Value = new UnitChargesInfo
                    {
                        left = (byte)Mathf.Clamp(left, 0, byte.MaxValue),
                        max = (byte)Mathf.Clamp(max, 0, byte.MaxValue)
                    };
                }

                // У юнита уже идёт задача команды данного класса?
                public bool HasRunningTaskOf<T>() where T : UnitCommand
                {
                    // The type test also matches subclasses of T.
                    foreach (UnitTask t in activeTasks)
                        if (!t.finished && t.command is T)
                            return true;
                    return false;
                }

                /// <summary>
                /// Same shape as the command's Execute(way, options) call, so StartCommandExecution
                /// can run either one.
                /// </summary>
                public delegate IEnumerator CommandRoutine(List<HexCellRuntime> way, OptionClass options);

                // Запускает текущую команду юнита (commandItem) или commandRoutine как задачу.
                // track=true — командная задача с таймером; track=false — пассивная задача.
                // Возвращает задачу (или null, если запускать нечего).
                public UnitTask StartCommandExecution(bool track = true, CommandRoutine commandRoutine = null)
                {
                    // With neither a pending command nor a custom routine there is nothing to
                    // start.
                    if (commandItem == null && commandRoutine == null)
                        return null;
                    if (commandItem != null)
                    {
                        if (commandItem.options == null)
                            commandItem.options = new OptionClass();
                        // Sets the track flag and starts the command's cooldown before the routine
                        // is created.
                        commandItem.options.isTrack = track;
                        commandItem.CommandType.setCooldown();
                    }

                    // A custom routine receives the pending command's way and options, or nulls
                    // when there is no pending command. Otherwise the command's own Execute
                    // routine is used.
                    var routine = commandRoutine != null
                        ? commandRoutine(commandItem != null ? commandItem.way : null,
                                       commandItem != null ? commandItem.options : null)
                        : commandItem.CommandType.Execute(commandItem.way, commandItem.options); // внутри уже есть проверки с выходом из команды через yield break если невозможно выполнить

                    // Without a pending command the task carries no command and is named
                    // "routine".
                    UnitCommand commandType = commandItem != null ? commandItem.CommandType : null;
                    // Таймер — только у задач трека.
                    float est = track && commandType != null
                        ? commandType.EstimateDuration(commandItem.way, commandItem.options)
                        : 0f;
                    // Always started as a top-level task, so it goes through BeforeCommandExecute.
                    return RunTask(
                        commandType,
                        routine,
                        track ? TaskKind.Command : TaskKind.Passive,
                        source: commandItem != null ? commandItem.source : "",
                        estimatedDuration: est);
                }

                // Останавливает задачу со всеми вложенными сабтасками.
                public void StopTask(UnitTask task)
                {
                    if (task == null)
                        return;
                    // Children are stopped first, depth-first. The list is copied because each
                    // child removes itself from task.children.
                    foreach (UnitTask child in task.children.ToList())
                        StopTask(child);

                    Coroutine wrapper = task.wrapperHandle;
                    Coroutine inner = task.handle;
                    // The handles are cleared before stopping, so a nested StopTask on the same
                    // task finds nothing left to stop.
                    task.wrapperHandle = null;
                    task.handle = null;
                    // Both coroutines are stopped, because the inner routine runs separately and
                    // would go on after its wrapper was stopped.
                    if (wrapper != null)
                        StopCoroutine(wrapper);
                    if (inner != null)
                        StopCoroutine(inner);

                    // The finished flag makes a second stop, or a task that already ended
                    // normally, skip logging and removal.
                    if (!task.finished)
                    {
                        task.finished = true;
                        // остановленная корутина не доходит до finally в TaskWrapper — конец задачи пишем здесь
                        Assets.Scripts.MatchRecord.MatchRecorder.RecordTaskEnd(task, "stopped");
                        activeTasks.Remove(task);
                        if (task.parent != null)
                            task.parent.children.Remove(task);
                        ServerGameManager.Tasks.Unregister(task);
                    }
                }

                // Останавливает все задачи юнита и вызывает отмену побочных эффектов их команд через ForceStopExecute.
                public void ForceStopAllTasks()
                {
                    // Commands are collected before stopping, because StopTask removes tasks from
                    // activeTasks. The set calls ForceStopExecute once per command even when it
                    // had several tasks.
                    HashSet<UnitCommand> cancelledCommands = new HashSet<UnitCommand>();
                    foreach (UnitTask t in activeTasks)
                        if (t.command != null && !t.finished)
                            cancelledCommands.Add(t.command);

                    // Iterates a copy, since StopTask changes activeTasks.
                    foreach (UnitTask t in activeTasks.ToList())
                        StopTask(t);
                    activeTasks.Clear();

                    foreach (UnitCommand cmd in cancelledCommands)
                    {
                        // A failing ForceStopExecute is logged and does not keep the remaining
                        // commands from being cancelled.
                        try { cmd.ForceStopExecute(); }
                        catch (Exception e) { Debug.LogError($"ForceStopExecute failed for unit {unitName}: {e}"); }
                    }

                    // Drops the pending command, so the next StartCommandExecution has nothing to
                    // run until a new one is set.
                    commandItem = null;
                }

                public void ForceStopCommand()
                {
                    // Kept as another name that stops all tasks and cancels their command effects.
                    ForceStopAllTasks();
                }

                /// <summary>
                /// Server-only and runs once. Stats are recorded first, then the cell is freed and
                /// tasks are stopped, visibility hooks are removed, two network ticks pass,
                /// visibility is withdrawn, clients animate, and after the animation delay the
                /// object is despawned.
                /// </summary>
                public virtual IEnumerator Collapse(PlayerInfo causerPlayerInfo)
                {
                    if (!IsServer || _collapseStarted)
                    {
                        yield break;
                    }

                    _collapseStarted = true;
                    // location is read here without a null check.
                    Debug.Log("Unit " + unitName + " collapsed at cell " + location.OffsetCoordinates);
                    RegisterOwnDestructionStats();

                    HexCellRuntime prevLocation = location;
                    // The cell is freed only if it still points at this unit.
                    if (location != null && location.unitData == this)
                    {
                        location.unitData = null;
                    }

                    // The unit is taken out of the game's unit list before its tasks are stopped.
                    ServerGameManager.Instance.AllUnitsInGame.Remove(this);
                    ForceStopCommand();
                    if (prevLocation != null)
                    {
                        // Listeners get the vacated cell just as they would after a move.
                        OnUnitChangeCell?.Invoke(this, prevLocation);
                    }

                    NetworkManager.NetworkTickSystem.Tick -= OnNetworkTick; // выключаем проверку видимости для убитого юнита
                    NetworkObject.CheckObjectVisibility -= CheckVisibility;

                    yield return new WaitForNetworkTick(1); // чтобы была хотя бы одна проверка видимости на сервере

                    // Raised after the unit has been out of the tick-based visibility updates for
                    // one network tick.
                    OnUnitCollapse?.Invoke(this, causerPlayerInfo);

                    yield return new WaitForNetworkTick(1);

                    // A copy is passed because RemoveFromVisibilityCells removes entries from
                    // visibleCells while it iterates.
                    RemoveFromVisibilityCells(new List<HexCellRuntime>(visibleCells));
                    visibleCells.Clear();

                    // Plays CollapseAnimation on every client.
                    UnitCollapseClientRpc();

                    // Событие уничтожения юнита для игрового лога.
                    Assets.Scripts.GameLog.GameLogger.GameLogEventDto collapseEvent = Assets.Scripts.GameLog.GameLogger.CreateUnitDestroyedEvent(this, causerPlayerInfo);
                    // The log event is published only when one was created and a ClientManager
                    // instance exists.
                    if (collapseEvent != null && ClientManager.Instance != null)
                    {
                        ClientManager.Instance.PublishGameLogEvent(collapseEvent);
                    }

                    // Waits for the explosion effect to finish, plus a short margin, before
                    // deactivating and despawning.
                    yield return new WaitForSeconds(collapseAnimationDuration + 0.2f);
                    gameObject.SetActive(false);
                    NetworkObject networkObject = GetComponent<NetworkObject>();
                    // The object is despawned only if it is still spawned, so one already
                    // despawned elsewhere is skipped.
                    if (networkObject.IsSpawned == true)
                        networkObject.Despawn();
                }

                /// <summary>
                /// Уход юнита с поля без взрыва (хозяин сдался): без OnUnitCollapse
                /// и без анимации разрушения.
                /// </summary>
                public void WithdrawFromBattle()
                {
                    // Shares the _collapseStarted guard with Collapse, so a unit either collapses
                    // or withdraws, never both.
                    if (!IsServer || _collapseStarted)
                        return;
                    StartCoroutine(WithdrawRoutine());
                }

                private IEnumerator WithdrawRoutine()
                {
                    // Set at once, so later damage to zero starts a Collapse that stops at its
                    // guard, and any later heal is ignored.
                    _collapseStarted = true;
                    Debug.Log($"[UnitData] {unitName} уходит с поля: хозяин сдался (клетка {location?.OffsetCoordinates}).");

                    // Статистика — как у Collapse, но без OnUnitCollapse
                    BattleStats.CaptureIdentity(this);
                    // Marked as surrendered instead of destroyed, and no kill is credited.
                    BattleStats.surrendered = true;

                    HexCellRuntime prevLocation = location;
                    if (location != null && location.unitData == this)
                        location.unitData = null;

                    ServerGameManager.Instance.AllUnitsInGame.Remove(this);
                    ForceStopCommand();
                    if (prevLocation != null)
                        OnUnitChangeCell?.Invoke(this, prevLocation);

                    // The withdrawal is recorded with the cell the unit left.
                    Assets.Scripts.MatchRecord.MatchRecorder.RecordUnitWithdrawn(this, prevLocation);

                    NetworkManager.NetworkTickSystem.Tick -= OnNetworkTick;
                    NetworkObject.CheckObjectVisibility -= CheckVisibility;

                    // Как у Collapse: дать хотя бы одну проверку видимости, чтобы сеть скрыла юнит
                    yield return new WaitForNetworkTick(1);

                    // A copy again, because the removal changes visibleCells during iteration.
                    RemoveFromVisibilityCells(new List<HexCellRuntime>(visibleCells));
                    visibleCells.Clear();

                    // Unlike Collapse there is no client animation and no delay before
                    // deactivating.
                    gameObject.SetActive(false);
                    NetworkObject networkObject = GetComponent<NetworkObject>();
                    if (networkObject.IsSpawned == true)
                        networkObject.Despawn();
                }

                public virtual IEnumerator CollapseAnimation()
                {
                    // Without the true argument only renderers on active children are hidden.
                    Renderer[] renderers = this.gameObject.GetComponentsInChildren<Renderer>(); // это чтоб у модельки прорисовка ушла, но обьект не уничтожался

                    foreach (Renderer rend in renderers)
                    {
                        rend.enabled = false;
                    }

                    // Without an effect set, the coroutine ends right after hiding the renderers.
                    if (explosureEffect != null)
                    {
                        // The effect is placed at the unit's position and destroyed after
                        // collapseAnimationDuration.
                        GameObject vfx = Instantiate(explosureEffect, this.gameObject.transform.position, Quaternion.identity);
                        yield return new WaitForSeconds(collapseAnimationDuration);
                        Destroy(vfx);
                    }
                }

                [ClientRpc]
                protected virtual void UnitCollapseClientRpc() // применяется при взрыве юнита
                {
                    // Runs on each client that receives the RPC, including a host.
                    StartCoroutine(CollapseAnimation());
                }

                public override void OnNetworkDespawn()
                {
                    base.OnNetworkDespawn();
                    // подписки из OnNetworkSpawn снимаются и на выделенном сервере
                    try { NetworkManager.NetworkTickSystem.Tick -= OnNetworkTick; } catch { }
                    try { NetworkObject.CheckObjectVisibility -= CheckVisibility; } catch { }
                    // Client instances remove their own handlers and view and clear the cell and
                    // visibility state they built locally.
                    if (IsClient)
                    {
                        try { CurrentHealth.OnValueChanged -= OnHealthUpdate; } catch { }
                        try { OffsetCoordinates.OnValueChanged -= OnOffsetCoordinatesChanged; } catch { }
                        try { playerInfo.OnValueChanged -= OnOwnerChangedUpdateRing; } catch { }
                        if (unitUIView != null)
                        {
                            // Destroys the separately instantiated view, which is not a child of
                            // the unit.
                            Destroy(unitUIView.gameObject);
                            unitUIView = null;
                        }
                        // Clients remove the unit from the unit list as well.
                        ServerGameManager.Instance.AllUnitsInGame.Remove(this);
                        if (location != null)
                        {
                            // The back-reference is cleared without checking that it still points
                            // at this unit.
                            location.unitData = null;
                        }
                        // A copy is passed for the same reason as in Collapse; the list is then
                        // emptied.
                        RemoveFromVisibilityCells(new List<HexCellRuntime>(visibleCells));
                        visibleCells.Clear();
                    }
                    
                }
            }
        }
