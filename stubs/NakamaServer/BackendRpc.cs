// Stand-in for the game's Nakama server modules (the RPCs MyNakamaManager calls): garage, workshop, shop,
// unit catalog, lobbies with the squad pick, match history and stats. One dispatcher; the rules are below it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace HexaWars.NakamaServer
{
    public partial class BackendState
    {
        private const string Standard = "standard";
        private const string Casual = "casual";
        private const string InventoryDisabled = "The hangar, workshop and shop are off: inventory is disabled on this server.";

        private readonly List<LobbyInfo> lobbyList = new List<LobbyInfo>();

        /// <summary>Runs one RPC for the signed-in user; answers the payload JSON or throws RpcException.</summary>
        internal string Rpc(string userId, string id, JsonObject p)
        {
            lock (Sync)
            {
                Account me = GetAccount(userId) ?? throw RpcException.Unauthenticated("Auth token invalid");
                Tick();
                SettleRepairs(me);
                object answer = id switch
                {
                    "get_player_stats" => PlayerStats(me),
                    "unit:get_inventory" => Inventory(me),
                    "unit:rename" => Rename(me, p),
                    "unit:repair_start" => RepairStart(me, p),
                    "unit:repair_cancel" => RepairCancel(me, p),
                    "unit:repair_rush" => RepairRush(me, p),
                    "unit:catalog" => Catalog(p),
                    "shop:list" => ShopList(me),
                    "shop:buy" => Buy(me, p),
                    "lobby:list" => new { lobbies = lobbyList.Where(l => l.status == "lobby" && l.settings.visibility == 0).Select(Refresh).ToList() },
                    "lobby:create" => CreateLobby(me, p),
                    "lobby:join" => JoinLobby(me, p),
                    "lobby:leave" => LeaveLobby(me, p),
                    "lobby:set_slot" => SetSlot(me, p),
                    "lobby:update_player" => UpdatePlayer(me, p),
                    "lobby:update_settings" => UpdateSettings(me, p),
                    "lobby:start" => StartLobby(me, p),
                    "lobby:pick_unit_type" => PickUnitType(me, p),
                    "lobby:pick_unit" => PickUnit(me, p),
                    "match:list" => new { matches = me.MatchIds.Select(m => MatchEntry(matches[m])).Reverse().ToList() },
                    "match_stats" => MatchStats(p),
                    _ => throw RpcException.NotFound("RPC function not found"),
                };
                return ToJson(answer);
            }
        }

        /// <summary>Lazily applied timers: squad-pick deadlines (also run each second by the host).</summary>
        public void Tick()
        {
            lock (Sync)
                foreach (LobbyInfo lobby in lobbyList.ToList())
                    Advance(lobby);
        }

        // ── Payload ─────────────────────────────────────────────────────────────

        internal static string Str(JsonObject p, string key)
        {
            JsonNode node = p?[key];
            if (node == null)
                return "";
            return node is JsonValue value && value.TryGetValue(out string text) ? text : node.ToJsonString(BackendState.JsonOptions);
        }

        internal static int Int(JsonObject p, string key, int fallback = 0)
        {
            if (p?[key] is not JsonValue value)
                return fallback;
            if (value.TryGetValue(out int number))
                return number;
            if (value.TryGetValue(out double real))
                return (int)real;
            return value.TryGetValue(out string text) && int.TryParse(text, out number) ? number : fallback;
        }

        internal static bool Bool(JsonObject p, string key, bool fallback)
        {
            if (p?[key] is not JsonValue value)
                return fallback;
            if (value.TryGetValue(out bool flag))
                return flag;
            if (value.TryGetValue(out string text) && bool.TryParse(text, out flag))
                return flag;
            return value.TryGetValue(out double number) ? number != 0 : fallback;
        }

        // ── Garage and workshop ─────────────────────────────────────────────────

        private void RequireInventory()
        {
            if (!InventoryEnabled)
                throw RpcException.Refused(InventoryDisabled);
        }

        private bool IsReady(Unit unit) => !unit.InRepair && unit.Durability >= MinDurability;

        private long SecondsLeft(Unit unit) => unit.InRepair ? Math.Max(0, unit.RepairStartedAt + RepairSeconds - NowUnix) : 0;

        private long RushCost(Unit unit) => unit.InRepair ? Math.Max(1, (SecondsLeft(unit) + 59) / 60) * RushCreditsPerMinute : 0;

        /// <summary>A repair ends after its battles or its seconds, whichever comes first.</summary>
        private void SettleRepairs(Account account)
        {
            foreach (Unit unit in account.Units)
                if (unit.InRepair && (unit.RepairBattlesLeft <= 0 || SecondsLeft(unit) <= 0))
                    FinishRepair(unit);
        }

        private static void FinishRepair(Unit unit)
        {
            unit.Durability = unit.MaxDurability;
            LeaveBay(unit);
            unit.Repairs++;
        }

        private static void LeaveBay(Unit unit)
        {
            unit.InRepair = false;
            unit.RepairBay = 0;
            unit.RepairBattlesLeft = 0;
            unit.RepairStartedAt = 0;
        }

        private InventoryUnit Wire(Unit unit) => new InventoryUnit
        {
            global_unit_id = unit.Id,
            name = unit.Name,
            unit_type = unit.Type,
            stars = unit.Stars,
            durability = unit.Durability,
            max_durability = unit.MaxDurability,
            ready = IsReady(unit),
            in_repair = unit.InRepair,
            repair_seconds_left = SecondsLeft(unit),
            repair_bay = unit.RepairBay,
            repair_battles_left = unit.InRepair ? unit.RepairBattlesLeft : 0,
            rush_cost = RushCost(unit),
            battles = unit.Battles,
            repairs = unit.Repairs,
        };

        private static int BaysUsed(Account account) => account.Units.Count(u => u.InRepair);

        private InventoryResponse Inventory(Account me)
        {
            RequireInventory();
            return new InventoryResponse
            {
                credits = me.Credits,
                units_count = me.Units.Count,
                garage_slots = me.GarageSlots,
                repair_slots_used = BaysUsed(me),
                repair_slots = me.RepairSlots,
                min_durability = MinDurability,
                repair_battles = RepairBattles,
                repair_seconds = RepairSeconds,
                units = me.Units.Select(Wire).ToList(),
            };
        }

        private static Unit FindUnit(Account me, JsonObject p)
        {
            string id = Str(p, "global_unit_id");
            return me.Units.Find(u => u.Id == id) ?? throw RpcException.NotFound("That unit is not in your hangar.");
        }

        private RenameUnitResponse Rename(Account me, JsonObject p)
        {
            RequireInventory();
            Unit unit = FindUnit(me, p);
            string name = Str(p, "name").Trim();
            if (name.Length == 0 || name.Length > 24)
                throw RpcException.BadInput("Callsign must be 1 to 24 characters.");
            unit.Name = name;
            return new RenameUnitResponse { global_unit_id = unit.Id, name = unit.Name };
        }

        private RepairJobResponse RepairStart(Account me, JsonObject p)
        {
            RequireInventory();
            Unit unit = FindUnit(me, p);
            if (unit.InRepair)
                throw RpcException.Refused(unit.Name + " is already in the workshop (bay " + unit.RepairBay + ").");
            if (unit.Durability >= unit.MaxDurability)
                throw RpcException.Refused(unit.Name + " is not worn: nothing to repair.");
            int bay = Enumerable.Range(1, Math.Max(0, me.RepairSlots)).FirstOrDefault(b => me.Units.All(u => u.RepairBay != b));
            if (bay == 0)
                throw RpcException.Refused("No free workshop bay: cancel a repair, rush one, or buy a bay in the shop.");
            unit.InRepair = true;
            unit.RepairBay = bay;
            unit.RepairStartedAt = NowUnix;
            unit.RepairBattlesLeft = RepairBattles;
            SettleRepairs(me); // a zero-length repair (settings) ends at once
            return new RepairJobResponse { unit = Wire(unit), repair_slots_used = BaysUsed(me) };
        }

        private RepairJobResponse RepairCancel(Account me, JsonObject p)
        {
            RequireInventory();
            Unit unit = FindUnit(me, p);
            if (!unit.InRepair)
                throw RpcException.Refused(unit.Name + " is not in the workshop.");
            LeaveBay(unit);
            return new RepairJobResponse { unit = Wire(unit), repair_slots_used = BaysUsed(me) };
        }

        private RepairUnitResponse RepairRush(Account me, JsonObject p)
        {
            RequireInventory();
            Unit unit = FindUnit(me, p);
            if (!unit.InRepair)
                throw RpcException.Refused(unit.Name + " is not in the workshop.");
            long cost = RushCost(unit);
            if (me.Credits < cost)
                throw RpcException.Refused("Not enough credits: the rush costs " + cost + ", you have " + me.Credits + ".");
            me.Credits -= cost;
            FinishRepair(unit);
            return new RepairUnitResponse { unit = Wire(unit), paid = cost, credits = me.Credits };
        }

        private UnitCatalogResponse Catalog(JsonObject p)
        {
            LobbyInfo lobby = lobbyList.Find(l => l.lobby_id == Str(p, "lobby_id"));
            return new UnitCatalogResponse
            {
                inventory_enabled = InventoryEnabled,
                match_mode = lobby == null ? Standard : EffectiveMode(lobby),
                units = UnitTypes.Select(t => new UnitCatalogEntry { unit_type = t.Type, max_health = t.MaxHealth, visibility_radius = t.Visibility }).ToList(),
            };
        }

        // ── Shop ────────────────────────────────────────────────────────────────

        private static List<ShopItem> ShopCatalog()
        {
            ShopItem Item(string sku, string category, string script, string title, string description, long price, int max, ShopItemParams p) =>
                new ShopItem { sku = sku, category = category, script = script, title = title, description = description, price = price, max_per_player = max, @params = p };
            return new List<ShopItem>
            {
                Item("unit_scout", "unit", "grant_unit", "Scout", "Fast recon vehicle with the widest view.", 150, 0, new ShopItemParams { unit_type = 1 }),
                Item("unit_tank", "unit", "grant_unit", "Tank", "Heavy armour for the front line.", 400, 0, new ShopItemParams { unit_type = 2 }),
                Item("unit_artillery", "unit", "grant_unit", "Artillery", "Long-range fire support.", 350, 0, new ShopItemParams { unit_type = 3 }),
                Item("unit_engineer", "unit", "grant_unit", "Engineer", "Builds and mends on the field.", 250, 0, new ShopItemParams { unit_type = 4 }),
                Item("unit_rocket", "unit", "grant_unit", "Rocket Launcher", "A salvo that breaks a line.", 450, 0, new ShopItemParams { unit_type = 5 }),
                Item("unit_infantry", "unit", "grant_unit", "Infantry Squad", "Cheap and holds a point.", 120, 0, new ShopItemParams { unit_type = 555 }),
                Item("unit_crate", "unit", "grant_unit", "Supply crate", "A random unit from the depot.", 200, 3,
                    new ShopItemParams { unit_type_pool = UnitTypes.Select(t => t.Type).ToArray() }),
                Item("garage_2", "garage", "expand_garage", "Hangar extension", "Two more hangar slots.", 300, 0, new ShopItemParams { slots = 2 }),
                Item("workshop_1", "workshop", "expand_workshop", "Workshop bay", "One more repair bay.", 500, 0, new ShopItemParams { slots = 1 }),
                Item("repair_patch", "repair", "repair_unit", "Field patch", "Restores durability of one unit at once.", 60, 0, new ShopItemParams { durability = 40 }),
                Item("credits_welcome", "credits", "grant_credits", "Welcome bonus", "A one-time gift of credits.", 0, 1, new ShopItemParams { amount = 500 }),
            };
        }

        private List<ShopItem> ShopItems(Account me)
        {
            List<ShopItem> items = ShopCatalog();
            foreach (ShopItem item in items)
            {
                item.bought = me.Bought.TryGetValue(item.sku, out int n) ? n : 0;
                item.sold_out = item.max_per_player > 0 && item.bought >= item.max_per_player;
            }
            return items;
        }

        private ShopListResponse ShopList(Account me)
        {
            RequireInventory();
            return new ShopListResponse
            {
                units_count = me.Units.Count,
                garage_slots = me.GarageSlots,
                garage_slots_max = GarageSlotsMax,
                repair_slots_used = BaysUsed(me),
                repair_slots = me.RepairSlots,
                repair_slots_max = RepairSlotsMax,
                credits = me.Credits,
                items = ShopItems(me),
            };
        }

        private BuyShopItemResponse Buy(Account me, JsonObject p)
        {
            RequireInventory();
            string requestId = Str(p, "request_id");
            if (requestId.Length > 0 && me.Purchases.TryGetValue(requestId, out BuyShopItemResponse first))
                return new BuyShopItemResponse { repeated = true, credits = first.credits, result = first.result };

            string sku = Str(p, "sku");
            ShopItem item = ShopItems(me).Find(i => i.sku == sku) ?? throw RpcException.NotFound("Unknown shop item '" + sku + "'.");
            if (item.sold_out)
                throw RpcException.Refused("Sold out: " + item.title + " is limited to " + item.max_per_player + " per player.");
            if (me.Credits < item.price)
                throw RpcException.Refused("Not enough credits: " + item.title + " costs " + item.price + ", you have " + me.Credits + ".");

            var result = new PurchaseResult();
            switch (item.script)
            {
                case "grant_unit":
                    if (me.Units.Count >= me.GarageSlots)
                        throw RpcException.Refused("Hangar full: " + me.Units.Count + " / " + me.GarageSlots + " slots. Expand the hangar first.");
                    int[] pool = item.@params.unit_type_pool;
                    int type = item.@params.unit_type > 0 ? item.@params.unit_type : pool[random.Next(pool.Length)];
                    Unit unit = NewUnit(me, type);
                    result.name = unit.Name;
                    result.unit_type = unit.Type;
                    result.durability = unit.Durability;
                    break;
                case "expand_garage":
                    if (me.GarageSlots >= GarageSlotsMax)
                        throw RpcException.Refused("Hangar at max: " + GarageSlotsMax + " slots.");
                    me.GarageSlots = Math.Min(GarageSlotsMax, me.GarageSlots + item.@params.slots);
                    break;
                case "expand_workshop":
                    if (me.RepairSlots >= RepairSlotsMax)
                        throw RpcException.Refused("Workshop at max: " + RepairSlotsMax + " bays.");
                    me.RepairSlots = Math.Min(RepairSlotsMax, me.RepairSlots + item.@params.slots);
                    break;
                case "repair_unit":
                    string targetId = Str(p, "target_global_unit_id");
                    Unit target = me.Units.Find(u => u.Id == targetId);
                    if (target == null || target.InRepair || target.Durability >= target.MaxDurability)
                        throw RpcException.Refused("Nothing to repair: " + (target == null ? "choose a damaged unit from your hangar."
                            : target.InRepair ? target.Name + " is in the workshop." : target.Name + " is not damaged."));
                    target.Durability = Math.Min(target.MaxDurability, target.Durability + item.@params.durability);
                    result.name = target.Name;
                    result.unit_type = target.Type;
                    result.durability = target.Durability;
                    break;
                case "grant_credits":
                    me.Credits += item.@params.amount;
                    break;
            }
            me.Credits -= item.price;
            me.Bought[sku] = item.bought + 1;
            result.garage_slots = me.GarageSlots;
            result.repair_slots = me.RepairSlots;
            result.credits = me.Credits;
            var answer = new BuyShopItemResponse { repeated = false, credits = me.Credits, result = result };
            if (requestId.Length > 0)
                me.Purchases[requestId] = answer;
            return answer;
        }

        // ── Lobbies ─────────────────────────────────────────────────────────────

        private static string Normalize(string mode) => (mode ?? "").Trim().ToLowerInvariant() == Casual ? Casual : Standard;

        private static string EffectiveMode(LobbyInfo lobby) =>
            string.IsNullOrEmpty(lobby.match_mode) ? Normalize(lobby.settings.match_mode) : lobby.match_mode;

        private static int SpawnCount(MapMeta map) => map.SpawnPoints.Count > 0 ? map.SpawnPoints.Count : map.MaxPlayers;

        /// <summary>Units per player the map allows, as MapSpawnOptions counts them (8 when the map says nothing).</summary>
        private static (int Min, int Max) UnitsRange(MapMeta map)
        {
            int min = map.MinUnitsPerPlayer > 0 ? map.MinUnitsPerPlayer : 8;
            int smallest = map.SpawnPoints.Where(s => s.CellsQnt > 0).Select(s => s.CellsQnt).DefaultIfEmpty(min).Min();
            return (Math.Min(min, smallest), smallest);
        }

        private static int UnitsPerPlayer(LobbyInfo lobby) =>
            lobby.settings.units_per_player > 0 ? lobby.settings.units_per_player : UnitsRange(lobby.map_info).Min;

        private static int TeamOf(LobbyInfo lobby, LobbyPlayer player)
        {
            List<SpawnPointMeta> spawns = lobby.map_info.SpawnPoints;
            if (player.spawn_point <= 0)
                return player.slot;
            return player.spawn_point <= spawns.Count && spawns[player.spawn_point - 1].TeamId > 0 ? spawns[player.spawn_point - 1].TeamId : player.spawn_point;
        }

        /// <summary>Brings the derived fields up to date; the lobby object itself is what the RPCs answer.</summary>
        private static LobbyInfo Refresh(LobbyInfo lobby)
        {
            lobby.players.Sort((a, b) => a.slot.CompareTo(b.slot));
            lobby.players_count = lobby.players.Count;
            lobby.ai_count = lobby.players.Count(x => x.is_ai);
            lobby.closed_slots.Sort();
            foreach (LobbyPlayer player in lobby.players)
                player.team_chat_target = lobby.chat_target + (player.spawn_point > 0 ? "-team" + TeamOf(lobby, player) : "-slot" + player.slot);
            return lobby;
        }

        /// <summary>Sends the lobby to its human members over the socket (subject "lobby_updated").</summary>
        private void Push(LobbyInfo lobby)
        {
            string json = ToJson(Refresh(lobby));
            Realtime?.Notify(lobby.players.Where(x => !x.is_ai).Select(x => x.user_id), "lobby_updated", json);
        }

        private LobbyInfo FindLobby(Account me, JsonObject p, bool member = true)
        {
            string id = Str(p, "lobby_id");
            LobbyInfo lobby = lobbyList.Find(l => l.lobby_id == id) ?? throw RpcException.NotFound("Lobby not found: it may have been closed.");
            if (member && lobby.players.All(x => x.user_id != me.Id))
                throw RpcException.Denied("You are not in this lobby.");
            return lobby;
        }

        private static void RequireHost(LobbyInfo lobby, Account me, string what)
        {
            if (lobby.creator_user_id != me.Id)
                throw RpcException.Denied("Only the host can " + what + ".");
        }

        private static void RequireStatus(LobbyInfo lobby, string status, string refusal)
        {
            if (lobby.status != status)
                throw RpcException.Refused(refusal);
        }

        private static string FreeColor(LobbyInfo lobby) =>
            Palette.FirstOrDefault(c => lobby.players.All(x => !string.Equals(x.color, c, StringComparison.OrdinalIgnoreCase))) ?? "Random";

        private static int FreeSlot(LobbyInfo lobby) =>
            Enumerable.Range(1, lobby.map_info.MaxPlayers).FirstOrDefault(s => !lobby.closed_slots.Contains(s) && lobby.players.All(x => x.slot != s));

        /// <summary>A player is in one lobby at a time: creating or joining another leaves the old one.</summary>
        private void LeaveActiveLobby(Account me)
        {
            LobbyInfo old = lobbyList.Find(l => l.status != "server_ready" && l.players.Any(x => x.user_id == me.Id));
            if (old != null)
                Leave(old, me);
        }

        private LobbyInfo CreateLobby(Account me, JsonObject p)
        {
            MapMeta map = LoadMap(Str(p, "map_name"));
            LeaveActiveLobby(me);
            string id = Guid.NewGuid().ToString();
            var lobby = new LobbyInfo
            {
                lobby_id = id,
                status = "lobby",
                map_info = map,
                settings = new LobbySettings { visibility = 0, fog_of_war = true, turn_timeout = 60, units_per_player = UnitsRange(map).Min, match_mode = Standard },
                match_mode = "",
                creator_username = me.Username,
                creator_user_id = me.Id,
                chat_target = "lobby-" + id,
            };
            lobby.players.Add(new LobbyPlayer { user_id = me.Id, username = me.Username, color = FreeColor(lobby), slot = 1 });
            lobbyList.Add(lobby);
            return Refresh(lobby);
        }

        private LobbyInfo JoinLobby(Account me, JsonObject p)
        {
            LobbyInfo lobby = FindLobby(me, p, false);
            if (lobby.players.Any(x => x.user_id == me.Id))
                return Refresh(lobby);
            RequireStatus(lobby, "lobby", "The match in this lobby has already started.");
            int slot = FreeSlot(lobby);
            if (slot == 0)
                throw RpcException.Refused("The lobby is full.");
            LeaveActiveLobby(me);
            lobby.players.Add(new LobbyPlayer { user_id = me.Id, username = me.Username, color = FreeColor(lobby), slot = slot });
            Push(lobby);
            return lobby;
        }

        /// <summary>Idempotent: leaving a lobby that is already closed answers just its id.</summary>
        private object LeaveLobby(Account me, JsonObject p)
        {
            LobbyInfo lobby = lobbyList.Find(l => l.lobby_id == Str(p, "lobby_id"));
            if (lobby == null)
                return new { lobby_id = Str(p, "lobby_id") };
            if (lobby.players.Any(x => x.user_id == me.Id))
                Leave(lobby, me);
            return Refresh(lobby);
        }

        /// <summary>The host leaving closes the lobby ("lobby_closed" to the others); anyone else just frees the seat.</summary>
        private void Leave(LobbyInfo lobby, Account me)
        {
            lobby.players.RemoveAll(x => x.user_id == me.Id);
            if (lobby.creator_user_id == me.Id)
            {
                lobbyList.Remove(lobby);
                Realtime?.Notify(lobby.players.Where(x => !x.is_ai).Select(x => x.user_id), "lobby_closed",
                    new JsonObject { ["lobby_id"] = lobby.lobby_id }.ToJsonString(BackendState.JsonOptions));
                return;
            }
            Push(lobby);
            Advance(lobby); // the one who left may have been the last to pick
        }

        private LobbyInfo SetSlot(Account me, JsonObject p)
        {
            LobbyInfo lobby = FindLobby(me, p);
            RequireHost(lobby, me, "change the seats");
            RequireStatus(lobby, "lobby", "Seats can only be changed before the match starts.");
            int slot = Int(p, "slot");
            if (slot < 1 || slot > lobby.map_info.MaxPlayers)
                throw RpcException.BadInput("There is no seat " + slot + " on this map.");
            LobbyPlayer occupant = lobby.players.Find(x => x.slot == slot);
            if (occupant != null && !occupant.is_ai)
                throw RpcException.Refused("Seat " + slot + " is taken by " + occupant.username + ".");
            string kind = Str(p, "kind").Trim().ToLowerInvariant();
            switch (kind)
            {
                case "open":
                case "closed":
                    lobby.players.Remove(occupant);
                    lobby.closed_slots.Remove(slot);
                    if (kind == "closed")
                        lobby.closed_slots.Add(slot);
                    break;
                case "ai":
                    lobby.closed_slots.Remove(slot);
                    if (occupant == null)
                        lobby.players.Add(new LobbyPlayer
                        {
                            user_id = "ai-" + lobby.lobby_id.Substring(0, 8) + "-" + slot,
                            username = "Bot " + slot,
                            color = FreeColor(lobby),
                            is_ai = true,
                            ready = true,
                            slot = slot,
                        });
                    break;
                default:
                    throw RpcException.BadInput("Unknown seat kind '" + kind + "': open, closed or ai.");
            }
            Push(lobby);
            return lobby;
        }

        private LobbyInfo UpdatePlayer(Account me, JsonObject p)
        {
            LobbyInfo lobby = FindLobby(me, p);
            RequireStatus(lobby, "lobby", "Seats are locked: the match has started.");
            string aiUserId = Str(p, "ai_user_id");
            LobbyPlayer target;
            if (aiUserId.Length == 0)
                target = lobby.players.Find(x => x.user_id == me.Id);
            else
            {
                RequireHost(lobby, me, "set up AI seats");
                target = lobby.players.Find(x => x.user_id == aiUserId && x.is_ai) ?? throw RpcException.NotFound("No AI seat " + aiUserId + " in this lobby.");
            }

            string color = Str(p, "color").Trim();
            if (color.Length == 0)
                color = target.color;
            else if (color != "Random")
                color = Palette.FirstOrDefault(c => string.Equals(c, color, StringComparison.OrdinalIgnoreCase)) ?? throw RpcException.BadInput("Unknown colour '" + color + "'.");
            int spawn = Int(p, "spawn_point", target.spawn_point);
            if (spawn < 0 || spawn > SpawnCount(lobby.map_info))
                throw RpcException.BadInput("There is no spawn point " + spawn + " on this map.");
            bool ready = target.is_ai || Bool(p, "ready", target.ready);

            // Как проверяет LobbyMenuController: цвет или точку, занятые готовым игроком, на Ready не взять (Random — можно).
            if (ready)
                foreach (LobbyPlayer other in lobby.players)
                {
                    if (other == target || !other.ready)
                        continue;
                    if (color != "Random" && string.Equals(other.color, color, StringComparison.OrdinalIgnoreCase))
                        throw RpcException.Refused(color + " is taken by " + other.username + ", who is ready: pick another colour.");
                    if (spawn != 0 && other.spawn_point == spawn)
                        throw RpcException.Refused("Spawn point " + spawn + " is taken by " + other.username + ", who is ready: pick another one.");
                }

            target.color = color;
            target.spawn_point = spawn;
            target.ready = ready;
            Push(lobby);
            return lobby;
        }

        private LobbyInfo UpdateSettings(Account me, JsonObject p)
        {
            LobbyInfo lobby = FindLobby(me, p);
            RequireHost(lobby, me, "change the lobby settings");
            RequireStatus(lobby, "lobby", "Settings are locked: the match has started.");
            LobbySettings s = lobby.settings;
            (int min, int max) = UnitsRange(lobby.map_info);
            s.visibility = Math.Clamp(Int(p, "visibility", s.visibility), 0, 1);
            s.fog_of_war = Bool(p, "fog_of_war", s.fog_of_war);
            s.turn_timeout = Math.Max(0, Int(p, "turn_timeout", s.turn_timeout));
            s.units_per_player = Math.Clamp(Int(p, "units_per_player", s.units_per_player), min, max);
            if (Str(p, "match_mode").Length > 0)
                s.match_mode = Normalize(Str(p, "match_mode"));
            Push(lobby);
            return lobby;
        }

        private LobbyInfo StartLobby(Account me, JsonObject p)
        {
            LobbyInfo lobby = FindLobby(me, p);
            RequireHost(lobby, me, "start the match");
            RequireStatus(lobby, "lobby", "The match has already started.");
            List<string> waiting = lobby.players.Where(x => !x.is_ai && !x.ready).Select(x => x.username).ToList();
            if (waiting.Count > 0)
                throw RpcException.Refused("Not everyone is ready: waiting for " + string.Join(", ", waiting) + ".");
            if (lobby.players.Count < 2)
                throw RpcException.Refused("At least two seats must be filled: wait for a player or switch a free seat to AI Player.");

            // Случайные точки появления раздаются сейчас: команды и командные чаты должны быть известны до боя.
            List<int> free = Enumerable.Range(1, SpawnCount(lobby.map_info)).Where(s => lobby.players.All(x => x.spawn_point != s)).ToList();
            foreach (LobbyPlayer player in lobby.players.OrderBy(x => x.slot))
                if (player.spawn_point == 0 && free.Count > 0)
                {
                    player.spawn_point = free[0];
                    free.RemoveAt(0);
                }

            lobby.match_mode = Normalize(lobby.settings.match_mode);
            lobby.status = "unit_select";
            lobby.unit_select_deadline = NowUnix + UnitSelectSeconds;
            foreach (LobbyPlayer player in lobby.players)
            {
                player.units.Clear();
                // ИИ без гаража, а при выключенном гараже отряд стандартного боя подбирает сервер.
                if (player.is_ai || (lobby.match_mode == Standard && !InventoryEnabled))
                    FillSquad(lobby, player);
            }
            Push(lobby);
            Advance(lobby);
            return lobby;
        }

        private static LobbyUnit CatalogUnit(int type) =>
            new LobbyUnit { global_unit_id = "", unit_type = type, name = TypeName(type), durability = 100, max_durability = 100 };

        private static LobbyUnit GarageUnit(Unit unit) =>
            new LobbyUnit { global_unit_id = unit.Id, unit_type = unit.Type, name = unit.Name, durability = unit.Durability, max_durability = unit.MaxDurability, stars = unit.Stars };

        /// <summary>Completes a squad: ready hangar units for a standard match's human, catalogue types otherwise.</summary>
        private void FillSquad(LobbyInfo lobby, LobbyPlayer player)
        {
            int want = UnitsPerPlayer(lobby);
            Account account = player.is_ai ? null : GetAccount(player.user_id);
            if (account != null && lobby.match_mode == Standard && InventoryEnabled)
            {
                SettleRepairs(account);
                foreach (Unit unit in account.Units.Where(u => IsReady(u) && player.units.All(x => x.global_unit_id != u.Id)))
                    if (player.units.Count < want)
                        player.units.Add(GarageUnit(unit));
                return;
            }
            for (int i = player.units.Count; i < want; i++)
                player.units.Add(CatalogUnit(UnitTypes[i % UnitTypes.Length].Type));
        }

        /// <summary>unit_select → starting → server_ready once every squad is complete or the deadline has passed.</summary>
        private void Advance(LobbyInfo lobby)
        {
            if (lobby.status != "unit_select" || !lobbyList.Contains(lobby))
                return;
            bool deadline = NowUnix >= lobby.unit_select_deadline;
            if (!deadline && lobby.players.Any(x => x.units.Count < UnitsPerPlayer(lobby)))
                return;
            if (deadline)
                foreach (LobbyPlayer player in lobby.players)
                    FillSquad(lobby, player);

            lobby.status = "starting";
            Push(lobby);

            lobby.status = "server_ready";
            lobby.server = new LobbyServerInfo { host = GameServerHost, port = GameServerPort };
            RecordMatch(lobby);
            Push(lobby);
        }

        private LobbyInfo PickUnitType(Account me, JsonObject p)
        {
            LobbyInfo lobby = FindLobby(me, p);
            RequireStatus(lobby, "unit_select", "The squad pick is not open in this lobby.");
            if (lobby.match_mode != Casual)
                throw RpcException.Refused(InventoryEnabled ? "Standard match: pick units from your hangar." : "The hangar is disabled on the server — Nakama picks the squad.");
            int type = Int(p, "unit_type");
            if (UnitTypes.All(t => t.Type != type))
                throw RpcException.BadInput("Unknown unit type " + type + ".");
            LobbyPlayer player = lobby.players.Find(x => x.user_id == me.Id);
            if (player.units.Count >= UnitsPerPlayer(lobby))
                throw RpcException.Refused("Your squad is full: " + UnitsPerPlayer(lobby) + " units.");
            player.units.Add(CatalogUnit(type));
            Push(lobby);
            Advance(lobby);
            return lobby;
        }

        private LobbyInfo PickUnit(Account me, JsonObject p)
        {
            LobbyInfo lobby = FindLobby(me, p);
            RequireStatus(lobby, "unit_select", "The squad pick is not open in this lobby.");
            if (lobby.match_mode != Standard)
                throw RpcException.Refused("Casual match: pick unit types from the catalogue.");
            RequireInventory();
            Unit unit = FindUnit(me, p);
            LobbyPlayer player = lobby.players.Find(x => x.user_id == me.Id);
            if (player.units.Any(x => x.global_unit_id == unit.Id))
                throw RpcException.Refused(unit.Name + " is already in your squad.");
            if (unit.InRepair)
                throw RpcException.Refused(unit.Name + " is in the workshop.");
            if (!IsReady(unit))
                throw RpcException.Refused(unit.Name + " is worn out: repair it first.");
            int index = Int(p, "index");
            if (index >= 1 && index <= player.units.Count)
                player.units[index - 1] = GarageUnit(unit); // 1-based place in the squad; 0 adds
            else if (player.units.Count >= UnitsPerPlayer(lobby))
                throw RpcException.Refused("Your squad is full: " + UnitsPerPlayer(lobby) + " units.");
            else
                player.units.Add(GarageUnit(unit));
            Push(lobby);
            Advance(lobby);
            return lobby;
        }

        // ── Matches: what the backend knows when a lobby reaches server_ready; no game server reports results ──

        private void RecordMatch(LobbyInfo lobby)
        {
            Refresh(lobby);
            var match = new MatchRecord
            {
                Id = lobby.lobby_id,
                MapId = lobby.map_info.MapId,
                MapName = lobby.map_info.MapName,
                StartedAt = NowUnix,
                FogOfWar = lobby.settings.fog_of_war,
                MatchMode = lobby.match_mode,
                Players = lobby.players.Select(x => new MatchStatsPlayer
                {
                    player_id = x.user_id,
                    player_name = x.username,
                    team_id = TeamOf(lobby, x),
                    color_id = Array.FindIndex(Palette, c => string.Equals(c, x.color, StringComparison.OrdinalIgnoreCase)),
                    is_ai = x.is_ai,
                    ai_model = "",
                    is_winner = -1,
                }).ToList(),
            };
            matches[match.Id] = match;
            foreach (LobbyPlayer player in lobby.players.Where(x => !x.is_ai))
            {
                Account account = GetAccount(player.user_id);
                if (account == null)
                    continue;
                account.MatchIds.Add(match.Id);
                // Стандартный бой засчитывается каждому идущему ремонту игрока и каждому юниту его отряда.
                if (match.MatchMode == Standard)
                {
                    foreach (Unit unit in account.Units.Where(u => player.units.Any(x => x.global_unit_id == u.Id)))
                        unit.Battles++;
                    foreach (Unit unit in account.Units.Where(u => u.InRepair))
                        unit.RepairBattlesLeft--;
                    SettleRepairs(account);
                }
            }
        }

        /// <summary>The record of the player's matches, all and the last 7 days, from the results the backend holds.</summary>
        private PlayerStatsDto PlayerStats(Account me)
        {
            var stats = new PlayerStatsDto();
            foreach (MatchRecord match in me.MatchIds.Select(m => matches[m]))
            {
                int result = match.Players.First(x => x.player_id == me.Id).is_winner;
                foreach (PlayerStatsBucket bucket in NowUnix - match.StartedAt < 7 * 24 * 3600 ? new[] { stats.all, stats.week } : new[] { stats.all })
                {
                    bucket.played++;
                    if (result == 1)
                        bucket.wins++;
                    else if (result == 0 && match.Players.Any(x => x.is_winner == 1))
                        bucket.losses++;
                    else if (result == 0)
                        bucket.draws++;   // a result, and nobody won
                    bucket.win_rate = (float)bucket.wins / bucket.played;
                }
            }
            return stats;
        }

        private static MatchListEntry MatchEntry(MatchRecord match) => new MatchListEntry
        {
            match_id = match.Id,
            map_id = match.MapId,
            map_name = match.MapName,
            status = "started",
            started_at = match.StartedAt,
            end_reason = "",
            players = string.Join(", ", match.Players.Select(x => x.player_name)),
        };

        private MatchStatsResponse MatchStats(JsonObject p)
        {
            string id = Str(p, "match_id");
            if (!matches.TryGetValue(id, out MatchRecord match))
                throw RpcException.NotFound("Match " + id + " was not found.");
            return new MatchStatsResponse
            {
                status = "started",
                end_reason = "",
                winner_team_id = -1,
                map_id = match.MapId,
                map_name = match.MapName,
                started_at = match.StartedAt,
                fog_of_war = match.FogOfWar,
                match_mode = match.MatchMode,
                players = match.Players,
                teams = match.Players.GroupBy(x => x.team_id).OrderBy(g => g.Key).Select(g => new MatchStatsTeam
                {
                    team_id = g.Key,
                    players = string.Join(", ", g.Select(x => x.player_name)),
                    is_winner = -1,
                }).ToList(),
            };
        }
    }
}
