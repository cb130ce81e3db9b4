using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.GameEvents;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
using Unity.Netcode;
using UnityEngine;

// Расстановка юнитов на карте: юниты самой карты и выбранные игроками.
public class MapEventsControl : NetworkBehaviour
{
    public static MapEventsControl Instance { get; private set; }

    // Очки для победы — то, по чему решает сервер.
    public static int ScoreWinCondition => ServerSettings.Instance.scoreWinCondition.Value;

    private void Awake()
    {
        // Only the first instance survives; a later copy destroys its own GameObject before
        // touching Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public override void OnNetworkSpawn()
    {
        // Only the server decides eliminations; clients never subscribe.
        if (IsServer)
            UnitData.OnUnitCollapse.AddListener(OnUnitCollapse);
    }

    public override void OnNetworkDespawn()
    {
        // Removing a listener that was never added does nothing, which covers clients.
        UnitData.OnUnitCollapse.RemoveListener(OnUnitCollapse);
    }

    // Сервер: разрушен последний important-юнит команды (точки захвата не в счёт) —
    // команда выбыла, итог подводит ServerGameManager.
    private void OnUnitCollapse(UnitData unit, PlayerInfo killer)
    {
        int teamId = unit.getPlayerTeam();
        // A team id <= 0 is neutral, so neutral losses never eliminate anyone.
        if (teamId <= 0 || !IsImportant(unit))
            return;
        // One living important teammate keeps the team in play; only when none is left is the team
        // eliminated.
        foreach (UnitData other in ServerGameManager.Instance.AllUnitsInGame)
            if (other != null && other.getPlayerTeam() == teamId && IsImportant(other) && !other.isDead())
                return;
        // Team 0 is reported when there is no known killer.
        ServerGameManager.Instance.RegisterTeamElimination(teamId, killer != null ? killer.TeamId : 0);
    }

    /// <summary>
    /// Capturable units never count, even when flagged important.
    /// </summary>
    private static bool IsImportant(UnitData unit) => unit.isImportantToWin && !(unit is IsCapturable);

    // Сервер, конец загрузки карты: юниты карты (нейтральные или команды playerID).
    public void ProceedManuallyNetworkSpawnUnits()
    {
        MapDefinition definition = Bootstrap.Instance.loadedMap?.MapDefinition;
        if (definition == null)
        {
            Debug.LogError("[MapEventsControl] карта не загружена — юнитов карты нет.");
            return;
        }
        foreach (UnitPlacementDefinition placement in definition.placements)
        {
            // Neutral placements (playerID <= 0), and teams with no player present, get a fresh
            // PlayerInfo as owner.
            PlayerInfo owner = PlayerOfTeam(placement.playerID) ?? new PlayerInfo();
            var info = new SelectedUnitInfo { unitTypeId = placement.unitID, location = placement.locationCoords };
            UnitData unit = UnitManager.Instance.SpawnUnitOnHex(info, owner);
            if (unit == null)
                Debug.LogError($"[MapEventsControl] юнит карты {placement.unitID} в {placement.locationCoords} не создан.");
        }
    }

    private static PlayerInfo PlayerOfTeam(int teamId)
    {
        if (teamId <= 0)
            return null;
        // The first player found for the team owns the unit.
        foreach (PlayerInfo player in ServerGameManager.Instance.playersList.Values)
            if (player.TeamId == teamId)
                return player;
        return null;
    }

    // Сервер, конец расстановки: выбранные юниты игроков — в их клетки зоны высадки
    // (неуказанная или занятая клетка — любая свободная клетка зоны).
    public static void PutUnitsOnLocation()
    {
        // Each player's free zone cells are collected once. A used cell is removed, so two units
        // of one player never share it.
        foreach (PlayerInfo player in ServerGameManager.Instance.playersList.Values)
        {
            PlayerSpawnPoint zone = player.getPlayerSpawnPoint();
            var freeCells = new List<HexCellRuntime>();
            // A player without a zone gets no cells, and each of their units is skipped with a
            // warning.
            if (zone != null)
                foreach (Vector2Int coords in zone.hexCells)
                {
                    HexCellRuntime cell = HexGridManagerRuntime.Instance.GetHexCell(coords);
                    if (cell != null && cell.isFree())
                        freeCells.Add(cell);
                }
            foreach (SelectedUnitInfo info in player.selectedUnits)
            {
                // The requested cell is used only if it is free and inside the zone; otherwise a
                // random free cell is used.
                HexCellRuntime cell = freeCells.Find(c => c.OffsetCoordinates == info.location);
                if (cell == null && freeCells.Count > 0)
                    cell = freeCells[Random.Range(0, freeCells.Count)];
                if (cell == null)
                {
                    Debug.LogWarning($"[MapEventsControl] {player.Name}: нет свободной клетки для юнита {info.unitTypeId}.");
                    continue;
                }
                freeCells.Remove(cell);
                // Overwritten so the stored selection matches where the unit actually spawned.
                info.location = cell.OffsetCoordinates;
                if (UnitManager.Instance.SpawnUnitOnHex(info, player) == null)
                    Debug.LogError($"[MapEventsControl] юнит {info.unitTypeId} игрока {player.Name} не создан.");
            }
        }
    }
}
