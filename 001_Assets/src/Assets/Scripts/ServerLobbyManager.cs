using System;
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

    [ServerRpc(RequireOwnership = false)]
    public void ChoiseUnitServerRpc(int unitID, Vector2Int location, ServerRpcParams rpcParams = default) =>
        throw new NotImplementedException("Match flow: from a lobby or the developer menu to the first turn, on both sides");
}
