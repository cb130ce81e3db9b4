/*
 * Drives the top status bar: two score labels and one progress bar. The bar shows either the
 * server's turn execution or a local planning countdown. Awake and OnEnable bind the UI elements.
 * TrySubscribe, called from OnEnable and again from Start, hooks the client and network events
 * once and replays their current values. Event handlers only store state (turn info, execute flag,
 * timer stamp). UpdateProgressBar, run on every Update and on each turn-progress change, turns
 * that state into the bar mode, fill width, classes and time text.
 */
using Assets.Scripts.UnitCommands;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI.GameInterface
{
    /// <summary>
    /// Верхняя строка статуса: счета команд и полоска прогресса хода.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class TopStatusPanelController : MonoBehaviour
    {
        /// <summary>
        /// Falls back to the UIDocument on this object in Awake when not assigned; RequireComponent
        /// keeps one on the object.
        /// </summary>
        public UIDocument uiDocument;

        private Label _txtYourTeamScore;
        private Label _txtEnemyTeamScore;
        private VisualElement _turnProgressPanel;
        private VisualElement _turnProgressFill;
        private Label _txtTurnProgressTitle;
        private Label _txtTurnProgressTime;

        /// <summary>
        /// Last turn-progress value pushed by the server: its running flag selects Execute mode,
        /// and its startTime and duration drive the fill.
        /// </summary>
        private TurnProgressInfo _turnProgress;
        private ProgressBarMode _barMode = ProgressBarMode.Hidden;
        private bool _executeMode;
        /// <summary>
        /// Local plan countdown: the last seconds value received and the unscaled time it arrived,
        /// so the countdown can be interpolated between whole-second timer updates.
        /// </summary>
        private float _planTimerStamp;
        private int _planTimerSeconds;

        private const string GameStartedStageName = "GameStartedStage";
        /// <summary>
        /// Upper limit for the execute fill, so the bar stops at 97% even once the turn runs past
        /// its duration.
        /// </summary>
        private const float MaxFillBeforeFinish = 0.97f;
        /// <summary>
        /// At or below this many seconds the plan fill gets the urgent class, and each timer change
        /// shakes the time text.
        /// </summary>
        private const int UrgentSeconds = 10;

        private TextShaker _turnProgressTimeShaker;
        /// <summary>
        /// Prevents a double subscription, since both OnEnable and Start call TrySubscribe.
        /// </summary>
        private bool _subscribed;

        private enum ProgressBarMode
        {
            Hidden,
            Execute,
            Plan
        }

        private void Awake()
        {
            if (uiDocument == null)
                uiDocument = GetComponent<UIDocument>();

            BindUi();
        }

        private void Start()
        {
            TrySubscribe();
        }

        private void OnEnable()
        {
            BindUi();
            TrySubscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
            _turnProgressTimeShaker?.Stop();
        }

        private void BindUi()
        {
            if (uiDocument == null)
                return;

            VisualElement root = uiDocument.rootVisualElement;
            _txtYourTeamScore = root.Q<Label>("txtYourTeamScore");
            _txtEnemyTeamScore = root.Q<Label>("txtEnemyTeamScore");
            _turnProgressPanel = root.Q<VisualElement>("TurnProgressPanel");
            _turnProgressFill = root.Q<VisualElement>("TurnProgressFill");
            _txtTurnProgressTitle = root.Q<Label>("txtTurnProgressTitle");
            _txtTurnProgressTime = root.Q<Label>("txtTurnProgressTime");

            // Resetting the cached mode to Hidden while hiding the panel keeps the two in
            // agreement; otherwise SetBarMode could return early for an unchanged mode and leave
            // the panel hidden.
            _barMode = ProgressBarMode.Hidden;
            if (_turnProgressPanel != null)
                _turnProgressPanel.style.display = DisplayStyle.None;

            // The shaker is rebuilt for the freshly queried label and is null when the label is
            // missing, which is why callers use ?.
            _turnProgressTimeShaker = _txtTurnProgressTime != null
                ? new TextShaker(_txtTurnProgressTime)
                : null;
        }

        private void TrySubscribe()
        {
            if (_subscribed)
                return;

            // Returns without setting the subscribed flag when the client manager is not ready
            // yet, so the later Start call can try again.
            if (ClientManager.Instance == null)
                return;

            ClientManager.Instance.OnExecuteModeChanged += HandleExecuteModeChanged;
            ClientManager.Instance.OnTeamScoreUpdated += HandleTeamScoreUpdated;

            ServerGameManager.moveTimer.OnValueChanged += HandleMoveTimerChanged;
            ServerGameManager.TurnProgress.OnValueChanged += HandleTurnProgressChanged;

            _subscribed = true;

            // Replays the current values with previous equal to new, so the panel reflects the
            // state at once; for the move timer that equality also keeps the shake from firing on
            // this replay.
            HandleExecuteModeChanged(ServerGameManager.ExecuteMode.Value, ServerGameManager.ExecuteMode.Value);
            HandleMoveTimerChanged(ServerGameManager.moveTimer.Value, ServerGameManager.moveTimer.Value);
            HandleTurnProgressChanged(ServerGameManager.TurnProgress.Value, ServerGameManager.TurnProgress.Value);
        }

        private void Unsubscribe()
        {
            if (!_subscribed)
                return;

            if (ClientManager.Instance != null)
            {
                ClientManager.Instance.OnExecuteModeChanged -= HandleExecuteModeChanged;
                ClientManager.Instance.OnTeamScoreUpdated -= HandleTeamScoreUpdated;
            }

            if (ServerGameManager.Instance != null)
            {
                ServerGameManager.moveTimer.OnValueChanged -= HandleMoveTimerChanged;
                ServerGameManager.TurnProgress.OnValueChanged -= HandleTurnProgressChanged;
            }

            _subscribed = false;
        }

        private void HandleTurnProgressChanged(
            TurnProgressInfo previousValue,
            TurnProgressInfo newValue)
        {
            _turnProgress = newValue;
            UpdateProgressBar();
        }

        private void Update()
        {
            UpdateProgressBar();
        }

        private void UpdateProgressBar()
        {
            if (_turnProgressPanel == null)
                return;

            // Execute mode takes priority: while the server reports a running turn, the plan
            // countdown is ignored even if it would be available.
            if (_turnProgress.running)
            {
                SetBarMode(ProgressBarMode.Execute);
                UpdateTurnProgress();
                return;
            }

            if (PlanCountdownAvailable())
            {
                SetBarMode(ProgressBarMode.Plan);
                UpdatePlanProgress();
                return;
            }

            SetBarMode(ProgressBarMode.Hidden);
        }

        private bool PlanCountdownAvailable()
        {
            if (_executeMode)
                return false;

            // The plan countdown shows only outside execute mode, in the game-started stage, with
            // the move timer enabled and a positive time per move in the server settings.
            if (ClientStageManager.CurrentStage != GameStartedStageName)
                return false;

            ServerSettings settings = ServerSettings.Instance;
            if (settings == null)
                return false;

            return settings.timerMoveEnable.Value && settings.timeForMove.Value > 0;
        }

        private void SetBarMode(ProgressBarMode mode)
        {
            // Update reaches this every frame, so an unchanged mode returns early and the class
            // lists and title change only on transitions.
            if (_barMode == mode)
                return;

            _barMode = mode;
            _turnProgressPanel.style.display = mode == ProgressBarMode.Hidden
                ? DisplayStyle.None
                : DisplayStyle.Flex;

            bool plan = mode == ProgressBarMode.Plan;
            SetClass(_turnProgressPanel, "turn-progress-panel--plan", plan);
            SetClass(_txtTurnProgressTitle, "turn-progress-title--plan", plan);
            SetClass(_turnProgressFill, "turn-progress-fill--plan", plan);

            // Leaving plan mode drops the urgent class and entering it drops the overtime class,
            // so a state from the other mode does not linger on the shared fill element.
            if (!plan)
                SetClass(_turnProgressFill, "turn-progress-fill--plan-urgent", false);
            else
                SetClass(_turnProgressFill, "turn-progress-fill--overtime", false);

            // The title is left as it was while the bar is hidden.
            if (_txtTurnProgressTitle != null && mode != ProgressBarMode.Hidden)
                _txtTurnProgressTitle.text = plan ? "PLANNING TURN" : "EXECUTING TURN";
        }

        private static void SetClass(VisualElement element, string className, bool enabled)
        {
            if (element == null)
                return;

            if (enabled)
                element.AddToClassList(className);
            else
                element.RemoveFromClassList(className);
        }

        private void UpdatePlanProgress()
        {
            ServerSettings settings = ServerSettings.Instance;
            if (settings == null)
                return;

            float duration = settings.timeForMove.Value;
            if (duration <= 0f)
                return;

            // Counts down from the last received timer value in unscaled time, clamped to 0..that
            // value. Example: timeForMove 60 and a timer of 30 received five seconds ago give
            // remaining 25, a fill of 25/60 ≈ 41.7% and the text "25.0 s"; at 10 or less the
            // urgent class is added.
            float elapsed = Time.unscaledTime - _planTimerStamp;
            float remaining = _planTimerSeconds - elapsed;
            remaining = Mathf.Clamp(remaining, 0f, _planTimerSeconds);

            SetFill(remaining / duration, false);
            SetClass(_turnProgressFill, "turn-progress-fill--plan-urgent", remaining <= UrgentSeconds);

            if (_txtTurnProgressTime != null)
                _txtTurnProgressTime.text = remaining.ToString("0.0") + " s";
        }

        private void UpdateTurnProgress()
        {
            if (_turnProgressFill == null)
                return;

            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null)
                return;

            // Elapsed time is measured on the network server clock against the turn start; a
            // negative result, where the start is still ahead of this client's server time, counts
            // as zero.
            double elapsed = nm.ServerTime.Time - _turnProgress.startTime;
            if (elapsed < 0)
                elapsed = 0;

            float duration = _turnProgress.duration;
            // A duration of 0.01 s or less counts as none: the bar is empty and the text is "...".
            if (duration <= 0.01f)
            {
                SetFill(0f, false);
                SetRemainingText(0f);
                return;
            }

            // Example: duration 20 and elapsed 25 give ratio 1.25, so the overtime class is set,
            // the fill is capped at 97%, and the remaining -5 shows as "...".
            float ratio = (float)(elapsed / duration);
            bool overtime = ratio >= 1f;
            SetFill(Mathf.Min(ratio, MaxFillBeforeFinish), overtime);
            SetRemainingText(duration - (float)elapsed);
        }

        private void SetFill(float ratio, bool overtime)
        {
            if (_turnProgressFill == null)
                return;

            // The ratio is clamped to 0..1 and applied as a percentage width, so 0.5 becomes 50%.
            _turnProgressFill.style.width = new Length(Mathf.Clamp01(ratio) * 100f, LengthUnit.Percent);

            if (overtime)
                _turnProgressFill.AddToClassList("turn-progress-fill--overtime");
            else
                _turnProgressFill.RemoveFromClassList("turn-progress-fill--overtime");
        }

        private void SetRemainingText(float remainingSeconds)
        {
            if (_txtTurnProgressTime == null)
                return;

            // Zero or negative remaining time, as in overtime, shows "..." instead of a number.
            if (remainingSeconds <= 0f)
            {
                _txtTurnProgressTime.text = "...";
                return;
            }

            _txtTurnProgressTime.text = remainingSeconds.ToString("0.0") + " s";
        }

        private void HandleExecuteModeChanged(bool previousValue, bool newValue)
        {
            _executeMode = newValue;

            // Switching back to planning restarts the local countdown from the current move timer
            // value; the stored flag is also read by PlanCountdownAvailable and by the shake
            // check.
            if (!newValue && ServerGameManager.Instance != null)
            {
                _planTimerSeconds = Mathf.Max(0, ServerGameManager.moveTimer.Value);
                _planTimerStamp = Time.unscaledTime;
            }
        }

        private void HandleMoveTimerChanged(int previousValue, int newValue)
        {
            // Every timer change re-stamps the countdown, so UpdatePlanProgress interpolates from
            // this value until the next change.
            _planTimerSeconds = Mathf.Max(0, newValue);
            _planTimerStamp = Time.unscaledTime;

            if (newValue <= 0)
            {
                _turnProgressTimeShaker?.Stop();
                return;
            }

            // Shakes only during planning, at or below UrgentSeconds, and on an actual change, so
            // each new second in the last ten shakes once.
            if (!_executeMode && newValue <= UrgentSeconds && newValue != previousValue)
                _turnProgressTimeShaker?.Shake();
        }

        private void HandleTeamScoreUpdated(int teamId, int score, int scoreDelta)
        {
            // With no client manager, the score counts as the enemy's. Label example: a score of 3
            // with a win condition of 10 gives "3 / 10".
            bool ownTeam = ClientManager.Instance != null
                           && ClientManager.Instance.getMyTeamId() == teamId;

            string label = score + " / " + MapEventsControl.ScoreWinCondition;

            if (ownTeam && _txtYourTeamScore != null)
                _txtYourTeamScore.text = label;
            else if (!ownTeam && _txtEnemyTeamScore != null)
                _txtEnemyTeamScore.text = label;
        }
    }
}
