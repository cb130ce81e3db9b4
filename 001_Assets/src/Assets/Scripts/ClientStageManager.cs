using System;
using Unity.Netcode;

// Клиентская копия стадий матча (HelloStage → MapLoadingStage → BuyUnitsOnMapStage → GameStartedStage).
public class ClientStageManager : NetworkBehaviour
{
    private const string MatchFlow = "Match flow: from a lobby or the developer menu to the first turn, on both sides";

    public static ClientStageManager Instance { get; private set; }
    public static string CurrentStage { get; private set; } = "";

    public event Action<string> ClientStageChanged;
    public event Action<bool> ClientGameModeChanged;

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

    [ClientRpc]
    public void GameStageChangeClientRpc(string prevStage, string newStage) => throw new NotImplementedException(MatchFlow);

    public static void ResetForNextMatch() => throw new NotImplementedException(MatchFlow);
}
