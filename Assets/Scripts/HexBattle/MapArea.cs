using UnityEngine;

// Объект "MapArea" сцены карты: под ним HexGridManagerRuntime строит клетки поля.
// Границы поля считаются по клеткам HexCellRuntime под ним (центр клетки ± hexSize).
public class MapArea : MonoBehaviour
{
    public Vector3 getCenterMap()
    {
        if (!TryGetCellsBounds(out Vector3 min, out Vector3 max))
            return transform.position;
        return (min + max) * 0.5f;
    }

    // Угол поля с наименьшими X и Z.
    public Vector3 getPosition()
    {
        if (!TryGetCellsBounds(out Vector3 min, out Vector3 max))
            return transform.position;
        return min;
    }

    // Ширина поля по X.
    public float GetWidth()
    {
        if (!TryGetCellsBounds(out Vector3 min, out Vector3 max))
            return 0f;
        return max.x - min.x;
    }

    /// <summary>
    /// Axis-aligned box of cell centres widened by hexSize on X and Z. With no cells it returns
    /// false, and callers fall back to this object's position or to zero width.
    /// </summary>
    private bool TryGetCellsBounds(out Vector3 min, out Vector3 max)
    {
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

        // Inactive cells are not included.
        HexCellRuntime[] cells = GetComponentsInChildren<HexCellRuntime>();
        if (cells.Length == 0)
            return false;

        foreach (HexCellRuntime cell in cells)
        {
            Vector3 p = cell.transform.position;
            Vector3 r = new Vector3(cell.hexSize, 0f, cell.hexSize);
            min = Vector3.Min(min, p - r);
            max = Vector3.Max(max, p + r);
        }
        return true;
    }
}
