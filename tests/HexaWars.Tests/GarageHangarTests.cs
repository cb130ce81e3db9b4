/*
 * Checks the hangar screen of a newly signed-in account, opened from the main menu through
 * GarageTestBase. Each test reads labels and card texts in screen order and drives the screen with
 * console commands such as click, type, choose and key. The expected listing starts with the worn
 * units in Worn order.
 */
using System.Linq;
using HexaWars.Player;
using Xunit;

namespace HexaWars.Tests
{
    // The hangar (HangarScreenController) on a new account's garage: 10 units in 12 slots, Tank 08 worn out,
    // Artillery 03 and Infantry Squad 06 worn.
    public class GarageHangarTests : GarageTestBase
    {
        /// <summary>
        /// The first three card subtitles: the worn-out unit first, then the two worn ones.
        /// </summary>
        private static readonly string[] Worn = { "Tank 08 · worn out", "Artillery 03 · worn", "Infantry Squad 06 · worn" };

        [Fact]
        public void List_IsSortedWornOutFirstThenWornThenByType_AndSummed()
        {
            Open("HangarButton", "HangarGarageLabel");
            Assert.Equal("10 / 12 slots", Text("HangarGarageLabel"));
            Assert.Equal("1 000 cr", Text("HangarCreditsLabel"));
            Assert.Equal("10 units · 1 worn out · 2 worn", Text("HangarSummaryLabel"));
            // Ten unit cards follow the worn ones, then one placeholder card for each empty slot:
            // 10 + 2 = 12, as the slot label says.
            Assert.Equal(Worn.Concat(new[] { "Scout 01", "Scout 07", "Tank 02", "Artillery 10", "Engineer 04", "Rocket Launcher 05", "Infantry Squad 09",
                "Buy a unit in the shop to fill it", "Buy a unit in the shop to fill it" }), Texts("HangarUnitsScroll", "mm-card-subtitle"));
            // Each unit card carries Rename then To workshop, so the first four buttons belong to
            // the first two cards.
            Assert.Equal(new[] { "Rename", "To workshop", "Rename", "To workshop" }, Texts("HangarUnitsScroll", "mm-btn").Take(4));
        }

        [Fact]
        public void DamagedOnly_ShowsTheWornUnitsWithoutEmptySlots()
        {
            Open("HangarButton", "HangarGarageLabel");
            Do("choose HangarDamagedOnlyToggle on");
            Assert.Equal(Worn, Texts("HangarUnitsScroll", "mm-card-subtitle"));
            Do("choose HangarDamagedOnlyToggle off");
            Assert.Equal(12, Texts("HangarUnitsScroll", "mm-card-subtitle").Count);
        }

        [Fact]
        public void Rename_RefusesAnEmptyCallSign_AndSavesANewOneOnTheServer()
        {
            Open("HangarButton", "HangarGarageLabel");
            Do("click Rename");
            // The field is typed empty, so Save must be refused by the 1 to 24 character rule, and
            // the status takes the error class.
            Do("type .mm-rename-field");
            Do("click Save");
            Assert.Equal("Callsign must be 1 to 24 characters.", Text("HangarStatusLabel"));
            Assert.True(GameConsole.Find("HangarStatusLabel").ClassListContains("mm-status--error"));

            Do("type .mm-rename-field Old Rusty");
            // The Return key submits like Save; once saved, the rename field is removed.
            Do("key Return");
            Expect("HangarStatusLabel", "Callsign saved: Old Rusty");
            Assert.Null(GameConsole.Find(".mm-rename-field"));
            // Refresh reloads from the server, and the status label clears when the reload ends.
            // The first card, Tank 08, now shows the new callsign and keeps its worn-out tag.
            Do("click HangarRefreshButton");
            MapTests.RunUntil(() => Text("HangarStatusLabel") == "");
            Assert.Equal("Old Rusty · worn out", Texts("HangarUnitsScroll", "mm-card-subtitle")[0]);
        }

        [Fact]
        public void ToWorkshop_OpensTheWorkshopWithTheUnitInTheFirstBay()
        {
            Open("HangarButton", "HangarGarageLabel");
            // The #2 suffix targets the second matching button, the one on Artillery 03. The
            // workshop opens with that unit in bay 1, and the hangar panel is hidden.
            Do("click To workshop#2");
            Expect("WorkshopStatusLabel", "Artillery 03 is in bay 1, 3 battles or 30m 00s left. Bays in use: 1.");
            Expect("WorkshopSlotsLabel", "1 / 2 bays in use");
            Assert.False(GameConsole.IsShown(GameConsole.Find("HangarPanel")));
        }
    }
}
