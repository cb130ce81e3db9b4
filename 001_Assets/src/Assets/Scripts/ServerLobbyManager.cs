using Assets.Scripts;
using Unity.Netcode;
using UnityEngine;

// Выбор юнитов игроками до начала партии (меню разработчика).
public class ServerLobbyManager : NetworkBehaviour
{
    public static ServerLobbyManager Instance { get; private set; }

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

    // Выбор юнита игроком: запоминается в его списке, не больше лимита на игрока.
    [ServerRpc(RequireOwnership = false)]
    public void ChoiseUnitServerRpc(int unitID, Vector2Int location, ServerRpcParams rpcParams = default)
    {
        PlayerInfo player = ServerGameManager.Instance.getPlayerInfoByClientID(rpcParams.Receive.SenderClientId);
        if (player == null)
        {
            Debug.LogWarning($"[ServerLobbyManager] unit choice from unknown client {rpcParams.Receive.SenderClientId} — ignored.");
            return;
        }
        if (player.selectedUnits.Count >= ServerSettings.Instance.maxUnitsPerPlayer.Value)
        {
            Debug.LogWarning($"[ServerLobbyManager] {player.Name}: already {player.selectedUnits.Count} units chosen — limit reached.");
            return;
        }
        player.selectedUnits.Add(new SelectedUnitInfo { unitTypeId = unitID, location = location });
        Debug.Log($"[ServerLobbyManager] {player.Name} chose unit type {unitID} ({player.selectedUnits.Count}/{ServerSettings.Instance.maxUnitsPerPlayer.Value}).");
    }
}
