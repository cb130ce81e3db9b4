namespace Assets.Scripts.UI
{
    /// <summary>
    /// Which screen a given chat panel is shown on: main menu, lobby or battle.
    /// </summary>
    public enum ChatPanelMode
    {
        /// <summary>
        /// Unity stores enum fields as integers, so reordering members changes already-saved panel
        /// modes.
        /// </summary>
        MainMenu,
        Lobby,
        Battle,
    }
}
