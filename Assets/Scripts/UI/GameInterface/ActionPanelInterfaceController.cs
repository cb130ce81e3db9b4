/*
 * Runs the in-game action bar and its companion pending-command panel, both taken from a
 * UIDocument. Start looks up the named elements, adds a cooldown overlay to each of the six slot
 * buttons, and subscribes to points, stage, game-mode and cell-selection events; OnDestroy removes
 * those same subscriptions. ActionPanelUpdate fills _slotCommands from a unit's commands, and the
 * per-slot click closures read that array to hand the command to GameLogicInterfaceController and
 * pick which panel to show. Surrender takes two clicks, with a timed reset, and the capture box
 * follows whichever IsCapturable sits on the selected cell.
 */
using System;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI.GameInterface
{
    public class ActionPanelInterfaceController : MonoBehaviour
    {
        /// <summary>
        /// Optional in the inspector; Awake falls back to GetComponent when it is left unassigned.
        /// </summary>
        [SerializeField] private UIDocument uiDocument;

        /// <summary>
        /// Sizes all four slot arrays and bounds the accepted iconPos range to 1..6.
        /// </summary>
        const int ButtonsCount = 6;
        /// <summary>
        /// Milliseconds, passed to StartingIn, so the second click must land within 4 seconds.
        /// </summary>
        const long SurrenderConfirmMs = 4000; // вікно підтвердження капітуляції

        private VisualElement _actionPanelsHost;
        private VisualElement _actionPanel;
        private VisualElement _pendingCommandPanel;
        private Label _txtCommandPoints;
        private Button _btnMoveFinish;
        private Button _btnSurrender;
        /// <summary>
        /// Handle to the scheduled reset, paused before a new one is scheduled so an older timer
        /// cannot cancel a newer confirmation.
        /// </summary>
        private IVisualElementScheduledItem _surrenderConfirmTimeout;
        /// <summary>
        /// True only between the first surrender click and either the second click or the reset.
        /// </summary>
        private bool _surrenderConfirming;
        private Button[] _posButtons = new Button[ButtonsCount];
        private VisualElement[] _cdOverlays = new VisualElement[ButtonsCount];
        private Label[] _cdLabels = new Label[ButtonsCount];
        /// <summary>
        /// Null marks an empty slot, and the click and hover handlers then do nothing.
        /// </summary>
        private UnitCommand[] _slotCommands = new UnitCommand[ButtonsCount];

        // Capture status
        private VisualElement _captureStatusBox;
        private Label _txtCaptureStatus;
        /// <summary>
        /// The point whose OnCaptureStatusChanged currently carries our listener; it must be
        /// unsubscribed before it is replaced.
        /// </summary>
        private IsCapturable _trackedPoint;

        // Pending command UI
        private Label _txtPendingCommandPoints;
        private Label _txtPendingCommandCost;
        private Label _txtPendingCommandName;
        private Label _txtPendingCommandHint;
        private Button _btnCancelPendingCommand;

        public static ActionPanelInterfaceController Instance { get; private set; }

        /// <summary>
        /// Invoked with null on mouse leave and on cancel, so subscribers must accept null as "no
        /// hover".
        /// </summary>
        public event Action<UnitCommand> OnCommandHovered;
        public event Action<UnitCommand> OnCommandClicked;
        
        void Awake()
        {
            // A second instance destroys its own GameObject and returns before it can overwrite
            // Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            if (uiDocument == null)
            {
                uiDocument = GetComponent<UIDocument>();
            }
        }
        
        private void Start()
        {
            // Q returns null for names missing from the layout, which is why most fields are
            // null-checked before use.
            var root = uiDocument.rootVisualElement;
            _actionPanelsHost = root.Q<VisualElement>("ActionPanelsHost");
            _actionPanel = root.Q<VisualElement>("ActionPanel");
            _pendingCommandPanel = root.Q<VisualElement>("PendingCommandPanel");
            _txtCommandPoints = root.Q<Label>("txtComandPoints");
            _btnMoveFinish = root.Q<Button>("btnMoveFinish");
            _captureStatusBox = root.Q<VisualElement>("CaptureStatusBox");
            _txtCaptureStatus = root.Q<Label>("txtCaptureStatus");
            _txtPendingCommandPoints = root.Q<Label>("txtPendingCommandPoints");
            _txtPendingCommandCost = root.Q<Label>("txtPendingCommandCost");
            _txtPendingCommandName = root.Q<Label>("txtPendingCommandName");
            _txtPendingCommandHint = root.Q<Label>("txtPendingCommandHint");
            _btnCancelPendingCommand = root.Q<Button>("btnCancelPendingCommand");

            if (_btnMoveFinish != null)
            {
                _btnMoveFinish.clicked += OnEndTurnClicked;
            }

            if (_btnCancelPendingCommand != null)
            {
                _btnCancelPendingCommand.clicked += OnCancelPendingCommandClicked;
            }

            _btnSurrender = root.Q<Button>("btnSurrender");
            if (_btnSurrender != null)
            {
                _btnSurrender.clicked += OnSurrenderClicked;
            }

            for (int i = 0; i < ButtonsCount; i++)
            {
                // Declared inside the loop body so each closure gets its own copy; a C# for-loop
                // variable is shared, and closures capturing i would all read 6 after the loop.
                int capturedIdx; // closure capture
                // Buttons are looked up as ActionButton_1 through ActionButton_6, one per slot.
                string buttonName = "ActionButton_" + (i + 1);
                Button button = root.Q<Button>(buttonName);
                if (button != null)
                {
                    _posButtons[i] = button;

                    // Cooldown overlay
                    VisualElement overlay = new VisualElement();
                    // The overlay is a child of the button; ActionPanelUpdate toggles its display
                    // and writes the remaining cooldown into the label.
                    overlay.AddToClassList("action-button-cd-overlay");
                    Label lbl = new Label();
                    lbl.AddToClassList("action-button-cd-label");
                    overlay.Add(lbl);
                    button.Add(overlay);
                    _cdOverlays[i] = overlay;
                    _cdLabels[i]   = lbl;

                    capturedIdx = i;
                    button.clicked += () =>
                    {
                        var command = _slotCommands[capturedIdx];
                        // Empty or cooling-down slots swallow the click, so neither commandChoise
                        // nor OnCommandClicked fires.
                        if (command == null || command.getCurrentCooldown() > 0) return;
                        GameLogicInterfaceController.Instance.commandChoise(command);
                        // Targeted commands switch to the pending panel to wait for a cell;
                        // instant commands keep the action panel showing.
                        if (command.needTarget)
                        {
                            ShowPendingCommandPanel(command);
                        }
                        else
                        {
                            ShowActionPanel();
                        }
                        OnCommandClicked?.Invoke(command);
                    };
                    button.RegisterCallback<MouseEnterEvent>(_ =>
                    {
                        var command = _slotCommands[capturedIdx];
                        if (command != null)
                            OnCommandHovered?.Invoke(command);
                    });
                    button.RegisterCallback<MouseLeaveEvent>(_ =>
                    {
                        OnCommandHovered?.Invoke(null);
                    });
                    // Slots start hidden until ActionPanelUpdate assigns them a command.
                    SetSlotVisible(i, false);
                }
            }
            
            ClientManager.Instance.OnCommandPointsChanged += CommandPointsUpdate;
            ClientStageManager.Instance.ClientGameModeChanged += OnClientGameModeChanged;
            ClientStageManager.Instance.ClientStageChanged += OnClientStageChanged;
            // Applies the current stage right away, because ClientStageChanged only reports later
            // changes.
            ApplyStageToTurnButtons(ClientStageManager.CurrentStage);

            // GameLogicInterfaceController is null-checked here, unlike in the click handlers, so
            // capture tracking is skipped if it is absent at Start.
            if (GameLogicInterfaceController.Instance != null)
            {
                GameLogicInterfaceController.Instance.OnCellSelected += HandleCellSelected;
            }
            // Clearing the tracked point hides the capture box until a capturable cell is
            // selected.
            TrackCapturePoint(null);

            ShowActionPanel();
            // Seeds the points label, since OnCommandPointsChanged reports only later changes.
            CommandPointsUpdate(ClientManager.Instance.MyCommandsCost());
        }

        private void OnDestroy()
        {
            if (_btnMoveFinish != null)
            {
                _btnMoveFinish.clicked -= OnEndTurnClicked;
            }

            if (_btnSurrender != null)
            {
                _btnSurrender.clicked -= OnSurrenderClicked;
            }

            if (_btnCancelPendingCommand != null)
            {
                _btnCancelPendingCommand.clicked -= OnCancelPendingCommandClicked;
            }

            if (ClientManager.Instance != null) ClientManager.Instance.OnCommandPointsChanged -= CommandPointsUpdate;
            if (ClientStageManager.Instance != null)
            {
                ClientStageManager.Instance.ClientGameModeChanged -= OnClientGameModeChanged;
                ClientStageManager.Instance.ClientStageChanged -= OnClientStageChanged;
            }
            if (GameLogicInterfaceController.Instance != null)
                GameLogicInterfaceController.Instance.OnCellSelected -= HandleCellSelected;
            // Detaches the listener from any tracked capture point so it no longer calls into this
            // destroyed component.
            TrackCapturePoint(null);
        }

        private void OnClientStageChanged(string newStage)
        {
            ApplyStageToTurnButtons(newStage);
        }

        // Ідентифікатор стадії закупівлі юнітів на мапі.
        private const string BuyUnitsOnMapStage = "BuyUnitsOnMapStage";

        /// <summary>
        /// For example, stage "BuyUnitsOnMapStage" disables both buttons and drops any pending
        /// confirmation; any other stage enables end turn, and enables surrender unless
        /// SurrenderedLocally is already set.
        /// </summary>
        private void ApplyStageToTurnButtons(string stage)
        {
            bool isBuyStage = stage == BuyUnitsOnMapStage;
            if (_btnMoveFinish != null)
            {
                _btnMoveFinish.SetEnabled(!isBuyStage);
            }
            if (_btnSurrender != null)
            {
                bool alreadySurrendered = ClientManager.Instance != null && ClientManager.Instance.SurrenderedLocally;
                _btnSurrender.SetEnabled(!isBuyStage && !alreadySurrendered);

                // Під час закупівлі кнопка вимкнена, а незавершене
                // підтвердження капітуляції скидається.
                if (isBuyStage)
                {
                    ResetSurrenderButton();
                }
            }
        }

        private void OnEndTurnClicked()
        {
            // Clears the highlight before the move is submitted.
            GameLogicInterfaceController.Instance.RemoveHighlighHelper();
            ClientManager.Instance.SubmitMove();
        }

        // Капітуляція: перший клік лише вмикає чотирисекундне вікно
        // підтвердження, а повторний клік у межах нього виконує капітуляцію.
        private void OnSurrenderClicked()
        {
            // Ignores clicks once the client has surrendered or when no ClientManager exists.
            if (ClientManager.Instance == null || ClientManager.Instance.SurrenderedLocally) return;

            if (!_surrenderConfirming)
            {
                _surrenderConfirming = true;
                _btnSurrender.text = "CONFIRM SURRENDER?";
                _btnSurrender.AddToClassList("surrender-button--confirm");
                // Execute(...).StartingIn schedules a single ResetSurrenderButton call 4000 ms
                // later, which reverts the label if no second click arrives.
                _surrenderConfirmTimeout?.Pause();
                _surrenderConfirmTimeout = _btnSurrender.schedule
                    .Execute(ResetSurrenderButton)
                    .StartingIn(SurrenderConfirmMs);
                return;
            }

            // Second click inside the window: the label and timer are reset first, then the
            // surrender is sent and the button disabled.
            ResetSurrenderButton();
            ClientManager.Instance.Surrender();
            _btnSurrender.SetEnabled(false);
        }

        /// <summary>
        /// Used by the timeout, the buy stage and a confirmed surrender; it only resets state, so
        /// calling it with no confirmation pending is harmless.
        /// </summary>
        private void ResetSurrenderButton()
        {
            _surrenderConfirming = false;
            _surrenderConfirmTimeout?.Pause();
            if (_btnSurrender == null) return;
            _btnSurrender.text = "SURRENDER";
            _btnSurrender.RemoveFromClassList("surrender-button--confirm");
        }
        
        private void OnCancelPendingCommandClicked()
        {
            GameLogicInterfaceController.Instance.ResetCurrentCommand();
            OnCommandHovered?.Invoke(null);
        }

        /// <summary>
        /// All slots are cleared and the action panel shown before the ownership check, so a null
        /// or enemy unit leaves an empty bar.
        /// </summary>
        public void ActionPanelUpdate(UnitData unit)
        {
            HideAllButtons();
            ShowActionPanel();
            if (unit == null || unit.getPlayerInfo().PlayerGlobalId != ClientManager.InfoAboutMe.PlayerGlobalId) return;

            foreach (var action in unit.GetUnitsCommands())
            {
                // Commands need canExecute true and iconPos in 1..6; for example, iconPos 3 fills
                // index 2 (ActionButton_3), while 0 or 7 is skipped, and a later command with the
                // same iconPos overwrites an earlier one.
                if (action.canExecute.Value && action.iconPos > 0 && action.iconPos <= ButtonsCount)
                {
                    var idx = action.iconPos - 1; // 1-based → 0-based
                    var slotButton = _posButtons[idx];
                    if (slotButton == null) continue;

                    _slotCommands[idx] = action;
                    // Falls back to the command's type name when DisplayName is null or empty.
                    slotButton.text = string.IsNullOrEmpty(action.DisplayName)
                        ? action.GetType().Name
                        : action.DisplayName;

                    // Оновлюємо cooldown overlay
                    if (_cdOverlays[idx] != null)
                    {
                        // A cooldown of 2, for example, shows the overlay with "2"; zero or less
                        // hides it.
                        bool onCooldown = action.getCurrentCooldown() > 0;
                        _cdOverlays[idx].style.display = onCooldown ? DisplayStyle.Flex : DisplayStyle.None;
                        if (onCooldown)
                            _cdLabels[idx].text = action.getCurrentCooldown().ToString();
                    }

                    SetSlotVisible(idx, true);
                }
            }
        }

        private void SetSlotVisible(int idx, bool visible)
        {
            var btn = _posButtons[idx];
            if (btn == null) return;
            // Hidden visibility keeps the button's layout space, so the remaining slots do not
            // shift position.
            btn.style.visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        private void HandleCellSelected(HexCellRuntime cell)
        {
            // Cells whose unitData is not an IsCapturable, and a null cell, both yield null, which
            // hides the box.
            TrackCapturePoint(cell != null ? cell.unitData as IsCapturable : null);
        }

        // Відстежуємо вибрану точку захоплення і оновлюємо блок під час
        // кожної зміни її статусу захоплення.
        private void TrackCapturePoint(IsCapturable point)
        {
            // The old point is unsubscribed first, so its later status changes no longer reach
            // this panel.
            if (_trackedPoint != null)
            {
                _trackedPoint.OnCaptureStatusChanged.RemoveListener(RefreshCaptureStatus);
            }
            _trackedPoint = point;
            if (_trackedPoint != null)
            {
                _trackedPoint.OnCaptureStatusChanged.AddListener(RefreshCaptureStatus);
            }
            // Refreshes at once instead of waiting for the next status change.
            RefreshCaptureStatus(_trackedPoint);
        }

        private void RefreshCaptureStatus(IsCapturable point)
        {
            if (_captureStatusBox == null || _txtCaptureStatus == null) return;
            // Ignores events from any point other than the one currently tracked.
            if (point != _trackedPoint) return;

            if (_trackedPoint == null)
            {
                _captureStatusBox.style.display = DisplayStyle.None;
                return;
            }

            // Team 0 is used when no ClientManager exists.
            int myTeam = ClientManager.Instance != null ? ClientManager.Instance.getMyTeamId() : 0;
            string text = _trackedPoint.GetCaptureStatusText(myTeam);
            if (string.IsNullOrEmpty(text))
            {
                text = "Not under capture";
            }
            _txtCaptureStatus.text = text;
            _captureStatusBox.style.display = DisplayStyle.Flex;
        }
        
        public void CommandPointsUpdate(int pointsUsed)
        {
            // Shows used against maximum points per move; for example, 3 used with a maximum of 10
            // reads "3 / 10" on both panels.
            var text = pointsUsed + " / " + ServerSettings.Instance.maxCostPerMove.Value;
            if (_txtCommandPoints != null) _txtCommandPoints.text = text;
            if (_txtPendingCommandPoints != null) _txtPendingCommandPoints.text = text;
        }
        
        public void UpdatePendingCommandCost(int commandCost)
        {
            if (_txtPendingCommandCost != null) _txtPendingCommandCost.text = commandCost.ToString();
        }

        public void ShowActionPanel()
        {
            SetPanelVisible(_actionPanel, true);
            SetPanelVisible(_pendingCommandPanel, false);
        }

        /// <summary>
        /// Static, with a null panel ignored, so missing layout elements are tolerated.
        /// </summary>
        private static void SetPanelVisible(VisualElement panel, bool visible)
        {
            if (panel == null) return;

            DisplayStyle displayStyle = visible ? DisplayStyle.Flex : DisplayStyle.None;
            panel.style.display = displayStyle;

            // When the panel sits inside a template instance, show or hide
            // that container as well.
            if (panel.parent is TemplateContainer)
            {
                panel.parent.style.display = displayStyle;
            }
        }

        private void ShowPendingCommandPanel(UnitCommand command)
        {
            SetPanelVisible(_actionPanel, false);
            SetPanelVisible(_pendingCommandPanel, true);

            if (_txtPendingCommandName != null)
            {
                _txtPendingCommandName.text = string.IsNullOrEmpty(command.DisplayName)
                    ? command.GetType().Name
                    : command.DisplayName;
            }

            // Initial cost is one cell's worth; for example, FixCost 2 and CostPerCell 1 show 3.
            UpdatePendingCommandCost(command.FixCost + command.CostPerCell);

            if (_txtPendingCommandHint != null)
            {
                // A default hint is shown when the command supplies none.
                _txtPendingCommandHint.text = string.IsNullOrEmpty(command.Hint)
                    ? "Select target cell or path"
                    : command.Hint;
            }
        }

        private void HideAllButtons()
        {
            for (int i = 0; i < ButtonsCount; i++)
            {
                SetSlotVisible(i, false);
                // Clearing the command keeps a hidden slot from acting on a stale command.
                _slotCommands[i] = null;
            }
        }

        /// <summary>
        /// Execute mode disables the whole host, both panels included; leaving it returns to the
        /// action panel, dropping any pending-command view.
        /// </summary>
        private void OnClientGameModeChanged(bool isExecuteMode)
        {
            if (_actionPanelsHost == null) return;
            _actionPanelsHost.SetEnabled(!isExecuteMode);
            if (!isExecuteMode) ShowActionPanel();
        }
    }
}
