using Assets.Scripts.NakamaDir;

namespace Assets.Scripts.MatchRecord
{
    /// <summary>
    /// Статистика матча. В этой сборке не собирается: Build возвращает null.
    /// </summary>
    public static class MatchStatsBuilder
    {
        public static void CaptureMatchSettings()
        {
        }

        /// <summary>
        /// Always null, so callers must handle a missing result.
        /// </summary>
        public static MatchStatsResponse Build(string status, string endReason, int winnerTeamId)
        {
            return null;
        }
    }
}
