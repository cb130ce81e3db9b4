using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using HexaWars.NakamaServer;
using Nakama;
using Xunit;

namespace HexaWars.Tests
{
    /// <summary>Rule tests of the Nakama stand-in, driven in-process with the real NakamaClient.</summary>
    public abstract class NakamaServerTestBase : IDisposable
    {
        protected readonly NakamaStandIn Server;
        protected readonly IClient Client;
        protected DateTimeOffset Now = new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);

        protected NakamaServerTestBase()
        {
            string maps = Path.Combine(Path.GetTempPath(), "hexawars-nakama-maps", Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(maps, "TestMap01", "StandaloneWindows64"));
            File.WriteAllText(Path.Combine(maps, "TestMap01", "StandaloneWindows64", "MapDefinition.json"),
                "{\"MapId\":\"TestMap01\",\"MapName\":\"Test Map\",\"MaxPlayers\":3,\"MinUnitsPerPlayer\":2,\"SpawnPoints\":["
                + "{\"Name\":\"North\",\"TeamId\":1,\"CellsQnt\":4},{\"Name\":\"South\",\"TeamId\":2,\"CellsQnt\":4},{\"Name\":\"East\",\"TeamId\":3,\"CellsQnt\":4}]}");
            Server = NakamaStandIn.Start(mapsDir: maps);
            Server.Clock = () => Now;
            Client = new Client("http", Server.Host, Server.Port, "defaultkey", HttpRequestAdapter.WithGzip(), autoRefreshSession: false);
        }

        public void Dispose() => Server.Dispose();

        protected Task<ISession> SignIn(string name) => Client.AuthenticateCustomAsync("dev:" + name, name, true);

        protected async Task<JsonNode> Rpc(ISession session, string id, object payload = null)
        {
            IApiRpc answer = await Client.RpcAsync(session, id, JsonSerializer.Serialize(payload ?? new { }));
            return JsonNode.Parse(answer.Payload);
        }

        /// <summary>The refusal text the screen would show.</summary>
        protected async Task<string> Refused(ISession session, string id, object payload = null)
        {
            ApiResponseException ex = await Assert.ThrowsAsync<ApiResponseException>(() => Rpc(session, id, payload));
            Assert.InRange(ex.StatusCode, 400, 499);
            return ex.Message;
        }

        protected static JsonNode Unit(JsonNode inventory, string id) => inventory["units"].AsArray().First(u => (string)u["global_unit_id"] == id);

