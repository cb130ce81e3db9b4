/*
 * Overlay panel that covers the menu while a match is loading. Show displays a message and hides
 * the back button. ShowError displays the message in the error style and reveals the back button,
 * whose click raises BackRequested for the owner to handle.
 */
using System;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Экран загрузки поверх меню: от старта лобби до появления поля боя.
    /// ShowError добавляет кнопку «Назад» (BackRequested).
    /// </summary>
    public class MatchLoadingOverlay
    {
        private VisualElement overlay;
        private Label messageLabel;
        private Button backButton;

        public event Action BackRequested;

        public void Initialize(VisualElement root)
        {
            overlay = root.Q<VisualElement>("MatchLoadingOverlay");
            // The null-conditional lookups leave the label and button null when the overlay
            // element is absent. Show, ShowError and Hide then do nothing.
            messageLabel = overlay?.Q<Label>("MatchLoadingLabel");
            backButton = overlay?.Q<Button>("MatchLoadingBackButton");
            if (backButton != null)
            {
                // Removed before being added, so repeated Initialize calls keep a single
                // subscription.
                backButton.clicked -= OnBackClicked;
                backButton.clicked += OnBackClicked;
            }
            Hide();
        }

        public void Show(string msg)
        {
            if (overlay == null)
                return;
            overlay.style.display = DisplayStyle.Flex;
            MenuScreenKit.SetStatus(messageLabel, msg);
            if (backButton != null)
                backButton.style.display = DisplayStyle.None;
        }

        public void ShowError(string msg)
        {
            if (overlay == null)
                return;
            overlay.style.display = DisplayStyle.Flex;
            MenuScreenKit.SetStatus(messageLabel, msg, true);
            if (backButton != null)
                backButton.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            if (overlay != null)
                overlay.style.display = DisplayStyle.None;
        }

        private void OnBackClicked()
        {
            BackRequested?.Invoke();
        }
    }
}
