/*
 * Unit tests for lobby rules that need no server. They cover laying out slots from lobby data,
 * deriving spawn options from map metadata, and normalising the match mode. The inputs are built
 * inline with small factory helpers.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Maps;
using Assets.Scripts.NakamaDir;
using Assets.Scripts.UI;
using Xunit;

namespace HexaWars.Tests
{
    public class LobbyRulesTests
    {
        /// <summary>
        /// A lobby player whose user name equals its id.
        /// </summary>
        private static LobbyPlayer Player(string id, int slot, bool ai = false) =>
            new LobbyPlayer { user_id = id, username = id, slot = slot, is_ai = ai };

        /// <summary>
        /// Only the player count varies between the maps built here.
        /// </summary>
        private static MapMetaDto Map(int maxPlayers) => new MapMetaDto("TestMap01", "Test map", "", "", maxPlayers, 0, "");

        [Fact]
        public void SlotLayout_PinsPlayersAndMovesStrayOnesToTheFirstFreeOpenSlot()
        {
            // Four slots from a map for four players: host and dup both want slot 3, far asks for
            // slot 9 beyond the range, the bot sits in slot 4, and slot 1 is closed.
            var lobby = new LobbyInfo
            {
                map_info = Map(4),
                players = new[] { Player("host", 3), Player("dup", 3), Player("far", 9), Player("bot", 4, ai: true) },
                closed_slots = new[] { 1 },
            };

            List<LobbySlotView> slots = LobbySlotLayout.Build(lobby);

            Assert.Equal(new[] { 1, 2, 3, 4 }, slots.Select(s => s.Slot));
            Assert.Equal("host", slots[2].Player.user_id);
            Assert.Equal("ai", slots[3].Kind);
            // slot 1 is closed by the host: the duplicate takes slot 2, the out-of-range one falls back to closed slot 1
            Assert.Equal("dup", slots[1].Player.user_id);
            Assert.Equal("far", slots[0].Player.user_id);
            Assert.Equal("human", slots[0].Kind);
            // All four slots hold someone, even the closed slot 1 holding far, so none is open.
            Assert.Equal(4, LobbySlotLayout.CountFilled(slots));
            Assert.False(LobbySlotLayout.HasOpenSlot(slots));
        }

        [Fact]
        public void SlotLayout_ShowsEmptySlotsAsOpenOrClosed()
        {
            // Three slots; closed slot 7 lies beyond the map's player count.
            var lobby = new LobbyInfo
            {
                map_info = Map(3),
                players = new[] { Player("host", 1) },
                closed_slots = new[] { 3, 7 },
            };

            List<LobbySlotView> slots = LobbySlotLayout.Build(lobby);

            // Slot 2 is empty and open, slot 3 empty and closed.
            Assert.Equal(new[] { "human", "open", "closed" }, slots.Select(s => s.Kind));
            // Only slot 3 counts as closed; slot 7 is ignored because the map has only three
            // slots.
            Assert.Equal(1, LobbySlotLayout.CountClosed(lobby));
            Assert.True(LobbySlotLayout.HasOpenSlot(slots));
        }

        [Fact]
        public void SpawnOptions_ClampUnitsToTheSmallestSpawnZone()
        {
            MapMetaDto meta = Map(2);
            meta.MinUnitsPerPlayer = 2;
            meta.SpawnPoints = new List<SpawnPointMetaDto>
            {
                new SpawnPointMetaDto { Name = "North", TeamId = 1, CellsQnt = 6 },
                new SpawnPointMetaDto { Name = "South", TeamId = 2, CellsQnt = 4 },
                new SpawnPointMetaDto { Name = "", TeamId = 0, CellsQnt = 0 },
            };

            // Zones of 6 and 4 cells give a maximum of 4 units per player. The zone with 0 cells
            // does not pull the maximum down to 0.
            MapSpawnOptions options = MapSpawnOptions.FromMeta(meta);

            Assert.Equal(4, options.MaxUnitsPerPlayer);
            // Requests are clamped to between MinUnitsPerPlayer 2 and the maximum 4: 8 becomes 4,
            // 3 stays 3, 0 becomes 2.
            Assert.Equal(4, options.ClampUnits(8));
            Assert.Equal(3, options.ClampUnits(3));
            Assert.Equal(2, options.ClampUnits(0));
            // Random comes first, then the zone names; the unnamed zone is shown as "Spawn " plus
            // its position, 3.
            Assert.Equal(new[] { "Random", "North", "South", "Spawn 3" }, options.BuildChoices());
            // Spawn point 3 maps to team 3, even though its TeamId is 0.
            Assert.Equal(3, options.SpawnPointToTeamId(3));
        }

        /// <summary>
        /// Casual is matched after trimming and ignoring case; any other value, null included,
        /// normalises to standard.
        /// </summary>
        [Theory]
        [InlineData("casual", "casual", true)]
        [InlineData(" Casual ", "casual", true)]
        [InlineData("standard", "standard", false)]
        [InlineData("ranked", "standard", false)]
        [InlineData(null, "standard", false)]
        public void MatchMode_IsStandardOrCasual_AnythingElseCountsAsStandard(string mode, string normalized, bool casual)
        {
            Assert.Equal(normalized, LobbyMatchMode.Normalize(mode));
            Assert.Equal(casual, LobbyMatchMode.IsCasual(mode));
        }
    }
}
