/*
 * Runs the menu side of the client outside a match: sign-in, the main menu screens, the lobby
 * browser, the lobby room, squad selection and the handoff to the game server. OnEnable looks up
 * the widgets, wires the screen controllers, and then switches between them through ShowPanel.
 * Every lobby call to MyNakamaManager returns a LobbyInfo snapshot, and ApplyLobbyToUI rebuilds
 * currentLobby and the room widgets from it rather than patching them. Pushed LobbyUpdated events
 * go through HandleLobbyState, which moves the player from the room to squad selection, then the
 * loading overlay, then ConnectToGameServer once the status is server_ready. The suppressUiEvents
 * flag, pendingUnitsPerPlayer and the spawnOptions cache keyed by map id stop programmatic widget
 * writes from echoing back to the server.
 */
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System;
using Assets.Scripts;
using Assets.Scripts.NakamaDir;
using Assets.Scripts.Maps;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;
using Color = UnityEngine.Color;

/// <summary>
/// Lives for as long as its GameObject is enabled. OnEnable subscribes to the screen controllers
/// and the lobby events, and OnDisable detaches from the singletons (MyNakamaManager,
/// ClientManager, NetworkManager) that outlive this component.
/// </summary>
public class LobbyMenuController : MonoBehaviour
{
    /// <summary>
    /// Optional in the inspector; OnEnable falls back to GetComponent&lt;UIDocument&gt;() and stops
    /// with an error log if neither gives a document.
    /// </summary>
    [SerializeField]
    private UIDocument uiDocument;

    /// <summary>
    /// Last lobby snapshot applied, or null outside a lobby. Leaving, closing, sign-out and backing
    /// out of loading all reset it together with isLobbyLeader.
    /// </summary>
    private LobbyInfo currentLobby;
    /// <summary>
    /// Recomputed on every ApplyLobbyToUI as creator_user_id == session UserId; it gates every
    /// host-only control and server call.
    /// </summary>
    private bool isLobbyLeader;

    // Карта и точки спавна, из которой считаются списки и ограничения лобби.
    // До полной загрузки карты берётся приближение из метаданных лобби; после
    // загрузки FetchSpawnOptionsCoroutine заменяет его настоящими данными.
    private MapSpawnOptions spawnOptions = new MapSpawnOptions();
    /// <summary>
    /// Map id that spawnOptions was built for; EnsureSpawnOptions compares it to decide whether the
    /// cached options still apply.
    /// </summary>
    private string spawnOptionsMapId;
    /// <summary>
    /// Map id for which a metadata fetch has already been started. It isn't cleared when the fetch
    /// fails, so each map id is fetched at most once per component lifetime.
    /// </summary>
    private string spawnOptionsFetchedMapId;

    // Value of UnitsPerPlayerSlider we've already pushed to the server. Lobby
    // snapshots don't persist the field on every Nakama module version, and
    // pulling it back would make the slider fight the host.
    private int pendingUnitsPerPlayer;
    /// <summary>
    /// Makes the missing-field warning in ApplyUnitsPerPlayerToUI fire at most once; nothing resets
    /// it.
    /// </summary>
    private bool unitsPerPlayerEchoWarned;

    // Set while ApplyLobbyToUI rewrites the widget values: programmatic value
    // changes must not be mistaken for the host's edits (they would loop back
    // into the server and overwrite pending, not-yet-applied choices).
    private bool suppressUiEvents;

    // Панели
    private VisualElement roomsListPanel;
    /// <summary>
    /// Together with roomsListPanel, these are the three panels ShowPanel toggles directly; the
    /// screens below manage their own elements.
    /// </summary>
    private VisualElement lobbyRoomPanel;
    private VisualElement mapSelectPanel;
    /// <summary>
    /// Each screen controller gets Initialize(root) in OnEnable and is hidden by every ShowPanel
    /// call; its events route back into the Show* methods here.
    /// </summary>
    private readonly LoginScreenController loginController = new LoginScreenController();
    private readonly MainMenuScreenController mainMenuController = new MainMenuScreenController();
    private readonly HangarScreenController hangarController = new HangarScreenController();
    private readonly ShopScreenController shopController = new ShopScreenController();
    private readonly WorkshopScreenController workshopController = new WorkshopScreenController();
    private readonly MatchHistoryScreenController matchHistoryController = new MatchHistoryScreenController();
    // Выбор отряда живёт отдельной панелью поверх «Комната»: каталог и гараж
    // пользователя тяжёлые, перерисовывать их на каждый LobbyInfo не стоит.
    private readonly UnitSelectScreenController unitSelectController = new UnitSelectScreenController();
    // Loading screen between pressing Start and the battlefield actually
    // appearing: covers the lobby handoff, the game-server connection and the
    // first battle snapshot (which is when the squad is replaced server-side).
    private readonly MatchLoadingOverlay matchLoading = new MatchLoadingOverlay();
    /// <summary>
    /// Main-menu chat and lobby chat are separate instances; ShowPanel hides both, and ShowMainMenu
    /// or ShowLobbyRoom shows the one it needs.
    /// </summary>
    private readonly ChatPanelView mainMenuChat = new ChatPanelView();
    private readonly ChatPanelView lobbyChat = new ChatPanelView();
    /// <summary>
    /// Hidden directly by HideUnitSelect in addition to unitSelectController.Hide(); it stays null
    /// if the layout has no element with that name.
    /// </summary>
    private VisualElement unitSelectPanel;
    /// <summary>
    /// Cached results of LoadSquadSourcesAsync for the current lobby; garage stays null in casual
    /// matches and when the server disables the hangar.
    /// </summary>
    private UnitCatalogResponse unitCatalog;
    private InventoryResponse garage;
    /// <summary>
    /// Message shown in the squad picker: a mode notice, a server-side note, or the text of the
    /// last exception; it is cleared after a successful pick or load.
    /// </summary>
    private string squadNotice = "";
    /// <summary>
    /// Guards ConnectToGameServer against starting a second connection when several server_ready
    /// snapshots arrive. Creating, joining and backing out of the loading screen reset it to false.
    /// </summary>
    private bool connectingToGameServer;

    // Кнопки
    private Button createLobbyButton;
    private Button leaveLobbyButton;
    private Button backToRoomsButton;

    // Выбор карты
    private Button selectTestMapButton;
    private Button selectKidsRoomMapButton;

    // Информация о выбранной карте (в панели комнаты)
    private Label selectedMapNameLabel;
    private Label mapInfoLabel;

    // Список комнат
    private ScrollView roomsListScrollView;
    private Label roomsStatusLabel;
    private Label roomsSummaryLabel;

    // Выбор карты
    private Label mapSelectStatusLabel;

    // Комната
    private Label lobbyStatusLabel;
    private Label lobbySubtitleLabel;
    private ScrollView playersScrollView;
    private RadioButtonGroup visibilityGroup;
    private Toggle fogOfWarToggle;
    private IntegerField turnTimeoutField;
    private SliderInt unitsPerPlayerSlider;
    private Label unitsPerPlayerHintLabel;
    private RadioButtonGroup matchModeGroup;
    private Label matchModeHintLabel;
    private DropdownField myColorDropdown;
    private DropdownField mySpawnDropdown;
    private Button readyButton;
    private Button startGameButton;
    private Label slotsHintLabel;
    private Label startHintLabel;

    /// <summary>
    /// Parallel to SlotKindByIndex: the label at index i sends the server kind at the same index,
    /// so both arrays must keep the same order and length.
    /// </summary>
    private static readonly List<string> SlotKindChoices = new List<string> { "Open", "Closed", "AI Player" };
    private static readonly string[] SlotKindByIndex = { "open", "closed", "ai" };

    // Value order of the match-mode selector (index == RadioButtonGroup value).
    private static readonly string[] MatchModeByIndex = { "standard", "casual" };

    /// <summary>
    /// Widgets queried here without a null check (the create, leave, back, ready and map buttons,
    /// and the settings fields) are dereferenced right away, so the layout must contain elements
    /// with those names. The rest are optional and checked wherever they are used.
    /// </summary>
    private void OnEnable()
    {
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }

        if (uiDocument == null)
        {
            Debug.LogError("UIDocument not found on this GameObject");
            return;
        }

        // All lookups below are by element name in this document; Q returns null when a name is
        // absent.
        VisualElement root = uiDocument.rootVisualElement;

        roomsListPanel = root.Q<VisualElement>("RoomsListPanel");
        lobbyRoomPanel = root.Q<VisualElement>("LobbyRoomPanel");
        mapSelectPanel = root.Q<VisualElement>("MapSelectPanel");
        unitSelectPanel = root.Q<VisualElement>("UnitSelectPanel");
        // Each Initialize receives the same root, so every controller finds its own elements
        // inside this one document.
        unitSelectController.Initialize(root);
        unitSelectController.UnitPicked += OnUnitPicked;
        matchLoading.Initialize(root);
        matchLoading.BackRequested += OnMatchLoadingBackRequested;
        loginController.Initialize(root);
        loginController.LoggedIn += OnLoggedIn;
        mainMenuController.Initialize(root);
        mainMenuController.HangarRequested += ShowHangar;
        mainMenuController.ShopRequested += ShowShop;
        mainMenuController.WorkshopRequested += ShowWorkshop;
        mainMenuController.BattlefieldRequested += ShowRoomsList;
        mainMenuController.MatchHistoryRequested += ShowMatchHistory;
        mainMenuController.SignOutRequested += OnSignOutRequested;
        matchHistoryController.Initialize(root);
        matchHistoryController.BackRequested += ShowMainMenu;
        hangarController.Initialize(root);
        hangarController.BackRequested += ShowMainMenu;
        hangarController.WorkshopRequested += ShowWorkshopWithUnit;
        shopController.Initialize(root);
        shopController.BackRequested += ShowMainMenu;
        workshopController.Initialize(root);
        workshopController.BackRequested += ShowMainMenu;
        workshopController.HangarRequested += ShowHangar;

