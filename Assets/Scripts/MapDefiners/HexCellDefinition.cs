/*
 * Serializable data record holding one cell's coordinates, elevation, slope, passability and
 * passability origin.
 */
using UnityEngine;

namespace Assets.Scripts.MapDefiners
{
    [System.Serializable]
    public class HexCellDefinition
    {
        public Vector2Int OffsetCoordinates;
        public float Elevation;
        public HexMetrics.EdgeDirection SlopeDirection;
        public HexCell.CellPassability Passability;
        public HexCell.PassabilityOrigin PassabilityOrigin;
    }

}
