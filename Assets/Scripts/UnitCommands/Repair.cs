/*
 * Runs a repair command that reuses the unit's Move component for targets, cost, visuals and
 * travel, then heals an adjacent friendly unit. Prepare and CalculateCost take Move's result and
 * add one CostPerCell. Execute moves along all but the last cell of the way, checks that the last
 * cell is now a neighbour, faces it and runs four one-second heal ticks. While it heals, the
 * target is flagged DisfunctionalUnit and a networked effect is spawned under it; both are undone
 * at the end or by ForceStopExecute.
 */
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Assets.Scripts.UnitCommands
{
    internal class Repair : UnitCommand
    {
        /// <summary>
        /// Health given per successful heal tick, so four ticks add up to 140 at the default value.
        /// </summary>
        public float healAdd = 35;

        public GameObject healEffect;
        public Move moveCommand; // Ссылка на компонент Move
        protected GameObject vfx;
        /// <summary>
        /// Number of heal ticks. It is also added as seconds to the duration estimate, on top of
        /// Move's estimate.
        /// </summary>
        private const int HealIterations = 4;

        /// <summary>
        /// Unit currently being healed, kept so its DisfunctionalUnit flag can be cleared after the
        /// loop or on a forced stop.
        /// </summary>
        private UnitData unitForHeal = null;

        public void Awake()
        {
            base.Awake();
            // Falls back to a Move component on the same object when none is assigned.
            if (moveCommand == null)
                moveCommand = GetComponent<Move>();
        }

        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            float moveEstimate = moveCommand != null ? moveCommand.EstimateDuration(way, options) : 0f;
            return moveEstimate + HealIterations;
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            Debug.Log(Time.time + " Heal courutine started. wayLength: " + way.Count + " objLocation: " + unitData.location);

            // The last cell is the repair target itself, so the move covers only the cells before
            // it. A way of one or two cells skips moving.
            if (way.Count > 2)
            {
                List<HexCellRuntime> remainingWay = way.Take(way.Count - 1).ToList();
                yield return moveCommand.Execute(remainingWay);
            }

            HexCellRuntime targetCell = way.Last();
            if (!HexGridManagerRuntime.Instance.GetNeighbors(unitData.location).Contains(targetCell)) yield break; // не доехал до цели: чинить нечем, как в BuildUnit
            // Turns the unit to face the target; a zero direction is skipped because LookRotation
            // cannot use it.
            Vector3 directionToTarget = (targetCell.transform.position - transform.position).normalized;
            if (directionToTarget != Vector3.zero)
            {
                Quaternion lookRotation = Quaternion.LookRotation(directionToTarget);
                transform.rotation = lookRotation;
            }

            for (int i = 0; i < HealIterations; i++)
            {
                yield return new WaitForSeconds(1f);
                // Each tick rechecks the cell, so a target that leaves or changes team stops being
                // healed. An empty tick waits an extra half second.
                if (targetCell.unitData != null && targetCell.unitData.getPlayerTeam() == unitData.getPlayerTeam())
                {
                    unitForHeal = targetCell.unitData;
                    // The effect is spawned on the first successful tick, parented to the healed
                    // unit, and reused for later ticks.
                    if (vfx == null)
                    {
                        vfx = Instantiate(healEffect, targetCell.transform.position, Quaternion.identity,
                            unitForHeal.transform);
                        vfx.layer = LayerMask.NameToLayer("EffectsLayer");
                        vfx.GetComponent<SomeNetworkObject>().location = unitForHeal.location;
                        vfx.GetComponent<SomeNetworkObject>().playerOwner = unitData.getPlayerInfo();
                        NetworkObject networkObject = vfx.GetComponent<NetworkObject>();
                        if (networkObject != null) networkObject.SpawnWithOwnership(unitData.getPlayerInfo().ClientId);
                    }

                    // The flag is set on every tick; in MultiCellAttack it ends a running attack,
                    // so a unit under repair stops firing.
                    unitForHeal.DisfunctionalUnit = true;
                    unitForHeal.ChangeHealth(healAdd, unitData.getPlayerInfo(), false, "repair",
                        unitData);
                }
                else yield return new WaitForSeconds(.5f);
            }

            // Clearing the flag after the loop lets the healed unit act again.
            if (unitForHeal != null)
            {
                unitForHeal.DisfunctionalUnit = false;
                unitForHeal = null;
            }

            if (vfx != null)
            {
                NetworkObject networkObject = vfx.GetComponent<NetworkObject>();
                networkObject.Despawn();
            }
        }

        /// <summary>
        /// Offered targets are whatever cells Move would offer.
        /// </summary>
        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            return moveCommand.GetPossibleCells(commandScore);
        }

        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            // Используем метод Prepare из Move, чтобы проверить возможность перемещения
            CommandItem commandItem = moveCommand.Prepare(targetCell, options);
            if (commandItem != null)
            {
                commandItem.CommandType = this;
                // The repair surcharge is a single CostPerCell added to the move cost, not one per
                // cell.
                commandItem.Cost += CostPerCell;
            }

            return commandItem;
        }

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

        /// <summary>
        /// Undoes the same state as the end of Execute when the command is interrupted.
        /// </summary>
        public override void ForceStopExecute()
        {
            if (unitForHeal != null)
            {
                unitForHeal.DisfunctionalUnit = false;
                unitForHeal = null;
            }

            if (vfx != null)
            {
                NetworkObject networkObject = vfx.GetComponent<NetworkObject>();
                networkObject.Despawn();
            }
        }
    }
}