        // Main menu chat and lobby chat are separate panels.
        var mainMenuChatRoot = root.Q<VisualElement>("MainMenuChat");
        // A missing chat element just leaves that chat uninitialised. Show and Hide are still
        // called on it later.
        if (mainMenuChatRoot != null)
        {
            mainMenuChat.Initialize(mainMenuChatRoot, ChatPanelMode.MainMenu, false);
        }
        var lobbyChatRoot = root.Q<VisualElement>("LobbyRoomChat");
        if (lobbyChatRoot != null)
        {
            lobbyChat.Initialize(lobbyChatRoot, ChatPanelMode.Lobby, false);
        }

        var backToMenuButton = root.Q<Button>("BackToMenuButton");
        if (backToMenuButton != null)
        {
            backToMenuButton.clicked += ShowMainMenu;
        }

        // Кнопки — общие для всех панелей
        createLobbyButton = root.Q<Button>("CreateLobbyButton");
        leaveLobbyButton = root.Q<Button>("LeaveLobbyButton");
        backToRoomsButton = root.Q<Button>("BackToRoomsButton");

        selectTestMapButton = root.Q<Button>("SelectTestMapButton");
        selectKidsRoomMapButton = root.Q<Button>("SelectKidsRoomMapButton");

        selectedMapNameLabel = root.Q<Label>("SelectedMapNameLabel");
        mapInfoLabel = root.Q<Label>("MapInfoLabel");

        roomsListScrollView = root.Q<ScrollView>("RoomsScroll");
        roomsStatusLabel = root.Q<Label>("RoomsStatusLabel");

        roomsSummaryLabel = root.Q<Label>("RoomsSummaryLabel");
        mapSelectStatusLabel = root.Q<Label>("MapSelectStatusLabel");

        lobbyStatusLabel = root.Q<Label>("LobbyStatusLabel");
        lobbySubtitleLabel = root.Q<Label>("LobbySubtitleLabel");

        // These handlers are added on every OnEnable and are not removed in OnDisable.
        createLobbyButton.clicked += OnCreateLobbyClicked;

        leaveLobbyButton.clicked += OnLeaveLobbyClicked;

        backToRoomsButton.clicked += ShowRoomsList;

        var refreshButton = root.Q<Button>("RefreshButton");
        if (refreshButton != null)
            refreshButton.clicked += () => RefreshRoomsListAsync();

        playersScrollView = root.Q<ScrollView>("PlayersScroll");
        visibilityGroup = root.Q<RadioButtonGroup>("VisibilityGroup");
        fogOfWarToggle = root.Q<Toggle>("FogOfWarToggle");
        turnTimeoutField = root.Q<IntegerField>("TurnTimeoutField");
        unitsPerPlayerSlider = root.Q<SliderInt>("UnitsPerPlayerSlider");
        unitsPerPlayerHintLabel = root.Q<Label>("UnitsPerPlayerHintLabel");
        matchModeGroup = root.Q<RadioButtonGroup>("MatchModeGroup");
        matchModeHintLabel = root.Q<Label>("MatchModeHintLabel");
        readyButton = root.Q<Button>("ReadyButton");

        // These callbacks fire on programmatic writes as well. OnLobbySettingsChanged returns
        // early while suppressUiEvents is set, so ApplyLobbyToUI does not resend the values it
        // writes.
        visibilityGroup.RegisterValueChangedCallback(_ => OnLobbySettingsChanged());
        fogOfWarToggle.RegisterValueChangedCallback(_ => OnLobbySettingsChanged());
        turnTimeoutField.RegisterValueChangedCallback(_ => OnLobbySettingsChanged());
        if (matchModeGroup != null)
        {
            matchModeGroup.RegisterValueChangedCallback(evt =>
            {
                // The hint is updated before the suppress check inside OnLobbySettingsChanged, so
                // it tracks the radio value even during a refresh.
                UpdateMatchModeHint(IndexToMatchMode(evt.newValue));
                OnLobbySettingsChanged();
            });
        }
        if (unitsPerPlayerSlider != null)
        {
            unitsPerPlayerSlider.RegisterValueChangedCallback(evt =>
            {
                // Checked here, before pendingUnitsPerPlayer is written, so a clamped value
                // written by ApplyUnitsPerPlayerToUI can't replace the host's last choice.
                if (suppressUiEvents)
                {
                    return;
                }
                pendingUnitsPerPlayer = evt.newValue;
                OnLobbySettingsChanged();
            });
        }
        readyButton.clicked += OnReadyClicked;
        slotsHintLabel = root.Q<Label>("SlotsHintLabel");
        startHintLabel = root.Q<Label>("StartHintLabel");

        // Lobby events are subscribed again on create and join; SubscribeToLobbyEvents removes the
        // handlers before adding them, so repeated calls never double them.
        SubscribeToLobbyEvents();

        selectTestMapButton.clicked += () =>
        {
            // The first argument is the map id sent to CreateLobbyAsync.
            SelectMapAndOpenLobby(
                "TestMap01",
                "Small tactical map for 2 players. Balanced capture points and short match duration.");
        };

        selectKidsRoomMapButton.clicked += () =>
        {
            SelectMapAndOpenLobby(
                "kidsroom1",
                "Map for 2 players.");
        };

        startGameButton = root.Q<Button>("StartGameButton");
        if (startGameButton != null)
        {
            startGameButton.clicked += OnStartMatchClicked;
        }

