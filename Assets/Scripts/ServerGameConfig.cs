// Настройки матча для выделенного сервера (карта, игроки, лимиты).
public class ServerGameConfig
{
    public string MapId;
    public string MapName;
    public int MaxPlayers;
    public int MaxUnitsPerPlayer;
    public bool FogOfWar;
    public int TimeForMove;

    // Значения по умолчанию — как у ServerSettings.
    public static ServerGameConfig Default(string mapName, int maxPlayers)
    {
        // MapId and MapName both come from mapName. These defaults must be kept in step with
        // ServerSettings by hand.
        return new ServerGameConfig
        {
            MapId = mapName,
            MapName = mapName,
            MaxPlayers = maxPlayers,
            MaxUnitsPerPlayer = 8,
            FogOfWar = true,
            TimeForMove = 90,
        };
    }
}
