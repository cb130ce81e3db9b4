/*
 * Fires projectiles at one hex cell: Prepare and CalculateCost price an order by hex distance, and
 * GetPossibleCells offers the cells that fit the move budget. Execute declares the unit's charges
 * for the turn and runs one attack cycle per remaining charge. Each cycle turns the turret, fires
 * a queue of shots through ShootOnce and ShootStart, then pauses. In passive mode each cycle asks
 * GetAutoTarget for a target instead of using the ordered cell. ShootStart spawns a networked
 * projectile and, for a known target cell, schedules DealDamageAfterFlight, which applies the
 * damage when the projectile's computed flight time has passed.
 */
using Assets.Scripts.MapDefiners;
using Assets.Scripts.MatchRecord;
using Assets.Scripts.Units;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UnitCommands
{
    // Команда атаки по клетке.
    class AttackSimple : UnitCommand
    {
        /// <summary>
        /// Shots per queue. The loop compares an int counter against this float, so 2.5 gives three
        /// shots; it also scales the legacy cycle length.
        /// </summary>
        public float attackQueue = 1f;
        public float attackDelayAfterShoot = 1.5f;
        /// <summary>
        /// Damage per shot in active mode; at zero or below ShootStart schedules no damage, so the
        /// projectile is only visual.
        /// </summary>
        public float attackPower = 0f;
        public float attackPowerPassive = 0f;
        /// <summary>
        /// Charge counts per turn for each mode; ChargesPerTurn, EstimateWorkUnits and
        /// DefaultTurnTimeShare all read these.
        /// </summary>
        public int maxAttacksForPassiveStep = 3;
        public int maxAttacksForActiveStep = 4;
        /// <summary>
        /// Degrees per second for RotateTurretSmoothly: a 90° turn at 180 takes 0.5 s.
        /// </summary>
        public float turretRotationSpeed = 180f;
        /// <summary>
        /// Also sets the delayed damage: flight time is distance divided by this speed, with the
        /// speed floored at 1.
        /// </summary>
        public float projectileSpeed = 50f;

        // Атаковать в режиме отряда (применить бонус множественного урона)
        public bool AttackGroupModify = true;

        /// <summary>
        /// Remembered between GetAutoTarget calls, so passive fire stays on one unit until it dies,
        /// leaves sight or range, or loses line of fire.
        /// </summary>
        public Assets.Scripts.Units.UnitData priorityUnitToAttack = null;

        /// <summary>
        /// When unset, shots spawn at getWeaponPos instead.
        /// </summary>
        public GameObject firePoint; // точка откуда вылетает снаряд
        public GameObject projectile;
        [Tooltip("Не сбрасывать анимацию атаки в паузах между очередями. Для пехоты обязательно: иначе боец на каждой паузе дёргается в idle и обратно")]
        public bool keepAnimationBetweenQueues = false;
        /// <summary>
        /// Spawned locally at the spawn point on EffectsLayer; unlike the projectile it is not
        /// network-spawned.
        /// </summary>
        public GameObject shootEffect;
        /// <summary>
        /// Started at the beginning of every queue, not once per Execute.
        /// </summary>
        public string animationName = "";

        // Легаси-интервал между выстрелами очереди для оценки длительности атаки.
        protected const float LegacyShotInterval = 0.15f;

        // Доля хода по умолчанию = 1 / число действий за ход, так что боевой юнит покрывает
        // свои действия ровно за ход.
        public override float DefaultTurnTimeShare => 1f / Mathf.Max(1, maxAttacksForActiveStep);

        public override int ChargesPerTurn(bool passive) => passive ? maxAttacksForPassiveStep : maxAttacksForActiveStep;

        /// <summary>
        /// Ignores the way: one work unit per attack cycle, so only the mode matters.
        /// </summary>
        public override float EstimateWorkUnits(List<HexCellRuntime> way, OptionClass options = null)
        {
            return options != null && options.passiveMode ? maxAttacksForPassiveStep : maxAttacksForActiveStep;
        }

        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            // With the defaults, a cycle is 1 × 0.15 + 1.5 = 1.65 s, so an active attack of 4
            // cycles is estimated at 6.6 s.
            return EstimateWorkUnits(way, options) * LegacyCycleDuration();
        }

        // Длительность одного легаси-цикла атаки (очередь выстрелов + пауза).
        protected float LegacyCycleDuration()
        {
            // The 0.01 floor keeps AttackTimeScale from dividing by zero when the queue and pause
            // are both zero.
            return Mathf.Max(0.01f, attackQueue * LegacyShotInterval + attackDelayAfterShoot);
        }

        // Когда осталось меньше хода, пропорционально сжимаем интервалы атаки
        protected float AttackTimeScale()
        {
            if (!UsesTurnTimeBudget)
                return 1f;
            // Ratio of the budgeted time per work unit to the legacy cycle: 0.825 / 1.65 gives
            // 0.5, halving shot and queue intervals.
            return Mathf.Max(0.01f, TimePerWorkUnit) / LegacyCycleDuration();
        }

        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            // A distance of zero (the unit's own cell) passes this check; only GetPossibleCells
            // filters it out.
            int dist = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), targetCell.getCubeCoordinates());
            if (dist <= MaxDistanceForStep)
            {
                // Cost grows linearly with range: distance 3, CostPerCell 2, FixCost 1 gives 7.
                return new CommandItem()
                {
                    CommandType = this,
                    Cost = dist * CostPerCell + FixCost,
                    way = new List<HexCellRuntime>() { targetCell },
                    // цель визуализации атаки — ячейка, куда подали приказ (не путь)
                    TargetCell = targetCell
                };
            }
            return null;
        }

        // стоимость, как её считает Prepare: по расстоянию до цели
        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null)
        {
            if (way == null || way.Count == 0) return FixCost;
            // Uses the last cell, as Execute does in active mode; an empty way still costs
            // FixCost.
            return HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), way.Last().getCubeCoordinates()) * CostPerCell + FixCost;
        }

        // сумма расстояний от юнита до клеток: так считают Prepare выстрелов по нескольким клеткам
        protected int DistanceSum(List<HexCellRuntime> way) =>
            way == null ? 0 : way.Sum(c => HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), c.getCubeCoordinates()));

        /// <summary>
        /// Точка турели юнита: позиция tower (оружия), а без неё — позиция юнита + 1.5 вверх.
        /// Используется для выбора цели и спавна снаряда
        /// </summary>
        public virtual Vector3 getWeaponPos()
        {
            // Without a tower the origin is 1.5 units above the unit's pivot; both raycasts and
            // fallback spawn use it.
            if (unitData.tower == null)
                return unitData.transform.position + Vector3.up * 1.5f;
            return unitData.tower.transform.position;
        }

        /// <summary>
        /// Returns the cell of the closest reachable important enemy, or null; null makes Execute
        /// spend the charge and wait one second.
        /// </summary>
        public HexCellRuntime GetAutoTarget()
        {
            // Проверяем, что приоритетная цель ещё жива, видима и досягаема
            if (priorityUnitToAttack != null)
            {
                // The stored priority is kept only while alive and standing on a cell visible to
                // this unit's team.
                if(!(priorityUnitToAttack.isDead() || !priorityUnitToAttack.location.isVisibleForTeam(unitData.getPlayerTeam())))
                {
                    int distance = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), priorityUnitToAttack.location.getCubeCoordinates());
                    // Distance zero is rejected, as is any target without line of fire from the
                    // weapon position.
                    if (distance > 0 && distance <= MaxDistanceForStep && UnitCommand.RaycastToUnit(getWeaponPos(), priorityUnitToAttack, unitData))
                    {
                        return priorityUnitToAttack.location;
                    }
                }

                // Any failed check clears the priority so the scan below can choose a replacement.
                priorityUnitToAttack = null;
            }

            // найдем ближайшего врага важного
            if (priorityUnitToAttack == null)
            {
                var unitsAtRange = GameMapController.GetEnemyUnitsAtVisibleDistance(unitData.location, MaxDistanceForStep, unitData.getPlayerTeam());
                if (unitsAtRange.Count > 0)
                {
                    foreach (var uref in unitsAtRange)
                    {
                        // Units of team 0 are never chosen.
                        if (uref.getPlayerTeam() == 0)
                            continue;
                        // Only units flagged important to win qualify, and capturable ones are
                        // skipped even then.
                        if (!uref.isImportantToWin || uref is Assets.Scripts.Units.IsCapturable)
                            continue;
                        if (priorityUnitToAttack == null)
                        {
                            // The first candidate still needs a clear raycast before it is stored.
                            if (UnitCommand.RaycastToUnit(getWeaponPos(), uref, unitData))
                                priorityUnitToAttack = uref;
                        }
                        else if(HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), priorityUnitToAttack.location.getCubeCoordinates())
                            > HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), uref.location.getCubeCoordinates()) )
                            if (UnitCommand.RaycastToUnit(getWeaponPos(), uref, unitData))
                                priorityUnitToAttack = uref;
                    }
                    if (priorityUnitToAttack != null)
                    {
                        return priorityUnitToAttack.location;
                    }
                }
            }


            return null;
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            HexCellRuntime cellToAttack = null;

            // Passive mode ignores the way entirely; active mode attacks its last cell every
            // cycle.
            bool passive = options != null && options.passiveMode;
            if (!passive)
            {
                if (way == null || way.Count == 0)
                    yield break;
                cellToAttack = way.Last();
            }

            // Интервалы атаки сжимаются, когда осталась часть хода
            float timeScale = AttackTimeScale();
            // Both waits shrink by the same factor, while rotation time stays governed by
            // turretRotationSpeed.
            float shotInterval = LegacyShotInterval * timeScale;
            float queueDelay = attackDelayAfterShoot * timeScale;

            // Объявляем заряды на ход: при повторном запуске в том же ходу
            // используются только оставшиеся.
            unitData.DeclareCharges(this, ChargesPerTurn(passive));
            int allowed = unitData.ChargesLeft(this);
            // A negative count is treated as the full per-turn allowance for the mode.
            if (allowed < 0) allowed = ChargesPerTurn(passive);

            // В пассивном режиме атакуем только пока идёт фаза исполнения.
            int i = 0;
            // Passive attacks stop as soon as the execution phase ends, even with charges left.
            while (i < allowed && (!passive || ServerGameManager.isExecuteMode()))
            {
                i++;
                // The charge is consumed before the target check, so a cycle without a target
                // still uses one.
                unitData.SpendCharge(this);
                if (passive)
                {
                    // auto search target
                    cellToAttack = GetAutoTarget();
                }
                if(cellToAttack == null)
                {
                    yield return new WaitForSeconds(1f);// no targets
                    continue;
                }

                // повернуть турель и стрелять
                Transform weapon = unitData.tower != null ? unitData.tower : unitData.transform;
                // Shooting starts only after the rotation coroutine finishes.
                yield return StartCoroutine(RotateTurretSmoothly(weapon, cellToAttack.transform.position, turretRotationSpeed));
                int shootQnt = 0;
                unitData.RunAnimation(animationName);

                // Выстрелы очереди
                while (shootQnt < attackQueue && ServerGameManager.isExecuteMode())
                {
                    // остановить стрельбу если юнит мертвый
                    if (unitData.isDead())
                        yield break;
                    // остановить стрельбу если юнит выведен из строя
                    if (unitData.DisfunctionalUnit)
                        yield break;
                    int shotIndex = shootQnt++;
                    // Aims 9 units above the cell position rather than at the ground.
                    Vector3 aimPoint = cellToAttack.transform.position + new Vector3(0, 9f, 0);
                    // AttackGroupModify == false: выстрел целится в случайного бойца отряда-цели
                    if (!AttackGroupModify)
                    {
                        // Only a SoldierSquad with soldiers left gets per-soldier aiming; any
                        // other unit keeps the cell aim point.
                        var sq = cellToAttack.unitData as Assets.Scripts.Units.SoldierSquad;
                        if (sq != null && sq.GetSoldierCount() > 0)
                            aimPoint = sq.GetRandomAimPoint() + new Vector3(0, 9f, 0);
                    }
                    // Shot direction is the weapon's rotation after turning, not a vector to the
                    // aim point.
                    ShootOnce(shotIndex, weapon.rotation, aimPoint,
                        passive ? attackPowerPassive : attackPower,
                        cellToAttack);
                    yield return new WaitForSeconds(shotInterval);
                }

                // Pausing here makes the unit drop to idle between queues, which the field tooltip
                // warns about for infantry.
                if (!keepAnimationBetweenQueues)
                    unitData.PauseAnimation();
                yield return new WaitForSeconds(queueDelay);
            }

            // Останавливаем анимацию, сохранённую между очередями
            if (keepAnimationBetweenQueues)
                unitData.PauseAnimation();

        }

        /// <summary>
        /// Offers nothing while an order exists, so at most one target cell is chosen.
        /// </summary>
        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            if (unitData.commandItem != null)
                return new List<HexCellRuntime>();

            var allCells = GameMapController.GetCellsInCubeRange(unitData.location, MaxDistanceForStep);
            var result = new List<HexCellRuntime>();

            foreach (var cell in allCells)
            {
                if (!cell.isOK())
                    continue;
                if (cell == unitData.location)
                    continue;
                // учёт дистанции (стоимости) для атаки
                int cost = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), cell.getCubeCoordinates()) * CostPerCell + FixCost;
                // With the default commandScore of -1, a cell costing 7 under a limit of 6 still
                // passes, since 7 − 1 = 6.
                if (cost + commandScore > ServerSettings.Instance.maxCostPerMove.Value)
                    continue;

                result.Add(cell);
            }

            return result;
        }

        public override void VisualisationHide()
        {
            if (currentPathLine)
            {
                // The material and line object are destroyed and the reference cleared so the next
                // Visualise or DrawPathLine starts fresh.
                currentPathLine.transform.SetParent(null);
                Object.DestroyImmediate(currentPathLine.GetComponent<LineRenderer>().sharedMaterial);
                Object.DestroyImmediate(currentPathLine);
                currentPathLine = null;
            }
        }

        public override void Visualise()
        {
            // Рисуем линию ведомого пути
            var item = VisualisedCommand;
            // The line runs straight from the unit's cell to the target, not along a path.
            if (item?.way != null && item.way.Count > 0)
                DrawPathLine(new List<HexCellRuntime>() { unitData.location, item.way.Last() }, PlanColor());
        }

        /// <summary>
        /// Lets other code aim this weapon with the same speed and horizontal-only turning as
        /// Execute.
        /// </summary>
        public IEnumerator AimWeaponAt(Vector3 targetPosition)
        {
            Transform weapon = unitData.tower != null ? unitData.tower : unitData.transform;
            yield return RotateTurretSmoothly(weapon, targetPosition, turretRotationSpeed);
        }

        protected virtual IEnumerator RotateTurretSmoothly(Transform weapon, Vector3 targetPosition, float rotationSpeed = 20f)
        {
            Vector3 direction = targetPosition - weapon.position;
            // Pitch is dropped, so only yaw changes, and the final rotation is rebuilt from yaw
            // alone.
            direction.y = 0f;
            float tickDt = 1f / NetworkManager.NetworkConfig.TickRate;

            // A target directly above or below the weapon leaves it unrotated, since LookRotation
            // needs a nonzero direction.
            if (direction == Vector3.zero) yield break;

            Quaternion targetRotation = Quaternion.LookRotation(direction);
            float angle = Quaternion.Angle(weapon.rotation, targetRotation);

            // At a tick rate of 30, a 90° turn at 180°/s lasts 0.5 s, or 15 ticks.
            float duration = angle / rotationSpeed;
            float elapsed = 0f;
            Quaternion initialRotation = weapon.rotation;

            while (elapsed < duration)
            {
                elapsed += tickDt;
                float t = Mathf.Clamp01(elapsed / duration);
                Quaternion currentRot = Quaternion.Slerp(initialRotation, targetRotation, t);
                Vector3 eulers = currentRot.eulerAngles;
                weapon.rotation = Quaternion.Euler(0f, eulers.y, 0f);
                yield return new WaitForNetworkTick(1);   // elapsed растёт на тик, а не на кадр
            }

            // Snaps to the exact target yaw in case the last tick stopped short.
            Vector3 finalEulers = targetRotation.eulerAngles;
            weapon.rotation = Quaternion.Euler(0f, finalEulers.y, 0f);
        }

        // Выполняется один выстрел по цели
        protected virtual void ShootOnce(int shootIndex, Quaternion rotation, Vector3 targetPosition, float power, HexCellRuntime targetCell)
        {
            Vector3 spawnPos = firePoint != null ? firePoint.transform.position : getWeaponPos();
            ShootStart(spawnPos, rotation, targetPosition, power, targetCell);
        }

        /// <summary>
        /// Выстрел
        /// </summary>
        public void ShootStart(Vector3 firePointPos, Quaternion rotation, Vector3 targetPosistion, float attackPower, HexCellRuntime targetCell = null)
        {
            // Clients never spawn projectiles or record shots; only the server does.
            if (!IsServer)
                return;

            // Лог снаряда
            MatchRecorder.RecordShot(unitData, targetCell, attackPower, GetType().Name);

            if (shootEffect != null)
            {
                var effect = Instantiate(shootEffect, firePointPos, Quaternion.identity).gameObject;
                effect.layer = LayerMask.NameToLayer("EffectsLayer");
            }

            GameObject proj = Instantiate(projectile, firePointPos, rotation);
            var projectileData = proj.GetComponent<Projectile>();
            projectileData.launchedUnit = unitData; 
            projectileData.targetPosition = targetPosistion;
            projectileData.shotType = Projectile.ShootType.Direct;
            projectileData.speed = projectileSpeed;
            projectileData.attackPower = attackPower;
            projectileData.groupModify = AttackGroupModify;
            projectileData.playerOwner = unitData.getPlayerInfo(); // Устанавливаем владельца снаряда для защиты от дружественного огня
            // Projectiles go on EffectsLayer like the shoot effect.
            proj.layer = LayerMask.NameToLayer("EffectsLayer");

            // Урон только по цели выстрела, не по проходящим юнитам
            if (targetCell != null)
            {
                // With a target cell, damage comes only from the timed coroutine, not from the
                // projectile hitting units on the way.
                projectileData.damageByPhysics = false;
                // For example, 100 units at speed 50 gives a two-second delay before damage.
                float flightTime = Vector3.Distance(firePointPos, targetPosistion) / Mathf.Max(projectileSpeed, 1f);
                if (attackPower > 0f)
                    ServerGameManager.Instance.StartCoroutine(
                        DealDamageAfterFlight(unitData, targetCell, flightTime, attackPower, AttackGroupModify));
            }
            else
            {
                // Предотвращаем столкновение снаряда с владельцем (если нет целевой ячейки)
                var ownerCollider = gameObject.GetComponent<Collider>();
                if (ownerCollider != null)
                {
                    // Keeps the projectile from hitting the firing unit's own collider.
                    Physics.IgnoreCollision(proj.GetComponent<Collider>(), ownerCollider);
                }
            }

            // Spawn NetworkObject
            projectileData.GetComponent<NetworkObject>().Spawn();
        }

        /// <summary>
        /// Whoever occupies the cell when the delay ends is hit, so a unit that moved in meanwhile
        /// takes the damage.
        /// </summary>
        public static IEnumerator DealDamageAfterFlight(Units.UnitData shooter, HexCellRuntime targetCell, float flightTime, float power, bool groupModify)
        {
            yield return new WaitForSeconds(flightTime);
            if (targetCell == null) yield break;
            var unit = targetCell.unitData;
            if (unit == null || unit.isDead()) yield break;
            // The shooter never damages itself, even if it now stands on the target cell.
            if (shooter != null && unit == shooter) yield break;

            var attackerInfo = shooter != null ? shooter.getPlayerInfo() : null;
            // With friendly fire off, same-team units are spared; a null shooter skips this check.
            if (attackerInfo != null
                && !ServerSettings.Instance.UnitsFriendlyFire.Value
                && unit.getPlayerTeam() == attackerInfo.TeamId)
                yield break;

            unit.ChangeHealth(-power, attackerInfo, groupModify, "projectile", shooter);
        }

        public override void ForceStopExecute()
        {
            // Only the animation is paused; no coroutine is stopped here.
            unitData.PauseAnimation();
        }

    }
}
