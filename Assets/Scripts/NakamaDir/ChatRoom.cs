using System.Collections.Generic;
using Nakama;

namespace Assets.Scripts.NakamaDir
{
    /// Одна комната чата: своё состояние, своя история, свой канал Nakama.
    /// Не MonoBehaviour — живёт внутри NakamaChatManager.
    public class ChatRoom
    {
        public ChatRoomKind Kind;
        /// target канала Nakama: "global" для глобальной комнаты, для остальных
        /// задаётся при входе.
        public string Target = "";

        /// <summary>Пользователь должен быть в этой комнате; RejoinAllAsync
        /// восстанавливает вход по этому флагу.</summary>
        public bool WantJoin;

        /// <summary>Сервер подтвердил вход; канал жив.</summary>
        public bool Connected;

        public string ChannelId = "";
        public bool Persistence;
        public bool Hidden;

        public string LastError = "";
        public bool HistoryLoaded;

        private readonly List<ChatMessage> messages = new List<ChatMessage>();
        private readonly HashSet<string> knownIds = new HashSet<string>();

        /// userId:sessionId — в одной комнате возможны несколько сессий одного пользователя.
        private readonly HashSet<string> presences = new HashSet<string>();

        public int PresenceCount => presences.Count;
        public IReadOnlyList<ChatMessage> Messages => messages;

        internal bool Append(ChatMessage message)
        {
            // A message without an id is never deduplicated and is always appended.
            if (!string.IsNullOrEmpty(message.MessageId) && !knownIds.Add(message.MessageId))
            {
                return false; // уже есть (пересечение истории и живого потока)
            }

            messages.Add(message);
            Trim();
            return true;
        }

        internal void Merge(IEnumerable<ChatMessage> batch)
        {
            foreach (var message in batch)
            {
                // Trim runs only after sorting, so overflow drops the oldest messages by
                // CreateTime, not the first ones received.
                if (string.IsNullOrEmpty(message.MessageId) || knownIds.Add(message.MessageId))
                {
                    messages.Add(message);
                }
            }

            // История и живые сообщения перемешаны — упорядочиваем по времени создания.
            var sorted = new List<ChatMessage>(messages);
            // List.Sort is not stable, so messages with equal CreateTime may change relative
            // order.
            sorted.Sort((a, b) => a.CreateTime.CompareTo(b.CreateTime));
            messages.Clear();
            messages.AddRange(sorted);
            Trim();
        }

        internal void ClearMessages()
        {
            messages.Clear();
            // Known ids are cleared as well, so the same messages can be appended again on reload.
            knownIds.Clear();
        }

        /// Канал закрыт/переоткрыт — сервер пришлёт новый список присутствия и новый id,
        /// поэтому всё, что привязано к канальному id и присутствию, устарело.
        internal void ResetChannel()
        {
            // Messages and known ids survive a channel reset. Only ClearMessages removes them.
            ChannelId = "";
            Connected = false;
            HistoryLoaded = false;
            presences.Clear();
        }

        internal void SetPresences(IEnumerable<IUserPresence> list)
        {
            // The whole set is replaced, and a null list leaves the room with zero presences.
            presences.Clear();
            if (list == null)
            {
                return;
            }

            foreach (var presence in list)
            {
                presences.Add(PresenceKey(presence));
            }
        }

        internal void ApplyPresence(IEnumerable<IUserPresence> joins, IEnumerable<IUserPresence> leaves)
        {
            if (joins != null)
            {
                foreach (var presence in joins)
                {
                    presences.Add(PresenceKey(presence));
                }
            }

            if (leaves != null)
            {
                foreach (var presence in leaves)
                {
                    // Joins are applied before leaves, so a presence listed in both ends up
                    // absent.
                    presences.Remove(PresenceKey(presence));
                }
            }
        }

        private static string PresenceKey(IUserPresence presence)
        {
            // The session is part of the key, so two sessions of one user count twice and leave
            // separately.
            return presence.UserId + ":" + presence.SessionId;
        }

        private void Trim()
        {
            int excess = messages.Count - NakamaChatManager.MaxMessagesPerRoom;
            if (excess <= 0)
            {
                return;
            }

            for (int i = 0; i < excess; i++)
            {
                // Evicted ids are forgotten, so a trimmed message delivered again is re-added. For
                // example, with a limit of 100 and 103 messages, the first 3 are dropped.
                knownIds.Remove(messages[i].MessageId);
            }

            messages.RemoveRange(0, excess);
        }
    }
}
