using System;
using Assets.Scripts.MapDefiners;

namespace Assets.Scripts.NakamaDir
{
    // Ответы RPC лобби и каталога юнитов (JsonUtility: публичные поля, snake_case).

    [Serializable]
    public class LobbyInfo
    {
        /// <summary>
        /// JsonUtility leaves keys missing from the reply at their field defaults and ignores
        /// unknown ones.
        /// </summary>
        public string lobby_id;
        public string status;               // lobby / unit_select / starting / server_ready (LobbyStatus)
        public MapMetaDto map_info;
        public LobbyPlayer[] players;
        public LobbySettings settings;
        /// <summary>
        /// Raw string. LobbyMatchMode.Normalize turns null or unknown values into "standard".
        /// </summary>
        public string match_mode;
        public long unit_select_deadline;   // unix-секунды
        public int players_count;           // вместе с местами ИИ
        public int ai_count;
        public string creator_username;
        public string creator_user_id;
        public LobbyServerInfo server;
        public string chat_target;
        public int[] closed_slots;
    }

    [Serializable]
    public class LobbySettings
    {
        public int visibility;              // индекс в VisibilityGroup
        public bool fog_of_war;
        public int turn_timeout;
        public int units_per_player;        // 0 — не задано
        public string match_mode;
    }

    /// <summary>Адрес игрового сервера, когда лобби дошло до server_ready.</summary>
    [Serializable]
    public class LobbyServerInfo
    {
        public string host;
        /// <summary>
        /// Only meaningful once status is server_ready.
        /// </summary>
        public int port;
    }

    [Serializable]
    public class LobbyPlayer
    {
        public string user_id;
        public string username;
        public string color;                // имя из палитры или "Random"
        public int spawn_point;             // 0 — случайная
        public bool is_ai;
        public bool ready;
        public LobbyUnit[] units;
        public string team_chat_target;
        public int slot;                    // с 1
    }

    [Serializable]
    public class LobbyUnit
    {
        public string global_unit_id;
        public int unit_type;
        public string name;
        public int durability;
        public int max_durability;
        public int stars;
    }

    /// <summary>Ответ RPC "unit:catalog".</summary>
    [Serializable]
    public class UnitCatalogResponse
    {
        public bool inventory_enabled;
        public string match_mode;
        public UnitCatalogEntry[] units;
    }

    [Serializable]
    public class UnitCatalogEntry
    {
        public int unit_type;
        public int max_health;
        public int visibility_radius;
    }
}
