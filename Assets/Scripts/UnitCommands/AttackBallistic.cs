/*
 * Implements indirect fire at up to maxCellsToSelect cells lying more than minDistance and at most
 * maxDistance hexes from the unit. Prepare and GetPossibleCells share one rule set: the first cell
 * sets the cost by how far it lies past minDistance, and every further cell must be within
 * neighborRange of a chosen one, at no extra cost. Execute turns the unit toward the first cell
 * and takes its charges. After a ShotDelay pause per cell, it has ShootStart spawn a networked
 * ballistic projectile on the server. Visualise highlights the chosen cells and draws a gravity
 * arc to the first one.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.MatchRecord;
using System.Linq;
using Assets.Scripts.Units;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    internal class AttackBallistic : UnitCommand
    {
        public float attackPower;
        public Unfold unfoldCommand;
        public GameObject firePoint;
        public GameObject projectile;
        public GameObject shootEffect;
        /// <summary>
        /// Copied into each projectile's groupModify.
        /// </summary>
        public bool AttackGroupModify = true;

        /// <summary>
        /// The allowed range is a ring: the distance must be greater than minDistance and not above
        /// maxDistance, so 5 and 11 allow distances 6 to 11.
        /// </summary>
        public int minDistance = 5;
        public int maxDistance = 11;
        public bool needUnfold = true;


        /// <summary>
        /// Passed to each projectile as its speed in ShootStart.
        /// </summary>
        public float ballisticSpeed = 2.5f; // при подготовке этот параметр определит скорость подсвечиваемой линии


        public float apexHeight = 70f; // высота на которую будет подниматься снаряд
        
        public int maxCellsToSelect = 3; // верхний предел клеток, в которые можно стрелять за раз
        public int neighborRange = 2;    // максимальное расстояние между выбранными клетками, ограничивает возможность выбора новой атакуемой клетки на основе соседства

        /// <summary>
        /// Pause before each shot in Execute, and the per-cell time used by LegacyEstimateDuration.
        /// </summary>
        const float ShotDelay = 1.8f;

        /// <summary>
        /// Falls back to an Unfold component on the same GameObject when none is assigned.
        /// </summary>
        public void Awake()
        {
            base.Awake();
            if (unfoldCommand == null)
            {
                unfoldCommand = GetComponent<Unfold>();
            }
        }

        /// <summary>
        /// Three cells estimate 5.4 seconds; a null way counts as one cell and an empty way as
        /// zero.
        /// </summary>
        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            return (way != null ? way.Count : 1) * ShotDelay;
        }

        /// <summary>
        /// Passive mode gets no charges; active mode gets one per selectable cell.
        /// </summary>
        public override int ChargesPerTurn(bool passive)
        {
            return passive ? 0 : maxCellsToSelect;
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            if (way == null || way.Count == 0) yield break;

            // Ориентация на первую клетку пути
            var dir = (way[0].transform.position - transform.position).normalized;
            // The rotation is set at once, with no smooth turn. It is skipped for a zero
            // direction, since LookRotation needs a non-zero vector.
            if (dir != Vector3.zero)
                transform.rotation = Quaternion.LookRotation(dir);

            // Декларация выделенного заряда
            unitData.DeclareCharges(this, way.Count);
            // Charges are declared for the whole way and then read back, so the shot count is
            // whatever ChargesLeft reports. With 3 cells and 2 charges left, only the first two
            // cells are fired at.
            int allowed = unitData.ChargesLeft(this);
            // Без лимита (<0) или больше числа клеток — стреляем по всем клеткам пути
            if (allowed < 0 || allowed > way.Count) allowed = way.Count;

            for (int index = 0; index < allowed; index++)
            {
                // The charge is spent before the delay, so a coroutine stopped during the wait has
                // already used it.
                unitData.SpendCharge(this);

                yield return new WaitForSeconds(ShotDelay);
                // Cells are fired at in planned order, aimed at each cell's world centre with the
                // unit's current rotation.
                ShootStart(transform.rotation, way[index].getWorldCoordCenter(), attackPower, way[index]);
            }
        }

        /// <summary>
        /// Runs only on the server; clients receive the projectile through the NetworkObject spawn
        /// at the end. Without a firePoint, nothing is recorded or fired.
        /// </summary>
        public void ShootStart(Quaternion rotation, Vector3 targetPosistion, float attackPower, HexCellRuntime targetCell = null)
        {
            if (IsServer)
            {
                if (firePoint != null)
                {
                    MatchRecorder.RecordShot(unitData, targetCell, attackPower, GetType().Name);
                    // позиционирование урона в точке стрельбы
                    var shootEffectInstance = Instantiate(shootEffect, firePoint.transform.position, Quaternion.identity);
                    shootEffectInstance.gameObject.layer = LayerMask.NameToLayer("EffectsLayer");

                    // то, что будет летать до цели
                    var bullet = Instantiate(projectile, firePoint.transform.position, rotation);
                    // The projectile is fully configured before Spawn is called at the end.
                    var pr = bullet.GetComponent<Projectile>();
                    pr.launchedUnit = unitData;
                    pr.targetPosition = targetPosistion;
                    pr.shotType = Projectile.ShootType.Ballistic;
                    pr.speed = ballisticSpeed;
                    pr.apexHeight = apexHeight;
                    pr.attackPower = attackPower;
                    pr.groupModify = AttackGroupModify;
                    pr.playerOwner = unitData.getPlayerInfo();
                    
                    // Only the ProjectileFire subtype receives the target cell.
                    if (targetCell != null && pr is ProjectileFire fire)
                    {
                        fire.targetCell = targetCell;
                    }

                    bullet.gameObject.layer = LayerMask.NameToLayer("EffectsLayer");
                    bullet.GetComponent<NetworkObject>().Spawn();
                }
                else
                    Debug.Log("no firePoint");
            }
        }

        /// <summary>
        /// Has two modes, depending on whether the unit already has a planned way.
        /// </summary>
        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            var resultCells = new List<HexCellRuntime>();

            if ((unitData.commandItem != null) && (unitData.commandItem.way != null) && (unitData.commandItem.way.Count > 0))
            {
                var way = unitData.commandItem.way;

                // A full plan offers no more cells: with maxCellsToSelect 3 and three planned
                // cells, the list is empty.
                if (way.Count >= maxCellsToSelect)
                {
                    return resultCells;
                }

                foreach (var wayItem in way) 
                {
                    // Collects candidates within neighborRange of every planned cell, skipping
                    // planned cells and duplicates, and keeps only those inside the ring. No cost
                    // check applies here, because added cells carry no cost.
                    var neighbors = GameMapController.GetCellsInCubeRange(wayItem, neighborRange);

                    foreach (var cell in neighbors)
                    {
                        if (!cell.isOK()) continue;
                        if (way.Contains(cell)) continue;
                        if (resultCells.Contains(cell)) continue;

                        var dist = MapDefiners.HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), cell.getCubeCoordinates());
                        if (dist > minDistance && dist <= maxDistance)
                            resultCells.Add(cell);
                    }
                }
                return resultCells;
            }

            // Without a plan, any valid cell in the ring qualifies if its cost past minDistance
            // fits the move budget. With minDistance 5, CostPerCell 2, score 0 and budget 6,
            // distances 6 to 8 pass, since distance 9 would cost 8.
            var cells = GameMapController.GetCellsInCubeRange(unitData.location, maxDistance);

            foreach (var cell in cells)
            {
                if (!cell.isOK()) continue;

                var hexDistance = MapDefiners.HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), cell.getCubeCoordinates());
                if (hexDistance > minDistance && (hexDistance - minDistance) * CostPerCell + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
                {
                    resultCells.Add(cell);
                }
            }
         
            return resultCells;
        }

        /// <summary>
        /// Returns null while canExecute is false or the target is outside the ring. When
        /// extending, it also returns null for a target already planned or farther than
        /// neighborRange from every planned cell.
        /// </summary>
        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            if (!canExecute.Value) return null;
            var dist = MapDefiners.HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), targetCell.getCubeCoordinates());

            if ((unitData.commandItem != null) && (unitData.commandItem.way != null) && (unitData.commandItem.way.Count > 0))
            {
                // Works on a copy, so a rejected target leaves the current plan untouched.
                var cells = new List<HexCellRuntime>(unitData.commandItem.way);
                if (cells.Contains(targetCell)) return null;

                if ((dist <= minDistance) || (dist > maxDistance)) return null;

                var isNeighbor = false;
                foreach (var c in cells)
                {
                    if (MapDefiners.HexMetrics.HexDistance(c.getCubeCoordinates(), targetCell.getCubeCoordinates()) <= neighborRange)
                    {
                        isNeighbor = true; break;
                    }
                }

                if (!isNeighbor) return null;

                cells.Add(targetCell);

                var item = new CommandItem();

                item.CommandType = this;
                item.way = cells;
                // The extended item keeps the existing cost, so added cells are free.
                item.Cost = unitData.commandItem.Cost;

                // keyShiftPressed stays set while there is room for more cells. With
                // maxCellsToSelect 3, the two-cell item keeps it and the three-cell item gets null
                // options.
                if (cells.Count < maxCellsToSelect)
                {
                    item.options = new OptionClass();
                    item.options.keyShiftPressed = true;
                }
                else
                {
                    item.options = null;
                }
                return item;
            }

            if ((dist > minDistance) && (dist <= maxDistance))
            {
                // A first cell at distance 8, with minDistance 5 and CostPerCell 2, costs 6; its
                // options also carry keyShiftPressed.
                var cells = new List<HexCellRuntime>() { targetCell };

                return new CommandItem()
                {
                    CommandType = this, 
                    way = cells, 
                    options = new OptionClass() { keyShiftPressed = true}, 
                    Cost = (dist - minDistance) * CostPerCell
                };
            }
            return null;
        }

        // Prepare берёт стоимость по первой клетке: дальше минимальной дистанции
        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null) => way == null || way.Count == 0 ? 0
            : (MapDefiners.HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), way[0].getCubeCoordinates()) - minDistance) * CostPerCell;

        /// <summary>
        /// Removes the highlight from the planned cells, then calls the base implementation.
        /// </summary>
        public override void VisualisationHide()
        {
            CommandItem recentCommandItem = VisualisedCommand;

            // рисуем отдельные зоны
            if ((recentCommandItem != null) && (recentCommandItem.way != null))
            {
                foreach (var cell in recentCommandItem.way)
                {
                    cell.SetSelectionHighlight(false);
                }
            }

            base.VisualisationHide();
        }


        /// <summary>
        /// An existing path line means an earlier visualisation is still shown, so it is hidden
        /// first. This also clears the highlight on the cells, which is then set again below.
        /// </summary>
        public override void Visualise()
        {
            if (currentPathLine != null)
            {
                VisualisationHide();
            }

            CommandItem recentCommandItem = VisualisedCommand;

            // прерываем, если лист путей не создан или пуст
            if ((recentCommandItem == null) || (recentCommandItem.way == null) || (recentCommandItem.way.Count == 0))
            {
                return;
            }

            // рисуем отдельные зоны
            foreach (var wayCell in recentCommandItem.way)
            {
                wayCell.SetSelectionHighlight(true);
            }

            // Only the first cell gets an arc. It starts at firePoint when present, otherwise at
            // the centre of the unit's own cell.
            var cell = recentCommandItem.way[0];
            var lineColor = PlanColor(0.5f);
            if (firePoint != null)
            {
                VisualizeBallisticTrajectory(firePoint.transform.position, cell.getWorldCoordCenter(), lineColor);
            }
            else
            {
                VisualizeBallisticTrajectory(unitData.location.getWorldCoordCenter(), cell.getWorldCoordCenter(), lineColor);
            }
        }


        /// <summary>
        /// Samples a parabola under Physics.gravity that peaks apexHeight above the start, or at
        /// the target height if that is higher, and lands on the target. The points go into the
        /// line made by CreateLineRenderer.
        /// </summary>
        protected void VisualizeBallisticTrajectory(Vector3 startPos, Vector3 targetPos, Color lineColor)
        {
            CreateLineRenderer(lineColor);
            var lineRenderer = currentPathLine.GetComponent<LineRenderer>();

            // Параметры расчета траектории
            float g = -Physics.gravity.y; // Используем положительное ускорение

            // Горизонтальное направление и дистанция
            Vector3 horizontalDir = new Vector3(targetPos.x - startPos.x, 0f, targetPos.z - startPos.z);
            float horizontalDist = horizontalDir.magnitude;
            float heightDiff = targetPos.y - startPos.y; // Высота цели относительно стартовой точки

            // Апекс минимум на уровне heightDiff для обеспечения достижения цели; настройка выстрела не меняется
            float apex = Mathf.Max(apexHeight, heightDiff);

            // Рассчитываем начальную вертикальную скорость
            float yVelocity = Mathf.Sqrt(2 * g * apex);
            // Raising the apex to at least heightDiff keeps apex minus heightDiff non-negative for
            // the square root below. With g 9.81, apex 70 and heightDiff 0, yVelocity is about
            // 37.1, and tUp and tDown are about 3.78 each, about 7.55 seconds in total.
            float tUp = yVelocity / g;

            // временной этап расчета траектории пули
            float tDown = Mathf.Sqrt(2 * (apex - heightDiff) / g);
            // Spreading the horizontal offset over the total flight time makes the last sample
            // land on the target's x and z.
            float totalFlightTime = tUp + tDown;


            // Направляем снаряд в сторону цели
            Vector3 horizontalVelocity = horizontalDir / totalFlightTime;

            // Количество точек для траектории
            int resolution = 30;

            // Рассчитываем позиции для каждой точки траектории
            Vector3[] points = new Vector3[resolution + 1];
            // Takes 31 samples from t = 0 to totalFlightTime. The first equals startPos, and at
            // the last the height term works out to heightDiff.
            for (int i = 0; i <= resolution; i++)
            {
                float t = (i / (float)resolution) * totalFlightTime;

                Vector3 pos = startPos + horizontalVelocity * t;
                pos.y += yVelocity * t - 0.5f * g * t * t;

                points[i] = pos;
            }


            // Установка точек в LineRenderer
            lineRenderer.positionCount = points.Length;
            lineRenderer.SetPositions(points);
        }


        /// <summary>
        /// Resets nothing and does not touch a running Execute.
        /// </summary>
        public override void ForceStopExecute()
        {
            return;
        }
    }
}
