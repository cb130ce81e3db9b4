using System;
using System.Collections.Generic;
using Assets.Scripts.NakamaDir;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Ячейка лобби: занят игроком, открыта (доступна для заполнения ИИ) или закрыта.
    /// </summary>
    public struct LobbySlotView
    {
        public int Slot;          // 1..MaxPlayers
        public string Kind;       // human | ai | open | closed
        public LobbyPlayer Player;

        public bool IsOccupied => Player != null;
        public bool IsAi => Kind == "ai";
        public bool IsClosed => Kind == "closed";
        public bool IsOpen => Kind == "open";
    }

    /// <summary>
    /// Раскладка «сетки» лобби: все MaxPlayers ячеек от slot 1 до slot N.
    /// Занятые игроками и ИИ по закреплённым слотам, остальное — по порядку открытым,
    /// закрытым только то, что хост скрыл сам.
    /// Сам UI Toolkit тут не трогаю — это чистая модель, чтобы её можно было
    /// дёргать из редактор-скриптов и прогонять тестами отдельно от разметки.
    /// </summary>
    public static class LobbySlotLayout
    {
        public static List<LobbySlotView> Build(LobbyInfo lobby)
        {
            var list = new List<LobbySlotView>();
            if (lobby == null)
                return list;

            var roster = lobby.players ?? new LobbyPlayer[0];
            // The grid is never smaller than the roster, so MaxPlayers 4 with 6 players gives 6
            // slots. No map info together with an empty roster gives an empty list.
            int total = lobby.map_info != null ? lobby.map_info.MaxPlayers : 0;
            if (total < roster.Length)
                total = roster.Length;
            if (total <= 0)
                return list;

            // Занятые игроки и ИИ — по закреплённым слотам; те, чей слот вне карты,
            // докидываем в свободный (защита от странных данных сервера).
            var bySlot = new LobbyPlayer[total + 1];
            var unpinned = new List<LobbyPlayer>();
            foreach (var player in roster)
            {
                if (player == null)
                    continue;
                // Index 0 of bySlot stays unused so slot numbers index it directly. A second
                // player claiming an already taken slot goes to the unpinned list.
                if (player.slot >= 1 && player.slot <= total && bySlot[player.slot] == null)
                    bySlot[player.slot] = player;
                else
                    unpinned.Add(player);
            }

            // Closed slots outside the grid are dropped and duplicates collapse.
            var closed = new HashSet<int>();
            if (lobby.closed_slots != null)
                foreach (int s in lobby.closed_slots)
                    if (s >= 1 && s <= total)
                        closed.Add(s);

            // Новый игрок встаёт в свободный, НЕ закрытый хостом слот, если такой есть.
            // Иначе — в первый попавшийся свободный.
            foreach (var player in unpinned)
            {
                int slot = FindFreeSlot(bySlot, total, closed, true);
                if (slot == 0)
                    slot = FindFreeSlot(bySlot, total, closed, false);
                // Because total is at least the roster length, a free slot always exists here and
                // this skip is never taken.
                if (slot == 0)
                    continue;
                bySlot[slot] = player;
                closed.Remove(slot); // занятый слот всегда показываем как занятый
            }

            for (int slot = 1; slot <= total; slot++)
            {
                LobbyPlayer player = bySlot[slot];
                string kind;
                // A placed player wins over a closed flag on the same slot.
                if (player != null)
                    kind = player.is_ai ? "ai" : "human";
                else
                    kind = closed.Contains(slot) ? "closed" : "open";
                list.Add(new LobbySlotView
                {
                    Slot = slot,
                    Kind = kind,
                    Player = player
                });
            }
            return list;
        }

        /// <summary>
        /// Returns 0 when nothing fits, since valid slots start at 1.
        /// </summary>
        private static int FindFreeSlot(LobbyPlayer[] bySlot, int maxPlayers, HashSet<int> closed, bool skipClosed)
        {
            for (int slot = 1; slot <= maxPlayers; slot++)
            {
                if (bySlot[slot] != null)
                    continue;
                if (skipClosed && closed.Contains(slot))
                    continue;
                return slot;
            }
            return 0;
        }

        public static int CountFilled(List<LobbySlotView> slots)
        {
            if (slots == null)
                return 0;
            int n = 0;
            foreach (var slot in slots)
                if (slot.IsOccupied)
                    n++;
            return n;
        }

        // Число различных слотов из closed_slots сервера, попадающих в пределы карты.
        public static int CountClosed(LobbyInfo lobby)
        {
            if (lobby == null || lobby.closed_slots == null)
                return 0;
            // Without map info total is 0 and no upper bound applies, whereas Build would drop
            // slots beyond its grid.
            int total = lobby.map_info != null ? lobby.map_info.MaxPlayers : 0;
            var seen = new System.Collections.Generic.HashSet<int>();
            foreach (int s in lobby.closed_slots)
            {
                if (s < 1)
                    continue;
                if (total > 0 && s > total)
                    continue;
                seen.Add(s);
            }
            return seen.Count;
        }

        public static bool HasOpenSlot(List<LobbySlotView> slots)
        {
            if (slots == null)
                return false;
            foreach (var slot in slots)
                if (slot.IsOpen)
                    return true;
            return false;
        }
    }
}
