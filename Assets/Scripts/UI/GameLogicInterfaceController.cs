/*
 * Turns mouse clicks and modifier keys during battle into cell selection, unit placement and
 * planned unit commands. Each frame, Update first hides ally plans when Alt is released. Then, on
 * a left click outside uGUI, it places a unit during placement, completes the pending command if
 * the clicked cell is a highlighted target, or otherwise selects the cell. Choosing a command sets
 * currentCommand and fills possibleCells. PrepareCommand builds a plan, checks it against the
 * per-turn cost limit and stores it through SetPlan, which makes ClientManager recount points.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.UI.GameInterface;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.UI
{
    // Ввод игрока в бою: выбор клетки и юнита, выбор команды, цели, план хода.
    public class GameLogicInterfaceController : MonoBehaviour
    {
        public static GameLogicInterfaceController Instance { get; private set; }

        public event Action<HexCellRuntime> OnCellSelected;
        public HexCellRuntime selectedCell;

        [SerializeField] private HelpPanelController helpPanel;

        private UnitCommand currentCommand;                                         // команда, которой выбирается цель
        private readonly List<HexCellRuntime> possibleCells = new List<HexCellRuntime>();
        private bool altHeld;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            if (helpPanel == null)
                helpPanel = FindAnyObjectByType<HelpPanelController>();
            // Subscribed here and removed in OnDestroy, so a destroyed controller is not called
            // when execute mode changes.
            ClientManager.Instance.OnExecuteModeChanged += OnExecuteModeChanged;
        }

        private void OnDestroy()
        {
            if (ClientManager.Instance != null)
                ClientManager.Instance.OnExecuteModeChanged -= OnExecuteModeChanged;
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // Runs before the click check, so an Alt release is noticed on every frame and not
            // only on frames with a click.
            HideAllyPlansOnAltRelease();

            // Clicks that land on a uGUI element are left to that UI.
            if (!Input.GetMouseButtonDown(0) || PointerOverUI.OverUGUI())
                return;

            HexCellRuntime cell = CellUnderMouse();
            if (ClientStageManager.Instance != null && ClientStageManager.Instance.IsPlacing)
            {
                // расстановка: клик ставит выбранный юнит в клетку
                if (cell != null)
                    ClientStageManager.Instance.TryPlaceUnit(cell);
                return;
            }

            // A click on a highlighted target finishes the pending command. Any other click drops
            // the command and selects the cell instead; this includes a click on empty space,
            // where cell is null and SelectCell clears the selection.
            if (currentCommand != null && possibleCells.Contains(cell))
                PrepareCommand(cell);
            else
                SelectCell(cell);
        }

        // Клетка под курсором: луч камеры попал в клетку или в юнита (тогда - его клетка).
        private static HexCellRuntime CellUnderMouse()
        {
            Camera cam = Camera.main;
            if (cam == null || !Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
                return null;

            // A hit on a unit's collider resolves to the cell the unit stands on, so clicking a
            // unit selects its cell.
            HexCellRuntime cell = hit.collider.GetComponentInParent<HexCellRuntime>();
            if (cell != null)
                return cell;
            UnitData unit = hit.collider.GetComponentInParent<UnitData>();
            return unit != null ? unit.location : null;
        }

        // Выбор клетки (как клик по ней); null снимает выбор.
        public void SelectCell(HexCellRuntime cell)
        {
            // Selecting a cell cancels any pending target choice first, so target highlights never
            // outlive a selection change.
            ResetCurrentCommand();
            if (selectedCell != null)
                selectedCell.setSelected(false);

            selectedCell = cell;
            if (selectedCell != null)
                selectedCell.setSelected(true);

            // The panels receive null when the cell is empty or when nothing is selected.
            UnitData unit = cell != null ? cell.unitData : null;
            if (ActionPanelInterfaceController.Instance != null)
                ActionPanelInterfaceController.Instance.ActionPanelUpdate(unit);
            if (PlayerPanel.Instance != null)
                PlayerPanel.Instance.PlayerPanelUpdate(unit);
            OnCellSelected?.Invoke(cell);
        }

        // Выбрана команда юнита: без цели план готов сразу, иначе подсвечиваются возможные цели.
        public void commandChoise(UnitCommand command)
        {
            UnitData unit = command != null ? command.getUnit() : null;
            // No planning is allowed while ServerGameManager.ExecuteMode is on.
            if (unit == null || ServerGameManager.ExecuteMode.Value)
                return;

            // The unit's existing plan survives only when the same command is picked again with
            // Shift held, which lets a path be extended. In every other case the plan is cleared
            // before the new choice.
            RemoveHighlighHelper();
            // другая команда (или та же без Shift) заменяет прежний план юнита
            if (unit.commandItem != null && (unit.commandItem.CommandType != command || !ShiftHeld()))
                SetPlan(unit, null);

            currentCommand = command;
            // Commands without a target are prepared at once, on the unit's own cell.
            if (command.needTarget)
                ShowPossibleCells();
            else
                PrepareCommand(unit.location);
        }

        // Цель выбрана: Prepare даёт план юнита с его стоимостью; с Shift путь можно продолжать.
        private void PrepareCommand(HexCellRuntime cell)
        {
            UnitCommand command = currentCommand;
            UnitData unit = command.getUnit();
            bool shift = ShiftHeld();
            CommandItem item = command.Prepare(cell, new OptionClass { keyShiftPressed = shift });
            // A null item means this cell gave no plan. The pending command stays active so
            // another target can be clicked.
            if (item == null)
                return;

            // The unit's current plan is subtracted because the new item replaces it. For example,
            // with 7 points across all own plans, 3 of them this unit's, a new item costing 5 and
            // a limit of 10: 4 + 5 = 9, which is accepted.
            int otherCost = ClientManager.Instance.MyCommandsCost() - (unit.commandItem != null ? unit.commandItem.Cost : 0);
            // The check is skipped when withoutMoveLimit is on. An over-limit plan is logged and
            // dropped, and the pending command stays active.
            if (!ServerSettings.Instance.withoutMoveLimit.Value && otherCost + item.Cost > ServerSettings.Instance.maxCostPerMove.Value)
            {
                Debug.LogWarning($"[GameLogic] {command.GetType().Name}: {otherCost} + {item.Cost} очков больше лимита хода {ServerSettings.Instance.maxCostPerMove.Value}");
                return;
            }

            SetPlan(unit, item);
            // With Shift held, targets are recomputed from the new total cost so the path can
            // continue, and the panel shows the pending cost. Without Shift, the target choice
            // ends.
            if (shift && command.needTarget)
            {
                ShowPossibleCells();
                if (ActionPanelInterfaceController.Instance != null)
                    ActionPanelInterfaceController.Instance.UpdatePendingCommandCost(item.Cost);
            }
            else
            {
                ResetCurrentCommand();
            }
        }

        // План юнита: прежний рисунок убирается, новый рисуется, ClientManager пересчитывает очки.
        private static void SetPlan(UnitData unit, CommandItem item)
        {
            // The old visual is hidden before commandItem is overwritten, because after that the
            // old command is no longer reachable from the unit.
            if (unit.commandItem != null)
                unit.commandItem.CommandType.VisualisationHide();
            unit.commandItem = item;
            if (item != null)
                item.CommandType.Visualise();
            // Called even when item is null, so clearing a plan is reported as well.
            ClientManager.Instance.RegisterPlannedCommand(unit);
        }

        private void ShowPossibleCells()
        {
            RemoveHighlighHelper();
            // The cells offered depend on the points already spent across all own plans.
            possibleCells.AddRange(currentCommand.GetPossibleCells(ClientManager.Instance.MyCommandsCost()));
            foreach (HexCellRuntime cell in possibleCells)
                cell.SetSelectionHighlight(true);
        }

        // Отмена выбора цели.
        public void ResetCurrentCommand()
        {
            currentCommand = null;
            RemoveHighlighHelper();
            if (ActionPanelInterfaceController.Instance != null)
                ActionPanelInterfaceController.Instance.ShowActionPanel();
            if (helpPanel != null)
                helpPanel.ClearSelectedCommand();
        }

        public void RemoveHighlighHelper()
        {
            foreach (HexCellRuntime cell in possibleCells)
            {
                // Cells destroyed since they were highlighted compare equal to null and are
                // skipped.
                if (cell != null)
                    cell.SetSelectionHighlight(false);
            }
            possibleCells.Clear();
        }

        // Ход исполняется - выбор цели отменяется; ход исполнен - панели выбранной клетки обновляются.
        private void OnExecuteModeChanged(bool previous, bool current)
        {
            if (current)
                ResetCurrentCommand();
            else
                SelectCell(selectedCell);
        }

        // План союзника показывается, пока зажат Alt (ClientManager.AllyPlanPreviewClientRpc); Alt отпущен - скрыт.
        private void HideAllyPlansOnAltRelease()
        {
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Only the change from held to released triggers the hide, so the scene-wide search
            // for UnitCommand objects runs once per release and not on every frame.
            if (altHeld && !alt)
            {
                foreach (UnitCommand command in FindObjectsByType<UnitCommand>(FindObjectsSortMode.None))
                    command.HideAllyPlan();
            }
            altHeld = alt;
        }

        private static bool ShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }
    }
}
