/*
 * Drives a UI Toolkit side panel that shows either the selected map cell and its unit, or the
 * details of a unit command. Start looks up named elements once, resets the unit view and
 * subscribes to cell-selection, command-hover and command-click events from two singleton
 * controllers, and OnDestroy removes those handlers. Each event updates state and then calls
 * RefreshVisibility, which prefers the hovered command over the clicked one. If either command
 * exists, the command card is rebuilt and the unit info is hidden; otherwise the unit info is
 * shown. Unit text is written even while hidden, so it is already current when the commands clear.
 */
using System.Collections.Generic;
using Assets.Scripts.Units;
using Assets.Scripts.UnitCommands;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI.GameInterface
{
    public class HelpPanelController : MonoBehaviour
    {
        /// <summary>
        /// If this is not assigned in the inspector, Awake falls back to a UIDocument on the same
        /// GameObject.
        /// </summary>
        [SerializeField] private UIDocument uiDocument;

        // ── Root visibility containers ───────────────────────────────
        private VisualElement _unitInfoRoot;
        private Label _txtPanelTitle;
        private Label _txtCellCoords;
        private VisualElement _unitCard;
        private Label _txtUnitPortrait;
        private Label _txtSelectedUnitName;
        private Label _txtSelectedUnitType;
        private Label _txtSelectedUnitTeam;
        private Label _txtSelectedUnitOwner;
        private Label _txtHealth;
        private Label _txtVisibilityLength;

        private VisualElement _commandInfoRoot;
        private Label _txtCommandName;
        private VisualElement _statsContainer;      // cleared & rebuilt per command

        // ── State ────────────────────────────────────────────────────
        private UnitCommand _selectedCommand;       // the currently active command
        /// <summary>
        /// When this is null, RefreshVisibility falls back to _selectedCommand, so ending a hover
        /// shows the clicked command again.
        /// </summary>
        private UnitCommand _hoveredCommand;        // hover preview (takes priority)

        // ════════════════════════════════════════════════════════════
        //  Lifecycle
        // ════════════════════════════════════════════════════════════

        private void Awake()
        {
            if (uiDocument == null)
                uiDocument = GetComponent<UIDocument>();
        }

        private void Start()
        {
            // Start runs after Awake, so uiDocument is resolved by now; Q returns null when no
            // element has the name, which is why every writer below checks its target for null.
            var root = uiDocument.rootVisualElement;

            // Containers
            _unitInfoRoot    = root.Q<VisualElement>("UnitInfoRoot");
            _txtPanelTitle   = root.Q<Label>("txtPanelTitle");
            _txtCellCoords   = root.Q<Label>("txtCellCoords");
            _unitCard        = root.Q<VisualElement>("UnitCard");
            _txtUnitPortrait = root.Q<Label>("txtUnitPortrait");
            _txtSelectedUnitName  = root.Q<Label>("txtSelectedUnitName");
            _txtSelectedUnitType  = root.Q<Label>("txtSelectedUnitType");
            _txtSelectedUnitTeam  = root.Q<Label>("txtSelectedUnitTeam");
            _txtSelectedUnitOwner = root.Q<Label>("txtSelectedUnitOwner");
            _txtHealth            = root.Q<Label>("txtHealth");
            _txtVisibilityLength  = root.Q<Label>("txtVisibilityLength");

            _commandInfoRoot  = root.Q<VisualElement>("CommandInfoRoot");
            _txtCommandName   = root.Q<Label>("txtCommandName");
            _statsContainer   = root.Q<VisualElement>("SelectedCommandStats");

            // No command is set yet, so the refresh shows the unit panel in its empty state and
            // hides the command panel.
            ShowUnitEmpty();
            RefreshVisibility();

            // Both singleton instances must already exist when Start runs, since they are
            // dereferenced without a check here.
            GameLogicInterfaceController.Instance.OnCellSelected          += HandleCellSelected;
            ActionPanelInterfaceController.Instance.OnCommandHovered     += OnCommandHovered;
            ActionPanelInterfaceController.Instance.OnCommandClicked     += OnCommandClicked;
        }

        private void OnDestroy()
        {
            // Guards against either singleton having been destroyed before this component.
            if (GameLogicInterfaceController.Instance != null)
                GameLogicInterfaceController.Instance.OnCellSelected -= HandleCellSelected;

            if (ActionPanelInterfaceController.Instance != null)
            {
                ActionPanelInterfaceController.Instance.OnCommandHovered -= OnCommandHovered;
                ActionPanelInterfaceController.Instance.OnCommandClicked -= OnCommandClicked;
            }
        }

        // ════════════════════════════════════════════════════════════
        //  Visibility switching
        // ════════════════════════════════════════════════════════════

        /// <summary>
        /// Hover preview (if any) takes priority; otherwise fall back
        /// to whatever command was left selected after clicking.
        /// With no command at all, the unit info is shown.
        /// </summary>
        private void RefreshVisibility()
        {
            // For example, with command A clicked and command B hovered, B is shown; when the
            // hovered command becomes null, A is shown again.
            UnitCommand active = _hoveredCommand ?? _selectedCommand;

            if (active != null)
            {
                ShowCommand(active);
                SetPanelsDisplay(showCommand: true);
            }
            else
            {
                // The unit panel is not rebuilt here; it keeps whatever the last cell selection
                // wrote.
                SetPanelsDisplay(showCommand: false);
            }
        }

        /// <summary>
        /// The two roots are toggled in opposite directions, so when both exist exactly one is
        /// displayed.
        /// </summary>
        private void SetPanelsDisplay(bool showCommand)
        {
            if (_commandInfoRoot != null)
                _commandInfoRoot.style.display = showCommand
                    ? DisplayStyle.Flex : DisplayStyle.None;
            if (_unitInfoRoot != null)
                _unitInfoRoot.style.display = showCommand
                    ? DisplayStyle.None : DisplayStyle.Flex;
        }

        // ════════════════════════════════════════════════════════════
        //  Unit info
        // ════════════════════════════════════════════════════════════

        private void HandleCellSelected(HexCellRuntime cell)
        {
            // A null cell resets the title and coordinates and hides the card, but leaves the
            // command state alone, so a hovered or clicked command stays on screen.
            if (cell == null)
            {
                ShowUnitEmpty();
                RefreshVisibility();
                return;
            }

            var coords = cell.OffsetCoordinates;

            // An empty cell still shows its coordinates, but the unit card is hidden.
            if (cell.unitData == null)
                ShowCellOnly(coords);
            else
                ShowUnit(cell.unitData, coords);

            RefreshVisibility();
        }

        private void ShowUnitEmpty()
        {
            if (_txtPanelTitle != null) _txtPanelTitle.text = "SELECTED UNIT";
            if (_txtCellCoords  != null) _txtCellCoords.text  = "Coords: —";
            if (_unitCard       != null) _unitCard.style.display = DisplayStyle.None;
        }

        private void ShowCellOnly(Vector2Int coords)
        {
            if (_txtPanelTitle != null) _txtPanelTitle.text = "SELECTED CELL";
            if (_txtCellCoords  != null) _txtCellCoords.text  = $"Coords: ({coords.x}, {coords.y})";
            if (_unitCard       != null) _unitCard.style.display = DisplayStyle.None;
        }

        private void ShowUnit(UnitData unit, Vector2Int coords)
        {
            if (_txtPanelTitle != null) _txtPanelTitle.text = "SELECTED UNIT";
            if (_txtCellCoords  != null) _txtCellCoords.text  = $"Coords: ({coords.x}, {coords.y})";
            if (_unitCard       != null) _unitCard.style.display = DisplayStyle.Flex;

            // The player info supplies the team and owner rows below.
            PlayerInfo pi = unit.getPlayerInfo();

            string portraitText;
            // A short name is used whole, upper-cased, with no truncation; otherwise the first
            // four characters of unitName are used, e.g. "Infantry" gives "INFA" and "Tank" gives
            // "TANK".
            if (!string.IsNullOrEmpty(unit.shortName))
                portraitText = unit.shortName.ToUpper();
            else
                portraitText = unit.unitName.Length > 4 ? unit.unitName.Substring(0, 4).ToUpper() : unit.unitName.ToUpper();

            if (_txtUnitPortrait != null)  _txtUnitPortrait.text  = portraitText;

            // With a call sign, the name row shows the call sign and the type row shows unitName;
            // without one, unitName is the name and the type row is hidden so it is not shown
            // twice.
            bool hasCallSign = unit.HasCallSign;
            if (_txtSelectedUnitName != null)
                _txtSelectedUnitName.text = hasCallSign ? unit.CallSignText : unit.unitName;
            if (_txtSelectedUnitType != null)
            {
                _txtSelectedUnitType.text = "Type: " + unit.unitName;
                _txtSelectedUnitType.style.display = hasCallSign ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (_txtSelectedUnitTeam != null) _txtSelectedUnitTeam.text = $"Team: {pi.TeamId}";
            if (_txtSelectedUnitOwner != null) _txtSelectedUnitOwner.text = "Owner: " + pi.Name;
            // F0 rounds to a whole number, e.g. a health of 37.6 out of 100 shows "HP: 38 / 100".
            if (_txtHealth != null) _txtHealth.text = $"HP: {unit.getHealth():F0} / {unit.maxHealth:F0}";
            if (_txtVisibilityLength != null) _txtVisibilityLength.text = $"Visibility: {unit.visibilityRadius} cells";
        }

        // ════════════════════════════════════════════════════════════
        //  Command info
        // ════════════════════════════════════════════════════════════

        private void OnCommandHovered(UnitCommand command)
        {
            // Only the hover slot changes, so the clicked command survives a hover and comes back
            // once the hover is cleared.
            _hoveredCommand = command;
            RefreshVisibility();
        }

        private void OnCommandClicked(UnitCommand command)
        {
            // A hovered command still takes priority, so a click shows up only once no command is
            // hovered.
            _selectedCommand = command;
            RefreshVisibility();
        }

        /// <summary>
        /// Clears the hovered and selected commands so the panel falls
        /// back to showing unit info.
        /// </summary>
        public void ClearSelectedCommand()
        {
            // Both slots must be cleared, because a remaining hovered command would still take
            // priority over the unit info.
            _selectedCommand = null;
            _hoveredCommand = null;
            RefreshVisibility();
        }

        /// <summary>
        /// Populates the command card with the details returned by
        /// <see cref="UnitCommand.GetCommandDetails"/>.
        /// The "Name" key goes to the title; every other key becomes a
        /// label/value row inside <c>SelectedCommandStats</c>.
        /// </summary>
        private void ShowCommand(UnitCommand command)
        {
            // When the details lack a "Name" key, the title falls back to the command's runtime
            // class name.
            Dictionary<string, string> details = command.GetCommandDetails();

            // ── Title ────────────────────────────────────────────────
            string title = details.ContainsKey("Name") ? details["Name"] : command.GetType().Name;
            if (_txtCommandName != null)
                _txtCommandName.text = title;

            // ── Rows ─────────────────────────────────────────────────
            RebuildRows(details);
        }

        private void RebuildRows(Dictionary<string, string> details)
        {
            if (_statsContainer == null) return;

            // Old rows are removed so each refresh rebuilds from scratch; this happens on every
            // hover change as well as on clicks.
            _statsContainer.Clear();

            // Rows follow the dictionary's enumeration order, which Dictionary does not guarantee
            // to match insertion order.
            foreach (KeyValuePair<string, string> entry in details)
            {
                // Skip Name (used as the title) and Description (added below)
                if (entry.Key == "Name" || entry.Key == "Description")
                    continue;

                // Keys are used verbatim as the row labels, and values are shown as given.
                _statsContainer.Add(BuildRow(entry.Key, entry.Value, false));
            }

            // Description gets its own multi-line row at the bottom
            if (details.ContainsKey("Description"))
                _statsContainer.Add(BuildRow("Description", details["Description"], true));
        }

        /// <summary>
        /// Each row is a key label and a value label inside a container tagged with USS classes;
        /// multiline rows get extra classes on the row and value, so the stylesheet can lay out the
        /// description differently.
        /// </summary>
        private static VisualElement BuildRow(string key, string value, bool multiline)
        {
            var row = new VisualElement();
            row.AddToClassList("kv-row");
            if (multiline) row.AddToClassList("command-description-row");

            var lblKey   = new Label(key);
            lblKey.AddToClassList("kv-key");

            var lblValue = new Label(value);
            lblValue.AddToClassList("kv-value");
            if (multiline) lblValue.AddToClassList("kv-description");

            row.Add(lblKey);
            row.Add(lblValue);
            return row;
        }
    }
}
