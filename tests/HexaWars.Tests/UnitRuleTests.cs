/*
 * Each test builds its own match, puts units on fixed cells of TestMap01 and checks the server's
 * rules through unit health, battle stats, the per-team visibility counters of cells,
 * capture-point state and the events sent to player 1. Turns are run even with no plans so that
 * end-of-turn steps such as capture progress happen.
 */
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;
using HexaWars.Player;
using Xunit;

namespace HexaWars.Tests
{
    // The rules of damage, sight and capture, on TestMap01.
    public class UnitRuleTests
    {
        [Fact]
        public void Spawn_RefusesATakenCell_AndAnUnknownType()
        {
            // Player 1's tank takes (4,0) at placement, so a later spawn there fails with null
            // even for the other player; type 777 gives null on the empty cell (3,6).
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Tank, 4, 0) });
            Assert.Null(match.Spawn(UnitPrefabs.Scout, 4, 0, match.P2));
            Assert.Null(match.Spawn(777, 3, 6, match.P1));
        }

        [Fact]
        public void Damage_SparesTheOwnTeamUnlessFriendlyFireIsOn_ImmortalUnitsTakeNone_SquadsLoseSoldiers()
        {
            // The units stand in one column, (4,0), (4,1) and (4,2), so the ally lies between the
            // tank and the enemy.
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Tank, 4, 0), (UnitPrefabs.Scout, 4, 1) });
            UnitData tank = match.UnitAt(4, 0);
            UnitData ally = match.UnitAt(4, 1);
            UnitData enemy = match.Spawn(UnitPrefabs.Engineer, 4, 2, match.P2);

            // the line fire's shell flies through the ally and hits the enemy behind it
            match.Turn((tank, tank.GetComponent<AttackDiagonal>().Prepare(enemy.location)));
            // Damage can land after the turn has ended, so frames run for up to five seconds (150
            // frames at 30 per second) until the enemy is down to 10.
            Assert.True(UnitMatch.RunUntil(() => enemy.getHealth() <= 10f, 5f));
            Assert.Equal((10f, 60f), (enemy.getHealth(), ally.getHealth()));
            Assert.Equal(0f, tank.BattleStats.friendlyFireDamage);

            ServerSettings.Instance.UnitsFriendlyFire.Value = true;
            match.Turn((tank, tank.GetComponent<AttackTwinGuns>().Prepare(ally.location)));
            Assert.True(ally.isDead());
            // The 60 counted as friendly fire matches the 60 health the ally had left.
            Assert.Equal(60f, tank.BattleStats.friendlyFireDamage);
            Assert.Equal(0, tank.BattleStats.kills);   // no kill for an ally

            IsCapturable point = match.UnitAt<IsCapturable>(4, 4);
            // The capture point stays at 100 after a hit of 50.
            point.ChangeHealth(-50f, match.P2, false, "test", tank);
            Assert.Equal(100f, point.getHealth());

            SoldierSquad squad = (SoldierSquad)match.Spawn(UnitPrefabs.InfantrySquad, 6, 3, match.P2);
            // A hit of 15 leaves all five soldiers in slots 0 to 4 with 45 health in total, so
            // this squad loses health but no soldier.
            squad.ChangeHealth(-15f, match.P1, false, "test", tank);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, squad.soldiers.Select(s => s.slotIndex));
            Assert.Equal(45f, squad.soldiers.Sum(s => s.health));
            Assert.Equal(5, squad.soldiersCount.Value);
        }

        [Fact]
        public void Sight_IsCountedPerUnitOfATeam_UntilTheLastOneLeaves_AndFogOffShowsAll()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 0), (UnitPrefabs.Scout, 2, 0) });
            UnitData first = match.UnitAt(1, 0);
            UnitData second = match.UnitAt(2, 0);
            HexCellRuntime cell = match.Cell(3, 2);
            // Both scouts see (3,2), so team 1's counter there is 2.
            Assert.Equal(2, cell.visibleForTeams[1]);
            Assert.False(cell.isVisibleForTeam(2));

            // Moving one scout away lowers the counter by one, and the cell stays visible.
            first.changeCell(match.Cell(0, 7));
            Assert.Equal(1, cell.visibleForTeams[1]);
            Assert.True(match.Cell(0, 7).isVisibleForTeam(1));

            second.ChangeHealth(-60f);
            // After 60 damage the second scout's visible cells must clear within one second (30
            // frames), leaving no team 1 unit that sees (3,2).
            Assert.True(UnitMatch.RunUntil(() => second.visibleCells.Count == 0, 1f));
            Assert.Equal(0, cell.visibleForTeams[1]);
            Assert.False(cell.isVisibleForTeam(1));

            // With fog of war off, both teams see the cell whatever the counters hold.
            ServerSettings.Instance.FogOfWar.Value = false;
            Assert.True(cell.isVisibleForTeam(1) && cell.isVisibleForTeam(2));
        }

        [Fact]
        public void Capture_IsBrokenOffByAnotherTeamInTheZone_BuildingsAndFarUnitsDoNotCount()
        {
            using var match = new UnitMatch();
            IsCapturable point = match.UnitAt<IsCapturable>(4, 4);
            match.Spawn(UnitPrefabs.Engineer, 4, 5, match.P2);
            match.Spawn(UnitPrefabs.Barricade, 3, 4, match.P1);   // a building in the zone
            match.Spawn(UnitPrefabs.Scout, 2, 4 + 1, match.P1);  // two cells away

            // Only team 2's engineer counts here, so team 2 gets progress 1 of 2; the barricade
            // and the far scout give team 1 no presence.
            match.Turn();
            Assert.Equal((2, 1), (point.CapturingTeam.Value, point.CaptureProgress.Value));
            Assert.Equal("Capturing: 1/2", point.GetCaptureStatusText(2));
            Assert.Equal("Team 2 capturing: 1/2", point.GetCaptureStatusText(1));

            // A team 1 scout inside the zone contests it, so the next turn resets progress and
            // capturing team to 0 and the point stays unowned.
            match.Spawn(UnitPrefabs.Scout, 5, 4, match.P1);
            match.Turn();
            Assert.Equal((0, 0, 0), (point.CapturingTeam.Value, point.CaptureProgress.Value, point.getPlayerTeam()));
            Assert.Equal("", point.GetCaptureStatusText(2));
            // The block event names team 2 as actor, and neither a captured event nor a team score
            // appears.
            string received = match.ReceivedByPlayer1;
            Assert.Contains("\"eventType\":\"control_point_capture_blocked\",\"colorHex\":\"#FFFFFFFF\",\"actorTeamId\":2", received);
            Assert.DoesNotContain("control_point_captured", received);
            Assert.False(match.Server.teamScores.ContainsKey(1) || match.Server.teamScores.ContainsKey(2));
        }
    }
}
