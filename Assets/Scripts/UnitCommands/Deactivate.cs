/*
 * Plans and carries out a no-damage suppression of one visible hex. If the target is beyond the
 * action radius, the unit first drives along the part of a Move path that brings it into range.
 * The same split into driven cells decides the reachable cells, the cost and the time estimate. On
 * execution it spawns a networked effect and deactivates any unit already on the cell. It then
 * starts a passive watcher that also catches units entering later, for as long as execute mode
 * lasts, and removes the effect at the end. The command itself holds the turn only for
 * effectDuration.
 */
using Assets.Scripts.MapDefiners;
using Assets.Scripts.MatchRecord;
using Assets.Scripts.Units;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Deactivate: команда без урона. Машина при необходимости подъезжает на
    /// дистанцию действия и ставит зону на клетку: любой юнит, который стоит на ней
    /// или войдёт в неё до конца режима исполнения, теряет приказ до конца хода
    /// (Unit.DeactivateUntilTurnEnd). Контрольная точка не приносит владельцу
    /// очков за этот ход.
    /// </summary>
    class Deactivate : UnitCommand
    {
        /// <summary>
        /// Starting cooldown that Reset writes into Cooldown.
        /// </summary>
        public const int DefaultCooldown = 2;

        [Tooltip("Эффект на клетке-цели: префаб с NetworkObject + SomeNetworkObject (внутри — Lightning aura). "
               + "Спаунится сервером, как эффект лечения, и живёт до конца режима исполнения.")]
        public GameObject deactivateEffect;

        [Tooltip("Сколько секунд после применения команда удерживает ход (импульс). "
               + "Зона на клетке действует дольше — до конца режима исполнения, но ход уже не держит.")]
        public float effectDuration = 3f;

        [Tooltip("Команда движения, которой машина подъезжает к дальней цели. "
               + "Пусто — берётся Move с этого же префаба. Без неё команда бьёт только "
               + "в пределах MaxDistanceForStep, как раньше.")]
        public Move moveCommand;

        /// <summary>
        /// The one effect instance this command tracks; spawning again overwrites it, and
        /// DespawnEffect clears it.
        /// </summary>
        private GameObject vfx;

        public override void Awake()
        {
            base.Awake();
            if (moveCommand == null)
            {
                moveCommand = GetComponent<Move>();
            }
        }

        public void Reset()
        {
            // Unity calls Reset when the component is added or reset in the editor, so these are
            // only the inspector defaults.
            Cooldown = DefaultCooldown;
            MaxDistanceForStep = 3;
            CostPerCell = 1;
            DisplayName = "Deactivate";
            Hint = "Select a cell: the vehicle drives into range if needed, then any unit in that cell "
                 + "(now or later this turn) loses its orders";
            Description = "Suppresses the target cell until the end of this turn: a unit standing there "
                        + "or entering it drops its orders and does nothing until the turn ends. "
                        + "A control point gives its owner no points this turn. No damage.";
        }

        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            float moveTime = 0f;
            // Only the driven prefix counts as travel. With a 5-step way and radius 3, the first
            // cell within 3 hexes of the target is at index 2, so two steps are estimated (three
            // cells) plus effectDuration.
            int driven = DrivenCellCount(way);
            if (moveCommand != null && driven > 0)
            {
                moveTime = moveCommand.EstimateDuration(way.Take(driven + 1).ToList(), options);
            }
            return moveTime + effectDuration;
        }

        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            List<HexCellRuntime> cells = new List<HexCellRuntime>();

            // An empty list means nothing can be targeted right now.
            if (!canExecute.Value || getCurrentCooldown() > 0)
            {
                return cells;
            }

            HexCellRuntime start = unitData.location;
            int stepsAlreadyUsed = 0;
            CommandItem current = unitData.commandItem;
            if (current != null)
            {
                // Продолжать можно только ход, спланированный этой же командой
                if (current.CommandType != this || current.way == null || current.way.Count == 0)
                {
                    return cells;
                }
                // Добавляемся с конца уже спланированного хода: тот же набор
                // клеток, что даёт Prepare(cell, options) с зажатым Shift.
                start = current.way.Last();
                // Steps already planned reduce the remaining reach; a planned way of three cells
                // uses two steps.
                stepsAlreadyUsed = current.way.Count - 1;
            }

            // Reach is the action radius plus Move's step range. With radius 3 and a Move range of
            // 4 this gives 7, or 5 after two planned steps.
            int limit = MaxTotalDistance - stepsAlreadyUsed;
            if (limit <= 0)
            {
                return cells;
            }

            if (!ServerSettings.Instance.withoutMoveLimit.Value)
            {
                // Проезд съедает инициативу как Move: стоимость клеток, по которым едет
                // машина, не должна быть дороже лимита
                int scoreLeft = ServerSettings.Instance.maxCostPerMove.Value - commandScore - FixCost;
                if (scoreLeft < 0)
                {
                    return cells;
                }
                int moveCost = moveCommand != null ? moveCommand.CostPerCell : 0;
                if (moveCost > 0)
                {
                    // Only driving is paid for; the action radius is free. With 6 initiative left
                    // and a per-cell cost of 2, three cells can be driven, so 3 + 3 - 0 = 6 caps
                    // the reach of 7. Integer division rounds down.
                    int affordableDistance = (scoreLeft / moveCost) + MaxDistanceForStep - stepsAlreadyUsed;
                    if (affordableDistance < limit)
                    {
                        limit = affordableDistance;
                    }
                }
            }

            if (limit <= 0)
            {
                return cells;
            }

            // The cube range only gives candidates; a cell is kept only if a real path to it fits
            // within the limit, since obstacles can make the path longer than the hex distance.
            foreach (HexCellRuntime cell in GameMapController.GetCellsInCubeRange(start, limit))
            {
                if (cell == start || !IsValidTarget(cell))
                {
                    continue;
                }
                List<HexCellRuntime> way = BuildSegment(start, cell);
                if (way == null || way.Count == 0 || way.Count - 1 > limit)
                {
                    continue;
                }
                cells.Add(cell);
            }

            return cells;
        }

        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            if (!canExecute.Value || getCurrentCooldown() > 0)
            {
                return null;
            }

            if (!IsValidTarget(targetCell))
            {
                return null;
            }

            // С зажатым Shift продолжаем ход, уже спланированный этой же командой;
            // иначе путь строится от текущей клетки машины.
            CommandItem current = unitData.commandItem;
            List<HexCellRuntime> way;
            // Shift appends to this command's own plan. Any other plan, or no Shift, starts the
            // path again from the unit's current cell.
            if (options != null && options.keyShiftPressed && current != null
                && current.CommandType == this && current.way != null && current.way.Count > 0)
            {
                way = new List<HexCellRuntime>(current.way);
                List<HexCellRuntime> segment = BuildSegment(way.Last(), targetCell);
                if (segment == null || segment.Count == 0)
                {
                    return null;
                }
                // A segment begins at the cell it was built from, which is already the end of the
                // way, so that cell is skipped to avoid listing it twice.
                way.AddRange(segment.Skip(1));
            }
            else
            {
                way = BuildSegment(unitData.location, targetCell);
                if (way == null || way.Count == 0)
                {
                    return null;
                }
            }

            foreach (HexCellRuntime cell in way)
            {
                // A single unusable cell anywhere on the way rejects the whole plan.
                if (!cell.isOK())
                {
                    return null;
                }
            }
            if (way.Count - 1 > MaxTotalDistance)
            {
                return null;
            }
            if (!ServerSettings.Instance.withoutMoveLimit.Value)
            {
                // The drive limit applies only to the cells actually driven. Cells after the unit
                // comes into range cost nothing and do not count.
                if (DrivenCellCount(way) > (moveCommand != null ? moveCommand.MaxDistanceForStep : 0))
                {
                    return null;
                }
            }

            return new CommandItem
            {
                CommandType = this,
                way = way,
                TargetCell = targetCell,
                HaveTarget = true,
                Cost = CalculateCost(way, targetCell),
            };
        }

        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null)
        {
            // Only the driven prefix is charged. With FixCost 1, a per-cell cost of 2 and two
            // driven steps, the cost is 5; a target already in range costs only FixCost.
            int moveScore = moveCommand != null ? moveCommand.CostPerCell * DrivenCellCount(way) : 0;
            return FixCost + moveScore;
        }

        private int MaxTotalDistance
        {
            get
            {
                // Without a Move the unit cannot drive, so its reach is just the action radius.
                return MaxDistanceForStep + (moveCommand != null ? moveCommand.MaxDistanceForStep : 0);
            }
        }

        private List<HexCellRuntime> BuildSegment(HexCellRuntime from, HexCellRuntime to)
        {
            if (moveCommand == null)
            {
                // Без Move машина стоит на месте: цель — только в радиусе действия
                if (from == to) return new List<HexCellRuntime> { from };
                return HexMetrics.HexDistance(from.getCubeCoordinates(), to.getCubeCoordinates()) <= MaxDistanceForStep
                    ? new List<HexCellRuntime> { from, to } : null;
            }
            // Uses Move's own cell check, so the path avoids the cells Move would refuse to enter.
            return GameMapController.getWay(from, to, moveCommand.CheckWayCells);
        }

        /// <summary>
        /// Сколько клеток пути проезжает машина: до первой клетки, с которой
        /// цель в радиусе действия; если такой нет — весь путь.
        /// </summary>
        private int DrivenCellCount(List<HexCellRuntime> way)
        {
            // An empty or single-cell way means the unit is already where it acts, so nothing is
            // driven.
            if (way == null || way.Count < 2)
            {
                return 0;
            }

            HexCellRuntime targetCell = way.Last();
            for (int i = 0; i < way.Count; i++)
            {
                if (HexMetrics.HexDistance(way[i].getCubeCoordinates(), targetCell.getCubeCoordinates()) <= MaxDistanceForStep)
                {
                    // The index equals the number of steps driven. Index 0 means the unit is
                    // already within range at the start of the way.
                    return i;
                }
            }
            // If no cell on the way is in range, the unit drives the whole way, and Execute will
            // then report the target as out of range.
            return way.Count - 1;
        }

        private bool IsValidTarget(HexCellRuntime cell)
        {
            if (cell == null || !cell.isOK())
            {
                return false;
            }
            // Свою клетку не деактивируем
            if (cell == unitData.location)
            {
                return false;
            }
            // Empty cells are valid targets; only cells the unit's team cannot see are refused.
            if (!cell.isVisibleForTeam(unitData.getPlayerTeam()))
            {
                return false;
            }
            return true;
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            if (way == null || way.Count == 0)
            {
                yield break;
            }

            HexCellRuntime targetCell = way.Last();
            // Машина подъезжает, только если цель дальше радиуса действия —
            // иначе команда срабатывает на месте
            int driven = DrivenCellCount(way);
            if (driven > 0 && moveCommand != null)
            {
                // Drives just the prefix plus the cell where the target comes into range. The rest
                // of the way only marks the target cell.
                yield return moveCommand.Execute(way.Take(driven + 1).ToList());
            }

            // The unit can be destroyed while driving, and then no zone is placed.
            if (unitData.isDead())
            {
                yield break;
            }
            // Если после проезда цель всё ещё вне радиуса — импульса не будет
            int remaining = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), targetCell.getCubeCoordinates());
            if (remaining > MaxDistanceForStep)
            {
                Debug.Log(
                    $"[Deactivate] {unitData.unitName}: после подъезда до цели {targetCell.OffsetCoordinates} " +
                    $"осталось {remaining} клеток при радиусе действия {MaxDistanceForStep} — импульса не будет");
                MatchRecorder.RecordEvent("deactivate_failed", new Dictionary<string, object> {
                    { "unit", MatchSnapshot.UnitRef(unitData) },
                    { "target", targetCell.OffsetCoordinates },
                    { "distance", remaining },
                    { "reason", "out_of_range_after_move" },
                });
                yield break;
            }

            yield return unitData.BeforeCommandExecute(this);

            Vector3 dir = (targetCell.transform.position - transform.position).normalized;
            if (dir != Vector3.zero)
            {
                transform.rotation = Quaternion.LookRotation(dir);
            }

            SpawnEffect(targetCell);
            Debug.Log(
                $"[Deactivate] {unitData.unitName} (команда {unitData.getPlayerTeam()}, {unitData.location.OffsetCoordinates}) " +
                $"ставит зону деактивации на клетку {targetCell.OffsetCoordinates} до конца хода");
            MatchRecorder.RecordEvent("deactivate_zone", new Dictionary<string, object> {
                    { "unit", MatchSnapshot.UnitRef(unitData) },
                    { "target", targetCell.OffsetCoordinates },
                });

            // A cell that is empty now is not a failure; the watcher below can still catch a unit
            // that enters it later.
            if (!TryApply(targetCell, delayed: false))
            {
                Debug.Log($"[Deactivate] клетка {targetCell.OffsetCoordinates} пуста — ждём, не войдёт ли кто до конца хода");
            }
            // Runs as a passive task, so the zone stays active after the wait below has released
            // the turn.
            Spawn(WatchCell(targetCell), TaskKind.Passive, this, 0f, "deactivate_zone", way, options);

            yield return new WaitForSeconds(effectDuration);
        }

        /// <summary>
        /// Пока идёт режим исполнения, каждый сетевой тик деактивирует юнита,
        /// вошедшего в клетку; затем убирает эффект.
        /// </summary>
        private IEnumerator WatchCell(HexCellRuntime targetCell)
        {
            // Retrying every tick is harmless: TryApply skips units that are already deactivated,
            // so each unit is hit only once.
            while (ServerGameManager.ExecuteMode.Value)
            {
                TryApply(targetCell, delayed: true);
                yield return new WaitForNetworkTick(1);
            }
            DespawnEffect();
        }

        private bool TryApply(HexCellRuntime targetCell, bool delayed)
        {
            UnitData victim = targetCell.unitData;
            // Skips an empty cell, the caster itself, dead units and units that are already
            // deactivated. Only a real application returns true.
            if (victim == null || victim == unitData || victim.isDead() || victim.IsDeactivated)
            {
                return false;
            }
            ApplyTo(victim, targetCell, delayed);
            return true;
        }

        private void ApplyTo(UnitData victim, HexCellRuntime targetCell, bool delayed)
        {
            // The order, task count and score are read before deactivation, so the log and the
            // match record describe what the unit had when it was hit.
            string droppedCommand = victim.commandItem != null && victim.commandItem.CommandType != null
                ? victim.commandItem.CommandType.GetType().Name
                : "";
            int stoppedTasks = victim.activeTasks.Count(t => !t.finished);
            IsCapturable point = victim as IsCapturable;
            // Only capturable points lose score; for any other unit the loss is recorded as 0.
            int lostScore = point != null ? point.GetScorePerTurn() : 0;

            victim.DeactivateUntilTurnEnd();

            // Юнит с прерванными задачами ставится в центр клетки; здания не двигаем
            if (stoppedTasks > 0 && !victim.isBuilding)
            {
                victim.transform.position = targetCell.transform.position + victim.ShiftInCell;
            }

            string pointNote = point != null
                ? $", владелец (команда {victim.getPlayerTeam()}) не получит {lostScore} очк. за этот ход"
                : "";
            string how = delayed ? "вошёл в зону" : "накрыт импульсом";
            Debug.Log(
                $"[Deactivate] {unitData.unitName} (команда {unitData.getPlayerTeam()}, {unitData.location.OffsetCoordinates}) деактивировал " +
                $"{victim.unitName} (команда {victim.getPlayerTeam()}, {targetCell.OffsetCoordinates}, {how}) до конца хода: " +
                $"сброшен приказ '{droppedCommand}', остановлено задач: {stoppedTasks}{pointNote}");
            MatchRecorder.RecordEvent("deactivate", new Dictionary<string, object> {
                    { "unit", MatchSnapshot.UnitRef(unitData) },
                    { "target", targetCell.OffsetCoordinates },
                    { "target_unit", MatchSnapshot.UnitRef(victim) },
                    { "delayed", delayed },
                    { "dropped_command", droppedCommand },
                    { "tasks_stopped", stoppedTasks },
                    { "score_lost", lostScore },
                });

            PublishGameLog(victim, point, lostScore, targetCell);
        }

        private void PublishGameLog(UnitData victim, IsCapturable point, int lostScore, HexCellRuntime targetCell)
        {
            // Without a ClientManager there is nowhere to publish, and the event is dropped.
            if (ClientManager.Instance == null)
            {
                return;
            }
            PlayerInfo actor = unitData.getPlayerInfo();
            PlayerInfo victimOwner = victim.getPlayerInfo();
            GameLog.GameLogger.GameLogEventDto dto = new GameLog.GameLogger.GameLogEventDto
            {
                eventType = "unit_deactivated",
                unitNetworkId = victim.IsSpawned ? victim.NetworkObjectId : 0UL,
                actorTeamId = actor != null ? actor.TeamId : -1,
                actorPlayerGlobalId = actor != null && actor.PlayerGlobalId != null ? actor.PlayerGlobalId : string.Empty,
                actorPlayerName = actor != null && actor.Name != null ? actor.Name : string.Empty,
                targetTeamId = victimOwner != null ? victimOwner.TeamId : -1,
                targetPlayerId = victimOwner != null && victimOwner.PlayerGlobalId != null ? victimOwner.PlayerGlobalId : string.Empty,
                targetPlayerName = victimOwner != null && victimOwner.Name != null ? victimOwner.Name : string.Empty,
                unitName = victim.unitName ?? string.Empty,
                pointName = point != null ? point.GetPointDisplayName() : string.Empty,
                cell = targetCell.OffsetCoordinates,
                amount = lostScore,
                payload = string.Empty,
            };
            ClientManager.Instance.PublishGameLogEvent(dto, default(ClientRpcParams));
        }

        private void SpawnEffect(HexCellRuntime targetCell)
        {
            if (deactivateEffect == null)
            {
                Debug.LogWarning($"[Deactivate] {unitData.unitName}: на команде не задан deactivateEffect — эффект не показан");
                return;
            }
            vfx = Instantiate(deactivateEffect, targetCell.transform.position, Quaternion.identity);
            vfx.layer = LayerMask.NameToLayer("EffectsLayer");

            // Without these settings, clients would not get the cell, the owner or forced
            // visibility for the effect.
            SomeNetworkObject netObj = vfx.GetComponent<SomeNetworkObject>();
            if (netObj != null)
            {
                netObj.location = targetCell;
                netObj.playerOwner = unitData.getPlayerInfo();
                netObj.AlwaysVisible = true;
            }
            else
            {
                Debug.LogWarning($"[Deactivate] на префабе эффекта {deactivateEffect.name} нет SomeNetworkObject — клиенты его не увидят");
            }

            NetworkObject networkObject = vfx.GetComponent<NetworkObject>();
            if (networkObject != null)
            {
                // Spawned with the casting player's client as owner.
                networkObject.SpawnWithOwnership(unitData.getPlayerInfo().ClientId);
            }
            else
            {
                Debug.LogWarning($"[Deactivate] на префабе эффекта {deactivateEffect.name} нет NetworkObject — эффект останется только на сервере");
            }
        }

        private void DespawnEffect()
        {
            if (vfx == null)
            {
                return;
            }
            NetworkObject networkObject = vfx.GetComponent<NetworkObject>();
            // A networked instance must be despawned through Netcode; an instance that only exists
            // on the server is destroyed directly.
            if (networkObject != null && networkObject.IsSpawned)
            {
                networkObject.Despawn();
            }
            else
            {
                Destroy(vfx);
            }
            // Clearing the field makes a second call, such as from ForceStopExecute after
            // WatchCell has ended, do nothing.
            vfx = null;
        }

        public override void ForceStopExecute()
        {
            DespawnEffect();
        }

        /// <summary>
        /// Рисует путь команды; если в пути одна клетка — линия идёт от текущей
        /// клетки машины.
        /// </summary>
        public override void Visualise()
        {
            CommandItem item = VisualisedCommand;
            if (item == null || item.way == null || item.way.Count == 0)
            {
                return;
            }

            List<HexCellRuntime> way = new List<HexCellRuntime>(item.way);
            if (way.Count < 2)
            {
                // A plan that ends where it starts still needs two points to draw a line, so the
                // unit's current cell is put in front.
                way.Insert(0, unitData.location);
            }
            DrawPathLine(way, PlanColor(0.5f));
        }
    }
}
