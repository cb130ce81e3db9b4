/*
 * Manages three chat rooms (global, match and team) on Nakama channels over a socket handed in
 * from outside. AttachSocket only hooks the socket's message and presence events. The Join methods
 * set a room's WantJoin flag and go through JoinRoomAsync, which merges concurrent joins per kind
 * and target, joins the channel and then loads history. Incoming socket events are posted to the
 * main thread, matched to a room by channel id or target, and appended through ChatRoom, which
 * drops duplicate message ids. RejoinAllAsync only succeeds once AttachSocket has a connected
 * socket, because joins fail fast without one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Nakama;
using UnityEngine;

namespace Assets.Scripts.NakamaDir
{
    /// <summary>
    /// Чат на каналах Nakama через сокет, который уже есть у MyNakamaManager.
    ///
    /// Комнаты: глобальная (target "global"), комната матча и командная комната;
    /// target двух последних передаётся при входе.
    ///
    /// Отправка — socket.WriteChatMessageAsync.
    /// </summary>
    public class NakamaChatManager : MonoBehaviour
    {
        /// <summary>
        /// Target of the global room; match and team targets are supplied by the Join calls.
        /// </summary>
        public const string GlobalRoomTarget = "global";
        /// <summary>
        /// Each history load asks the server for only this many of the newest messages.
        /// </summary>
        public const int HistoryLimit = 50;

        /// <summary>Ограничение длины текста сообщения (в символах UTF-16).</summary>
        public const int MaxTextLength = 300;

        /// <summary>Сколько сообщений комнаты держать в памяти: долгий матч иначе
        /// раздувает и список, и UI.</summary>
        public const int MaxMessagesPerRoom = 200;

        /// <summary>
        /// The three room objects are created once and reused. Leaving clears their state instead
        /// of replacing them, so references returned by GetRoom stay valid.
        /// </summary>
        private readonly ChatRoom globalRoom = new ChatRoom
        {
            Kind = ChatRoomKind.Global,
            Target = GlobalRoomTarget,
            Persistence = true,
            Hidden = true,
        };

        private readonly ChatRoom matchRoom = new ChatRoom
        {
            Kind = ChatRoomKind.Match,
            Persistence = true,
            Hidden = false,
        };

        private readonly ChatRoom teamRoom = new ChatRoom
        {
            Kind = ChatRoomKind.Team,
            Persistence = true,
            Hidden = false,
        };
        /// <summary>
        /// Keyed by room kind and target, so a second join to the same room while the first is
        /// pending receives the same task. Finished tasks stay in the map and are replaced on the
        /// next join.
        /// </summary>
        private readonly Dictionary<(ChatRoomKind, string), Task<bool>> joinInProgress
            = new Dictionary<(ChatRoomKind, string), Task<bool>>();

        private ISocket socket;
        private SynchronizationContext mainThreadContext;

        public static NakamaChatManager Instance { get; private set; }

        /// <summary>Состав или флаг «готова» изменились (вход, выход, сокет).</summary>
        public event Action<ChatRoom> RoomChanged;

        /// <summary>Пришло сообщение в комнату (историю не считает — для неё MessagesReloaded).</summary>
        public event Action<ChatRoom, ChatMessage> MessageAppended;

        /// <summary>Историю подгрузили заново или комнату очистили:
        /// UI должен перерисовать список.</summary>
        public event Action<ChatRoom> MessagesReloaded;

        /// <summary>
        /// Returns the live instance if there is one, otherwise reuses or adds the component on
        /// host; Instance itself is assigned in Awake, not here.
        /// </summary>
        public static NakamaChatManager Ensure(GameObject host)
        {
            if (Instance != null)
            {
                return Instance;
            }

            var existing = host.GetComponent<NakamaChatManager>();
            if (existing != null)
            {
                return existing;
            }

            return host.AddComponent<NakamaChatManager>();
        }

        private void Awake()
        {
            // A second component removes itself, so the first manager keeps sole ownership of the
            // rooms and socket subscriptions.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;

            // Nakama зовёт события сокета в своём потоке; всё, что действует на UI,
            // возвращаем в главный поток этим контекстом.
            mainThreadContext = SynchronizationContext.Current;
        }

        private void OnDestroy()
        {
            // Unsubscribing here keeps the socket from calling handlers on a destroyed component.
            DetachSocket();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Any kind other than Global and Team, including unknown values, resolves to the match
        /// room.
        /// </summary>
        public ChatRoom GetRoom(ChatRoomKind kind)
        {
            switch (kind)
            {
                case ChatRoomKind.Global: return globalRoom;
                case ChatRoomKind.Team: return teamRoom;
                default: return matchRoom;
            }
        }

        /// <summary>
        /// A new array on each access, in the order global, match, team, which is the order
        /// FindRoom and RejoinAllAsync visit rooms.
        /// </summary>
        private ChatRoom[] AllRooms => new[] { globalRoom, matchRoom, teamRoom };

        /// <summary>
        /// Подписывается на события нового сокета и отписывается от старого.
        /// Вход в комнаты здесь не делается.
        /// </summary>
        public void AttachSocket(ISocket newSocket)
        {
            // Attaching the same socket again returns early, which keeps the handlers from being
            // subscribed twice.
            if (socket == newSocket)
            {
                return;
            }

            // Passing null only detaches, after which joins and sends report that the socket is
            // not connected.
            DetachSocket();
            socket = newSocket;
            if (socket == null)
            {
                return;
            }

            socket.ReceivedChannelMessage += OnReceivedChannelMessage;
            socket.ReceivedChannelPresence += OnReceivedChannelPresence;
        }

        private void DetachSocket()
        {
            if (socket == null)
            {
                return;
            }

            socket.ReceivedChannelMessage -= OnReceivedChannelMessage;
            socket.ReceivedChannelPresence -= OnReceivedChannelPresence;
            socket = null;
        }

        // ── Комнаты ─────────────────────────────────────────────────────────────

        /// <summary>Вход в глобальную комнату с фиксированным target.</summary>
        public Task<bool> JoinGlobalAsync()
        {
            // WantJoin is set before joining, so RejoinAllAsync restores the room even if this
            // attempt fails.
            globalRoom.WantJoin = true;
            return JoinRoomAsync(globalRoom);
        }

        /// <summary>Вход в комнату матча по chat_target лобби. Если target сменился,
        /// прежние комнаты матча и команды покидаются.</summary>
        public async Task<bool> JoinMatchRoomAsync(string chatTarget)
        {
            if (string.IsNullOrEmpty(chatTarget))
            {
                Debug.LogWarning("[Chat] У лобби нет chat_target — чат матча недоступен");
                matchRoom.LastError = "Lobby has no chat room";
                RoomChanged?.Invoke(matchRoom);
                return false;
            }

            // With the same target, the method returns early only when already connected;
            // otherwise it retries the join. With a new target, LeaveMatchRoomAsync runs first and
            // also leaves the team room. The new target is stored only after that, because
            // LeaveRoomAsync resets Target to empty.
            if (matchRoom.Target == chatTarget)
            {
                if (matchRoom.Connected)
                {
                    return true; // повторный вход с тем же chat_target
                }
            }
            else
            {
                await LeaveMatchRoomAsync();
                matchRoom.Target = chatTarget;
            }

            matchRoom.WantJoin = true;
            return await JoinRoomAsync(matchRoom);
        }

        /// <summary>В командной комнате свой target на игрока (teamChatTarget).</summary>
        public async Task<bool> JoinTeamRoomAsync(string teamChatTarget)
        {
            if (string.IsNullOrEmpty(teamChatTarget))
            {
                Debug.LogWarning("[Chat] У игрока нет team_chat_target — чат команды недоступен");
                teamRoom.LastError = "No team chat in this match";
                RoomChanged?.Invoke(teamRoom);
                return false;
            }

            // Same rules as the match room, except that a new team target leaves only the team
            // room.
            if (teamRoom.Target == teamChatTarget)
            {
                if (teamRoom.Connected)
                {
                    return true; // повторный вход с тем же team_chat_target
                }
            }
            else
            {
                await LeaveTeamRoomAsync();
                teamRoom.Target = teamChatTarget;
            }

            teamRoom.WantJoin = true;
            return await JoinRoomAsync(teamRoom);
        }

        /// <summary>Уход из боевой комнаты — покидаем канал, чтобы не копить
        /// подписчиков на завершённых матчах.</summary>
        public async Task LeaveMatchRoomAsync()
        {
            // Leaving the match also leaves the team room, in that order.
            await LeaveRoomAsync(matchRoom);
            await LeaveTeamRoomAsync();
        }

        public Task LeaveTeamRoomAsync()
        {
            return LeaveRoomAsync(teamRoom);
        }

        private async Task LeaveRoomAsync(ChatRoom room)
        {
            // Cleared first so a join still in flight sees it after its await and backs out of the
            // channel.
            room.WantJoin = false;
            // The server is told only when the room has a live channel and the socket is up. A
            // failed leave is only logged, and the local state below is reset in every case.
            if (room.Connected && !string.IsNullOrEmpty(room.ChannelId) && socket != null && socket.IsConnected)
            {
                try
                {
                    await socket.LeaveChatAsync(room.ChannelId);
                }
                catch (Exception exception)
                {
                    // Канал всё равно пора бросить локально, даже если сокет уже не жив.
                    Debug.LogWarning("[Chat] LeaveChatAsync(" + room.Target + ") не удался: " + exception.Message);
                }
            }

            // Clearing messages and Target leaves the room empty for the next match. Both events
            // fire so listeners refresh the status and the message list.
            room.ResetChannel();
            room.ClearMessages();
            room.Target = "";
            room.LastError = "";
            RoomChanged?.Invoke(room);
            MessagesReloaded?.Invoke(room);
        }

        /// <summary>Сокет умер: все комнаты невалидны, новый каналовый id появится
        /// после повторного входа.</summary>
        public void OnSocketLost()
        {
            foreach (var room in AllRooms)
            {
                // Only rooms the user wanted or was in are marked. WantJoin and Target are kept,
                // so RejoinAllAsync can bring these rooms back.
                if (room.WantJoin || room.Connected)
                {
                    room.ResetChannel();
                    room.LastError = "Connection lost";
                    RoomChanged?.Invoke(room);
                }
            }
        }

        /// <summary>Подцепить заново все комнаты, в которых пользователь должен быть
        /// (после появления нового сокета).</summary>
        public async Task RejoinAllAsync()
        {
            foreach (var room in AllRooms)
            {
                // Rooms are rejoined one after another, and a room without a Target, such as a
                // match room never joined, is skipped.
                if (room.WantJoin && !string.IsNullOrEmpty(room.Target))
                {
                    // Dropping the dead channel id first stops FindRoom and LoadHistoryAsync from
                    // matching against it while the new join is pending.
                    room.ResetChannel();
                    await JoinRoomAsync(room);
                }
            }
        }

        private Task<bool> JoinRoomAsync(ChatRoom room)
        {
            // For example, two JoinMatchRoomAsync calls with the same target, made before the
            // first finishes, both await a single JoinChatAsync.
            if (joinInProgress.TryGetValue((room.Kind, room.Target), out var current) && !current.IsCompleted)
            {
                return current; // два входа в одну комнату с тем же target подряд схлопываются
            }

            var task = JoinRoomInternalAsync(room);
            joinInProgress[(room.Kind, room.Target)] = task;
            return task;
        }

        private async Task<bool> JoinRoomInternalAsync(ChatRoom room)
        {
            // Without a connected socket the attempt fails at once; a later Join call or
            // RejoinAllAsync tries again.
            if (socket == null || !socket.IsConnected)
            {
                room.Connected = false;
                room.LastError = "Socket is not connected";
                RoomChanged?.Invoke(room);
                return false;
            }

            // Captured before the await so it can be compared with room.Target once the server
            // answers.
            string target = room.Target;
            try
            {
                var channel = await socket.JoinChatAsync(
                    target,
                    ChannelType.Room,
                    room.Persistence,
                    room.Hidden);

                if (room.Target != target || !room.WantJoin)
                {
                    // Пока входили, комнату уже переименовали/отключили — входить обратно нельзя.
                    try
                    {
                        await socket.LeaveChatAsync(channel.Id);
                    }
                    catch
                    {
                        // Best-effort.
                    }
                    return false;
                }

                room.ChannelId = channel.Id;
                room.Connected = true;
                room.LastError = "";
                // The channel's presence list replaces any old entries, so PresenceCount starts
                // from the server's view of the room.
                room.SetPresences(channel.Presences);

                Debug.Log("[Chat] Вошли в комнату '" + target + "' (channel " + channel.Id + ")");
                RoomChanged?.Invoke(room);
                // force makes the fetch happen regardless of HistoryLoaded, and messages already
                // held are skipped by id when merged.
                await LoadHistoryAsync(room.Kind, force: true);
                return true;
            }
            catch (Exception exception)
            {
                // A failed join leaves WantJoin set, so RejoinAllAsync still picks the room up.
                room.Connected = false;
                room.ChannelId = "";
                room.LastError = exception.Message;

                Debug.LogWarning("[Chat] Вход в комнату '" + target + "' отклонён: " + exception.Message);
                RoomChanged?.Invoke(room);
                return false;
            }
        }

        public async Task LoadHistoryAsync(ChatRoomKind kind, bool force = false)
        {
            var room = GetRoom(kind);
            // History needs a live channel; a room that is not connected returns without changing
            // LastError.
            if (!room.Connected || string.IsNullOrEmpty(room.ChannelId))
            {
                return;
            }

            if (room.HistoryLoaded && !force)
            {
                return;
            }

            // The REST client and session come from MyNakamaManager; if any of them is missing,
            // the load is skipped without an error.
            var app = MyNakamaManager.Instance;
            if (app == null || app.Client == null || app.Session == null)
            {
                return;
            }

            string channelId = room.ChannelId;
            try
            {
                var list = await app.Client.ListChannelMessagesAsync(
                    app.Session,
                    channelId,
                    HistoryLimit,
                    forward: false); // последние HistoryLimit сообщений

                // За время запроса комната могла перейти на другой канал (новый матч).
                if (room.ChannelId != channelId)
                {
                    return;
                }

                // Entries with no readable text come back from ToChatMessage as null and are left
                // out of the batch.
                var batch = new List<ChatMessage>();
                if (list?.Messages != null)
                {
                    foreach (var apiMessage in list.Messages)
                    {
                        var message = ToChatMessage(apiMessage);
                        if (message != null)
                        {
                            batch.Add(message);
                        }
                    }
                }

                batch.Reverse(); // сервер отдал reverse; живые сообщения идут по порядку
                // Merge re-sorts all messages by CreateTime and trims to MaxMessagesPerRoom,
                // dropping the oldest.
                room.Merge(batch);
                room.HistoryLoaded = true;

                MessagesReloaded?.Invoke(room);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Chat] История комнаты '" + room.Target + "' не загрузилась: " + exception.Message);
                // A history failure keeps the room connected and HistoryLoaded unchanged; only
                // LastError and RoomChanged report it.
                room.LastError = exception.Message;
                RoomChanged?.Invoke(room);
            }
        }

        // ── Отправка ────────────────────────────────────────────────────────────

        public async Task<bool> SendAsync(ChatRoomKind kind, string text)
        {
            // Null or whitespace-only text is rejected before any network call. Longer text is cut
            // to MaxTextLength UTF-16 units, so a 350-character message keeps its first 300.
            text = (text ?? "").Trim();
            if (text.Length == 0)
            {
                return false;
            }

            if (text.Length > MaxTextLength)
            {
                text = text.Substring(0, MaxTextLength);
            }

            var room = GetRoom(kind);
            if (!room.Connected || string.IsNullOrEmpty(room.ChannelId) || socket == null || !socket.IsConnected)
            {
                // An existing error such as "Connection lost" is kept rather than overwritten by
                // the generic one.
                if (string.IsNullOrEmpty(room.LastError))
                {
                    room.LastError = "Not connected to chat";
                }
                RoomChanged?.Invoke(room);
                return false;
            }

            // Wrapped as a JSON object with a text field, which is the format ExtractText reads
            // back.
            string content = JsonUtility.ToJson(new ChatMessageContent { text = text });

            try
            {
                var ack = await socket.WriteChatMessageAsync(room.ChannelId, content);
                // The local copy takes the sender id from the session and the id, name and time
                // from the ack; the time falls back to now if it does not parse.
                var session = MyNakamaManager.Instance != null ? MyNakamaManager.Instance.Session : null;

                var message = new ChatMessage
                {
                    MessageId = ack.MessageId,
                    SenderId = session != null ? session.UserId : "",
                    Username = !string.IsNullOrEmpty(ack.Username)
                        ? ack.Username
                        : session != null ? session.Username : "",
                    Text = text,
                    CreateTime = ParseTime(ack.CreateTime),
                };

                // Отправленное приходит в ack; от сервера дубликат придёт и по
                // ReceivedChannelMessage — knownIds его отсеет.
                if (room.Append(message))
                {
                    MessageAppended?.Invoke(room, message);
                }

                // A successful send clears an earlier error, and notifies listeners only when
                // there was one to clear.
                if (!string.IsNullOrEmpty(room.LastError))
                {
                    room.LastError = "";
                    RoomChanged?.Invoke(room);
                }
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Chat] Сообщение в '" + room.Target + "' не отправлено: " + exception.Message);
                room.LastError = exception.Message;
                RoomChanged?.Invoke(room);
                return false;
            }
        }

        // ── Входящие ────────────────────────────────────────────────────────────

        private void OnReceivedChannelMessage(IApiChannelMessage apiMessage)
        {
            // Room lookup and Append happen inside the posted action, so ChatRoom state is only
            // touched on the main thread.
            Post(() =>
            {
                // Messages on channels that match no room, such as a room just left, are ignored.
                var room = FindRoom(apiMessage.ChannelId, apiMessage.RoomName);
                if (room == null)
                {
                    return;
                }

                if (apiMessage.Code != 0)
                {
                    return; // системное сообщение Nakama, не пользовательское
                }

                var message = ToChatMessage(apiMessage);
                if (message != null && room.Append(message))
                {
                    MessageAppended?.Invoke(room, message);
                }
            });
        }

        private void OnReceivedChannelPresence(IChannelPresenceEvent presenceEvent)
        {
            Post(() =>
            {
                var room = FindRoom(presenceEvent.ChannelId, presenceEvent.RoomName);
                if (room == null)
                {
                    return;
                }

                // Joins are added before leaves are removed, so a session listed in both parts of
                // one event ends up absent.
                room.ApplyPresence(presenceEvent.Joins, presenceEvent.Leaves);
                RoomChanged?.Invoke(room);
            });
        }

        private void Post(Action action)
        {
            // Runs inline when no context was captured or when already on the main thread;
            // otherwise the action is queued and runs later.
            if (mainThreadContext == null || mainThreadContext == SynchronizationContext.Current)
            {
                action();
                return;
            }

            mainThreadContext.Post(_ => action(), null);
        }

        private ChatRoom FindRoom(string channelId, string roomName)
        {
            // The channel id is tried across all rooms first. The room name is only a fallback and
            // matches only rooms the user wants to be in, so a message is not routed into a room
            // that was left.
            foreach (var room in AllRooms)
            {
                if (!string.IsNullOrEmpty(channelId) && room.ChannelId == channelId)
                {
                    return room;
                }
            }

            foreach (var room in AllRooms)
            {
                if (!string.IsNullOrEmpty(roomName) && room.Target == roomName && room.WantJoin)
                {
                    return room;
                }
            }

            return null;
        }

        // ── Разбор ──────────────────────────────────────────────────────────────

        private static ChatMessage ToChatMessage(IApiChannelMessage apiMessage)
        {
            if (apiMessage == null)
            {
                return null;
            }

            // Content that yields no text makes this return null, and callers skip such messages.
            string text = ExtractText(apiMessage.Content);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            return new ChatMessage
            {
                MessageId = apiMessage.MessageId ?? "",
                SenderId = apiMessage.SenderId ?? "",
                Username = apiMessage.Username ?? "",
                Text = text,
                CreateTime = ParseTime(apiMessage.CreateTime),
            };
        }

        /// <summary>Клиент всегда шлет {"text": "..."}; прямой Nakama REST может
        /// прислать произвольную строку — тогда показываем её как есть.</summary>
        private static string ExtractText(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return "";
            }

            try
            {
                // JSON in the client's own format yields its text field; anything that fails to
                // parse falls through to the check below.
                var parsed = JsonUtility.FromJson<ChatMessageContent>(content);
                if (parsed != null && !string.IsNullOrEmpty(parsed.text))
                {
                    return parsed.text;
                }
            }
            catch
            {
                // не наш формат — ниже
            }

            // JSON without usable text yields an empty string, so the message is dropped, while
            // plain text is shown as sent. For example, {"text":"hi"} gives "hi", {"x":1} gives
            // "", and hello gives hello.
            return content.TrimStart().StartsWith("{") ? "" : content;
        }

        private static DateTime ParseTime(string rfc3339)
        {
            // Parsed as UTC. A missing or unparsable value falls back to the current UTC time,
            // which places such a message last when Merge sorts by time.
            if (!string.IsNullOrEmpty(rfc3339) &&
                DateTime.TryParse(rfc3339, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time))
            {
                return time;
            }

            return DateTime.UtcNow;
        }
    }
}
