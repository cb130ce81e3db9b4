/*
 * Implements a line attack. Prepare takes the hex line from the unit toward a target as the way,
 * and Execute fires up to maxAttacksForActiveStep direct-fire projectiles at units standing on it.
 * Execute turns the turret once toward the end of the line, then polls for the first visible,
 * non-friendly unit cell on it and starts ExecuteShot. ExecuteShot runs ShotRoutine as a UnitTask,
 * which keeps shooting that cell until the target stops qualifying or shots run out. Each Execute
 * resets _attacksDone, while OnTurnEnd and ForceStopExecute clear _activeWay and _attackCoroutine.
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
    /// <summary>
    /// Атака направления. Несколько выстрелов за раз, число — maxAttacksForActiveStep.
    /// </summary>
    class AttackDiagonal : UnitCommand
    {
        public float attackPower;
        public float turretRotationSpeed = 180f;
        public float projectileSpeed = 50f;
        public bool AttackGroupModify = false;

        /// <summary>
        /// Bounds the shot counter used by Execute and ShotRoutine, as well as the charges declared
        /// per turn.
        /// </summary>
        [Tooltip("Максимальное число выстрелов за одну атаку")]
        public int maxAttacksForActiveStep = 3;
        /// <summary>
        /// The wait after each shot, unless the turn time budget is in use.
        /// </summary>
        [Tooltip("Задержка между выстрелами (сек)")]
        public float attackDelayAfterShoot = 1.5f;
        /// <summary>
        /// The wait between target scans, and while a shot task is still running.
        /// </summary>
        [Tooltip("Интервал тика ожидания между проверками линии (сек)")]
        public float checkInterval = 0.5f;
        public string animationName = "";
        public GameObject firePoint;
        public GameObject projectile;
        public GameObject shootEffect;

        /// <summary>
        /// The line attacked by the current Execute, scanned by its loop.
        /// </summary>
        private List<HexCellRuntime> _activeWay;
        /// <summary>
        /// Non-null while a shot coroutine runs, so Execute does not start a second one.
        /// </summary>
        private Coroutine _attackCoroutine;
        /// <summary>
        /// Shots fired in the current Execute; ShotRoutine increments it and Execute resets it at
        /// its start.
        /// </summary>
        private int _attacksDone;

        public override void Awake()
        {
            base.Awake();
            AlwaysPassive = true;
        }

        /// <summary>
        /// Each shot gets an equal share of the turn: 3 shots give 1/3, and a value of 0 or less
        /// gives 1 instead of dividing by zero.
        /// </summary>
        public override float DefaultTurnTimeShare => 1f / Mathf.Max(1, maxAttacksForActiveStep);

        public override int ChargesPerTurn(bool passive)
        {
            return maxAttacksForActiveStep;
        }

        /// <summary>
        /// Remaining shots, at least 1: with 3 allowed and 1 done, 2.
        /// </summary>
        public override float EstimateWorkUnits(List<HexCellRuntime> way, OptionClass options = null)
        {
            return Mathf.Max(1, maxAttacksForActiveStep - _attacksDone);
        }

        /// <summary>
        /// With 2 work units and a 1.5-second delay, the estimate is 3 seconds; the delay is
        /// floored at 0.01.
        /// </summary>
        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            return EstimateWorkUnits(way, options) * Mathf.Max(0.01f, attackDelayAfterShoot);
        }

        /// <summary>
        /// Rejects the unit's own cell and targets beyond MaxDistanceForStep. The way is the cell
        /// list GetLineCells returns between the unit's cell and the target, and the cost is
        /// distance times CostPerCell.
        /// </summary>
        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            if (!canExecute.Value) return null;
            var d = MapDefiners.HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), targetCell.getCubeCoordinates());
            if (d == 0 || d > MaxDistanceForStep) return null;
            var cells = HexGridManagerRuntime.Instance.GetLineCells(unitData.location, targetCell);
            if (cells.Count == 0) return null;
            return new CommandItem()
            {
                CommandType = this,
                Cost = d * CostPerCell,
                way = cells,
                TargetCell = targetCell,
                options = null
            };
        }

        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            // Offers no cells once a command is already planned, so only one line can be chosen.
            if (unitData.commandItem != null) return new List<HexCellRuntime>();
            var cells = GameMapController.GetCellsInCubeRange(unitData.location, MaxDistanceForStep);
            var result = new List<HexCellRuntime>();
            foreach (var c in cells)
            {
                if (!c.isOK() || c == unitData.location) continue;
                if (MapDefiners.HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), c.getCubeCoordinates())
                    * CostPerCell + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
                    result.Add(c);
            }
            return result;
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            if (way == null || way.Count == 0) yield break;

            _activeWay = way;
            _attacksDone = 0;

            // Charges are declared once for the full shot count; ShotRoutine spends one per shot.
            unitData.DeclareCharges(this, maxAttacksForActiveStep);

            // Ищем башню; если её нет, вращаем весь юнит.
            Transform activeWeapon = transform.Find("tower");
            if (activeWeapon == null) activeWeapon = transform;

            // Один раз поворачиваем башню к последней клетке линии.
            // Следующие повороты делает ShotRoutine к конкретной цели.
            yield return StartCoroutine(RotateTurretSmoothly(activeWeapon, way.Last().transform.position, turretRotationSpeed));

            unitData.RunAnimation(animationName);

            // Runs while execute mode lasts and shots remain.
            while (ServerGameManager.ExecuteMode.Value && _attacksDone < maxAttacksForActiveStep)
            {
                // While a shot task is running, it only waits, rechecking every checkInterval.
                if (_attackCoroutine != null)
                {
                    yield return new WaitForSeconds(checkInterval);
                    continue;
                }

                // Ищем первый видимый вражеский юнит на линии (кроме самого себя).
                HexCellRuntime cell = null;
                // The first qualifying cell in way order is chosen. Cells are skipped if they have
                // no unit, are hidden from the owning player, hold this unit, or hold a teammate
                // while friendly fire is off.
                foreach (var c in _activeWay)
                {
                    if (c == null || c.unitData == null) continue;
                    if (!c.isVisibleForPlayer(unitData.getPlayerInfo())) continue;
                    var targetUnit = c.unitData;
                    if (targetUnit == unitData) continue;
                    if (!ServerSettings.Instance.UnitsFriendlyFire.Value
                        && targetUnit.getPlayerTeam() == unitData.getPlayerTeam()) continue;
                    cell = c;
                    break;
                }

                // Starting the shot does not yield here, so the next pass sees _attackCoroutine
                // set and waits. With no target, the scan repeats after checkInterval.
                if (cell != null)
                    _attackCoroutine = StartCoroutine(ExecuteShot(activeWeapon, cell));
                else
                    yield return new WaitForSeconds(checkInterval);
            }

            // This cleanup runs once execute mode ends or all shots are used.
            unitData.PauseAnimation();
            _activeWay = null;
            _attackCoroutine = null;
        }

        /// <summary>
        /// Wraps ShotRoutine in an active UnitTask through Spawn and waits tick by tick for its
        /// finished flag. It then clears _attackCoroutine so Execute can choose the next target; a
        /// null task skips the wait.
        /// </summary>
        private IEnumerator ExecuteShot(Transform weapon, HexCellRuntime targetCell)
        {
            UnitTask shotTask = Spawn(ShotRoutine(weapon, targetCell, null, null), TaskKind.Active, this, EstimateDuration(_activeWay, null), "diagonal_shot");
            if (shotTask != null)
                while (!shotTask.finished)
                    yield return new WaitForNetworkTick(1);
            _attackCoroutine = null;
        }

        /// <summary>
        /// Keeps firing at the same cell, one shot per pass. After any stop condition below it
        /// returns, and Execute rescans the line for another target.
        /// </summary>
        private IEnumerator ShotRoutine(Transform weapon, HexCellRuntime targetCell, List<HexCellRuntime> way = null, OptionClass options = null)
        {
            while (ServerGameManager.isExecuteMode() && _attacksDone < maxAttacksForActiveStep)
            {
                // Стоп-границы: смерть, дисфункция, цель невидима, цель — союзник, выстрелы кончились.
                if (unitData.isDead() || unitData.DisfunctionalUnit) yield break;
                if (!targetCell.isVisibleForPlayer(unitData.getPlayerInfo())) yield break;

                var targetUnit = targetCell.unitData;
                if (targetUnit == null || targetUnit == unitData) yield break;
                if (!ServerSettings.Instance.UnitsFriendlyFire.Value
                    && targetUnit.getPlayerTeam() == unitData.getPlayerTeam()) yield break;

                // The counter and charge are taken before turning, so a routine stopped during the
                // turn has already used the shot.
                _attacksDone++;
                unitData.SpendCharge(this);

                yield return StartCoroutine(RotateTurretSmoothly(weapon, targetCell.transform.position, turretRotationSpeed));

                // Aims 9 units above the cell's position.
                Vector3 targetPos = targetCell.transform.position + new Vector3(0, 9, 0);
                ShootStart(firePoint.transform.position, weapon.rotation, targetPos, attackPower, targetCell);

                // While the turn time budget is in use, the pause is TimePerWorkUnit instead of
                // attackDelayAfterShoot.
                yield return new WaitForSeconds(UsesTurnTimeBudget ? TimePerWorkUnit : attackDelayAfterShoot);
            }
        }

        /// <summary>
        /// Runs only on the server. It records the shot, plays the muzzle effect if one is set, and
        /// spawns a direct-fire projectile carrying atkPower as a NetworkObject.
        /// </summary>
        public void ShootStart(Vector3 firePointPos, Quaternion rotation, Vector3 targetPosition, float atkPower, HexCellRuntime targetCell = null)
        {
            if (!IsServer) return;

            MatchRecorder.RecordShot(unitData, targetCell, atkPower, GetType().Name);

            if (shootEffect != null)
            {
                var shootEffectInstance = Instantiate(shootEffect, firePointPos, Quaternion.identity);
                shootEffectInstance.gameObject.layer = LayerMask.NameToLayer("EffectsLayer");
            }

            var bullet = Instantiate(projectile, firePointPos, rotation);
            var pr = bullet.GetComponent<Projectile>();
            pr.launchedUnit = unitData;
            pr.targetPosition = targetPosition;
            pr.shotType = Projectile.ShootType.Direct;
            pr.speed = projectileSpeed;
            pr.attackPower = atkPower;
            pr.groupModify = AttackGroupModify;
            pr.playerOwner = unitData.getPlayerInfo();

            bullet.gameObject.layer = LayerMask.NameToLayer("EffectsLayer");
            // Keeps the bullet from colliding with the shooter's own collider.
            Physics.IgnoreCollision(bullet.GetComponent<Collider>(), gameObject.GetComponent<Collider>());
            bullet.GetComponent<NetworkObject>().Spawn();
        }

        /// <summary>
        /// Drops the active line and the coroutine reference; _attacksDone stays until the next
        /// Execute resets it.
        /// </summary>
        public override void OnTurnEnd()
        {
            _activeWay = null;
            _attackCoroutine = null;
        }

        /// <summary>
        /// Hides any earlier line, highlights the line cells and draws a path from the unit's cell
        /// through them.
        /// </summary>
        public override void Visualise()
        {
            if (currentPathLine != null) VisualisationHide();
            var recentCommandItem = VisualisedCommand;
            if (recentCommandItem?.way == null || recentCommandItem.way.Count == 0) return;

            foreach (var cell in recentCommandItem.way)
                cell.SetSelectionHighlight(true);

            var posPath = new List<HexCellRuntime> { unitData.location };
            posPath.AddRange(recentCommandItem.way);
            DrawPathLine(posPath, PlanColor(0.6f));
        }

        /// <summary>
        /// Removes the highlight from the visualised cells, then calls the base implementation.
        /// </summary>
        public override void VisualisationHide()
        {
            var recentCommandItem = VisualisedCommand;
            if (recentCommandItem?.way != null)
                foreach (var cell in recentCommandItem.way)
                    cell.SetSelectionHighlight(false);
            base.VisualisationHide();
        }

        /// <summary>
        /// Turns the weapon about the vertical axis only, one network tick per step. Duration is
        /// angle over rotationSpeed, so 90 degrees at 180 per second takes 0.5 seconds, about 15
        /// ticks at a tick rate of 30.
        /// </summary>
        protected IEnumerator RotateTurretSmoothly(Transform weapon, Vector3 targetPosition, float rotationSpeed = 20f)
        {
            Vector3 directionToTarget = targetPosition - weapon.position;
            directionToTarget.y = 0;

            var tickRate = NetworkManager.NetworkConfig.TickRate;
            var tickDt = 1f / tickRate;

            // A target directly above or below the weapon gives a zero direction, and no turn is
            // made.
            if (directionToTarget == Vector3.zero) yield break;

            Quaternion targetRotation = Quaternion.LookRotation(directionToTarget);
            float angle = Quaternion.Angle(weapon.rotation, targetRotation);
            float duration = angle / rotationSpeed;
            float elapsed = 0f;
            Quaternion initialRotation = weapon.rotation;

            while (elapsed < duration)
            {
                elapsed += tickDt;
                float t = Mathf.Clamp01(elapsed / duration);
                Vector3 euler = Quaternion.Slerp(initialRotation, targetRotation, t).eulerAngles;
                // Only the yaw of the interpolated rotation is kept, so pitch and roll stay zero.
                weapon.rotation = Quaternion.Euler(0, euler.y, 0);
                yield return new WaitForNetworkTick(1);   // elapsed растёт на тик, а не на кадр
            }
            // Sets the final yaw exactly, which also covers a zero angle where the loop never
            // runs.
            weapon.rotation = Quaternion.Euler(0, targetRotation.eulerAngles.y, 0);
        }

        /// <summary>
        /// Clears the shared references and pauses the animation.
        /// </summary>
        public override void ForceStopExecute()
        {
            _activeWay = null;
            _attackCoroutine = null;
            unitData.PauseAnimation();
        }
    }
}
