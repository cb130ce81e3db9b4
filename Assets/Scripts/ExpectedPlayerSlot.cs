using System.Collections.Generic;

// Место игрока в матче, подготовленное до подключения: команда, цвет, точка спавна.
public class ExpectedPlayerSlot
{
    /// <summary>
    /// The constructor never sets IsTaken, IsConnected or AssignedClientId, so a new slot starts
    /// free, disconnected and with client id 0.
    /// </summary>
    public string PlayerGlobalId { get; set; }
    public string PlayerName;
    public int TeamId;
    public int ColorId;
    public int SpawnIndex;

    public bool IsTaken;
    public bool IsConnected;
    public ulong AssignedClientId;

    /// <summary>
    /// Created empty rather than null, so callers can add units without a null check.
    /// </summary>
    public List<PlannedUnit> PlannedUnits = new List<PlannedUnit>();

    public ExpectedPlayerSlot(string NameOfPlayer, string playerGlobalId, int colorIndex, int teamId, int spawnSlotIndex, bool isBot)
    {
        PlayerName = NameOfPlayer;
        PlayerGlobalId = playerGlobalId;
        ColorId = colorIndex;
        TeamId = teamId;
        SpawnIndex = spawnSlotIndex;
    }
}

// Юнит, заранее выбранный игроком для матча (элемент списка слота).
public class PlannedUnit
{
    public int UnitType;
    public string GlobalUnitId;
    public string Name;
}
