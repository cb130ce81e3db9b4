/*
 * Turns team score updates, game-log events and switches into execute mode into colored entries in
 * a UI Toolkit scroll view. Awake and OnEnable bind the ScrollView named "GameLogScroll", while
 * Start and OnEnable attach handlers to ClientManager events and to the static ExecuteMode value;
 * flags keep these calls from attaching twice, and OnDisable removes them again. Each event
 * handler compares the event's actor and target team ids with the local team id to pick a message
 * and color. It then appends either a plain label or a row with a clickable "focus on cell" link,
 * which highlights the hex cell and points the camera at it until a coroutine clears it.
 */
using Assets.Scripts.GameLog;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI.GameInterface
{
    [RequireComponent(typeof(UIDocument))]
    public class BattleLogPanelController : MonoBehaviour
    {
        /// <summary>
        /// Left unassigned, it is filled from the same GameObject in Awake or BindUi.
        /// </summary>
        public UIDocument uiDocument;
        private ScrollView gameLogScroll;
        private ClientManager clientManager;
        /// <summary>
        /// True while both handlers are attached to clientManager. Start and OnEnable can both call
        /// TrySubscribe, and this flag stops the second call from adding a second copy of each
        /// handler.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Set once the scroll view's authored content has been cleared, so a later rebind on
        /// re-enable does not erase entries already logged.
        /// </summary>
        private bool runtimeInitialized;
        private bool phaseSubscribed;
        /// <summary>
        /// At most one cell is highlighted at a time; FocusCell clears the previous one before
        /// setting this.
        /// </summary>
        private HexCellRuntime focusedCell;
        /// <summary>
        /// Pending timer that ends the current highlight; FocusCell stops and restarts it on each
        /// new focus.
        /// </summary>
        private Coroutine clearFocusedCellCoroutine;
        /// <summary>
        /// Cap on the scroll content's child count. A linked row counts as one entry, the same as a
        /// plain label.
        /// </summary>
        public int maxEntries = 100;
        public float focusHighlightDuration = 4f;
        /// <summary>
        /// These strings are parsed by ColorUtility in ApplyTextColor.
        /// </summary>
        private const string NeutralColorHex = "#4FC3F7";
        private const string PositiveColorHex = "#7ED957";
        private const string WarningColorHex = "#FFD166";
        private const string NegativeColorHex = "#FF6B6B";

        private void Awake()
        {
            if (uiDocument == null)
            {
                uiDocument = GetComponent<UIDocument>();
            }

            BindUi();
        }

        /// <summary>
        /// Start runs after the first OnEnable, so TrySubscribe is tried again here in case
        /// ClientManager.Instance was still null then. The initial phase line is added only here,
        /// so re-enabling the panel does not repeat it.
        /// </summary>
        private void Start()
        {
            TrySubscribe();
            SubscribePhaseState();
            AddInitialPhaseLog();
        }

        /// <summary>
        /// On the first enable this runs before Start; it runs again after every OnDisable.
        /// </summary>
        private void OnEnable()
        {
            BindUi();
            TrySubscribe();
            SubscribePhaseState();
        }

        /// <summary>
        /// The highlight is dropped at once so no cell stays marked while the panel is off.
        /// </summary>
        private void OnDisable()
        {
            Unsubscribe();
            UnsubscribePhaseState();
            ClearFocusedCell();
        }

        /// <summary>
        /// The scroll view is queried again on every call. If it is not found, gameLogScroll
        /// becomes null and every add method returns without adding anything.
        /// </summary>
        private void BindUi()
        {
            if (uiDocument == null)
            {
                uiDocument = GetComponent<UIDocument>();
            }

            if (uiDocument == null)
            {
                return;
            }

            gameLogScroll = uiDocument.rootVisualElement.Q<ScrollView>("GameLogScroll");
            if (gameLogScroll != null && !runtimeInitialized)
            {
                // Removes whatever content the UXML placed in the scroll view, but only the first
                // time the scroll view is found.
                gameLogScroll.contentContainer.Clear();
                runtimeInitialized = true;
            }
        }

        /// <summary>
        /// If ClientManager.Instance is null, subscribed stays false so the next call tries again.
        /// </summary>
        private void TrySubscribe()
        {
            if (subscribed)
            {
                return;
            }

            clientManager = ClientManager.Instance;
            if (clientManager == null)
            {
                return;
            }

            clientManager.OnTeamScoreUpdated += HandleTeamScoreUpdated;
            clientManager.OnGameLogEventReceived += HandleGameLogEventReceived;
            subscribed = true;
        }

        /// <summary>
        /// Handlers are removed from the cached clientManager, the same instance they were added
        /// to.
        /// </summary>
        private void Unsubscribe()
        {
            if (!subscribed || clientManager == null)
            {
                return;
            }

            clientManager.OnTeamScoreUpdated -= HandleTeamScoreUpdated;
            clientManager.OnGameLogEventReceived -= HandleGameLogEventReceived;
            subscribed = false;
        }

        /// <summary>
        /// Unlike UnsubscribePhaseState, this attaches the handler without checking
        /// ServerGameManager.Instance.
        /// </summary>
        private void SubscribePhaseState()
        {
            if (phaseSubscribed)
            {
                return;
            }

            ServerGameManager.ExecuteMode.OnValueChanged += HandleExecuteModeChanged;
            phaseSubscribed = true;
        }

        private void UnsubscribePhaseState()
        {
            if (!phaseSubscribed)
            {
                return;
            }

            // The handler is detached only while ServerGameManager.Instance exists, but the flag
            // is reset in both cases.
            if (ServerGameManager.Instance != null)
            {
                ServerGameManager.ExecuteMode.OnValueChanged -= HandleExecuteModeChanged;
            }

            phaseSubscribed = false;
        }

        /// <summary>
        /// HandleExecuteModeChanged fires only on changes, so a panel that starts while execute
        /// mode is already on logs it here, for example "Turn 3 - Execute mode".
        /// </summary>
        private void AddInitialPhaseLog()
        {
            if (gameLogScroll == null)
            {
                return;
            }

            if (ServerGameManager.ExecuteMode.Value)
            {
                AddLogEntry(
                    "Turn " + ServerGameManager.CurrentTurnNumber.Value + " - Execute mode",
                    NeutralColorHex);
            }
        }

        /// <summary>
        /// Only a switch into execute mode is logged; leaving it adds nothing.
        /// </summary>
        private void HandleExecuteModeChanged(bool previousValue, bool newValue)
        {
            if (!newValue)
            {
                return;
            }

            AddLogEntry(
                "Turn " + ServerGameManager.CurrentTurnNumber.Value + " - Execute mode",
                NeutralColorHex);
        }

        /// <summary>
        /// A delta of 0 counts as "earned". For example, with my team id 2, teamId 2 and scoreDelta
        /// -5, this logs "You lost 5 points" in the negative color. An enemy gain uses the warning
        /// color and an enemy loss the positive color. Without a clientManager, every update is
        /// treated as the enemy's.
        /// </summary>
        private void HandleTeamScoreUpdated(int teamId, int score, int scoreDelta)
        {
            bool myTeam = clientManager != null && clientManager.getMyTeamId() == teamId;
            string actor = myTeam ? "You" : "Enemy team";
            string verb = scoreDelta >= 0 ? "earned " : "lost ";
            string points = Mathf.Abs(scoreDelta) + " points";

            string color;
            if (myTeam)
            {
                color = scoreDelta >= 0 ? PositiveColorHex : NegativeColorHex;
            }
            else
            {
                color = scoreDelta >= 0 ? WarningColorHex : PositiveColorHex;
            }

            AddLogEntry(actor + " " + verb + points, color);
        }

        /// <summary>
        /// Known event types are routed to dedicated handlers that build the text from team ids.
        /// Any other type falls through to a generic entry in the color sent with the event.
        /// </summary>
        private void HandleGameLogEventReceived(GameLogger.GameLogEventDto dto)
        {
            if (dto == null)
            {
                return;
            }

            if (dto.eventType == "control_point_captured")
            {
                HandleControlPointCaptured(dto);
                return;
            }

            if (dto.eventType == "control_point_capture_started")
            {
                HandleControlPointCaptureStarted(dto);
                return;
            }

            if (dto.eventType == "control_point_capture_blocked")
            {
                HandleControlPointCaptureBlocked(dto);
                return;
            }

            if (dto.eventType == "control_point_score_blocked")
            {
                HandleControlPointScoreBlocked(dto);
                return;
            }

            if (dto.eventType == "unit_destroyed")
            {
                HandleUnitDestroyed(dto);
                return;
            }

            if (dto.eventType == "unit_deactivated")
            {
                HandleUnitDeactivated(dto);
                return;
            }

            // The payload is preferred; without one, the raw eventType is shown. If both are
            // empty, nothing is logged.
            string message = !string.IsNullOrEmpty(dto.payload)
                ? dto.payload
                : dto.eventType;

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            AddLogEntry(message, dto.colorHex);
        }

        private void HandleControlPointCaptured(GameLogger.GameLogEventDto dto)
        {
            // The id is -1 without a clientManager. Each check below also requires an id above 0,
            // so in that case every event takes the last, generic branch.
            int myTeamId = clientManager != null ? clientManager.getMyTeamId() : -1;
            string pointName = !string.IsNullOrEmpty(dto.pointName)
                ? dto.pointName
                : "Control point";

            bool capturedByMyTeam = myTeamId > 0 && dto.actorTeamId == myTeamId;
            // Requiring the target to differ from the actor keeps a team taking a point from
            // itself out of this branch, though the first branch already matches it when the actor
            // is the local team.
            bool capturedFromMyTeam = myTeamId > 0
                                      && dto.targetTeamId == myTeamId
                                      && dto.targetTeamId != dto.actorTeamId;

            string message;
            string color;

            if (capturedByMyTeam)
            {
                message = "You captured " + pointName;
                color = PositiveColorHex;
            }
            else if (capturedFromMyTeam)
            {
                message = "You lost " + pointName;
                color = NegativeColorHex;
            }
            else
            {
                // A capture that involves neither side of the local team is still shown in the
                // negative color.
                message = pointName + " was captured";
                color = NegativeColorHex;
            }

            if (HasCellLink(dto.cell))
            {
                AddLinkedLogEntry(message, color, dto.cell);
                return;
            }

            AddLogEntry(message, color);
        }

        private void HandleControlPointCaptureStarted(GameLogger.GameLogEventDto dto)
        {
            int myTeamId = clientManager != null ? clientManager.getMyTeamId() : -1;
            string pointName = !string.IsNullOrEmpty(dto.pointName)
                ? dto.pointName
                : "Control point";

            bool startedByMyTeam = myTeamId > 0 && dto.actorTeamId == myTeamId;
            // Example: with my team 1, actor 2 and target 1, this gives "Enemy started capturing
            // B" in the warning color.
            bool capturingFromMyTeam = myTeamId > 0
                                       && dto.targetTeamId == myTeamId
                                       && dto.actorTeamId != myTeamId;

            string message;
            string color;
            if (startedByMyTeam)
            {
                message = "You started capturing " + pointName;
                color = NeutralColorHex;
            }
            else if (capturingFromMyTeam)
            {
                message = "Enemy started capturing " + pointName;
                color = WarningColorHex;
            }
            else
            {
                message = pointName + " is being captured";
                color = NegativeColorHex;
            }

            if (HasCellLink(dto.cell))
            {
                AddLinkedLogEntry(message, color, dto.cell);
                return;
            }

            AddLogEntry(message, color);
        }

        private void HandleControlPointCaptureBlocked(GameLogger.GameLogEventDto dto)
        {
            int myTeamId = clientManager != null ? clientManager.getMyTeamId() : -1;
            string pointName = !string.IsNullOrEmpty(dto.pointName) ? dto.pointName : "Control point";

            // actorTeamId is the team whose capture was blocked, so a match here means the local
            // team's own attempt failed.
            bool blockedMyCapture = myTeamId > 0 && dto.actorTeamId == myTeamId;
            bool blockedEnemyCapture = myTeamId > 0 && dto.targetTeamId == myTeamId && dto.actorTeamId != myTeamId;

            string message;
            string color;
            if (blockedMyCapture)
            {
                message = "Your capture of " + pointName + " was blocked";
                color = WarningColorHex;
            }
            else if (blockedEnemyCapture)
            {
                message = "Enemy capture of " + pointName + " was blocked";
                color = NeutralColorHex;
            }
            else
            {
                message = "Capture of " + pointName + " was blocked";
                color = WarningColorHex;
            }

            if (HasCellLink(dto.cell))
            {
                AddLinkedLogEntry(message, color, dto.cell);
                return;
            }

            AddLogEntry(message, color);
        }

        private void HandleControlPointScoreBlocked(GameLogger.GameLogEventDto dto)
        {
            int myTeamId = clientManager != null ? clientManager.getMyTeamId() : -1;
            string pointName = !string.IsNullOrEmpty(dto.pointName) ? dto.pointName : "Control point";
            // With amount 3 the text reads "3 points"; with 0 or less it reads just "points".
            string points = dto.amount > 0 ? dto.amount + " points" : "points";

            // This branch is checked first, so when the target is the local team it wins even if
            // the actor is also the local team.
            bool blockedMyScore = myTeamId > 0 && dto.targetTeamId == myTeamId;
            bool blockedEnemyScore = myTeamId > 0 && dto.actorTeamId == myTeamId && dto.targetTeamId != myTeamId;

            string message;
            string color;
            if (blockedMyScore)
            {
                message = "Enemy unit blocks " + points + " from " + pointName;
                color = NegativeColorHex;
            }
            else if (blockedEnemyScore)
            {
                message = "You block " + points + " from enemy " + pointName;
                color = PositiveColorHex;
            }
            else
            {
                message = points + " blocked at " + pointName;
                color = WarningColorHex;
            }

            if (HasCellLink(dto.cell))
            {
                AddLinkedLogEntry(message, color, dto.cell);
                return;
            }

            AddLogEntry(message, color);
        }

        private void HandleUnitDestroyed(GameLogger.GameLogEventDto dto)
        {
            int myTeamId = clientManager != null ? clientManager.getMyTeamId() : -1;
            string unitName = !string.IsNullOrEmpty(dto.unitName) ? dto.unitName : "Unit";

            // If both actor and target are the local team, the event is reported as a loss.
            bool lostMyUnit = myTeamId > 0 && dto.targetTeamId == myTeamId;
            bool destroyedEnemyUnit = myTeamId > 0 && dto.actorTeamId == myTeamId && dto.targetTeamId != myTeamId;

            string message;
            string color;
            if (lostMyUnit)
            {
                message = "Your " + unitName + " was destroyed";
                color = NegativeColorHex;
            }
            else if (destroyedEnemyUnit)
            {
                message = "You destroyed enemy " + unitName;
                color = PositiveColorHex;
            }
            else
            {
                message = unitName + " was destroyed";
                color = WarningColorHex;
            }

            if (HasCellLink(dto.cell))
            {
                AddLinkedLogEntry(message, color, dto.cell);
                return;
            }

            AddLogEntry(message, color);
        }

        private void HandleUnitDeactivated(GameLogger.GameLogEventDto dto)
        {
            int myTeamId = clientManager != null ? clientManager.getMyTeamId() : -1;
            // A non-empty pointName marks this as a silenced control point. The point name then
            // becomes the subject, and the lost amount is appended only in this case.
            bool pointSilence = !string.IsNullOrEmpty(dto.pointName);
            string unitName = pointSilence
                ? dto.pointName
                : !string.IsNullOrEmpty(dto.unitName) ? dto.unitName : "Unit";
            // Example: pointName "B", amount 2 and a target of my team give "Your B was
            // deactivated (no 2 points this turn)".
            string silencedPoints = pointSilence && dto.amount > 0
                ? " (no " + dto.amount + " points this turn)"
                : string.Empty;

            bool lostMyUnit = myTeamId > 0 && dto.targetTeamId == myTeamId;
            bool deactivatedEnemyUnit = myTeamId > 0 && dto.actorTeamId == myTeamId && dto.targetTeamId != myTeamId;

            string message;
            string color;
            if (lostMyUnit)
            {
                message = "Your " + unitName + " was deactivated" + silencedPoints;
                color = NegativeColorHex;
            }
            else if (deactivatedEnemyUnit)
            {
                // "enemy " is omitted when targetTeamId is 0 or less, meaning the target belongs
                // to no team.
                message = "You deactivated " + (dto.targetTeamId > 0 ? "enemy " : "") + unitName + silencedPoints;
                color = PositiveColorHex;
            }
            else
            {
                message = unitName + " was deactivated" + silencedPoints;
                color = WarningColorHex;
            }

            if (HasCellLink(dto.cell))
            {
                AddLinkedLogEntry(message, color, dto.cell);
                return;
            }

            AddLogEntry(message, color);
        }

        /// <summary>
        /// A negative coordinate on either axis means the event has no cell. For example, (-1,-1)
        /// yields a plain entry, while (0,4) yields a linked one.
        /// </summary>
        private bool HasCellLink(Vector2Int cell)
        {
            return cell.x >= 0 && cell.y >= 0;
        }

        /// <summary>
        /// Trimming happens before ScrollTo. The new label is last and is removed last, so with
        /// maxEntries of at least 1 it survives the trim and can be scrolled to.
        /// </summary>
        private void AddLogEntry(string message, string colorHex)
        {
            if (gameLogScroll == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            Label label = new Label(message);
            label.AddToClassList("log-message");
            label.style.whiteSpace = WhiteSpace.Normal;
            ApplyTextColor(label, colorHex);
            gameLogScroll.Add(label);
            TrimEntries();
            gameLogScroll.ScrollTo(label);
        }

        /// <summary>
        /// The row wraps, so the link moves to the next line when the message is long. Both labels
        /// share the entry's color, and the lambda captures this entry's cell coordinates.
        /// </summary>
        private void AddLinkedLogEntry(string message, string colorHex, Vector2Int cell)
        {
            if (gameLogScroll == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.Wrap;

            Label messageLabel = new Label(message + " ");
            messageLabel.AddToClassList("log-message");
            messageLabel.style.whiteSpace = WhiteSpace.Normal;
            ApplyTextColor(messageLabel, colorHex);

            Label focusLabel = new Label();
            focusLabel.enableRichText = true;
            // Rich text is enabled so the underline tag marks the label as a link.
            focusLabel.text = "<u>focus on cell</u>";
            focusLabel.AddToClassList("log-message");
            focusLabel.style.whiteSpace = WhiteSpace.Normal;
            focusLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            ApplyTextColor(focusLabel, colorHex);
            focusLabel.AddManipulator(new Clickable(() => FocusCell(cell)));

            row.Add(messageLabel);
            row.Add(focusLabel);
            gameLogScroll.Add(row);
            TrimEntries();
            gameLogScroll.ScrollTo(row);
        }

        /// <summary>
        /// TryParseHtmlString accepts strings such as "#RRGGBB". An empty or unparsable colorHex,
        /// possibly sent in an event, leaves the element's inherited color.
        /// </summary>
        private void ApplyTextColor(VisualElement element, string colorHex)
        {
            if (ColorUtility.TryParseHtmlString(colorHex, out Color color))
            {
                element.style.color = new StyleColor(color);
            }
        }

        /// <summary>
        /// If the grid or the cell is missing, nothing changes and any earlier highlight and timer
        /// stay as they are. The camera moves only when the main camera carries a FreeFlyCamera2.
        /// </summary>
        private void FocusCell(Vector2Int cellCoordinates)
        {
            if (HexGridManagerRuntime.Instance == null)
            {
                return;
            }

            HexCellRuntime cell = HexGridManagerRuntime.Instance.GetHexCell(cellCoordinates);
            if (cell == null)
            {
                return;
            }

            // The previous cell is cleared before the new one is stored, so only one cell stays
            // highlighted.
            ClearFocusedCell();
            focusedCell = cell;
            focusedCell.SetSelectionHighlight(true);
            focusedCell.setSelected(true);

            Camera mainCamera = Camera.main;
            if (mainCamera != null)
            {
                FreeFlyCamera2 freeFlyCamera = mainCamera.GetComponent<FreeFlyCamera2>();
                if (freeFlyCamera != null)
                {
                    freeFlyCamera.FocusCameraOnCell(cell);
                }
            }

            // Stopping the old timer makes the full duration count from the latest click.
            // Otherwise an earlier timer could clear the new focus early.
            if (clearFocusedCellCoroutine != null)
            {
                StopCoroutine(clearFocusedCellCoroutine);
            }

            clearFocusedCellCoroutine = StartCoroutine(ClearFocusedCellDelayed());
        }

        /// <summary>
        /// Waits focusHighlightDuration seconds (4 by default) of scaled game time before clearing
        /// the highlight.
        /// </summary>
        private System.Collections.IEnumerator ClearFocusedCellDelayed()
        {
            yield return new WaitForSeconds(focusHighlightDuration);
            ClearFocusedCell();
            clearFocusedCellCoroutine = null;
        }

        /// <summary>
        /// Safe to call repeatedly; with no focused cell it does nothing.
        /// </summary>
        private void ClearFocusedCell()
        {
            if (focusedCell != null)
            {
                focusedCell.SetSelectionHighlight(false);
                focusedCell.setSelected(false);
                focusedCell = null;
            }
        }

        /// <summary>
        /// Removes from index 0, the oldest entry. For example, with maxEntries 100 and 101
        /// children, the first child is removed.
        /// </summary>
        private void TrimEntries()
        {
            while (gameLogScroll.contentContainer.childCount > maxEntries)
            {
                gameLogScroll.contentContainer.RemoveAt(0);
            }
        }
    }
}
