using Assets.Scripts.NakamaDir;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI.GameInterface
{
    /// <summary>
    /// In-game chat host controller. <see cref="ChatPanelView"/> is mounted into the
    /// chat-host element of GameInterfaceRoot (GameChatHost) and shows the current
    /// match-room tab, or the global tab when there is no match room.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class ChatPanelController : MonoBehaviour
    {
        public UIDocument uiDocument;
        public float expandedHeight = 220f;

        private readonly ChatPanelView view = new ChatPanelView();
        private VisualElement host;
        private bool bound;

        private void Awake()
        {
            if (uiDocument == null)
            {
                uiDocument = GetComponent<UIDocument>();
            }
        }

        private void OnEnable()
        {
            Bind();
        }

        private void OnDisable()
        {
            view.Hide();
        }

        private void Bind()
        {
            if (uiDocument == null)
            {
                return;
            }

            // The chat lives in the host element GameChatHost of the scene's root UXML
            // (GameInterfaceRoot); a missing element is reported as an error.
            host = uiDocument.rootVisualElement.Q<VisualElement>("GameChatHost");
            if (host == null)
            {
                Debug.LogError("[GameChat] в GameInterfaceRoot.uxml нет GameChatHost — чат в игре не показывается");
                return;
            }

            NakamaChatManager chat = NakamaChatManager.Instance;
            MyNakamaManager nakama = MyNakamaManager.Instance;
            // Without a chat manager or socket the host is hidden and bound stays false, so a
            // later enable retries the whole setup.
            if (chat == null || nakama == null || nakama.Socket == null)
            {
                host.style.display = DisplayStyle.None;
                return;
            }

            // Initialize and the CollapsedChanged subscription run once per component, so repeated
            // OnEnable calls never subscribe twice or rebuild the view.
            if (!bound)
            {
                view.Initialize(host, ChatPanelMode.Battle, canSeeGlobal: true);
                view.CollapsedChanged += ApplyHostHeight;

                // Mounted chat appears collapsed; the user opens the panel by
                // expanding the chat.
                view.SetCollapsed(true);
                bound = true;
            }

            host.style.display = DisplayStyle.Flex;
            // The view keeps its collapsed state across disable and enable, so the height is
            // re-synced on every bind.
            ApplyHostHeight(view.IsCollapsed);

            // With no ClientManager both ids are empty, so the Global tab is shown and no room is
            // joined.
            string lobbyRoomId = ClientManager.Instance != null ? ClientManager.Instance.LobbyChatTarget : "";
            string teamRoomId = ClientManager.Instance != null ? ClientManager.Instance.TeamChatTarget : "";

            view.Show();
            view.SelectRoom(string.IsNullOrEmpty(lobbyRoomId) ? ChatRoomKind.Global : ChatRoomKind.Match);

            // The match-room id is the lobby one.
            if (!string.IsNullOrEmpty(lobbyRoomId))
            {
                // The join is not awaited; Bind returns before it completes.
                chat.JoinMatchRoomAsync(lobbyRoomId);
            }

            // Team chat is joined without waiting for the first tab click.
            if (!string.IsNullOrEmpty(teamRoomId))
            {
                chat.JoinTeamRoomAsync(teamRoomId);
            }
        }

        private void ApplyHostHeight(bool collapsed)
        {
            if (host == null)
            {
                return;
            }

            // Collapsed uses Auto so the host shrinks to its content; expanded uses a fixed
            // height, 220 by default.
            host.style.height = collapsed ? new StyleLength(StyleKeyword.Auto) : new StyleLength(expandedHeight);
        }
    }
}
