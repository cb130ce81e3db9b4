/*
 * Implements a short-range attack whose plan is a list of cells. Prepare accepts a target within
 * MaxDistanceForStep on its own, or, with Shift held over an existing plan, adds it when it
 * touches a planned cell, up to maxAttacksForActiveStep cells. Execute does nothing in passive
 * mode. In active mode it polls the planned cells for ten counted ticks, hitting each unit it can
 * raycast once per cell, and fires idle shots at the first cell when nothing is hit. Visualise and
 * VisualisationHide switch the highlight on the planned cells.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.MatchRecord;
using Assets.Scripts.Units;
using Unity.Netcode;
using UnityEngine;
 
namespace Assets.Scripts.UnitCommands
{
    class AttackAlternative : AttackSimple
    {
        /// <summary>
        /// Rejects targets farther than MaxDistanceForStep from the unit's cell before any list is
        /// built, so an added cell must also lie within that radius of the unit, not only next to
        /// the plan.
        /// </summary>
        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            // проверяем расстояние до цели
            if (MapDefiners.HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), targetCell.getCubeCoordinates()) > MaxDistanceForStep)
                return null;

            // 1- по умолчанию одиночный выстрел
            List<HexCellRuntime> cells;
            // 2- если выставленные команды и зажат шифт, то добавляем клетку.
            if ((options != null) && options.keyShiftPressed && (unitData.commandItem != null) && (unitData.commandItem.way != null))
            {
                // Copies the existing way, so the stored command item is left unchanged when the
                // new target is rejected further down.
                cells = new List<HexCellRuntime>(unitData.commandItem.way);
                var isNeighbor = false;
                foreach (var cell in cells)
                {
                    // A target joins the plan only when it is exactly one hex from some planned
                    // cell; a distance of 0 alone does not qualify.
                    if (MapDefiners.HexMetrics.HexDistance(cell.getCubeCoordinates(), targetCell.getCubeCoordinates()) == 1)
                    {
                        isNeighbor = true;
                        break;
                    }
                }

                if (isNeighbor)
                {
                    cells.Add(targetCell);
                }
                else
                    return null;
            } else
                cells = new List<HexCellRuntime>() {targetCell};

            // Cost grows with the cell count: three cells with CostPerCell 2 cost 6. A list longer
            // than maxAttacksForActiveStep yields no command.
            if (cells.Count <= maxAttacksForActiveStep)
                return new CommandItem()
                {
                    CommandType = this, Cost = cells.Count * CostPerCell, way = cells
                };
            return null;
        }

        /// <summary>
        /// Uses the same per-cell rule as Prepare; a null way costs 0.
        /// </summary>
        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null) => (way != null ? way.Count : 0) * CostPerCell;

        /// <summary>
        /// Declares no charges in either mode.
        /// </summary>
        public override int ChargesPerTurn(bool passive)
        {
            return 0;
        }

        
        /// <summary>
        /// Passive mode and a null or empty way end the coroutine before any turret lookup or
        /// firing.
        /// </summary>
        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            HexCellRuntime cellToAttack = null;

            var elapsedTime = 0f;
            var operationDt = 0.5f;
            var emptyShotTimer = 0f;


            var passive = options != null && options.passiveMode;

            // Keys each hit by unit ID and the cell's offset coordinates. A unit is hit at most
            // once per cell in one run, but it can be hit again after it moves to another planned
            // cell.
            var attackedPairs = new HashSet<(int unitID, Vector2Int cellCoords)>();

            if (passive)
            {
                yield break;
            }
            else
            {
                if (way == null)
                    yield break;
                // то есть если я активный
                if (way.Count == 0)
                    yield break;
                cellToAttack = way.Last();
            }

            // Uses a child named tower as the rotating weapon when present, otherwise turns the
            // whole unit.
            Transform weapon = transform.Find("tower");


            if (weapon == null) {
                weapon = transform;
            }
            var raycastMask = LayerMask.GetMask("Terrain");

            // ------------------------ САМО СОБОЙ, ЭТА ЧАСТЬ КОДА РАБОТАЕТ ТОЛЬКО ДЛЯ АКТИВНОГО РЕЖИМА
            while (elapsedTime < 5f)
            {
                // Reset each tick; it decides below whether the idle-shot timer advances or is
                // cleared.
                var attacked = false; // ставим флаг, что мы вообще не атаковали

                // пробегаемся по всему маршруту, который прошла огневая точка
                foreach (var cell in way)
                {
                    if (cell.unitData != null)
                    {
                        //пока непонятной природы, нельзя проверять только на соседние клетки, поэтому в цикле будет ВСЕ пройденный путь
                        var targetUnit = cell.unitData;

                        var pairKey = (targetUnit.unitID, cell.OffsetCoordinates);

                        // The pair check comes first, so an already-hit pair skips the raycast,
                        // which starts at firePoint.
                        if (!attackedPairs.Contains(pairKey) && RaycastToUnit(firePoint.transform.position, targetUnit, unitData))
                        {
                            // турель и выстрел — в клетку, где стоит поражённый юнит
                            yield return StartCoroutine(RotateTurretSmoothly(weapon,
                                cell.transform.position,
                                turretRotationSpeed));
                            
                            Assets.Scripts.MatchRecord.MatchRecorder.RecordShot(unitData, cell, attackPower, GetType().Name);

                            // Damage is applied here by ChangeHealth with the negated attackPower,
                            // before the projectile is launched.
                            targetUnit.ChangeHealth(-attackPower, unitData.getPlayerInfo(), false, "attack_alternative", unitData);
                            ShootStart(firePoint.transform.position,
                                weapon.rotation, cell.transform.position, 0f, cell);
                            
                            attackedPairs.Add(pairKey);
                            
                            attacked = true;
                        }
                    }
                }

                // логика: каждые 1.2 секунды стреляем в какую-то клетку вхолостую
                if (!attacked)
                {
                    // Only ticks without any hit advance the timer. With operationDt 0.5 it
                    // reaches 1.5 on the third idle tick, so an idle shot fires every third idle
                    // tick.
                    emptyShotTimer += operationDt;

                    // если уже набили 1.2 секунды холостой стрельбы
                    if (emptyShotTimer >= 1.2f)
                    {
                        // выбираем первую попавшуюся клетку из списка клеток в который "ходим"
                        var cell = way.FirstOrDefault();

                        // крутим турель до нее
                        yield return StartCoroutine(RotateTurretSmoothly(weapon,
                            cell.transform.position,
                            turretRotationSpeed));
                        // стреляем в нее вхолостую... типа осваиваем новые клетки на карте
                        ShootStart(firePoint.transform.position,
                            weapon.rotation, cell.transform.position, 0f, cell);
                        // Reset after the idle shot, so the next one again needs three idle ticks.
                        emptyShotTimer = 0f;
                    }
                }
                else
                {
                    // если атаковали — сбрасываем таймер
                    emptyShotTimer = 0f;
                }

                // elapsedTime counts only these waits, so time spent turning the turret is added
                // on top of the five-second window. That window gives ten ticks: 0, 0.5 and so on
                // up to 4.5.
                yield return new WaitForSeconds(operationDt);
                elapsedTime += operationDt;
            }
        }


        /// <summary>
        /// Lists valid cells within MaxDistanceForStep, other than the unit's own, whose distance
        /// cost plus commandScore fits maxCostPerMove. With CostPerCell 1, the default score of -1
        /// and a limit of 4, distances up to 5 pass.
        /// </summary>
        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            var cells = GameMapController.GetCellsInCubeRange(unitData.location, MaxDistanceForStep);
            var resultCells = new List<HexCellRuntime>();

            foreach (var cell in cells)
            {
                if (!cell.isOK()) continue;
                if (cell == unitData.location) continue;

                var hexDistance = MapDefiners.HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), cell.getCubeCoordinates());

                if (hexDistance * CostPerCell + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
                {
                    resultCells.Add(cell);
                }
            }

            return resultCells;
        }

        /// <summary>
        /// Clears the highlight on the cells of the visualised command; a null or empty way does
        /// nothing.
        /// </summary>
        public override void VisualisationHide()
        {
            var recentCommandItem = VisualisedCommand;

            // рисуем отдельные зоны
            if ((recentCommandItem?.way != null) && (recentCommandItem.way.Count > 0))
            {
                foreach (var cell in recentCommandItem.way)
                {
                    cell.SetSelectionHighlight(false);
                }
            }
        }

        /// <summary>
        /// Highlights each planned cell; this command draws no path line.
        /// </summary>
        public override void Visualise()
        {
            var recentCommandItem = VisualisedCommand;

            // рисуем отдельные зоны
            if ((recentCommandItem?.way != null) && (recentCommandItem.way.Count > 0))
            {
                foreach (var cell in recentCommandItem.way)
                {
                    cell.SetSelectionHighlight(true);
                }
            }
        }
        
        /// <summary>
        /// Has nothing to reset, because all of Execute's state lives in its local variables.
        /// </summary>
        public override void ForceStopExecute()
        {
            return;
        }
    }
}
