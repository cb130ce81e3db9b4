using System.Collections.Generic;
using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.MatchRecord
{
    /// <summary>
    /// References to units, players and cells for match records. In this build
    /// recording is disabled and every call returns null.
    /// </summary>
    public static class MatchSnapshot
    {
        /// <summary>
        /// Callers must handle null: every helper here returns null whatever the input.
        /// </summary>
        public static Dictionary<string, object> UnitRef(UnitData unit)
        {
            return null;
        }

        public static Dictionary<string, object> PlayerRef(PlayerInfo player)
        {
            return null;
        }

        /// <summary>
        /// Both Cells overloads return null, even for empty input.
        /// </summary>
        public static List<object> Cells(IEnumerable<HexCellRuntime> cells)
        {
            return null;
        }

        public static List<object> Cells(IEnumerable<Vector2Int> cells)
        {
            return null;
        }
    }
}
