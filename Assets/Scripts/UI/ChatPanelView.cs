using System;
using System.Collections.Generic;
using Assets.Scripts.NakamaDir;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Панель чата поверх NakamaChatManager: вкладки комнат, список сообщений,
    /// поле ввода. Комнаты по режиму: MainMenu — Global; Lobby — Match;
    /// Battle — Match и Team (и Global, если canSeeGlobal).
    /// </summary>
    public class ChatPanelView
    {
        /// <summary>
        /// This holds the views currently shown. IsTyping reads it, and Attach subscribes only
        /// views in it, so a hidden view holds no manager events.
        /// </summary>
        private static readonly List<ChatPanelView> shownViews = new List<ChatPanelView>();

        private VisualElement host;
        private VisualElement body;
        private ScrollView messagesScroll;
        private Label statusLabel;
        private TextField input;
        private Button collapseButton;
        private readonly Dictionary<ChatRoomKind, Button> tabs = new Dictionary<ChatRoomKind, Button>();
        private readonly List<ChatRoomKind> rooms = new List<ChatRoomKind>();
        private ChatRoomKind currentRoom;
        private NakamaChatManager chat;

        /// <summary>Фокус в поле ввода чата: горячие клавиши боя молчат.</summary>
        public static bool IsTyping
        {
            get
            {
                // The result is true if the input of any shown view has focus, checked through
                // that input's own panel.
                foreach (ChatPanelView view in shownViews)
                    if (view.input != null && view.input.panel != null && view.input.panel.focusController.focusedElement == view.input)
                        return true;
                return false;
            }
        }

        public bool IsCollapsed { get; private set; }

        public event Action<bool> CollapsedChanged;

        /// <summary>
        /// The host is rebuilt from scratch. Lobby mode, like any mode other than MainMenu and
        /// Battle, offers only Match, and the first room is the starting one.
        /// </summary>
        public void Initialize(VisualElement host, ChatPanelMode mode, bool canSeeGlobal)
        {
            this.host = host;
            rooms.Clear();
            if (mode == ChatPanelMode.MainMenu)
                rooms.Add(ChatRoomKind.Global);
            else
            {
                rooms.Add(ChatRoomKind.Match);
                if (mode == ChatPanelMode.Battle)
                {
                    rooms.Add(ChatRoomKind.Team);
                    if (canSeeGlobal)
                        rooms.Add(ChatRoomKind.Global);
                }
            }
            currentRoom = rooms[0];

            // This removes whatever a previous Initialize built, so repeated calls leave one set
            // of controls.
            host.Clear();
            var header = new VisualElement { name = "ChatHeader" };
            header.AddToClassList("chat-header");
            tabs.Clear();
            foreach (ChatRoomKind kind in rooms)
            {
                ChatRoomKind room = kind;
                var tab = new Button(() => SelectRoom(room)) { name = "ChatTab" + kind, text = kind.ToString() };
                tab.AddToClassList("chat-tab");
                tabs[kind] = tab;
                header.Add(tab);
            }
            // The en dash means expanded and "+" means collapsed. SetCollapsed keeps the text in
            // step.
            collapseButton = new Button(() => SetCollapsed(!IsCollapsed)) { name = "ChatCollapseButton", text = "–" };
            header.Add(collapseButton);
            host.Add(header);

            body = new VisualElement { name = "ChatBody" };
            messagesScroll = new ScrollView { name = "ChatMessages" };
            statusLabel = new Label { name = "ChatStatusLabel" };
            var inputRow = new VisualElement { name = "ChatInputRow" };
            // Typing is capped at the manager's own text limit.
            input = new TextField { name = "ChatInput", maxLength = NakamaChatManager.MaxTextLength };
            input.RegisterCallback<KeyDownEvent>(OnInputKeyDown);
            var sendButton = new Button(OnSendClicked) { name = "ChatSendButton", text = "Send" };
            inputRow.Add(input);
            inputRow.Add(sendButton);
            body.Add(messagesScroll);
            body.Add(statusLabel);
            body.Add(inputRow);
            host.Add(body);
            // The view starts hidden, so it is not in shownViews and not subscribed until Show.
            Hide();
        }

        public void Show()
        {
            // Before Initialize, Show and Hide do nothing.
            if (host == null)
                return;
            host.style.display = DisplayStyle.Flex;
            // The view must be in shownViews before Attach, or Attach drops the manager.
            if (!shownViews.Contains(this))
                shownViews.Add(this);
            Attach(NakamaChatManager.Instance);
            // This renders the remembered room and requests its history.
            SelectRoom(currentRoom);
        }

        public void Hide()
        {
            if (host == null)
                return;
            host.style.display = DisplayStyle.None;
            // The view is removed first, so no later Attach with a manager can resubscribe it
            // while hidden.
            shownViews.Remove(this);
            Attach(null);
        }

        public void SelectRoom(ChatRoomKind kind)
        {
            // A room not offered in this mode is ignored, and the tabs stay as they were.
            if (!rooms.Contains(kind))
                return;
            currentRoom = kind;
            foreach (KeyValuePair<ChatRoomKind, Button> tab in tabs)
                tab.Value.EnableInClassList("chat-tab--active", tab.Key == kind);
            // This attaches again, because NakamaChatManager.Instance may have appeared since
            // Show.
            Attach(NakamaChatManager.Instance);
            RenderMessages();
            if (chat != null)
                _ = chat.LoadHistoryAsync(kind);
        }

        /// <summary>
        /// This raises CollapsedChanged even when the value does not change.
        /// </summary>
        public void SetCollapsed(bool collapsed)
        {
            IsCollapsed = collapsed;
            if (body != null)
                body.style.display = collapsed ? DisplayStyle.None : DisplayStyle.Flex;
            if (collapseButton != null)
                collapseButton.text = collapsed ? "+" : "–";
            CollapsedChanged?.Invoke(collapsed);
        }

        // Менеджер чата появляется вместе с сокетом, поэтому подписка — при показе.
        private void Attach(NakamaChatManager manager)
        {
            // A view that is not shown always ends up detached, whatever manager is passed.
            if (manager != null && !shownViews.Contains(this))
                manager = null;
            // If the manager is the same, nothing is resubscribed, so repeated SelectRoom calls
            // never double the handlers.
            if (chat == manager)
                return;
            if (chat != null)
            {
                chat.RoomChanged -= OnRoomChanged;
                chat.MessageAppended -= OnMessageAppended;
                // MessagesReloaded shares OnRoomChanged, so a reload re-renders the whole list.
                chat.MessagesReloaded -= OnRoomChanged;
            }
            chat = manager;
            if (chat != null)
            {
                chat.RoomChanged += OnRoomChanged;
                chat.MessageAppended += OnMessageAppended;
                chat.MessagesReloaded += OnRoomChanged;
            }
        }

        private void OnRoomChanged(ChatRoom room)
        {
            // Events for rooms other than the selected one are ignored.
            if (room.Kind != currentRoom)
                return;
            RenderMessages();
            // A room that connects after being selected gets its history here, once, while
            // HistoryLoaded is false.
            if (room.Connected && !room.HistoryLoaded)
                _ = chat.LoadHistoryAsync(room.Kind);
        }

        private void OnMessageAppended(ChatRoom room, ChatMessage message)
        {
            if (room.Kind != currentRoom)
                return;
            // Only the new message is appended, without a full re-render.
            messagesScroll.Add(MessageLabel(message));
            RenderStatus(room);
        }

        private void RenderMessages()
        {
            if (messagesScroll == null)
                return;
            messagesScroll.Clear();
            // Without a manager, the room is null and the status reads offline.
            ChatRoom room = chat != null ? chat.GetRoom(currentRoom) : null;
            if (room != null)
                foreach (ChatMessage message in room.Messages)
                    messagesScroll.Add(MessageLabel(message));
            RenderStatus(room);
        }

        private void RenderStatus(ChatRoom room)
        {
            string status;
            // The priority is: no room, then an error, then connecting, then the presence count.
            if (room == null)
                status = "Chat is offline";
            else if (!string.IsNullOrEmpty(room.LastError))
                status = room.LastError;
            else if (!room.Connected)
                status = "Connecting to chat...";
            else
                status = room.Hidden ? "" : room.PresenceCount + " online";   // скрытый вход: присутствия — только свои
            // This is styled as an error only when LastError is set.
            MenuScreenKit.SetStatus(statusLabel, status, room != null && !string.IsNullOrEmpty(room.LastError));
        }

        private static Label MessageLabel(ChatMessage message)
        {
            // Time is shown in local time on a 24-hour clock, for example "[14:05] name: text".
            var label = new Label($"[{message.CreateTime.ToLocalTime():HH:mm}] {message.Username}: {message.Text}");
            label.AddToClassList("chat-message");
            return label;
        }

        private void OnInputKeyDown(KeyDownEvent evt)
        {
            if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter)
                return;
            OnSendClicked();
            // This stops Enter from reaching other handlers once the message has been sent.
            evt.StopPropagation();
        }

        private async void OnSendClicked()
        {
            // Whitespace-only input is not sent and stays in the field.
            if (chat == null || string.IsNullOrWhiteSpace(input.value))
                return;
            string text = input.value;
            // The field is cleared only after a successful send and only if it was not edited
            // meanwhile. Text typed during the send is kept.
            if (await chat.SendAsync(currentRoom, text) && input.value == text)
                input.value = "";
        }
    }
}
