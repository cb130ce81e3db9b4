namespace Assets.Scripts.NakamaDir
{
    /// <summary>
    /// The three chat rooms a player can talk in: Global, Match and Team.
    /// </summary>
    public enum ChatRoomKind
    {
        /// <summary>
        /// Global is the zero value, so a default ChatRoomKind means Global.
        /// </summary>
        Global,
        Match,
        Team,
    }
}
