namespace Assets.Scripts.NakamaDir
{
    /// <summary>
    /// Match modes of a lobby: "standard" (hangar squads, credits and wear)
    /// and "casual" (catalogue squads, nothing is awarded).
    /// </summary>
    public static class LobbyMatchMode
    {
        private const string Standard = "standard";
        private const string Casual = "casual";

        /// <summary>Exactly "standard" or "casual"; null or unknown → "standard".</summary>
        public static string Normalize(string mode)
        {
            // Case and outer spaces are ignored: " Casual " gives "casual". Null, "" or any other
            // word gives "standard".
            string value = (mode ?? "").Trim().ToLowerInvariant();
            return value == Casual ? Casual : Standard;
        }

        /// <summary>A casual match pays no credits.</summary>
        public static bool IsCasual(string mode)
        {
            return Normalize(mode) == Casual;
        }
    }
}
