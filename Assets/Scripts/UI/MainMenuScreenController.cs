/*
 * Runs the post-login hub panel. Initialize finds the MainMenuPanel elements and turns each
 * navigation button into a public event for the owner to handle. Show fills in the player name and
 * starts an asynchronous refresh of inventory and battle statistics from MyNakamaManager.Instance.
 * The showToken counter ties each refresh to the Show that started it, so results that arrive
 * after a newer Show are dropped. An inventory error can disable the hangar, shop and workshop
 * buttons, while a stats error only blanks the record lines.
 */
using System;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using Nakama;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Главный экран после входа: сводка игрока и навигация по разделам.
    /// </summary>
    public class MainMenuScreenController
    {
        private VisualElement panel;
        private Label playerLabel;
        private Label creditsLabel;
        private Label garageLabel;
        private Label recordLabel;
        private Label recordWeekLabel;
        private Label statusLabel;

        private Button hangarButton;
        private Button shopButton;
        private Button workshopButton;

        /// <summary>
        /// Incremented by each Show; a RefreshAsync whose token no longer matches returns without
        /// touching the labels. Example: two quick Shows give tokens 1 and 2, and the first refresh
        /// stops after its next await.
        /// </summary>
        private int showToken;

        public bool IsVisible { get; private set; }

        public event Action HangarRequested;
        public event Action ShopRequested;
        public event Action WorkshopRequested;
        public event Action BattlefieldRequested;
        public event Action MatchHistoryRequested;
        public event Action SignOutRequested;

        /// <summary>
        /// Must run before Show; if MainMenuPanel is missing, panel stays null and Show does
        /// nothing. Each navigation button only raises its event, leaving screen switching to
        /// subscribers.
        /// </summary>
        public void Initialize(VisualElement root)
        {
            panel = root.Q<VisualElement>("MainMenuPanel");
            if (panel == null)
            {
                Debug.LogError("[MainMenu] в разметке нет MainMenuPanel — главное меню "
                    + "не работает. Проверьте LobbyMenuRoot.uxml: шаблон MainMenu.uxml "
                    + "должен быть в корне.");
                return;
            }
            playerLabel = panel.Q<Label>("MainMenuPlayerLabel");
            creditsLabel = panel.Q<Label>("MainMenuCreditsLabel");
            garageLabel = panel.Q<Label>("MainMenuGarageLabel");
            recordLabel = panel.Q<Label>("MainMenuRecordLabel");
            recordWeekLabel = panel.Q<Label>("MainMenuRecordWeekLabel");
            statusLabel = panel.Q<Label>("MainMenuStatusLabel");

            hangarButton = panel.Q<Button>("HangarButton");
            shopButton = panel.Q<Button>("ShopButton");
            workshopButton = panel.Q<Button>("WorkshopButton");
            Button battlefieldButton = panel.Q<Button>("BattlefieldButton");
            Button matchHistoryButton = panel.Q<Button>("MatchHistoryButton");

            if (matchHistoryButton != null)
                matchHistoryButton.clicked += () => MatchHistoryRequested?.Invoke();

            if (hangarButton != null)
                hangarButton.clicked += () => HangarRequested?.Invoke();
            if (shopButton != null)
                shopButton.clicked += () => ShopRequested?.Invoke();
            if (workshopButton != null)
                workshopButton.clicked += () => WorkshopRequested?.Invoke();
            if (battlefieldButton != null)
                battlefieldButton.clicked += () => BattlefieldRequested?.Invoke();

            Button signOutButton = panel.Q<Button>("SignOutButton");
            if (signOutButton != null)
            {
                // Снимаем привязку перед новой, чтобы обработчик не удваивался.
                signOutButton.clicked -= OnSignOutClicked;
                signOutButton.clicked += OnSignOutClicked;
            }

            Button quitButton = panel.Q<Button>("QuitGameButton");
            if (quitButton != null)
                quitButton.clicked += OnQuitClicked;
        }

        private void OnSignOutClicked()
        {
            SignOutRequested?.Invoke();
        }

        private void OnQuitClicked()
        {
            Debug.Log("[MainMenu] Quit game — выход из игры.");
            MenuScreenKit.RequestQuit(panel, statusLabel);
        }

        public void Show()
        {
            if (panel == null)
                return;
            IsVisible = true;
            panel.style.display = DisplayStyle.Flex;

            // Without a manager or a session, the name label is left empty.
            ISession session = MyNakamaManager.Instance != null
                ? MyNakamaManager.Instance.Session
                : null;
            if (playerLabel != null)
                playerLabel.text = session != null ? "Commander " + session.Username : "";

            // Not awaited; the pre-incremented token marks this Show as the newest one.
            _ = RefreshAsync(++showToken);
        }

        public void Hide()
        {
            IsVisible = false;
            if (panel != null)
                panel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Loads inventory and then stats, one after the other, each in its own try, so a failed
        /// inventory load still lets the record line load.
        /// </summary>
        private async Task RefreshAsync(int token)
        {
            MenuScreenKit.SetStatus(statusLabel, "");
            try
            {
                InventoryResponse inventory = await MyNakamaManager.Instance.GetInventoryAsync();
                if (token != showToken)
                    return;

                if (creditsLabel != null)
                    creditsLabel.text = MenuScreenKit.Credits(inventory.credits);
                if (garageLabel != null)
                    garageLabel.text = $"Hangar {inventory.units_count} / {inventory.garage_slots} · Workshop {inventory.repair_slots_used} / {inventory.repair_slots} bays";
                SetGarageEnabled(true);
            }
            catch (Exception ex)
            {
                if (token != showToken)
                    return;
                Debug.LogError(ex);
                if (creditsLabel != null)
                    creditsLabel.text = "";
                if (garageLabel != null)
                    garageLabel.text = "";

                // Only an error whose message contains "inventory is disabled" disables the three
                // garage buttons and gets a fixed explanation. Any other error keeps them enabled
                // and shows the raw message.
                bool garageDisabled = ex.Message != null
                    && ex.Message.Contains("inventory is disabled");
                SetGarageEnabled(!garageDisabled);
                MenuScreenKit.SetStatus(statusLabel,
                    garageDisabled
                        ? "Hangar, shop and workshop are disabled on this server."
                        : ex.Message,
                    true);
            }

            try
            {
                PlayerStatsDto stats = await MyNakamaManager.Instance.GetMyStatsAsync();
                if (token != showToken)
                    return;

                // Example: played 5, wins 3, losses 1, draws 1 gives "3 wins · 1 losses · 1 draws
                // · 5 battles"; played 0 gives "No battles yet".
                if (recordLabel != null)
                    recordLabel.text = stats.all.played > 0
                        ? $"{stats.all.wins} wins · {stats.all.losses} losses · {stats.all.draws} draws · {stats.all.played} battles"
                        : "No battles yet";
                // win_rate is scaled by 100 and rounded, so 0.25 shows as 25%; with no battles
                // this week the line is blank.
                if (recordWeekLabel != null)
                    recordWeekLabel.text = stats.week.played > 0
                        ? $"This week: {stats.week.wins} / {stats.week.played}, win rate {Mathf.RoundToInt(stats.week.win_rate * 100f)}%"
                        : "";
            }
            catch (Exception ex)
            {
                if (token != showToken)
                    return;
                // Строка рекорда не главная: только предупреждение в лог.
                Debug.LogWarning("[MainMenu] get_player_stats: " + ex.Message);
                if (recordLabel != null)
                    recordLabel.text = "";
                if (recordWeekLabel != null)
                    recordWeekLabel.text = "";
            }
        }

        /// <summary>
        /// Toggles only the three inventory-dependent buttons; the battlefield and history buttons
        /// stay as they are.
        /// </summary>
        private void SetGarageEnabled(bool enabled)
        {
            hangarButton?.SetEnabled(enabled);
            shopButton?.SetEnabled(enabled);
            workshopButton?.SetEnabled(enabled);
        }
    }
}
