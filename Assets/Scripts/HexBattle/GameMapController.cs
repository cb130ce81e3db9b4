/*
 * Static helpers for a hex battle map: gathering cells within a cube-coordinate radius, listing
 * visible living enemy units, and finding a path between two cells. Every grid query goes through
 * the HexGridManagerRuntime singleton, which supplies width, height, orientation, cell lookup,
 * neighbours and line cells. Pathing first tries the straight line from start to finish and
 * returns it when every step is enterable. Otherwise it runs a best-first search. The search
 * priority combines steps taken plus remaining hex distance with penalties for straying from that
 * straight line and for changing direction.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
using UnityEngine;

public class GameMapController
{
    /// <summary>
    /// Keeps units on cells within distance that the given team can currently see, that are not
    /// dead and that belong to another team. A null baseCell logs an error and yields an empty
    /// list.
    /// </summary>
    public static List<UnitData> GetEnemyUnitsAtVisibleDistance(HexCellRuntime baseCell, int distance, int YourTeamId)
    {
        List<UnitData> enemyUnits = new List<UnitData>();
        if (baseCell == null)
        {
            Debug.LogError("BaseCell is null.");
            return enemyUnits;
        }

        List<HexCellRuntime> cells = GetCellsInCubeRange(baseCell, distance);
        foreach (HexCellRuntime cell in cells)
        {
            if (cell == null)
                continue;
            if (cell.unitData != null && cell.isVisibleForTeam(YourTeamId) && !cell.unitData.isDead() && cell.unitData.getPlayerTeam() != YourTeamId)
                enemyUnits.Add(cell.unitData);
        }

        return enemyUnits;
    }

    /// <summary>
    /// Converts the centre to cube coordinates and gets every cube position within radius from
    /// HexMetrics. Each position is turned back into offset column and row for the grid's
    /// orientation. Only positions inside Width by Height that resolve to a cell are kept, so
    /// ranges near the map edge come back smaller.
    /// </summary>
    public static List<HexCellRuntime> GetCellsInCubeRange(HexCell cell, int radius = 1)
    {
        List<HexCellRuntime> cells = new List<HexCellRuntime>();
        if (cell == null)
            return cells;
        List<Vector3> cubeCoordinates = HexMetrics.GetCellsInCubeRange(cell.getCubeCoordinates(), radius);
        foreach (Vector3 cubePosit in cubeCoordinates)
        {
            Vector2 offset = HexMetrics.CubeToOffset(cubePosit, HexGridManagerRuntime.Instance.Orientation);

            // Rounding removes float error from the Vector2 conversion before the bounds test and
            // the integer lookup.
            int x = Mathf.RoundToInt(offset.x);
            int z = Mathf.RoundToInt(offset.y);

            if (x >= 0 && x < HexGridManagerRuntime.Instance.Width && z >= 0 && z < HexGridManagerRuntime.Instance.Height)
            {
                HexCellRuntime currentCell = HexGridManagerRuntime.Instance.GetHexCell(x, z);
                if (currentCell != null) cells.Add(currentCell);
            }
        }
        return cells;
    }


    /// <summary>
    /// Returns the cells from startCell to finishCell inclusive. The result is empty when either
    /// cell is null, when finishCell fails isOK, or when no route exists. A null canEnterCell
    /// imposes no extra rule beyond the blocked checks.
    /// </summary>
    public static List<HexCellRuntime> getWay(HexCellRuntime startCell, HexCellRuntime finishCell, Func<HexCellRuntime, HexCellRuntime, bool> canEnterCell)
    {
        List<HexCellRuntime> path = new List<HexCellRuntime>();
        if (startCell == null || finishCell == null)
        {
            Debug.LogError("StartCell or FinishCell is null.");
            return path;
        }
        if (!finishCell.isOK())
        {
            return path;
        }

        // Fast path with no search. Note that this straight check also requires haveWay between
        // consecutive cells, which the search below does not test.
        List<HexCellRuntime> idealLine = BuildStraightPath(startCell, finishCell);
        if (IsPathWalkable(idealLine, canEnterCell))
            return idealLine;

        // Used only to bias priorities toward the straight line, never as a hard constraint.
        List<HexCellRuntime> preferredLine = HexGridManagerRuntime.Instance.GetLineCells(startCell, finishCell);
        PriorityQueue<HexCellRuntime> toSearch = new PriorityQueue<HexCellRuntime>();
        HashSet<HexCellRuntime> visited = new HashSet<HexCellRuntime>();
        Dictionary<HexCellRuntime, HexCellRuntime> cameFrom = new Dictionary<HexCellRuntime, HexCellRuntime>();
        // gScore holds the fewest steps found so far from startCell; every move costs exactly 1.
        Dictionary<HexCellRuntime, int> gScore = new Dictionary<HexCellRuntime, int>();

        toSearch.Enqueue(startCell, 0);
        gScore[startCell] = 0;

        while (toSearch.Count > 0)
        {
            HexCellRuntime current = toSearch.Dequeue();
            // A cell can be enqueued several times with different priorities, because the queue
            // has no decrease-key. Stale entries are discarded here once the cell has been
            // expanded.
            if (visited.Contains(current))
                continue;

            if (current == finishCell)
                return ReconstructPath(cameFrom, current);

            visited.Add(current);

            foreach (HexCellRuntime neighbor in HexGridManagerRuntime.Instance.GetNeighbors(current))
            {
                if (neighbor == null || visited.Contains(neighbor))
                    continue;
                if (neighbor.passability == HexCell.CellPassability.Blocked)
                    continue;
                if (canEnterCell != null && !canEnterCell(current, neighbor))
                    continue;

                // Each step costs 1 regardless of terrain; passability only blocks or allows a
                // move.
                int tentativeCost = gScore[current] + 1;
                if (!gScore.TryGetValue(neighbor, out int oldCost) || tentativeCost < oldCost)
                {
                    cameFrom[neighbor] = current;
                    gScore[neighbor] = tentativeCost;
                    // Computed after cameFrom is updated, so the turn penalty reflects the new
                    // parent.
                    int priority = GetPathPriority(neighbor, finishCell, tentativeCost, cameFrom, preferredLine);
                    toSearch.Enqueue(neighbor, priority);
                }
            }
        }

        // The queue is exhausted, so finishCell cannot be reached under these rules.
        return new List<HexCellRuntime>();
    }

    /// <summary>
    /// Starts with startCell and appends the line cells, skipping nulls and consecutive repeats.
    /// Because of that, a line that already begins with startCell does not list it twice.
    /// </summary>
    private static List<HexCellRuntime> BuildStraightPath(HexCellRuntime startCell, HexCellRuntime finishCell)
    {
        List<HexCellRuntime> cells = new List<HexCellRuntime>();
        if (startCell == null || finishCell == null)
            return cells;

        cells.Add(startCell);
        foreach (HexCellRuntime cell in HexGridManagerRuntime.Instance.GetLineCells(startCell, finishCell))
        {
            if (cell != null && cells[cells.Count - 1] != cell)
                cells.Add(cell);
        }

        return cells;
    }

    /// <summary>
    /// Checks each consecutive pair; the first cell itself is never checked. A one-cell path skips
    /// the loop and passes, while a null or empty path fails.
    /// </summary>
    private static bool IsPathWalkable(List<HexCellRuntime> path, Func<HexCellRuntime, HexCellRuntime, bool> canEnterCell)
    {
        if (path == null || path.Count == 0)
            return false;

        for (int i = 1; i < path.Count; i++)
        {
            HexCellRuntime from = path[i - 1];
            HexCellRuntime to = path[i];
            if (to == null || !to.isOK())
                return false;
            if (to.passability == HexCell.CellPassability.Blocked)
                return false;
            if (!HexGridManagerRuntime.Instance.haveWay(from, to))
                return false;
            if (canEnterCell != null && !canEnterCell(from, to))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The weights make progress dominate. Example: g 3, heuristic 4, deviation 2 and a turn give
    /// 700 + 20 + 1 = 721. A deviation of 10 weighs as much as one extra step.
    /// </summary>
    private static int GetPathPriority(HexCellRuntime cell, HexCellRuntime finishCell, int currentGScore, Dictionary<HexCellRuntime, HexCellRuntime> cameFrom, List<HexCellRuntime> idealLine)
    {
        int heuristic = HeuristicCostEstimate(cell, finishCell);
        int deviation = GetLineDeviationPenalty(cell, idealLine);
        int turnPenalty = GetTurnPenalty(cell, cameFrom);
        int progressPenalty = (currentGScore + heuristic) * 100;
        return progressPenalty + deviation * 10 + turnPenalty;
    }

    /// <summary>
    /// Smallest hex distance from the cell to any non-null line cell, stopping early at 0. It
    /// returns 0 when there is no usable line.
    /// </summary>
    private static int GetLineDeviationPenalty(HexCellRuntime cell, List<HexCellRuntime> idealLine)
    {
        if (cell == null || idealLine == null || idealLine.Count == 0)
            return 0;

        int line_penalty = int.MaxValue;
        Vector3 cellCube = cell.getCubeCoordinates();

        foreach (HexCellRuntime point in idealLine)
        {
            if (point == null)
                continue;
            int currentDistance = HexMetrics.HexDistance(cellCube, point.getCubeCoordinates());
            if (currentDistance < line_penalty)
                line_penalty = currentDistance;

            if (line_penalty == 0)
                break;
        }

        if (line_penalty != int.MaxValue)
            return line_penalty;

        return 0;
    }

    /// <summary>
    /// Returns 1 when the edge direction from grandparent to parent differs from the direction from
    /// parent to cell. It returns 0 when fewer than two predecessors are recorded, as for the
    /// start's direct neighbours.
    /// </summary>
    private static int GetTurnPenalty(HexCellRuntime cell, Dictionary<HexCellRuntime, HexCellRuntime> cameFrom)
    {
        if (cell == null || cameFrom == null || !cameFrom.ContainsKey(cell))
            return 0;

        HexCellRuntime previous = cameFrom[cell];
        if (previous == null || !cameFrom.ContainsKey(previous))
            return 0;

        HexCellRuntime beforePrevious = cameFrom[previous];
        if (beforePrevious == null)
            return 0;

        HexMetrics.EdgeDirection previousEdge = HexMetrics.GetEdgeDirection(beforePrevious.getCubeCoordinates(), previous.getCubeCoordinates());
        HexMetrics.EdgeDirection currentEdge = HexMetrics.GetEdgeDirection(previous.getCubeCoordinates(), cell.getCubeCoordinates());
        if (previousEdge != currentEdge)
            return 1;
        return 0;
    }

    /// <summary>
    /// No null check; both cells must be non-null.
    /// </summary>
    private static int HeuristicCostEstimate(HexCellRuntime from, HexCellRuntime to)
    {
        Vector3 cubeFrom = from.getCubeCoordinates();
        Vector3 cubeTo = to.getCubeCoordinates();
        return HexMetrics.HexDistance(cubeFrom, cubeTo);
    }

    /// <summary>
    /// startCell is expanded before any neighbour is recorded, so it never becomes a key. The walk
    /// therefore stops there, and reversing puts the path in start-to-finish order.
    /// </summary>
    private static List<HexCellRuntime> ReconstructPath(Dictionary<HexCellRuntime, HexCellRuntime> cameFrom, HexCellRuntime current)
    {
        List<HexCellRuntime> path = new List<HexCellRuntime> { current };
        while (cameFrom.ContainsKey(current))
        {
            current = cameFrom[current];
            path.Add(current);
        }
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Bounds-checked lookup that gives null instead of indexing outside the grid.
    /// </summary>
    public static HexCellRuntime GetHexCell(int x, int z)
    {
        if (x >= 0 && x < HexGridManagerRuntime.Instance.Width && z >= 0 && z < HexGridManagerRuntime.Instance.Height)
            return HexGridManagerRuntime.Instance.GetHexCell(x, z);
        
        return null;
    }

    public static List<HexCellRuntime> GetDirectedVisibleCells(HexCellRuntime origin, int radius, HexMetrics.EdgeDirection direction)
    {
        return GetVisibleCells(origin, radius);
    }

    public static List<HexCellRuntime> GetVisibleCellsWithElevation(HexCellRuntime origin, int radius)
    {
        return GetVisibleCells(origin, radius);
    }

    /// <summary>
    /// The origin is appended only when the range lookup did not already return it, so it appears
    /// exactly once.
    /// </summary>
    public static List<HexCellRuntime> GetVisibleCells(HexCellRuntime origin, int radius)
    {
        List<HexCellRuntime> visibleCells = new List<HexCellRuntime>();
        if (origin == null)
            return visibleCells;

        visibleCells.AddRange(GetCellsInCubeRange(origin, radius));
        if (!visibleCells.Contains(origin))
            visibleCells.Add(origin);
        return visibleCells;
    }
}
