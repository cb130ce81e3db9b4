using System;

namespace Assets.Scripts.NakamaDir
{
    // Гараж и мастерская: ответы RPC "unit:get_inventory", переименования и ремонта.

    [Serializable]
    public class InventoryResponse
    {
        /// <summary>
        /// Field names are the RPC JSON keys. JsonUtility matches by exact name, so a renamed field
        /// silently keeps its default.
        /// </summary>
        public long credits;
        public int units_count;
        public int garage_slots;
        public int repair_slots_used;
        public int repair_slots;
        public int min_durability;
        public int repair_battles;          // бесплатный ремонт: столько боёв...
        public long repair_seconds;         // ...или столько секунд, что наступит раньше
        public InventoryUnit[] units;
    }

    [Serializable]
    public class InventoryUnit
    {
        public string global_unit_id;
        public string name;
        public int unit_type;
        public int stars;
        public int durability;
        public int max_durability;
        /// <summary>
        /// Distinct from in_repair: a unit out of repair but fully worn is still not ready.
        /// </summary>
        public bool ready;                  // не в ремонте и не изношен до конца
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

    [Serializable]
    public class RenameUnitResponse
    {
        public string global_unit_id;
        public string name;
    }

    /// <summary>Постановка в ремонт и отмена ремонта.</summary>
    [Serializable]
    public class RepairJobResponse
    {
        public InventoryUnit unit;          // может быть null
        public int repair_slots_used;
    }

    /// <summary>Платный ремонт.</summary>
    [Serializable]
    public class RepairUnitResponse
    {
        public InventoryUnit unit;
        public long paid;
        public long credits;
    }

    /// <summary>Ответ RPC "get_player_stats".</summary>
    [Serializable]
    public class PlayerStatsDto
    {
        /// <summary>
        /// Two buckets of the same shape: all-time and current week.
        /// </summary>
        public PlayerStatsBucket all;
        public PlayerStatsBucket week;
    }

    [Serializable]
    public class PlayerStatsBucket
    {
        public int played;
        public int wins;
        public int losses;
        public int draws;
        public float win_rate;              // 0..1
    }
}
