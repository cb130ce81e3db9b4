namespace Assets.Scripts.NakamaDir
{
    /// <summary>
    /// Where an Itch access token came from.
    /// </summary>
    public enum ItchTokenSource
    {
        /// <summary>
        /// None is the zero value, so an unset ItchTokenSource reads as None.
        /// </summary>
        None,
        ItchApp,
        Browser,
        Manual,
    }
}
