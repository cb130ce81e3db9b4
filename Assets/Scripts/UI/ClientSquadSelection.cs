/*
 * Keeps the squad picked in the lobby as a static list, next to a counter of how many units of
 * each type are already on the field. SetFromLobby and Clear reset both collections together.
 * MarkPlaced raises a type's counter, and RemainingCount compares the two collections. Every
 * change raises Changed so listeners can refresh.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.NakamaDir;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Отряд, выбранный в лобби, — для расстановки в бою: что выбрано и сколько
    /// юнитов каждого типа уже на поле.
    /// </summary>
    public static class ClientSquadSelection
    {
        public class Entry
        {
            public int UnitType;
            public string GlobalUnitId;
            public string Name;
        }

        private static readonly List<Entry> chosen = new List<Entry>();

        // тип юнита → сколько уже расставлено
        private static readonly Dictionary<int, int> placed = new Dictionary<int, int>();

        /// <summary>Выбор, расстановка или сброс.</summary>
        public static event Action Changed;

        public static bool HasSelection => chosen.Count > 0;

        public static IEnumerable<Entry> Chosen => chosen;

        /// <summary>
        /// Replaces the whole selection. A null array leaves it empty, null entries are skipped,
        /// and a null id or name becomes an empty string. Placed counts are reset too, because they
        /// belong to the previous squad.
        /// </summary>
        public static void SetFromLobby(LobbyUnit[] units)
        {
            chosen.Clear();
            placed.Clear();
            if (units != null)
            {
                foreach (LobbyUnit unit in units)
                {
                    if (unit == null)
                        continue;
                    chosen.Add(new Entry
                    {
                        UnitType = unit.unit_type,
                        GlobalUnitId = unit.global_unit_id ?? "",
                        Name = unit.name ?? "",
                    });
                }
            }
            Changed?.Invoke();
        }

        /// <summary>Юнит этого типа поставлен на поле.</summary>
        public static void MarkPlaced(int unitType)
        {
            // A missing key yields a count of 0, so the first placement of a type stores 1.
            placed.TryGetValue(unitType, out int count);
            placed[unitType] = count + 1;
            Changed?.Invoke();
        }

        /// <summary>Выбрано юнитов типа минус уже расставленные.</summary>
        public static int RemainingCount(int unitType)
        {
            int total = 0;
            foreach (Entry entry in chosen)
            {
                if (entry.UnitType == unitType)
                    total++;
            }
            placed.TryGetValue(unitType, out int done);
            // Clamped so extra placements never give a negative number. For example, 2 chosen and
            // 3 placed returns 0.
            return Math.Max(0, total - done);
        }

        public static void Clear()
        {
            chosen.Clear();
            placed.Clear();
            Changed?.Invoke();
        }
    }
}
