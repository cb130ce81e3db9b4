/*
 * Drives the start screen's UI Toolkit panel. Initialize looks up named elements under LoginPanel
 * and wires the button and Enter-key handlers, and LoggedIn is raised once a Nakama session
 * exists. Show can first try a saved session and then an itch.io app token before waiting for the
 * player. The itch.io and Google buttons each run a browser sign-in guarded by a
 * CancellationTokenSource, followed by a connect call on MyNakamaManager.Instance. The handlers
 * share the connecting flag, browserWait and browserProvider: SetBusy reads them to decide which
 * button turns into Cancel, and a second click on that button cancels the wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Стартовый экран: вход через itch.io или Google и выход из игры.
    /// </summary>
    public class LoginScreenController
    {
        private const string LoginPrefsKey = "hexawars.login";

        /// <summary>Через какой провайдер сейчас открыт браузер для отмены.</summary>
        private enum BrowserProvider { None, Itch, Google }

        private VisualElement panel;
        private VisualElement aboutOverlay;
        private Label statusLabel;
        private Label versionLabel;

        private Button aboutButton;
        private Button aboutCloseButton;
        private Button quitButton;
        private Button itchButton;
        private Button googleButton;
        private Button forgetSessionButton;
        private Button manualToggleButton;
        private VisualElement manualRow;
        private Button manualOpenButton;
        private TextField manualTokenField;
        private Button manualSignInButton;
        private VisualElement devRow;
        private TextField loginField;
        private Button loginButton;

        /// <summary>
        /// True while a sign-in step is running; it is set only through SetBusy, and the click
        /// handlers check it to turn a repeat click into a cancel or a no-op.
        /// </summary>
        private bool connecting;

        /// <summary>Ожидание входа в браузере; null — ничего не ждём.</summary>
        private CancellationTokenSource browserWait;

        /// <summary>Какая кнопка открыла ожидание, чтобы повторный клик отменил именно её.</summary>
        private BrowserProvider browserProvider = BrowserProvider.None;

        /// <summary>Сработает, когда можно переходить в главное меню.</summary>
        public event Action LoggedIn;

        /// <summary>
        /// Панель входа открыта.
        /// </summary>
        public bool IsVisible =>
            panel != null && panel.style.display == DisplayStyle.Flex;

        /// <summary>
        /// Must run before Show or Hide. If LoginPanel is missing, every field stays null and those
        /// methods return early. Calling it again rebinds the buttons and the key handler without
        /// stacking duplicates.
        /// </summary>
        public void Initialize(VisualElement root)
        {
            panel = root.Q<VisualElement>("LoginPanel");
            if (panel == null)
            {
                Debug.LogError("[Login] в разметке нет LoginPanel — экран входа не "
                    + "работает. Проверьте LobbyMenuRoot.uxml: шаблон Login.uxml "
                    + "должен быть в корне.");
                return;
            }
            aboutOverlay = panel.Q<VisualElement>("AboutOverlay");
            statusLabel = panel.Q<Label>("LoginStatusLabel");
            versionLabel = panel.Q<Label>("AboutVersionLabel");
            aboutButton = panel.Q<Button>("AboutButton");
            aboutCloseButton = panel.Q<Button>("AboutCloseButton");
            quitButton = panel.Q<Button>("QuitGameButton");
            itchButton = panel.Q<Button>("ItchLoginButton");
            googleButton = panel.Q<Button>("GoogleLoginButton");
            forgetSessionButton = panel.Q<Button>("ForgetSessionButton");
            manualToggleButton = panel.Q<Button>("ManualTokenToggleButton");
            manualRow = panel.Q<VisualElement>("ManualTokenRow");
            manualOpenButton = panel.Q<Button>("ManualTokenOpenButton");
            manualTokenField = panel.Q<TextField>("ManualTokenField");
            manualSignInButton = panel.Q<Button>("ManualTokenSignInButton");
            devRow = panel.Q<VisualElement>("DevLoginRow");
            loginField = panel.Q<TextField>("LoginField");
            loginButton = panel.Q<Button>("LoginButton");

            if (versionLabel != null)
                versionLabel.text = "Version " + Application.version;

            Rebind(itchButton, OnItchClicked);
            Rebind(googleButton, OnGoogleClicked);
            Rebind(forgetSessionButton, OnForgetSessionClicked);
            Rebind(manualToggleButton, ToggleManualRow);
            Rebind(manualOpenButton, OnManualOpenClicked);
            Rebind(manualSignInButton, OnManualSignInClicked);
            Rebind(aboutButton, ShowAbout);
            Rebind(aboutCloseButton, HideAbout);
            Rebind(quitButton, OnQuitClicked);

            // Старую строку с полем логина прячем в коде, не трогая разметку.
            if (devRow != null)
                devRow.style.display = DisplayStyle.None;

            // Unregistering first keeps a repeated Initialize from registering OnKeyDown twice;
            // with NoTrickleDown the panel gets Enter after the event has reached its children.
            panel.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.NoTrickleDown);
            panel.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.NoTrickleDown);

            // The panel starts hidden, with the overlay and manual row closed, until Show is
            // called.
            HideAbout();
            HideManualRow();
            Hide();
        }

        /// <summary>
        /// Returns the panel to an idle state each time it opens: the status is cleared, the
        /// buttons are re-enabled, and the forget-session and Google buttons follow the manager's
        /// current state. With autoSignIn false, the player must click a sign-in button.
        /// </summary>
        public void Show(bool autoSignIn = true)
        {
            if (panel == null)
                return;
            panel.style.display = DisplayStyle.Flex;
            HideAbout();
            HideManualRow();
            MenuScreenKit.SetStatus(statusLabel, "");
            SetBusy(false);
            UpdateSavedSessionUi();
            UpdateGoogleUi();

            // Fire-and-forget, so Show returns before any restore or app sign-in finishes.
            if (autoSignIn)
                _ = TryAutoSignInAsync();
        }

        public void Hide()
        {
            if (panel == null)
                return;
            // Cancelling before hiding signals a pending browser wait to stop rather than go on
            // behind a hidden panel.
            CancelBrowserWait();
            panel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Tries the saved session first and then an itch.io app token. If neither applies, the
        /// screen is left waiting for a click, and the only status shown is the expiry message.
        /// </summary>
        private async Task TryAutoSignInAsync()
        {
            MyNakamaManager nakama = MyNakamaManager.Instance;
            if (nakama == null)
            {
                MenuScreenKit.SetStatus(statusLabel, "Nakama manager is missing in the scene", true);
                Debug.LogError("[Login] MyNakamaManager.Instance == null — войти "
                    + "некуда. Проверьте, что BootstrapScene грузится первой и её "
                    + "менеджер переживает смену сцены.");
                return;
            }

            // Сначала проверяем сохранённую сессию; токен из itch.io App берём
            // только если её восстановить не удалось.
            if (nakama.HasSavedSession)
            {
                // SetBusy brackets the await so no button can start a second sign-in while the
                // restore runs.
                SetBusy(true);
                MenuScreenKit.SetStatus(statusLabel, "Restoring your session...");
                bool restored = await nakama.TryRestoreSessionAsync();
                SetBusy(false);
                if (restored)
                {
                    Finish();
                    return;
                }

                MenuScreenKit.SetStatus(statusLabel, "Your saved sign-in has expired — sign in again.");
                // Re-reads HasSavedSession after the failed restore so the forget button matches
                // the manager's state.
                UpdateSavedSessionUi();
            }

            // Only a valid app token leads to a sign-in; otherwise the method ends quietly.
            ItchToken token = ItchAuth.FromItchApp();
            if (token.IsValid)
                await SignInWithItchTokenAsync(token, "Signing you in through the itch.io app...");
        }

        // ---------------------------------------------------------------
        //  itch.io
        // ---------------------------------------------------------------

        private async void OnItchClicked()
        {
            // While busy, the click never starts a new sign-in. It only cancels, and only when the
            // itch.io button owns the current browser wait, so a Google wait or a connect step
            // already under way is left alone.
            if (connecting)
            {
                // Кнопка во время ожидания работает как отмена.
                if (browserProvider == BrowserProvider.Itch)
                    CancelBrowserWait();
                return;
            }

            MyNakamaManager nakama = MyNakamaManager.Instance;
            if (nakama == null)
            {
                MenuScreenKit.SetStatus(statusLabel, "Nakama manager is missing in the scene", true);
                return;
            }

            // The source is created before SetBusy(true), so SetBusy sees a waiting state and
            // turns this button into Cancel.
            browserWait = new CancellationTokenSource();
            browserProvider = BrowserProvider.Itch;

            SetBusy(true);
            ItchToken token = default;
            Exception failure = null;
            try
            {
                // Progress text from the auth call goes straight to the status label, and the
                // token lets Cancel, Hide or Quit end the wait.
                token = await ItchAuth.SignInWithBrowserAsync(nakama.itchClientId,
                    nakama.itchRedirectPort,
                    status => MenuScreenKit.SetStatus(statusLabel, status),
                    browserWait.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not treated as an error: the status stays neutral and the
                // manual-token row opens as a fallback. The finally block still disposes the
                // source after this return.
                SetBusy(false);
                MenuScreenKit.SetStatus(statusLabel, "Sign-in cancelled. The browser tab can be closed.");
                ShowManualRow();
                return;
            }
            catch (Exception ex)
            {
                // The exception is kept and handled after finally, so the source is disposed
                // before the error is reported.
                failure = ex;
            }
            finally
            {
                DisposeBrowserWait();
            }
            if (failure != null)
            {
                SetBusy(false);
                MenuScreenKit.SetStatus(statusLabel, "itch.io sign-in failed: " + failure.Message, true);
                Debug.LogError($"[Login] вход через itch.io не удался: {failure}");
                ShowManualRow();
                return;
            }

            // By this point browserWait is null, so the SetBusy(true) inside
            // SignInWithItchTokenAsync labels the button "Signing in..." rather than Cancel while
            // the connect runs.
            await SignInWithItchTokenAsync(token, "Signing you in...");
        }

        /// <summary>
        /// Shared last step for app, browser and manual itch.io tokens. It re-checks the manager
        /// and the token, so an invalid token just produces an error status. LoggedIn is reached
        /// only when the connect reported no error and a session exists.
        /// </summary>
        private async Task SignInWithItchTokenAsync(ItchToken token, string status)
        {
            MyNakamaManager nakama = MyNakamaManager.Instance;
            if (nakama == null || !token.IsValid)
            {
                SetBusy(false);
                MenuScreenKit.SetStatus(statusLabel, "No itch.io token to sign in with", true);
                return;
            }

            SetBusy(true);
            MenuScreenKit.SetStatus(statusLabel, status);

            // Итог входа экран показывает сам.
            Exception failure = null;
            // Errors arrive through the callback, which stores them in failure for the checks
            // after the await.
            await nakama.ConnectWithItchAsync(token.Token, null,
                ex => failure = ex);
            SetBusy(false);

            if (failure != null)
            {
                MenuScreenKit.SetStatus(statusLabel, "Sign-in failed: " + failure.Message, true);
                return;
            }
            // A missing session with no reported error still keeps the player out of the menu,
            // because the main menu reads nakama.Session for the player name.
            if (nakama.Session == null)
            {
                MenuScreenKit.SetStatus(statusLabel, "Sign-in failed: no session", true);
                Debug.LogError("[Login] вход завершился без ошибки, но сессии нет — "
                    + "в меню не пускаем.");
                return;
            }

            Finish();
        }

        // ---------------------------------------------------------------
        //  Google
        // ---------------------------------------------------------------

        private async void OnGoogleClicked()
        {
            // Same cancel-only behaviour as the itch.io button, keyed on the Google provider.
            if (connecting)
            {
                if (browserProvider == BrowserProvider.Google)
                    CancelBrowserWait();
                return;
            }

            MyNakamaManager nakama = MyNakamaManager.Instance;
            if (nakama == null)
            {
                MenuScreenKit.SetStatus(statusLabel, "Nakama manager is missing in the scene", true);
                return;
            }
            // The manual row belongs to itch.io, so it is closed for a Google attempt.
            HideManualRow();

            browserWait = new CancellationTokenSource();
            browserProvider = BrowserProvider.Google;

            SetBusy(true);
            GoogleSignIn signIn = default;
            Exception failure = null;
            try
            {
                signIn = await GoogleAuth.SignInWithBrowserAsync(nakama.googleClientId,
                    nakama.googleClientSecret,
                    status => MenuScreenKit.SetStatus(statusLabel, status),
                    browserWait.Token);
            }
            catch (OperationCanceledException)
            {
                // This path is outside any finally, so the source is disposed here. Unlike
                // itch.io, a Google cancel offers no manual fallback.
                DisposeBrowserWait();
                SetBusy(false);
                MenuScreenKit.SetStatus(statusLabel, "Sign-in cancelled. The browser tab can be closed.");
                return;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            // Runs after success and after a non-cancel failure, clearing browserWait before the
            // connect step so SetBusy no longer shows Cancel.
            DisposeBrowserWait();
            if (failure != null)
            {
                SetBusy(false);
                MenuScreenKit.SetStatus(statusLabel, "Google sign-in failed: " + failure.Message, true);
                Debug.LogError($"[Login] вход через Google не удался: {failure}");
                return;
            }

            SetBusy(true);
            MenuScreenKit.SetStatus(statusLabel, "Signing you in...");

            await nakama.ConnectWithGoogleAsync(signIn, null,
                ex => failure = ex);
            SetBusy(false);

            if (failure != null)
            {
                MenuScreenKit.SetStatus(statusLabel, "Sign-in failed: " + failure.Message, true);
                return;
            }
            if (nakama.Session == null)
            {
                MenuScreenKit.SetStatus(statusLabel, "Sign-in failed: no session", true);
                Debug.LogError("[Login] вход через Google завершился без ошибки, но "
                    + "сессии нет — в меню не пускаем.");
                return;
            }

            Finish();
        }

        /// <summary>
        /// Кнопку Google видно только если задан client id.
        /// </summary>
        private void UpdateGoogleUi()
        {
            if (googleButton == null)
                return;
            // A blank or whitespace client id hides the button, and so does a missing manager.
            bool configured = MyNakamaManager.Instance != null
                && !string.IsNullOrWhiteSpace(MyNakamaManager.Instance.googleClientId);
            googleButton.style.display = configured ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ---------------------------------------------------------------
        //  Ручной ввод токена
        // ---------------------------------------------------------------

        private void ToggleManualRow()
        {
            if (manualRow == null)
                return;
            if (manualRow.style.display == DisplayStyle.Flex)
                HideManualRow();
            else
                ShowManualRow();
        }

        private void ShowManualRow()
        {
            if (manualRow != null)
                manualRow.style.display = DisplayStyle.Flex;
        }

        private void HideManualRow()
        {
            if (manualRow != null)
                manualRow.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Opens the itch.io authorize page for copy-paste sign-in. An exception thrown while
        /// opening it is shown in the status line rather than escaping the click handler.
        /// </summary>
        private void OnManualOpenClicked()
        {
            MyNakamaManager nakama = MyNakamaManager.Instance;
            if (nakama == null)
                return;
            try
            {
                ItchAuth.OpenManualAuthorizePage(nakama.itchClientId);
                MenuScreenKit.SetStatus(statusLabel,
                    "Copy the token from the browser page into the field below.");
            }
            catch (Exception ex)
            {
                MenuScreenKit.SetStatus(statusLabel, ex.Message, true);
            }
        }

        /// <summary>
        /// Ignored while busy. The field is cleared after the attempt whether it succeeded or not,
        /// so a wrong token has to be pasted again.
        /// </summary>
        private async void OnManualSignInClicked()
        {
            if (connecting)
                return;

            // The null-conditional passes null when the field is absent, and IsValid on the result
            // decides whether to go on.
            ItchToken token = ItchAuth.FromManualInput(manualTokenField?.value);
            if (!token.IsValid)
            {
                MenuScreenKit.SetStatus(statusLabel, "Paste the token itch.io gave you", true);
                manualTokenField?.Focus();
                return;
            }

            await SignInWithItchTokenAsync(token, "Signing you in...");
            if (manualTokenField != null)
                manualTokenField.value = "";
        }

        /// <summary>
        /// Reachable only when not busy; the forget button's visibility is re-evaluated straight
        /// after.
        /// </summary>
        private void OnForgetSessionClicked()
        {
            MyNakamaManager.Instance?.ForgetSavedSession();
            UpdateSavedSessionUi();
            MenuScreenKit.SetStatus(statusLabel, "Saved sign-in removed.");
        }

        /// <summary>
        /// Кнопку сброса показываем только когда есть что сбрасывать.
        /// </summary>
        private void UpdateSavedSessionUi()
        {
            if (forgetSessionButton == null)
                return;
            bool hasSaved = MyNakamaManager.Instance != null
                && MyNakamaManager.Instance.HasSavedSession;
            forgetSessionButton.style.display = hasSaved ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Clears the status before raising LoggedIn. The panel is not hidden here; subscribers
        /// decide what comes next.
        /// </summary>
        private void Finish()
        {
            MenuScreenKit.SetStatus(statusLabel, "");
            UpdateSavedSessionUi();
            LoggedIn?.Invoke();
        }

        // ---------------------------------------------------------------
        //  Клавиатура и выход
        // ---------------------------------------------------------------

        private void OnKeyDown(KeyDownEvent evt)
        {
            // Only Return and keypad Enter are handled, and every other key passes through
            // untouched.
            if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter)
                return;

            // Enter is handled in order of priority. An open About overlay closes first; otherwise
            // a filled manual row submits its token; otherwise Enter acts like the itch.io button,
            // which includes cancelling an itch.io browser wait.
            if (aboutOverlay != null && aboutOverlay.style.display == DisplayStyle.Flex)
            {
                HideAbout();
                evt.StopPropagation();
                return;
            }

            // Enter при открытом ручном вводе с непустым полем отправляет токен,
            // а не открывает браузер.
            if (manualTokenField != null
                && manualRow != null
                && manualRow.style.display == DisplayStyle.Flex
                && !string.IsNullOrWhiteSpace(manualTokenField.value))
            {
                // Not awaited: the async void handler runs on, and its outcome appears in the
                // status label.
                OnManualSignInClicked();
                evt.StopPropagation();
                return;
            }

            OnItchClicked();
            evt.StopPropagation();
        }

        /// <summary>
        /// Cancels any browser wait before asking MenuScreenKit to quit.
        /// </summary>
        private void OnQuitClicked()
        {
            CancelBrowserWait();
            Debug.Log("[Login] Quit game — выход из игры.");
            MenuScreenKit.RequestQuit(panel, statusLabel);
        }

        /// <summary>
        /// Sets connecting and restyles every sign-in control. Example: during an itch.io browser
        /// wait (busy true, browserWait set, provider Itch), the itch.io button reads "Cancel" and
        /// stays enabled, while Google is disabled with its normal label. In the later connect step
        /// browserWait is null, so itch.io shows "Signing in..." and is disabled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            connecting = busy;
            bool waiting = busy && browserWait != null;
            if (itchButton != null)
            {
                // Во время ожидания в браузере кнопка работает как отмена.
                bool isCancel = waiting && browserProvider == BrowserProvider.Itch;
                itchButton.SetEnabled(!busy || isCancel);
                itchButton.text = isCancel ? "Cancel"
                    : busy ? "Signing in..." : "Sign in with itch.io";
            }
            if (googleButton != null)
            {
                bool isCancel = waiting && browserProvider == BrowserProvider.Google;
                googleButton.SetEnabled(!busy || isCancel);
                googleButton.text = isCancel ? "Cancel" : "Sign in with Google";
            }
            // Пока идёт любой вход, остальные элементы входа заблокированы.
            manualToggleButton?.SetEnabled(!busy);
            manualSignInButton?.SetEnabled(!busy);
            manualOpenButton?.SetEnabled(!busy);
            manualTokenField?.SetEnabled(!busy);
            forgetSessionButton?.SetEnabled(!busy);
            loginButton?.SetEnabled(!busy);
            loginField?.SetEnabled(!busy);
        }

        /// <summary>
        /// Only signals the source; disposal and resetting browserProvider happen in
        /// DisposeBrowserWait, called by the sign-in handler that created it. An already disposed
        /// source is tolerated.
        /// </summary>
        private void CancelBrowserWait()
        {
            if (browserWait == null)
                return;
            try { browserWait.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Resetting browserProvider means a later busy state without a wait never shows a Cancel
        /// button.
        /// </summary>
        private void DisposeBrowserWait()
        {
            browserWait?.Dispose();
            browserWait = null;
            browserProvider = BrowserProvider.None;
        }

        /// <summary>
        /// Снимает прежнюю привязку, прежде чем вешать новую, чтобы при
        /// повторной инициализации обработчик не накапливался.
        /// </summary>
        private static void Rebind(Button button, Action handler)
        {
            if (button == null)
                return;
            // Removing a handler that was never added leaves the event unchanged, so on the first
            // call this line does nothing.
            button.clicked -= handler;
            button.clicked += handler;
        }

        private void ShowAbout()
        {
            if (aboutOverlay != null)
                aboutOverlay.style.display = DisplayStyle.Flex;
        }

        private void HideAbout()
        {
            if (aboutOverlay != null)
                aboutOverlay.style.display = DisplayStyle.None;
        }
    }
}
