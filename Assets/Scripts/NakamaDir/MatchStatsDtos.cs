using System;
using System.Collections.Generic;

namespace Assets.Scripts.NakamaDir
{
    // Статистика завершённого матча: ответ RPC "match_stats" и снимок от игрового
    // сервера (JsonUtility). Списки по умолчанию пустые — экран их не проверяет на null.

    [Serializable]
    public class MatchStatsResponse
    {
        public string status;               // finished / aborted
        public string end_reason;           // score / elimination / draw / surrender / aborted
        public int winner_team_id;          // 0 — ничья
        public string map_id;
        public string map_name;
        public long started_at;             // unix-секунды
        public long finished_at;
        public long duration_seconds;
        public int turns_played;
        public bool fog_of_war;
        public string match_mode;

        /// <summary>
        /// Field initializers run before JsonUtility fills the object, so an absent list key leaves
        /// an empty list, not null.
        /// </summary>
        public List<MatchStatsPlayer> players = new List<MatchStatsPlayer>();
        public List<MatchStatsTeam> teams = new List<MatchStatsTeam>();
        public List<MatchStatsTurn> turns = new List<MatchStatsTurn>();
        public List<MatchStatsUnit> units = new List<MatchStatsUnit>();

        // Заполняет клиент.
        public string my_player_id;
        public int my_team_id;
        public int my_score;
        /// <summary>
        /// An int rather than a bool so -1 can survive parsing when the server sends no value.
        /// </summary>
        public int is_winner = -1;          // 1 / 0, -1 — неизвестно
        public long my_credits;
    }

    [Serializable]
    public class MatchStatsPlayer
    {
        public string player_id;
        public string player_name;
        public int team_id;
        /// <summary>
        /// Same as is_winner: the initializer keeps -1 when the key is absent.
        /// </summary>
        public int color_id = -1;           // < 0 — нет
        public bool is_ai;
        public string ai_model;
        public int left_at_turn;
        public int is_winner;
        public long credits_awarded;
        public int final_score;
    }

    [Serializable]
    public class MatchStatsTeam
    {
        public int team_id;
        public string players;              // имена игроков для показа
        public int score;
        public int is_winner;
    }

    /// <summary>Строка ленты: одна команда на одном ходу.</summary>
    [Serializable]
    public class MatchStatsTurn
    {
        public int turn;
        public int team_id;
        /// <summary>
        /// Floats, unlike the integer totals elsewhere in this file.
        /// </summary>
        public float score;
        public float damage_dealt;
        public float units_alive;
        public float units_lost;
    }

    [Serializable]
    public class MatchStatsUnit
    {
        public string owner_player_id;
        public string name;
        public string type_name;
        public int unit_type;
        public bool destroyed;
        public bool surrendered;
        public int kills;
        public long damage_dealt;
        public long damage_healed;
        public long damage_taken;
        public int durability_lost;
        public int experience_gained;
    }

    /// <summary>Строка истории матчей (match:list).</summary>
    [Serializable]
    public class MatchHistoryEntry
    {
        public string match_id;
        public string map_id;
        public string map_name;
        public string status;
        public long started_at;
        public long finished_at;
        public string end_reason;
        public string players;
    }
}
