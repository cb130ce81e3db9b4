using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Assets.Scripts.Units;
using Assets.Scripts.MatchRecord;
using Assets.Scripts.MapDefiners;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Moves the unit cell by cell along its path. It claims each cell after a third of the step
    /// and can wait for a passing ally, shortening the route for each wait.
    /// </summary>
    class Move : UnitCommand
    {
        public float Speed;                                        // legacy-скорость, используется без бюджета времени хода
        public float rotationSpeed = 10f;
        public string animationName = "";


        protected int pendingRouteCut; // сколько клеток отсечено от конца пути при ожиданиях
        protected int routeCellsLeft = -1; // сколько клеток пути осталось; -1 - не задано

        /// <summary>
        /// For example, MaxDistanceForStep 4 gives 0.25. Max(1, …) avoids division by zero when it
        /// is 0.
        /// </summary>
        public override float DefaultTurnTimeShare { get { return 1f / Mathf.Max(1, MaxDistanceForStep); } }   // доля хода на один шаг

        // число шагов: шаг = одна единица работы, независимо от расстояния
        public override float EstimateWorkUnits(List<HexCellRuntime> way, OptionClass options = null)
        {
            // A missing path is estimated as a full-length move.
            if (way == null || way.Count == 0) return MaxDistanceForStep;
            // Steps exclude the start cell: a 5-cell way is 4 work units.
            return Mathf.Max(0, way.Count - 1);
        }

        // legacy: длина пути, делённая на скорость
        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
           // A non-positive speed or a path under two cells takes no time.
           if (Speed <= 0f || way == null || way.Count < 2) return 0f;
            float totalDistance = 0f;
            for (int i = 1; i < way.Count; i++)
            {
                // A pair with a null cell adds no distance.
                if (way[i] == null || way[i - 1] == null) continue;
                totalDistance += Vector3.Distance(way[i - 1].transform.position, way[i].transform.position);
            }
            return totalDistance / Speed;                               
        }

        // скорость текущего шага: при бюджете времени шаг проходится за одну единицу работы
        protected float ResolveStepSpeed(float stepDistance)
        {
            if (!UsesTurnTimeBudget) return Speed;
            // The 0.01 floor keeps the division finite. For example, distance 1.5 with
            // TimePerWorkUnit 0.5 gives speed 3, so the step lasts 0.5 s.
            float unitWork = Mathf.Max(0.01f, TimePerWorkUnit);
            return stepDistance / unitWork;
        }

        // длительность одного шага на клетку
        protected float OneCellDuration(float stepDistance)
        {
            if (UsesTurnTimeBudget) return TimePerWorkUnit;
            // !(Speed > 0) also rejects NaN.
            if (!(Speed > 0f)) return 0f;
            return stepDistance / Speed;
        }

        // в клетке стоит союзник, который сейчас движется дальше (клетка - не конец его пути)
        protected bool IsPassingAllyInCell(HexCellRuntime cell)
        {
            Assets.Scripts.Units.UnitData u = cell != null ? cell.unitData : null;
            if (u == null || u == unitData || u.isBuilding || u.isDead()) return false;
            if (u.getPlayerTeam() != unitData.getPlayerTeam()) return false;

            if (!u.HasActiveTask()) return false;     // союзник ничего не выполняет
            CommandItem allyCommand = u.commandItem;
            if (allyCommand == null || !(allyCommand.CommandType is Move)) return false;      // союзник не движется
            if (allyCommand.way == null || allyCommand.way.Count < 2) return false;            // пути нет
            // An ally whose path ends in this cell will stay there, so waiting for it would be
            // pointless.
            return allyCommand.way.Last() != cell;                                    // клетка - не конец его пути
        }

        // решает, ждать ли освобождения клетки: за ожидание с конца пути отсекается одна клетка
        protected bool TryTakeWaitTime(HexCellRuntime cell, int cellsLeft)
        {
            if (!IsPassingAllyInCell(cell)) return false;
            // Each wait cuts one cell off the end of the route; with fewer than two cells left
            // there is nothing to cut.
            if (cellsLeft < 2) return false;                // отсекать уже нечего

            // pendingRouteCut is applied later only while routeCellsLeft is unset (-1); otherwise
            // routeCellsLeft itself is decremented.
            pendingRouteCut++;
            if (routeCellsLeft >= 0) routeCellsLeft--;
            MatchRecorder.RecordEvent("move_wait", new Dictionary<string, object>
            {
                { "unit", MatchSnapshot.UnitRef(unitData) },
                { "cell", cell.OffsetCoordinates },
                { "blocker", MatchSnapshot.UnitRef(cell.unitData) },
                { "route_left", cellsLeft - 1 }
            });
            return true;
        }

        // ждёт не дольше одного шага, пока клетка не освободится или юнит не погибнет
        protected IEnumerator WaitForBusyCell(HexCellRuntime cell, float stepDistance, float tickDt)
        {
            float waitDuration = OneCellDuration(stepDistance);
            float waited = 0f;
            // Bounded by one step's duration, and elapsed time is counted in ticks. A zero
            // duration returns immediately.
            while (waited < waitDuration)
            {
                if (unitData.isDead() || cell.isFree()) yield break;
                yield return new WaitForNetworkTick(1);
                waited += tickDt;
            }
        }

        // забирает накопленное число отсечённых клеток
        protected int TakePendingRouteCut()
        {
            int cut = pendingRouteCut;
            pendingRouteCut = 0;
            return cut;
        }

        // в начале хода счётчики пути сбрасываются
        public override void OnTurnStart()
        {
            base.OnTurnStart();
            pendingRouteCut = 0;
            routeCellsLeft = -1;
        }

        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {


            HexCellRuntime startCell;
            int pathCost = 0; //   затраты на уже запланированный путь
            int effectiveMaxDistance = MaxDistanceForStep;
            // A continued plan starts from the last planned cell, and its steps use up distance.
            // For example, Max 6 with a 3-cell plan gives pathCost 2 and a remaining 4.
            if (unitData.commandItem != null && unitData.commandItem.way != null && unitData.commandItem.way.Count > 0)
            {
                startCell = unitData.commandItem.way.Last();
                pathCost = unitData.commandItem.way.Count - 1;
                effectiveMaxDistance = MaxDistanceForStep - pathCost;
            }
            else
            {
                startCell = this.unitData.location;
            }
            if (!ServerSettings.Instance.withoutMoveLimit.Value)
            {
                // Integer division truncates. For example, maxCostPerMove 10, commandScore 4 and
                // CostPerCell 2 allow 3 cells.
                int restUnitScore = (ServerSettings.Instance.maxCostPerMove.Value - commandScore) / CostPerCell;
                if (restUnitScore < effectiveMaxDistance) effectiveMaxDistance = restUnitScore;
            }
            // Cube range is straight-line distance; real path lengths are checked below.
            List<HexCellRuntime> cellsInCubeRange = GameMapController.GetCellsInCubeRange(startCell, effectiveMaxDistance);
            cellsInCubeRange.Remove(startCell);
            List<HexCellRuntime> res = new List<HexCellRuntime>();

            foreach (var cell in cellsInCubeRange)
            {
                if (!cell.isOK()) continue; // пустые ячейки не подходят
                // Needed separately because, when continuing a plan, startCell differs from
                // location.
                if ((cell == unitData.location)) continue; // текущая клетка юнита не подходит
                if (cell.slopeDirection != HexMetrics.EdgeDirection.None) continue;

                // Containers pass this filter; CheckWayCells then decides whether this unit fits
                // inside.
                if ((cell.unitData != null) && (cell.unitData.isBuilding) && (!(cell.unitData is UnitContainer))) continue; // для перемещения нельзя выбирать ячейки с зданиями, кроме контейнеров
                List<HexCellRuntime> way = GameMapController.getWay(startCell, cell, CheckWayCells);
                if (way == null || way.Count == 0) continue; // если пути нет, то ячейка не подходит
                // Planned and new steps together must fit MaxDistanceForStep.
                if (pathCost + way.Count - 1 > MaxDistanceForStep) continue;
                // Unlike the range cap above, this check also counts FixCost.
                if ((way.Count - 1) * CostPerCell + commandScore + FixCost > ServerSettings.Instance.maxCostPerMove.Value) continue; // затраты больше, чем юнит может позволить себе за ход

                res.Add(cell);
            }

            return res;
        }

        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {

            List<HexCellRuntime> way;
            int restMaxDistance = MaxDistanceForStep;   // наибольшая длина пути

            if (!canExecute.Value) return null;

            // Shift appends to the current plan; Skip(1) drops the junction cell that both parts
            // share.
            if ((options != null) && (options.keyShiftPressed) && (unitData.commandItem != null) && (unitData.commandItem.way != null))
            {
                way = new List<HexCellRuntime>(unitData.commandItem.way);
                List<HexCellRuntime> addedWay = BuildWay(unitData.commandItem.way.Last(), targetCell);
                way.AddRange(addedWay.Skip(1));
            }
            else
            {
                way = BuildWay(unitData.location, targetCell);
            }

            if (way.Count == 0)
            {
                return null;
            }
            // Only the length is checked here, against the whole route including any appended
            // part. withoutMoveLimit skips even that.
            if (ServerSettings.Instance.withoutMoveLimit.Value || (way.Count - 1 <= restMaxDistance))
            {
                foreach (HexCellRuntime oneCell in way)
                {
                    if (!oneCell.isOK())
                    { return null; }
                }
                if ((targetCell.slopeDirection != HexMetrics.EdgeDirection.None))
                {
                    return null;
                }

                // For example, 4 cells with CostPerCell 2 and FixCost 1 cost 3 * 2 + 1 = 7.
                return new CommandItem { way = way, Cost = (way.Count - 1) * CostPerCell + FixCost, CommandType = this, TargetCell = targetCell };
            }
            return null;
        }
        protected virtual List<HexCellRuntime> BuildWay(HexCellRuntime from, HexCellRuntime to)
        {
            return GameMapController.getWay(from, to, CheckWayCells);
        }
        public bool CheckWayCells(HexCellRuntime from, HexCellRuntime to)
        {
            // Used as the path filter, so it applies to every cell on a route. A building is
            // passable only if it is a container listing this unit's ID.
            if ((to.unitData != null) && (to.unitData.isBuilding))
            {
                UnitContainer container = to.unitData as UnitContainer;
                if ((container != null) && (container.canContainUnitTypes != null) && container.canContainUnitTypes.Contains(unitData.unitID))
                {
                    return true;
                }
                else return false;
            }
            else
            if (to.passability == MapDefiners.HexCell.CellPassability.InfantryOnly)
            {
                if (unitData is Assets.Scripts.Units.SoldierSquad)// пехотный отряд проходит и такие клетки
                {
                    return true;
                }
                return false; // остальные юниты не могут заходить в эти клетки
            }
            return true;
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            bool fastBreak = false;
            // Movement advances per network tick, not per frame. At a tick rate of 30, each tick
            // is about 0.033 s.
            float tickDt = 1f / NetworkManager.NetworkConfig.TickRate;

            if (unitData != null)
            {
                // Cleared before the optional start delay, so the unit stops guarding as soon as
                // the move begins.
                unitData.unitTags.Remove("Guarding");                                 // начав движение, юнит перестаёт охранять
            }

            if ((options != null) && (options.delayBeforeStart > 0))
            {
                yield return new WaitForSeconds(options.delayBeforeStart);
            }
            unitData.RunAnimation(animationName);

            // The bound is re-read every iteration because waits can lower lastIndex.
            int lastIndex = way.Count - 1;   // конец пути может укоротиться на лету при ожиданиях
            for (int i = 0; i <= lastIndex; i++)
            {
                HexCellRuntime wayCell = way[i];
                if (unitData.isDead())
                {
                    // Clears occupancy only if the cell still points to this unit.
                    if (unitData.location != null && unitData.location.unitData == unitData)           // погибший юнит освобождает клетку
                        unitData.location.unitData = null;
                    yield break;
                }
                if (fastBreak) break;

                // Only at the last cell: the unit is handed to a container and the move ends
                // there, skipping the idle animation. A non-container building just ends the move.
                if (wayCell.unitData != null && wayCell.unitData.isBuilding && i == lastIndex)
                {
                    UnitContainer container = wayCell.unitData as UnitContainer;
                    if (container != null) container.AcceptUnitInContainer(unitData);
                    yield break;
                }   // конец пути в здании - юнит входит в контейнер

                bool arrived = false;
                while (!arrived && !fastBreak)
                {
                    // Re-read on each retry, so after a retreat the step restarts from the unit's
                    // own cell.
                    Vector3 startPosition = this.transform.position;
                    Vector3 targetPosition = wayCell.transform.position + unitData.ShiftInCell;
                    float totalDistance = Vector3.Distance(startPosition, targetPosition);
                    float stepSpeed = ResolveStepSpeed(totalDistance);

                    bool retreat = false;
                    bool waitAndRetry = false;

                    while (Vector3.Distance(this.transform.position, targetPosition) > 0.01f)
                    {
                        this.transform.position = Vector3.MoveTowards(this.transform.position, targetPosition, stepSpeed * tickDt);

                        Vector3 direction = (targetPosition - this.transform.position).normalized;
                        // At the target the direction is zero, and LookRotation would be
                        // undefined.
                        if (direction != Vector3.zero)
                        {
                            Quaternion lookRotation = Quaternion.LookRotation(direction);
                            this.transform.rotation = Quaternion.Slerp(this.transform.rotation, lookRotation, rotationSpeed * tickDt);
                        } // Движение юнита

                        // For example, a step of 3 units claims the cell after 1 unit. After a
                        // refusal, retreat blocks a second claim during the same pass.
                        if (!retreat && unitData.location != wayCell && Vector3.Distance(startPosition, this.transform.position) >= totalDistance / 3f)
                        {  // пройдя треть шага, юнит занимает следующую клетку
                            if (!unitData.changeCell(wayCell, false))
                            {
                                // Counts from this cell to the end inclusive. For example,
                                // lastIndex 5 and i 2 give 4.
                                int cellsLeft = routeCellsLeft >= 0 ? routeCellsLeft : lastIndex - i + 1;
                                waitAndRetry = TryTakeWaitTime(wayCell, cellsLeft); // ждать ли освобождения клетки
                                retreat = true;
                                targetPosition = unitData.location.transform.position + unitData.ShiftInCell;  // клетка занята - возвращаемся в свою
                            }
                        }
                        yield return new WaitForNetworkTick(1);
                    }
                    this.transform.position = targetPosition;

                    // Only a successful claim counts as arrival; a retreat repeats the step or
                    // stops the move.
                    if (!retreat)
                    {
                        arrived = true;
                    }
                    else if (waitAndRetry)
                    {   // ждём, пока клетка не освободится, затем пробуем шаг снова
                        bool cellFreed = false;
                        int cellsLeft;
                        do
                        {
                            yield return WaitForBusyCell(wayCell, totalDistance, tickDt);
                            if (unitData.isDead())
                            {
                                if (unitData.location != null && unitData.location.unitData == unitData)
                                    unitData.location.unitData = null;  
                                yield break;
                            }
                            // The cut is applied to lastIndex only while routeCellsLeft is unset;
                            // otherwise the counter already holds it.
                            if (routeCellsLeft < 0) lastIndex -= TakePendingRouteCut();   // укорачиваем путь на время ожидания
                            // Leaves the wait loop so the outer while retries the same step.
                            if (wayCell.isFree()) { cellFreed = true; break; }             // клетка освободилась - повторяем шаг
                            cellsLeft = routeCellsLeft >= 0 ? routeCellsLeft : lastIndex - i + 1;
                        }
                        while (TryTakeWaitTime(wayCell, cellsLeft));
                        if (!cellFreed)
                            fastBreak = true;                                              // дождаться не удалось - движение прекращается
                    }
                    else
                        fastBreak = true;  // клетка занята и ждать нельзя - движение прекращается
                }
            }

            // Skipped when a derived command returns false; ForceStopExecute always switches to
            // idle.
            if (IdleAfterMove())
                unitData.RunAnimation("idle");
        }

        // переводить ли юнит в idle после движения; наследник может вернуть false, чтобы не прерывать свою анимацию
        protected virtual bool IdleAfterMove()
        {
            return true;
        }

        // выравнивание юнита по поверхности террейна
        private void AlignUnitToTerrain(float tickDt)
        {
            // позиции передних точек
            Vector3 posLeft = unitData.frontLeft.transform.position;
            Vector3 posRight = unitData.frontRight.transform.position;

            // высота террейна под точками
            float leftY = Terrain.activeTerrain.SampleHeight(posLeft);
            float rightY = Terrain.activeTerrain.SampleHeight(posRight);

            posLeft.y = leftY;
            posRight.y = rightY;

            // вектор от левой передней точки к правой
            Vector3 forward = posRight - posLeft;

            // нормаль поверхности по третьей (задней) точке, если она есть
            Vector3 normal;
            if (unitData.backLeft != null)
            {
                Vector3 posBack = unitData.backLeft.transform.position;
                float backY = Terrain.activeTerrain.SampleHeight(posBack);
                posBack.y = backY;

                Vector3 toBack = posBack - posLeft;

                normal = Vector3.Cross(forward, toBack).normalized;
            }
            else
            {
                // без задней точки нормаль строится по направлению вперёд
                normal = Vector3.Cross(forward, transform.forward).normalized;
            }

            // целевой поворот: прежнее направление вперёд, верх - по нормали
            Quaternion targetRotation = Quaternion.LookRotation(transform.forward, normal);

            // плавный поворот к целевому
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, 10f * tickDt);
        }

        // рисует линию запланированного пути
        public override void Visualise()
        {
            // Draws nothing when there is no planned route.
            CommandItem item = VisualisedCommand;
            if (item != null && item.way != null && item.way.Count > 0)
            {
                DrawPathLine(item.way, PlanColor(0.5f));
            }
        }

        // при принудительной остановке юнит переходит в idle
        public override void ForceStopExecute()
        {
            unitData.RunAnimation("idle");
        }
    }
}
