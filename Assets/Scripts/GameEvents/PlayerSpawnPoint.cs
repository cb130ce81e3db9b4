/*
 * Turns the loaded map's spawn definitions into PlayerSpawnPoint objects and assigns one to a
 * player. findSpawnPointToPlayer searches ServerGameManager.spawnPoints: first by the slot's
 * SpawnIndex, then for a free point of the player's team, then for any free point. When none is
 * free it falls back to the team id modulo the point count. IsTaken checks the points already held
 * in ServerGameManager.playersList. getPosition averages the world positions of the zone's cells.
 */
using System.Collections.Generic;
using Assets.Scripts.GameElements;
using Assets.Scripts.MapDefiners;
using UnityEngine;

namespace Assets.Scripts.GameEvents
{
    // Точка появления игрока на загруженной карте: команда и клетки зоны высадки.
    public class PlayerSpawnPoint
    {
        public string name;
        public int teamId;
        /// <summary>
        /// Offset coordinates of the zone; placement checks and getPosition read them.
        /// </summary>
        public List<Vector2Int> hexCells = new List<Vector2Int>();

        // Точки из MapDefinition загруженной карты, в том же порядке (индекс = ExpectedPlayerSlot.SpawnIndex).
        public static List<PlayerSpawnPoint> GetFromMapDefinition()
        {
            List<PlayerSpawnPoint> points = new List<PlayerSpawnPoint>();
            MapDefinition definition = Bootstrap.Instance != null && Bootstrap.Instance.loadedMap != null
                ? Bootstrap.Instance.loadedMap.MapDefinition
                : null;
            if (definition == null || definition.SpawnPoints == null)
            {
                Debug.LogWarning("[PlayerSpawnPoint] карта не загружена или в ней нет точек появления.");
                return points;
            }

            for (int i = 0; i < definition.SpawnPoints.Count; i++)
            {
                // A null definition still yields a point (empty name, no cells), so indices stay
                // aligned with SpawnIndex.
                SpawnPointDefinition spawn = definition.SpawnPoints[i];
                PlayerSpawnPoint point = new PlayerSpawnPoint();
                point.name = spawn != null ? spawn.name : "";
                // команда 0 - по номеру точки, как в MapSpawnOptions
                point.teamId = spawn != null && spawn.teamId > 0 ? spawn.teamId : i + 1;
                if (spawn != null && spawn.hexCells != null)
                    point.hexCells.AddRange(spawn.hexCells);
                points.Add(point);
            }
            return points;
        }

        // Сервер: точка по слоту игрока (SpawnIndex), иначе свободная точка его команды, иначе любая свободная.
        public static void findSpawnPointToPlayer(PlayerInfo p)
        {
            if (p == null || ServerGameManager.Instance == null) return;

            List<PlayerSpawnPoint> points = ServerGameManager.Instance.spawnPoints;
            if (points == null || points.Count == 0)
            {
                Debug.LogWarning($"[PlayerSpawnPoint] нет точек появления для игрока '{p.Name}'.");
                return;
            }

            PlayerSpawnPoint chosen = null;
            ExpectedPlayerSlot slot = ServerGameManager.Instance.GetSlotByClientId(p.ClientId);
            // A missing slot or an out-of-range SpawnIndex falls through to the team search.
            if (slot != null && slot.SpawnIndex >= 0 && slot.SpawnIndex < points.Count)
                chosen = points[slot.SpawnIndex];

            if (chosen == null)
                chosen = points.Find(sp => sp.teamId == p.TeamId && !IsTaken(sp, p));
            if (chosen == null)
                chosen = points.Find(sp => !IsTaken(sp, p));
            // Used when every point is taken, so points can be shared. Example: TeamId −3 with 4
            // points → 3 % 4 = 3.
            if (chosen == null)
                chosen = points[Mathf.Abs(p.TeamId) % points.Count];

            p.setPlayerSpawnPoint(chosen);
            Debug.Log($"[PlayerSpawnPoint] игрок '{p.Name}' (team={p.TeamId}) → точка '{chosen.name}' (team={chosen.teamId}, клеток {chosen.hexCells.Count}).");
        }

        private static bool IsTaken(PlayerSpawnPoint point, PlayerInfo except)
        {
            foreach (PlayerInfo other in ServerGameManager.Instance.playersList.Values)
            {
                // Compares by reference and ignores the player himself, so his current point does
                // not count as taken.
                if (other != null && other != except && other.getPlayerSpawnPoint() == point)
                    return true;
            }
            return false;
        }

        // Середина зоны высадки в мире (по клеткам сетки); без клеток - начало координат.
        public Vector3 getPosition()
        {
            HexGridManagerRuntime grid = HexGridManagerRuntime.Instance;
            Vector3 sum = Vector3.zero;
            int count = 0;
            if (grid != null)
            {
                foreach (Vector2Int coords in hexCells)
                {
                    HexCellRuntime cell = grid.GetHexCell(coords);
                    if (cell == null) continue;
                    sum += cell.transform.position;
                    count++;
                }
            }
            // Cells missing from the grid are ignored. Example: two cells at x = 0 and x = 2 → x =
            // 1.
            return count > 0 ? sum / count : Vector3.zero;
        }
    }
}
