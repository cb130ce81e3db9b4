/*
 * Checks the workshop screen: two bays, choosing a worn unit, cancelling with a confirmation,
 * rushing a repair for credits, and the countdown that frees a bay. Place drives the placement
 * form and waits for both the status line and the bay count. Backend settings are changed before
 * Open, so the account starts with them.
 */
using System.Linq;
using HexaWars.Player;
using UnityEngine.UIElements;
using Xunit;

namespace HexaWars.Tests
{
    // The workshop (WorkshopScreenController) with the new account's 2 bays and 3 worn units.
    public class GarageWorkshopTests : GarageTestBase
    {
        /// <summary>
        /// Opens the placement form, picks a unit by its full dropdown label, starts the repair,
        /// then waits for the status text and for the reloaded bay count.
        /// </summary>
        private void Place(string choice, string status, string bays)
        {
            Do("click Place unit");
            Do("choose .mm-target-dropdown " + choice);
            Do("click Start repair");
            Expect("WorkshopStatusLabel", status);
            Expect("WorkshopSlotsLabel", bays); // the bays are shown again once the workshop is reloaded
        }

        [Fact]
        public void PlaceUnit_PicksFromTheWornUnitsLowestFirst_AndStartsTheRepairInTheFirstFreeBay()
        {
            Open("WorkshopButton", "WorkshopSlotsLabel");
            Assert.Equal("0 / 2 bays in use", Text("WorkshopSlotsLabel"));
            Assert.Equal("2 free bay(s). Free repair takes 3 battles or 30m 00s, whichever comes first.", Text("WorkshopSummaryLabel"));
            Assert.Equal(new[] { "Bay 1", "Bay 2" }, Texts("WorkshopSlotsScroll", "mm-slot-title"));
            Assert.Equal(new[] { "Place unit" }, Texts("WorkshopSlotsScroll", "mm-btn"));

            Do("click Place unit");
            // Only the three worn units are offered, lowest durability first: 10, then 55, then
            // 70.
            Assert.Equal(new[] { "Tank 08 (Tank) · 10/100", "Artillery 03 (Artillery) · 55/100", "Infantry Squad 06 (Infantry Squad) · 70/100" },
                ((DropdownField)GameConsole.Find(".mm-target-dropdown")).choices);
            Do("click Cancel");
            // Artillery 03 is not the lowest, yet it still goes into bay 1, the first free one.
            Place("Artillery 03 (Artillery) · 55/100", "Artillery 03 is in bay 1, 3 battles or 30m 00s left. Bays in use: 1.", "1 / 2 bays in use");
            Assert.Equal(new[] { "Bay 1", "Bay 2" }, Texts("WorkshopSlotsScroll", "mm-slot-title"));
            // Only the occupied bay shows a unit subtitle.
            Assert.Equal("Artillery 03", Texts("WorkshopSlotsScroll", "mm-card-subtitle").Single());
        }

        [Fact]
        public void Cancel_AsksFirst_ThenFreesTheBay_AndTheFreeBayKeepsItsNumber()
        {
            Open("WorkshopButton", "WorkshopSlotsLabel");
            Place("Tank 08 (Tank) · 10/100", "Tank 08 is in bay 1, 3 battles or 30m 00s left. Bays in use: 1.", "1 / 2 bays in use");
            // The second unit takes bay 2; with both bays taken, the summary begins with No free
            // bays.
            Place("Artillery 03 (Artillery) · 55/100", "Artillery 03 is in bay 2, 3 battles or 30m 00s left. Bays in use: 2.", "2 / 2 bays in use");
            Assert.StartsWith("No free bays", Text("WorkshopSummaryLabel"));

            // Cancel repair asks for confirmation first. Rush buttons share the mm-btn class and
            // are filtered out: the first bay shows the two confirmation buttons, and the second
            // bay still shows its Cancel repair.
            Do("click Cancel repair");
            Assert.Equal(new[] { "Keep repairing", "Yes, take it out", "Cancel repair" }, Texts("WorkshopSlotsScroll", "mm-btn").Where(t => !t.StartsWith("Rush")));
            Do("click Yes, take it out");
            Expect("WorkshopStatusLabel", "Tank 08 is back in the hangar unrepaired. Bays in use: 1.");
            Expect("WorkshopSlotsLabel", "1 / 2 bays in use");
            // The occupied bay 2 is now listed before the freed bay 1, which keeps its number.
            Assert.Equal(new[] { "Bay 2", "Bay 1" }, Texts("WorkshopSlotsScroll", "mm-slot-title"));
        }

        [Fact]
        public void Rush_RepairsForTheBalance_AndIsDisabledWithoutFunds()
        {
            // 200 cr covers one rush at 150 cr and leaves 50, which is short of the second bay's
            // 150, so that button is disabled.
            Server.Backend.StartCredits = 200;
            Open("WorkshopButton", "WorkshopSlotsLabel");
            Place("Tank 08 (Tank) · 10/100", "Tank 08 is in bay 1, 3 battles or 30m 00s left. Bays in use: 1.", "1 / 2 bays in use");
            Place("Artillery 03 (Artillery) · 55/100", "Artillery 03 is in bay 2, 3 battles or 30m 00s left. Bays in use: 2.", "2 / 2 bays in use");

            // The first Rush button belongs to Tank 08 in bay 1; it repairs the tank to full at
            // once.
            Do("click Rush · 150 cr");
            Expect("WorkshopStatusLabel", "Tank 08 repaired to 100 / 100 for 150 cr. Balance 50 cr.");
            Expect("WorkshopCreditsLabel", "50 cr");
            Assert.Equal("click: 'Rush · 150 cr (no funds)' is disabled", Refusal("click Rush · 150 cr (no funds)"));
        }

        [Fact]
        public void Countdown_TicksEverySecond_AndTheBayIsFreedWhenItRunsOut()
        {
            // A 3-second repair lets the countdown run out during the test. The status first shows
            // 3s, the card later shows 1s, then the bay count returns to 0 and no unit card
            // remains.
            Server.Backend.RepairSeconds = 3;
            Open("WorkshopButton", "WorkshopSlotsLabel");
            Place("Tank 08 (Tank) · 10/100", "Tank 08 is in bay 1, 3 battles or 3s left. Bays in use: 1.", "1 / 2 bays in use");
            Assert.True(MapTests.RunUntil(() => Texts("WorkshopSlotsScroll", "mm-card-text").Contains("3 battles or 1s left")));
            Expect("WorkshopSlotsLabel", "0 / 2 bays in use");
            Assert.Empty(Texts("WorkshopSlotsScroll", "mm-card-subtitle"));
        }
    }
}
