/*
 * Lists the player's past matches in a UI Toolkit panel and opens a chosen match on the statistics
 * host. Initialize finds the elements and hides the panel. Show makes the panel visible and starts
 * an async load tagged with a fresh token, and Hide bumps that token so a load still running
 * discards its result. Each row's button passes the match id to MatchStatsScreenHost, which calls
 * Show again when the stats screen closes.
 */
using System;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using Assets.Scripts.UI.MatchStats;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// История матчей игрока; выбранный матч открывается экраном статистики
    /// (MatchStatsScreenController).
    /// </summary>
    public class MatchHistoryScreenController
    {
        private VisualElement panel;
        private Label statusLabel;
        private ScrollView matchesScroll;
        /// <summary>
        /// Incremented by every Show and Hide. A load applies its result only if the token it was
        /// given is still the current one.
        /// </summary>
        private int showToken;

        /// <summary>Игрок хочет обратно в главное меню.</summary>
        public event Action BackRequested;

        public void Initialize(VisualElement root)
        {
            panel = root.Q<VisualElement>("MatchHistoryPanel");
            if (panel == null)
                return;
            statusLabel = panel.Q<Label>("MatchHistoryStatusLabel");
            matchesScroll = panel.Q<ScrollView>("MatchHistoryScroll");
            Button backButton = panel.Q<Button>("MatchHistoryBackButton");
            if (backButton != null)
            {
                // Unsubscribed first so that calling Initialize again does not attach the handler
                // twice.
                backButton.clicked -= OnBackClicked;
                backButton.clicked += OnBackClicked;
            }
            Hide();
        }

        public void Show()
        {
            if (panel == null)
                return;
            panel.style.display = DisplayStyle.Flex;
            _ = LoadAsync(++showToken);
        }

        public void Hide()
        {
            showToken++;
            if (panel != null)
                panel.style.display = DisplayStyle.None;
        }

        private async Task LoadAsync(int token)
        {
            matchesScroll?.Clear();
            MenuScreenKit.SetStatus(statusLabel, "Loading your matches...");
            MatchHistoryEntry[] matches;
            try
            {
                matches = await MyNakamaManager.Instance.ListMyMatchesAsync();
            }
            catch (Exception ex)
            {
                // The error is shown only if no newer Show or Hide happened while the request was
                // running.
                if (token == showToken)
                    MenuScreenKit.SetStatus(statusLabel, ex.Message, true);
                return;
            }
            // For example, Show starts load 1, then Hide raises the token to 2. When load 1
            // finishes, it returns without touching the list.
            if (token != showToken)
                return;

            MenuScreenKit.SetStatus(statusLabel, matches.Length == 0 ? "No matches yet." : "");
            for (int i = 0; i < matches.Length; i++)
                matchesScroll.Add(BuildRow(matches[i], i + 1));
        }

        private VisualElement BuildRow(MatchHistoryEntry match, int number)
        {
            var row = new VisualElement();
            row.AddToClassList("mm-history-row");
            string when = match.started_at > 0 ? MatchStatsScreenController.FormatDate(match.started_at) : "";
            row.Add(new Label(MenuScreenKit.JoinParts(match.map_name, when, match.players, match.status)));
            var open = new Button(() => OpenMatch(match.match_id)) { name = "MatchHistoryOpen" + number, text = "Stats" };
            row.Add(open);
            return row;
        }

        private void OpenMatch(string matchId)
        {
            panel.style.display = DisplayStyle.None;
            // The history panel is hidden while stats are open, and Show is passed as the close
            // callback. If the stats resources are missing, Open returns false and the history is
            // shown again at once.
            if (!MatchStatsScreenHost.Instance.Open(matchId, Show, null))
                Show();
        }

        private void OnBackClicked()
        {
            BackRequested?.Invoke();
        }
    }
}
