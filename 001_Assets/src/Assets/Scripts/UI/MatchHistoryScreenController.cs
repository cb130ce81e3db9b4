using System;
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
                backButton.clicked -= OnBackClicked;
                backButton.clicked += OnBackClicked;
            }
            Hide();
        }

        public void Show() =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void Hide()
        {
            if (panel != null)
                panel.style.display = DisplayStyle.None;
        }

        private void OnBackClicked()
        {
            BackRequested?.Invoke();
        }
    }
}
