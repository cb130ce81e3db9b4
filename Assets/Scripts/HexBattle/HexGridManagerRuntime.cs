/*
 * Builds the battlefield as HexCellRuntime objects under areaObject from a MapDefinition and
 * answers grid queries. GenerateMapFromDefinition destroys the previous cells, settles the size
 * and creates one cell object per coordinate, defaulting any cell the definition lacks.
 * GetNeighbors, GetLineCells and haveWay all work in cube coordinates and map back through
 * GetHexCellFromCube, which returns null off the map. Instance is set in Awake and cleared on
 * destroy only if it still points here.
 */
using System.Collections.Generic;
using Assets.Scripts.MapDefiners;
using UnityEngine;

// Поле боя: клетки HexCellRuntime, построенные по MapDefinition, и запросы к сетке.
// Координаты - как в HexMetrics: hexMap[x, z], x - столбец, z - строка.
public class HexGridManagerRuntime : MonoBehaviour
{
    /// <summary>
    /// The last Awake wins; OnDestroy clears it only if it still points here.
    /// </summary>
    public static HexGridManagerRuntime Instance { get; set; }

    public GameObject areaObject;                                   // объект "MapArea" сцены карты: родитель клеток
    /// <summary>
    /// An empty array rather than null, so loops and bounds checks work before any build.
    /// </summary>
    public HexCellRuntime[,] hexMap = new HexCellRuntime[0, 0];
    public int Width;
    public int Height;
    public HexMetrics.HexOrientation Orientation;

    /// <summary>
    /// Cell spacing; a definition value of zero or less becomes 1.
    /// </summary>
    private float hexSize = 1f;

    // Перепад высот на общем ребре, который ещё можно пройти: половина подъёма склона (HEX_TOP = 20 в HexCell.GetCorners).
    private const float MaxStepHeight = 10f;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    // Строит сетку Width x Height под areaObject; клетка без определения - ровная и проходимая.
    public void GenerateMapFromDefinition(MapDefinition def)
    {
        if (def == null)
        {
            Debug.LogError("[HexGridManagerRuntime] GenerateMapFromDefinition: MapDefinition is null.");
            return;
        }

        // Old cells are destroyed first, so rebuilding never stacks two grids.
        ClearMap();

        Orientation = def.orientation;
        hexSize = def.hexSize > 0f ? def.hexSize : 1f;
        Width = def.width;
        Height = def.height;

        // размер не задан - берём по клеткам определения
        if ((Width <= 0 || Height <= 0) && def.cells != null)
        {
            foreach (HexCellDefinition cellDef in def.cells)
            {
                if (cellDef == null) continue;
                if (def.width <= 0) Width = Mathf.Max(Width, cellDef.OffsetCoordinates.x + 1);
                if (def.height <= 0) Height = Mathf.Max(Height, cellDef.OffsetCoordinates.y + 1);
            }
        }
        // A negative size becomes 0, which yields an empty grid.
        Width = Mathf.Max(0, Width);
        Height = Mathf.Max(0, Height);

        Dictionary<Vector2Int, HexCellDefinition> definitions = new Dictionary<Vector2Int, HexCellDefinition>();
        if (def.cells != null)
        {
            foreach (HexCellDefinition cellDef in def.cells)
            {
                if (cellDef == null) continue;
                Vector2Int c = cellDef.OffsetCoordinates;
                // Cells outside the grid are skipped; for duplicate coordinates the later
                // definition wins.
                if (c.x < 0 || c.x >= Width || c.y < 0 || c.y >= Height)
                {
                    Debug.LogWarning($"[HexGridManagerRuntime] клетка {c} вне карты {Width}x{Height} — пропущена.");
                    continue;
                }
                definitions[c] = cellDef;
            }
        }

        Transform parent = areaObject != null ? areaObject.transform : transform;
        // Every coordinate gets a cell, whether or not it has a definition.
        hexMap = new HexCellRuntime[Width, Height];
        for (int x = 0; x < Width; x++)
        {
            for (int z = 0; z < Height; z++)
            {
                Vector2Int coords = new Vector2Int(x, z);
                definitions.TryGetValue(coords, out HexCellDefinition cellDef);
                hexMap[x, z] = CreateCell(coords, cellDef, parent);
            }
        }

        Debug.Log($"[HexGridManagerRuntime] карта {Width}x{Height} построена ({definitions.Count} клеток из определения), hexSize={hexSize}, {Orientation}");
    }

    private HexCellRuntime CreateCell(Vector2Int coords, HexCellDefinition cellDef, Transform parent)
    {
        // Without a definition: elevation 0, no slope, passability All.
        float elevation = cellDef != null ? cellDef.Elevation : 0f;
        HexMetrics.EdgeDirection slope = cellDef != null ? cellDef.SlopeDirection : HexMetrics.EdgeDirection.None;
        // Slope values outside 0..5 are treated as no slope.
        if ((int)slope < 0 || (int)slope > 5) slope = HexMetrics.EdgeDirection.None;

        GameObject go = new GameObject($"HexCell_{coords.x}_{coords.y}");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = CellLocalPosition(coords) + Vector3.up * elevation;

        HexCellRuntime cell = go.AddComponent<HexCellRuntime>();
        cell.elevation = elevation;
        cell.slopeDirection = slope;
        cell.Initialize(coords, hexSize, Orientation, cellDef != null ? cellDef.Passability : HexCell.CellPassability.All);
        if (cellDef != null) cell.passabilityOrigin = cellDef.PassabilityOrigin;
        return cell;
    }

