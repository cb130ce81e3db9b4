/*
 * Drives the start menu: it shows the connect panel on load, lets the player start a game server,
 * join one by IP:port, or sign in to Nakama and switch to the lobby scene, and later fills the
 * unit-selection lobby. Joining a server attaches a one-shot handler to
 * ClientManager.OnGameServerConnected, which swaps the panels to a waiting state and subscribes
 * OnLobbyStarted; NetworkManager_OnClientConnectedCallback reaches the same state for the local
 * client. OnLobbyStarted then builds one player panel per PlayerGlobalId through
 * UIPlayersListScript and remembers it in playersUnitPanel, so later calls add nothing twice.
 * TextShaker jitters a UI Toolkit element through scheduled random offsets.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using Assets.Scripts.NakamaDir;


namespace Assets.Scripts.UI
{
    public class StartMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance; later duplicates destroy themselves and leave it
        /// unchanged.
        /// </summary>
        public static StartMenuUI Instance { get; private set; }
        public TMP_Dropdown serverMapSelector;
        public TMP_InputField txtPlayerName;
        public TextMeshProUGUI warningText; // Текст для отображения предупреждений

        public CheckBoxOptionsScript optionSelector;


        [SerializeField] public TMP_InputField txtServerIPPort;

        [SerializeField] GameObject PlayersListObject;

        [SerializeField] GameObject teamObject;
        [SerializeField] GameObject lobbyObject;
        [SerializeField] public GameObject MatchmakingPanel;
        [SerializeField]
        GameObject connectPanel; // панель для выбора подключения к серверам Nakama и моей игры
        [SerializeField]
        GameObject connectMenuObject;
        [SerializeField]
        private GameObject txtSelectXUnits;

        [SerializeField]
        private GameObject waitingForOtherPlayers;

        /// <summary>
        /// Player panels keyed by PlayerGlobalId, so OnLobbyStarted can run more than once without
        /// duplicating panels; this class never removes entries.
        /// </summary>
        private Dictionary<string, GameObject> playersUnitPanel = new Dictionary<string, GameObject>();

        public void Awake()
        {
            // Реализация синглтона
            if (Instance != null && Instance != this)
            {
                // Destroying the whole game object also removes the duplicate's other components,
                // and the return keeps Instance pointing at the first one.
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        public void Start()
        {
            // Скрываем лобби на старте
            if (lobbyObject != null)
                lobbyObject.SetActive(false);
            if (teamObject != null)
                teamObject.SetActive(false);
            // Every panel reference is null-checked here, so a scene missing one still starts; the
            // connect menu is the only one of these left visible.
            if (connectMenuObject != null)
                connectMenuObject.SetActive(true);
            if (waitingForOtherPlayers != null)
                waitingForOtherPlayers.SetActive(false);

            if (warningText != null)
                warningText.text = "";

            PopulateMapDropdown();
        }
        public void btnServerStart_onClick()
        {
            // The map name is the visible text of the selected option, so whatever the dropdown
            // shows is what the server config receives.
            string selectedMap = serverMapSelector.options[serverMapSelector.value].text;
            PlayerPrefs.SetString("Map selected", selectedMap); //Запоминаем последнюю выбранную карту

            Debug.LogWarning(" using defaults for ServerGameConfig and slots settings");
            // Player count is fixed at two here regardless of the map.
            ServerGameConfig serverConfig = ServerGameConfig.Default(mapName: selectedMap, maxPlayers: 2);
            ServerGameManager.Instance.ApplyServerConfig(serverConfig);
            // Slots are sized from the config's MaxPlayers rather than a separate count, so the
            // expected-player list matches the config just applied.
            List<ExpectedPlayerSlot> slots = BuildDefaultSlots(serverConfig.MaxPlayers);
            ServerGameManager.Instance.PrepareExpectedPlayers(slots);
            // Listens on the fixed port 7777, the same number the IP:PORT hint in
            // btnConnectToServer_onClick uses.
            ServerGameManager.Instance.StartGameServer(7777);
        }

        // Строит временный список ExpectedPlayerSlot с пустыми именами и перемешанными цветами.
        List<ExpectedPlayerSlot> BuildDefaultSlots(int playerCount)
        {
            // Перемешиваем цвета Фишера-Йетса — каждый запуск сервера дает свое распределение цветов.
            List<int> colorPool = new List<int>();
            // The pool starts as every color index in order, 0 to Length-1, before it is shuffled.
            for (int i = 0; i < ServerGameManager.PlayerColorNames.Length; i++)
            {
                colorPool.Add(i);
            }
            System.Random rng = new System.Random();
            for (int i = colorPool.Count - 1; i > 0; i--)
            {
                // Next(i + 1) returns 0..i inclusive, so an element may stay in place, which an
                // unbiased Fisher-Yates shuffle needs.
                int swapIndex = rng.Next(i + 1);
                int tmp = colorPool[i];
                colorPool[i] = colorPool[swapIndex];
                colorPool[swapIndex] = tmp;
            }

            List<ExpectedPlayerSlot> slots = new List<ExpectedPlayerSlot>();
            for (int i = 0; i < playerCount; i++)
            {
                // Example: a shuffled pool [2, 0, 3, 1] and playerCount 2 give slot 0 color 2,
                // team 1, spawn 0, and slot 1 color 0, team 2, spawn 1; with more players than
                // colors the modulo wraps and colors repeat. Names and ids are left empty.
                slots.Add(new ExpectedPlayerSlot(
                    NameOfPlayer: "",
                    playerGlobalId: "",
                    colorIndex: colorPool[i % colorPool.Count],
                    teamId: i + 1,
                    spawnSlotIndex: i,
                    isBot: false));
            }
            return slots;
        }

        public void btnConnectToServer_onClick()
        {
            // Each failed check writes a message and returns before any state changes, so the
            // player can correct the input and press again.
            if (txtServerIPPort == null || string.IsNullOrEmpty(txtServerIPPort.text))
            {
                warningText.text = "IP и порт не указаны!";
                return;
            }

            string playerName = txtPlayerName.text.Trim();
            if (string.IsNullOrEmpty(playerName))
            {
                warningText.text = "Введите имя игрока!";
                return;
            }

            string ipPortStr = txtServerIPPort.text;
            // Парсим строку IP:PORT (например, "127.0.0.1:7777")
            string[] ipPortParts = ipPortStr.Split(':');
            if (ipPortParts.Length != 2 || !ushort.TryParse(ipPortParts[1], out ushort portNumber))
            {
                warningText.text = "Неверный формат IP:PORT. Укажите, например, '127.0.0.1:7777'.";
                return;
            }

            warningText.text = "";
            // The name is stored and the connect menu hidden only after every check has passed.
            ClientManager.InfoAboutMe.Name = playerName;
            if (connectMenuObject != null)
                connectMenuObject.SetActive(false);

            // Subscribing before ConnectToGameServer means the handler is already attached when
            // the connection is reported.
            ClientManager.Instance.OnGameServerConnected += OnGameServerConnectedFromStartMenu;
            ClientManager.Instance.ConnectToGameServer(ipPortParts[0], portNumber, optionSelector.GetSelectedOptionsIndexes());

        }

        void OnGameServerConnectedFromStartMenu()
        {
            // Unsubscribes itself so it runs once per connect attempt.
            ClientManager.Instance.OnGameServerConnected -= OnGameServerConnectedFromStartMenu;
            if (MatchmakingPanel != null)
                MatchmakingPanel.SetActive(false);
            if (waitingForOtherPlayers != null)
                waitingForOtherPlayers.SetActive(true);


            // Removing before adding keeps a single subscription even when both this handler and
            // NetworkManager_OnClientConnectedCallback run.
            ClientManager.Instance.LobbyStartedAction -= OnLobbyStarted;
            ClientManager.Instance.LobbyStartedAction += OnLobbyStarted;
        }
        /// <summary>
        /// As async void nothing awaits this method, so failures from the awaited steps must be
        /// caught below or they would go unobserved by the menu.
        /// </summary>
        public async void btnConnectToNakama_onClick()
        {
            string playerName = txtPlayerName.text.Trim();
            if (string.IsNullOrEmpty(playerName))
            {
                warningText.text = "Введите имя игрока!";
                return;
            }
            ClientManager.InfoAboutMe.Name = playerName;
            try
            {
                // The scene switch starts only after the Nakama connection succeeds; a throw here
                // skips straight to the catch with the menu still loaded.
                await MyNakamaManager.Instance.ConnectToNakamaServer(playerName);
                var loadSceneAsync = SceneManager.LoadSceneAsync("LobbyMenuScene", LoadSceneMode.Additive);
                await loadSceneAsync; // Ждём загрузки сцены
                // The lobby scene becomes active before the intro scene is unloaded, so the scene
                // being removed is not the active one.
                SceneManager.SetActiveScene(SceneManager.GetSceneByName("LobbyMenuScene"));
                var unLoadSceneAsync = SceneManager.UnloadSceneAsync(SceneManager.GetSceneByName("Intro Scene"));
                await unLoadSceneAsync; // Ждём выгрузки сцены   

            }
            catch (System.Exception ex)
            {
                // The full exception goes to the log while the player sees only a generic message.
                Debug.LogError(ex);
                warningText.text = $"Ошибка подключения к серверу";
            }
        }

        public void btnUnitInfo_onClick()
        {
            // LoadScene in its default single mode replaces all currently loaded scenes.
            SceneManager.LoadScene("UnitPreviewScene");
        }
        void PopulateMapDropdown()
        {
        }
        public void NetworkManager_OnClientConnectedCallback(ulong clientId)
        {
            // This callback fires for every client that connects; only the local client's own
            // connection changes this menu.
            if (clientId != NetworkManager.Singleton.LocalClientId) return;

            if (connectMenuObject != null)
                connectMenuObject.SetActive(false);

            if (MatchmakingPanel != null)
                MatchmakingPanel.SetActive(false);
            if (waitingForOtherPlayers != null)
                waitingForOtherPlayers.SetActive(true);


            ClientManager.Instance.LobbyStartedAction -= OnLobbyStarted;
            ClientManager.Instance.LobbyStartedAction += OnLobbyStarted;
        }

        public void OnLobbyStarted()
        {
            // Unlike Start, these references are not null-checked, so the lobby panels and
            // txtSelectXUnits must be assigned.
            waitingForOtherPlayers.SetActive(false);
            lobbyObject.SetActive(true);

            // The unit count is read from the networked setting once, when the lobby starts.
            txtSelectXUnits.GetComponent<TMP_Text>().text = "Choise " + ServerSettings.Instance.maxUnitsPerPlayer.Value + " units to start the game";
            // The local player's panel is created first, so it sits above the others in the list.
            if (!playersUnitPanel.ContainsKey(ClientManager.InfoAboutMe.PlayerGlobalId))
            {
                GameObject panel = PlayersListObject.GetComponent<UIPlayersListScript>().InitPlayer(ClientManager.InfoAboutMe);
                playersUnitPanel.Add(ClientManager.InfoAboutMe.PlayerGlobalId, panel);
            }
            foreach (var player in ClientManager.Instance.playersList)
            {
                // Skips the local player, already added above, and anyone who already has a panel.
                if (player.PlayerGlobalId != ClientManager.InfoAboutMe.PlayerGlobalId && !playersUnitPanel.ContainsKey(player.PlayerGlobalId))
                {
                    GameObject panel = PlayersListObject.GetComponent<UIPlayersListScript>().InitPlayer(player);
                    playersUnitPanel.Add(player.PlayerGlobalId, panel);
                }
            }
        }
        public void OnUnitChoise(int unitID)
        {
            // Id 0 is treated as no unit and sends nothing; any other id goes to the server RPC
            // with a zero grid position.
            if (unitID != 0)
            {
                ServerLobbyManager.Instance.ChoiseUnitServerRpc(unitID, Vector2Int.zero);
            }

        }
    }
    /// <summary>
    /// Jitters a UI Toolkit element by setting random translate offsets from its scheduler, then
    /// snaps it back to zero.
    /// </summary>
    public class TextShaker
    {
        private readonly UnityEngine.UIElements.VisualElement target;
        private bool isShaking;

        /// <summary>
        /// duration is in seconds, magnitude is the largest offset per axis, stepMs is the interval
        /// between moves.
        /// </summary>
        public float duration = 0.5f;
        public float magnitude = 5f;
        public long stepMs = 40;

        public TextShaker(UnityEngine.UIElements.VisualElement target)
        {
            this.target = target;
        }

        // Запустить тряску. Параллельные вызовы игнорируются.
        public void Shake()
        {
            if (target == null || isShaking) return;
            isShaking = true;
            // Example: 0.5 s at 40 ms gives 500 / 40 = 12.5, which RoundToInt rounds to 12; Max
            // keeps at least one step for very short durations.
            int stepsLeft = Mathf.Max(1, Mathf.RoundToInt(duration * 1000f / stepMs));
            target.schedule.Execute(() =>
            {
                // The counter is decremented before use, so with 12 steps the element moves 11
                // times and the 12th tick resets it through Stop, which also ends the Until
                // condition.
                if (--stepsLeft <= 0) { Stop(); return; }
                // Each axis gets its own random offset in [-magnitude, magnitude].
                float x = Random.Range(-1f, 1f) * magnitude;
                float y = Random.Range(-1f, 1f) * magnitude;
                target.style.translate = new UnityEngine.UIElements.StyleTranslate(
                    new UnityEngine.UIElements.Translate(x, y));
            }).Every(stepMs).Until(() => stepsLeft <= 0);
        }

        // Принудительно остановить тряску и вернуть элемент в исходное положение.
        public void Stop()
        {
            if (target == null) return;
            // Zeroes the translate and clears isShaking so a later Shake call is accepted.
            target.style.translate = new UnityEngine.UIElements.StyleTranslate(
                new UnityEngine.UIElements.Translate(0f, 0f));
            isShaking = false;
        }
    }
}
