namespace Assets.Scripts.NakamaDir
{
    /// <summary>
    /// Slot kinds the lobby uses. Kept as string constants (no enum).
    /// </summary>
    public static class LobbySlotKind
    {
        /// <summary>
        /// C# string equality is case-sensitive, so only these exact lowercase spellings match.
        /// </summary>
        public const string Open   = "open";
        public const string Closed = "closed";
        public const string Ai     = "ai";
        public const string Human  = "human";
    }
}
