/*
 * Exercises unit behaviours on TestMap01 through UnitMatch. Each test places or spawns units,
 * queues commands with Prepare, runs Turn, and then checks map cells, the server's unit list,
 * battle stats, visibility and the JSON events received by player 1. RunUntil steps frames for
 * effects that finish after the turn, such as despawns, shells and network visibility. Most tests
 * end by expecting match.Problems to be empty.
 */
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.UnitCommands.GroupCommands;
using Assets.Scripts.Units;
using HexaWars.Player;
using Xunit;

namespace HexaWars.Tests
{
    // The jobs of the units on TestMap01, on an in-process game server, through its turns.
    public class UnitJobTests
    {
        [Fact]
        public void UnitTakesDamageAndDies_CollapseCreditsTheKill_AndPlayerGetsUnitDestroyed()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Tank, 4, 1) });
            UnitData tank = match.UnitAt(4, 1);
            UnitData scout = match.Spawn(UnitPrefabs.Scout, 4, 5, match.P2);
            // Pins the range of the attack below: cells (4,1) and (4,5) are 4 hexes apart in cube
            // coordinates.
            Assert.Equal(4, HexMetrics.HexDistance(tank.location.getCubeCoordinates(), scout.location.getCubeCoordinates()));

            match.Turn((tank, tank.GetComponent<AttackTwinGuns>().Prepare(scout.location)));

            Assert.True(scout.isDead());
            Assert.DoesNotContain(scout, match.Server.AllUnitsInGame);
            Assert.True(match.Cell(4, 5).isFree());
            // Stats land on both sides: the victim is marked destroyed, and the attacker gets the
            // kill and the 60 damage.
            Assert.True(scout.BattleStats.destroyed);
            Assert.Equal(1, tank.BattleStats.kills);
            Assert.Equal(60f, tank.BattleStats.damageDealt);
            // The object itself goes away some frames later, and Unity's overloaded null check
            // turns true then.
            Assert.True(UnitMatch.RunUntil(() => scout == null, 10f), "the wreck was not despawned");
            string received = match.ReceivedByPlayer1;
            Assert.Contains("\"eventType\":\"unit_destroyed\"", received);
            Assert.Contains("\"actorTeamId\":1", received);
            Assert.Contains("\"unitName\":\"Scout\"", received);
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void SquadEntersAGarrisonBuilding_TheBuildingTurnsToItsSide_ThenDeploysItAgain()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.InfantrySquad, 2, 1) });
            SoldierSquad squad = match.UnitAt<SoldierSquad>(2, 1);
            GarrisonBuilding bunker = match.UnitAt<GarrisonBuilding>(2, 2);
            // The bunker starts neutral (team 0) and empty, so it has nothing to deploy.
            Assert.Equal(0, bunker.getPlayerTeam());
            Assert.False(bunker.GetComponent<LeaveContainer>().canExecute.Value);

            // Moving the squad onto the bunker's cell puts its six soldiers inside, counted both
            // on the server and in the networked value.
            match.Turn((squad, squad.GetComponent<GroupMove>().Prepare(bunker.location)));

            Assert.Equal(6, bunker.GetSoldierCount());
            Assert.Equal(6, bunker.soldiersCount.Value);
            Assert.Equal(match.P1, bunker.getPlayerInfo());
            Assert.True(bunker.GetComponent<LeaveContainer>().canExecute.Value);
            Assert.True(bunker.GetComponent<GroupAttackFromBuilding>().canExecute.Value);
            // The entering squad is despawned but not counted as destroyed; the squad that leaves
            // later is a new object.
            Assert.False(squad.IsSpawned);
            Assert.DoesNotContain(squad, match.Server.AllUnitsInGame);
            Assert.True(match.Cell(2, 1).isFree());
            Assert.False(squad.BattleStats.destroyed);
            Assert.True(match.Cell(2, 5).isVisibleForTeam(1));   // the bunker looks out for its new side

            // Leaving targets (2,4), two cells beyond the bunker at (2,2). The new squad appears
            // there with 6 soldiers and 60 health, and (2,3) in between stays free.
            match.Turn((bunker, bunker.GetComponent<LeaveContainer>().Prepare(match.Cell(2, 4))));

            SoldierSquad deployed = match.UnitAt<SoldierSquad>(2, 4);
            Assert.NotNull(deployed);
            Assert.NotSame(squad, deployed);
            Assert.Equal((6, 60f), (deployed.GetSoldierCount(), deployed.getHealth()));
            Assert.Equal(match.P1, deployed.getPlayerInfo());
            Assert.Contains(deployed, match.Server.AllUnitsInGame);
            Assert.True(match.Cell(2, 3).isFree());
            Assert.Equal(0, bunker.GetSoldierCount());
            Assert.False(bunker.GetComponent<LeaveContainer>().canExecute.Value);
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void ArtilleryUnfoldsToFire_ItsShellSetsTheCellOnFire_ThenItFoldsAndMoves()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Artillery, 3, 0) });
            ArtileryUnit artillery = match.UnitAt<ArtileryUnit>(3, 0);
            Unfold unfold = artillery.GetComponent<Unfold>();
            AttackBallistic barrage = artillery.GetComponent<AttackBallistic>();
            UnitData tank = match.Spawn(UnitPrefabs.Tank, 3, 6, match.P2);
            // Prepare gives null for a command that cannot run, here firing while folded.
            Assert.Null(barrage.Prepare(tank.location));   // folded: it cannot fire

            match.Turn((artillery, unfold.Prepare(null)));

            Assert.True(unfold.IsUnfold.Value && artillery.IsUnfold.Value);
            Assert.True(artillery.support.gameObject.activeSelf);
            // Unfolded, the gun can fire or fold-and-move, but not plain Move.
            Assert.Equal((false, true, true), (artillery.GetComponent<Move>().canExecute.Value, barrage.canExecute.Value,
                artillery.GetComponent<FoldAndMove>().canExecute.Value));

            match.Turn((artillery, barrage.Prepare(tank.location)));

            // The shell flies over several frames, so the hit is awaited rather than checked right
            // after Turn.
            Assert.True(UnitMatch.RunUntil(() => tank.getHealth() <= 80f, 10f), "the shell did not hit");
            Assert.True(tank.location.ContainEffect("fire"));
            Assert.True(UnitMatch.RunUntil(() => !tank.location.ContainEffect("fire"), 10f));
            // 120 - 40 - 25 leaves 55 health, and the artillery's 65 damage dealt is 40 + 25, so
            // the fire's damage is credited to the shooter too.
            Assert.Equal(120f - 40f - 5 * 5f, tank.getHealth());
            Assert.Equal(65f, artillery.BattleStats.damageDealt);

            // Folding and moving happen in one turn, after which Move is back and firing is off.
            match.Turn((artillery, artillery.GetComponent<FoldAndMove>().Prepare(match.Cell(3, 1))));

            Assert.Same(artillery, match.UnitAt(3, 1));
            Assert.False(unfold.IsUnfold.Value || artillery.IsUnfold.Value);
            Assert.False(artillery.support.gameObject.activeSelf);
            Assert.Equal((true, false), (artillery.GetComponent<Move>().canExecute.Value, barrage.canExecute.Value));
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void FogOfWar_FollowsTheScout_AndTheServerShowsAndHidesTheEnemyForPlayer1()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 0) }, units2: new[] { (UnitPrefabs.Engineer, 6, 6) });
            UnitData scout = match.UnitAt(1, 0);
            UnitData engineer = match.UnitAt(6, 6);
            Assert.All(scout.visibleCells, c => Assert.True(c.isVisibleForTeam(1)));
            // The scout sees every cell within 5 hexes of its position, as counted by
            // GetCellsInCubeRange.
            Assert.Equal(GameMapController.GetCellsInCubeRange(scout.location, 5).Count, scout.visibleCells.Count);
            Assert.False(engineer.location.isVisibleForTeam(1));
            Assert.False(match.Cell(9, 1).isVisibleForTeam(1));
            Assert.False(scout.location.isVisibleForTeam(2));
            // A never-true condition just steps frames for 0.2 s, so the network visibility update
            // can happen before it is checked.
            UnitMatch.RunUntil(() => false, 0.2f);
            Assert.False(engineer.NetworkObject.IsNetworkVisibleTo(1));
            Assert.DoesNotContain("Engineer", match.ReceivedByPlayer1);

            // At (5,2) the scout brings the engineer and (9,1) into view, and the engineer's team
            // sees the scout in turn.
            match.Turn((scout, scout.GetComponent<Move>().Prepare(match.Cell(5, 2))));

            Assert.Same(scout, match.UnitAt(5, 2));
            Assert.True(engineer.location.isVisibleForTeam(1));
            Assert.True(scout.location.isVisibleForTeam(2));   // and the enemy sees the scout
            Assert.True(match.Cell(9, 1).isVisibleForTeam(1));
            Assert.True(engineer.NetworkObject.IsNetworkVisibleTo(1));
            Assert.Contains("Engineer", match.ReceivedByPlayer1);

            // Back at (1,1), the far cells drop out of view again, and the engineer is hidden from
            // player 1 over the following frames.
            match.Turn((scout, scout.GetComponent<Move>().Prepare(match.Cell(1, 1))));

            Assert.False(engineer.location.isVisibleForTeam(1) || match.Cell(9, 1).isVisibleForTeam(1));
            UnitMatch.RunUntil(() => false, 0.2f);
            Assert.False(engineer.NetworkObject.IsNetworkVisibleTo(1));
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void CapturePoint_IsCapturedInTwoTurns_ScoresForItsOwner_AndAnEnemyInTheZoneBlocksTheScore()
        {
            using var match = new UnitMatch();
            IsCapturable point = match.UnitAt<IsCapturable>(4, 4);
            Assert.Equal(0, point.getPlayerTeam());
            match.Spawn(UnitPrefabs.Scout, 4, 5, match.P1);

            // A player 1 scout in the zone starts the capture: after one turn the progress is 1 of
            // 2.
            match.Turn();
            Assert.Equal((1, 1), (point.CapturingTeam.Value, point.CaptureProgress.Value));
            Assert.Equal("Capturing: 1/2", point.GetCaptureStatusText(1));
            Assert.Contains("\"eventType\":\"control_point_capture_started\"", match.ReceivedByPlayer1);

            match.Turn();
            Assert.Equal(match.P1, point.getPlayerInfo());
            Assert.Equal("", point.GetCaptureStatusText(1));
            Assert.Contains("\"eventType\":\"control_point_captured\"", match.ReceivedByPlayer1);
            // The point is captured on the second turn but not scored yet. Team 1 has no
            // teamScores entry until the next turn adds 10.
            Assert.False(match.Server.teamScores.ContainsKey(1));

            match.Turn();
            Assert.Equal(10, match.Server.teamScores[1]);

            // An enemy engineer in the zone stops the score at 10, while ownership stays with
            // player 1.
            match.Spawn(UnitPrefabs.Engineer, 5, 4, match.P2);
            match.Turn();
            Assert.Equal(10, match.Server.teamScores[1]);
            Assert.True(point.ScoreBlocked.Value);
            Assert.Equal(match.P1, point.getPlayerInfo());
            Assert.Contains("\"eventType\":\"control_point_score_blocked\"", match.ReceivedByPlayer1);
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void Surrender_WithdrawsThePlayersUnits_ButNotItsCapturePoint()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 0), (UnitPrefabs.InfantrySquad, 2, 0) },
                units2: new[] { (UnitPrefabs.Tank, 6, 6) });
            UnitData scout = match.UnitAt(1, 0);
            UnitData squad = match.UnitAt(2, 0);
            UnitData tank = match.UnitAt(6, 6);
            IsCapturable point = match.UnitAt<IsCapturable>(4, 4);
            // Player 1 owns the point before surrendering, to show that ownership survives the
            // withdrawal.
            point.setPlayerInfo(match.P1);

            // With one player on each team, this surrender ends the match, as GameFinished
            // confirms below.
            match.Server.SurrenderPlayer(match.P1);

            // Withdrawal takes effect over frames, so the despawn is awaited.
            Assert.True(UnitMatch.RunUntil(() => !scout.IsSpawned && !squad.IsSpawned, 2f));
            Assert.All(new[] { scout, squad }, u =>
            {
                Assert.True(u.BattleStats.surrendered);
                Assert.False(u.BattleStats.destroyed);
                Assert.DoesNotContain(u, match.Server.AllUnitsInGame);
            });
            Assert.True(match.Cell(1, 0).isFree() && match.Cell(2, 0).isFree());
            Assert.True(point.IsSpawned);
            Assert.Equal(match.P1, point.getPlayerInfo());
            Assert.True(tank.IsSpawned);
            Assert.True(match.Server.GameFinished);
            Assert.Contains("\"eventType\":\"player_surrendered\"", match.ReceivedByPlayer1);
            // Withdrawn units raise no unit_destroyed event; they are marked surrendered, not
            // destroyed.
            Assert.DoesNotContain("unit_destroyed", match.ReceivedByPlayer1);
        }
    }
}
