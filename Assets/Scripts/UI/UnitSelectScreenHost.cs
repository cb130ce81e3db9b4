/*
 * Creates and tears down a standalone UI document for the unit-select screen and passes on its
 * results. Open loads the layout and panel settings from Resources and builds a GameObject that
 * survives scene loads, with a UIDocument and, if needed, an EventSystem. It then initializes and
 * shows the shared controller. Each submitted squad is written into this player's entry in the
 * state and redrawn. A confirmed squad closes the host and goes to the callback given to Open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
namespace Assets.Scripts.UI
{
    public class UnitSelectScreenHost
    {
        private const string UxmlResourcePath = "UI/UnitSelect";
        private const string PanelSettingsResourcePath = "UI/UnitSelectPanelSettings";
        private GameObject hostObject;
        private readonly UnitSelectScreenController screen = new UnitSelectScreenController();
        private UnitSelectState state;
        private Action<List<SquadPickItem>> confirmedCallback;
        /// <summary>
        /// Static, so every host shares one flag.
        /// </summary>
        public static bool IsOpen { get; private set; }
        public bool Open(UnitSelectState newState, Action<List<SquadPickItem>> onConfirmed)
        {
            // Opening again replaces the previous host object instead of adding a second one.
            if (IsOpen)
            {
                Close();
            }

            VisualTreeAsset visualTreeAsset = Resources.Load<VisualTreeAsset>(UxmlResourcePath);
            PanelSettings panelSettings = Resources.Load<PanelSettings>(PanelSettingsResourcePath);
            if (visualTreeAsset == null || panelSettings == null)
            {
                Debug.LogError("[UnitSelectScreen] не найдены ресурсы формы выбора состава (Resources/UI/UnitSelect.uxml, " + "Resources/UI/UnitSelectPanelSettings.asset) — экран пропущен.");
                return false;
            }

            state = newState;
            confirmedCallback = onConfirmed;
            hostObject = new GameObject("[UnitSelectScreen]");
            // Kept inactive until the panel settings and layout are set, then activated before
            // Initialize reads rootVisualElement.
            hostObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(hostObject);
            UIDocument document = hostObject.AddComponent<UIDocument>();
            document.panelSettings = panelSettings;
            document.visualTreeAsset = visualTreeAsset;
            EnsureEventSystem();
            hostObject.SetActive(true);
            screen.Initialize(document.rootVisualElement);
            // The controller instance is reused across opens, so the handler is removed before it
            // is added to avoid a double subscription.
            screen.SelectionSubmitted -= OnSelectionSubmitted;
            screen.SelectionSubmitted += OnSelectionSubmitted;
            screen.ResetSelection();
            screen.Show(state);
            IsOpen = true;
            return true;
        }

        public void Close()
        {
            // Destroying the host also removes any EventSystem that EnsureEventSystem created
            // under it.
            IsOpen = false;
            screen.SelectionSubmitted -= OnSelectionSubmitted;
            screen.Hide();
            if (hostObject != null)
            {
                UnityEngine.Object.Destroy(hostObject);
                hostObject = null;
            }
        }

        public void Refresh()
        {
            if (IsOpen)
            {
                // Redraws from the same state object given to Open, so changes made to that object
                // show up here.
                screen.Apply(state);
            }
        }

        private void EnsureEventSystem()
        {
            if (EventSystem.current == null)
            {
                GameObject eventSystemObject = new GameObject("[UnitSelectEventSystem]");
                // Parented to the host, so Close destroys it along with the screen.
                eventSystemObject.transform.SetParent(hostObject.transform, worldPositionStays: false);
                eventSystemObject.AddComponent<EventSystem>();
                eventSystemObject.AddComponent<StandaloneInputModule>();
            }
        }

        private void OnSelectionSubmitted(List<SquadPickItem> units, bool confirmed)
        {
            if (state != null)
            {
                UnitSelectPlayerView me = state.FindMe();
                if (me != null)
                {
                    // The entry takes the submitted list itself. Ready follows confirmed, so an
                    // unconfirmed edit clears it.
                    me.Units = units;
                    me.Ready = confirmed;
                }

                screen.Apply(state);
            }

            if (!confirmed)
            {
                return;
            }

            // Read into a local before Close, so an Open called from inside the callback can
            // replace confirmedCallback without affecting this call.
            Action<List<SquadPickItem>> callback = confirmedCallback;
            Close();
            callback?.Invoke(units);
        }
    }
}
