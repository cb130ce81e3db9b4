using Assets.Scripts;
using Assets.Scripts.GameEvents;
using Unity.Netcode;
using UnityEngine;

// Выбор юнитов игроками до начала партии (меню разработчика).
public class ServerLobbyManager : NetworkBehaviour
{
    public static ServerLobbyManager Instance { get; private set; }

    /// <summary>
    /// This marks a unit chosen before placement, when it has no cell yet.
    /// </summary>
    private static readonly Vector2Int NoCell = new Vector2Int(-1, -1);

    private void Awake()
    {
        // A duplicate is destroyed so that Instance stays the first object, which survives scene
        // loads.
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
        // The player is found from the RPC sender, not from an argument, so a client can only
        // change its own list.
        PlayerInfo player = ServerGameManager.Instance.getPlayerInfoByClientID(rpcParams.Receive.SenderClientId);
        if (player == null)
        {
            Debug.LogWarning($"[ServerLobbyManager] unit choice from unknown client {rpcParams.Receive.SenderClientId} — ignored.");
            return;
        }
        // Расстановка (BuyUnitsOnMapStage): только в своей зоне высадки, в ещё не занятую клетку.
        // Выбор до неё клетки не задаёт: (-1,-1).
        bool placement = ServerStageManager.GetCurrentStage() == "BuyUnitsOnMapStage";
        if (!placement)
            location = NoCell;
        else
        {
            if (player.getPlayerSpawnPoint() == null || !player.getPlayerSpawnPoint().hexCells.Contains(location))
            {
                Debug.LogWarning($"[ServerLobbyManager] {player.Name}: клетка {location} вне его зоны высадки — отклонено.");
                return;
            }
            // Occupancy is checked only against this player's own units.
            if (player.selectedUnits.Exists(u => u.location == location))
            {
                Debug.LogWarning($"[ServerLobbyManager] {player.Name}: клетка {location} уже занята — отклонено.");
                return;
            }
            // юнит, выбранный раньше без клетки, встаёт на выбранную клетку
            SelectedUnitInfo chosen = player.selectedUnits.Find(u => u.unitTypeId == unitID && u.location == NoCell);
            // An earlier pick of the same type without a cell is given this cell, so it does not
            // count against the limit again.
            if (chosen != null)
            {
                chosen.location = location;
                return;
            }
        }
        // The count includes placed and unplaced picks. With a limit of 8 and 8 picks, a ninth is
        // rejected in both stages.
        if (player.selectedUnits.Count >= ServerSettings.Instance.maxUnitsPerPlayer.Value)
        {
            Debug.LogWarning($"[ServerLobbyManager] {player.Name}: already {player.selectedUnits.Count} units chosen — limit reached.");
            return;
        }
        player.selectedUnits.Add(new SelectedUnitInfo { unitTypeId = unitID, location = location });
        Debug.Log($"[ServerLobbyManager] {player.Name} chose unit type {unitID} ({player.selectedUnits.Count}/{ServerSettings.Instance.maxUnitsPerPlayer.Value}).");
    }
}
