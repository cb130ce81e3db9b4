/*
 * Mirrors the server's match stage on the client from GameStageChangeClientRpc. Non-host clients
 * load the map at MapLoadingStage, BuyUnitsOnMapStage starts placement, and GameStartedStage moves
 * the panels to turn planning. During placement, cell clicks through TryPlaceUnit and the panel's
 * place-all request through PlaceAllAtRandom both go to Place. Place sends each unit to
 * ServerLobbyManager and records its cell, and once UnitsLeft reaches zero FinishPlacement tells
 * the server the stage is complete. Placement state is reset by BeginPlacement and by the static
 * ResetForNextMatch. Loading UIScene assigns the local player's spawn point.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.GameEvents;
using Assets.Scripts.UI;
using Assets.Scripts.UI.GameInterface;
using Assets.Scripts.Units;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

// Клиентская копия стадий матча (HelloStage → MapLoadingStage → BuyUnitsOnMapStage → GameStartedStage)
// и клиентская часть расстановки юнитов (BuyUnitsOnMapStage).
public class ClientStageManager : NetworkBehaviour
{
    /// <summary>
    /// Stage names are compared as plain strings against what the server sends.
    /// </summary>
    public const string MapLoadingStage = "MapLoadingStage";
    public const string BuyUnitsOnMapStage = "BuyUnitsOnMapStage";
    public const string GameStartedStage = "GameStartedStage";

    public static ClientStageManager Instance { get; private set; }
    /// <summary>
    /// Static, so it stays readable without an instance; empty before the first stage and after a
    /// reset.
    /// </summary>
    public static string CurrentStage { get; private set; } = "";

    public event Action<string> ClientStageChanged;
    public event Action<bool> ClientGameModeChanged;

    // Расстановка: выбранный тип, занятые своими юнитами клетки, всё ли поставлено.
    private int pickedUnitId;
    /// <summary>
    /// Cells placed this stage, so a cell is not used twice before the server's unit appears on it.
    /// </summary>
    private readonly List<Vector2Int> placedCells = new List<Vector2Int>();
    private bool placementFinished;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    public override void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    public override void OnNetworkSpawn()
    {
        if (IsClient)
            ServerGameManager.ExecuteMode.OnValueChanged += OnExecuteModeChanged;
    }

    public override void OnNetworkDespawn()
    {
        if (ServerGameManager.Instance != null)
            ServerGameManager.ExecuteMode.OnValueChanged -= OnExecuteModeChanged;
    }

    private void OnExecuteModeChanged(bool previous, bool current)
    {
        // Only the new value is forwarded.
        ClientGameModeChanged?.Invoke(current);
    }

    // Карта загружена и боевой экран поднят: своя точка высадки — как у сервера.
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Runs only for UIScene on a client, which needs the grid and spawn points to exist.
        if (scene.name == "UIScene" && NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient)
            PlayerSpawnPoint.findSpawnPointToPlayer(ClientManager.InfoAboutMe);
    }

    [ClientRpc]
    public void GameStageChangeClientRpc(string prevStage, string newStage)
    {
        // Stored before the handlers run, so IsPlacing already reflects the new stage.
        CurrentStage = newStage;
        Debug.Log($"[ClientStageManager] стадия {prevStage} → {newStage}");
        // The host skips this branch; other clients load the map from the server-set URL and id.
        if (newStage == MapLoadingStage && !IsHost)
            Bootstrap.Instance.LoadSelectedMap(ServerSettings.Instance.mapUrl, ServerSettings.Instance.mapId.Value.ToString());
        else if (newStage == BuyUnitsOnMapStage)
            BeginPlacement();
        // Raised after the stage-specific work above has run.
        ClientStageChanged?.Invoke(newStage);
        if (newStage == GameStartedStage)
        {
            // расстановка закончена: панели переходят к планированию хода
            OwnUnitsPanelController.Instance?.ExitPlacementMode();
            // Pushes the current mode at once, so panels start correctly without waiting for a
            // change.
            ClientGameModeChanged?.Invoke(ServerGameManager.ExecuteMode.Value);
        }
    }

    public static void ResetForNextMatch()
    {
        // Cleared even when no instance exists.
        CurrentStage = "";
        if (Instance == null)
            return;
        Instance.pickedUnitId = 0;
        Instance.placedCells.Clear();
        Instance.placementFinished = false;
    }

    // ── Расстановка ─────────────────────────────────────────────────────────────

    public bool IsPlacing => CurrentStage == BuyUnitsOnMapStage && !placementFinished;

    private void BeginPlacement()
    {
        pickedUnitId = 0;
        placedCells.Clear();
        placementFinished = false;
        OwnUnitsPanelController panel = OwnUnitsPanelController.Instance;
        // With no panel, placement finishes at once and the server is still told the stage is
        // complete.
        if (panel == null)
        {
            Debug.LogWarning("[ClientStageManager] нет панели своих юнитов — расстановка пропущена.");
            FinishPlacement();
            return;
        }
        // Remove-then-add keeps one subscription per handler across matches.
        panel.PlacementUnitPicked -= OnPlacementUnitPicked;
        panel.PlacementUnitPicked += OnPlacementUnitPicked;
        panel.PlaceAllRequested -= PlaceAllAtRandom;
        panel.PlaceAllRequested += PlaceAllAtRandom;
        panel.EnterPlacementMode(true);
    }

    private void OnPlacementUnitPicked(int unitId)
    {
        pickedUnitId = unitId;
        OwnUnitsPanelController.Instance?.SetPlacementPick(unitId);
    }

    /// <summary>Клик по клетке на расстановке: выбранный тип — в эту клетку своей зоны.</summary>
    public bool TryPlaceUnit(HexCellRuntime cell)
    {
        if (!IsPlacing || pickedUnitId == 0 || cell == null)
            return false;
        PlayerSpawnPoint zone = ClientManager.InfoAboutMe.getPlayerSpawnPoint();
        // The cell must lie inside our own spawn zone.
        if (zone == null || !zone.hexCells.Contains(cell.OffsetCoordinates))
        {
            Debug.LogWarning($"[ClientStageManager] клетка {cell.OffsetCoordinates} вне своей зоны высадки.");
            return false;
        }
        // Rejects cells already placed this stage and cells that are not free.
        if (placedCells.Contains(cell.OffsetCoordinates) || !cell.isFree())
            return false;
        // With a squad selection, the picked type must still have units left.
        if (ClientSquadSelection.HasSelection && ClientSquadSelection.RemainingCount(pickedUnitId) <= 0)
            return false;
        Place(pickedUnitId, cell.OffsetCoordinates);
        return true;
    }

    private void Place(int unitId, Vector2Int coords)
    {
        // The RPC goes first, then the local record; MarkPlaced lowers the remaining count for
        // that type.
        ServerLobbyManager.Instance.ChoiseUnitServerRpc(unitId, coords);
        placedCells.Add(coords);
        if (ClientSquadSelection.HasSelection)
            ClientSquadSelection.MarkPlaced(unitId);
        if (UnitsLeft() <= 0)
            FinishPlacement();
    }

    private int UnitsLeft()
    {
        // Without a selection the budget is a plain count. Example: max 5 with 3 placed → 2 left.
        if (!ClientSquadSelection.HasSelection)
            return ServerSettings.Instance.maxUnitsPerPlayer.Value - placedCells.Count;
        int left = 0;
        // Sums the remaining units per distinct type. Example: entries of types 4, 4, 7 give types
        // [4, 7], each counted once.
        foreach (int type in ChosenTypes())
            left += ClientSquadSelection.RemainingCount(type);
        return left;
    }

    private static List<int> ChosenTypes()
    {
        var types = new List<int>();
        foreach (ClientSquadSelection.Entry entry in ClientSquadSelection.Chosen)
            if (!types.Contains(entry.UnitType))
                types.Add(entry.UnitType);
        return types;
    }

    // «Разместить рандомно»: остаток отряда — в свободные клетки своей зоны.
    private void PlaceAllAtRandom()
    {
        PlayerSpawnPoint zone = ClientManager.InfoAboutMe.getPlayerSpawnPoint();
        if (!IsPlacing || zone == null)
            return;
        // Candidates are grid cells in our zone that exist, are free and were not placed this
        // stage.
        var freeCells = new List<Vector2Int>();
        foreach (Vector2Int coords in zone.hexCells)
        {
            HexCellRuntime cell = HexGridManagerRuntime.Instance.GetHexCell(coords);
            if (cell != null && cell.isFree() && !placedCells.Contains(coords))
                freeCells.Add(coords);
        }
        // Stops when placement finishes (Place may call FinishPlacement), cells run out, or no
        // type is left.
        while (IsPlacing && freeCells.Count > 0)
        {
            int unitId = NextUnitToPlace();
            if (unitId == 0)
                break;
            int index = UnityEngine.Random.Range(0, freeCells.Count);
            Vector2Int coords = freeCells[index];
            // The chosen cell is removed so it cannot be drawn again.
            freeCells.RemoveAt(index);
            Place(unitId, coords);
        }
    }

    private int NextUnitToPlace()
    {
        // Order: first chosen type with units left, then the picked type, then the first shop
        // unit; without a selection one type fills the whole budget.
        if (ClientSquadSelection.HasSelection)
        {
            foreach (int type in ChosenTypes())
                if (ClientSquadSelection.RemainingCount(type) > 0)
                    return type;
            return 0;
        }
        if (pickedUnitId != 0)
            return pickedUnitId;
        foreach (UnitData unit in UnitManager.Instance.allUnits)
            if (unit != null && unit.UnitInShop)
                return unit.unitID;
        return 0;
    }

    private void FinishPlacement()
    {
        // Flagged before the RPC, so IsPlacing is false for any click that follows.
        placementFinished = true;
        OwnUnitsPanelController.Instance?.ShowPlacementFinished();
        ServerStageManager.Instance.PlayerGameStageCompleteServerRpc(BuyUnitsOnMapStage);
    }
}
