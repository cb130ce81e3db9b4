using System;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.UnitCommands.GroupCommands;
using Assets.Scripts.Units;
using HexaWars.Player;
using UnityEngine;
using Xunit;

namespace HexaWars.Tests
{
    // Each unit command through the server's own path on TestMap01: the plan as the client makes it, accepted by
    // AcceptPlayerMove, executed in the turn. Move, AttackSimple (BattleTests), AttackTwinGuns, GroupMove,
    // LeaveContainer, Unfold, AttackBallistic, FoldAndMove (UnitJobTests) and AttackDiagonal (UnitRuleTests) are
    // run there.
    public class CommandTests
    {
        // The plan as the client's clicks make it: the target cells in turn, Shift held; no cell: the unit's own.
        internal static CommandItem Plan(UnitData unit, Type command, params (int x, int y)[] cells)
        {
            // Each cell is prepared with Shift held and stored on the unit in between, so each
            // Prepare extends the path built by the previous one.
            UnitCommand c = CommandItem.FindCommandComponent(unit, command);
            // With no target cells, the command is prepared on the unit's own cell, as for Guard
            // or Unfold.
            CommandItem item = cells.Length == 0 ? c.Prepare(unit.location) : null;
            foreach ((int x, int y) in cells)
            {
                item = c.Prepare(UnitMatch.Grid.GetHexCell(x, y), new OptionClass { keyShiftPressed = true });
                // A null plan means the command refused the cell; that fails the test here rather
                // than later in the turn.
                Assert.NotNull(item);
                unit.commandItem = item;
            }
            // The unit is left without a plan; the caller hands the plan to Turn or to the server.
            unit.commandItem = null;
            return item;
        }

        private static (int, int) At(UnitData unit) => (unit.location.OffsetCoordinates.x, unit.location.OffsetCoordinates.y);

        // An attack of player 1's unit on player 2's units; after the turn the attacker stands at its end cell and
        // the enemies have the health given.
        public static TheoryData<int, (int, int), Type, (int, int)[], (int type, int x, int y)[], (int, int), float[]> Attacks => new()
        {
            // drives, firing at the scout on the way (passive: 8 x 2 shots x 2 queues)
            { UnitPrefabs.Tank, (4, 1), typeof(MoveAndAttack), new[] { (1, 1) }, new[] { (UnitPrefabs.Scout, 4, 5) }, (1, 1), new[] { 28f } },
            // drives, then guards and shoots back at once (5 x 2 x 2)
            { UnitPrefabs.Scout, (1, 1), typeof(Assault), new[] { (1, 3) }, new[] { (UnitPrefabs.Engineer, 3, 4) }, (1, 3), new[] { 50f } },
            // the flamethrower burns each unit in the chosen cells once
            { UnitPrefabs.Engineer, (4, 1), typeof(AttackAlternative), new[] { (4, 2), (5, 2) },
                new[] { (UnitPrefabs.Scout, 4, 2), (UnitPrefabs.Scout, 5, 2) }, (4, 1), new[] { 45f, 45f } },
            // a salvo of two shots on each cell
            { UnitPrefabs.RocketLauncher, (4, 1), typeof(MultiCellAttack), new[] { (4, 5), (5, 5) },
                new[] { (UnitPrefabs.Tank, 4, 5), (UnitPrefabs.Tank, 5, 5) }, (4, 1), new[] { 90f, 90f } },
            // six soldiers, three rounds of 2
            { UnitPrefabs.InfantrySquad, (3, 1), typeof(GroupAttack), new[] { (3, 4) }, new[] { (UnitPrefabs.Tank, 3, 4) }, (3, 1), new[] { 84f } },
            // advances, the soldiers firing on the way
            { UnitPrefabs.InfantrySquad, (1, 1), typeof(GroupMoveAndAttack), new[] { (1, 3) }, new[] { (UnitPrefabs.Tank, 3, 4) }, (1, 3), new[] { 110f } },
        };

        [Theory]
        [MemberData(nameof(Attacks))]
        public void Attack_HitsTheEnemies(int type, (int x, int y) from, Type command, (int, int)[] targets,
            (int type, int x, int y)[] enemies, (int, int) end, float[] health)
        {
            using var match = new UnitMatch(units1: new[] { (type, from.x, from.y) });
            UnitData unit = match.UnitAt(from.x, from.y);
            UnitData[] foes = enemies.Select(e => match.Spawn(e.type, e.x, e.y, match.P2)).ToArray();

            // Only the attacker has a plan; the enemies stand where they were spawned.
            match.Turn((unit, Plan(unit, command, targets)));

            Assert.Equal(end, At(unit));
            // The healths are compared in the order the enemies were listed.
            Assert.Equal(health, foes.Select(f => f.getHealth()));
            Assert.Equal("", match.Problems);
        }