        // The Nakama session lives in MyNakamaManager.Instance. OnEnable can run
        // again after the scene reloads, so an active session brings us back to
        // the main menu instead of the login screen.
        if (HasNakamaSession())
        {
            // The session is read from the shared singleton, so a scene reload with an active
            // session skips the login screen.
            ShowMainMenu();
        }
        else
        {
            // A fresh start allows automatic sign-in; sign-out passes false instead.
            ShowLogin(true);
        }
    }

    private void OnDisable()
    {
        // MyNakamaManager outlives this component, so handlers left attached would run on a
        // disabled menu.
        if (MyNakamaManager.Instance != null)
        {
            MyNakamaManager.Instance.LobbyUpdated -= OnLobbyUpdated;
            MyNakamaManager.Instance.LobbyClosed -= OnLobbyClosed;
        }

        loginController.LoggedIn -= OnLoggedIn;
        unitSelectController.UnitPicked -= OnUnitPicked;
        matchLoading.BackRequested -= OnMatchLoadingBackRequested;
        matchLoading.Hide();
        // Also drops any half-finished game-server connection handlers if the menu is disabled
        // during loading.
        UnsubscribeFromGameServerConnection();

        mainMenuController.HangarRequested -= ShowHangar;
        mainMenuController.ShopRequested -= ShowShop;
        mainMenuController.WorkshopRequested -= ShowWorkshop;
        mainMenuController.BattlefieldRequested -= ShowRoomsList;
        mainMenuController.MatchHistoryRequested -= ShowMatchHistory;
        mainMenuController.SignOutRequested -= OnSignOutRequested;
        matchHistoryController.BackRequested -= ShowMainMenu;
        matchHistoryController.Hide();
        hangarController.BackRequested -= ShowMainMenu;
        hangarController.WorkshopRequested -= ShowWorkshopWithUnit;
        shopController.BackRequested -= ShowMainMenu;
        workshopController.BackRequested -= ShowMainMenu;
        workshopController.HangarRequested -= ShowHangar;
        workshopController.Hide();
        mainMenuChat.Hide();
        lobbyChat.Hide();
    }

    /// <summary>
    /// Hides every controller screen, the squad picker, the loading overlay and both chats, then
    /// shows target among the three lobby panels. Passing null hides all three, which the Show*
    /// methods do before showing a controller-owned screen.
    /// </summary>
    private void ShowPanel(VisualElement target)
    {
        loginController.Hide();
        mainMenuController.Hide();
        hangarController.Hide();
        shopController.Hide();
        workshopController.Hide();
        matchHistoryController.Hide();
        HideUnitSelect();
        matchLoading.Hide();
        mainMenuChat.Hide();
        lobbyChat.Hide();
        // Reference comparison: only the panel passed in gets Flex, and each of the others gets
        // None.
        roomsListPanel.style.display = (roomsListPanel == target) ? DisplayStyle.Flex : DisplayStyle.None;
        mapSelectPanel.style.display = (mapSelectPanel == target) ? DisplayStyle.Flex : DisplayStyle.None;
        lobbyRoomPanel.style.display = (lobbyRoomPanel == target) ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private static bool HasNakamaSession()
    {
        // Both the singleton and its Session must exist; a manager without a session counts as
        // signed out.
        return MyNakamaManager.Instance != null && MyNakamaManager.Instance.Session != null;
    }

    private void ShowLogin(bool autoSignIn = true)
    {
        // Passing null clears every panel before the login screen is shown.
        ShowPanel(null);
        loginController.Show(autoSignIn);
    }

    /// <summary>
    /// async void, so the lobby state is cleared only after SignOutAsync finishes. An exception
    /// from it propagates out of the handler and skips the reset.
    /// </summary>
    private async void OnSignOutRequested()
    {
        if (MyNakamaManager.Instance != null)
        {
            await MyNakamaManager.Instance.SignOutAsync();
        }
        currentLobby = null;
        isLobbyLeader = false;
        // Passes false for autoSignIn, unlike the startup path in OnEnable.
        ShowLogin(false);
    }

    private void OnLoggedIn()
    {
        ShowMainMenu();
    }

    private void ShowMainMenu()
    {
        ShowPanel(null);
        mainMenuController.Show();
        mainMenuChat.Show();
    }

    private void ShowHangar()
    {
        ShowPanel(null);
        hangarController.Show();
    }

    private void ShowShop()
    {
        ShowPanel(null);
        shopController.Show();
    }

    private void ShowWorkshop()
    {
        ShowPanel(null);
        // null means the workshop opens without a preselected unit; ShowWorkshopWithUnit passes
        // the id raised by the hangar.
        workshopController.Show(null);
    }

    private void ShowWorkshopWithUnit(string globalUnitId)
    {
        ShowPanel(null);
        workshopController.Show(globalUnitId);
    }

    private void ShowMatchHistory()
    {
        ShowPanel(null);
        matchHistoryController.Show();
    }

    private void ShowRoomsList()
    {
        ShowPanel(roomsListPanel);
        // Each visit reloads the list; the Task isn't awaited and handles its own errors.
        RefreshRoomsListAsync();
    }

    private void ShowMapSelect()
    {
        ShowPanel(mapSelectPanel);
        // Clears any error left by an earlier failed lobby creation.
        MenuScreenKit.SetStatus(mapSelectStatusLabel, "", false);
    }

    private void ShowLobbyRoom()
    {
        ShowPanel(lobbyRoomPanel);
        MenuScreenKit.SetStatus(lobbyStatusLabel, "", false);
        lobbyChat.Show();
        // The lobby chat opens on the match room each time the room panel is shown.
        lobbyChat.SelectRoom(ChatRoomKind.Match);
    }

    // ------------------------------------------------------------------
    //  Выбор отряда
    //  Панель живёт отдельно и открывается, когда сервер объявил «разложение»
    //  лобби: хост начал матч, и теперь каждый игрок выбирает свой отряд.
    // ------------------------------------------------------------------
    private void ShowUnitSelect()
    {
        if (currentLobby == null)
        {
            return;
        }
        // Runs before building the state so UnitsPerPlayer and the side names come from this
        // lobby's map.
        EnsureSpawnOptions(currentLobby.map_info);
        ShowPanel(null);
        // The first render uses whatever catalogue and garage are cached, possibly from an earlier
        // lobby or still null; LoadSquadSourcesAsync replaces them and refreshes.
        unitSelectController.Show(BuildUnitSelectState(currentLobby));
        LoadSquadSourcesAsync();
    }

    private void HideUnitSelect()
    {
        unitSelectController.Hide();
        if (unitSelectPanel != null)
        {
            unitSelectPanel.style.display = DisplayStyle.None;
        }
    }

    /// <summary>
    /// The catalogue is loaded first because the casual check and inventory_enabled both depend on
    /// it. The garage is fetched only for a standard match with the hangar enabled. Any exception
    /// becomes the notice, and the final RefreshUnitSelect runs on both the success and the failure
    /// path.
    /// </summary>
    private async Task LoadSquadSourcesAsync()
    {
        try
        {
            // currentLobby?.lobby_id passes null when the player has already left the lobby.
            unitCatalog = await MyNakamaManager.Instance.GetUnitCatalogAsync(currentLobby?.lobby_id);
            if (IsCasualMatch())
            {
                // Casual battles take the squad straight from the catalogue,
                // so the garage isn't needed.
                garage = null;
                squadNotice = "Casual match: any units from the catalogue, repeats allowed. Nothing is awarded for this match.";
                RefreshUnitSelect();
                return;
            }
            // A null catalogue does not take this branch; the garage is still requested.
            if (unitCatalog != null && !unitCatalog.inventory_enabled)
            {
                squadNotice = "The hangar is disabled on the server — Nakama picks the squad.";
                RefreshUnitSelect();
                return;
            }
            garage = await MyNakamaManager.Instance.GetInventoryAsync();
            squadNotice = "";
        }
        catch (Exception ex)
        {
            squadNotice = ex.Message;
            Debug.LogError(ex);
        }
        RefreshUnitSelect();
    }

    // Повторная перерисовка существующих строк (статус, кто уже выбрал)
    // без пересборки пула — он дорогой.
    private void RefreshUnitSelect()
    {
        if (currentLobby != null && unitSelectController.IsVisible)
        {
            unitSelectController.Apply(BuildUnitSelectState(currentLobby));
        }
    }

    // Общая развилка состояний лобби для пути через Nakama (и создатель, и
    // игрок, вошедший по списку): выбор отряда, загрузка и подключение к
    // игровому серверу разбираются в одном месте.
    private void HandleLobbyState(LobbyInfo lobby)
    {
        if (lobby == null)
        {
            return;
        }

        if (lobby.status == "server_ready")
        {
            currentLobby = lobby; // отряд и чат команды — из этого снимка лобби
            ConnectToGameServer(lobby);
            return;
        }

        ApplyLobbyToUI(lobby);

        if (lobby.status == "unit_select")
        {
            // The first unit_select snapshot builds the picker and loads sources; later ones only
            // repaint the existing rows.
            if (!unitSelectController.IsVisible)
            {
                ShowUnitSelect();
            }
            else
            {
                RefreshUnitSelect();
            }
            return;
        }

        if (lobby.status == "starting")
        {
            if (unitSelectController.IsVisible)
            {
                RefreshUnitSelect();
            }
            // The picker stays as it is underneath while the overlay reports server startup.
            matchLoading.Show("Starting the game server…");
            return;
        }

        if (unitSelectController.IsVisible)
        {
            // ShowLobbyRoom goes through ShowPanel, which also hides the picker.
            ShowLobbyRoom();
        }
        matchLoading.Hide();
    }

    /// <summary>
    /// Requires a live session, because MyPlayerId is read from it. Casual matches build the pool
    /// from the catalogue alone, and standard matches build it from the garage matched against the
    /// catalogue; either source may still be null here.
    /// </summary>
    private UnitSelectState BuildUnitSelectState(LobbyInfo lobby)
    {
        UnitSelectState state = new UnitSelectState
        {
            Title = lobby.map_info != null ? lobby.map_info.MapName : "",
            UnitsPerPlayer = CurrentUnitsPerPlayer(),
            MyPlayerId = MyNakamaManager.Instance.Session.UserId,
            ShowLeaveButton = false,
            ShowConfirmButton = false,
            PicksAreFinal = true,
            DeadlineUnix = lobby.unit_select_deadline,
            Pool = IsCasualMatch()
                ? UnitSelectCatalog.BuildCatalogPool(unitCatalog)
                : UnitSelectCatalog.BuildGaragePool(garage, unitCatalog),
            Notice = squadNotice
        };

        if (lobby.players != null)
        {
            foreach (LobbyPlayer player in lobby.players)
            {
                // Side is the spawn point as text for the current map, so it changes once real
                // spawn options arrive.
                state.Players.Add(new UnitSelectPlayerView
                {
                    PlayerId = player.user_id,
                    Name = player.username,
                    Color = player.color,
                    Side = SpawnPointToText(player.spawn_point),
                    IsMe = player.user_id == state.MyPlayerId,
                    IsAi = player.is_ai,
                    // AI seats always count as ready.
                    Ready = player.ready || player.is_ai,
                    Units = UnitSelectCatalog.FromLobbyUnits(player.units)
                });
            }
        }

        return state;
    }

    // Server-assigned squad of the player signed into this client, or null
    // when the lobby payload doesn't carry an entry for them.
    private LobbyPlayer MyLobbyPlayer()
    {
        // Each null guard returns null rather than throwing, so callers treat not found and no
        // data alike.
        if (currentLobby == null || currentLobby.players == null || MyNakamaManager.Instance.Session == null)
        {
            return null;
        }
        string userId = MyNakamaManager.Instance.Session.UserId;
        foreach (LobbyPlayer lobbyPlayer in currentLobby.players)
        {
            if (lobbyPlayer.user_id == userId)
            {
                return lobbyPlayer;
            }
        }
        return null;
    }

    // Server-assigned squad of the signed-in player.
    private LobbyUnit[] MyLobbyUnits()
    {
        LobbyPlayer player = MyLobbyPlayer();
        // An empty array rather than null, so ClientSquadSelection.SetFromLobby always receives an
        // array.
        return player != null && player.units != null ? player.units : new LobbyUnit[0];
    }

    // Whether the lobby will run a casual match (no awards, catalogue squads).
    private bool IsCasualMatch()
    {
        // The mode is taken in this order: the server's lobby.match_mode, then the catalogue's
        // match_mode, then EffectiveMatchMode. For example, a lobby with one player, host setting
        // standard and no mode from the server or the catalogue counts as casual.
        if (currentLobby != null && !string.IsNullOrEmpty(currentLobby.match_mode))
        {
            return LobbyMatchMode.IsCasual(currentLobby.match_mode);
        }
        if (unitCatalog != null && !string.IsNullOrEmpty(unitCatalog.match_mode))
        {
            return LobbyMatchMode.IsCasual(unitCatalog.match_mode);
        }
        return LobbyMatchMode.IsCasual(EffectiveMatchMode(currentLobby));
    }

    // Units per player currently chosen in the lobby UI: server value when
    // present, otherwise what we sent last, clamped to what the map supports
    // so picker rows and hints read consistently.
    private int CurrentUnitsPerPlayer()
    {
        // A non-positive server value means the field is missing; the host's last sent value fills
        // in, and the result is passed through spawnOptions.ClampUnits. For example, server 0 and
        // pending 3 become ClampUnits(3).
        int value = currentLobby != null && currentLobby.settings != null ? currentLobby.settings.units_per_player : 0;
        if (value <= 0 && pendingUnitsPerPlayer > 0)
        {
            value = pendingUnitsPerPlayer;
        }
        return spawnOptions.ClampUnits(value);
    }

    // ------------------------------------------------------------------
    //  Обработчики кнопок
    // ------------------------------------------------------------------

    private void OnCreateLobbyClicked()
    {
        // Only opens map selection; the lobby is created after a map button is pressed.
        ShowMapSelect();
    }

    private void SubscribeToLobbyEvents()
    {
        if (MyNakamaManager.Instance == null)
        {
            return;
        }
        // Removing before adding makes this idempotent: calling it from OnEnable, create and join
        // still leaves exactly one handler of each.
        MyNakamaManager.Instance.LobbyUpdated -= OnLobbyUpdated;
        MyNakamaManager.Instance.LobbyClosed -= OnLobbyClosed;
        MyNakamaManager.Instance.LobbyUpdated += OnLobbyUpdated;
        MyNakamaManager.Instance.LobbyClosed += OnLobbyClosed;
    }

    /// <summary>
    /// async void: every exception is caught and shown in the map-select status label. The mapInfo
    /// text is not sent to the server.
    /// </summary>
    private async void SelectMapAndOpenLobby(string mapName, string mapInfo)
    {
        try
        {
            MenuScreenKit.SetStatus(mapSelectStatusLabel, "Creating lobby on " + mapName + "...", false);
            SubscribeToLobbyEvents();
            // Reset so a flag left from an earlier match can't block ConnectToGameServer for the
            // new lobby.
            connectingToGameServer = false;

            LobbyInfo lobby = await MyNakamaManager.Instance.CreateLobbyAsync(mapName);
            MenuScreenKit.SetStatus(mapSelectStatusLabel, "", false);
            // The returned snapshot is applied directly instead of waiting for a LobbyUpdated
            // push.
            ApplyLobbyToUI(lobby);
            ShowLobbyRoom();
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
            MenuScreenKit.SetStatus(mapSelectStatusLabel, ex.Message, true);
        }
    }

    private async void OnLeaveLobbyClicked()
    {
        try
        {
            // Unsubscribing comes first. Once currentLobby is null, OnLobbyUpdated no longer
            // filters by lobby id, so a late update would pull the player back into a room. The
            // handlers return on the next create or join.
            MyNakamaManager.Instance.LobbyUpdated -= OnLobbyUpdated;
            MyNakamaManager.Instance.LobbyClosed -= OnLobbyClosed;
            await MyNakamaManager.Instance.LeaveLobbyAsync();
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
        }
        finally
        {
            // finally runs even if LeaveLobbyAsync throws, so the client always returns to the
            // room list with no lobby state left.
            currentLobby = null;
            isLobbyLeader = false;
            pendingUnitsPerPlayer = 0;
            ShowRoomsList();
        }
    }

    private async Task RefreshRoomsListAsync()
    {
        // The list is cleared before the request, so a failed load leaves it empty with only the
        // error status.
        roomsListScrollView.Clear();
        MenuScreenKit.SetStatus(roomsStatusLabel, "Loading rooms...", false);
        SetRoomsSummary(null);

        try
        {
            // Each returned lobby gets one row; null and an empty array both show the same
            // empty-state label.
            LobbyInfo[] lobbies = await MyNakamaManager.Instance.ListLobbiesAsync();

            if (lobbies == null || lobbies.Length == 0)
            {
                Label empty = new Label("No lobbies are waiting for players. Create your own to start a match.");
                empty.AddToClassList("mm-empty");
                roomsListScrollView.Add(empty);
                MenuScreenKit.SetStatus(roomsStatusLabel, "", false);
                SetRoomsSummary(0);
                return;
            }

            foreach (LobbyInfo lobby in lobbies)
            {
                roomsListScrollView.Add(BuildRoomRow(lobby));
            }

            MenuScreenKit.SetStatus(roomsStatusLabel, "", false);
            SetRoomsSummary(lobbies.Length);
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
            MenuScreenKit.SetStatus(roomsStatusLabel, "Failed to load rooms", true);
        }
    }

    /// <summary>
    /// null means loading, and the three wordings cover zero, one and many lobbies.
    /// </summary>
    private void SetRoomsSummary(int? count)
    {
        if (roomsSummaryLabel == null)
        {
            return;
        }
        if (count == null)
        {
            roomsSummaryLabel.text = "Loading lobbies...";
        }
        else if (count == 0)
        {
            roomsSummaryLabel.text = "No lobbies waiting for players";
        }
        else if (count == 1)
        {
            roomsSummaryLabel.text = "1 lobby waiting for players";
        }
        else
        {
            roomsSummaryLabel.text = string.Format("{0} lobbies waiting for players", count);
        }
    }

    private VisualElement BuildRoomRow(LobbyInfo lobby)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("mm-room");

        VisualElement info = new VisualElement();
        info.AddToClassList("mm-room-info");

        string mapName = lobby.map_info != null ? lobby.map_info.MapName : "Unknown map";
        // A missing map_info gives 0, which turns off the seat limit below.
        int maxPlayers = lobby.map_info != null ? lobby.map_info.MaxPlayers : 0;
        // Seats that still accept humans: hosts may close some of them for an
        // unfilled map size, and such a lobby will never start with more.
        int joinableSlots = maxPlayers > 0 ? Mathf.Max(lobby.players_count, maxPlayers - LobbySlotLayout.CountClosed(lobby)) : 0;
        bool isFull = joinableSlots > 0 && lobby.players_count >= joinableSlots;

        Label nameLabel = new Label(mapName);
        nameLabel.AddToClassList("mm-room-name");

        Label hostLabel = new Label(lobby.ai_count > 0
            ? string.Format("Host: {0}  ·  {1} AI", lobby.creator_username, lobby.ai_count)
            : "Host: " + lobby.creator_username);
        hostLabel.AddToClassList("mm-room-text");

        info.Add(nameLabel);
        info.Add(hostLabel);

        Label playersLabel = new Label(joinableSlots > 0
            ? string.Format("{0} / {1}", lobby.players_count, joinableSlots)
            : lobby.players_count.ToString());
        playersLabel.AddToClassList("mm-room-players");
        if (isFull)
        {
            playersLabel.AddToClassList("mm-room-players--full");
        }

        Button joinButton = new Button();
        joinButton.text = isFull ? "Full" : "Join";
        joinButton.AddToClassList("mm-btn");
        joinButton.AddToClassList("mm-btn--primary");
        joinButton.AddToClassList("mm-btn--small");
        joinButton.SetEnabled(!isFull);
        // The id is copied to a local so the click handler captures only this string.
        string lobbyId = lobby.lobby_id;
        joinButton.clicked += () => JoinLobby(lobbyId);

        row.Add(info);
        row.Add(playersLabel);
        row.Add(joinButton);

        return row;
    }

    private async void JoinLobby(string lobbyId)
    {
        try
        {
            MenuScreenKit.SetStatus(roomsStatusLabel, "Joining lobby...", false);
            SubscribeToLobbyEvents();
            // Reset for the same reason as in SelectMapAndOpenLobby.
            connectingToGameServer = false;

            LobbyInfo lobby = await MyNakamaManager.Instance.JoinLobbyAsync(lobbyId);
            ApplyLobbyToUI(lobby);
            ShowLobbyRoom();
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
            // A generic message is shown here, unlike the creation path, which shows ex.Message.
            MenuScreenKit.SetStatus(roomsStatusLabel, "Failed to join lobby", true);
        }
    }

    /// <summary>
    /// Stores the snapshot, works out leadership and this player's ready flag, and sets up spawn
    /// options so the slider range fits the map. It then writes every widget while suppressUiEvents
    /// is set, rebuilds the slot rows and refreshes the hints. Every server reply and most error
    /// paths come back through here.
    /// </summary>
    private void ApplyLobbyToUI(LobbyInfo lobby)
    {
        if (lobby == null)
        {
            return;
        }

        currentLobby = lobby;

        // Needs a live session; a snapshot that arrives after sign-out would throw here.
        string myUserId = MyNakamaManager.Instance.Session.UserId;
        isLobbyLeader = lobby.creator_user_id == myUserId;

        bool myReady = false;
        if (lobby.players != null)
        {
            foreach (LobbyPlayer p in lobby.players)
            {
                if (p.user_id == myUserId)
                {
                    myReady = p.ready;
                    break;
                }
            }
        }

        EnsureSpawnOptions(lobby.map_info);

        suppressUiEvents = true;

        selectedMapNameLabel.text = lobby.map_info != null ? lobby.map_info.MapName : "";
        mapInfoLabel.text = lobby.map_info != null ? lobby.map_info.Description : "";
        UpdateLobbySubtitle(lobby);

        // Controls are enabled before their values are written. The lines after the writes then
        // restrict them to a host who is not ready yet.
        visibilityGroup.SetEnabled(true);
        fogOfWarToggle.SetEnabled(true);
        turnTimeoutField.SetEnabled(true);
        if (matchModeGroup != null)
        {
            matchModeGroup.SetEnabled(true);
        }

        // With no settings object the widgets keep their previous values.
        if (lobby.settings != null)
        {
            visibilityGroup.value = lobby.settings.visibility;
            fogOfWarToggle.value = lobby.settings.fog_of_war;
            turnTimeoutField.value = lobby.settings.turn_timeout;
        }

        ApplyUnitsPerPlayerToUI(lobby);
        ApplyMatchModeToUI(lobby);

        // A host who has pressed Ready can no longer change settings; everyone else only sees
        // them.
        visibilityGroup.SetEnabled(isLobbyLeader && !myReady);
        fogOfWarToggle.SetEnabled(isLobbyLeader && !myReady);
        turnTimeoutField.SetEnabled(isLobbyLeader && !myReady);
        if (unitsPerPlayerSlider != null)
        {
            unitsPerPlayerSlider.SetEnabled(isLobbyLeader && !myReady);
        }
        if (matchModeGroup != null)
        {
            matchModeGroup.SetEnabled(isLobbyLeader && !myReady);
        }

        readyButton.text = myReady ? "Not Ready" : "Ready";
        readyButton.EnableInClassList("mm-btn--ready", myReady);

        // Rebuilding the rows also replaces myColorDropdown and mySpawnDropdown.
        List<LobbySlotView> slots = LobbySlotLayout.Build(lobby);
        RenderSlots(lobby, slots);

        // An empty or missing player list counts as not ready. AI seats count as ready whatever
        // their flag says.
        bool allReady = true;
        if (lobby.players == null || lobby.players.Length == 0)
        {
            allReady = false;
        }
        else
        {
            foreach (LobbyPlayer p in lobby.players)
            {
                if (!p.ready && !p.is_ai)
                {
                    allReady = false;
                    break;
                }
            }
        }

        UpdateSlotsHint(lobby, slots);

        if (startGameButton != null)
        {
            startGameButton.text = allReady ? "Start Match" : "Waiting players...";
            // Start needs the host, the lobby status lobby, and every human ready. Other players
            // never see the button.
            bool canStart = isLobbyLeader && lobby.status == "lobby" && allReady;
            startGameButton.style.display = isLobbyLeader ? DisplayStyle.Flex : DisplayStyle.None;
            startGameButton.SetEnabled(canStart);
        }

        UpdateStartHint(lobby, slots);

        // Cleared only at the end, after every widget write and row rebuild has finished.
        suppressUiEvents = false;
    }

    private void EnsureSpawnOptions(MapMetaDto mapInfo)
    {
        if (mapInfo == null)
        {
            return;
        }

        // MapName stands in for the id when MapId is blank, so both keys must stay stable for the
        // same map.
        string mapId = !string.IsNullOrWhiteSpace(mapInfo.MapId) ? mapInfo.MapId : mapInfo.MapName;
        // Real data for this map is already cached, so nothing is rebuilt or fetched.
        if (spawnOptionsMapId == mapId && spawnOptions.FromMapDefinition)
        {
            // Already resolved exactly — don't throw real data away.
            return;
        }

        if (spawnOptionsMapId != mapId)
        {
            // Different map — start from the lobby's metadata and drop the
            // units choice made for the previous map.
            spawnOptions = MapSpawnOptions.FromMeta(mapInfo);
            spawnOptionsMapId = mapId;
            // Resetting pending means a units count chosen for the previous map doesn't carry over
            // through CurrentUnitsPerPlayer.
            pendingUnitsPerPlayer = 0;
        }

        // Starts at most one fetch per map id, even when metadata-based options arrive with each
        // snapshot.
        if (!spawnOptions.FromMapDefinition && spawnOptionsFetchedMapId != mapId)
        {
            spawnOptionsFetchedMapId = mapId;
            StartCoroutine(FetchSpawnOptionsCoroutine(mapId));
        }
    }

    // While the full definition isn't here, the spawn options are only an
    // approximation. Pull the map metadata once so spawn names and the
    // units-per-player range match the real map.
    private IEnumerator FetchSpawnOptionsCoroutine(string mapId)
    {
        if (string.IsNullOrWhiteSpace(mapId) || ServerSettings.Instance == null)
        {
            yield break;
        }

        yield return ExternalMapLoader.LoadMapMetaCoroutine(
            ServerSettings.Instance.mapUrl,
            mapId,
            ServerSettings.Instance.mapBuildTarget,
            delegate (MapMetaDto meta)
            {
                // Drops a late reply for a map the client has since moved away from, so it can't
                // overwrite the current map's options.
                if (spawnOptionsMapId != mapId)
                {
                    return;
                }
                spawnOptions = MapSpawnOptions.FromMeta(meta);
                if (currentLobby != null)
                {
                    // Reapplying the current snapshot updates the slider range, the spawn
                    // dropdowns and the picker's side names with the fetched data.
                    ApplyLobbyToUI(currentLobby);
                    RefreshUnitSelect();
                }
            },
            delegate (Exception ex)
            {
                // Failure only logs. The estimated options stay in place, and
                // spawnOptionsFetchedMapId keeps the fetch from being retried.
                Debug.LogWarning("[LobbyMenu] не удалось получить точки спавна карты '" + mapId + "': " + ex.Message
                                 + ". Имена команд будут подставлены как Spawn 1..N.");
            });
    }

    private void ApplyUnitsPerPlayerToUI(LobbyInfo lobby)
    {
        if (unitsPerPlayerSlider == null)
        {
            return;
        }

        int minUnits = spawnOptions.MinUnits;
        int maxUnits = spawnOptions.MaxUnitsPerPlayer;
        // The range is set before the value, so the value is judged against this map's bounds and
        // not the previous map's.
        unitsPerPlayerSlider.lowValue = minUnits;
        unitsPerPlayerSlider.highValue = maxUnits;

        int value = lobby.settings != null ? lobby.settings.units_per_player : 0;
        // Same fallback as CurrentUnitsPerPlayer: a missing server value is replaced by the host's
        // last choice.
        if (value <= 0 && pendingUnitsPerPlayer > 0)
        {
            value = pendingUnitsPerPlayer;
            if (isLobbyLeader && !unitsPerPlayerEchoWarned)
            {
                // The lobby payload doesn't carry the field, so the host's
                // chosen value may not reach the game server. Warn once.
                unitsPerPlayerEchoWarned = true;
                Debug.LogWarning("[LobbyMenu] лобби не вернуло settings.units_per_player — Nakama-модуль ещё не сохраняет это поле, выбор хоста до сервера не доедет.");
            }
        }
        // This write happens under suppressUiEvents, so the slider callback doesn't store the
        // clamped value as a new choice.
        unitsPerPlayerSlider.value = spawnOptions.ClampUnits(value);

        if (unitsPerPlayerHintLabel != null)
        {
            // For example, min 2 and max 4 show "Available: 2–4". When min equals max, the Fixed
            // wording is shown instead.
            unitsPerPlayerHintLabel.text = maxUnits > minUnits
                ? string.Format("Available: {0}–{1} (limited by the smallest spawn point)", minUnits, maxUnits)
                : string.Format("Fixed: {0} (spawn point capacity)", maxUnits);
        }
    }

    // ------------------------------------------------------------------
    //  Match mode
    // ------------------------------------------------------------------

    private static string IndexToMatchMode(int index)
    {
        // A value outside the array, such as -1 when no radio button is selected, becomes
        // standard.
        if (index < 0 || index >= MatchModeByIndex.Length)
        {
            return "standard";
        }
        return MatchModeByIndex[index];
    }

    private static int MatchModeToIndex(string mode)
    {
        // The mode is normalised before the lookup; unknown modes map to index 0, which is
        // standard.
        int index = Array.IndexOf(MatchModeByIndex, LobbyMatchMode.Normalize(mode));
        return index >= 0 ? index : 0;
    }

    // Host's pick as stored in lobby settings.
    private static string ChosenMatchMode(LobbyInfo lobby)
    {
        // A null lobby or settings passes null to Normalize.
        return LobbyMatchMode.Normalize(lobby != null && lobby.settings != null ? lobby.settings.match_mode : null);
    }

    // What will actually be applied at match start. lobby.match_mode wins once
    // the server reports it; until then the host's pick stands, unless there
    // are fewer than two players.
    private static string EffectiveMatchMode(LobbyInfo lobby)
    {
        if (lobby == null)
        {
            // A null lobby gives standard, the same default as IndexToMatchMode.
            return "standard";
        }
        if (!string.IsNullOrEmpty(lobby.match_mode))
        {
            return LobbyMatchMode.Normalize(lobby.match_mode);
        }
        int players = lobby.players != null ? lobby.players.Length : 0;
        return players < 2 ? "casual" : ChosenMatchMode(lobby);
    }

    private void ApplyMatchModeToUI(LobbyInfo lobby)
    {
        // The radio group shows the host's stored choice, not EffectiveMatchMode; the casual
        // override for a lone host is explained by UpdateStartHint instead.
        string mode = ChosenMatchMode(lobby);
        if (matchModeGroup != null)
        {
            matchModeGroup.value = MatchModeToIndex(mode);
        }
        UpdateMatchModeHint(mode);
    }

    private void UpdateMatchModeHint(string mode)
    {
        if (matchModeHintLabel == null)
        {
            return;
        }
        // Only IsCasual decides the text, so every non-casual mode shows the standard wording.
        matchModeHintLabel.text = LobbyMatchMode.IsCasual(mode)
            ? "Casual: squads are built from the unit catalogue — any types, repeats allowed, all machines intact. The match awards nothing: no credits, no wear, no experience."
            : "Standard: you field the machines from your hangar. The match pays credits and counts: wear, experience and one battle towards every repair.";
    }

    private void UpdateLobbySubtitle(LobbyInfo lobby)
    {
        if (lobbySubtitleLabel == null)
        {
            return;
        }
        string mapName = lobby.map_info != null ? lobby.map_info.MapName : "";
        int maxPlayers = lobby.map_info != null ? lobby.map_info.MaxPlayers : 0;
        // Counts the entries in lobby.players, AI included, so the subtitle can differ from
        // players_count in the room list. For example, two entries on a 4-player map give "Seats:
        // 2/4".
        int playerCount = lobby.players != null ? lobby.players.Length : 0;
        string players = maxPlayers > 0
            ? string.Format("Seats: {0}/{1}", playerCount, maxPlayers)
            : string.Format("Players: {0}", playerCount);
        lobbySubtitleLabel.text = mapName + "  ·  Host: " + lobby.creator_username + "  ·  " + players;
    }

    // ------------------------------------------------------------------
    //  Рендеринг списка слотов
    // ------------------------------------------------------------------

    private void RenderSlots(LobbyInfo lobby, List<LobbySlotView> slots)
    {
        // Rows are rebuilt from scratch. Clearing the dropdown references means OnReadyClicked
        // falls back to the snapshot values when this player has no row.
        playersScrollView.Clear();
        myColorDropdown = null;
        mySpawnDropdown = null;

        if (slots == null || slots.Count == 0)
        {
            return;
        }

        string myUserId = MyNakamaManager.Instance.Session.UserId;
        // Slot editing is open only to the host while the status is still lobby.
        bool hostEditsSlots = isLobbyLeader && lobby.status == "lobby";

        foreach (LobbySlotView slot in slots)
        {
            // Every slot gets a row with the same column classes, so the columns line up whether a
            // row shows dropdowns, labels or placeholders.
            playersScrollView.Add(BuildSlotRow(slot, myUserId, hostEditsSlots));
        }
    }

    private VisualElement BuildSlotRow(LobbySlotView slot, string myUserId, bool hostEditsSlots)
    {
        LobbyPlayer player = slot.Player;
        bool isMe = player != null && player.user_id == myUserId;
        // Seats taken by humans keep their kind; the host edits the rest.
        bool hostControlsSlot = hostEditsSlots && slot.Kind != "human";

        VisualElement row = new VisualElement();
        row.AddToClassList("mm-player-row");
        if (isMe)
        {
            row.AddToClassList("mm-player-row--me");
        }
        else if (!slot.IsOccupied)
        {
            row.AddToClassList("mm-player-row--empty");
        }
        if (slot.IsClosed)
        {
            row.AddToClassList("mm-player-row--closed");
        }

        // Номер слота
        Label slotNumber = new Label(slot.Slot.ToString());
        slotNumber.AddToClassList("mm-slot-number");
        slotNumber.AddToClassList("mm-col-slot");

        row.Add(slotNumber);

        // Игрок (имя + тип слота)
        row.Add(BuildSlotPlayerCell(slot, hostControlsSlot));

        // The AI branch comes before isMe, and player is assumed non-null whenever slot.IsAi is
        // set.
        if (slot.IsAi && hostEditsSlots)
        {
            string aiUserId = player.user_id;

            DropdownField colorDropdown = BuildColorDropdown(player.color);
            colorDropdown.AddToClassList("mm-col-color");

            DropdownField spawnDropdown = BuildSpawnDropdown(player.spawn_point);
            spawnDropdown.AddToClassList("mm-col-spawn");

            // Each callback reads the other dropdown's current value, so a single change sends
            // both color and spawn for that AI seat.
            colorDropdown.RegisterValueChangedCallback(evt =>
            {
                if (!suppressUiEvents)
                {
                    UpdateAiPlayerSettingsAsync(aiUserId, evt.newValue, TextToSpawnPoint(spawnDropdown.value));
                }
            });
            spawnDropdown.RegisterValueChangedCallback(evt =>
            {
                if (!suppressUiEvents)
                {
                    UpdateAiPlayerSettingsAsync(aiUserId, colorDropdown.value, TextToSpawnPoint(evt.newValue));
                }
            });

            row.Add(colorDropdown);
            row.Add(spawnDropdown);
        }
        else if (isMe)
        {
            DropdownField colorDropdown = BuildColorDropdown(player.color);
            colorDropdown.AddToClassList("mm-col-color");
            // Once this player is ready, color and spawn are locked until they unready.
            colorDropdown.SetEnabled(!player.ready);

            DropdownField spawnDropdown = BuildSpawnDropdown(player.spawn_point);
            spawnDropdown.AddToClassList("mm-col-spawn");
            spawnDropdown.SetEnabled(!player.ready);

            myColorDropdown = colorDropdown;
            mySpawnDropdown = spawnDropdown;

            colorDropdown.RegisterValueChangedCallback(evt =>
            {
                if (!suppressUiEvents)
                {
                    // player.ready comes from the snapshot at build time, so a change resends the
                    // current ready flag unchanged.
                    UpdateMyPlayerSettingsAsync(evt.newValue, TextToSpawnPoint(spawnDropdown.value), player.ready);
                }
            });
            spawnDropdown.RegisterValueChangedCallback(evt =>
            {
                if (!suppressUiEvents)
                {
                    UpdateMyPlayerSettingsAsync(colorDropdown.value, TextToSpawnPoint(evt.newValue), player.ready);
                }
            });

            row.Add(colorDropdown);
            row.Add(spawnDropdown);
        }
        else if (slot.IsOccupied)
        {
            // An empty color shows as Red, the same default BuildColorDropdown uses.
            Label colorLabel = new Label(string.IsNullOrEmpty(player.color) ? "Red" : player.color);
            colorLabel.AddToClassList("mm-player-value");
            colorLabel.AddToClassList("mm-col-color");

            Label spawnLabel = new Label(SpawnPointToText(player.spawn_point));
            spawnLabel.AddToClassList("mm-player-value");
            spawnLabel.AddToClassList("mm-col-spawn");

            row.Add(colorLabel);
            row.Add(spawnLabel);
        }
        else
        {
            row.Add(BuildSlotPlaceholder("mm-col-color"));
            row.Add(BuildSlotPlaceholder("mm-col-spawn"));
        }

        if (slot.IsOccupied)
        {
            // AI seats always show the ready mark, the same rule used for allReady and for the
            // picker.
            bool ready = player.ready || player.is_ai;
            Label readyIcon = new Label(ready ? "✓" : "○");
            readyIcon.AddToClassList("mm-ready-icon");
            readyIcon.AddToClassList("mm-col-ready");
            readyIcon.AddToClassList(ready ? "mm-ready-icon--ready" : "mm-ready-icon--not-ready");
            row.Add(readyIcon);
        }
        else
        {
            row.Add(BuildSlotPlaceholder("mm-col-ready"));
        }

        return row;
    }

    private VisualElement BuildSlotPlayerCell(LobbySlotView slot, bool hostControlsSlot)
    {
        VisualElement cell = new VisualElement();
        cell.AddToClassList("mm-col-player");

        if (slot.IsOccupied)
        {
            VisualElement dot = new VisualElement();
            dot.AddToClassList("mm-player-dot");
            // The dot color goes from the color name through the palette id; how unknown names map
            // is up to PlayerColorPalette.
            dot.style.backgroundColor = PlayerColorPalette.GetUnityColor(PlayerColorPalette.NameToId(slot.Player.color));
            cell.Add(dot);
        }

        if (hostControlsSlot)
        {
            cell.Add(BuildSlotKindDropdown(slot));
        }

        if (slot.IsOccupied)
        {
            // AI names get an " (AI)" suffix and their own class; when the kind dropdown sits next
            // to the name, the compact class narrows it.
            Label nameLabel = new Label(slot.IsAi ? slot.Player.username + " (AI)" : slot.Player.username);
            nameLabel.AddToClassList("mm-player-name");
            if (slot.IsAi)
            {
                nameLabel.AddToClassList("mm-player-name--ai");
            }
            if (hostControlsSlot)
            {
                nameLabel.AddToClassList("mm-player-name--compact");
            }
            cell.Add(nameLabel);
        }
        else if (!hostControlsSlot)
        {
            // An empty seat the host can't edit shows its state as text; for the host, the kind
            // dropdown takes its place.
            Label stateLabel = new Label(slot.IsClosed ? "Closed" : "Open");
            stateLabel.AddToClassList("mm-slot-state");
            cell.Add(stateLabel);
        }

        return cell;
    }

    private static Label BuildSlotPlaceholder(string columnClass)
    {
        Label label = new Label("—");
        label.AddToClassList("mm-player-value");
        label.AddToClassList("mm-slot-placeholder");
        label.AddToClassList(columnClass);
        return label;
    }

    private DropdownField BuildColorDropdown(string currentColor)
    {
        var choices = new List<string>(PlayerColorPalette.Names);
        // An empty current color shows as Red, matching the read-only label.
        string initial = string.IsNullOrEmpty(currentColor) ? "Red" : currentColor;
        DropdownField dropdown = new DropdownField(choices, initial);
        dropdown.AddToClassList("mm-select");
        return dropdown;
    }

    private DropdownField BuildSpawnDropdown(int currentSpawnPoint)
    {
        var choices = spawnOptions.BuildChoices();
        // The spawn is looked up by its display text; if the text isn't among the choices, the
        // first choice is selected.
        int selectedIndex = Mathf.Max(0, choices.IndexOf(SpawnPointToText(currentSpawnPoint)));
        DropdownField dropdown = new DropdownField(choices, selectedIndex);
        dropdown.AddToClassList("mm-select");
        return dropdown;
    }

    private DropdownField BuildSlotKindDropdown(LobbySlotView slot)
    {
        // A kind not in SlotKindByIndex gives -1, which becomes index 0, shown as Open.
        int kindIndex = Array.IndexOf(SlotKindByIndex, slot.Kind);
        DropdownField dropdown = new DropdownField(new List<string>(SlotKindChoices), Mathf.Max(0, kindIndex));
        dropdown.AddToClassList("mm-select");
        dropdown.AddToClassList("mm-slot-kind");

        int slotNumber = slot.Slot;
        dropdown.RegisterValueChangedCallback(evt =>
        {
            if (suppressUiEvents)
            {
                return;
            }
            // The label is mapped back to its index in SlotKindChoices, and the same index picks
            // the server kind.
            int selected = SlotKindChoices.IndexOf(evt.newValue);
            if (selected >= 0)
            {
                SetSlotKindAsync(slotNumber, SlotKindByIndex[selected]);
            }
        });

        return dropdown;
    }

    private async Task SetSlotKindAsync(int slot, string kind)
    {
        // Non-hosts and slot numbers of zero or less are ignored.
        if (!isLobbyLeader || slot <= 0)
        {
            return;
        }
        try
        {
            LobbyInfo lobby = await MyNakamaManager.Instance.SetLobbySlotAsync(slot, kind);
            ApplyLobbyToUI(lobby);
        }
        catch (Exception ex)
        {
            MenuScreenKit.SetStatus(lobbyStatusLabel, ex.Message, true);
            Debug.LogError(ex);
            if (currentLobby != null)
            {
                // On failure the last good snapshot is reapplied, so the dropdown snaps back to
                // the server's kind.
                ApplyLobbyToUI(currentLobby);
            }
        }
    }

    private void UpdateSlotsHint(LobbyInfo lobby, List<LobbySlotView> slots)
    {
        if (slotsHintLabel == null)
        {
            return;
        }

        // For example, 4 seats with 2 filled and 1 closed gives "Seats: 2/4  ·  closed: 1". The
        // host also sees whether a seat is still open.
        int totalSeats = slots != null ? slots.Count : 0;
        int filled = LobbySlotLayout.CountFilled(slots);
        int closed = 0;
        if (slots != null)
        {
            foreach (LobbySlotView slot in slots)
            {
                if (slot.IsClosed)
                {
                    closed++;
                }
            }
        }

        string hint = totalSeats > 0
            ? string.Format("Seats: {0}/{1}", filled, totalSeats)
            : string.Format("Players: {0}", filled);
        if (closed > 0)
        {
            hint += string.Format("  ·  closed: {0}", closed);
        }
        // This advice is only relevant to the host while slots can still be edited.
        if (isLobbyLeader && lobby.status == "lobby")
        {
            hint += LobbySlotLayout.HasOpenSlot(slots)
                ? "  ·  switch a free seat to AI Player or Closed"
                : "  ·  no open seats left for players";
        }

        slotsHintLabel.text = hint;
    }

    // Why the host can't start yet (or that it will be a casual match), so a
    // disabled "Waiting players..." button isn't left unexplained.
    private void UpdateStartHint(LobbyInfo lobby, List<LobbySlotView> slots)
    {
        if (startHintLabel == null)
        {
            return;
        }
        // The fewer-than-two check counts filled seats, AI included, so adding an AI seat removes
        // this hint.
        bool casual = isLobbyLeader && lobby.status == "lobby" && LobbySlotLayout.CountFilled(slots) < 2;

        string hint = "";
        if (casual)
        {
            // The no-opponent notice takes priority over the plain casual-mode notice.
            hint = "No opponent: the match will run as casual whatever the mode says — any units, no credits and no wear. Switch a free seat to AI Player to play for real.";
        }
        else if (isLobbyLeader && lobby.status == "lobby" && LobbyMatchMode.IsCasual(ChosenMatchMode(lobby)))
        {
            hint = "Casual match: squads come from the catalogue and nothing is awarded afterwards.";
        }

        startHintLabel.text = hint;
        // The label is hidden when there is nothing to say, so it takes no space in the layout.
        startHintLabel.style.display = string.IsNullOrEmpty(hint) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private async Task UpdateAiPlayerSettingsAsync(string aiUserId, string color, int spawnPoint)
    {
        // The AI seat is the last argument, and ready is always sent as true for it; an empty id
        // is ignored.
        if (!isLobbyLeader || string.IsNullOrEmpty(aiUserId))
        {
            return;
        }

        try
        {
            LobbyInfo lobby = await MyNakamaManager.Instance.UpdatePlayerSettingsAsync(color, spawnPoint, true, aiUserId);
            ApplyLobbyToUI(lobby);
        }
        catch (Exception ex)
        {
            MenuScreenKit.SetStatus(lobbyStatusLabel, ex.Message, true);
            Debug.LogError(ex);
            if (currentLobby != null)
            {
                ApplyLobbyToUI(currentLobby);
            }
        }
    }

    /// <summary>
    /// Reads every settings widget and sends them all in one call, so changing any one of them
    /// resends the full set. Only the host sends, and never during a programmatic refresh.
    /// </summary>
    private async void OnLobbySettingsChanged()
    {
        if (suppressUiEvents)
        {
            return;
        }

        if (!isLobbyLeader)
        {
            return;
        }

        try
        {
            int unitsPerPlayer = unitsPerPlayerSlider != null
                ? spawnOptions.ClampUnits(unitsPerPlayerSlider.value)
                : 0;
            // Stored before the await, so ApplyUnitsPerPlayerToUI can fall back to it if the reply
            // omits units_per_player.
            pendingUnitsPerPlayer = unitsPerPlayer;

            LobbyInfo updatedLobby = await MyNakamaManager.Instance.UpdateLobbySettingsAsync(
                visibilityGroup.value,
                fogOfWarToggle.value,
                turnTimeoutField.value,
                unitsPerPlayer,
                matchModeGroup != null ? IndexToMatchMode(matchModeGroup.value) : "standard");

            ApplyLobbyToUI(updatedLobby);
        }
        catch (Exception ex)
        {
            MenuScreenKit.SetStatus(lobbyStatusLabel, ex.Message, true);
            Debug.LogError(ex);
            if (currentLobby != null)
            {
                // On failure the last snapshot is reapplied, so the widgets show the server's
                // settings again.
                ApplyLobbyToUI(currentLobby);
            }
        }
    }

    private async Task UpdateMyPlayerSettingsAsync(string color, int spawnPoint, bool ready)
    {
        try
        {
            // An empty target id updates the signed-in player; UpdateAiPlayerSettingsAsync passes
            // an AI seat id in its place.
            LobbyInfo updatedLobby = await MyNakamaManager.Instance.UpdatePlayerSettingsAsync(color, spawnPoint, ready, "");
            ApplyLobbyToUI(updatedLobby);
        }
        catch (Exception ex)
        {
            // Failure is only logged; the dropdown keeps the unsent value until the next snapshot
            // arrives.
            Debug.LogError(ex);
        }
    }

    // ------------------------------------------------------------------
    //  События лобби
    // ------------------------------------------------------------------

    private void OnLobbyUpdated(LobbyInfo lobby)
    {
        Debug.Log("Lobby updated: " + lobby.lobby_id);

        // Updates for other lobbies are ignored only while a lobby is held; with currentLobby
        // null, any lobby's update is accepted.
        if (currentLobby != null && lobby.lobby_id != currentLobby.lobby_id)
        {
            return;
        }

        HandleLobbyState(lobby);
    }

    private void ConnectToGameServer(LobbyInfo lobby)
    {
        // A repeated server_ready snapshot returns here until the flag is reset by create, join or
        // backing out of loading.
        if (connectingToGameServer)
        {
            return;
        }

        // A bad address leaves connectingToGameServer false and shows the error on the overlay,
        // where the player can go back.
        if (lobby.server == null)
        {
            Debug.LogError("[LobbyMenu] server_ready received but lobby.server is null");
            matchLoading.ShowError("The lobby did not send the game server address.");
            return;
        }

        int gamePort = lobby.server.port;
        if (string.IsNullOrEmpty(lobby.server.host) || gamePort <= 0)
        {
            Debug.LogError(string.Format("[LobbyMenu] Invalid server address: {0}:{1}", lobby.server.host, gamePort));
            matchLoading.ShowError(string.Format("Invalid game server address: {0}:{1}", lobby.server.host, gamePort));
            return;
        }

        connectingToGameServer = true;

        // Loading screen until the battlefield appears after the first
        // snapshot — the squad is replaced server-side when the battle starts.
        matchLoading.Show("Connecting to the game server…");

        // Reads currentLobby, which HandleLobbyState set to this snapshot just before the call.
        ClientSquadSelection.SetFromLobby(MyLobbyUnits());
        // From here the game server drives the match, so later lobby snapshots no longer reach
        // this menu.
        MyNakamaManager.Instance.LobbyUpdated -= OnLobbyUpdated;
        MyNakamaManager.Instance.LobbyClosed -= OnLobbyClosed;

        var session = MyNakamaManager.Instance.Session;
        ClientManager.InfoAboutMe.Name = session.Username;
        ClientManager.InfoAboutMe.PlayerGlobalId = session.UserId;
        LobbyPlayer me = MyLobbyPlayer();
        // The team chat target comes from this player's own entry, or is an empty string if the
        // snapshot doesn't contain one.
        ClientManager.Instance.SetLobbyContext(
            lobby.lobby_id,
            lobby.chat_target,
            me != null ? me.team_chat_target : "");

        ClientManager.Instance.OnGameServerConnected += OnGameServerConnectedFromLobby;

        // A connection the server refuses would otherwise wait behind this
        // screen forever.
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnGameServerDisconnectedWhileLoading;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnGameServerDisconnectedWhileLoading;

        // null is passed as the third argument.
        ClientManager.Instance.ConnectToGameServer(lobby.server.host, (ushort)gamePort, null);
    }

    private void OnGameServerConnectedFromLobby()
    {
        // One-shot: the handler removes itself and hands over to LobbyStartedAction for the next
        // step.
        ClientManager.Instance.OnGameServerConnected -= OnGameServerConnectedFromLobby;
        ClientManager.Instance.LobbyStartedAction += OnGameLobbyStarted;
        matchLoading.Show("Connected. Waiting for other players and loading the map…");
        Debug.Log("[LobbyMenu] Connected to game server, waiting for lobby start");
    }

    private void OnGameServerDisconnectedWhileLoading(ulong clientId)
    {
        NetworkManager manager = NetworkManager.Singleton;
        // Only a disconnect of this client counts; other clients' disconnects are ignored.
        if (manager == null || clientId != manager.LocalClientId)
        {
            return;
        }

        UnsubscribeFromGameServerConnection();
        // The server's DisconnectReason is appended when it has one.
        string reason = manager.DisconnectReason;
        matchLoading.ShowError(string.IsNullOrEmpty(reason)
            ? "Could not connect to the game server."
            : "Could not connect to the game server: " + reason);
    }

    private void UnsubscribeFromGameServerConnection()
    {
        // Can be called at any point: removing a handler that was never added does nothing, and
        // missing singletons are skipped.
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnGameServerDisconnectedWhileLoading;
        }
        if (ClientManager.Instance != null)
        {
            ClientManager.Instance.OnGameServerConnected -= OnGameServerConnectedFromLobby;
            ClientManager.Instance.LobbyStartedAction -= OnGameLobbyStarted;
        }
    }

    private async void OnMatchLoadingBackRequested()
    {
        // Detaches the connection handlers first, so a late connect or disconnect can't redraw the
        // overlay after the player has gone.
        UnsubscribeFromGameServerConnection();
        connectingToGameServer = false;

        // Get the lobby out of the "starting" state instead of leaving the
        // other participants waiting for a connection that will never come.
        try
        {
            // Leaving is attempted only while a lobby is held; a failure is logged as a warning
            // and the local state is reset anyway.
            if (MyNakamaManager.Instance != null && currentLobby != null)
            {
                await MyNakamaManager.Instance.LeaveLobbyAsync();
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[LobbyMenu] Leave lobby after failed start: " + ex.Message);
        }

        currentLobby = null;
        isLobbyLeader = false;
        pendingUnitsPerPlayer = 0;
        ShowMainMenu();
    }

    private void OnGameLobbyStarted()
    {
        // One-shot as well: the handler removes itself after logging.
        ClientManager.Instance.LobbyStartedAction -= OnGameLobbyStarted;
        Debug.Log("[LobbyMenu] Game lobby started");
    }

    // ------------------------------------------------------------------
    //  Conflict check before Ready
    // ------------------------------------------------------------------
    //
    // A color or spawn point already taken by a ready player blocks Ready;
    // Random picks are exempt. The conflicting field shakes and is outlined
    // for a moment so the player sees what to change.
    private void ShakeAndHighlight(VisualElement element)
    {
        element.AddToClassList("mm-field--conflict");
        // Seven offsets at 55 ms intervals take about 385 ms; the last offset, 0, brings the
        // element back to rest.
        float[] offsets = { -7f, 6f, -5f, 4f, -3f, 2f, 0f };
        int step = 0;
        element.schedule.Execute(() =>
        {
            element.style.translate = new StyleTranslate(new Translate(offsets[step], 0f));
            step++;
        }).Every(55).Until(() => step >= offsets.Length);
        // Separate from the shake, the outline class stays for 2000 ms, and then both the class
        // and the offset are cleared.
        element.schedule.Execute(() =>
        {
            element.RemoveFromClassList("mm-field--conflict");
            element.style.translate = new StyleTranslate(new Translate(0f, 0f));
        }).StartingIn(2000);
    }

    private string SpawnPointToText(int spawnPoint)
    {
        // The text comes from the current spawnOptions, so labels change when real map data
        // replaces the estimate.
        return spawnOptions.SpawnPointToText(spawnPoint);
    }

    private int TextToSpawnPoint(string value)
    {
        // Inverse of SpawnPointToText for the same map options; the dropdowns and the Ready check
        // send spawn points through it.
        return spawnOptions.TextToSpawnPoint(value);
    }

    private void OnLobbyClosed(string lobbyId)
    {
        Debug.Log("Lobby closed: " + lobbyId);

        // The closed lobby id is only logged; the local lobby state is cleared whichever lobby it
        // was.
        currentLobby = null;
        isLobbyLeader = false;
        pendingUnitsPerPlayer = 0;
        ShowRoomsList();
    }

    /// <summary>
    /// The conflict check runs only when becoming ready; unready is always sent. A color clashes
    /// only with another ready player's color, and Random or empty never clash; spawn 0 never
    /// clashes. For example, another ready player on Blue, spawn 2, against my Blue, spawn 0, is a
    /// color conflict only.
    /// </summary>
    private async void OnReadyClicked()
    {
        if (suppressUiEvents)
        {
            // Mid-refresh widget states must never be submitted.
            return;
        }

        string myUserId = MyNakamaManager.Instance.Session.UserId;
        // Array.Find returns null when this user is missing from the snapshot, and nothing is sent
        // then.
        LobbyPlayer myPlayer = currentLobby?.players != null
            ? Array.Find(currentLobby.players, p => p.user_id == myUserId)
            : null;
        if (myPlayer == null)
        {
            return;
        }

        bool newReady = !myPlayer.ready;

        if (newReady)
        {
            // Take the choice from the widget, not the last server snapshot —
            // a dropdown can sit changed-but-unsent.
            string myColor = myColorDropdown != null ? myColorDropdown.value : (myPlayer.color ?? "Red");
            int mySpawn = mySpawnDropdown != null ? TextToSpawnPoint(mySpawnDropdown.value) : myPlayer.spawn_point;
            bool colorConflict = false;
            bool spawnConflict = false;
            if (currentLobby.players != null)
            {
                foreach (LobbyPlayer other in currentLobby.players)
                {
                    if (other.user_id == myUserId || !other.ready)
                    {
                        continue;
                    }
                    if (other.color == myColor && myColor != "Random" && !string.IsNullOrEmpty(myColor) && other.color != "Random" && !string.IsNullOrEmpty(other.color))
                    {
                        colorConflict = true;
                    }
                    if (other.spawn_point == mySpawn && mySpawn != 0 && other.spawn_point != 0)
                    {
                        spawnConflict = true;
                    }
                }
            }

            if (colorConflict && myColorDropdown != null)
            {
                ShakeAndHighlight(myColorDropdown);
            }
            if (spawnConflict && mySpawnDropdown != null)
            {
                ShakeAndHighlight(mySpawnDropdown);
            }

            // Either conflict blocks the request; both fields shake if both clash.
            if (colorConflict || spawnConflict)
            {
                return;
            }
        }

        try
        {
            // The same widget values are sent with the new ready flag, so a pending color or spawn
            // change is saved together with Ready.
            LobbyInfo updatedLobby = await MyNakamaManager.Instance.UpdatePlayerSettingsAsync(
                myColorDropdown != null ? myColorDropdown.value : (myPlayer.color ?? "Red"),
                mySpawnDropdown != null ? TextToSpawnPoint(mySpawnDropdown.value) : myPlayer.spawn_point,
                newReady,
                "");

            ApplyLobbyToUI(updatedLobby);
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
        }
    }

    private async void OnStartMatchClicked()
    {
        // Only the host can start, and only while a lobby is held.
        if (!isLobbyLeader || currentLobby == null)
        {
            return;
        }

        try
        {
            LobbyInfo lobby = await MyNakamaManager.Instance.StartLobbyMatchAsync();
            // The reply goes through HandleLobbyState, so a unit_select or starting status
            // returned here takes effect at once.
            HandleLobbyState(lobby);
        }
        catch (Exception ex)
        {
            MenuScreenKit.SetStatus(lobbyStatusLabel, ex.Message, true);
            Debug.LogError(ex);
        }
    }

    private async void OnUnitPicked(SquadPickItem item)
    {
        if (item == null)
        {
            return;
        }
        bool casual = IsCasualMatch();
        // Casual picks need a unit type above 0, and standard picks need a global unit id; an item
        // missing the field for the current mode is ignored.
        if (casual ? item.UnitType <= 0 : string.IsNullOrEmpty(item.GlobalUnitId))
        {
            return;
        }

        try
        {
            LobbyInfo lobby = casual
                ? await MyNakamaManager.Instance.PickUnitTypeAsync(item.UnitType)
                : await MyNakamaManager.Instance.PickUnitAsync(item.GlobalUnitId, 0);
            squadNotice = "";
            // The reply replaces currentLobby before ApplyLobbyToUI, so the picker's refresh shows
            // this pick.
            currentLobby = lobby;
            ApplyLobbyToUI(lobby);
            RefreshUnitSelect();
        }
        catch (Exception ex)
        {
            squadNotice = ex.Message;
            Debug.LogError(ex);
            RefreshUnitSelect();
        }
    }
}
