namespace Assets.Scripts.NakamaDir
{
    /// <summary>
    /// Stages a lobby passes through.
    /// </summary>
    public static class LobbyStatus
    {
        /// <summary>
        /// These strings sort alphabetically, not in listed order; compare stages by equality only.
        /// </summary>
        public const string Lobby       = "lobby";
        public const string UnitSelect  = "unit_select";
        public const string Starting    = "starting";
        public const string ServerReady = "server_ready";
    }
}
