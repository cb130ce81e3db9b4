/*
 * Lets a unit queue several attack targets into one command. Each extra target must lie within
 * CanAttackNeighboorCells hexes of a cell already queued and within MaxDistanceForStep of the
 * unit, and the list is capped at maxAttacksForActiveStep. Prepare builds or extends a copy of the
 * unit's current CommandItem way, and GetPossibleCells offers the cells Prepare would accept.
 * Execute later walks that way: for each cell it rotates the turret and fires up to attackQueue
 * shots while the server stays in execute mode. Visualise and VisualisationHide add per-cell
 * selection highlights on top of the base attack visuals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.MapDefiners;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    internal class MultiCellAttack : AttackSimple
    {
        /// <summary>
        /// Hex radius around any already queued target within which a new target may be added. With
        /// 2, a cell three hexes from every queued cell is refused.
        /// </summary>
        public int CanAttackNeighboorCells = 2;

        /// <summary>
        /// Reports one work unit per queued cell, capped by maxAttacksForActiveStep; a null or
        /// empty way falls back to the base estimate. Example: 5 cells with a cap of 3 gives 3.
        /// </summary>
        public override float EstimateWorkUnits(List<HexCellRuntime> way, OptionClass options = null)
        {
            if (way == null || way.Count == 0)
                return base.EstimateWorkUnits(way, options);

            return Mathf.Min(way.Count, maxAttacksForActiveStep);
        }

        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            List<HexCellRuntime> resultWay;
            int unitDist = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), targetCell.getCubeCoordinates());
            // Targets beyond the unit's per-step reach are refused before any way is built, so
            // neither the chain check nor the cost below runs for them.
            if (unitDist > MaxDistanceForStep) return null;

            // When the unit already holds a command with a way, the new target extends a copy of
            // that way. The stored command stays untouched if the target is refused.
            if (unitData.commandItem != null && unitData.commandItem.way != null)
            {
                resultWay = new List<HexCellRuntime>(unitData.commandItem.way);

                bool canInsert = false;
                // The target is accepted if it is near at least one queued cell, not necessarily
                // the last one added.
                foreach (var item in resultWay)
                {
                    int itemDist = HexMetrics.HexDistance(item.getCubeCoordinates(),
                        targetCell.getCubeCoordinates());
                    if (itemDist <= CanAttackNeighboorCells)
                    {
                        canInsert = true;
                        break;
                    }
                }

                if (canInsert)
                    resultWay.Add(targetCell);
                else
                    return null;
            }
            else
            {
                resultWay = new List<HexCellRuntime> { targetCell };
            }

            // The cap is checked after adding, so a way already at maxAttacksForActiveStep cannot
            // grow any further.
            if (resultWay.Count > maxAttacksForActiveStep)
                return null;

            CommandItem command = new CommandItem();
            command.CommandType = this;
            command.way = resultWay;
            // A fresh command costs the distance to its single target, and an extended one adds
            // this target's distance to the previous total. Example: an existing cost of 4 and a
            // new target 3 hexes away gives 7.
            if (unitData.commandItem == null)
                command.Cost = unitDist * resultWay.Count;
            else
                command.Cost = unitData.commandItem.Cost + unitDist;
            // While the way is below the cap, the command carries keyShiftPressed = true; a full
            // way gets no options object.
            if (resultWay.Count < maxAttacksForActiveStep)
            {
                command.options = new OptionClass
                {
                    keyShiftPressed = true
                };
            }

            return command;
        }

        /// <summary>
        /// Cost here comes from the base DistanceSum over the given way, not from the unit's
        /// current command.
        /// </summary>
        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null) => DistanceSum(way);

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            // In passive mode an empty way is not rejected here; the loop count still comes from
            // the charge logic below.
            bool passive = options != null && options.passiveMode;
            if (way == null || (!passive && way.Count == 0)) yield break;   // без списка клеток стрелять некуда

            // Cells beyond the cap are dropped, and the first ones queued are kept.
            if (way.Count > maxAttacksForActiveStep) way = way.GetRange(0, maxAttacksForActiveStep);
            // The gap between shots and the pause after each burst both scale by the same
            // AttackTimeScale factor.
            float capacityScale = AttackTimeScale();
            float shotInterval = LegacyShotInterval * capacityScale;
            float queueDelay = attackDelayAfterShoot * capacityScale;

            // Charges are declared for every cell, then the loop runs only as many times as
            // ChargesLeft allows. A negative or oversized value falls back to the way's length.
            unitData.DeclareCharges(this, way.Count);
            int allowed = unitData.ChargesLeft(this);
            if (allowed < 0 || allowed > way.Count) allowed = way.Count;

            for (int i = 0; i < allowed; i++)
            {
                // Passive firing stops as soon as the server leaves execute mode. Active firing
                // still visits each cell, but the inner shot loop fires nothing outside execute
                // mode.
                if (passive && !ServerGameManager.isExecuteMode()) break;
                HexCellRuntime cellToAttack = way[i];
                // The charge is spent before the target is known. So a passive step that finds no
                // target still uses one charge and waits one second.
                unitData.SpendCharge(this);
                if (passive)
                {
                    cellToAttack = GetAutoTarget();
                }
                if (cellToAttack == null)
                {
                    yield return new WaitForSeconds(1.0f);
                    continue;
                }
                // Aims the child named tower if there is one, otherwise the whole unit, and waits
                // for the rotation coroutine to finish before shooting.
                Transform weapon = transform.Find("tower");
                if (weapon == null)
                    weapon = transform;
                
                yield return StartCoroutine(RotateTurretSmoothly(weapon, cellToAttack.transform.position, turretRotationSpeed));
                int shootQnt = 0;
                while (shootQnt < attackQueue && ServerGameManager.isExecuteMode())
                {
                    // A unit flagged DisfunctionalUnit ends the whole command mid-burst, not just
                    // this cell; Repair sets this flag on the unit it heals.
                    if (unitData.DisfunctionalUnit) yield break;
                    shootQnt++;
                    // Shots aim 9 units above the target cell's position.
                    var targetPos = cellToAttack.transform.position + new Vector3(0, 9, 0);
                    
                    // Passive shots use attackPowerPassive, and the target cell is passed along
                    // with the positions.
                    ShootStart(firePoint.transform.position, weapon.rotation, targetPos, passive ? attackPowerPassive : attackPower, cellToAttack);

                    yield return new WaitForSeconds(shotInterval);
                }
                
                yield return new WaitForSeconds(queueDelay);
            }
        }

        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            List<HexCellRuntime> possibleCells = null;
            List<HexCellRuntime> result = new List<HexCellRuntime>();
            // With a non-empty current way, candidates are the union of cells within
            // CanAttackNeighboorCells of each queued cell that are also within MaxDistanceForStep
            // of the unit. Without one, candidates are every cell in MaxDistanceForStep range.
            if (unitData.commandItem != null && unitData.commandItem.way != null && unitData.commandItem.way.Count > 0)
            {
                var resultWay = new List<HexCellRuntime>(unitData.commandItem.way);
                // A full way offers no further targets, matching the cap Prepare enforces.
                if (resultWay.Count >= maxAttacksForActiveStep) 
                    return new List<HexCellRuntime>();
                
                foreach (var cell in resultWay)
                {
                    List<HexCellRuntime> cellsInRange =
                        GameMapController.GetCellsInCubeRange(cell, CanAttackNeighboorCells);
                    if (possibleCells == null) possibleCells = new List<HexCellRuntime>();
                    foreach (var hexCellRuntime in cellsInRange)
                    {
                        // The Contains check keeps the union free of duplicates where
                        // neighbourhoods overlap.
                        if (!possibleCells.Contains(hexCellRuntime) && HexMetrics.HexDistance(unitData.location.getCubeCoordinates(),hexCellRuntime.getCubeCoordinates()) <= MaxDistanceForStep)
                        {
                            possibleCells.Add(hexCellRuntime);
                        }
                    }
                }
                
            }
            else
            {
                possibleCells =
                    GameMapController.GetCellsInCubeRange(unitData.location, MaxDistanceForStep);
            }

            // The final filter drops unusable cells and the unit's own cell, and keeps cells whose
            // distance plus commandScore fits maxCostPerMove. Example: distance 3 and commandScore
            // 4 pass a limit of 8 but fail a limit of 6.
            foreach (var cell in possibleCells)
            {
                if (cell.isOK() && cell != unitData.location )
                {
                    var fullDist = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(),
                        cell.getCubeCoordinates());
                    if (fullDist + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
                        result.Add(cell);
                }
            }
            return result;
        }

        public override void VisualisationHide()
        {
            CommandItem visualisedCommand = VisualisedCommand;
            // Base visuals and highlights are cleared only when a visualised command with cells
            // exists.
            if (visualisedCommand?.way != null && visualisedCommand.way.Count > 0)
            {
                base.VisualisationHide();
                foreach (var cell in visualisedCommand.way)
                {
                    cell.SetSelectionHighlight(false);
                }
            }
        }

        public override void Visualise()
        {
            CommandItem visualisedCommand = VisualisedCommand;
            // The base visuals are drawn, and every queued cell is highlighted, only for a
            // visualised command with at least one cell.
            if (visualisedCommand?.way != null && visualisedCommand.way.Count > 0)
            {
                base.Visualise();
                foreach (var cell in visualisedCommand.way)
                {
                    cell.SetSelectionHighlight(true);
                }
            }
        }
    }
}
