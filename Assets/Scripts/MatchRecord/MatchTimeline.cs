namespace Assets.Scripts.MatchRecord
{
    /// <summary>
    /// Per-turn timeline of match state changes. In this build recording is
    /// disabled and every call is a no-op.
    /// </summary>
    public static class MatchTimeline
    {
        public static void Reset()
        {
        }

        /// <summary>
        /// The turn number is ignored and nothing is stored.
        /// </summary>
        public static void CaptureTurn(int turn)
        {
        }
    }
}
