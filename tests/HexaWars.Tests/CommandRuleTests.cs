using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Scripts;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.UnitCommands.GroupCommands;
using Assets.Scripts.Units;
using HexaWars.Player;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static HexaWars.Tests.CommandTests;

namespace HexaWars.Tests
{
    // The server's rules of a turn on TestMap01: ServerGameManager.ValidateCommand, the price it counts, the start and
    // the end of the execution; the targets that a command offers the client.
    public class CommandRuleTests
    {
        // ValidateCommand's verdict on a command of `sender`, with `spent` points of its plan already counted.
        private static string Verdict(UnitMatch match, PlayerInfo sender, NetworkCommand command, int spent = 0)
        {
            // Reflection copies the out parameter back into args, so args[3] holds the refusal
            // reason after the call.
            object[] args = { command, sender.ClientId, spent, null };
            bool accepted = (bool)typeof(ServerGameManager).GetMethod("ValidateCommand", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(match.Server, args);
            return accepted ? "accepted" : (string)args[3];
        }

        private static NetworkCommand Command(UnitData unit, Type command, params (int x, int y)[] cells) =>
            Plan(unit, command, cells).ToNetworkCommand(unit.NetworkObjectId);

        [Fact]
        public void ValidateCommand_RefusesEachReasonOnce()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 1) });
            UnitData scout = match.UnitAt(1, 1);
            UnitData enemy = match.Spawn(UnitPrefabs.Scout, 4, 2, match.P2);
            NetworkCommand move = Command(scout, typeof(Move), (1, 3));
            Assert.Equal("accepted", Verdict(match, match.P1, move));

            // No unit has this network id, so the check fails before ownership is tested.
            move.UnitNetworkId = 9999;
            Assert.Equal("unit_not_found", Verdict(match, match.P1, move));
            Assert.Equal("not_owner", Verdict(match, match.P1, Command(enemy, typeof(Move), (5, 2))));
            NetworkCommand offGrid = Command(scout, typeof(Move), (1, 3));
            offGrid.way.Add(new Vector2Int(10, 3));
            Assert.Equal("cell_not_on_grid", Verdict(match, match.P1, offGrid));
            // 61 points already spent plus this 10-point move gives 71, one over the limit of 70.
            Assert.Equal("cost_limit", Verdict(match, match.P1, Command(scout, typeof(Move), (1, 3)), 70 - 10 + 1));
            NetworkCommand jump = Command(scout, typeof(Move), (1, 2));
            // The way now skips from (1,1) straight onto blocked cells, so the walk check fails
            // even though the end cell is on the grid.
            jump.way[1] = new Vector2Int(3, 3);   // onto the rocks
            Assert.Equal("path_not_walkable", Verdict(match, match.P1, jump));

            // After Assault runs, only Assault is on cooldown: a Move from the same unit is still
            // accepted.
            match.Turn((scout, Plan(scout, typeof(Assault), (1, 3))));
            NetworkCommand again = Command(scout, typeof(Move), (1, 2));
            Assert.Equal("accepted", Verdict(match, match.P1, again));
            again.CommandType = typeof(Assault).AssemblyQualifiedName;   // the client's Prepare refuses it: 3 turns to wait
            Assert.Equal("cooldown", Verdict(match, match.P1, again));
        }

        // Every command that prices its plan in its own way (a subclass that only inherits Prepare and
        // CalculateCost is priced by its base's row), with a plan as the client makes it: the unit's cell and the cells clicked.
        public static TheoryData<Type, (int, int), (int, int)[]> Plans => new()
        {
            { typeof(Move), (1, 1), new[] { (1, 3) } },
            { typeof(MoveAndAttack), (3, 1), new[] { (3, 2) } },
            { typeof(Assault), (1, 1), new[] { (1, 3) } },
            { typeof(AttackSimple), (1, 1), new[] { (3, 4) } },
            { typeof(AttackAlternative), (4, 0), new[] { (5, 1), (5, 0) } },
            { typeof(AttackBallistic), (2, 0), new[] { (5, 4), (6, 4) } },
            { typeof(AttackDiagonal), (3, 1), new[] { (4, 5) } },
            { typeof(AttackRocketLaunch), (4, 1), new[] { (6, 6), (7, 6) } },
            { typeof(MultiCellAttack), (4, 1), new[] { (4, 5), (5, 5) } },
            { typeof(Guard), (1, 1), new (int, int)[0] },
            { typeof(GuardAxes), (3, 1), new (int, int)[0] },
            { typeof(Repair), (4, 0), new[] { (3, 1) } },
            { typeof(Scan), (1, 1), new[] { (7, 6) } },
            { typeof(Deactivate), (1, 1), new[] { (5, 2) } },
            { typeof(BuildUnit), (4, 0), new[] { (6, 1) } },
            { typeof(Unfold), (2, 0), new (int, int)[0] },
            { typeof(FoldAndMove), (2, 0), new[] { (3, 0) } },
            { typeof(LeaveContainer), (2, 2), new[] { (2, 3) } },
            { typeof(GroupAttackFromBuilding), (2, 2), new[] { (2, 5), (3, 5) } },
        };

        // The points the client shows for a plan are the points the server counts against the limit.
        [Theory]
        [MemberData(nameof(Plans))]
        public void ServerCountsTheCostTheClientShows(Type command, (int x, int y) at, (int, int)[] cells)
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 1), (UnitPrefabs.Tank, 3, 1), (UnitPrefabs.Artillery, 2, 0),
                (UnitPrefabs.Engineer, 4, 0), (UnitPrefabs.RocketLauncher, 4, 1), (UnitPrefabs.InfantrySquad, 1, 0), (UnitPrefabs.InfantrySquad, 2, 1) });
            // The infantry at (2,1) enters the garrison at (2,2), giving the LeaveContainer and
            // GroupAttackFromBuilding rows a unit inside.
            Assert.True(match.UnitAt<GarrisonBuilding>(2, 2).AcceptUnitInContainer(match.UnitAt(2, 1)));
            UnitData unit = match.UnitAt(at.x, at.y);
            // AttackBallistic and FoldAndMove can only be planned once the unit is unfolded;
            // setting canExecute stands in for that state.
            foreach (UnitCommand c in unit.GetComponents<UnitCommand>().Where(c => c is AttackBallistic || c is FoldAndMove))
                c.canExecute.Value = true;   // as unfolded

            CommandItem plan = Plan(unit, command, cells);
            int limit = ServerSettings.Instance.maxCostPerMove.Value;
            // With exactly limit minus cost spent, the plan lands on the limit and is accepted;
            // one point more is refused. For example, with a limit of 70 and a cost of 10, 60
            // spent is accepted and 61 is refused.
            Assert.Equal("accepted", Verdict(match, match.P1, plan.ToNetworkCommand(unit.NetworkObjectId), limit - plan.Cost));
            Assert.Equal("cost_limit", Verdict(match, match.P1, plan.ToNetworkCommand(unit.NetworkObjectId), limit - plan.Cost + 1));
        }

        // The cells Move offers are the ones its Prepare plans within the points left: from the unit, and with Shift
        // from the end of the planned path (the rocks (3,3)-(5,3) make a way longer than its distance).
        [Fact]
        public void Move_OffersTheCellsItsPlanReaches_WithinThePointsLeft()
        {
            using var match = new UnitMatch();
            UnitData scout = match.Spawn(UnitPrefabs.Scout, 5, 2, match.P1);
            Move move = scout.GetComponent<Move>();
            // The plan that an offered cell would replace is not counted twice: its points are
            // subtracted from the spent points before the new cost is added.
            void OffersOnlyPlannable(int spent, int planned, OptionClass options)
            {
                List<HexCellRuntime> offered = move.GetPossibleCells(spent);
                Assert.NotEmpty(offered);
                foreach (HexCellRuntime cell in offered)
                {
                    CommandItem plan = move.Prepare(cell, options);
                    Assert.True(plan != null && spent - planned + plan.Cost <= 70, $"{cell.OffsetCoordinates}: {plan?.Cost}");
                }
            }

            // With 50 spent and nothing planned, every cell offered must cost at most 20.
            OffersOnlyPlannable(50, 0, null);
            // The plan is stored on the unit so the Shift pass extends it from its end cell; spent
            // and planned are equal, so each extended plan must fit within 70 on its own.
            scout.commandItem = move.Prepare(match.Cell(4, 2));
            OffersOnlyPlannable(scout.commandItem.Cost, scout.commandItem.Cost, new OptionClass { keyShiftPressed = true });
        }

        [Fact]
        public void Turn_StartsWhenTheMoveTimerRunsOut_EndsByTheWatchdog_ThenTheNextTurnIsPlanned()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 1) });
            UnitData scout = match.UnitAt(1, 1);
            // A 1-second plan timer makes the turn start without player 2's move.
            ServerSettings.Instance.timerMoveEnable.Value = true;
            ServerSettings.Instance.timeForMove.Value = 1;
            // The watchdog is shortened to 2 seconds so that it stops the 15-second drive.
            typeof(ServerGameManager).GetField("watchdogTimeout", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(match.Server, 2f);
            match.Server.StartPlayerMoveTimer();
            CommandItem drive = Plan(scout, typeof(Move), (6, 1));   // five cells: 15 seconds
            // Six cells: the unit's own cell plus five steps.
            Assert.Equal(6, drive.way.Count);

            match.Server.AcceptPlayerMove(match.P1.ClientId, JsonUtility.ToJson(new NetworkCommandList(new List<NetworkCommand>
                { drive.ToNetworkCommand(scout.NetworkObjectId) })));
            Assert.False(ServerGameManager.ExecuteMode.Value);   // player 2 has not sent its move
            // The timer runs out within 4 seconds and starts the execution on its own.
            Assert.True(UnitMatch.RunUntil(() => ServerGameManager.ExecuteMode.Value, 4f));
            Assert.Contains("Таймер завершён", match.Log);

            // The watchdog ends the turn about 2 seconds into the execution.
            Assert.True(UnitMatch.RunUntil(() => !ServerGameManager.ExecuteMode.Value, 3f));
            Assert.Contains("Время выполнения команд превысило лимит", match.Log);
            Assert.NotEqual(match.Cell(6, 1), scout.location);   // stopped on the way
            Assert.Empty(scout.activeTasks);
            Assert.Equal(2, ServerGameManager.CurrentTurnNumber.Value);
            // The timer is reset to timeForMove for the next plan phase.
            Assert.Equal(1, ServerGameManager.moveTimer.Value);   // the next plan phase, with its timer
            // Every player's move flag is cleared, so both players must send a new plan.
            Assert.All(match.Server.playerMoves.Values, Assert.False);

            // a turn without a task left to run ends after two ticks
            match.Server.AcceptPlayerMove(match.P1.ClientId, "");
            match.Server.AcceptPlayerMove(match.P2.ClientId, "");
            Assert.True(ServerGameManager.ExecuteMode.Value);
            // Two ticks take well under 0.2 seconds.
            Assert.True(UnitMatch.RunUntil(() => !ServerGameManager.ExecuteMode.Value, 0.2f));
            Assert.Equal(3, ServerGameManager.CurrentTurnNumber.Value);
        }
    }
}
