using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Units;
using Unity.Netcode;
using UnityEngine;


namespace Assets.Scripts.UnitCommands
{
    /*
     * Команда, которая привязывается к юниту и содержит в себе все свойства для отображения,
     * валидации и выполнения конкретной команды.
     * 
     * One command have:
     * getPossibleCells
     * executeCommand
     * showCells for choose target
     * changeParameters from UI
     * Execute Command
     */
    public abstract class UnitCommand : NetworkBehaviour
    {

        protected UnitData unitData;
        protected GameObject currentPathLine;

        //  Unit command:
        public string DisplayName;
        /// <summary>
        /// Written only by the server and readable by everyone. Unfold switches it per unfold
        /// state.
        /// </summary>
        public NetworkVariable<bool> canExecute = new NetworkVariable<bool>(true,
                                                            NetworkVariableReadPermission.Everyone,
                                                            NetworkVariableWritePermission.Server);

        public Sprite icon1;        // Пиктограмма для кнопки выбора
        public int iconPos;         // Индекс позиции пиктограммы команды в панели команд юнита
        public string Hint;         // Текст в облачке при наведении
        public int CostPerCell;     // Стоимость за ячейку в очках движения
        public int FixCost;         // Фиксированная стоимость команды     Суммарная стоимость  = фикс + еще
        public int Cooldown;        // Кол-во ходов, которые нужно подождать

        public bool needTarget = true;
        public int MaxDistanceForStep = 3;

        /// <summary>
        /// Server-written, so OnTurnStart and setCooldown can change it only when they run on the
        /// server.
        /// </summary>
        protected NetworkVariable<int> currentCooldown = new NetworkVariable<int>(0,
                                                    NetworkVariableReadPermission.Everyone,
                                                    NetworkVariableWritePermission.Server);

        public bool AlwaysPassive; // Метод никогда не должен выполняться юнитом только по текущему ходу
        public string Description; // Подробное описание поведения юнита

        [Header("Тайминг: доли базового времени хода")]
        [Tooltip("Считать время команды по бюджету хода (ServerSettings.baseTurnDuration). Снять галочку — вернуться к старой модели: Speed в единицах/сек и фиксированные задержки атаки. Старые поля никуда не делись, так что откат ничего не ломает.")]
        public bool useTurnTimeBudget = true;

        /// <summary>
        /// Доля базового времени хода на ОДНУ единицу работы команды: один гекс
        /// пути для движения, один цикл атаки для стрельбы. 0 — взять значение по
        /// умолчанию для этого типа команды (<see cref="DefaultTurnTimeShare"/>).
        /// </summary>
        [Tooltip("Доля базового времени хода на ОДНУ единицу работы команды: один гекс пути для движения, один цикл атаки для стрельбы. 0 — взять значение по умолчанию для этого типа команды (DefaultTurnTimeShare).")]
        public float turnTimeShare;

        /// <summary>План команды другого тиммейта, который сейчас отображается.</summary>
        protected CommandItem allyPlanItem;

        /// <summary>Значение по умолчанию для команд одного типа.</summary>
        public virtual float DefaultTurnTimeShare => 0f;

        /// <summary>Доля базового времени хода, эффективная для команды.</summary>
        public float EffectiveTurnTimeShare =>
            turnTimeShare > 0f ? turnTimeShare : DefaultTurnTimeShare;

        /// <summary>
        /// Есть ли у команды доля времени хода — оцениваемая, фоновая задача.
        /// Мгновенные команды (трансформация протезов) — нет.
        /// </summary>
        public bool UsesTurnTimeBudget => useTurnTimeBudget && EffectiveTurnTimeShare > 0f;

        // Базовое время хода из ServerSettings; без настроек — 15 секунд.
        public static float BaseTurnDuration =>
            ServerSettings.Instance ? ServerSettings.Instance.baseTurnDuration.Value : 15f;

        /// <summary>Секунд на единицу работы (гекс пути / цикл атаки) по базовому времени хода.</summary>
        public float TimePerWorkUnit => EffectiveTurnTimeShare * BaseTurnDuration;

        /// <summary>Сколько ЗАРЯДОВ отпустит команда на ход (атака — длина очереди). 0 — команда не отпускает заряды бюджета.</summary>
        public virtual int ChargesPerTurn(bool passive) => 0;

