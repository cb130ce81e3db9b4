using System;
using Assets.Scripts;
using Unity.Netcode;

// Расстановка юнитов на карте: юниты самой карты и выбранные игроками.
public class MapEventsControl : NetworkBehaviour
{
    private const string MatchFlow = "Match flow: from a lobby or the developer menu to the first turn, on both sides";

    public static MapEventsControl Instance { get; private set; }

    // Очки для победы — то, по чему решает сервер.
    public static int ScoreWinCondition => ServerSettings.Instance.scoreWinCondition.Value;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void ProceedManuallyNetworkSpawnUnits() => throw new NotImplementedException(MatchFlow);

    public static void PutUnitsOnLocation() => throw new NotImplementedException(MatchFlow);
}
