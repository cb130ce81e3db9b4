/*
 * Builds game-log event records and converts them to and from JSON with Unity's JsonUtility.
 * Create makes a generic event with only type, payload and colour filled in.
 * CreateUnitDestroyedEvent fills the actor, target, unit and cell fields from a destroyed unit and
 * the player who caused it. ToJson and FromJson pair up so one side can serialize a record and
 * another can read it back. Both map null or empty input to an empty result instead of throwing.
 */
using System;
using UnityEngine;
using Assets.Scripts.Units;


namespace Assets.Scripts.GameLog
{
    /// <summary>
    /// События игрового лога и их JSON-сериализация.
    /// </summary>
    public class GameLogger
    {
        /// <summary>
        /// Типы событий игрового лога.
        /// </summary>
        public static class EventTypes
        {
            /// <summary>
            /// These are the eventType values stored in the JSON, so changing one changes the text
            /// that every serialized event of that kind carries.
            /// </summary>
            public const string PhaseChanged = "phase_changed";
            public const string TeamScoreUpdated = "team_score_updated";
            public const string ServerEvent = "server_event";
            public const string ControlPointCaptured = "control_point_captured";
            public const string ControlPointCaptureStarted = "control_point_capture_started";
            public const string ControlPointCaptureBlocked = "control_point_capture_blocked";
            public const string ControlPointScoreBlocked = "control_point_score_blocked";
            public const string UnitDestroyed = "unit_destroyed";
            public const string UnitDeactivated = "unit_deactivated";
            public const string PlayerSurrendered = "player_surrendered";
        }

        /// <summary>
        /// JsonUtility serializes public fields of a [Serializable] class, which is why every
        /// member here is a plain public field rather than a property.
        /// </summary>
        [Serializable]
        public class GameLogEventDto
        {
            public string eventType = string.Empty;
            public string colorHex = "#FFFFFFFF";
            /// <summary>
            /// Team id -1 and empty id and name strings mean "no actor" or "no target", so a record
            /// built by Create reads as an event with neither side set.
            /// </summary>
            public int actorTeamId = -1;
            public string actorPlayerGlobalId = string.Empty;
            public string actorPlayerName = string.Empty;
            public int targetTeamId = -1;
            public string targetPlayerId = string.Empty;
            public string targetPlayerName = string.Empty;
            public string unitName = string.Empty;
            /// <summary>
            /// Stays 0 when the destroyed unit was not spawned on the network; cell becomes (-1,
            /// -1) when the unit had no location.
            /// </summary>
            public ulong unitNetworkId;
            public Vector2Int cell;
            public int amount;
            public string pointName = string.Empty;
            /// <summary>
            /// Free-form text for events built through Create; CreateUnitDestroyedEvent leaves it
            /// empty.
            /// </summary>
            public string payload = string.Empty;
        }

        /// <summary>
        /// Фабрика события лога: null в eventType/payload заменяется пустой строкой,
        /// пустой цвет — белым.
        /// </summary>
        public static GameLogEventDto Create(string eventType, string payload, string colorHex = "#FFFFFFFF")
        {
            // Only eventType, payload and colorHex are set; every other field keeps its default,
            // for example actorTeamId -1 and cell (0, 0).
            return new GameLogEventDto
            {
                eventType = eventType ?? string.Empty,
                payload = payload ?? string.Empty,
                colorHex = string.IsNullOrEmpty(colorHex) ? "#FFFFFFFF" : colorHex,
            };
        }

        /// <summary>
        /// Returns null for a null unit, so callers must check before use; passing that null to
        /// ToJson yields an empty string.
        /// </summary>
        public static GameLogEventDto CreateUnitDestroyedEvent(UnitData destroyedUnit, PlayerInfo causerPlayerInfo)
        {
            if (destroyedUnit == null) return null;

            // The owner of the destroyed unit becomes the target and causerPlayerInfo the actor.
            // Either may be null, and a null side falls back to team -1 with an empty id and name.
            var destroyedPlayerInfo = destroyedUnit.getPlayerInfo();
            var cell = destroyedUnit.location != null
                ? destroyedUnit.location.OffsetCoordinates
                : new Vector2Int(-1, -1);

            // unitName falls back to the object name when it is empty, and the network id is read
            // only while IsSpawned is true. colorHex keeps its white default.
            return new GameLogEventDto
            {
                eventType = EventTypes.UnitDestroyed,
                actorTeamId = causerPlayerInfo != null ? causerPlayerInfo.TeamId : -1,
                actorPlayerGlobalId = causerPlayerInfo != null ? causerPlayerInfo.PlayerGlobalId : string.Empty,
                actorPlayerName = causerPlayerInfo != null ? causerPlayerInfo.Name : string.Empty,
                targetTeamId = destroyedPlayerInfo != null ? destroyedPlayerInfo.TeamId : -1,
                targetPlayerId = destroyedPlayerInfo != null ? destroyedPlayerInfo.PlayerGlobalId : string.Empty,
                targetPlayerName = destroyedPlayerInfo != null ? destroyedPlayerInfo.Name : string.Empty,
                unitName = !string.IsNullOrEmpty(destroyedUnit.unitName)
                    ? destroyedUnit.unitName
                    : destroyedUnit.name,
                unitNetworkId = destroyedUnit.IsSpawned ? destroyedUnit.NetworkObjectId : 0,
                cell = cell,
                payload = string.Empty,
            };
        }

        public static string ToJson(GameLogEventDto dto)
        {
            // A null record becomes an empty string, and FromJson maps an empty string back to
            // null, so the absent case survives a round trip.
            if (dto == null) return string.Empty;
            return JsonUtility.ToJson(dto);
        }

        public static GameLogEventDto FromJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;

            // Malformed JSON is logged and turned into null instead of propagating an exception,
            // so callers must treat null as "no event".
            try
            {
                return JsonUtility.FromJson<GameLogEventDto>(json);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[GameLog] JSON parse failed: {exception}");
                return null;
            }
        }
    }
}