        // Waiting for an ally that drives through its way costs the tank the last cell of its route, with no enemy about too.
        [Fact]
        public void MoveAndAttack_WaitingForAPassingAlly_GivesUpTheLastCell()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Tank, 1, 1), (UnitPrefabs.Scout, 1, 0) });
            UnitData tank = match.UnitAt(1, 1), scout = match.UnitAt(1, 0);

            // the scout, started first, takes (2,1) on its way to (3,0) as the tank sets off for it
            match.Turn((scout, Plan(scout, typeof(Move), (2, 1), (3, 0))), (tank, Plan(tank, typeof(MoveAndAttack), (4, 1))));

            Assert.Equal((3, 0), At(scout));
            // The tank stops at (3,1), one cell short of (4,1).
            Assert.Equal((3, 1), At(tank));
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void RocketStrike_LaunchesThisTurn_AndTheRocketsFallAtTheStartOfTheNext()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.RocketLauncher, 4, 0) });
            UnitData launcher = match.UnitAt(4, 0);
            UnitData tank = match.Spawn(UnitPrefabs.Tank, 6, 6, match.P2), scout = match.Spawn(UnitPrefabs.Scout, 7, 6, match.P2);

            match.Turn((launcher, Plan(launcher, typeof(AttackRocketLaunch), (6, 6), (7, 6))));
            // The launch turn does no damage yet, and the cooldown of 2 starts at once.
            Assert.Equal((120f, 60f), (tank.getHealth(), scout.getHealth()));
            Assert.Equal(2, launcher.GetComponent<AttackRocketLaunch>().getCurrentCooldown());

            match.Turn();
            // The rockets fall in the next turn; the test waits up to 5 seconds for the scout to
            // be hit.
            Assert.True(UnitMatch.RunUntil(() => scout.getHealth() < 60f, 5f));
            // Each rocket takes 50 points: 120 to 70 and 60 to 10.
            Assert.Equal((70f, 10f), (tank.getHealth(), scout.getHealth()));
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void Guard_AndTheTanksGuardByDefault_FireAtTheEnemyThatMovesInRange_Once()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 4, 1), (UnitPrefabs.Tank, 2, 1) });
            UnitData scout = match.UnitAt(4, 1), tank = match.UnitAt(2, 1);
            UnitData engineer = match.Spawn(UnitPrefabs.Engineer, 4, 6, match.P2);

            match.Turn((scout, Plan(scout, typeof(Guard))), (engineer, Plan(engineer, typeof(Move), (4, 5))));

            // Health is 70 - 20 - 32 = 18 after four shots from each unit.
            Assert.Equal(70f - 5 * 4 - 8 * 4, engineer.getHealth());   // the scout's guard and the tank's, passive shots
            // The tag is gone after firing, so neither unit fires a second time.
            Assert.DoesNotContain("Guarding", scout.unitTags);
            Assert.DoesNotContain("Guarding", tank.unitTags);
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void GuardAxes_FiresAtTheEnemyOnAnAxis()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Tank, 4, 1) });
            UnitData tank = match.UnitAt(4, 1);
            UnitData scout = match.Spawn(UnitPrefabs.Scout, 6, 0, match.P2);
            // The scout is placed on one of the tank's axes, so the guard zone covers it.
            Assert.Contains(scout.location, tank.GetComponent<GuardAxes>().BuildZoneCells());

            match.Turn((tank, Plan(tank, typeof(GuardAxes))));

            Assert.True(scout.isDead());
            Assert.Equal(1, tank.GetComponent<GuardAxes>().getCurrentCooldown());
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void Repair_DrivesNextToTheAllyAndHealsIt_NotFromTwoCellsAway()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Engineer, 4, 0), (UnitPrefabs.Tank, 2, 1) });
            UnitData engineer = match.UnitAt(4, 0), tank = match.UnitAt(2, 1), scout = match.Spawn(UnitPrefabs.Scout, 5, 1, match.P1);
            // The tank starts the turn at 50 health.
            tank.ChangeHealth(-70f, match.P2, false, "test", null);

            match.Turn((engineer, Plan(engineer, typeof(Repair), (2, 1))));
            Assert.Equal((3, 0), At(engineer));
            // Four repair ticks of 15 each raise the tank to 110.
            Assert.Equal(50f + 4 * 15f, tank.getHealth());

            // the way to the scout is taken before the engineer gets there: it stops two cells away and repairs nothing
            scout.ChangeHealth(-40f, match.P2, false, "test", null);
            CommandItem repair = Plan(engineer, typeof(Repair), (5, 1));
            // The way is the engineer's cell, one cell between, and the scout's cell.
            Assert.Equal(3, repair.way.Count);
            // A barricade on the middle cell of the way blocks the engineer from moving.
            match.Spawn(UnitPrefabs.Barricade, repair.way[1].OffsetCoordinates.x, repair.way[1].OffsetCoordinates.y, match.P1);
            match.Turn((engineer, repair));
            Assert.Equal((3, 0), At(engineer));
            // The scout keeps the 20 points it had after the damage, since no repair reaches it.
            Assert.Equal(20f, scout.getHealth());
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void Scan_ShowsTheFarCellsToTheTeamUntilTheNextTurn()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 0) });
            UnitData scout = match.UnitAt(1, 0);
            UnitData tank = match.Spawn(UnitPrefabs.Tank, 7, 6, match.P2);
            Assert.False(tank.location.isVisibleForTeam(1));

            match.Turn((scout, Plan(scout, typeof(Scan), (7, 6))));
            Assert.True(tank.location.isVisibleForTeam(1) && match.Cell(8, 7).isVisibleForTeam(1));
            // The 0.2 seconds let the network visibility catch up with the cells seen.
            UnitMatch.RunUntil(() => false, 0.2f);
            Assert.True(tank.NetworkObject.IsNetworkVisibleTo(1));

            match.Turn();
            Assert.False(tank.location.isVisibleForTeam(1) || match.Cell(8, 7).isVisibleForTeam(1));
            // After the next turn, the scout sees only the cells within its own radius of 5.
            Assert.Equal(GameMapController.GetCellsInCubeRange(scout.location, 5).Count, scout.visibleCells.Count);
            Assert.Equal("", match.Problems);
        }

        // The scan of (6,6) is stopped: by a deactivation at once, or by the scout's death after the scan. Its cells are
        // taken away once: what the scout saw itself, and the tank's cells, stay seen.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Scan_StoppedByADeactivationOrTheScoutsDeath_TakesItsCellsAwayOnce(bool killed)
        {
            using var match = new UnitMatch();
            // In the deactivation case, the scout stands within reach of the enemy scout's
            // Deactivate; in the other case, it stands at (1,0), where the enemy tank fires at it.
            UnitData scout = match.Spawn(UnitPrefabs.Scout, killed ? 1 : 4, killed ? 0 : 2, match.P1);
            UnitData tank = match.Spawn(UnitPrefabs.Tank, 5, 2, match.P1);
            UnitData enemy = killed ? match.Spawn(UnitPrefabs.Tank, 2, 4, match.P2) : match.Spawn(UnitPrefabs.Scout, 6, 4, match.P2);
            CommandItem stop = killed ? Plan(enemy, typeof(AttackTwinGuns), (1, 0)) : Plan(enemy, typeof(Deactivate), (4, 2));
            HexCellRuntime seen = match.Cell(6, 4);
            // This counts team 1's sightings of the cell; the scan adds one, the stop must take
            // that one away once, and the tank's sighting stays.
            int before = seen.visibleForTeams[1];

            match.Turn((scout, Plan(scout, typeof(Scan), (6, 6))), (enemy, stop));
            Assert.Equal(killed, scout.isDead());
            match.Turn();

            Assert.Equal(before, seen.visibleForTeams[1]);
            Assert.True(seen.isVisibleForTeam(1));
            Assert.Equal("", match.Problems);
        }

        // without a Move to drive with, the scout still strikes a cell within its radius
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Deactivate_StopsTheUnitInTheCell_ForTheTurn(bool withMove)
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 4, 1) });
            UnitData scout = match.UnitAt(4, 1);
            UnitData tank = match.Spawn(UnitPrefabs.Tank, 6, 3, match.P2);
            if (!withMove)
                scout.GetComponent<Deactivate>().moveCommand = null;

            match.Turn((scout, Plan(scout, typeof(Deactivate), (6, 3))), (tank, Plan(tank, typeof(Move), (7, 4))));

            // The deactivated tank does not take its planned step to (7,4).
            Assert.Equal((6, 3), At(tank));
            Assert.Equal((4, 1), At(scout));
            Assert.False(tank.IsDeactivated);   // only until the turn's end
            Assert.Contains("\"eventType\":\"unit_deactivated\"", match.ReceivedByPlayer1);
            Assert.Equal(Deactivate.DefaultCooldown, scout.GetComponent<Deactivate>().getCurrentCooldown());
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void BuildUnit_DrivesAndBuildsTheBarricadeNextToThePathEnd()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Engineer, 4, 0) });
            UnitData engineer = match.UnitAt(4, 0);

            match.Turn((engineer, Plan(engineer, typeof(BuildUnit), (4, 2))));

            // The engineer drives to (4,1), next to the clicked cell, and builds the barricade on
            // (4,2).
            Assert.Equal((4, 1), At(engineer));
            UnitData barricade = match.UnitAt(4, 2);
            Assert.Equal((UnitPrefabs.Barricade, match.P1), (barricade.unitID, barricade.getPlayerInfo()));
            Assert.Contains(barricade, match.Server.AllUnitsInGame);
            // totalQnt counts the units built so far.
            Assert.Equal(1, engineer.GetComponent<BuildUnit>().totalQnt.Value);
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void GroupAttackFromBuilding_TheGarrisonFiresFromTheWindows()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.InfantrySquad, 2, 1) });
            GarrisonBuilding bunker = match.UnitAt<GarrisonBuilding>(2, 2);
            // The squad must be inside the bunker for the bunker to have a garrison to fire with.
            Assert.True(bunker.AcceptUnitInContainer(match.UnitAt(2, 1)));
            UnitData tank = match.Spawn(UnitPrefabs.Tank, 2, 5, match.P2);

            match.Turn((bunker, Plan(bunker, typeof(GroupAttackFromBuilding), (2, 5))));

            Assert.Equal(120f - 4 * 3 * 2f, tank.getHealth());   // four windows, three rounds of 2
            Assert.Equal("", match.Problems);
        }
    }
}
