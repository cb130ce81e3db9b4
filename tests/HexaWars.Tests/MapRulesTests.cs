using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.MapDefiners;
using Xunit;
using static Assets.Scripts.MapDefiners.HexCell;

namespace HexaWars.Tests
{
    // GameMapController's rules on TestMap01 as Bootstrap loads it (see maps/TestMap01).
    public class MapRulesTests
    {
        private static HexGridManagerRuntime Grid => HexGridManagerRuntime.Instance;
        private static HexCellRuntime C(int x, int z) => Grid.GetHexCell(x, z);
        /// <summary>
        /// Hex distance in cube coordinates; neighbours are exactly 1 apart.
        /// </summary>
        private static int Distance(HexCell a, HexCell b) => HexMetrics.HexDistance(a.getCubeCoordinates(), b.getCubeCoordinates());

        // a way: from a to b, each cell next to the one before
        private static void AssertWay(List<HexCellRuntime> way, HexCellRuntime a, HexCellRuntime b, int cells)
        {
            Assert.Equal(cells, way.Count);
            Assert.Equal((a, b), (way.First(), way.Last()));
            for (int i = 1; i < way.Count; i++) Assert.Equal(1, Distance(way[i - 1], way[i]));
        }

        [Fact]
        public void Ways_GoAroundRocks_AvoidTheForestByARule_AndClimbTheHillByItsRamp()
        {
            MapTests.LoadMap("TestMap01");

            // the rock wall (3..5, 3) stands between (4,2) and (4,4)
            List<HexCellRuntime> way = GameMapController.getWay(C(4, 2), C(4, 4), null);
            // Six cells where the straight distance is 2: the way detours around the wall.
            AssertWay(way, C(4, 2), C(4, 4), 6);
            Assert.DoesNotContain(way, c => c.passability == CellPassability.Blocked);
            // The filter refuses stepping into InfantryOnly cells, so the forest is avoided while
            // the length stays the same.
            way = GameMapController.getWay(C(4, 2), C(4, 4), (from, to) => to.passability != CellPassability.InfantryOnly);
            AssertWay(way, C(4, 2), C(4, 4), 6);
            Assert.DoesNotContain(way, c => c.passability == CellPassability.InfantryOnly);
            // (4,3) is part of the rock wall, so no way ends there and the list is empty.
            Assert.Empty(GameMapController.getWay(C(4, 2), C(4, 3), null));
            // With nothing in the way, the way is the straight line itself.
            Assert.Equal(Grid.GetLineCells(C(0, 6), C(4, 6)), GameMapController.getWay(C(0, 6), C(4, 6), null));

            // the hill (9,3)-(9,4) stands 20 high; its ramp (9,2) rises to the north, rocks stand at its cliffs
            Assert.True(Grid.haveWay(C(9, 1), C(9, 2)));
            Assert.True(Grid.haveWay(C(8, 2), C(9, 2)));
            Assert.True(Grid.haveWay(C(9, 2), C(9, 3)));
            Assert.True(Grid.haveWay(C(8, 3), C(8, 2)));
            Assert.False(Grid.haveWay(C(8, 3), C(9, 3)));   // from the foot of a cliff
            Assert.False(Grid.haveWay(C(9, 2), C(8, 3)));   // onto a rock
            Assert.False(Grid.haveWay(C(7, 1), C(9, 2)));   // not adjacent
            way = GameMapController.getWay(C(7, 1), C(9, 4), Grid.haveWay);
            // Five cells, and the hill can only be climbed through the ramp at (9,2).
            AssertWay(way, C(7, 1), C(9, 4), 5);
            Assert.Contains(C(9, 2), way);
        }

        [Fact]
        public void LineCells_AndVisibleCells()
        {
            MapTests.LoadMap("TestMap01");

            List<HexCellRuntime> line = Grid.GetLineCells(C(0, 0), C(9, 7));
            // A line holds its distance plus one cells, both ends included.
            AssertWay(line, C(0, 0), C(9, 7), Distance(C(0, 0), C(9, 7)) + 1);
            Assert.Equal(new[] { C(3, 4), C(4, 5), C(5, 4), C(6, 5) }, Grid.GetLineCells(C(3, 4), C(6, 5)));
            Assert.Equal(new[] { C(2, 2) }, Grid.GetLineCells(C(2, 2), C(2, 2)));

            // all cells within the radius, rocks and the hill included: elevation hides nothing
            List<HexCellRuntime> seen = GameMapController.GetVisibleCells(C(7, 4), 2);
            // For radius 2 that is 1 + 6 + 12 = 19 cells.
            Assert.Equal(19, seen.Count);
            Assert.All(seen, c => Assert.True(Distance(c, C(7, 4)) <= 2));
            Assert.Contains(C(9, 3), seen);
            Assert.Contains(C(8, 4), seen);
            // At the corner, only the cell itself and two neighbours exist within radius 1.
            Assert.Equal(new[] { C(0, 0), C(0, 1), C(1, 0) }, GameMapController.GetVisibleCells(C(0, 0), 1).OrderBy(c => c.name));
            Assert.Equal(6, Grid.GetNeighbors(C(4, 4)).Count);
        }
    }
}
