/*
 * Creates and owns the match statistics screen on a UIDocument placed under a persistent object.
 * Instance creates the host lazily, and Awake keeps a single host by destroying later duplicates.
 * Open loads the UXML and panel settings from Resources, tears down any screen already open,
 * builds a new UIDocument child and passes its root to the shared MatchStatsScreenController. When
 * that screen asks to close, the host destroys the document and then runs the caller's callback.
 */
using System;
using Assets.Scripts.NakamaDir;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI.MatchStats
{
    /// <summary>
    /// Держит экран статистики матча (Resources "UI/MatchStats") на своём UIDocument,
    /// переживая смену сцен. Пара к UnitSelectScreenHost.
    /// </summary>
    public class MatchStatsScreenHost : MonoBehaviour
    {
        private static MatchStatsScreenHost instance;

        /// <summary>Никогда не null: при первом обращении создаётся сам.</summary>
        public static MatchStatsScreenHost Instance
        {
            get
            {
                // A destroyed host compares equal to null here, so a new one is created in its
                // place.
                if (instance == null)
                {
                    GameObject hostObject = new GameObject("[MatchStatsScreen]");
                    DontDestroyOnLoad(hostObject);
                    instance = hostObject.AddComponent<MatchStatsScreenHost>();
                }
                return instance;
            }
        }

        private void Awake()
        {
            // A duplicate host, such as one placed in a later scene, destroys itself and the first
            // host stays.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        private const string UxmlResourcePath = "UI/MatchStats";
        private const string PanelSettingsResourcePath = "UI/MatchStatsPanelSettings";

        private readonly MatchStatsScreenController screen = new MatchStatsScreenController();
        private UIDocument document;
        private Action closedCallback;

        /// <summary>false — нет ресурсов экрана.</summary>
        public bool Open(string matchId, Action onClosed, MatchStatsResponse snapshot)
        {
            VisualTreeAsset visualTreeAsset = Resources.Load<VisualTreeAsset>(UxmlResourcePath);
            PanelSettings panelSettings = Resources.Load<PanelSettings>(PanelSettingsResourcePath);
            if (visualTreeAsset == null || panelSettings == null)
            {
                Debug.LogError("[MatchStatsScreen] не найдены ресурсы экрана статистики (Resources/UI/MatchStats.uxml, "
                    + "Resources/UI/MatchStatsPanelSettings.asset).");
                return false;
            }

            // Closing first drops the previous document and callback, so only the latest caller is
            // notified on close.
            Close();
            closedCallback = onClosed;
            GameObject hostObject = new GameObject("[MatchStatsDocument]");
            // The object stays inactive while panelSettings and visualTreeAsset are assigned, and
            // is activated afterwards so the document builds with both already set.
            hostObject.SetActive(false);
            hostObject.transform.SetParent(transform, false);
            document = hostObject.AddComponent<UIDocument>();
            document.panelSettings = panelSettings;
            document.visualTreeAsset = visualTreeAsset;
            hostObject.SetActive(true);

            screen.Initialize(document.rootVisualElement);
            screen.CloseRequested -= OnCloseRequested;
            screen.CloseRequested += OnCloseRequested;
            screen.Show(matchId, snapshot);
            return true;
        }

        private void OnCloseRequested()
        {
            // The callback is copied because Close clears closedCallback. It runs after teardown,
            // so a callback that calls Open again starts from a clean state.
            Action callback = closedCallback;
            Close();
            callback?.Invoke();
        }

        private void Close()
        {
            closedCallback = null;
            screen.CloseRequested -= OnCloseRequested;
            // The subscription and callback are cleared even when no document exists.
            if (document == null)
                return;
            screen.Hide();
            Destroy(document.gameObject);
            document = null;
        }
    }
}
