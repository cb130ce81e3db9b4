// Stand-in for the JSON that the game's Nakama backend modules answer to the RPCs: the same field names as the
// game's DTOs (InventoryDtos, ShopDtos, LobbyDtos, MatchStatsDtos, MapMetaDto), which read them with JsonUtility.
using System.Collections.Generic;
using System.Text.Json.Serialization;

// Wire shapes: some fields are only ever written by JSON (maps) or stay 0 here (results no game server reports).
#pragma warning disable CS0649

namespace HexaWars.NakamaServer
{
    internal class InventoryResponse
    {
        public long credits;
        public int units_count;
        public int garage_slots;
        public int repair_slots_used;
        public int repair_slots;
        public int min_durability;
        public int repair_battles;
        public long repair_seconds;
        public List<InventoryUnit> units = new List<InventoryUnit>();
    }

    internal class InventoryUnit
    {
        public string global_unit_id;
        public string name;
        public int unit_type;
        public int stars;
        public int durability;
        public int max_durability;
        public bool ready;
        public bool in_repair;
        public long repair_seconds_left;
        public int repair_bay;
        public int repair_battles_left;
        public long rush_cost;
        public int battles;
        public int kills;
        public int deaths;
        public int repairs;
        public long damage_dealt;
        public long damage_healed;
    }

    internal class RenameUnitResponse
    {
        public string global_unit_id;
        public string name;
    }

    internal class RepairJobResponse
    {
        public InventoryUnit unit;
        public int repair_slots_used;
    }

    internal class RepairUnitResponse
    {
        public InventoryUnit unit;
        public long paid;
        public long credits;
    }

    internal class PlayerStatsDto
    {
        public PlayerStatsBucket all = new PlayerStatsBucket();
        public PlayerStatsBucket week = new PlayerStatsBucket();
    }

    internal class PlayerStatsBucket
    {
        public int played;
        public int wins;
        public int losses;
        public int draws;
        public float win_rate;
    }

    internal class ShopListResponse
    {
        public int units_count;
        public int garage_slots;
        public int garage_slots_max;
        public int repair_slots_used;
        public int repair_slots;
        public int repair_slots_max;
        public long credits;
        public List<ShopItem> items = new List<ShopItem>();
    }

    internal class ShopItem
    {
        public string sku;
        public string title;
        public string description;
        public string category;
        public string script;
        [JsonPropertyName("params")]
        public ShopItemParams @params = new ShopItemParams();
        public long price;
        public int max_per_player;
        public int bought;
        public bool sold_out;
    }

    internal class ShopItemParams
    {
        public int unit_type;
        public int[] unit_type_pool;
        public int slots;
        public int durability;
        public long amount;
    }

    internal class BuyShopItemResponse
    {
        public bool repeated;
        public long credits;
        public PurchaseResult result;
    }

    internal class PurchaseResult
    {
        public string name;
        public int unit_type;
        public int garage_slots;
        public int repair_slots;
        public int durability;
        public long credits;
    }

    internal class LobbyInfo
    {
        public string lobby_id;
        public string status;
        public MapMeta map_info;
        public List<LobbyPlayer> players = new List<LobbyPlayer>();
        public LobbySettings settings = new LobbySettings();
        public string match_mode;
        public long unit_select_deadline;
        public int players_count;
        public int ai_count;
        public string creator_username;
        public string creator_user_id;
        public LobbyServerInfo server;
        public string chat_target;
        public List<int> closed_slots = new List<int>();
    }

    internal class LobbySettings
    {
        public int visibility;
        public bool fog_of_war;
        public int turn_timeout;
        public int units_per_player;
        public string match_mode;
    }

    internal class LobbyServerInfo
    {
        public string host;
        public int port;
    }

    internal class LobbyPlayer
    {
        public string user_id;
        public string username;
        public string color;
        public int spawn_point;
        public bool is_ai;
        public bool ready;
        public List<LobbyUnit> units = new List<LobbyUnit>();
        public string team_chat_target;
        public int slot;
    }

    internal class LobbyUnit
    {
        public string global_unit_id;
        public int unit_type;
        public string name;
        public int durability;
        public int max_durability;
        public int stars;
    }

    internal class UnitCatalogResponse
    {
        public bool inventory_enabled;
        public string match_mode;
        public List<UnitCatalogEntry> units = new List<UnitCatalogEntry>();
    }

    internal class UnitCatalogEntry
    {
        public int unit_type;
        public int max_health;
        public int visibility_radius;
    }

    internal class MatchListEntry
    {
        public string match_id;
        public string map_id;
        public string map_name;
        public string status;
        public long started_at;
        public long finished_at;
        public string end_reason;
        public string players;              // display names, comma-separated (as MatchHistoryEntry reads them)
    }

    internal class MatchStatsResponse
    {
        public string status;
        public string end_reason;
        public int winner_team_id;
        public string map_id;
        public string map_name;
        public long started_at;
        public long finished_at;
        public long duration_seconds;
        public int turns_played;
        public bool fog_of_war;
        public string match_mode;
        public List<MatchStatsPlayer> players = new List<MatchStatsPlayer>();
        public List<MatchStatsTeam> teams = new List<MatchStatsTeam>();
        public List<object> turns = new List<object>();
        public List<object> units = new List<object>();
    }

    internal class MatchStatsPlayer
    {
        public string player_id;
        public string player_name;
        public int team_id;
        public int color_id;
        public bool is_ai;
        public string ai_model;
        public int left_at_turn;
        public int is_winner;
        public long credits_awarded;
        public int final_score;
    }

    internal class MatchStatsTeam
    {
        public int team_id;
        public string players;
        public int score;
        public int is_winner;
    }

    /// <summary>The map's metadata as MapMetaDto has it (maps/&lt;id&gt;/StandaloneWindows64/MapDefinition.json).</summary>
    internal class MapMeta
    {
        public string MapId;
        public string MapName;
        public string StartSceneName;
        public string StartSceneAddress;
        public int MaxPlayers;
        public int MinUnitsPerPlayer;
        public string Description;
        public string PreviewImagePath;
        public int Width;
        public int Height;
        public List<SpawnPointMeta> SpawnPoints = new List<SpawnPointMeta>();
    }

    internal class SpawnPointMeta
    {
        public string Name;
        public int TeamId;
        public int CellsQnt;
    }
}
