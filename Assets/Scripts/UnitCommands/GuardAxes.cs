using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.MapDefiners;


namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Passive reaction: while executing and charges remain, fires the unit's attack at the nearest
    /// valid enemy on any of the six hex axes.
    /// </summary>
    class GuardAxes : UnitCommand
    {
        [Tooltip("Интервал проверки зоны (сек)")]
        public float checkInterval = 0.5f;

        [Tooltip("Команда, которой ведётся огонь: компонент атаки этого же юнита (AttackTwinGuns). Если не задана — берётся первая найденная атака на юните")]
        public AttackSimple attackCommand;   // атака юнита, которой ведётся огонь

        List<HexCellRuntime> visualisedCells;    // подсвеченная зона, снимается в VisualisationHide
        UnitTask attackTask;                      // текущая задача стрельбы по цели

        // заряды — как у команды атаки; без неё 0
        public override int ChargesPerTurn(bool passive)
        {
            // Charges are borrowed from the attack command with passive set to false. Without an
            // attack there are none.
            return attackCommand != null ? attackCommand.ChargesPerTurn(false) : 0;
        }

        public override void Awake()
        {
            base.Awake();
            needTarget = false;          // активного выбора цели нет - это автореактивная способность
            AlwaysPassive = true;        // постоянный реактивный процесс

            // GetComponent returns the first AttackSimple, or a subclass of it, on the same
            // GameObject.
            if (attackCommand == null)
                attackCommand = GetComponent<AttackSimple>();   // первая атака на юните
            if (attackCommand == null)
                Debug.LogError("GuardAxes: у юнита " + (unitData != null ? unitData.unitName : gameObject.name) + " нет команды атаки, охранять оси нечем");
        }

        // целевых клеток у команды нет
        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            return new List<HexCellRuntime>();
        }

        // проверяет возможность выполнения команды: целей она не выбирает
        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            if (!canExecute.Value) return null;
            if (getCurrentCooldown() > 0) return null;   // команда на перезарядке
            CommandItem item = new CommandItem();
            item.CommandType = this;
            item.HaveTarget = false;
            item.Cost = FixCost;
            return item;
        }

        // выполняет команду: пока идёт исполнение и есть заряды, ищет врага на осях и стреляет в него
        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            if (attackCommand == null) yield break;

            // Charges are declared for the attack command, not for this one. The loop ends once
            // ChargesLeft for the attack is zero.
            unitData.DeclareCharges(attackCommand, attackCommand.ChargesPerTurn(false));
            while (ServerGameManager.isExecuteMode() && unitData.ChargesLeft(attackCommand) != 0)
            {
                // погибший или выведенный из строя юнит больше не охраняет
                if (unitData.isDead() || unitData.DisfunctionalUnit) break;

                HexCellRuntime targetCell = FindEnemyInZone();
                if (targetCell == null)
                {
                    // With no target it polls every checkInterval seconds instead of every tick.
                    yield return new WaitForSeconds(checkInterval);
                    continue;
                }

                List<HexCellRuntime> targetWay = new List<HexCellRuntime> { targetCell };
                OptionClass attackOptions = new OptionClass();
                // The attack receives a one-cell way holding the target. A null task means it
                // could not be spawned, which ends guarding for this execution.
                attackTask = Spawn(attackCommand.Execute(targetWay, attackOptions), TaskKind.Active, attackCommand, -1f, "guard_axes_reaction", targetWay, attackOptions);
                if (attackTask == null)
                    break;

                // Waits per network tick until the shot finishes, so only one attack task runs at
                // a time.
                while (!attackTask.finished)
                    yield return new WaitForNetworkTick(1);

                // выстрел завершён - ищем следующую цель
                attackTask = null;
            }
        }

        // ближайшая допустимая цель на любой из 6 осей в пределах дальности; первый юнит на оси перекрывает её
        HexCellRuntime FindEnemyInZone()
        {
            HexGridManagerRuntime grid = HexGridManagerRuntime.Instance;
            if (grid == null || unitData.location == null) return null;

            Vector3 origin = unitData.location.getCubeCoordinates();
            HexCellRuntime closest = null;
            int closestDistance = int.MaxValue;   // расстояние до ближайшей найденной цели

            foreach (Vector3 dir in HexMetrics.Directions)
            {
                for (int step = 1; step <= MaxDistanceForStep; step++)
                {
                    // Later axes are searched only closer than the best hit so far. Equal
                    // distances keep the axis found first. For example, with a target at step 3 on
                    // the first axis, the other axes check steps 1 and 2 only.
                    if (step >= closestDistance) break;   // ближе цели в этом направлении уже не найти

                    HexCellRuntime cell = grid.GetHexCellFromCube(origin + dir * step);
                    // An off-map or invalid cell ends that axis.
                    if (cell == null || !cell.isOK()) break;

                    if (cell.unitData == null) continue;   // пустая клетка - идём дальше по оси
                    // The first unit on an axis blocks it, whether it is an ally, neutral, hidden
                    // or capturable.
                    if (!IsValidTarget(cell)) break;     // юнит не цель, ось перекрыта

                    closest = cell;
                    closestDistance = step;
                    break;
                }
            }

            return closest;
        }

        // цель: живой видимый юнит чужой, не нейтральной команды, не захватываемый
        private bool IsValidTarget(HexCellRuntime cell)
        {
            Units.UnitData u = cell.unitData;
            if (u == null || u == unitData || u.isDead()) return false;
            // Visibility is judged for this unit's owner.
            if (!cell.isVisibleForPlayer(unitData.getPlayerInfo())) return false;
            // Team 0 counts as neutral.
            if (u.getPlayerTeam() == 0) return false;
            if (u is Units.IsCapturable) return false;
            if (u.getPlayerTeam() == unitData.getPlayerTeam()) return false;
            return true;
        }

        // все клетки на 6 осях в пределах MaxDistanceForStep от заданной клетки (по умолчанию - от клетки юнита)
        public List<HexCellRuntime> BuildZoneCells(HexCellRuntime originCell = null)
        {
            List<HexCellRuntime> cellsInZone = new List<HexCellRuntime>();
            HexGridManagerRuntime grid = HexGridManagerRuntime.Instance;
            // Defaults to the unit's current cell, which is what Visualise uses.
            if (originCell == null) originCell = unitData.location;
            if (grid == null || originCell == null) return cellsInZone;

            Vector3 origin = originCell.getCubeCoordinates();
            foreach (Vector3 dir in HexMetrics.Directions)
            {
                for (int step = 1; step <= MaxDistanceForStep; step++)
                {
                    HexCellRuntime cell = grid.GetHexCellFromCube(origin + dir * step);
                    // Same stop rule as FindEnemyInZone, but units do not cut the zone here. The
                    // highlight can therefore reach cells that are not targetable.
                    if (cell == null || !cell.isOK()) break;
                    cellsInZone.Add(cell);
                }
            }
            return cellsInZone;
        }

        // конец хода: задача стрельбы забывается
        public override void OnTurnEnd()
        {
            base.OnTurnEnd();
            // The reference is dropped without stopping the task.
            attackTask = null;
        }

        // подсвечивает зону охраны
        public override void Visualise()
        {
            VisualisationHide();
            // With no visualised command the zone stays hidden after the reset above.
            if (VisualisedCommand == null) return;

            visualisedCells = BuildZoneCells();
            foreach (HexCellRuntime cell in visualisedCells)
                cell.SetSelectionHighlight(true);
        }

        // снимает подсветку зоны
        public override void VisualisationHide()
        {
            if (visualisedCells != null)
            {
                foreach (HexCellRuntime cell in visualisedCells)
                {
                    // Cells may have been destroyed since they were highlighted.
                    if (cell != null) cell.SetSelectionHighlight(false);
                }
                visualisedCells = null;
            }
            base.VisualisationHide();
        }

        public override void ForceStopExecute()
        {
            if (attackTask != null)
            {
                if (unitData != null) unitData.StopTask(attackTask);   // останавливаем только свою задачу стрельбы
                attackTask = null;
            }
            if (attackCommand != null)
                attackCommand.ForceStopExecute();          // прерываем и саму атаку
        }
    }
}
