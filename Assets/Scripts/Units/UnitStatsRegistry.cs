using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Units
{
    // Статистика всех юнитов текущего матча (сервер)
    public static class UnitStatsRegistry
    {
        private static readonly List<UnitBattleStats> allStats = new List<UnitBattleStats>();

        public static void Add(UnitBattleStats stats)
        {
            if (stats != null && !allStats.Contains(stats))
                allStats.Add(stats);
        }

        public static void Reset()
        {
            allStats.Clear();
        }

        public static void LogMatchSummary()
        {
            Debug.Log("[UnitStats] итоги матча, юнитов: " + allStats.Count);
            foreach (UnitBattleStats s in allStats)
            {
                Debug.Log($"[UnitStats] {s.name} ({s.typeName}, тип {s.unitType}), игрок {s.ownerPlayerId}, команда {s.ownerTeamId}: " +
                          $"урон {s.damageDealt:0}, получено {s.damageTaken:0}, по своим {s.friendlyFireDamage:0}, лечение {s.healed:0}, " +
                          $"убийств {s.kills}, построено {s.unitsBuilt}" +
                          (s.destroyed ? ", уничтожен" : "") + (s.surrendered ? ", ушёл с поля" : ""));
            }
        }
    }
}
