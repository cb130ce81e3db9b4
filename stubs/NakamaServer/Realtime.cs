// Stand-in for Nakama's realtime socket (/ws): the JSON envelopes with "cid" that NakamaClient's Socket sends and
// reads — chat rooms with presences and kept history (channel_join, channel_leave, channel_message_send, ping) and
// the server's "notifications" pushes (lobby_updated, lobby_closed).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace HexaWars.NakamaServer
{
    internal class Realtime
    {
        private class Connection
        {
            public string SessionId;
            public string UserId;
            public string Username;
            public WebSocket Socket;
            public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

            public void Send(JsonObject envelope) => Outbox.Writer.TryWrite(envelope.ToJsonString(BackendState.JsonOptions));
        }

        private class Member
        {
            public Connection Connection;
            public bool Hidden;
            public bool Persistence;
        }

        private class Room
        {
            public string Name;
            public string Id => "2..." + Name; // Nakama: mode.subject.subcontext.label, mode 2 = room
            public readonly List<Member> Members = new List<Member>();
            /// <summary>
            /// Messages are kept only in memory, for as long as this Realtime lives. The Nakama
            /// server stores persistent channel messages in its database, so they outlive a restart
            /// there.
            /// </summary>
            public readonly List<JsonObject> History = new List<JsonObject>();
        }

        private readonly BackendState backend;
        private readonly List<Connection> connections = new List<Connection>();
        private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();

        public Realtime(BackendState backend)
        {
            this.backend = backend;
        }

        private object Sync => backend.Sync;

        public bool IsOnline(string userId)
        {
            lock (Sync)
                return connections.Any(c => c.UserId == userId);
        }

        /// <summary>Pushes one notification to every socket of these users (in order: enqueued under the lock).</summary>
        public void Notify(IEnumerable<string> userIds, string subject, string content)
        {
            lock (Sync)
            {
                var users = new HashSet<string>(userIds);
                var notification = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["subject"] = subject,
                    ["content"] = content,
                    ["code"] = 1,
                    ["sender_id"] = "",
                    ["create_time"] = BackendState.Rfc3339(backend.Clock()),
                    ["persistent"] = false,
                };
                string json = new JsonObject { ["notifications"] = new JsonObject { ["notifications"] = new JsonArray(notification) } }.ToJsonString(BackendState.JsonOptions);
                foreach (Connection connection in connections.Where(c => users.Contains(c.UserId)))
                    connection.Outbox.Writer.TryWrite(json);
            }
        }

        public void CloseAll()
        {
            lock (Sync)
                foreach (Connection connection in connections)
                    connection.Socket.Abort();
        }

        // ── The socket ──────────────────────────────────────────────────────────

        public async Task HandleAsync(HttpContext context)
        {
            JsonObject token = backend.ValidateToken(context.Request.Query["token"]);
            if (!context.WebSockets.IsWebSocketRequest || token == null)
            {
                await NakamaStandIn.WriteError(context, token == null ? RpcException.Unauthenticated("Auth token invalid") : RpcException.BadInput("A WebSocket upgrade is expected."));
                return;
            }

            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            var connection = new Connection { SessionId = Guid.NewGuid().ToString(), UserId = (string)token["uid"], Username = (string)token["usn"], Socket = socket };
            lock (Sync)
                connections.Add(connection);
            Task writer = WriteLoopAsync(connection);
            try
            {
                await ReadLoopAsync(connection);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
            {
                // the client went away
            }
            finally
            {
                lock (Sync)
                {
                    connections.Remove(connection);
                    foreach (Room room in rooms.Values)
                        LeaveRoom(connection, room);
                }
                connection.Outbox.Writer.TryComplete();
                await writer;
                if (socket.State == WebSocketState.CloseReceived)
                {
                    try
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    catch (WebSocketException)
                    {
                        // already gone
                    }
                }
            }
        }

        private async Task ReadLoopAsync(Connection connection)
        {
            var buffer = new byte[16 * 1024];
            var message = new List<byte>();
            while (connection.Socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await connection.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                if (!result.EndOfMessage)
                    continue;
                string text = Encoding.UTF8.GetString(message.ToArray());
                message.Clear();
                Handle(connection, text);
            }
        }

        private static async Task WriteLoopAsync(Connection connection)
        {
            try
            {
                await foreach (string text in connection.Outbox.Reader.ReadAllAsync())
                    if (connection.Socket.State == WebSocketState.Open)
                        await connection.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
                // the client went away
            }
        }

        private void Handle(Connection connection, string text)
        {
            JsonObject envelope;
            try
            {
                envelope = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                envelope = null;
            }
            string cid = BackendState.Str(envelope, "cid");
            lock (Sync)
            {
                try
                {
                    // Only channel join, channel leave, channel message send and ping are handled.
                    // Every other envelope the Nakama socket accepts, such as match, party or
                    // status messages, gets the "Unrecognized message" error reply.
                    if (envelope?["channel_join"] is JsonObject join)
                        Reply(connection, cid, "channel", Join(connection, join));
                    else if (envelope?["channel_leave"] is JsonObject leave)
                    {
                        if (rooms.Values.FirstOrDefault(r => r.Id == BackendState.Str(leave, "channel_id")) is Room room)
                            LeaveRoom(connection, room);
                        Reply(connection, cid, null, null);
                    }
                    else if (envelope?["channel_message_send"] is JsonObject send)
                        Reply(connection, cid, "channel_message_ack", Send(connection, send));
                    else if (envelope != null && envelope.ContainsKey("ping"))
                        Reply(connection, cid, "pong", new JsonObject());
                    else
                        throw new RpcException(400, 1, "Unrecognized message.");
                }
                catch (Exception ex)
                {
                    if (ex is not RpcException)
                        Console.Error.WriteLine("[NakamaServer] socket: " + ex);
                    int code = ex is RpcException refusal ? refusal.Code : 0;
                    var error = new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = ex.Message } };
                    if (cid.Length > 0)
                        error["cid"] = cid;
                    connection.Send(error);
                }
            }
        }

        private static void Reply(Connection connection, string cid, string key, JsonObject body)
        {
            var envelope = new JsonObject();
            if (cid.Length > 0)
                envelope["cid"] = cid;
            if (key != null)
                envelope[key] = body;
            if (cid.Length > 0 || key != null)
                connection.Send(envelope);
        }

        private static JsonObject Presence(Member member) => new JsonObject
        {
            ["user_id"] = member.Connection.UserId,
            ["session_id"] = member.Connection.SessionId,
            ["username"] = member.Connection.Username,
            ["persistence"] = member.Persistence,
        };

        private static void Broadcast(Room room, Connection except, JsonObject envelope)
        {
            foreach (Member member in room.Members.Where(m => m.Connection != except))
                member.Connection.Send(envelope);
        }

        private static JsonObject PresenceEvent(Room room, string key, Member member) => new JsonObject
        {
            ["channel_presence_event"] = new JsonObject
            {
                ["channel_id"] = room.Id,
                ["room_name"] = room.Name,
                [key] = new JsonArray(Presence(member)),
            },
        };

        private JsonObject Join(Connection connection, JsonObject join)
        {
            string target = BackendState.Str(join, "target").Trim();
            // The Nakama server also joins direct-message (type 2) and group (type 3) channels.
            // This stub refuses both with code 3, like any other non-room type.
            if (BackendState.Int(join, "type") != 1)
                throw new RpcException(400, 3, "Only chat rooms (type 1) are kept by this server.");
            if (target.Length == 0 || target.Length > 64)
                throw new RpcException(400, 3, "Invalid room name.");
            if (!rooms.TryGetValue(target, out Room room))
                rooms[target] = room = new Room { Name = target };

            Member self = room.Members.Find(m => m.Connection == connection);
            bool wasVisible = self != null && !self.Hidden;
            if (self == null)
            {
                self = new Member { Connection = connection };
                room.Members.Add(self);
            }
            self.Hidden = BackendState.Bool(join, "hidden", false);
            self.Persistence = BackendState.Bool(join, "persistence", false);
            if (!self.Hidden && !wasVisible)
                Broadcast(room, connection, PresenceEvent(room, "joins", self));
            else if (self.Hidden && wasVisible)
                Broadcast(room, connection, PresenceEvent(room, "leaves", self));

            var presences = new JsonArray();
            foreach (Member member in room.Members.Where(m => !m.Hidden || m == self))
                presences.Add(Presence(member));
            return new JsonObject { ["id"] = room.Id, ["presences"] = presences, ["self"] = Presence(self), ["room_name"] = room.Name };
        }

        private static void LeaveRoom(Connection connection, Room room)
        {
            Member member = room.Members.Find(m => m.Connection == connection);
            if (member == null)
                return;
            room.Members.Remove(member);
            if (!member.Hidden)
                Broadcast(room, connection, PresenceEvent(room, "leaves", member));
        }

        private JsonObject Send(Connection connection, JsonObject send)
        {
            string channelId = BackendState.Str(send, "channel_id");
            Room room = rooms.Values.FirstOrDefault(r => r.Id == channelId);
            Member member = room?.Members.Find(m => m.Connection == connection) ?? throw new RpcException(400, 3, "You are not in channel " + channelId + ".");
            string content = BackendState.Str(send, "content");
            try
            {
                if (JsonNode.Parse(content) is not JsonObject)
                    throw new JsonException();
            }
            catch (JsonException)
            {
                throw new RpcException(400, 3, "Message content must be a valid JSON object.");
            }

            string now = BackendState.Rfc3339(backend.Clock());
            var message = new JsonObject
            {
                ["channel_id"] = room.Id,
                ["message_id"] = Guid.NewGuid().ToString(),
                ["code"] = 0,
                ["sender_id"] = connection.UserId,
                ["username"] = connection.Username,
                ["content"] = content,
                ["create_time"] = now,
                ["update_time"] = now,
                ["persistent"] = member.Persistence,
                ["room_name"] = room.Name,
            };
            if (member.Persistence)
                room.History.Add(message);
            Broadcast(room, connection, new JsonObject { ["channel_message"] = message.DeepClone() });

            var ack = (JsonObject)message.DeepClone();
            ack.Remove("sender_id");
            ack.Remove("content");
            return ack;
        }

        // ── History (GET /v2/channel/{channelId}) ───────────────────────────────

        /// <summary>The kept messages of a room as ApiChannelMessageList; forward=false lists the newest first.</summary>
        public string History(string channelId, int limit, bool forward, string cursor)
        {
            if (channelId == null || !channelId.StartsWith("2...", StringComparison.Ordinal))
                throw RpcException.BadInput("Invalid channel ID.");
            limit = limit <= 0 ? 100 : Math.Min(limit, 100);
            int offset = 0;
            if (!string.IsNullOrEmpty(cursor) && !int.TryParse(Encoding.UTF8.GetString(Convert.FromBase64String(cursor)), out offset))
                throw RpcException.BadInput("Cursor is invalid.");
            lock (Sync)
            {
                List<JsonObject> all = rooms.TryGetValue(channelId.Substring(4), out Room room) ? room.History.ToList() : new List<JsonObject>();
                if (!forward)
                    all.Reverse();
                var page = new JsonArray();
                foreach (JsonObject message in all.Skip(offset).Take(limit))
                    page.Add(message.DeepClone());
                var list = new JsonObject { ["messages"] = page };
                if (offset + limit < all.Count)
                    list["next_cursor"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((offset + limit).ToString()));
                if (offset > 0)
                    list["prev_cursor"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Math.Max(0, offset - limit).ToString()));
                return list.ToJsonString(BackendState.JsonOptions);
            }
        }
    }
}
