/*
 * Checks the shop screen: its category sections, prices, limits, purchases with their receipts,
 * and refusal labels. Backend settings that shape each case are set before Open signs in, so the
 * account starts with them.
 */
using System.Linq;
using HexaWars.Player;
using UnityEngine.UIElements;
using Xunit;

namespace HexaWars.Tests
{
    // The shop (ShopScreenController) on the stand-in's catalog.
    public class GarageShopTests : GarageTestBase
    {
        [Fact]
        public void Sections_GroupTheItemsByCategory_WithPricesAndLimits()
        {
            Open("ShopButton", "ShopGarageLabel");
            Assert.Equal("Hangar 10 / 12 (max 20) · Workshop 0 / 2 bays (max 4)", Text("ShopGarageLabel"));
            Assert.Equal("1 000 cr", Text("ShopCreditsLabel"));
            // Each section is rendered as its title followed by its card titles, in screen order.
            Assert.Equal(new[] { "UNITS: Scout, Tank, Artillery, Engineer, Rocket Launcher, Infantry Squad, Supply crate", "GARAGE: Hangar extension",
                "WORKSHOP: Workshop bay", "REPAIR: Field patch", "CREDITS: Welcome bonus" },
                GameConsole.Find("ShopItemsScroll").Query(className: "mm-shop-section").ToList().Select(section => section.Q<Label>(className: "mm-shop-section-title").text
                    + ": " + string.Join(", ", section.Query<Label>(className: "mm-card-title").ToList().Select(title => title.text))));
            // Index 6 is the seventh card, the supply crate, described as a random unit of six
            // types.
            Assert.Equal("Random unit, 6 types", Texts("ShopItemsScroll", "mm-card-subtitle")[6]);
            // Eleven prices for the eleven items across all sections; the last item costs nothing.
            Assert.Equal(new[] { "150 cr", "400 cr", "350 cr", "250 cr", "450 cr", "120 cr", "200 cr", "300 cr", "500 cr", "60 cr", "Free" }, Texts("ShopItemsScroll", "mm-price"));
            // Only two items show a per-player purchase limit.
            Assert.Equal(new[] { "Limit 0 / 3 per player", "Limit 0 / 1 per player" }, Texts("ShopItemsScroll", "mm-card-text--dim"));
            Assert.Equal(Enumerable.Repeat("Buy", 11), Texts("ShopItemsScroll", "mm-btn"));
        }

        [Fact]
        public void Buy_TakesTheCredits_AndShowsTheReceipt()
        {
            Open("ShopButton", "ShopGarageLabel");
            // The first Buy is the Scout at 150 cr: 1 000 − 150 = 850. The new unit is numbered 11
            // after the ten owned ones, and the hangar shows 11 / 12.
            Do("click Buy");
            Expect("ShopStatusLabel", "Scout: «Scout 11» (Scout) is now in your hangar. Balance 850 cr.");
            Expect("ShopCreditsLabel", "850 cr");
            Assert.Equal("Hangar 11 / 12 (max 20) · Workshop 0 / 2 bays (max 4)", Text("ShopGarageLabel"));

            // The repair item needs a target chosen in its dropdown. Buy#10 is the tenth button,
            // the Field patch: Artillery 03 goes from 55 to 95 durability, and 850 − 60 = 790.
            Do("choose .mm-target-dropdown Artillery 03 (Artillery) · 55/100");
            Do("click Buy#10");
            Expect("ShopStatusLabel", "Unit restored to 95 durability. Balance 790 cr.");
            Expect("ShopCreditsLabel", "790 cr");
        }

        [Fact]
        public void Refusals_NotEnoughCredits_SoldOut_HangarFull_HangarAtMax_WorkshopAtMax_NothingToRepair()
        {
            // Two undamaged units fill a hangar of two slots; both expansions are at their max from the start.
            Server.Backend.StartCredits = 0;
            // Start slots equal to the maximum of 2 make the hangar both full and at its max.
            // Repair slots capped at their start value make the workshop at max.
            Server.Backend.StartGarageSlots = Server.Backend.GarageSlotsMax = 2;
            Server.Backend.RepairSlotsMax = Server.Backend.StartRepairSlots;
            Open("ShopButton", "ShopGarageLabel");
            // With 0 credits, each of the ten paid items reads Not enough credits; only the free
            // bonus shows Buy.
            Assert.Equal(Enumerable.Repeat("Not enough credits", 10).Append("Buy"), Texts("ShopItemsScroll", "mm-btn"));

            // The only enabled Buy is the free bonus, which tops the wallet up to 500 cr.
            Do("click Buy");
            Expect("ShopStatusLabel", "Wallet topped up to 500 cr.");
            Expect("ShopCreditsLabel", "500 cr");
            // With credits available, each button now shows its own reason. The seven unit items
            // need a free hangar slot, the units are undamaged so repair has nothing to do, and
            // the bonus is sold out once taken.
            Assert.Equal(Enumerable.Repeat("Hangar full", 7).Concat(new[] { "Hangar at max", "Workshop at max", "Nothing to repair", "Sold out" }),
                Texts("ShopItemsScroll", "mm-btn"));
            // A disabled button is not clicked; the console returns a refusal text instead of an
            // empty string.
            Assert.Equal("click: 'Sold out' is disabled", Refusal("click Sold out"));
        }
    }
}
