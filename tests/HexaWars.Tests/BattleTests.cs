/*
 * Tests that drive player 1's battle screen through GameConsole commands (cell clicks, button
 * clicks, keys) and check the selection, the panels and the command-point counter. StartBattle
 * must run first: it makes player 1 this client and builds the console. Play runs one command per
 * frame, and each command must return an empty string. The first test also serializes the plan as
 * the client would and passes it to the match's server to run a whole turn. Each test disposes its
 * UnitMatch, but ClientManager and GameLogicInterfaceController are static singletons shared
 * across the tests.
 */
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.UI;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;
using HexaWars.Player;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace HexaWars.Tests
{
    // The battle screen of player 1 in a match on TestMap01: the console clicks cells through the camera and the
    // game's own picking (GameLogicInterfaceController), and the panels' buttons.
    public class BattleTests
    {
        private static GameConsole StartBattle(UnitMatch match)
        {
            // The frames below and every later click run with player 1's identity, so the screen
            // offers only player 1's units commands.
            ClientManager.InfoAboutMe = match.P1;   // this screen is player 1's
            Engine.RunFrames(2);
            return new GameConsole();
        }

        // Each command as typed, with the frame that the game's input reads it in.
        private static void Play(GameConsole console, params string[] commands)
        {
            foreach (string command in commands)
            {
                // Any text that Execute returns is the console's error message, and the Equal
                // check turns it into a test failure that shows the message.
                Assert.Equal("", console.Execute(command));
                // Without this frame, the next assertion would see the state from before the
                // game's input handled the command.
                Engine.RunFrames(1);
            }
        }

        /// <summary>
        /// The cast throws if the named element is not a TextElement, so a wrong name fails the
        /// test at once.
        /// </summary>
        private static string Text(string name) => ((TextElement)GameConsole.Find(name)).text;
        private static bool Shown(string name) => GameConsole.IsShown(GameConsole.Find(name));

        // The plan as ClientManager.SubmitMove sends it.
        private static string PlanJson() =>
            JsonUtility.ToJson(new NetworkCommandList(ClientManager.Instance.GetUnitsWithCommands()
                .Select(u => u.commandItem.ToNetworkCommand(u.NetworkObjectId)).ToList()));

        [Fact]
        public void MoveAndAttack_PlannedWithTheMouse_AreAcceptedAndExecutedByTheServer()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 1), (UnitPrefabs.Scout, 3, 1) });
            UnitData engineer = match.Spawn(UnitPrefabs.Engineer, 3, 4, match.P2);
            UnitData mover = match.UnitAt(1, 1), shooter = match.UnitAt(3, 1);
            GameConsole console = StartBattle(match);

            Play(console, "cell 1 1");
            Assert.Same(match.Cell(1, 1), GameLogicInterfaceController.Instance.selectedCell);
            Assert.Equal("Coords: (1, 1)", Text("txtCellCoords"));
            Assert.Equal(("Move", "Fire"), (Text("ActionButton_1"), Text("ActionButton_2")));

            Play(console, "click ActionButton_1");
            Assert.True(Shown("PendingCommandPanel") && !Shown("ActionPanel"));
            // The target is not picked yet, so this cost is not the cost of the final plan.
            Assert.Equal(("Move", "5"), (Text("txtPendingCommandName"), Text("txtPendingCommandCost")));
            Play(console, "cell 1 3");
            // The way starts at the unit's own cell, so this two-step route holds three cells.
            Assert.Equal(new[] { (1, 1), (1, 2), (1, 3) }, mover.commandItem.way.Select(c => (c.OffsetCoordinates.x, c.OffsetCoordinates.y)));
            Assert.True(Shown("ActionPanel") && !Shown("PendingCommandPanel"));
            // The two steps cost 10, the same as the route to (2,3) in the next test.
            Assert.Equal("10 / 70", Text("txtComandPoints"));

            Play(console, "cell 3 1", "click ActionButton_2", "cell 3 4");
            Assert.IsType<AttackSimple>(shooter.commandItem.CommandType);
            Assert.Same(match.Cell(3, 4), shooter.commandItem.TargetCell);
            Assert.Equal("26 / 70", Text("txtComandPoints"));   // 10 + 3 cells away * 2 + 10

            string plan = PlanJson();
            ClientManager.Instance.ClearListUnitsWithCommand();   // the server's units are not the client's here
            match.Server.AcceptPlayerMove(match.P1.ClientId, plan);
            // Player 2 sends an empty plan, so both moves are in and the turn starts during this
            // call.
            match.Server.AcceptPlayerMove(match.P2.ClientId, "");
            Assert.True(ServerGameManager.ExecuteMode.Value);
            // RunUntil returns false if execution has not ended within the 120-second limit.
            Assert.True(UnitMatch.RunUntil(() => !ServerGameManager.ExecuteMode.Value, 120f));

            Assert.Same(mover, match.UnitAt(1, 3));
            // The engineer's exact health is not checked here; the test only requires that it took
            // some damage.
            Assert.True(engineer.getHealth() < engineer.maxHealth);
            Assert.Equal("", match.Problems);
        }

        [Fact]
        public void Targets_AreTheCommandsPossibleCells_WithinTheCommandPoints()
        {
            // The limit drops to 20 instead of the 70 the other tests show, so a five-cell move at
            // 25 points is out of reach.
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 1), (UnitPrefabs.Scout, 3, 1) },
                beforeStart: _ => ServerSettings.Instance.maxCostPerMove.Value = 20);
            match.Spawn(UnitPrefabs.Engineer, 3, 4, match.P2);
            UnitData mover = match.UnitAt(1, 1), shooter = match.UnitAt(3, 1);
            GameConsole console = StartBattle(match);

            // 5 cells away costs 25 points: the click selects that cell instead
            Play(console, "cell 1 1", "click ActionButton_1", "cell 1 6");
            Assert.Null(mover.commandItem);
            Assert.Same(match.Cell(1, 6), GameLogicInterfaceController.Instance.selectedCell);
            Assert.False(Shown("PendingCommandPanel"));

            // a blocked cell is no target and no cell: the selection is dropped
            Play(console, "cell 1 1", "click ActionButton_1", "cell 3 3");
            Assert.Null(mover.commandItem);
            Assert.Null(GameLogicInterfaceController.Instance.selectedCell);
            // The coordinates label shows a dash while no cell is selected.
            Assert.Equal("Coords: —", Text("txtCellCoords"));

            Play(console, "cell 1 1", "click ActionButton_1", "cell 2 3");
            // The cost of 10 fits the limit, leaving 10 of the 20 points.
            Assert.Equal(10, mover.commandItem.Cost);
            Assert.Equal("10 / 20", Text("txtComandPoints"));

            // firing at the engineer would cost 16 of the 10 points left
            Play(console, "cell 3 1", "click ActionButton_2", "cell 3 4");
            Assert.Null(shooter.commandItem);
            // The refused target click selects the enemy's cell instead, so the info panel shows
            // its team.
            Assert.Equal("Team: 2", Text("txtSelectedUnitTeam"));
            Assert.False(GameConsole.IsShown(GameConsole.Find("ActionButton_1")));   // no commands for an enemy
            // A refused command adds nothing to the points spent.
            Assert.Equal("10 / 20", Text("txtComandPoints"));
        }

        [Fact]
        public void ShiftAppendsToThePath_CancelEndsThePicking_AnotherCommandReplacesThePlan()
        {
            using var match = new UnitMatch(units1: new[] { (UnitPrefabs.Scout, 1, 1) });
            match.Spawn(UnitPrefabs.Engineer, 3, 4, match.P2);
            UnitData scout = match.UnitAt(1, 1);
            GameConsole console = StartBattle(match);

            // Shift is pressed before each target click, so (2,3) extends the path from (1,2) and
            // does not replace it.
            Play(console, "cell 1 1", "click ActionButton_1", "key LeftShift", "cell 1 2", "key LeftShift", "cell 2 3");
            Assert.Equal(new[] { (1, 1), (1, 2), (2, 3) }, scout.commandItem.way.Select(c => (c.OffsetCoordinates.x, c.OffsetCoordinates.y)));
            Assert.True(Shown("PendingCommandPanel"));
            Assert.Equal(("10", "10 / 70"), (Text("txtPendingCommandCost"), Text("txtPendingCommandPoints")));

            Play(console, "click btnCancelPendingCommand");
            Assert.True(Shown("ActionPanel") && !Shown("PendingCommandPanel"));
            // Cancelling keeps the path planned so far and its cost.
            Assert.Equal(10, scout.commandItem.Cost);

            Play(console, "click ActionButton_2");
            // Choosing another action drops the unit's current command at once, so its points are
            // freed before a new target is picked.
            Assert.Null(scout.commandItem);
            Assert.Equal("0 / 70", Text("txtComandPoints"));
            Play(console, "cell 3 4");
            Assert.IsType<AttackSimple>(scout.commandItem.CommandType);
            Assert.Equal("18 / 70", Text("txtComandPoints"));   // 4 cells away * 2 + 10
        }
    }
}