        /// <summary>Оценка работы в зарядах для заданного пути/цели.</summary>
        public virtual float EstimateWorkUnits(List<HexCellRuntime> way, OptionClass options = null) => 1f;

        /// <summary>
        /// Оценка минимального времени хода команды: доля базового времени × единицы работы,
        /// либо — без долей — прежние расчёты скорости/фиксированных задержек.
        /// </summary>
        public virtual float EstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            // Example: share 0.1 with a base of 15 s gives 1.5 s per unit, so 4 work units
            // estimate 6 s. A share of 0 or the unchecked flag uses the legacy estimate instead.
            if (UsesTurnTimeBudget)
            {
                return TimePerWorkUnit * EstimateWorkUnits(way, options);
            }
            return LegacyEstimateDuration(way, options);
        }

        /// <summary>Прежний расчёт по скорости юнита и фиксированным задержкам.</summary>
        protected virtual float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            // The base returns 0, so a command that overrides neither this nor the share adds no
            // duration.
            return 0f;
        }

        /// <summary>
        /// Запустить выполнение команды через реестр юнита — владельца её задачи на ходу.
        /// owner — команда, на счёт которой вешается задача; без него — эта команда.
        /// estimatedDuration по умолчанию — оценка команды только для активных задач;
        /// фоновые задачи таймер не двигают.
        /// </summary>
        protected UnitTask Spawn(IEnumerator routine, TaskKind kind, UnitCommand owner = null,
            float estimatedDuration = -1f, string source = "",
            List<HexCellRuntime> way = null, OptionClass options = null)
        {
            // Without unitData there is no task registry: the routine is not started and callers
            // get null.
            if (unitData == null)
            {
                return null;
            }
            var runner = owner != null ? owner : this;
            if (estimatedDuration < 0f)
            {
                // A negative value means none was given. Active (and Command, the same value) uses
                // the owner's estimate. Passive gets 0. An explicit 0 is kept.
                estimatedDuration = kind == TaskKind.Active ? runner.EstimateDuration(way, options) : 0f;
            }
            // Если у команды уже есть запущенная задача — передаём её новой, чтобы
            // запись заменилась, а не появился короткоживущий дубликат.
            UnitTask previous = unitData.FindRunningTask(this);
            // The task to replace is looked up under this command even when a different owner is
            // given.
            return unitData.RunTask(runner, routine, kind, previous, source, estimatedDuration);
        }

        public virtual void Awake()
        {
            // Получаем UnitData компонент, который находится на том же объекте
            unitData = GetComponent<UnitData>();

            if (unitData == null)
            {
                Debug.LogError("UnitCommand can not receive UnitData");
            }
            // Requires ServerGameManager.Instance to exist before any command's Awake. Otherwise
            // this throws.
            ServerGameManager.Instance.OnTurnStart.AddListener(OnTurnStart);
            ServerGameManager.Instance.OnTurnEnd.AddListener(OnTurnEnd);
        }

        public override void OnDestroy()
        {
            // Each removal checks for null because the manager may already be destroyed when this
            // object is.
            base.OnDestroy();
            //  Отписывание от события при удалении юнита с арены
            if (ServerGameManager.Instance != null)
                ServerGameManager.Instance.OnTurnStart.RemoveListener(OnTurnStart);

            if (ServerGameManager.Instance != null)
                ServerGameManager.Instance.OnTurnEnd.RemoveListener(OnTurnEnd);
        }

        /// <summary>
        /// Задать юнит на этой команде не через код редактора, а через код приложения
        /// </summary>
        /// <param name="unit"></param>
        public void setUnit(UnitData unit)
        {
            this.unitData = unit;
        }

        /// <summary>
        /// Получить юнит
        /// </summary>
        /// <returns></returns>
        public UnitData getUnit()
        {
            return unitData;
        }

        public abstract List<HexCellRuntime> GetPossibleCells(int commandScore = -1);

        public abstract CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null);

        /// <summary>
        /// Виртуальная стоимость выполнения для заданного пути и опциональной цели
        /// </summary>
        /// <param name="way">Полный путь, включая стартовую позицию</param>
        /// <param name="targetCell">Ячейка, выбранная пользователем, если есть</param>
        /// <returns>Очки движения, необходимые для команды</returns>
        public virtual int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null)
        {
            // Длина пути в ячейках: сколько ходов пройдет юнит за это выполнение команды.
            // way включает стартовую ячейку, поэтому вычитаем 1.
            int steps = (way != null) ? Mathf.Max(0, way.Count - 1) : 0;
            // Example: a way of 4 cells (start plus 3), FixCost 2 and CostPerCell 3 give 2 + 3*3 =
            // 11. A null or one-cell way costs FixCost only.
            return FixCost + CostPerCell * steps;
        }

        public abstract IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null);

        public abstract void ForceStopExecute();

        /// <summary>
        /// Скрыть отображение команды
        /// </summary>
        public virtual void VisualisationHide()
        {
            if (currentPathLine == null)
            {
                return;
            }
            // Detach before destroying so the LineRenderer is no longer a scene
            // child — otherwise it lingers a frame after Destroy and shows the
            // attack beam as a stray full-height segment after firing.
            currentPathLine.transform.SetParent(null);
            // The per-line material is not freed when the GameObject is destroyed. sharedMaterial
            // returns it without creating another instance.
            DestroyImmediate(currentPathLine.GetComponent<LineRenderer>().sharedMaterial);   // материал создан в CreateLineRenderer
            DestroyImmediate(currentPathLine);
            currentPathLine = null;
        }

        public abstract void Visualise();

        /// <summary>
        /// Размещение, которое нужно отображать сейчас: план тиммейта, если он задан,
        /// иначе — свой план юнита.
        /// </summary>
        protected CommandItem VisualisedCommand => allyPlanItem != null ? allyPlanItem : unitData?.commandItem;

        /// <summary>
        /// Отобразить план команды другого тиммейта.
        /// </summary>
        public virtual void ShowAllyPlan(CommandItem item)
        {
            // Any shown ally plan is cleared first. A null item therefore just hides the current
            // one.
            HideAllyPlan();
            if (item == null)
            {
                return;
            }
            allyPlanItem = item;
            // Visualise draws VisualisedCommand, which now returns allyPlanItem instead of the
            // unit's own plan.
            Visualise();
        }

        /// <summary>
        /// Убрать план другого тиммейта (alt отпущен / план сброшен).
        /// </summary>
        public virtual void HideAllyPlan()
        {
            if (allyPlanItem == null)
            {
                return;
            }
            // Removes the single shared path line, so the unit's own plan stays hidden until
            // Visualise runs again.
            VisualisationHide();
            allyPlanItem = null;
        }

        /// <summary>
        /// Цвет отрисовки плана по цвету владельца юнита; без команды — нейтральный.
        /// </summary>
        protected Color PlanColor(float alpha = 0.5f)
        {
            var owner = unitData != null ? unitData.getPlayerInfo() : null;
            // TeamId 0 is treated like no owner and gets the neutral colour.
            Color color = owner == null || owner.TeamId == 0
                ? PlayerColorPalette.NeutralColor
                : PlayerColorPalette.GetUnityColor(owner.ColorId);
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Метод отвечает за проверку, достигнет ли луч цели до пересечения с другим юнитом
        /// или объектом
        /// </summary>
        /// <param name="startPos">Позиция начала луча</param>
        /// <param name="targetUnit">Цель, к которой направлен луч</param>
        /// <param name="shooter">Юнит, который выполняет выстрел (обычно - текущий юнит)</param>
        /// <returns>true, если луч достигает цели без препятствий; иначе false</returns>
        public static bool RaycastToUnit(Vector3 startPos, UnitData targetUnit, UnitData shooter = null)
        {
            // Aims 7.5 units above the target's pivot. The ray ends at that point, so colliders
            // beyond it are ignored.
            Vector3 direction = targetUnit.transform.position + Vector3.up * 7.5f - startPos;
            float maxDistance = direction.magnitude;

            // Выполняем Raycast ДО любого объекта. Тип RaycastHit[]
            RaycastHit[] hits = Physics.RaycastAll(startPos, direction.normalized, maxDistance);
            // RaycastAll returns hits in no guaranteed order. Sorting by distance makes the loop
            // judge the nearest collider first.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            // Only the first hit that is not the shooter decides the result.
            foreach (var hit in hits)
            {
                // Пропускаем попадания в своего стрелка
                if (shooter != null && (hit.collider.gameObject == shooter.gameObject || hit.transform.IsChildOf(shooter.transform)))
                {
                    continue; // Пропускаем, если это стрелок
                }
                // Проверяем попадания в сам юнит
                if (hit.collider.gameObject == targetUnit.gameObject || hit.transform.IsChildOf(targetUnit.transform))
                {
                    return true; // В цели
                }
                else
                {
                    return false; // В стену или других юнитов
                }
            }
            // No hits, or hits on the shooter only, count as a clear line even if the ray touched
            // no target collider.
            return true; // Если в пути не было препятствий
        }

        /// <summary>
        /// Отрисовать путь, который команда
        /// </summary>
        /// <param name="path"></param>
        protected void DrawPathLine(List<HexCellRuntime> path, Color lineColor)
        {
            // One line per command. The previous line and its material are destroyed before a new
            // one is made.
            if (currentPathLine != null)
            {
                VisualisationHide();
            }
            // Создаем объект для линии
            CreateLineRenderer(lineColor);
            var lineRenderer = currentPathLine.GetComponent<LineRenderer>();

            // Задаем количество вершин в линии
            if (path == null || path.Count < 2)
            {
                // With fewer than 2 cells the empty line object is kept, so the next
                // VisualisationHide still removes it.
                lineRenderer.positionCount = 0;
                return;
            } 
            List<Vector3> positions = new List<Vector3>();
            foreach (HexCellRuntime cell in path)
            {
                // Raised 0.1 above each cell centre so the line draws above the cell surface.
                positions.Add(cell.getWorldCoordCenter() + Vector3.up * 0.1f);
            }
            lineRenderer.positionCount = positions.Count; // Укажите количество вершин
            lineRenderer.SetPositions(positions.ToArray());
        }
        /// <summary>
        /// Создать линию с заданными параметрами
        /// </summary>
        /// <param name="lineColor"></param>
        protected void CreateLineRenderer(Color lineColor)
        {
            // Создаем объект для линии
            currentPathLine = new GameObject("PathLine");
            LineRenderer lineRenderer = currentPathLine.AddComponent<LineRenderer>();
            // Requires HexGridManagerRuntime.Instance. The line lives under the grid, not under
            // the unit.
            currentPathLine.transform.parent = HexGridManagerRuntime.Instance.transform;

            // Задаем количество вершин в линии
            lineRenderer.positionCount = 0;

            // Настройка основных параметров линии
            lineRenderer.useWorldSpace = true;      // Использовать мировые координаты
            
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0.0f, 6.5f);              // В начале толщина линии 6.5
            curve.AddKey(1.0f, 1.5f);              // В конце толщина линии 1.5
            lineRenderer.widthCurve = curve;

            // Устанавливаем материал для линии
            Material material = new Material(Shader.Find("Sprites/Default"));
            // Each line gets its own material. Only VisualisationHide destroys it, so lines
            // removed any other way leave the material behind.
            material.color = lineColor;
            lineRenderer.material = material;

            // Настройка дополнительных параметров плавности линии
            lineRenderer.numCornerVertices = 4;
            lineRenderer.numCapVertices = 4;


        }

        public int getCurrentCooldown()
        {
            return currentCooldown.Value;
        }

        /// <summary>
        /// Начался новый ход
        /// </summary>
        public virtual void OnTurnStart()
        {
            if (currentCooldown.Value > 0)
            {
                // Stops at 0. Example: after setCooldown with Cooldown 2, two turn starts bring it
                // back to 0.
                currentCooldown.Value--;
            }
        }

        public virtual void OnTurnEnd()
        {

        }


        public void setCooldown()
        {
            // Restarts the full wait. With Cooldown 0 nothing is waited.
            currentCooldown.Value = Cooldown;
        }

        /// <summary>
        /// Информация о возможностях команды для клиентского интерфейса
        /// (не синхронизируется через сеть, только сервер)
        /// </summary>
        public virtual Dictionary<string, string> GetCommandDetails()
        {
            // Dictionary.Add throws on an existing key, so overrides that extend this result need
            // new keys or the indexer.
            var details = new Dictionary<string, string>();

            // Основная информация
            details.Add("Name", DisplayName);
            details.Add("Fix cost", FixCost.ToString());
            details.Add("Cost per cell", CostPerCell.ToString());
            details.Add("Max distance", MaxDistanceForStep.ToString());

            // The cooldown row is listed only for positive values.
            if (Cooldown > 0)
                details.Add("Cooldown", Cooldown.ToString());

            details.Add("Description", Description);

            return details;
        }
    }
}
