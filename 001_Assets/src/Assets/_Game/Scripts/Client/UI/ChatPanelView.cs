using System;
using Assets.Scripts.NakamaDir;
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
        /// <summary>Фокус в поле ввода чата: горячие клавиши боя молчат.</summary>
        public static bool IsTyping { get; private set; }

        public bool IsCollapsed { get; private set; }

        public event Action<bool> CollapsedChanged;

        public void Initialize(VisualElement host, ChatPanelMode mode, bool canSeeGlobal) =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void Show() =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void Hide() =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void SelectRoom(ChatRoomKind kind) =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void SetCollapsed(bool collapsed) =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");
    }
}