    // Центр клетки в плоскости XZ: odd-r (PointyTop) или odd-q (FlatTop), как HexMetrics.OffsetToCube.
    private Vector3 CellLocalPosition(Vector2Int coords)
    {
        float sqrt3 = Mathf.Sqrt(3f);
        if (Orientation == HexMetrics.HexOrientation.PointyTop)
            return new Vector3(hexSize * sqrt3 * (coords.x + 0.5f * (coords.y & 1)), 0f, hexSize * 1.5f * coords.y);

        // Odd columns shift half a height along Z.
        return new Vector3(hexSize * 1.5f * coords.x, 0f, hexSize * sqrt3 * (coords.y + 0.5f * (coords.x & 1)));
    }

    private void ClearMap()
    {
        if (hexMap != null)
        {
            foreach (HexCellRuntime cell in hexMap)
            {
                // Unity destroys the objects at frame end; the array is reset at once below.
                if (cell != null) Destroy(cell.gameObject);
            }
        }
        hexMap = new HexCellRuntime[0, 0];
        Width = 0;
        Height = 0;
    }

    public HexCellRuntime GetHexCell(Vector2Int coordinates)
    {
        return GetHexCell(coordinates.x, coordinates.y);
    }

    public HexCellRuntime GetHexCell(int x, int z)
    {
        // Out-of-range returns null instead of throwing; callers treat null as the map edge.
        if (hexMap == null || x < 0 || z < 0 || x >= hexMap.GetLength(0) || z >= hexMap.GetLength(1))
            return null;
        return hexMap[x, z];
    }

    public HexCellRuntime GetHexCellFromCube(Vector3 cube)
    {
        Vector2 offset = HexMetrics.CubeToOffset(cube, Orientation);
        // The offset is rounded to the nearest whole cell.
        return GetHexCell(Mathf.RoundToInt(offset.x), Mathf.RoundToInt(offset.y));
    }

    public List<HexCellRuntime> GetNeighbors(HexCellRuntime cell)
    {
        List<HexCellRuntime> neighbors = new List<HexCellRuntime>();
        if (cell == null) return neighbors;

        Vector3 cube = cell.getCubeCoordinates();
        foreach (Vector3 dir in HexMetrics.Directions)
        {
            HexCellRuntime neighbor = GetHexCellFromCube(cube + dir);
            // Off-map directions are skipped, so edge cells get fewer than six neighbours.
            if (neighbor != null) neighbors.Add(neighbor);
        }
        return neighbors;
    }

    // Клетки по прямой от a до b включительно (a первая).
    public List<HexCellRuntime> GetLineCells(HexCellRuntime a, HexCellRuntime b)
    {
        List<HexCellRuntime> cells = new List<HexCellRuntime>();
        if (a == null || b == null) return cells;

        Vector3 cubeA = a.getCubeCoordinates();
        Vector3 cubeB = b.getCubeCoordinates();
        // n steps give n + 1 samples from a to b.
        int n = HexMetrics.HexDistance(cubeA, cubeB);
        if (n == 0)
        {
            cells.Add(a);
            return cells;
        }

        // малый сдвиг, чтобы точка на границе двух клеток всегда округлялась в одну сторону
        Vector3 nudge = new Vector3(1e-6f, 2e-6f, -3e-6f);
        for (int i = 0; i <= n; i++)
        {
            Vector3 point = Vector3.LerpUnclamped(cubeA + nudge, cubeB + nudge, (float)i / n);
            HexCellRuntime cell = GetHexCellFromCube(point);
            // Consecutive samples in the same cell are added only once.
            if (cell != null && (cells.Count == 0 || cells[cells.Count - 1] != cell))
                cells.Add(cell);
        }
        return cells;
    }

    // Шаг из from в соседнюю to: to не Blocked, высоты клеток на общем ребре (с учётом склона) почти равны.
    public bool haveWay(HexCellRuntime from, HexCellRuntime to)
    {
        // A null cell, or a step into the same cell, is never a move.
        if (from == null || to == null || from == to) return false;
        if (!to.isOK()) return false;

        Vector3 cubeFrom = from.getCubeCoordinates();
        Vector3 cubeTo = to.getCubeCoordinates();
        // Only adjacent cells qualify; farther targets return false.
        if (HexMetrics.HexDistance(cubeFrom, cubeTo) != 1) return false;

        int edge = (int)HexMetrics.GetEdgeDirection(cubeFrom, cubeTo);
        float fromHeight = EdgeHeight(from, edge);
        // The shared edge seen from the other cell is the opposite one. Example: edge 1 of from →
        // edge 4 of to.
        float toHeight = EdgeHeight(to, (edge + 3) % 6);
        // Example: edge heights 12 and 3 differ by 9 ≤ 10 → passable; 15 and 3 differ by 12 →
        // blocked.
        return Mathf.Abs(fromHeight - toHeight) <= MaxStepHeight;
    }

    // Высота середины ребра клетки: у склона - по углам HexCell.GetCorners (низ у ребра slopeDirection).
    private static float EdgeHeight(HexCellRuntime cell, int edge)
    {
        int slope = (int)cell.slopeDirection;
        if (slope < 0 || slope > 5)
            return cell.elevation;

        Vector3[] corners = cell.GetCorners();
        // Averages the heights of the two corners that bound this edge, edge and edge + 1.
        return cell.elevation + (corners[edge].y + corners[(edge + 1) % 6].y) * 0.5f;
    }

    public void HideAllCells()
    {
        // Sets fog on every built cell; unset entries are skipped.
        foreach (HexCellRuntime cell in hexMap)
        {
            if (cell != null) cell.SetFog(true);
        }
    }
}
