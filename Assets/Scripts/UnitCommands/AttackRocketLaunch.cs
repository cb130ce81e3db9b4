using Assets.Scripts.MapDefiners;
using Assets.Scripts.MatchRecord;
using Assets.Scripts.Units;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode; // для спавна объектов

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Rocket strike: during Execute the rockets only rise from firePoint. Damage lands at the
    /// start of the next turn, when NewTurn runs the strike on the stored targets.
    /// </summary>
    class AttackRocketLaunch : UnitCommand
    {
        // Количество атак за один ход (активный режим)
        public int maxAttacksForActiveStep = 3;

        // Радиус вокруг первой цели, в котором можно сделать первую атаку (в гексах)
        public int CanAttackNeighboorCells = 2;
        
        // Высота апекса траектории (максимальная высота полета над целью)
        public float apexHeight = 70f;
        
        // Высота запуска ракеты (над точкой запуска)
        public float rocketLaunchHeight = 150f;
        
        // Длительность подъема ракеты в воздух (секунды)
        public float launchDuration = 1f;
        
        // Сила урона (полного здоровья, не проценты ME Damage)
        public float attackPower = 90f;

        // Задержка перед выстрелом (секунды)
        public float attackDelay = 3f;
        
        // Позиция огневой точки (ракеты выстреливают из этой позиции)
        public GameObject firePoint;
        
        // Префаб ракеты, который будет спавниться
        public GameObject projectile;

        // Урон для группы солдат
        public bool AttackGroupModify = true;
        
        // Список ячеек, которые будут атакованы в текущем выполнении команды
        // Сохраняется, чтобы можно было получить его в NewTurn
        protected List<HexCellRuntime> attackTargetCells = null;

        // Список ячеек, подсвеченных для визуализации
        protected List<HexCellRuntime> visualisedCells = new List<HexCellRuntime>();

        // Счетчик ходов, прошедших после атаки
        protected int turnsAfterAttack = 0;

        // Визуальный эффект при взрыве ракеты
        public GameObject explosureEffect;

        /// <summary>
        /// Builds or extends a multi-target command. Returns null while on cooldown or when the
        /// target count would exceed maxAttacksForActiveStep.
        /// </summary>
        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            // Если команда на кулдауне, не создаем новую команду
            if (currentCooldown.Value > 0)
            {
                return null;
            }
            
            // Проверяем, что у юнита есть commandItem и way не null
            List<HexCellRuntime> way = null;
            if (unitData.commandItem != null && unitData.commandItem.way != null)
            {
                // Копируем список, чтобы не модифицировать оригинал
                way = new List<HexCellRuntime>(unitData.commandItem.way);
                
                // Добавляем targetCell, если он в пределах CanAttackNeighboorCells от первой цели и ещё не выбран
                int distance = HexMetrics.HexDistance(way[0].getCubeCoordinates(), targetCell.getCubeCoordinates());
                // A distance above zero keeps the first target from being added again. A cell out
                // of range or already chosen leaves the copied way unchanged, and an item with the
                // old targets is still returned.
                if (distance > 0 && distance <= CanAttackNeighboorCells && !way.Contains(targetCell))
                {
                    way.Add(targetCell);
                }
            }
            else
            {
                // Если way пустой или null, создаем новый список с targetCell
                way = new List<HexCellRuntime> { targetCell };
            }
            
            // Проверяем, что количество целей не больше maxAttacksForActiveStep
            if (way.Count <= maxAttacksForActiveStep)
            {
                CommandItem item = new CommandItem();
                item.CommandType = this;
                item.way = way;
                item.Cost = CalculateCost(way);
                
                // Пока целей меньше максимума, пользователь может добавить еще одну
                if (way.Count < maxAttacksForActiveStep)
                {
                    // Options are set only below the maximum. At exactly maxAttacksForActiveStep
                    // targets the item carries no options.
                    item.options = new OptionClass();
                    item.options.keyShiftPressed = true;
                }
                
                return item;
            }
            // Reached only when the way already held more than maxAttacksForActiveStep targets.
            return null;
        }

        /// <summary>
        /// Рассчитывает стоимость команды на основе списка путей
        /// </summary>
        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null)
        {
            // A null or empty way costs nothing.
            if (way == null || way.Count == 0)
                return 0;

            // Начинаем с расстояния от юнита до первой цели
            int totalCost = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), way[0].getCubeCoordinates()) * CostPerCell;
            
            // Добавляем расстояния между остальными целями
            for (int i = 1; i < way.Count; i++)
            {
                // Only the leg from the unit to the first target is multiplied by CostPerCell.
                // Each further target adds its plain hex distance from the first target, not from
                // the previous one. Example: CostPerCell 2, first target 4 hexes away, others 1
                // and 2 hexes from it: 4 * 2 + 1 + 2 = 11.
                totalCost += HexMetrics.HexDistance(way[0].getCubeCoordinates(), way[i].getCubeCoordinates());
            }
            
            return totalCost;
        }

        public override int ChargesPerTurn(bool passive)
        {
            // Passive mode gets no charges, so rockets fire only from an active order.
            return passive ? 0 : maxAttacksForActiveStep;
        }

        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            // A null way counts as one target. Example: 2 targets, launchDuration 1, attackDelay 3
            // give 2 * (1 + 3) = 8 seconds.
            int targetCount = way != null ? Mathf.Min(way.Count, maxAttacksForActiveStep) : 1;
            return targetCount * (launchDuration + attackDelay);
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            // Проверяем, что команда не пассивная
            if (options == null || !options.passiveMode)
            {
                // In passive mode this check is skipped, but the check after truncation still
                // exits on a null or empty way.
                if (way == null || way.Count == 0)
                    yield break;
            }

            // Ограничиваем количество целей до maxAttacksForActiveStep
            if (way != null && way.Count > maxAttacksForActiveStep)
            {
                // GetRange returns a new list, so the caller's way keeps all its cells.
                way = way.GetRange(0, maxAttacksForActiveStep);
            }

            if (way == null || way.Count == 0)
                yield break;

            // Сохраняем список целей для использования в NewTurn
            attackTargetCells = way;

            // The recorded targets are taken before charge trimming, so they can include cells no
            // rocket is launched for.
            MatchRecorder.RecordEvent("rocket_launch", new Dictionary<string, object> {
                { "unit", MatchSnapshot.UnitRef(unitData) },
                { "targets", MatchSnapshot.Cells(attackTargetCells) },
                { "power", attackPower },
            });

            // Выполняем ракетную атаку для каждой цели
            unitData.DeclareCharges(this, attackTargetCells.Count);
            // A negative count is treated as no limit. Otherwise targets beyond the remaining
            // charges are dropped. Example: 3 targets with 1 charge left launch, and later strike,
            // only the first.
            int allowed = unitData.ChargesLeft(this);
            if (allowed < 0 || allowed > attackTargetCells.Count) allowed = attackTargetCells.Count;
            attackTargetCells = attackTargetCells.GetRange(0, allowed);   // ракеты падают только туда, куда их запустили
            for (int i = 0; i < allowed; i++)
            {
                // Юнит выведен из строя — прекращаем атаку
                if (unitData.DisfunctionalUnit)
                    yield break;
                // way and attackTargetCells share indices, since both start from the truncated
                // list. Leaving through the dysfunctional check above also skips the NewTurn
                // subscription, so rockets already launched never land.
                var targetCell = way[i];
                // The charge is spent even for a null target, which only waits one second.
                unitData.SpendCharge(this);
                if (targetCell == null)
                {
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                turnsAfterAttack = 0; // Сбрасываем счетчик для атаки
                
                // Launches run one after another. Each waits for the previous rise to finish.
                yield return StartCoroutine(RocketLaunchCoroutine());
            }

            // Подписываемся на сигнал о начале нового хода для показа урона на следующий ход
            ServerGameManager.Instance.OnTurnStart.AddListener(NewTurn);
        }

        /// <summary>
        /// Вызывается при начале нового хода для обработки урона после анимации ракет
        /// </summary>
        private void NewTurn()
        {
            // turnsAfterAttack is only ever set to 0, so after this increment the strike starts on
            // the first turn start after Execute.
            turnsAfterAttack++;

            // После начала следующего хода показываем урон с падением ракет
            if (turnsAfterAttack > 0)
            {
                // Uses the charge-trimmed list stored by Execute. Removing the listener below
                // makes each Execute strike only once.
                StartCoroutine(RocketStrikeCoroutine(attackTargetCells));
            }

            // Отписываемся от события, так как падение ракет уже запущено
            ServerGameManager.Instance.OnTurnStart.RemoveListener(NewTurn);
        }

        /// <summary>
        /// Корутина для выполнения ракетной атаки
        /// </summary>
        private IEnumerator RocketLaunchCoroutine()
        {
            // Without firePoint the rise is skipped, but the strike next turn still happens.
            // Without projectile neither runs.
            if (firePoint == null || projectile == null)
                yield break;

            // Progress advances one tick interval per network tick, so the duration follows ticks,
            // not frames. Example: TickRate 30 gives about 0.033 s per step, so launchDuration 1
            // takes about 30 ticks.
            float tickDt = 1f / NetworkManager.NetworkConfig.TickRate;

            // Спавним ракету в точке запуска
            GameObject rocketObj = GameObject.Instantiate(projectile.gameObject, firePoint.transform.position, projectile.transform.rotation);
            NetworkObject netObj = rocketObj.GetComponent<NetworkObject>();
            // The prefab must carry a NetworkObject, because Spawn is called on it without a
            // check.
            netObj.Spawn();
            
            // Позиции анимации
            float elapsed = 0f;
            Vector3 startPos = firePoint.transform.position;
            // The rising rocket flies straight up by rocketLaunchHeight and never moves toward a
            // target. The falling rockets are separate objects.
            Vector3 endPos = startPos + Vector3.up * rocketLaunchHeight;
            while (elapsed < launchDuration)
            {
                float t = elapsed / launchDuration; // равномерный прогресс
                rocketObj.transform.position = Vector3.Lerp(startPos, endPos, t);
                elapsed += tickDt;
                yield return new WaitForNetworkTick();
            }
            // The last loop step stops short of t = 1, so the end position is set explicitly.
            rocketObj.transform.position = endPos;

            // Удаляем ракету в конце анимации
            if (netObj != null)
                netObj.Despawn();
            else
                GameObject.Destroy(rocketObj);
        }

        /// <summary>
        /// Корутина для выполнения ракетной атаки урона на падение ракеты
        /// </summary>
        private IEnumerator RocketStrikeCoroutine(List<HexCellRuntime> way, float fallDuration = 0.7f)
        {
            // Shared by every falling rocket of this strike.
            float angleDegrees = 20f; // угол падения ракеты (градусов)

            if (projectile == null || way == null)
                yield break;
            if (way.Count == 0)
                yield break;

            // Задержка перед падением
            yield return new WaitForSeconds(attackDelay);

            // Запускаем падение ракет на все выбранные цели
            foreach (var cell in way)
            {
                if (cell == null) continue;   // пустая цель: ракета не падает
                // Falls run in parallel and are started 0.5 s apart. This loop does not wait for a
                // fall to land.
                StartCoroutine(RocketFallCoroutine(cell, rocketLaunchHeight, fallDuration, angleDegrees));
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Корутина для движения одной ракеты вниз по прямой под углом.
        /// </summary>
        private IEnumerator RocketFallCoroutine(HexCellRuntime cell, float heightAboveCell, float fallDuration, float angleDegrees)
        {
            float tickDt = 1f / NetworkManager.NetworkConfig.TickRate;

            Vector3 targetPos = cell.getWorldCoordCenter();

            // Вычисляем горизонтальное смещение для угла падения
            float horizontalOffset = Mathf.Tan(Mathf.Deg2Rad * angleDegrees) * heightAboveCell;
            // Rockets always come in from world +X, whatever the shooter's position. Example:
            // height 150 and 20 degrees give an offset of tan(20°) * 150 ≈ 54.6. The fall starts
            // 150 up and about 54.6 along +X from the cell center.
            Vector3 horizontalDirection = Vector3.right;
            Vector3 startPos = targetPos + Vector3.up * heightAboveCell + horizontalDirection * horizontalOffset;

            // Ориентация ракеты вдоль траектории
            Quaternion fallRotation = Quaternion.LookRotation((targetPos - startPos).normalized);

            // Orientation is set once and stays fixed during the straight fall.
            GameObject rocketObj = Instantiate(projectile, startPos, fallRotation);
            NetworkObject netObj = rocketObj.GetComponent<NetworkObject>();
            netObj.Spawn();

            // Анимация падения
            float elapsed = 0f;
            while (elapsed < fallDuration)
            {
                // The rocket may be destroyed elsewhere mid-fall. The coroutine then ends without
                // dealing damage.
                if (rocketObj == null) yield break;

                float t = elapsed / fallDuration; // равномерный прогресс
                rocketObj.transform.position = Vector3.Lerp(startPos, targetPos, t);
                elapsed += tickDt;
                yield return new WaitForNetworkTick();
            }

            // Точное попадание в ячейку
            if (rocketObj != null)
                rocketObj.transform.position = targetPos;

            Debug.Log("Rocket hit at cell: " + cell.OffsetCoordinates.ToString());

            // Лог снаряда (тумбл + реплей)
            MatchRecorder.RecordShot(unitData, cell, attackPower, GetType().Name);

            if (explosureEffect)
            {
                var scriptNet = Instantiate(explosureEffect, cell.transform.position, Quaternion.identity).GetComponent<NetworkObject>();
                if (scriptNet != null)
                    scriptNet.Spawn(true);
            }

            // Damage hits whatever unit stands on the cell when the rocket lands, a turn after
            // launch. This may not be the unit that was there when the order was given.
            if (cell.unitData != null)
                // attack the target
                cell.unitData.ChangeHealth(-attackPower, unitData.getPlayerInfo(), AttackGroupModify, "rocket", unitData);

            yield return new WaitForNetworkTick();

            // Деспавн и уничтожение ракеты, если она ещё существует
            if (netObj != null && rocketObj != null)
                netObj.Despawn(true);
            else if (rocketObj != null)
                Destroy(rocketObj);

            yield break;
        }

        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            // Получаем клетки, доступные для ракетной атаки
            List<HexCellRuntime> cellsInRange = null;
            List<HexCellRuntime> possibleCells = new List<HexCellRuntime>();

            // Если команда уже создана, доступные клетки - только в диапазоне CanAttackNeighboorCells от первой цели
            if (unitData.commandItem != null && unitData.commandItem.way != null)
            {
                // A full way leaves nothing to add. Otherwise candidates are limited to
                // CanAttackNeighboorCells around the first target, matching the range check in
                // Prepare.
                if(unitData.commandItem.way.Count >= maxAttacksForActiveStep)
                    return new List<HexCellRuntime>();

                // Берем клетки, которые находятся в пределах CanAttackNeighboorCells от первой цели
                cellsInRange = new List<HexCellRuntime>(GameMapController.GetCellsInCubeRange(new List<HexCellRuntime>(unitData.commandItem.way)[0], CanAttackNeighboorCells));
            }
            else
            {
                // Если команды еще нет, доступны все клетки карты
                cellsInRange = HexGridManagerRuntime.Instance.hexMap.OfType<HexCellRuntime>().ToList();
            }

            // Подсчитываем количество существующих targets и берем первый target для нового path
            int commandItemWayCount = 0;
            HexCellRuntime commandItemFirstTarget = null;
            if (unitData.commandItem != null && unitData.commandItem.way != null && unitData.commandItem.way.Count > 0)
            {
                commandItemWayCount = unitData.commandItem.way.Count; // Если команда уже создана, важно только как изменится количество
                // Costs below follow CalculateCost. With no targets yet, cost is the distance from
                // the unit times CostPerCell. After that, cost is the plain distance from the
                // first target.
                commandItemFirstTarget = unitData.commandItem.way[0]; // Берем первый target для нового path
            }

            // Фильтруем клетки по условиям
            foreach (var hexCell in cellsInRange)
            {
                // Проверяем, что клетка OK (не impassable)
                if (!hexCell.isOK())
                    continue;

                // Исключаем позицию самого юнита с его ячейки
                if (hexCell == unitData.location)
                    continue;

                // Используем первый path как от юнита (если команда не создана), так и от первого target (если команда создана)
                int cellCost = commandItemFirstTarget == null 
                    ? HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), hexCell.getCubeCoordinates()) * CostPerCell
                    : HexMetrics.HexDistance(commandItemFirstTarget.getCubeCoordinates(), hexCell.getCubeCoordinates());
                if (commandItemWayCount > 0)
                {
                    Debug.Log("HexCell: " + hexCell.OffsetCoordinates.ToString() + " cellCost: " + cellCost.ToString() + " commandScore: " + commandScore.ToString() + " targetCount: " + commandItemWayCount.ToString());
                }

                // With the default commandScore of -1 the budget is one point looser. Example:
                // maxCostPerMove 10 accepts a cellCost of up to 11.
                if (cellCost + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
                {
                    // Cells already in the way are not filtered out here. Prepare ignores them.
                    possibleCells.Add(hexCell);
                }
            }

            return possibleCells;
        }

        /// <summary>
        /// Визуализирует баллистическую траекторию выстрела к последней цели команды
        /// </summary>
        public override void Visualise()
        {
            if (currentPathLine != null)
                VisualisationHide();

            // Рисуем траекторию к последней цели ведомого пути
            var item = VisualisedCommand;
            if (item?.way == null || item.way.Count == 0)
                return;

            // The arc is drawn only to the last target. All targets are highlighted inside
            // VisualizeBallisticTrajectory.
            var targetCell = item.way.Last();
            var lineColor = PlanColor();

            if (firePoint != null)
                // Если firePoint указан, используем его позицию для стартовой точки
                VisualizeBallisticTrajectory(firePoint.transform.position, targetCell.getWorldCoordCenter(), lineColor);
            else
                // Иначе используем позицию юнита
                VisualizeBallisticTrajectory(unitData.location.getWorldCoordCenter(), targetCell.getWorldCoordCenter(), lineColor);
        }

        public override void VisualisationHide()
        {
            // The base call removes the line. Target highlights are cleared here.
            base.VisualisationHide();
            var item = VisualisedCommand;
            if (unitData == null || item == null || item.way == null)
                return;
            // Убираем подсветку с целей
            foreach (var cell in item.way)
            {
                cell.SetSelectionHighlight(false);
            }
        }

        /// <summary>
        /// Визуализирует баллистическую траекторию выстрела от стартовой точки до цели
        /// </summary>
        protected void VisualizeBallisticTrajectory(Vector3 startPos, Vector3 targetPos, Color lineColor)
        {
            CreateLineRenderer(lineColor);
            var lineRenderer = currentPathLine.GetComponent<LineRenderer>();

            // Гравитация (абсолютное значение)
            float gravity = -Physics.gravity.y;

            // Разница по высоте и горизонтали
            Vector3 deltaPos = new Vector3(targetPos.x - startPos.x, 0, targetPos.z - startPos.z);
            float horizontalDistance = deltaPos.magnitude;
            float deltaHeight = targetPos.y - startPos.y;

            // Апекс траектории (необходимо ограничить): не ниже цели; настройка не меняется
            float apex = Mathf.Max(apexHeight, deltaHeight);

            // Расчёт времени подъёма и спуска
            float timeUp = Mathf.Sqrt(2.0f * gravity* apex) / gravity;
            // apex is a height above startPos, and it is at least deltaHeight so the arc can reach
            // the target. timeUp is the rise time for a launch speed of sqrt(2 * g * apex), and
            // timeDown is the drop from the peak to the target height. This assumes
            // Physics.gravity.y is below zero.
            float timeDown = Mathf.Sqrt(2.0f * (apex - deltaHeight) / gravity);
            // Example: g 9.81, apex 70, target 10 lower. timeUp ≈ 3.78 s, timeDown = sqrt(2 * 80 /
            // 9.81) ≈ 4.04 s, so totalTime ≈ 7.82 s.
            float totalTime = timeUp + timeDown;

            // Горизонтальная скорость
            Vector3 velocityXZ = deltaPos / totalTime;

            // Количество сегментов траектории
            int segments = 30;
            // segments + 1 points, so t = 0 falls on startPos and t = totalTime on targetPos.
            Vector3[] positions = new Vector3[segments + 1];

            // Создаём точки траектории
            for (int i = 0; i <= segments; i++)
            {
                float t = (i / (float)segments) * totalTime; // время полёта
                Vector3 pos = startPos + velocityXZ * t;
                // Высота: вертикальное движение по параболе
                pos.y += timeUp * gravity * t - 0.5f * gravity * t * t; // прибавляем вертикальную компоненту

                positions[i] = pos;
            }

            lineRenderer.positionCount = positions.Length;
            lineRenderer.SetPositions(positions);

            // Подсвечиваем все клетки пути (их цели будут обстреляны)
            foreach (var cell in unitData.commandItem.way)
            {
                // Highlights come from the unit's current command, not from the positions passed
                // in.
                cell.SetSelectionHighlight(true);
            }
        }

        /// <summary>
        /// Переопределяем ForceStopExecute для остановки NewTurn и сброса счетчика
        /// </summary>
        public override void ForceStopExecute()
        {
            // Отписываемся от события NewTurn
            if (ServerGameManager.Instance != null)
            {
                // Without the listener NewTurn never runs, so launched rockets do not land. A
                // strike that has already started is not stopped here.
                ServerGameManager.Instance.OnTurnStart.RemoveListener(NewTurn);
            }
            turnsAfterAttack = 0;
        }
    }
}
