/*
 * Runs a scan command that temporarily reveals cells around a distant target to the scanning
 * unit's owner. Execute takes the cells within ScanRadius of the target that the unit does not
 * already see and logs them to the match record. It adds them to the unit's visibility on the
 * server and, through a ClientRpc, on the owning client, then shows a networked effect for
 * scanAnimationTime. The cells stay visible until the next turn start, when the server's
 * OnTurnStart listener removes them the same way, unless ForceStopExecute does so earlier. Targets
 * must lie at least visibilityRadius away, and cost grows with distance.
 */
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
using Random = UnityEngine.Random;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Assets.Scripts.UnitCommands
{
    internal class Scan : UnitCommand
    {
        public int ScanRadius = 2;
        public float scanAnimationTime = 3.5f;

        public GameObject scanEffect;
        private GameObject vfx;

        /// <summary>
        /// Cells this scan made visible. A non-null, non-empty list marks a scan whose cells still
        /// need removing.
        /// </summary>
        private List<HexCellRuntime> addedToVisibility;

        /// <summary>
        /// Only the server subscribes to turn starts, so removal is driven from there and sent to
        /// the owning client by RPC.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                ServerGameManager.Instance.OnTurnStart.AddListener(OnMoveStartHandler);
            }
        }

        public override void OnNetworkDespawn()
        {
            if (IsServer)
                ServerGameManager.Instance.OnTurnStart.RemoveListener(OnMoveStartHandler); // погибший сканер клетки уже убрал
        }

        public void OnMoveStartHandler()
        {
            // Clearing the list after removal keeps a later turn start from removing the same
            // cells again.
            if (addedToVisibility != null && addedToVisibility.Count > 0)
            {
                ScanStopAction();
                addedToVisibility = null;
            }
        }

        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            return scanAnimationTime;
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            if (way == null || way.Count == 0) yield break;
            HexCellRuntime targetCell = way.Last();

            // Example: if 4 cells in range are already in visibleCells, only the rest are stored,
            // so stopping the scan never hides cells the unit sees on its own.
            addedToVisibility = GameMapController.GetCellsInCubeRange(targetCell, ScanRadius).Except(unitData.visibleCells).ToList(); // свой обзор скан не трогает

            // Match record: one snapshot per Scan session with the scanner, the target
            // and the cells that become visible.
            {
                var fields = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "unit", Assets.Scripts.MatchRecord.MatchSnapshot.UnitRef(unitData) },
                    { "target", targetCell.OffsetCoordinates },
                    { "radius", ScanRadius },
                    { "cells", Assets.Scripts.MatchRecord.MatchSnapshot.Cells(addedToVisibility) },
                };
                Assets.Scripts.MatchRecord.MatchRecorder.RecordEvent("scan", fields);
            }

            ScanStartAction(targetCell);

            // The effect is placed at the grid's cell for the target's coordinates and spawned
            // with the scanning player's client as owner.
            HexCellRuntime cell = HexGridManagerRuntime.Instance.GetHexCell(targetCell.OffsetCoordinates);
            vfx = Instantiate(scanEffect, cell.transform.position, Quaternion.identity);
            vfx.layer = LayerMask.NameToLayer("EffectsLayer");
            vfx.GetComponent<SomeNetworkObject>().location = targetCell;
            vfx.GetComponent<SomeNetworkObject>().playerOwner = unitData.getPlayerInfo();
            NetworkObject networkObject = vfx.GetComponent<NetworkObject>();
            if (networkObject != null) networkObject.SpawnWithOwnership(unitData.getPlayerInfo().ClientId);
            
            // Only the effect is removed after the animation; the revealed cells stay until turn
            // start or a forced stop.
            yield return new WaitForSeconds(scanAnimationTime);

            if (networkObject != null) networkObject.Despawn();
        }

        
        /// <summary>
        /// Applies the reveal on the server, then asks clients to do the same. Offset coordinates
        /// are sent in place of cell objects so they can travel in the RPC.
        /// </summary>
        public void ScanStartAction(HexCellRuntime targetCell)
        {
            var addedToVisibilityCoords = addedToVisibility.Select(cell => cell.OffsetCoordinates)
                .ToList();

            ScanStart(addedToVisibilityCoords.ToArray(), targetCell.OffsetCoordinates);
            ScanStartClientRpc(addedToVisibilityCoords.ToArray(), targetCell.OffsetCoordinates, unitData.getPlayerInfo().ClientId);
        }

        public void ScanStopAction()
        {
            var addedToVisibilityCoords = addedToVisibility.Select(cell => cell.OffsetCoordinates)
                .ToList();
            ScanStop(addedToVisibilityCoords.ToArray());
            ScanStopClientRpc(addedToVisibilityCoords.ToArray(), unitData.getPlayerInfo().ClientId);
        }
        
        /// <summary>
        /// Sent to every client, but only the client whose id matches the scanner's owner applies
        /// it, so just that player gets the reveal.
        /// </summary>
        [ClientRpc]
        public void ScanStartClientRpc(Vector2Int[] addedToVisibility, Vector2Int targetCell,
            ulong receiverPlayerId,
            ClientRpcParams rpcParams = default)
        {
            if (NetworkManager.LocalClientId != receiverPlayerId)
                return;
            ScanStart(addedToVisibility, targetCell);
        }

        [ClientRpc]
        public void ScanStopClientRpc(Vector2Int[] removeFromVisibility, ulong receiverPlayerId,
            ClientRpcParams rpcParams = default)
        {
            if (NetworkManager.LocalClientId != receiverPlayerId)
                return;
            ScanStop(removeFromVisibility);
        }


        /// <summary>
        /// Each coordinate is looked up in the grid and added to the unit's visibility. The
        /// visibility-changed event fires once, after all cells are added.
        /// </summary>
        protected void ScanStart(Vector2Int[] addedToVisibility, Vector2Int targetCell)
        {
            foreach (var item in addedToVisibility)
            {
                HexCellRuntime hexCell = HexGridManagerRuntime.Instance.GetHexCell(item);
                unitData.AddVisibilityCells(hexCell);
            }

            UnitData.OnUnitVisibilityZoneChanged?.Invoke(unitData);
        }

        /// <summary>
        /// Mirrors ScanStart, removing the listed cells and firing the same event once at the end.
        /// </summary>
        public void ScanStop(Vector2Int[] removeFromVisibility)
        {
            foreach (var item in removeFromVisibility)
            {
                HexCellRuntime hexCell = HexGridManagerRuntime.Instance.GetHexCell(item);
                unitData.RemoveFromVisibilityCells(hexCell);
            }

            UnitData.OnUnitVisibilityZoneChanged?.Invoke(unitData);
        }


        /// <summary>
        /// Uses targetCell if given, otherwise the way's last cell. With no destination or no unit
        /// location, only FixCost is charged. Example: FixCost 2, CostPerCell 1 and distance 5 give
        /// 7.
        /// </summary>
        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null)
        {
            HexCellRuntime destination = targetCell != null
                ? targetCell
                : (way != null && way.Count > 0 ? way.Last() : null);

            if (destination == null || unitData == null || unitData.location == null)
                return FixCost;

            int hexDist = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), destination.getCubeCoordinates());
            return FixCost + CostPerCell * hexDist;
        }

        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            List<HexCellRuntime> result = new List<HexCellRuntime>();

            // Не разрешаем Scan, если юнит уже занят другой командой
            if (unitData.commandItem != null)
                return result;

            // Every map cell at or beyond the unit's visibility radius is offered if it is usable
            // and its distance cost plus commandScore fits maxCostPerMove.
            foreach (var cell in HexGridManagerRuntime.Instance.hexMap)
            {
                int hexDist = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), cell.getCubeCoordinates());
                if (hexDist >= unitData.visibilityRadius && cell.isOK() &&
                    hexDist * CostPerCell + FixCost + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
                    result.Add(cell);
            }

            return result;
        }

        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            // Prepare refuses while canExecute is false and for targets inside the visibility
            // radius, which matches GetPossibleCells' distance rule. The way holds just the target
            // cell.
            if (!canExecute.Value) return null;
            int hexDist = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), targetCell.getCubeCoordinates());
            if (hexDist < unitData.visibilityRadius)
                return null;
            CommandItem command = new CommandItem();
            command.CommandType = this;
            command.Cost = hexDist * CostPerCell + FixCost;
            command.way = new List<HexCellRuntime> { targetCell };
            command.TargetCell = targetCell;

            return command;
        }


        public override void Visualise()
        {
            // Any earlier line is hidden first so that only one trajectory is drawn.
            if (currentPathLine != null)
            {
                VisualisationHide();
            }

            CommandItem visualisedCommand = VisualisedCommand;
            if (visualisedCommand?.way == null || visualisedCommand.way.Count == 0) return;

            HexCellRuntime destCell = visualisedCommand.way.Last();

            // Draws an arc from the unit's cell centre to the target's, with an apex of at least
            // 50 and colour PlanColor(0.5f).
            VisualizeBallisticTrajectory(unitData.location.getWorldCoordCenter(), destCell.getWorldCoordCenter(), 50,
                PlanColor(0.5f));
        }
        
        /// <summary>
        /// Samples a projectile arc under Physics.gravity. Vertical speed is chosen to reach
        /// apexHeight above the start, fall time comes from the height left above the target, and
        /// horizontal speed spreads the ground distance over the total time. Example: gravity 9.81
        /// and apex 50 give a vertical speed of about 31.3 and about 3.19 s to the apex. A target
        /// at the same height falls in the same time, so the flight takes about 6.39 s.
        /// </summary>
        protected void VisualizeBallisticTrajectory(Vector3 startPos, Vector3 targetPos, float apexHeight, Color lineColor)
        {
            CreateLineRenderer(lineColor);
            LineRenderer lineRenderer = currentPathLine.GetComponent<LineRenderer>();
            
            float gravity = -Physics.gravity.y;

            // Calculate horizontal distance
            Vector3 horizontalDisplacement = new Vector3(targetPos.x - startPos.x, 0, targetPos.z - startPos.z);

            // Calculate vertical displacement
            float verticalDisplacement = targetPos.y - startPos.y;
            
            // Ensure the apex is always higher than both start and end
            apexHeight = Mathf.Max(apexHeight, verticalDisplacement / 2f);

            // Calculate the initial vertical velocity to reach the apex
            float velocityY = Mathf.Sqrt(2 * gravity * apexHeight);

            // Calculate time to reach the apex
            float timeToApex = velocityY / gravity;

            // Calculate the time to fall from the apex to the target height
            float timeToFall = Mathf.Sqrt(2 * (apexHeight - verticalDisplacement) / gravity);

            // Total time of flight
            float totalTime = timeToApex + timeToFall;

            // Calculate horizontal velocity to cover the displacement in the total time
            Vector3 velocityXZ = horizontalDisplacement / totalTime;

            // Sample points along the trajectory
            int resolution = 30; // Number of points along the trajectory
            // Thirty-one points cover t from 0 to totalTime inclusive, so the last point lands on
            // the target.
            Vector3[] points = new Vector3[resolution + 1];
            for (int i = 0; i <= resolution; i++)
            {
                float t = (i / (float)resolution) * totalTime;
                Vector3 sumPoint = startPos + (velocityXZ * t);
                sumPoint.y += velocityY * t - 0.5f * gravity * t * t; // Y-component of motion
                points[i] = sumPoint;
            }
            
            lineRenderer.positionCount = points.Length;
            lineRenderer.SetPositions(points);
        }

        /// <summary>
        /// Removes the revealed cells at once when interrupted, then despawns the effect if one was
        /// spawned.
        /// </summary>
        public override void ForceStopExecute()
        {
            if (addedToVisibility != null)
                ScanStopAction();
            addedToVisibility = null; // иначе начало хода уберёт клетки ещё раз
            if (vfx == null) return;
            NetworkObject networkObject = vfx.GetComponent<NetworkObject>();
            if (networkObject != null) networkObject.Despawn();
        }
    }
}
