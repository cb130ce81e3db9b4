/*
 * Drives the lobby screens end to end. Each test signs in through the console, presses buttons and
 * types text with GameConsole commands, and runs engine frames until the screen shows an expected
 * state. It then checks the server's copy of the lobby through a second client on the same
 * account. LobbyGuest wraps a plain Nakama client that plays the other players: it hosts or joins
 * lobbies, readies up and chats over a socket. Every test calls SignIn first, since it installs
 * the engine's main thread and creates the console that Do sends commands to.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using Assets.Scripts.UI;
using HexaWars.NakamaServer;
using HexaWars.Player;
using Nakama;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace HexaWars.Tests
{
    /// <summary>A player beside the screen: the plain NakamaClient on the same RPCs and socket.</summary>
    internal sealed class LobbyGuest
    {
        private readonly IClient client;
        public readonly ISession Session;
        /// <summary>
        /// Filled by the socket's ReceivedChannelMessage handler once JoinChat has connected;
        /// NextMessage takes from it, so messages are read in the order the socket delivered them.
        /// </summary>
        public readonly BlockingCollection<IApiChannelMessage> Messages = new BlockingCollection<IApiChannelMessage>();
        /// <summary>
        /// Stays null until the first JoinChat, so Say and LeaveChat only work after a room has
        /// been joined.
        /// </summary>
        private ISocket socket;

        public LobbyGuest(NakamaStandIn server, string customId, string name = null)
        {
            // autoRefreshSession is off, so the session made in the constructor is the one every
            // later RPC and socket call uses.
            client = new Client("http", server.Host, server.Port, "defaultkey", HttpRequestAdapter.WithGzip(), autoRefreshSession: false);
            // The third argument is Nakama's create flag, so an unknown custom id makes a new
            // account. The call runs on the thread pool and is blocked on with Result, so a
            // failure surfaces as an AggregateException.
            Session = Task.Run(() => client.AuthenticateCustomAsync(customId, name, true)).Result;
        }

        // Off the engine's thread: a blocked frame loop must not be what the client's awaits come back to.
        public JsonNode Rpc(string id, object payload = null) =>
            Task.Run(async () => JsonNode.Parse((await client.RpcAsync(Session, id, JsonSerializer.Serialize(payload ?? new { }))).Payload)).Result;

        /// <summary>
        /// Used as the read of the server's current lobby state. When the lobby no longer exists
        /// the RPC fails and Result throws an AggregateException, which the host-leaving test
        /// checks for.
        /// </summary>
        public JsonNode Lobby(string lobbyId) => Rpc("lobby:join", new { lobby_id = lobbyId });

        /// <summary>
        /// Picks this account's entry from the players array by user id; Single throws if the
        /// account is missing or listed twice.
        /// </summary>
        public JsonNode Me(JsonNode lobby) => lobby["players"].AsArray().Single(p => (string)p["user_id"] == Session.UserId);

        /// <summary>
        /// Colour, spawn point and ready go in one update. spawn is an index into the spawn
        /// dropdown's choices, where 0 is Random, 1 South and 2 North on the test maps.
        /// </summary>
        public void Ready(string lobbyId, string color, int spawn) =>
            Rpc("lobby:update_player", new { lobby_id = lobbyId, color, spawn_point = spawn, ready = true, ai_user_id = "" });

        /// <summary>
        /// Connects the socket lazily on the first room and reuses it for later ones. The message
        /// handler is hooked before ConnectAsync, so nothing delivered after connecting is lost.
        /// The room is joined with persistence on and hidden off.
        /// </summary>
        public IChannel JoinChat(string room) => Task.Run(async () =>
        {
            if (socket == null)
            {
                socket = Nakama.Socket.From(client);
                socket.ReceivedChannelMessage += Messages.Add;
                await socket.ConnectAsync(Session);
            }
            return await socket.JoinChatAsync(room, ChannelType.Room, true, false);
        }).Result;

        /// <summary>
        /// The content is a JSON object with a text field, the same shape NextMessage parses back.
        /// </summary>
        public void Say(IChannel channel, string text) =>
            Task.Run(() => socket.WriteChatMessageAsync(channel, JsonSerializer.Serialize(new { text }))).Wait();

        public void LeaveChat(IChannel channel) => Task.Run(() => socket.LeaveChatAsync(channel)).Wait();

        /// <summary>
        /// Waits up to ten seconds for a message from any joined channel and fails the test with
        /// "no chat message came" if none arrives.
        /// </summary>
        public string NextMessage()
        {
            Assert.True(Messages.TryTake(out IApiChannelMessage message, TimeSpan.FromSeconds(10)), "no chat message came");
            return (string)JsonNode.Parse(message.Content)["text"];
        }
    }

    // The lobby jobs through LobbyMenuController, as the player starts the client, on a Nakama stand-in whose game server
    // address has nothing listening (the clients then show the connect error). The screen signs in with a pasted token;
    // "me" is the same account on a plain client, to read what the server keeps.
    public class LobbyScreenTests : IDisposable
    {
        private readonly NakamaStandIn server = NakamaStandIn.Start(gameServer: "127.0.0.1:" + FreePort());
        private GameConsole console;
        private LobbyGuest me;

        // In the test, not the constructor: the engine's main thread is the test's (xunit gives each test its own context).
        private void SignIn()
        {
            Engine.InstallMainThread();
            // A random profile directory under the temp path gives each sign-in an empty profile
            // of its own.
            console = StartTests.StartClient(options: new PlayerOptions
            {
                ProfileDir = Path.Combine(Path.GetTempPath(), "hexawars-tests", Path.GetRandomFileName()),
                NakamaHost = server.Host, NakamaPort = server.Port,
            });
            // Signs in on the manual token path. The token tok-host is the same account that the
            // plain client reaches below with the custom id itch:tok-host.
            Do("click ManualTokenToggleButton", "type ManualTokenField tok-host", "click ManualTokenSignInButton");
            // The test also waits for the credits label to fill, not just for the panel to appear,
            // so the menu has its account data before the test goes on.
            Assert.True(Until(() => Shown("MainMenuPanel") && Text("MainMenuCreditsLabel") != ""));
            me = new LobbyGuest(server, "itch:tok-host");
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Binding port 0 on loopback lets the OS pick a free port; the listener is stopped at
        /// once, leaving an address that nothing listens on.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The console returns an empty string on success. Any other reply fails the test, such as
        /// the "is disabled" text for a disabled button.
        /// </summary>
        private void Do(params string[] lines)
        {
            foreach (string line in lines)
                Assert.Equal("", console.Execute(line));
        }

        private static bool Until(Func<bool> done) => MapTests.RunUntil(done);
        /// <summary>
        /// Shown is false when the element does not exist. Text and Dropdown cast the element, so
        /// they throw if it is missing or of another type.
        /// </summary>
        private static bool Shown(string name) => GameConsole.Find(name) is VisualElement e && GameConsole.IsShown(e);
        private static string Text(string name) => ((TextElement)GameConsole.Find(name)).text;
        private static DropdownField Dropdown(string name) => (DropdownField)GameConsole.Find(name);
        private static VisualElement[] Cards() => GameConsole.Find("UnitCatalogScroll").Query<VisualElement>(className: "us-card").ToList().ToArray();
        /// <summary>
        /// All text elements under the named one in tree order, so a whole list can be compared row
        /// by row and field by field.
        /// </summary>
        private static string[] Texts(string name) => GameConsole.Find(name).Query<TextElement>().ToList().Select(t => t.text).ToArray();

        // A change the screen sends: done once the server has it and the answers in flight are shown.
        private void Apply(string line, Func<bool> applied)
        {
            Do(line);
            Assert.True(Until(applied));
            // Settling after the server has the change lets answers still in flight reach the
            // screen before the next step reads or changes it.
            Settle();
        }

        /// <summary>
        /// The condition turns true only with the passing of time, so this runs frames for about
        /// 0.3 seconds of wall time; RunUntil's 20-second limit never cuts it short.
        /// </summary>
        private static void Settle()
        {
            DateTime settled = DateTime.UtcNow.AddSeconds(0.3);
            MapTests.RunUntil(() => DateTime.UtcNow > settled);
        }

        /// <summary>
        /// The id is not read from the screen. It comes from the server's lobby list, taking the
        /// lobby this account created; Single assumes exactly one such lobby is listed.
        /// </summary>
        private string CreateLobby(string mapButton = "SelectTestMapButton")
        {
            Do("click BattlefieldButton", "click CreateLobbyButton", "click " + mapButton);
            Assert.True(Until(() => Shown("LobbyRoomPanel") && Texts("PlayersScroll").Length > 0));
            return (string)me.Rpc("lobby:list")["lobbies"].AsArray().Single(l => (string)l["creator_user_id"] == me.Session.UserId)["lobby_id"];
        }

        // The guest hosts a lobby on TestMap01; the screen joins it from the rooms list and gets Ready; the guest starts.
        private (LobbyGuest host, string lobbyId) EnterSquadPick(string mode)
        {
            var host = new LobbyGuest(server, "dev:Guest", "Guest");
            string id = (string)host.Rpc("lobby:create", new { map_name = "TestMap01" })["lobby_id"];
            // visibility 0 keeps the lobby listed (the screen's Private choice stores 1).
            // units_per_player 3 sets the squad size that the squad pick tests count toward.
            host.Rpc("lobby:update_settings", new { lobby_id = id, visibility = 0, fog_of_war = true, turn_timeout = 60, units_per_player = 3, match_mode = mode });
            // The host readies on Red at South before the screen joins.
            host.Ready(id, "Red", 1);
            Do("click BattlefieldButton");
            Assert.True(Until(() => Shown("Join")));
            Do("click Join");
            // The second row's colour dropdown appearing means the screen has drawn both seats.
            Assert.True(Until(() => Shown("LobbyRoomPanel") && GameConsole.Find(".mm-col-color#2") is DropdownField));
            // Ready is confirmed through the server's lobby rather than the button text, so the
            // host's start cannot race ahead of it.
            Apply("click ReadyButton", () => (bool)me.Me(me.Lobby(id))["ready"]);
            host.Rpc("lobby:start", new { lobby_id = id });
            // Waiting for cards as well as the panel means the unit list for squad picking has
            // loaded.
            Assert.True(Until(() => Shown("UnitSelectPanel") && Cards().Length > 0));
            return (host, id);
        }

        [Fact]
        public void Rooms_ListLobbiesWithJoinOrFull_RefreshFindsNewOnes_JoinOpensTheRoom()
        {
            SignIn();
            Do("click BattlefieldButton");
            Assert.True(Until(() => Text("RoomsSummaryLabel") == "No lobbies waiting for players"));

            // Ann's lobby on kidsroom1 gets an AI in seat 2, which fills both seats, so it is
            // listed as Full. Bo's lobby keeps a free seat and is listed with Join.
            var full = new LobbyGuest(server, "dev:Ann", "Ann");
            string fullId = (string)full.Rpc("lobby:create", new { map_name = "kidsroom1" })["lobby_id"];
            full.Rpc("lobby:set_slot", new { lobby_id = fullId, slot = 2, kind = "ai" });
            var open = new LobbyGuest(server, "dev:Bo", "Bo");
            string openId = (string)open.Rpc("lobby:create", new { map_name = "TestMap01" })["lobby_id"];
            Do("click RefreshButton");
            Assert.True(Until(() => Text("RoomsSummaryLabel") == "2 lobbies waiting for players"));
            // Each room row reads: map title, host line with the AI count, seats taken out of
            // seats, and the action button; Ann's room comes before Bo's.
            Assert.Equal(new[] { "Kids room", "Host: Ann  ·  1 AI", "2 / 2", "Full", "Test map 01", "Host: Bo", "1 / 2", "Join" }, Texts("RoomsScroll"));
            // The disabled Full button is not clicked; the console reports it instead.
            Assert.Equal("click: 'Full' is disabled", console.Execute("click Full"));

            Do("click Join");
            Assert.True(Until(() => Shown("LobbyRoomPanel") && Texts("PlayersScroll").Contains(me.Session.Username)));
            // The join is checked on the server through Bo's client, which now counts two players.
            Assert.Equal(2, open.Lobby(openId)["players_count"].GetValue<int>());
            Assert.Equal("Test map 01  ·  Host: Bo  ·  Seats: 2/2", Text("LobbySubtitleLabel"));
            // Only the host gets a start button, so it stays hidden for a player who joined.
            Assert.False(Shown("StartGameButton"));
        }

        [Theory]
        [InlineData("SelectTestMapButton", "Test map 01", "Random,South,North", "3 [3..8]")]
        public void CreateLobby_TakesTheMapsSpawnPointsAndUnitLimitsFromTheMapServer(string button, string map, string spawns, string units)
        {
            SignIn();
            string id = CreateLobby(button);
            Assert.Equal(map, Text("SelectedMapNameLabel"));
            // Random is offered first, ahead of the map's own spawn zones.
            Assert.Equal(spawns, string.Join(",", Dropdown(".mm-col-spawn").choices));
            SliderInt slider = (SliderInt)GameConsole.Find("UnitsPerPlayerSlider");
            // Formatted as value [low..high]: the lobby starts at 3 units within the 3..8 range
            // the map allows.
            Assert.Equal(units, $"{slider.value} [{slider.lowValue}..{slider.highValue}]");
            Assert.Equal("Red", Dropdown(".mm-col-color").value);
            Assert.Equal("Waiting players...", Text("StartGameButton"));
            Assert.StartsWith("No opponent: the match will run as casual", Text("StartHintLabel"));
            Assert.Equal(map, (string)me.Lobby(id)["map_info"]["MapName"]);
        }

        [Fact]
        public void LobbyRoom_HostSettingsAndSlotKinds_ReachTheServer_AndTheHostLeavingClosesTheLobby()
        {
            SignIn();
            string id = CreateLobby();
            JsonNode Lobby() => me.Lobby(id);
            // Each tuple holds a console choice and the expected JSON text of that setting on the
            // server. match_mode compares as a quoted string; the others compare as bare numbers
            // or booleans.
            foreach ((string line, string key, string value) in new[]
            {
                ("choose VisibilityGroup Private", "visibility", "1"), ("choose FogOfWarToggle off", "fog_of_war", "false"),
                ("choose TurnTimeoutField 90", "turn_timeout", "90"), ("choose UnitsPerPlayerSlider 5", "units_per_player", "5"),
                ("choose MatchModeGroup Casual", "match_mode", "\"casual\""),
            })
                Apply(line, () => Lobby()["settings"][key].ToJsonString() == value);

            // Making seat 2 an AI seat adds a player listed as Bot 2 (AI). The hint below reflects
            // the Casual mode chosen in the loop above.
            Apply("choose .mm-slot-kind AI Player", () => Texts("PlayersScroll").Contains("Bot 2 (AI)"));
            Assert.Equal("Casual match: squads come from the catalogue and nothing is awarded afterwards.", Text("StartHintLabel"));
            // The host sets the AI's colour and spawn through the second row; players[1] is the
            // AI's entry on the server.
            Apply("choose .mm-col-color#2 Yellow", () => (string)Lobby()["players"][1]["color"] == "Yellow");
            Apply("choose .mm-col-spawn#2 North", () => (int)Lobby()["players"][1]["spawn_point"] == 2);
            Assert.Equal(("Yellow", "North"), (Dropdown(".mm-col-color#2").value, Dropdown(".mm-col-spawn#2").value));
            Assert.Equal("Seats: 2/2  ·  no open seats left for players", Text("SlotsHintLabel"));
            // Closing the seat removes the AI, leaving one player and one closed slot. Reopening
            // the seat empties the closed list and leaves the seat free again.
            Apply("choose .mm-slot-kind Closed", () => Lobby()["closed_slots"].AsArray().Count == 1 && (int)Lobby()["players_count"] == 1);
            Apply("choose .mm-slot-kind Open", () => Lobby()["closed_slots"].AsArray().Count == 0);
            Assert.StartsWith("Seats: 1/2  ·  switch a free seat", Text("SlotsHintLabel"));

            // The host leaving deletes the lobby, so the next read fails with the server's
            // not-found error wrapped by Result.
            Do("click LeaveLobbyButton");
            Assert.True(Until(() => Shown("RoomsListPanel")));
            Assert.Contains("Lobby not found", Assert.Throws<AggregateException>(() => Lobby()).InnerException.Message);
        }

        [Fact]
        public void LobbyRoom_ReadyIsRefusedForAColourOrSpawnHeldByAReadyPlayer_AndTheHostStartsOnceAllAreReady()
        {
            SignIn();
            string id = CreateLobby();
            JsonNode Mine() => me.Me(me.Lobby(id));
            var guest = new LobbyGuest(server, "dev:Guest", "Guest");
            guest.Rpc("lobby:join", new { lobby_id = id });
            // The guest readies on Blue at South (spawn 1).
            guest.Ready(id, "Blue", 1);
            // The last five texts of the players list are the guest's row: seat number, name,
            // colour, spawn and ready mark.
            Assert.True(Until(() => Texts("PlayersScroll").TakeLast(5).SequenceEqual(new[] { "2", "Guest", "Blue", "South", "✓" })));
            // The start button stays disabled while the host is not ready.
            Assert.Equal(("Waiting players...", false), (Text("StartGameButton"), GameConsole.Find("StartGameButton").enabledSelf));

            // refused on the screen, without asking the server; the conflicting field is marked; Random is no conflict
            foreach ((string color, int spawn, string marked) in new[] { ("Blue", 0, ".mm-col-color"), ("Red", 1, ".mm-col-spawn") })
            {
                // Round one takes Blue with Random spawn, so only the colour clashes. Round two
                // takes Red and South, so only the spawn clashes with the guest.
                Apply("choose .mm-col-color " + color, () => (string)Mine()["color"] == color);
                // choices[spawn] turns the spawn index into the dropdown's label, e.g. 1 becomes
                // South.
                Apply("choose .mm-col-spawn " + Dropdown(".mm-col-spawn").choices[spawn], () => (int)Mine()["spawn_point"] == spawn);
                Do("click ReadyButton");
                // The mark is checked right after the click, before any frame runs, so it comes
                // from the screen's own check.
                Assert.True(Dropdown(marked).ClassListContains("mm-field--conflict"));
                Settle();
                // Even after settling, the button still offers Ready and the server has the player
                // unready.
                Assert.Equal(("Ready", false), (Text("ReadyButton"), (bool)Mine()["ready"]));
            }

            // North is held by no one, so the ready below goes through.
            Apply("choose .mm-col-spawn North", () => (int)Mine()["spawn_point"] == 2);
            Apply("click ReadyButton", () => (bool)Mine()["ready"]);
            // Once everyone is ready, the host's start button becomes enabled and its text
            // changes.
            Assert.True(Until(() => Text("ReadyButton") == "Not Ready" && GameConsole.Find("StartGameButton").enabledSelf));
            Assert.Equal("Start Match", Text("StartGameButton"));
            Do("click StartGameButton");
            Assert.True(Until(() => Shown("UnitSelectPanel")));
            // The server side moves the lobby to unit_select, read here through the guest's
            // client.
            Assert.Equal("unit_select", (string)guest.Lobby(id)["status"]);
        }

        [Fact]
        public void SquadPick_Casual_FromTheCatalogue_PicksShownForEveryone_TheDeadlineLeadsToServerReadyAndTheConnect()
        {
            SignIn();
            (LobbyGuest host, string id) = EnterSquadPick("casual");
            // Casual mode shows the whole catalogue, one card per unit type, in this order.
            Assert.Equal(new[] { "Scout", "Tank", "Artillery", "Engineer", "Rocket Launcher", "Infantry Squad" },
                Cards().Select(c => c.Q<Label>(className: "us-card-name").text));
            // "0:5" means 50 to 59 seconds are left on the pick timer. The second argument shows
            // the label's text if the wait fails.
            Assert.True(Until(() => Text("UnitSelectStatusLabel").StartsWith("Starts in: 0:5")), Text("UnitSelectStatusLabel"));

            // Each click on a card adds one unit, so two clicks on Tank give two Tanks. The host
            // picks type 1, shown as Scout.
            Do("click Tank");
            Assert.True(Until(() => Text("SquadCountLabel") == "1 / 3"));
            Do("click Tank");
            host.Rpc("lobby:pick_unit_type", new { lobby_id = id, unit_type = 1 });
            // The strip shows everyone's picks: the host's Scout and this player's two Tanks.
            // SquadCountLabel counts only this player's picks.
            Assert.True(Until(() => Text("SquadCountLabel") == "2 / 3"
                && GameConsole.Find("PlayersUnitsScroll").Query<VisualElement>(className: "us-mini").ToList().Select(i => i.tooltip)
                       .SequenceEqual(new[] { "Scout · Scout", "Tank · Tank", "Tank · Tank" })));

            server.Clock = () => DateTimeOffset.UtcNow.AddSeconds(server.Backend.UnitSelectSeconds);
            server.Backend.Tick(); // the deadline: the server completes the squads and hands the game server
            Assert.True(Until(() => Shown("MatchLoadingBackButton")));
            // The game server address has nothing listening, so loading ends in the connect error.
            Assert.Equal("Could not connect to the game server.", Text("MatchLoadingLabel"));
            // The two Tanks (type 2) are kept, and the server filled the third place with type 3.
            Assert.Equal(new[] { 2, 2, 3 }, ClientSquadSelection.Chosen.Select(u => u.UnitType));
            Do("click MatchLoadingBackButton");
            Assert.True(Until(() => Shown("MainMenuPanel") && Text("MainMenuCreditsLabel") != ""));
        }

        // The server_ready push is the lobby the client enters the match with: its squad and team chat, whatever came before.
        [Fact]
        public void ServerReady_TheClientEntersWithTheSquadAndTeamChatOfThatPush()
        {
            SignIn();
            string id = CreateLobby();
            JsonNode lobby = me.Lobby(id);
            // A server_ready lobby is built from the real one, with a one-Tank squad and a team
            // chat target for this account.
            lobby["status"] = "server_ready";
            lobby["server"] = new JsonObject { ["host"] = server.Backend.GameServerHost, ["port"] = server.Backend.GameServerPort };
            me.Me(lobby)["units"] = new JsonArray(new JsonObject { ["global_unit_id"] = "", ["unit_type"] = 2, ["name"] = "Tank" });
            me.Me(lobby)["team_chat_target"] = "team-" + id;
            // The backend's non-public Realtime field is read by reflection. Its Notify pushes the
            // edited lobby as lobby_updated to this user alone.
            object realtime = typeof(BackendState).GetField("Realtime", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(server.Backend);
            realtime.GetType().GetMethod("Notify").Invoke(realtime, new object[] { new[] { me.Session.UserId }, "lobby_updated", lobby.ToJsonString() });

            Assert.True(Until(() => Shown("MatchLoadingBackButton")));
            // The squad the client keeps is the push's single Tank.
            Assert.Equal(new[] { 2 }, ClientSquadSelection.Chosen.Select(u => u.UnitType));
            Assert.Equal("team-" + id, ClientManager.Instance.TeamChatTarget);
        }

        [Fact]
        public void SquadPick_Standard_FromTheGarage_AWornUnitIsRefused()
        {
            SignIn();
            (_, string id) = EnterSquadPick("standard");
            // Standard mode fills squads from the garage, so the plain client reads the same
            // inventory the screen shows.
            JsonArray garage = me.Rpc("unit:get_inventory")["units"].AsArray();
            Assert.True(Until(() => Cards().Length == garage.Count));

            // Clicking the worn unit's card only shows the workshop hint. Picking Scout afterwards
            // still makes the squad's first unit.
            Do("click .us-card--broken");
            Assert.EndsWith("send it to the workshop", Text("UnitSelectHintLabel"));
            Do("click Scout");
            Assert.True(Until(() => Text("SquadCountLabel") == "1 / 3"));
            // The server stores the garage unit's global id, here that of Scout 01.
            Assert.Equal((string)garage.First(u => (string)u["name"] == "Scout 01")["global_unit_id"], (string)me.Me(me.Lobby(id))["units"][0]["global_unit_id"]);
            Assert.Contains("Scout 01", Texts("MySquadScroll"));
        }

        [Fact]
        public void Chat_GlobalInTheMainMenu_AndTheLobbyRoomWithItsHistoryAndPresences()
        {
            SignIn();
            var guest = new LobbyGuest(server, "dev:Guest", "Guest");
            IChannel global = guest.JoinChat("global");
            guest.Say(global, "hello all");
            // The screen shows global chat messages as "name: text".
            Assert.True(Until(() => Texts("MainMenuChat").Any(t => t.EndsWith("Guest: hello all"))));
            // Return in the chat input sends the message to the global room, which the guest reads
            // back.
            Do("type ChatInput hi guest", "key Return");
            Assert.Equal("hi guest", guest.NextMessage());

            string id = (string)guest.Rpc("lobby:create", new { map_name = "TestMap01" })["lobby_id"];
            IChannel room = guest.JoinChat("lobby-" + id);
            // This message is sent before the screen joins, so it can only appear through the
            // room's history.
            guest.Say(room, "said before you came");
            Do("click BattlefieldButton");
            Assert.True(Until(() => Shown("Join")));
            Do("click Join");
            Assert.True(Until(() => Shown("LobbyRoomChat") && Texts("LobbyRoomChat").Any(t => t.EndsWith("Guest: said before you came"))));
            // The count covers both presences in the lobby room: the guest and this player.
            Assert.Equal("2 online", Text("ChatStatusLabel"));
            Do("type ChatInput ready when you are", "click ChatSendButton");
            Assert.Equal("ready when you are", guest.NextMessage());
            // The guest leaving the room drops the presence count to one.
            guest.LeaveChat(room);
            Assert.True(Until(() => Text("ChatStatusLabel") == "1 online"));

            // a team room asked for while another is still being joined (the backend holds both answers): the newer one is joined
            NakamaChatManager chat = MyNakamaManager.Instance.Chat;
            lock (typeof(BackendState).GetField("Sync", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(server.Backend))
            {
                _ = chat.JoinTeamRoomAsync("team-a");
                _ = chat.JoinTeamRoomAsync("team-b");
            }
            // The team room is read only after the requests are released; Until waits for it to
            // settle on team-b.
            ChatRoom team = chat.GetRoom(ChatRoomKind.Team);
            Assert.True(Until(() => team.Connected && team.Target == "team-b"));
        }

        [Fact]
        public void MatchHistory_ListsMyMatches_AndOpensAMatchsStats()
        {
            SignIn();
            Do("click MatchHistoryButton");
            // A fresh account starts with an empty history.
            Assert.True(Until(() => Text("MatchHistoryStatusLabel") == "No matches yet."));
            Do("click MatchHistoryBackButton");

            // a match of mine that reached the game server: against an AI seat, casual, squads picked
            string id = (string)me.Rpc("lobby:create", new { map_name = "kidsroom1" })["lobby_id"];
            me.Rpc("lobby:set_slot", new { lobby_id = id, slot = 2, kind = "ai" });
            me.Rpc("lobby:update_settings", new { lobby_id = id, visibility = 0, fog_of_war = false, turn_timeout = 60, units_per_player = 3, match_mode = "casual" });
            me.Ready(id, "Red", 1);
            me.Rpc("lobby:start", new { lobby_id = id });
            for (int i = 0; i < 3; i++)
                me.Rpc("lobby:pick_unit_type", new { lobby_id = id, unit_type = 2 });

            // Opening the history again reloads the list, which now includes the new match.
            Do("click MatchHistoryButton");
            Assert.True(Until(() => Shown("MatchHistoryOpen1")));
            // The row reads: map title, a loosely matched middle part, both players, then the
            // status started.
            Assert.Matches($"^Kids room · .+ · {me.Session.Username}, Bot 2 · started$", Texts("MatchHistoryScroll")[0]);
            // MatchHistoryOpen1 is the open button of the first row.
            Do("click MatchHistoryOpen1");
            Assert.True(Until(() => Shown("MatchStatsPanel") && Text("MatchStatsSubtitle").StartsWith("Kids room")));
            Assert.Contains("Bot 2", string.Join(" ", Texts("MatchStatsPlayers")));
            Do("click MatchStatsCloseButton");
            Assert.True(Until(() => Shown("MatchHistoryPanel")));
        }
    }
}
