/*
 * Static recording hooks for match events such as setup, purchases, commands, turns, combat,
 * garrison moves, fires, log events and connections. Every method body is empty, so each call
 * returns without effect and no state is kept between calls.
 */
using System.Collections.Generic;
using Assets.Scripts.GameLog;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
using Assets.Scripts.UnitCommands;
using UnityEngine;

namespace Assets.Scripts.MatchRecord
{
    /// <summary>
    /// Match recording hooks. In this build recording is disabled and every call is a no-op.
    /// </summary>
    public static class MatchRecorder
    {
        /// <summary>
        /// A constant 0 that no method in this class reads.
        /// </summary>
        public const int FormatVersion = 0;

        public static bool Enabled;
        public static string OutputDirectoryOverride;

        /// <summary>
        /// Always null, so code that reads the last record path must handle null before using it as
        /// a file path.
        /// </summary>
        public static string LastRecordPath => null;

        /// <summary>
        /// Always 0, however long a match has run.
        /// </summary>
        public static float MatchDurationSeconds => 0f;

        /// <summary>
        /// Accepts its settings and returns without storing or acting on them.
        /// </summary>
        public static void ApplyConfig(bool enabled, string directory)
        {
        }

        public static void ApplyCommandLineArgs(string[] args)
        {
        }

        /// <summary>
        /// No method depends on an earlier call, so hooks can be invoked in any order, including
        /// without BeginMatch first.
        /// </summary>
        public static void BeginMatch()
        {
        }

        public static void RecordSetupFinished()
        {
        }

        public static void RecordUnitPurchase(PlayerInfo player, int unitTypeId, Vector2Int cell, bool accepted, string reason)
        {
        }

        public static void RecordSetupPlayerDone(PlayerInfo player)
        {
        }

        public static void RecordPlayerSubmitted(PlayerInfo player, bool isPass)
        {
        }

        public static void RecordSubmittedCommand(PlayerInfo player, NetworkCommand command, bool accepted, string reason)
        {
        }

        public static void RecordExecuteStart(string reason)
        {
        }

        public static void RecordExecutionTimeout()
        {
        }

        public static void RecordTurnEnd()
        {
        }

        public static void RecordScore(int teamId, int total, int delta)
        {
        }

        public static void RecordGameFinish(int winnerTeamId, string endReason = "")
        {
        }

        public static void RecordMatchAbandoned(string reason)
        {
        }

        /// <summary>
        /// The fields dictionary is never read, so passing null or a populated dictionary has the
        /// same effect.
        /// </summary>
        public static void RecordEvent(string type, Dictionary<string, object> fields = null)
        {
        }

        public static void RecordTaskStart(UnitTask task)
        {
        }

        public static void RecordTaskEnd(UnitTask task, string outcome)
        {
        }

        /// <summary>
        /// Arguments are not inspected, so null units, cells or players are accepted here without
        /// error.
        /// </summary>
        public static void RecordShot(UnitData shooter, HexCellRuntime targetCell, float power, string weapon)
        {
        }

        public static void RecordHealthChange(UnitData target, float delta, float hpAfter, PlayerInfo causer, string source)
        {
        }

        public static void RecordSoldierKilled(UnitContainer container, SoldierState soldier)
        {
        }

        public static void RecordUnitSpawned(UnitData unit, string reason)
        {
        }

        public static void RecordGarrisonEnter(UnitData squad, UnitData building, int soldiersMoved, bool squadRemoved)
        {
        }

        public static void RecordGarrisonDeploy(UnitData building, UnitData newSquad, int soldiersMoved)
        {
        }

        public static void RecordFire(string type, HexCellRuntime cell, PlayerInfo owner, float duration, float damagePerSecond)
        {
        }

        /// <summary>
        /// The recipient sequence is never enumerated, so a lazily built sequence passed here is
        /// not evaluated.
        /// </summary>
        public static void RecordGameLogEvent(GameLogger.GameLogEventDto dto, IEnumerable<ulong> recipientClientIds = null)
        {
        }

        public static void RecordPlayerConnection(PlayerInfo player, bool connected)
        {
        }

        public static void RecordPlayerSurrendered(PlayerInfo player)
        {
        }

        public static void RecordUnitWithdrawn(UnitData unit, HexCellRuntime cell)
        {
        }
    }
}