        protected static string FirstWorn(JsonNode inventory, int skip = 0) =>
            (string)inventory["units"].AsArray().Where(u => (int)u["durability"] < (int)u["max_durability"]).Skip(skip).First()["global_unit_id"];
    }

    public class NakamaServerSessionTests : NakamaServerTestBase
    {
        [Fact]
        public async Task ExpiredSession_IsRefreshedByItsRefreshToken_UntilTheRefreshExpiresOrIsLoggedOut()
        {
            Server.SessionLifetime = TimeSpan.FromMinutes(-1);
            ISession session = await SignIn("Alice");
            Assert.True(session.IsExpired);
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiResponseException>(() => Client.GetAccountAsync(session))).StatusCode);

            Server.SessionLifetime = TimeSpan.FromHours(2);
            ISession refreshed = await Client.SessionRefreshAsync(session);
            Assert.False(refreshed.IsExpired);
            IApiAccount account = await Client.GetAccountAsync(refreshed);
            Assert.Equal(session.UserId, account.User.Id);
            Assert.Equal("Alice", account.User.Username);
            Assert.Equal(session.UserId, (await SignIn("Alice")).UserId); // the same id is the same account

            await Client.SessionLogoutAsync(refreshed);
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiResponseException>(() => Client.SessionRefreshAsync(refreshed))).StatusCode);

            Server.RefreshLifetime = TimeSpan.FromMinutes(-1);
            ISession stale = await SignIn("Bob");
            Assert.True(stale.IsRefreshExpired);
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiResponseException>(() => Client.SessionRefreshAsync(stale))).StatusCode);
        }
    }

    public class NakamaServerWorkshopTests : NakamaServerTestBase
    {
        [Fact]
        public async Task Repair_TakesABay_AndEndsWhenItsSecondsRunOut()
        {
            ISession me = await SignIn("Alice");
            JsonNode inventory = await Rpc(me, "unit:get_inventory");
            string first = FirstWorn(inventory), second = FirstWorn(inventory, 1), third = FirstWorn(inventory, 2);

            JsonNode job = await Rpc(me, "unit:repair_start", new { global_unit_id = first });
            Assert.Equal(1, (int)job["unit"]["repair_bay"]);
            Assert.Equal(Server.Backend.RepairSeconds, (long)job["unit"]["repair_seconds_left"]);
            Assert.Equal(Server.Backend.RepairBattles, (int)job["unit"]["repair_battles_left"]);
            Assert.Contains("already in the workshop", await Refused(me, "unit:repair_start", new { global_unit_id = first }));
            await Rpc(me, "unit:repair_start", new { global_unit_id = second });
            Assert.Contains("No free workshop bay", await Refused(me, "unit:repair_start", new { global_unit_id = third }));
            Assert.Equal(1, (int)(await Rpc(me, "unit:repair_cancel", new { global_unit_id = second }))["repair_slots_used"]);

            Now = Now.AddSeconds(Server.Backend.RepairSeconds - 1);
            Assert.True((bool)Unit(await Rpc(me, "unit:get_inventory"), first)["in_repair"]);
            Now = Now.AddSeconds(1);
            inventory = await Rpc(me, "unit:get_inventory");
            Assert.False((bool)Unit(inventory, first)["in_repair"]);
            Assert.Equal(100, (int)Unit(inventory, first)["durability"]);
            Assert.Equal(0, (int)inventory["repair_slots_used"]);
            Assert.Contains("not worn", await Refused(me, "unit:repair_start", new { global_unit_id = first }));
        }

        [Fact]
        public async Task Repair_EndsAfterItsBattles_CountedWhenAStandardMatchReachesTheServer()
        {
            Server.Backend.RepairBattles = 1;
            ISession me = await SignIn("Alice");
            JsonNode inventory = await Rpc(me, "unit:get_inventory");
            string worn = FirstWorn(inventory);
            await Rpc(me, "unit:repair_start", new { global_unit_id = worn });

            string lobby = (string)(await Rpc(me, "lobby:create", new { map_name = "TestMap01" }))["lobby_id"];
            await Rpc(me, "lobby:set_slot", new { lobby_id = lobby, slot = 2, kind = "ai" });
            await Rpc(me, "lobby:update_player", new { lobby_id = lobby, color = "Red", spawn_point = 1, ready = true, ai_user_id = "" });
            Assert.Equal("unit_select", (string)(await Rpc(me, "lobby:start", new { lobby_id = lobby }))["status"]);
            Assert.Contains("in the workshop", await Refused(me, "lobby:pick_unit", new { lobby_id = lobby, global_unit_id = worn, index = 0 }));
            foreach (JsonNode unit in inventory["units"].AsArray().Where(u => (bool)u["ready"] && (int)u["durability"] == 100).Take(2))
                await Rpc(me, "lobby:pick_unit", new { lobby_id = lobby, global_unit_id = (string)unit["global_unit_id"], index = 0 });

            Assert.False((bool)Unit(await Rpc(me, "unit:get_inventory"), worn)["in_repair"]);
            Assert.Equal(100, (int)Unit(await Rpc(me, "unit:get_inventory"), worn)["durability"]);
        }

        [Fact]
        public async Task Rush_PaysTheRushCost_AndIsRefusedWithoutFunds()
        {
            Server.Backend.StartCredits = 10;
            ISession me = await SignIn("Alice");
            string worn = FirstWorn(await Rpc(me, "unit:get_inventory"));
            long cost = (long)(await Rpc(me, "unit:repair_start", new { global_unit_id = worn }))["unit"]["rush_cost"];
            Assert.True(cost > 10);
            Assert.Contains("Not enough credits", await Refused(me, "unit:repair_rush", new { global_unit_id = worn }));

            await Rpc(me, "shop:buy", new { sku = "credits_welcome", target_global_unit_id = "", request_id = "gift" });
            JsonNode rush = await Rpc(me, "unit:repair_rush", new { global_unit_id = worn });
            Assert.Equal(cost, (long)rush["paid"]);
            Assert.Equal(510 - cost, (long)rush["credits"]);
            Assert.False((bool)rush["unit"]["in_repair"]);
            Assert.Equal(100, (int)rush["unit"]["durability"]);
        }
    }

    public class NakamaServerShopTests : NakamaServerTestBase
    {
        [Fact]
        public async Task Purchase_IsChargedOncePerRequestId_AndRefusedPastItsLimits()
        {
            ISession me = await SignIn("Alice");
            JsonNode receipt = await Rpc(me, "shop:buy", new { sku = "unit_scout", target_global_unit_id = "", request_id = "r1" });
            Assert.False((bool)receipt["repeated"]);
            Assert.Equal(850, (long)receipt["credits"]);
            Assert.Equal(1, (int)receipt["result"]["unit_type"]);
            JsonNode again = await Rpc(me, "shop:buy", new { sku = "unit_scout", target_global_unit_id = "", request_id = "r1" });
            Assert.True((bool)again["repeated"]);
            Assert.Equal(850, (long)(await Rpc(me, "shop:list"))["credits"]);
            Assert.Equal(11, (int)(await Rpc(me, "unit:get_inventory"))["units_count"]);

            await Rpc(me, "shop:buy", new { sku = "credits_welcome", target_global_unit_id = "", request_id = "r2" });
            JsonNode gift = (await Rpc(me, "shop:list"))["items"].AsArray().First(i => (string)i["sku"] == "credits_welcome");
            Assert.True((bool)gift["sold_out"]);
            Assert.Contains("Sold out", await Refused(me, "shop:buy", new { sku = "credits_welcome", target_global_unit_id = "", request_id = "r3" }));

            await Rpc(me, "shop:buy", new { sku = "unit_infantry", target_global_unit_id = "", request_id = "r4" });
            Assert.Contains("Hangar full", await Refused(me, "shop:buy", new { sku = "unit_infantry", target_global_unit_id = "", request_id = "r5" }));
            Assert.Contains("Nothing to repair", await Refused(me, "shop:buy", new { sku = "repair_patch", target_global_unit_id = "", request_id = "r6" }));
            await Rpc(me, "shop:buy", new { sku = "workshop_1", target_global_unit_id = "", request_id = "r7" });
            Assert.Equal(230, (long)(await Rpc(me, "shop:buy", new { sku = "workshop_1", target_global_unit_id = "", request_id = "r8" }))["credits"]);
            Assert.Contains("Not enough credits", await Refused(me, "shop:buy", new { sku = "unit_tank", target_global_unit_id = "", request_id = "r9" }));
        }

        [Fact]
        public async Task Expansions_StopAtTheirMax_AndTheGarageCanBeSwitchedOff()
        {
            Server.Backend.StartCredits = 100000;
            ISession me = await SignIn("Alice");
            JsonNode shop = await Rpc(me, "shop:list");
            for (int slots = (int)shop["garage_slots"]; slots < (int)shop["garage_slots_max"]; slots += 2)
                await Rpc(me, "shop:buy", new { sku = "garage_2", target_global_unit_id = "", request_id = "g" + slots });
            for (int bays = (int)shop["repair_slots"]; bays < (int)shop["repair_slots_max"]; bays++)
                await Rpc(me, "shop:buy", new { sku = "workshop_1", target_global_unit_id = "", request_id = "w" + bays });
            Assert.Contains("Hangar at max", await Refused(me, "shop:buy", new { sku = "garage_2", target_global_unit_id = "", request_id = "g" }));
            Assert.Contains("Workshop at max", await Refused(me, "shop:buy", new { sku = "workshop_1", target_global_unit_id = "", request_id = "w" }));

            Server.Backend.InventoryEnabled = false;
            Assert.Contains("inventory is disabled", await Refused(me, "unit:get_inventory"));
            Assert.Contains("inventory is disabled", await Refused(me, "shop:list"));
            Assert.False((bool)(await Rpc(me, "unit:catalog", new { lobby_id = "" }))["inventory_enabled"]);
        }
    }

    public class NakamaServerLobbyTests : NakamaServerTestBase
    {
        [Fact]
        public async Task Start_WantsEveryHumanReadyAndTwoSeats_SlotKindsAndReadyConflictsApply()
        {
            ISession host = await SignIn("Host");
            ISession guest = await SignIn("Guest");
            var pushed = new BlockingCollection<IApiNotification>();
            ISocket socket = Socket.From(Client);
            socket.ReceivedNotification += pushed.Add;
            await socket.ConnectAsync(guest);

            JsonNode lobby = await Rpc(host, "lobby:create", new { map_name = "TestMap01" });
            string id = (string)lobby["lobby_id"];
            Assert.Equal("Red", (string)lobby["players"][0]["color"]);
            Assert.Contains("Not everyone is ready", await Refused(host, "lobby:start", new { lobby_id = id }));
            await Rpc(host, "lobby:update_player", new { lobby_id = id, color = "Red", spawn_point = 1, ready = true, ai_user_id = "" });
            Assert.Contains("At least two seats", await Refused(host, "lobby:start", new { lobby_id = id }));

            lobby = await Rpc(host, "lobby:set_slot", new { lobby_id = id, slot = 3, kind = "closed" });
            Assert.Equal(new[] { 3 }, lobby["closed_slots"].AsArray().Select(s => (int)s));
            lobby = await Rpc(host, "lobby:set_slot", new { lobby_id = id, slot = 2, kind = "ai" });
            Assert.Equal(2, (int)lobby["players_count"]);
            Assert.Equal(1, (int)lobby["ai_count"]);
            Assert.Contains("full", await Refused(guest, "lobby:join", new { lobby_id = id }));
            await Rpc(host, "lobby:set_slot", new { lobby_id = id, slot = 3, kind = "open" });
            lobby = await Rpc(guest, "lobby:join", new { lobby_id = id });
            Assert.Equal(3, (int)lobby["players"].AsArray().Single(p => (string)p["user_id"] == guest.UserId)["slot"]);
            Assert.Contains("taken by Guest", await Refused(host, "lobby:set_slot", new { lobby_id = id, slot = 3, kind = "closed" }));
            Assert.Contains("Only the host", await Refused(guest, "lobby:set_slot", new { lobby_id = id, slot = 2, kind = "open" }));
            Assert.Contains("waiting for Guest", await Refused(host, "lobby:start", new { lobby_id = id }));

            // A colour or spawn point held by a ready player blocks Ready; Random does not.
            Assert.Contains("Red is taken by Host", await Refused(guest, "lobby:update_player", new { lobby_id = id, color = "Red", spawn_point = 0, ready = true, ai_user_id = "" }));
            Assert.Contains("Spawn point 1 is taken", await Refused(guest, "lobby:update_player", new { lobby_id = id, color = "Random", spawn_point = 1, ready = true, ai_user_id = "" }));
            await Rpc(guest, "lobby:update_player", new { lobby_id = id, color = "Random", spawn_point = 0, ready = true, ai_user_id = "" });
            await Rpc(host, "lobby:update_settings", new { lobby_id = id, visibility = 0, fog_of_war = false, turn_timeout = 30, units_per_player = 2, match_mode = "casual" });

            lobby = await Rpc(host, "lobby:start", new { lobby_id = id });
            Assert.Equal("unit_select", (string)lobby["status"]);
            Assert.Equal("casual", (string)lobby["match_mode"]);
            Assert.Equal(Now.ToUnixTimeSeconds() + Server.Backend.UnitSelectSeconds, (long)lobby["unit_select_deadline"]);
            Assert.Equal(2, lobby["players"].AsArray().Single(p => (bool)p["is_ai"])["units"].AsArray().Count);
            IApiNotification note;
            do
                Assert.True(pushed.TryTake(out note, TimeSpan.FromSeconds(5)), "the guest got no lobby_updated with unit_select");
            while (note.Subject != "lobby_updated" || (string)JsonNode.Parse(note.Content)["status"] != "unit_select");

            await Rpc(host, "lobby:pick_unit_type", new { lobby_id = id, unit_type = 2 });
            await Rpc(host, "lobby:pick_unit_type", new { lobby_id = id, unit_type = 2 });
            Assert.Contains("squad is full", await Refused(host, "lobby:pick_unit_type", new { lobby_id = id, unit_type = 1 }));
            Assert.Equal("unit_select", (string)(await Rpc(guest, "lobby:pick_unit_type", new { lobby_id = id, unit_type = 555 }))["status"]);
            Now = Now.AddSeconds(Server.Backend.UnitSelectSeconds); // the deadline completes the guest's squad
            Server.Backend.Tick();
            lobby = await Rpc(guest, "lobby:join", new { lobby_id = id });
            Assert.Equal("server_ready", (string)lobby["status"]);
            Assert.Equal("127.0.0.1:7777", (string)lobby["server"]["host"] + ":" + (int)lobby["server"]["port"]);
            Assert.Equal(2, lobby["players"].AsArray().Single(p => (string)p["user_id"] == guest.UserId)["units"].AsArray().Count);
            Assert.Equal("casual", (string)(await Rpc(guest, "unit:catalog", new { lobby_id = id }))["match_mode"]);

            JsonNode match = (await Rpc(guest, "match:list"))["matches"][0];
            Assert.Equal(id, (string)match["match_id"]);
            Assert.Equal("Host, Bot 2, Guest", (string)match["players"]);
            JsonNode stats = await Rpc(guest, "match_stats", new { match_id = id });
            Assert.Equal("started", (string)stats["status"]);
            Assert.Equal(new[] { 1, 2, 3 }, stats["teams"].AsArray().Select(t => (int)t["team_id"]));
            await socket.CloseAsync();
        }
    }
}
