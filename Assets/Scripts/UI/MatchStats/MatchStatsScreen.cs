/*
 * Drives a UI Toolkit screen that shows the statistics of one finished match, either from a ready
 * result object or from a copy read from Nakama. Initialize looks up the named elements under a
 * supplied root, builds the chart elements and wires the buttons and tabs. Show and Hide switch
 * the panel on and off. Data flows through Apply, which fills a header, a result plate, team and
 * player tables, a facts grid, four per-turn charts and a table of the player's own units. An
 * integer load token, bumped on every Show, Hide and manual refresh, lets each async read and
 * delayed retry drop its result once a newer request has replaced it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using UnityEngine;
using UnityEngine.UIElements;

// ==== ЭКРАН СТАТИСТИКИ ЗАВЕРШЁННОГО МАТЧА ====
//
// Корневой VisualElement с разметкой MatchStats.uxml передаётся снаружи. Данные —
// либо готовый результат от игрового сервера, либо match_stats из Nakama
// (GetMatchStatsAsync).

namespace Assets.Scripts.UI.MatchStats
{
    /// <summary>
    /// Single controller for the whole screen; it keeps references to the looked-up elements and
    /// the current match id, snapshot and retry counters, so one instance serves one panel at a
    /// time.
    /// </summary>
    public class MatchStatsScreenController
    {
        // ---- шапка ----
        private VisualElement panel;
        private Label subtitleLabel;
        private VisualElement outcomeBox;
        private Label outcomeLabel;
        private Label rewardLabel;
        private Label outcomeNote;
        private Label statusLabel;
        private Button refreshButton;

        // ---- вкладки ----
        private const string TabSummary = "summary";
        private const string TabScore = "score";
        private const string TabUnits = "units";
        private const string TabMyUnits = "myunits";
        /// <summary>
        /// Only tabs whose button and page were both found land in these maps, keyed by the Tab*
        /// constants; SelectTab walks just these entries.
        /// </summary>
        private readonly Dictionary<string, Button> tabButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, VisualElement> tabPages = new Dictionary<string, VisualElement>();

        // ---- итоги ----
        private VisualElement teamsTable;
        private VisualElement playersTable;
        private VisualElement factsBox;

        // ---- вкладка очков и урона ----
        private VisualElement scoreChartHost;
        private VisualElement damageChartHost;
        private VisualElement aliveChartHost;
        private VisualElement lostChartHost;
        private VisualElement scoreLegend;
        private VisualElement unitsLegend;
        /// <summary>
        /// Created in code by AttachChart and hosted inside the matching *ChartHost element; stays
        /// null when that host is absent from the markup, and every later use checks for that.
        /// </summary>
        private MatchChartElement scoreChart;
        private MatchChartElement damageChart;
        private MatchChartElement aliveChart;
        private MatchChartElement lostChart;

        // ---- вкладка «мои машины» ----
        private VisualElement unitsHeader;
        private ScrollView unitsTable;
        private Label unitsTotal;

        // ---- состояние ----
        private int loadToken;
        private string matchId = "";
        /// <summary>
        /// Non-null while a game-server result is on screen. The credit top-up loop stops as soon
        /// as this becomes null, which the refresh button does before reloading from Nakama.
        /// </summary>
        private MatchStatsResponse snapshotStats;

        // Сразу после конца матча таймлайн по ходам и список юнитов могут ещё не
        // успеть записаться в Nakama. Для свежих матчей, у которых этих данных нет,
        // чтение повторяется несколько раз с задержкой.
        private const long FreshMatchSeconds = 120;
        /// <summary>
        /// With three retries spaced 2500 ms apart, a fresh match is re-read for about 7.5 s after
        /// the first load before the screen settles on what it has.
        /// </summary>
        private const long RetryDelayMs = 2500;
        private const int MaxAutoRetries = 3;
        /// <summary>
        /// Reset to MaxAutoRetries only in Show; a manual refresh reloads with whatever count
        /// remains, and a complete or stale result sets it to 0.
        /// </summary>
        private int autoRetriesLeft;

        // Вознаграждение за матч может появиться в Nakama позже, чем пришёл снимок
        // результата; его дочитываем несколько раз с задержкой.
        private const int MaxCreditsAttempts = 4;

        // ------------------------------------------------------------------ ПУБЛИЧНОЕ

        /// <summary>Корень экрана; пока не задан — Initialize не вызван.</summary>
        public bool IsReady => panel != null;

        public bool IsVisible { get; private set; }

        /// <summary>
        /// Raised by the close button only; the controller does not hide itself, so the subscriber
        /// decides whether to call Hide.
        /// </summary>
        public event Action CloseRequested;

        public void Initialize(VisualElement root)
        {
            // Every other lookup is scoped to this panel. When it is missing, all fields stay
            // null, IsReady stays false, and Show does nothing.
            panel = root.Q<VisualElement>("MatchStatsPanel");
            if (panel == null)
            {
                Debug.LogError("[MatchStats] в разметке нет MatchStatsPanel — экран статистики не работает. " +
                               "Проверьте Assets/Resources/UI/MatchStats.uxml.");
                return;
            }

            // The remaining elements are optional: each lookup may yield null, and every method
            // that writes to one checks it first, so a trimmed layout just loses that part of the
            // screen.
            subtitleLabel = panel.Q<Label>("MatchStatsSubtitle");
            outcomeBox = panel.Q<VisualElement>("MatchStatsOutcome");
            outcomeLabel = panel.Q<Label>("MatchStatsOutcomeLabel");
            rewardLabel = panel.Q<Label>("MatchStatsReward");
            outcomeNote = panel.Q<Label>("MatchStatsOutcomeNote");
            statusLabel = panel.Q<Label>("MatchStatsStatusLabel");
            teamsTable = panel.Q<VisualElement>("MatchStatsTeams");
            playersTable = panel.Q<VisualElement>("MatchStatsPlayers");
            factsBox = panel.Q<VisualElement>("MatchStatsFacts");

            scoreChartHost = panel.Q<VisualElement>("MatchStatsScoreChart");
            damageChartHost = panel.Q<VisualElement>("MatchStatsDamageChart");
            aliveChartHost = panel.Q<VisualElement>("MatchStatsAliveChart");
            lostChartHost = panel.Q<VisualElement>("MatchStatsLostChart");
            scoreLegend = panel.Q<VisualElement>("MatchStatsScoreLegend");
            unitsLegend = panel.Q<VisualElement>("MatchStatsUnitsLegend");
            // Each chart is created only if its host exists, and the host is kept too, because
            // SetChart puts the "no data" label into the host, next to the chart.
            scoreChart = AttachChart(scoreChartHost);
            damageChart = AttachChart(damageChartHost);
            aliveChart = AttachChart(aliveChartHost);
            lostChart = AttachChart(lostChartHost);
            if (damageChart != null) damageChart.IntegerAxis = false; // урон — дробный

            unitsHeader = panel.Q<VisualElement>("MatchStatsUnitsHeader");
            unitsTable = panel.Q<ScrollView>("MatchStatsUnitsTable");
            unitsTotal = panel.Q<Label>("MatchStatsUnitsTotal");

            Button close = panel.Q<Button>("MatchStatsCloseButton");
            if (close != null)
                close.clicked += () => CloseRequested?.Invoke();

            // Refresh drops the snapshot so the Nakama copy takes over and the credit loop ends,
            // and the pre-increment gives the new load a token no older request holds.
            refreshButton = panel.Q<Button>("MatchStatsRefreshButton");
            if (refreshButton != null)
                refreshButton.clicked += () =>
                {
                    snapshotStats = null;
                    LoadAsync(matchId, ++loadToken);
                };

            // Tab key, button name and page name go together; a tab missing either element is not
            // registered and simply never shows.
            RegisterTab(TabSummary, "MatchStatsTabSummary", "MatchStatsSummaryPage");
            RegisterTab(TabScore, "MatchStatsTabScore", "MatchStatsScorePage");
            RegisterTab(TabUnits, "MatchStatsTabUnits", "MatchStatsUnitsPage");
            RegisterTab(TabMyUnits, "MatchStatsTabMyUnits", "MatchStatsMyUnitsPage");

            // The units header is static, so it is built once here rather than on each Apply.
            BuildUnitsHeader();
            SelectTab(TabSummary);
        }

        /// <summary>
        /// Returns null for a missing host so the caller can store the result without its own
        /// check. flexGrow 1 lets the chart fill the host's size.
        /// </summary>
        private MatchChartElement AttachChart(VisualElement host)
        {
            if (host == null) return null;

            var chart = new MatchChartElement();
            chart.style.flexGrow = 1;
            host.Add(chart);
            return chart;
        }

        /// <summary>
        /// The click handler captures the key, so each button selects its own page no matter how
        /// many tabs are registered.
        /// </summary>
        private void RegisterTab(string key, string buttonName, string pageName)
        {
            var button = panel.Q<Button>(buttonName);
            var page = panel.Q<VisualElement>(pageName);
            if (button == null || page == null) return;

            tabButtons[key] = button;
            tabPages[key] = page;
            button.clicked += () => SelectTab(key);
        }

        /// <summary>
        /// Exactly one registered page is shown and its button gets the active class; a key that is
        /// not registered hides every page and leaves no button active.
        /// </summary>
        private void SelectTab(string key)
        {
            foreach (var page in tabPages)
                page.Value.style.display = page.Key == key ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var button in tabButtons)
                button.Value.EnableInClassList("ms-tab--active", button.Key == key);
        }

        /// <param name="id">nakama_match_id завершённого матча.</param>
        /// <param name="snapshot">Готовый результат матча от игрового сервера; null — грузим через Nakama.</param>
        public void Show(string id, MatchStatsResponse snapshot = null)
        {
            // Nothing can be shown before Initialize has found the panel.
            if (panel == null) return;

            IsVisible = true;
            panel.style.display = DisplayStyle.Flex;

            // A null id is stored as empty string so later IsNullOrEmpty and IsNullOrWhiteSpace
            // checks decide whether Nakama can be asked at all.
            matchId = id ?? "";
            snapshotStats = snapshot;
            autoRetriesLeft = MaxAutoRetries;
            SelectTab(TabSummary);
            // Without a match id there is nothing to reload, so the refresh button is hidden
            // rather than left to fail.
            if (refreshButton != null)
                refreshButton.style.display = string.IsNullOrEmpty(matchId) ? DisplayStyle.None : DisplayStyle.Flex;

            if (snapshotStats != null)
            {
                // Bumping the token cancels any Nakama load still running from an earlier Show, so
                // it cannot overwrite the snapshot now on screen.
                loadToken++;
                refreshButton?.SetEnabled(true); // загрузка, которую сменил этот снимок, кнопку уже не вернёт
                Apply(snapshotStats);
                // Status is set after Apply because Apply starts by clearing the status line.
                SetStatus(SnapshotStatusText());
                // Not awaited: the snapshot is already visible, and this loop only tops up the
                // reward later under the same token.
                LoadCreditsForSnapshotAsync(matchId, loadToken, MaxCreditsAttempts);
                return;
            }

            LoadAsync(matchId, ++loadToken);
        }

        /// <summary>
        /// Bumping the token makes every pending read, auto-retry and credit re-read discard its
        /// result, so a hidden screen is not refilled in the background.
        /// </summary>
        public void Hide()
        {
            IsVisible = false;
            loadToken++;
            if (panel != null)
                panel.style.display = DisplayStyle.None;
        }

        // ------------------------------------------------------------------ ЗАГРУЗКА

        private async Task LoadAsync(string id, int token)
        {
            // Old rows and charts are removed first, so even an early return below leaves an empty
            // screen instead of the previous match.
            Clear();

            if (string.IsNullOrWhiteSpace(id))
            {
                SetStatus("This match was played outside a Nakama lobby — there are no stats for it.", true);
                return;
            }
            // Both the manager instance and its session must exist; without them no request is
            // attempted.
            if (MyNakamaManager.Instance == null || MyNakamaManager.Instance.Session == null)
            {
                SetStatus("No Nakama session — there is nowhere to get the match stats from.", true);
                return;
            }

            SetStatus("Loading match stats…");
            // Disabled while the request is in flight so repeated clicks do not start overlapping
            // loads; every path that still owns the token turns it back on.
            refreshButton?.SetEnabled(false);

            // Каталог юнитов нужен для подписи типов в таблице «мои машины».
            await MenuScreenKit.EnsureUnitCatalogAsync();

            MatchStatsResponse stats;
            try
            {
                // Any exception from the read lands in the catch below; its message is shown as an
                // error status only if this load is still the current one.
                stats = await MyNakamaManager.Instance.GetMatchStatsAsync(id);
            }
            catch (Exception e)
            {
                if (token != loadToken)
                    return; // пользователь уже открыл другой матч — не перетираем его статистику
                Debug.LogError(e);
                refreshButton?.SetEnabled(true);
                SetStatus(e.Message, true);
                return;
            }
            // Same stale check for the success path: a newer Show, Hide or refresh has taken over,
            // so this result is dropped.
            if (token != loadToken)
                return;

            refreshButton?.SetEnabled(true);

            if (stats == null)
            {
                SetStatus("Nakama returned an empty response for this match.", true);
                return;
            }

            // Apply clears the status line, so any retry notice from ScheduleRetryIfTimelineLate
            // must and does come after it.
            Apply(stats);
            ScheduleRetryIfTimelineLate(stats, token);
        }

        /// <summary>Свежий матч, у которого ещё нет походового таймлайна или списка юнитов,
        /// перечитываем немного погодя, пока недостающие данные ещё могут прийти.</summary>
        private void ScheduleRetryIfTimelineLate(MatchStatsResponse stats, int token)
        {
            // Also guards the case where the token moved on while Apply was running, so no retry
            // is queued for a replaced match.
            if (panel == null || token != loadToken)
                return;

            // A retry is wanted only if the timeline or the unit list is missing; when both are
            // present, retries are switched off for good.
            bool noTimeline = stats.turns == null || stats.turns.Count == 0;
            bool noUnits = stats.units == null || stats.units.Count == 0;
            if (!noTimeline && !noUnits)
            {
                autoRetriesLeft = 0;
                return;
            }

            // Age is measured from the finish time, or the start time when no finish was recorded.
            // Example: finished_at 1000 and current time 1030 give age 30, which is within 120, so
            // a retry is scheduled; age 300 or no timestamps at all stop retrying.
            long at = stats.finished_at > 0 ? stats.finished_at : stats.started_at;
            long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at;
            if (at <= 0 || age > FreshMatchSeconds)
            {
                autoRetriesLeft = 0;
                return;
            }
            if (autoRetriesLeft <= 0)
                return;

            autoRetriesLeft--;
            SetStatus("The match has just ended — waiting for the game server reports…");
            // The delay runs on the panel's scheduler and reuses the same token, so a chain of
            // retries stays valid until Show, Hide or refresh moves the token on.
            panel.schedule.Execute(() =>
            {
                if (token == loadToken)
                    LoadAsync(matchId, token);
            }).ExecuteLater(RetryDelayMs);
        }

        /// <summary>
        /// Mentions refresh only when a match id exists, which matches when Show makes the refresh
        /// button visible.
        /// </summary>
        private string SnapshotStatusText()
        {
            if (!string.IsNullOrEmpty(matchId))
                return "Match result from the game server. Refresh reloads the Nakama version.";
            return "Match result from the game server.";
        }

        /// <summary>Снимок показывается сразу, но вознаграждения в нём может ещё не быть:
        /// его дочитываем из Nakama и перерисовываем экран, если оно изменилось.</summary>
        private async Task LoadCreditsForSnapshotAsync(string id, int token, int attemptsLeft)
        {
            // Stops when there is no id to ask about, when refresh has dropped the snapshot, or
            // when attempts run out.
            if (string.IsNullOrWhiteSpace(id) || snapshotStats == null || attemptsLeft <= 0)
                return;
            if (MyNakamaManager.Instance == null || MyNakamaManager.Instance.Session == null)
                return;

            MatchStatsResponse stats;
            try
            {
                // Read failures are only logged as warnings; the snapshot stays on screen and this
                // attempt is not rescheduled.
                stats = await MyNakamaManager.Instance.GetMatchStatsAsync(id);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[MatchStats] вознаграждение за матч не получено: " + e.Message);
                return;
            }

            // The snapshot is rechecked after the await because refresh may have cleared it while
            // the read was in flight.
            if (token != loadToken || snapshotStats == null || stats == null)
                return;

            // A full rebuild is done only when something changed. Clear comes before Apply because
            // Apply appends rows to the teams, players and facts tables instead of replacing them.
            if (MergeCredits(snapshotStats, stats))
            {
                Clear();
                Apply(snapshotStats);
                SetStatus(SnapshotStatusText());
            }

            // Positive credits end the loop. Otherwise the loop repeats until attempts reach 1:
            // starting from 4, calls run with 4, 3, 2 and 1, four reads in all.
            bool rewarded = snapshotStats.my_credits > 0;
            bool casual = LobbyMatchMode.IsCasual(snapshotStats.match_mode);
            // За casual-матч кредиты не начисляются; повтор не нужен, 0 — окончательный.
            if (rewarded || casual || attemptsLeft <= 1 || panel == null)
                return;

            // Each delayed step passes the captured id and one fewer attempt, and it runs only if
            // no newer Show, Hide or refresh has changed the token.
            panel.schedule.Execute(() =>
            {
                if (token == loadToken)
                    LoadCreditsForSnapshotAsync(id, token, attemptsLeft - 1);
            }).ExecuteLater(RetryDelayMs);
        }

        /// <returns>Изменилась ли награда у цели.</returns>
        private static bool MergeCredits(MatchStatsResponse target, MatchStatsResponse source)
        {
            // Only reward fields are copied, plus match_mode because it decides whether a zero
            // reward is final; the rest of the snapshot stays as the game server sent it.
            bool changed = target.my_credits != source.my_credits;
            target.my_credits = source.my_credits;
            changed |= target.match_mode != source.match_mode;
            target.match_mode = source.match_mode;
            if (target.players == null || source.players == null)
                return changed;

            // Players are matched by player_id with a nested scan, stopping at the first match.
            // Target players with no counterpart keep their value, and extra source players are
            // ignored.
            foreach (MatchStatsPlayer mine in target.players)
                foreach (MatchStatsPlayer theirs in source.players)
                    if (theirs.player_id == mine.player_id)
                    {
                        changed |= mine.credits_awarded != theirs.credits_awarded;
                        mine.credits_awarded = theirs.credits_awarded;
                        break;
                    }
            return changed;
        }

        // ------------------------------------------------------------------ ПОКАЗ ДАННЫХ

        public void Apply(MatchStatsResponse stats)
        {
            // Starts by blanking the status line, so a caller that wants a status message sets it
            // after Apply returns.
            SetStatus("");

            // Colors are computed once and shared by the team rows, player rows, chart series and
            // legends, so one team keeps one color across all of them.
            Dictionary<int, Color> teamColors = BuildTeamColors(stats);

            // Teams, players and facts are only appended to here; LoadAsync and the credit merge
            // call Clear first so repeated Apply does not stack rows, while the unit table and
            // legends clear themselves.
            ApplyHeader(stats);
            ApplyOutcome(stats);
            ApplyTeams(stats, teamColors);
            ApplyPlayers(stats, teamColors);
            ApplyFacts(stats);
            ApplyCharts(stats, teamColors);
            ApplyMyUnits(stats);
        }

        /// <summary>
        /// Puts every filled element back to its blank state, including the chart hosts' "no data"
        /// labels and the outcome CSS classes, so the next Apply starts from empty.
        /// </summary>
        private void Clear()
        {
            teamsTable?.Clear();
            playersTable?.Clear();
            factsBox?.Clear();
            scoreLegend?.Clear();
            unitsLegend?.Clear();
            unitsTable?.Clear();
            ClearChart(scoreChart, scoreChartHost);
            ClearChart(damageChart, damageChartHost);
            ClearChart(aliveChart, aliveChartHost);
            ClearChart(lostChart, lostChartHost);

            if (unitsTotal != null) unitsTotal.text = "";
            if (subtitleLabel != null) subtitleLabel.text = "";
            if (outcomeLabel != null) outcomeLabel.text = "";
            if (outcomeNote != null) outcomeNote.text = "";
            outcomeBox?.RemoveFromClassList("ms-outcome--win");
            outcomeBox?.RemoveFromClassList("ms-outcome--lose");
            if (rewardLabel != null)
            {
                rewardLabel.text = "";
                rewardLabel.style.display = DisplayStyle.None;
            }
        }

        private void ApplyHeader(MatchStatsResponse stats)
        {
            if (subtitleLabel == null)
                return;

            // Falls back to the raw map id when no display name is given; the date part is dropped
            // when FormatDate returns empty for missing timestamps.
            string map = string.IsNullOrEmpty(stats.map_name) ? stats.map_id : stats.map_name;
            string when = FormatDate(stats.finished_at > 0 ? stats.finished_at : stats.started_at);
            subtitleLabel.text = string.IsNullOrEmpty(when) ? map : $"{map} · {when}";
        }

        private void ApplyOutcome(MatchStatsResponse stats)
        {
            if (outcomeLabel == null)
                return;

            string verdict;
            // Order matters: an aborted status wins over everything, and a draw is checked by team
            // id before the per-player winner flag. Any winner value other than 1 or 0 gives "NO
            // RESULT".
            if (stats.status == "aborted")
                verdict = "MATCH ABANDONED";
            else if (stats.winner_team_id == ServerGameManager.DrawTeamId)
                verdict = "DRAW";
            else if (stats.is_winner == 1)
                verdict = "VICTORY";
            else if (stats.is_winner == 0)
                verdict = "DEFEAT";
            else
                verdict = "NO RESULT";

            outcomeLabel.text = verdict;
            outcomeBox?.EnableInClassList("ms-outcome--win", stats.is_winner == 1);
            // The loss style is withheld for a draw, so a drawn match with is_winner 0 is not
            // painted as a defeat.
            outcomeBox?.EnableInClassList("ms-outcome--lose", stats.is_winner == 0 && stats.winner_team_id != ServerGameManager.DrawTeamId);

            ApplyReward(stats);

            if (outcomeNote != null)
            {
                // Only known parts are joined. Example: end_reason "score", 12 turns and a
                // positive duration give "won on control points · 12 turns · " followed by the
                // Countdown text; an unknown reason is left out.
                var bits = new List<string>();
                string reason = EndReasonText(stats.end_reason);
                if (!string.IsNullOrEmpty(reason)) bits.Add(reason);
                if (stats.turns_played > 0) bits.Add($"{stats.turns_played} turns");
                if (stats.duration_seconds > 0) bits.Add(MenuScreenKit.Countdown(stats.duration_seconds));
                outcomeNote.text = string.Join(" · ", bits);
            }
        }

        /// <summary>Кредиты за матч — на плашке результата; в таблице игроков видна
        /// та же сумма.</summary>
        private void ApplyReward(MatchStatsResponse stats)
        {
            if (rewardLabel == null)
                return;

            // The plate is hidden entirely when credits are zero or negative, rather than showing
            // "+0".
            bool any = stats.my_credits > 0;
            rewardLabel.text = any ? $"+{stats.my_credits} CREDITS" : "";
            rewardLabel.style.display = any ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static string EndReasonText(string endReason)
        {
            // Any reason not listed, including null, maps to an empty string, which ApplyOutcome
            // drops from the note.
            switch (endReason)
            {
                case "score": return "won on control points";
                case "elimination": return "all key units destroyed";
                case "draw": return "both sides met the win condition";
                case "surrender": return "someone left the field";
                case "aborted": return "match was interrupted";
                default: return "";
            }
        }

        // ---- сводка: команды и игроки ----

        private static Dictionary<int, Color> BuildTeamColors(MatchStatsResponse stats)
        {
            // A team's first player with a palette color (color_id >= 0) sets that team's color;
            // team ids 0 and below are skipped here.
            var colors = new Dictionary<int, Color>();
            foreach (MatchStatsPlayer p in stats.players)
                if (p.team_id > 0 && !colors.ContainsKey(p.team_id) && p.color_id >= 0)
                    colors[p.team_id] = PlayerColorPalette.GetUnityColor(p.color_id);
            // Teams that got no color from their players fall back to a palette slot picked by id.
            // Example: with an 8-entry palette, team 3 uses index (3 − 1) % 8 = 2 and team 10 uses
            // index 1.
            foreach (MatchStatsTeam t in stats.teams)
                if (!colors.ContainsKey(t.team_id))
                    colors[t.team_id] = PlayerColorPalette.GetUnityColor((t.team_id - 1) % PlayerColorPalette.UnityColors.Length);

            return colors;
        }

        private void ApplyTeams(MatchStatsResponse stats, Dictionary<int, Color> teamColors)
        {
            if (teamsTable == null)
                return;

            // Titles and CSS classes alternate in this argument list; HeadRow reads them as pairs.
            teamsTable.Add(HeadRow("TEAM", "ms-cell--name", "PLAYERS", "ms-cell--name", "SCORE", "ms-cell--num", "RESULT", "ms-cell--num"));

            if (stats.teams.Count == 0)
            {
                teamsTable.Add(EmptyLine("Nakama has no team list for this match."));
                return;
            }

            foreach (MatchStatsTeam t in stats.teams)
            {
                var row = new VisualElement();
                row.AddToClassList("ms-row");
                // The viewer's own team row gets an extra class so it stands out in the table.
                if (t.team_id == stats.my_team_id)
                    row.AddToClassList("ms-row--me");

                row.Add(Swatch(ColorOf(teamColors, t.team_id)));
                row.Add(Cell($"Team {t.team_id}", "ms-cell--name"));
                row.Add(Cell(t.players, "ms-cell--name ms-cell--dim"));
                row.Add(Cell(t.score.ToString(), "ms-cell--num"));
                row.Add(Cell(ResultText(t.is_winner), "ms-cell--num"));
                teamsTable.Add(row);
            }
        }

        private void ApplyPlayers(MatchStatsResponse stats, Dictionary<int, Color> teamColors)
        {
            if (playersTable == null)
                return;

            // Колонка награды появляется, только если хоть кому-то начислены кредиты.
            bool anyReward = false;
            foreach (MatchStatsPlayer p in stats.players)
                if (p.credits_awarded > 0) { anyReward = true; break; }

            var head = new List<string> { "PLAYER", "ms-cell--name", "TEAM", "ms-cell--num",
                "LEFT AT", "ms-cell--num", "RESULT", "ms-cell--num" };
            if (anyReward)
            {
                head.Add("REWARD");
                head.Add("ms-cell--num");
            }
            // The header is always added, so an empty line-up still shows column titles above the
            // message.
            playersTable.Add(HeadRow(head.ToArray()));
            if (stats.players.Count == 0)
            {
                playersTable.Add(EmptyLine("The match line-up was not recorded."));
                return;
            }

            foreach (MatchStatsPlayer p in stats.players)
            {
                var row = new VisualElement();
                row.AddToClassList("ms-row");
                if (p.player_id == stats.my_player_id)
                    row.AddToClassList("ms-row--me");

                row.Add(Swatch(ColorOf(teamColors, p.team_id)));
                // Player id stands in for a missing name; AI players get a suffix. Example: an AI
                // with model "m1" reads "Name (AI: m1)", and one without a model reads "Name
                // (AI)".
                string name = string.IsNullOrEmpty(p.player_name) ? p.player_id : p.player_name;
                if (p.is_ai)
                    name += string.IsNullOrEmpty(p.ai_model) ? " (AI)" : $" (AI: {p.ai_model})";
                row.Add(Cell(name, "ms-cell--name"));
                row.Add(Cell($"Team {p.team_id}", "ms-cell--num ms-cell--dim"));
                // Zero or below means the player stayed to the end and shows a dash; otherwise the
                // turn they left on is shown.
                row.Add(Cell(p.left_at_turn > 0 ? $"turn {p.left_at_turn}" : "—", "ms-cell--num ms-cell--dim"));
                row.Add(Cell(ResultText(p.is_winner), "ms-cell--num"));
                // Players without credits still get a dash cell when the column exists, so every
                // row has the same number of columns as the header.
                if (anyReward)
                    row.Add(Cell(p.credits_awarded > 0 ? "+" + p.credits_awarded : "—",
                        "ms-cell--num" + (p.credits_awarded > 0 ? " ms-cell--credits" : " ms-cell--dim")));
                playersTable.Add(row);
            }
        }

        private void ApplyFacts(MatchStatsResponse stats)
        {
            if (factsBox == null)
                return;

            // Each value goes through Fact, which turns an empty string into a dash. The FINISHED
            // row therefore shows a dash when finished_at is not set.
            factsBox.Add(Fact("MAP", string.IsNullOrEmpty(stats.map_name) ? stats.map_id : stats.map_name));
            factsBox.Add(Fact("TURNS", stats.turns_played.ToString()));
            factsBox.Add(Fact("DURATION", stats.duration_seconds > 0 ? MenuScreenKit.Countdown(stats.duration_seconds) : "—"));
            factsBox.Add(Fact("FOG OF WAR", stats.fog_of_war ? "on" : "off"));
            factsBox.Add(Fact("MY SCORE", stats.my_score.ToString()));
            bool casual = LobbyMatchMode.IsCasual(stats.match_mode);
            // The MODE row appears only when the mode is known, and any value that IsCasual
            // rejects is labelled "standard".
            if (!string.IsNullOrEmpty(stats.match_mode))
                factsBox.Add(Fact("MODE", casual ? "casual" : "standard"));
            factsBox.Add(Fact("REWARD", RewardFact(stats, casual)));
            factsBox.Add(Fact("FINISHED", FormatDate(stats.finished_at)));
        }

        /// <summary>«—» у casual-матча значило бы «лобби не сказало, сколько выдавать» — врёт:
        /// за casual кредиты сознательно не начисляются.</summary>
        private static string RewardFact(MatchStatsResponse stats, bool casual)
        {
            // Example: my_credits 150 gives "+150 credits"; zero in a casual match gives the
            // "none" text; zero in any other match gives a dash.
            if (stats.my_credits > 0)
                return $"+{stats.my_credits} credits";
            if (casual)
                return "none (casual match)";
            return "—";
        }

        private static string ResultText(int isWinner)
        {
            // Same 1/0/other rule as the outcome plate: anything else is shown as a dash.
            if (isWinner == 1) return "win";
            if (isWinner == 0) return "loss";
            return "—";
        }

        private static Color ColorOf(Dictionary<int, Color> colors, int teamId)
        {
            // Teams that BuildTeamColors never saw, such as players with team id 0, fall back to
            // the neutral palette color.
            return colors.TryGetValue(teamId, out Color c) ? c : PlayerColorPalette.NeutralColor;
        }

        // ---- вкладка очков и урона ----

        private void ApplyCharts(MatchStatsResponse stats, Dictionary<int, Color> teamColors)
        {
            // Tells SetChart which empty-state message to use: timeline present but nothing drawn,
            // or no timeline at all.
            bool hasTimeline = stats.turns != null && stats.turns.Count > 0;

            // Each metric selector reads one field of a turn record, so all four charts share the
            // same grouping by team and by turn.
            SetChart(scoreChart, scoreChartHost, BuildSeries(stats, teamColors, (MatchStatsTurn t) => t.score), hasTimeline);
            SetChart(damageChart, damageChartHost, BuildSeries(stats, teamColors, (MatchStatsTurn t) => t.damage_dealt), hasTimeline);
            SetChart(aliveChart, aliveChartHost, BuildSeries(stats, teamColors, (MatchStatsTurn t) => t.units_alive), hasTimeline);
            SetChart(lostChart, lostChartHost, BuildSeries(stats, teamColors, (MatchStatsTurn t) => t.units_lost), hasTimeline);

            // Both legends list the same teams from stats.teams, one next to the score charts and
            // one next to the unit charts.
            BuildLegend(scoreLegend, stats, teamColors);
            BuildLegend(unitsLegend, stats, teamColors);
        }

        private static List<MatchChartElement.Series> BuildSeries(MatchStatsResponse stats, Dictionary<int, Color> teamColors, Func<MatchStatsTurn, float> value)
        {
            // The dictionary finds a team's series quickly, and the list keeps teams in the order
            // they first appear in the timeline, which becomes the series order.
            var byTeam = new Dictionary<int, MatchChartElement.Series>();
            var result = new List<MatchChartElement.Series>();
            if (stats.turns == null)
                return result; // походового таймлайна нет — графики без точек

            foreach (MatchStatsTurn t in stats.turns)
            {
                // Records with team id 0 or below are left out of every chart.
                if (t.team_id <= 0)
                    continue;
                if (!byTeam.TryGetValue(t.team_id, out MatchChartElement.Series s))
                {
                    s = new MatchChartElement.Series { Name = $"Team {t.team_id}", Color = ColorOf(teamColors, t.team_id) };
                    byTeam[t.team_id] = s;
                    result.Add(s);
                }
                // X is the turn number and Y the chosen value, in timeline order. Example: records
                // (turn 1, team 1, 5), (turn 1, team 2, 3), (turn 2, team 1, 8) give Team 1 points
                // (1,5),(2,8) and Team 2 point (1,3).
                s.Points.Add(new Vector2(t.turn, value(t)));
            }

            return result;
        }

        private static void ClearChart(MatchChartElement chart, VisualElement host)
        {
            // The host is queried as well, because the "no data" label lives in the host next to
            // the chart, not inside it.
            chart?.SetSeries(null);
            if (host != null)
                host.Query<Label>(null, "ms-chart-empty").ForEach(label => label.RemoveFromHierarchy());
        }

        /// <summary>
        /// Replaces the series, removes any earlier "no data" label, and shows either the chart or
        /// a fresh label, never both.
        /// </summary>
        private static void SetChart(MatchChartElement chart, VisualElement host, List<MatchChartElement.Series> series, bool hasTimeline)
        {
            if (chart == null || host == null)
                return;

            chart.SetSeries(series);
            host.Query<Label>(null, "ms-chart-empty").ForEach(label => label.RemoveFromHierarchy());
            // Visibility depends on the chart's own HasData after SetSeries, so the check reflects
            // what was actually accepted.
            chart.style.display = chart.HasData ? DisplayStyle.Flex : DisplayStyle.None;

            // Без точек вместо графика показывается пояснение.
            if (chart.HasData)
                return;

            var message = new Label(hasTimeline
                ? "No per-turn data."
                : "This match has no per-turn timeline: it either ended before the first turn, or was played before the server started recording one.");
            message.AddToClassList("ms-chart-empty");
            // The label ignores pointer events, so it does not block input meant for the elements
            // beneath it.
            message.pickingMode = PickingMode.Ignore;
            host.Add(message);
        }

        /// <summary>
        /// Clears itself before rebuilding and lists every team in stats.teams, including teams
        /// with no points on the charts.
        /// </summary>
        private static void BuildLegend(VisualElement legend, MatchStatsResponse stats, Dictionary<int, Color> teamColors)
        {
            if (legend == null)
                return;

            legend.Clear();
            foreach (MatchStatsTeam t in stats.teams)
            {
                var item = new VisualElement();
                item.AddToClassList("ms-legend-item");
                item.Add(Swatch(ColorOf(teamColors, t.team_id)));

                // The team's player list is appended only when it is not empty.
                var label = new Label(string.IsNullOrEmpty(t.players)
                    ? $"Team {t.team_id}"
                    : $"Team {t.team_id} — {t.players}");
                label.AddToClassList("ms-legend-label");
                item.Add(label);

                legend.Add(item);
            }
        }

        // ---- вкладка «мои машины» ----

        private void BuildUnitsHeader()
        {
            if (unitsHeader == null)
                return;

            unitsHeader.Clear();
            unitsHeader.Add(Cell("UNIT", "ms-cell--name"));
            unitsHeader.Add(Cell("KILLS", "ms-cell--num"));
            unitsHeader.Add(Cell("DAMAGE", "ms-cell--num"));
            unitsHeader.Add(Cell("HEALED", "ms-cell--num"));
            unitsHeader.Add(Cell("TAKEN", "ms-cell--num"));
            unitsHeader.Add(Cell("WEAR", "ms-cell--num"));
            unitsHeader.Add(Cell("XP", "ms-cell--num"));
        }

        private void ApplyMyUnits(MatchStatsResponse stats)
        {
            if (unitsTable == null)
                return;

            // Cleared here as well as in Clear, so Apply called on its own, as for a snapshot,
            // still replaces the unit rows.
            unitsTable.Clear();
            List<MatchStatsUnit> mine = MyUnits(stats);

            if (mine.Count == 0)
            {
                unitsTable.Add(EmptyLine(
                    "No vehicles of yours in this match. With a game server result that only happens if you " +
                    "placed no units at all; for a match from the battle log it also happens when it was " +
                    "played before the garage existed, or the garage is disabled on the server: in Nakama " +
                    "vehicles are tracked by the garage, so map neutrals and turrets built during the battle are not there."));
                if (unitsTotal != null) unitsTotal.text = "";
                return;
            }

            // Totals are summed as long across every unit shown, and they drive the footer line
            // only.
            long kills = 0, dealt = 0, healed = 0, taken = 0, wear = 0, xp = 0;
            foreach (MatchStatsUnit u in mine)
            {
                var row = new VisualElement();
                row.AddToClassList("ms-row");
                row.AddToClassList("ms-row--unit");
                if (u.destroyed)
                    row.AddToClassList("ms-row--dead");

                row.Add(UnitNameCell(u));
                row.Add(Cell(u.kills.ToString(), "ms-cell--num"));
                row.Add(Cell(Number(u.damage_dealt), "ms-cell--num"));
                row.Add(Cell(Number(u.damage_healed), "ms-cell--num"));
                row.Add(Cell(Number(u.damage_taken), "ms-cell--num"));
                // Wear and XP show a dash for zero, but the footer always prints both signs, so
                // zero wear reads "-0 durability".
                row.Add(Cell(u.durability_lost > 0 ? "-" + u.durability_lost : "—", "ms-cell--num ms-cell--dim"));
                row.Add(Cell(u.experience_gained > 0 ? "+" + u.experience_gained : "—", "ms-cell--num ms-cell--dim"));
                unitsTable.Add(row);

                kills += u.kills;
                dealt += u.damage_dealt;
                healed += u.damage_healed;
                taken += u.damage_taken;
                wear += u.durability_lost;
                xp += u.experience_gained;
            }

            if (unitsTotal != null)
                unitsTotal.text =
                    $"Total: {kills} kills · {Number(dealt)} damage · {Number(healed)} healed · " +
                    $"{Number(taken)} taken · -{wear} durability · +{xp} XP";
        }

        /// <summary>
        /// Units with no owner id are counted as the viewer's along with those whose owner matches
        /// my_player_id; a missing unit list gives an empty result.
        /// </summary>
        private static List<MatchStatsUnit> MyUnits(MatchStatsResponse stats)
        {
            var mine = new List<MatchStatsUnit>();
            if (stats.units == null)
                return mine;

            foreach (MatchStatsUnit u in stats.units)
                if (string.IsNullOrEmpty(u.owner_player_id) || u.owner_player_id == stats.my_player_id)
                    mine.Add(u);

            return mine;
        }

        private static VisualElement UnitNameCell(MatchStatsUnit unit)
        {
            var host = new VisualElement();
            host.AddToClassList("ms-cell");
            host.AddToClassList("ms-cell--name");
            host.AddToClassList("ms-unit-cell");

            // The server-sent type name comes first; otherwise the unit catalog, loaded by
            // LoadAsync, turns the numeric type into a label. The unit's own name falls back to
            // that type.
            string type = string.IsNullOrEmpty(unit.type_name) ? UnitSelectCatalog.TypeName(unit.unit_type) : unit.type_name;
            var name = new Label(string.IsNullOrEmpty(unit.name) ? type : unit.name);
            name.AddToClassList("ms-unit-name");
            host.Add(name);

            // Destroyed wins over surrendered when both flags are set; a unit with neither flag
            // reads "survived".
            string state = unit.destroyed ? "destroyed" : unit.surrendered ? "withdrawn" : "survived";
            var note = new Label($"{type} · {state}");
            note.AddToClassList("ms-unit-note");
            host.Add(note);

            return host;
        }

        // ---- построитель строк и ячеек ----

        private static VisualElement HeadRow(params string[] titlesAndClasses)
        {
            var row = new VisualElement();
            row.AddToClassList("ms-row");
            row.AddToClassList("ms-row--head");

            // A transparent swatch-sized spacer lines the header cells up with the colored swatch
            // that starts every data row.
            var filler = new VisualElement();
            filler.AddToClassList("ms-swatch");
            filler.style.backgroundColor = Color.clear;
            row.Add(filler);

            // Reads pairs of title and class; a trailing title without a class is ignored.
            for (int i = 0; i + 1 < titlesAndClasses.Length; i += 2)
                row.Add(Cell(titlesAndClasses[i], titlesAndClasses[i + 1]));

            return row;
        }

        private static Label Cell(string text, string extraClasses)
        {
            var cell = new Label(text ?? "");
            cell.AddToClassList("ms-cell");

            // Several classes may be given separated by spaces; empty pieces from double spaces
            // are skipped.
            foreach (string c in extraClasses.Split(' '))
                if (!string.IsNullOrEmpty(c))
                    cell.AddToClassList(c);

            return cell;
        }

        private static VisualElement Swatch(Color color)
        {
            var swatch = new VisualElement();
            swatch.AddToClassList("ms-swatch");
            swatch.style.backgroundColor = color;
            return swatch;
        }

        private static VisualElement Fact(string title, string value)
        {
            var cell = new VisualElement();
            cell.AddToClassList("ms-fact");

            var key = new Label(title);
            key.AddToClassList("ms-fact-label");
            cell.Add(key);

            // Any empty value becomes a dash, so each fact shows something even when data is
            // missing.
            var val = new Label(string.IsNullOrEmpty(value) ? "—" : value);
            val.AddToClassList("ms-fact-value");
            cell.Add(val);

            return cell;
        }

        private static Label EmptyLine(string text)
        {
            var label = new Label(text);
            label.AddToClassList("ms-empty");
            return label;
        }

        private static string Number(long value)
        {
            // Thousands are grouped with the invariant culture, then the commas are swapped for
            // spaces. Example: 1234567 gives "1,234,567" and then "1 234 567".
            return value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");
        }

        /// <summary>Unix-секунды → «дд.мм.гггг чч:мм» по местному времени (0 — пустая строка).</summary>
        public static string FormatDate(long unixSeconds)
        {
            // Zero and negative values mean no timestamp and give an empty string, which callers
            // treat as "no date".
            if (unixSeconds <= 0)
                return "";

            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString(
                "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void SetStatus(string text, bool isError = false)
        {
            if (statusLabel == null)
                return;

            statusLabel.text = text ?? "";
            // The error class is switched off by every non-error call, so an error style never
            // outlives its message.
            statusLabel.EnableInClassList("ms-status--error", isError);
        }
    }
}
