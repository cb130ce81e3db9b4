/*
 * Lets a unit drive next to a hex and spawn a new unit of type unitToBuildId there, up to totalQnt
 * times. Pathing, target cells, visuals and most of the cost come from the sibling Move command.
 * Execute drives along all but the last cell of the way, checks that the last cell is adjacent and
 * free, then spawns. After each successful build it records the event, lowers the network counter,
 * and switches the command off once the counter reaches zero.
 */
using Assets.Scripts.MapDefiners;
using Assets.Scripts.MatchRecord;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    class BuildUnit : UnitCommand
    {
        public Move moveCommand;
        public int unitToBuildId;
        /// <summary>
        /// Builds remaining; only the server can change it, and it starts at one.
        /// </summary>
        public NetworkVariable<int> totalQnt = new NetworkVariable<int>(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Seconds added to the time estimate and also waited after each spawn, so the estimate and
        /// the real run agree.
        /// </summary>
        const float BuildTime = 3.5f;
        public void Awake()
        {
            base.Awake();
            if (moveCommand == null)
            {
                moveCommand = GetComponent<Move>();
            }
        }
        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            // Uses the full way, including the build cell that the unit never enters, so the
            // travel part can be slightly overestimated.
            return (moveCommand != null ? moveCommand.EstimateDuration(way, options) : 0f) + BuildTime;
        }
        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            Debug.Log(Time.time + " CreateUnit couroutine started. wayLength: " + way.Count + " objLocation: " + unitData.location);

            // The last cell is the build site, so the unit drives only through the cells before
            // it. With [start, a, b, site] it moves through [start, a, b]; with two cells the site
            // must already be adjacent.
            if (way.Count > 2)
            {
                List<HexCellRuntime> movePoints = way.Take(way.Count - 1).ToList(); // без последней ячейки
                yield return moveCommand.Execute(movePoints);
            }

            // Catches a drive that ended early, for example when blocked, which leaves the site
            // out of reach.
            if (!HexGridManagerRuntime.Instance.GetNeighbors(unitData.location).Contains(way.Last()))
            {
                Debug.Log(Time.time + " CreateUnit couroutine stopped. unit.location: " + unitData.location + " way.Last(): " + way.Last().OffsetCoordinates + " possible collision");
                yield break;
            }

            var finalCell = way.Last();
            if (!finalCell.isFree())
            {
                Debug.Log(Time.time + " CreateUnit couroutine stopped. cell " + finalCell.OffsetCoordinates + " is busy");
                yield break;
            }

            // Поворачиваем юнита к целевой ячейке
            Vector3 targetWorldDir = (finalCell.transform.position - transform.position).normalized;
            if (targetWorldDir != Vector3.zero)
            {
                Quaternion targetRotation = Quaternion.LookRotation(targetWorldDir);
                transform.rotation = targetRotation;
            }

            var spec = new SelectedUnitInfo
            {
                unitTypeId = unitToBuildId,
                location = finalCell.OffsetCoordinates
            };
            var unit = Units.UnitManager.Instance.SpawnUnitOnHex(spec, unitData.playerInfo.Value);
            // A failed spawn ends the command before the counter changes, so the build is not used
            // up.
            if (unit == null)
            {
                Debug.LogWarning(Time.time + " CreateUnit: не удалось построить юнита id " + unitToBuildId + " в клетке " + finalCell.OffsetCoordinates);
                yield break;
            }

            unit.SetStatsCreditTo(unitData);
            unitData.BattleStats.unitsBuilt++;
            // "remaining" is logged as the value after this build, because the decrement happens
            // below.
            MatchRecorder.RecordEvent("unit_built", new Dictionary<string, object> {
                    { "builder", MatchSnapshot.UnitRef(unitData) },
                    { "unit", MatchSnapshot.UnitRef(unit) },
                    { "unit_type", unitToBuildId },
                    { "cell", finalCell.OffsetCoordinates },
                    { "remaining", totalQnt.Value - 1 },
                });

            totalQnt.Value--;

            if (totalQnt.Value <= 0)
            {
                // Prepare checks this flag, so a builder with no builds left can no longer be
                // given this command.
                canExecute.Value = false;
            }

            yield return new WaitForSeconds(BuildTime);
        }
        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            return moveCommand.GetPossibleCells(commandScore);
        }
        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            if (canExecute.Value == false)
            {
                return null;
            }
            // Reuses Move's plan for the path, then takes it over as this command and charges this
            // command's per-cell cost once on top.
            CommandItem ci = moveCommand.Prepare(targetCell, options);
            if (ci != null)
            {
                ci.CommandType = this;
                ci.Cost = ci.Cost + CostPerCell;
            }
            return ci;
        }
        /// <summary>
        /// Same total as Prepare: the move cost of the way plus one CostPerCell of this command.
        /// </summary>
        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null) => moveCommand.CalculateCost(way) + CostPerCell;
        public override void VisualisationHide()
        {
            moveCommand.VisualisationHide();
        }
        public override void Visualise()
        {
            moveCommand.Visualise();
        }
        public override void ShowAllyPlan(CommandItem item)
        {
            moveCommand.ShowAllyPlan(item);
        }
        public override void HideAllyPlan()
        {
            moveCommand.HideAllyPlan();
        }

        public override void ForceStopExecute()
        {
        }
    }
}
