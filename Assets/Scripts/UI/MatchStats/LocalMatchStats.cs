using Assets.Scripts.NakamaDir;
using UnityEngine;

namespace Assets.Scripts.UI.MatchStats
{

    // Итоги последнего матча в том виде, в каком их прислал сервер. Очки на клиенте
    // не пересчитываются — берутся из сводки матча как есть.
    public static class LocalMatchStats
    {
        // Последний снимок матча, полученный от сервера.
        public static MatchStatsResponse Current { get; private set; }

        public static bool HasStats => Current != null;

        public static void Set(MatchStatsResponse stats)
        {
            // Assigned before the null check, so Set(null) empties the snapshot like Clear and
            // HasStats turns false.
            Current = stats;
            if (stats == null)
                return;

            // Writes my_* into the object stored in Current, so readers of Current see them.
            FillMyFields(stats);
            Debug.Log(
                $"[MatchStats] снимок матча от сервера: игроков {stats.players.Count}, "
                + $"команд {stats.teams.Count}, строк ленты {stats.turns.Count}, "
                + $"машин {stats.units.Count}.");
        }

        // Заполняет my_* по строке своего аккаунта в сводке матча.
        private static void FillMyFields(MatchStatsResponse stats)
        {
            string myId = ClientManager.InfoAboutMe?.PlayerGlobalId;
            stats.my_player_id = myId ?? "";
            foreach (MatchStatsPlayer player in stats.players)
            {
                if (player.player_id != stats.my_player_id)
                    continue;

                stats.my_team_id = player.team_id;
                stats.my_score = player.final_score;
                stats.is_winner = player.is_winner;
                // The first matching row wins, and returning skips the fallback below.
                return;
            }

            // Своей строки в сводке нет.
            stats.my_team_id = 0;
            stats.my_score = 0;
            // -1 marks an unknown outcome, apart from any value copied from a player row.
            stats.is_winner = -1;
            Debug.LogWarning(
                $"[MatchStats] в снимке матча нет игрока {stats.my_player_id} — "
                + "итог будет показан без пометки «победа/поражение».");
        }

        public static void Clear()
        {
            Current = null;
        }
    }
}
