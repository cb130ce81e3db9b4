/*
 * Runs the lobby's shop screen on a UI Toolkit panel. It fetches the item list and the player's
 * inventory through MyNakamaManager, draws the items as cards grouped by category, and sends
 * purchases to the server. Initialize must run first to bind the named elements; without
 * ShopPanel, Show does nothing. Show, the refresh button and each finished purchase start a load
 * stamped with a fresh showToken, and a load whose token is no longer current drops its result.
 * The busy flag disables Buy buttons while a purchase is in flight, and repairTargets keeps each
 * repair item's chosen unit across re-renders.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// The shop: account-wide upgrades and one-shot purchases for credits.
    ///
    /// Buying is done by the server; the header counters are refreshed after
    /// every purchase. Each purchase carries a request id the client
    /// generates.
    /// </summary>
    public class ShopScreenController
    {
        private VisualElement panel;
        private Label garageLabel;
        private Label creditsLabel;
        private Label statusLabel;
        private ScrollView itemsScroll;

        /// <summary>
        /// Last shop listing that loaded. It is null after a failed load, which Render shows as an
        /// empty screen with blank headers.
        /// </summary>
        private ShopListResponse shop;
        /// <summary>
        /// Can be null while shop is set, when only the inventory request failed.
        /// </summary>
        private InventoryResponse inventory;
        // One damaged unit per repair item, picked with its dropdown.
        private readonly Dictionary<string, string> repairTargets = new Dictionary<string, string>();

        /// <summary>
        /// True while BuyAsync waits on the server. Cards built during that time get disabled Buy
        /// buttons.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Incremented by every load. Each load compares its own value with this field to learn
        /// whether a newer load has started.
        /// </summary>
        private int showToken;

        public bool IsVisible { get; private set; }

        /// <summary>The player wants back to the lobby.</summary>
        public event Action BackRequested;

        public void Initialize(VisualElement root)
        {
            panel = root.Q("ShopPanel");
            if (panel == null)
            {
                // Без панели контроллер молча мертв: Show() не работает,
                // а в UI магазин просто не появляется.
                Debug.LogError("[Shop] в разметке нет ShopPanel — магазин не работает. " +
                               "Проверьте LobbyMenuRoot.uxml: шаблон Shop.uxml должен быть в корне.");
                return;
            }

            garageLabel   = panel.Q<Label>("ShopGarageLabel");
            creditsLabel  = panel.Q<Label>("ShopCreditsLabel");
            statusLabel   = panel.Q<Label>("ShopStatusLabel");
            itemsScroll   = panel.Q<ScrollView>("ShopItemsScroll");

            Button backButton    = panel.Q<Button>("ShopBackButton");
            Button refreshButton = panel.Q<Button>("ShopRefreshButton");

            // The null checks let a layout without these buttons still work.
            if (backButton != null)
                backButton.clicked += () => BackRequested?.Invoke();
            if (refreshButton != null)
                refreshButton.clicked += () => LoadAsync(++showToken);
        }

        public void Show()
        {
            if (panel == null)
                return;

            IsVisible = true;
            panel.style.display = DisplayStyle.Flex;
            LoadAsync(++showToken);
        }

        public void Hide()
        {
            // Hiding does not change showToken, so a load already in flight still renders into the
            // hidden panel.
            IsVisible = false;
            if (panel != null)
                panel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// keepStatus leaves the status line untouched, so the receipt
        /// message BuyAsync has written stays visible after the reload.
        /// </summary>
        private async Task LoadAsync(int token, bool keepStatus = false)
        {
            if (!keepStatus)
                MenuScreenKit.SetStatus(statusLabel, "Loading shop...", false);

            try
            {
                // Both requests are started together.
                Task<ShopListResponse> shopTask = MyNakamaManager.Instance.ListShopItemsAsync();
                Task<InventoryResponse> inventoryTask = MyNakamaManager.Instance.GetInventoryAsync();

                // The two results are awaited separately. An inventory failure is tolerated here,
                // while a shop failure falls through to the outer catch.
                ShopListResponse shopResponse = await shopTask;
                InventoryResponse inventoryResponse = null;
                try
                {
                    inventoryResponse = await inventoryTask;
                }
                catch (Exception inventoryError)
                {
                    // The unit pickers just render as unavailable.
                    Debug.LogWarning("[Shop] get_inventory: " + inventoryError.Message);
                }

                // A stale response is dropped without rendering. For example, load 3 returning
                // after a refresh has made showToken 4 leaves the screen to load 4.
                if (token != showToken)
                    return;

                shop = shopResponse;
                inventory = inventoryResponse;
                if (!keepStatus)
                    MenuScreenKit.SetStatus(statusLabel, "", false);
            }
            catch (Exception e)
            {
                // A stale failure is ignored too, so it cannot blank a screen that a newer load
                // has filled.
                if (token != showToken)
                    return;

                Debug.LogError(e);
                shop = null;
                MenuScreenKit.SetStatus(statusLabel, e.Message, true);
            }

            // Reached after a success or a current failure. In the failure case Render draws the
            // empty state.
            Render();
        }

        private void Render()
        {
            if (itemsScroll == null)
                return;

            // Every render starts from an empty list, and cards are rebuilt from shop and
            // inventory rather than patched.
            itemsScroll.Clear();

            if (shop == null)
            {
                if (garageLabel != null)
                    garageLabel.text = "";
                if (creditsLabel != null)
                    creditsLabel.text = "";
                return;
            }

            // For example, 3 units in 5 of 8 slots and 1 of 2 bays of 4 reads: Hangar 3 / 5 (max
            // 8) · Workshop 1 / 2 bays (max 4).
            if (garageLabel != null)
                garageLabel.text =
                    "Hangar " + shop.units_count + " / " + shop.garage_slots +
                        " (max " + shop.garage_slots_max + ")" +
                    " · Workshop " + shop.repair_slots_used + " / " + shop.repair_slots +
                        " bays (max " + shop.repair_slots_max + ")";
            if (creditsLabel != null)
                creditsLabel.text = MenuScreenKit.Credits(shop.credits);

            if (shop.items == null || shop.items.Length == 0)
            {
                Label empty = new Label("Nothing is on sale right now.");
                empty.AddToClassList("mm-empty");
                itemsScroll.Add(empty);
                return;
            }

            // Group by category, keeping the server's order within each group.
            List<string> categoryOrder = new List<string>();
            // categoryOrder records each category's first appearance. Items tagged unit, repair,
            // unit and an empty category give the sections UNITS (two cards), REPAIR and MISC.
            Dictionary<string, List<ShopItem>> byCategory = new Dictionary<string, List<ShopItem>>();
            foreach (ShopItem item in shop.items)
            {
                string category = string.IsNullOrEmpty(item.category) ? "misc" : item.category;
                if (!byCategory.TryGetValue(category, out List<ShopItem> group))
                {
                    group = new List<ShopItem>();
                    byCategory[category] = group;
                    categoryOrder.Add(category);
                }
                group.Add(item);
            }

            foreach (string category in categoryOrder)
            {
                VisualElement section = new VisualElement();
                section.AddToClassList("mm-shop-section");

                Label title = new Label(CategoryTitle(category));
                title.AddToClassList("mm-shop-section-title");
                section.Add(title);

                VisualElement row = new VisualElement();
                row.AddToClassList("mm-shop-items");
                foreach (ShopItem item in byCategory[category])
                    row.Add(BuildCard(item));
                section.Add(row);

                itemsScroll.Add(section);
            }
        }

        /// <summary>
        /// Known keys get fixed titles, and any other category is upper-cased, so misc becomes
        /// MISC.
        /// </summary>
        private static string CategoryTitle(string category)
        {
            switch (category)
            {
                case "unit": return "UNITS";
                case "garage": return "GARAGE";
                case "workshop": return "WORKSHOP";
                case "repair": return "REPAIR";
                case "credits": return "CREDITS";
                default: return category.ToUpperInvariant();
            }
        }

        private VisualElement BuildCard(ShopItem item)
        {
            VisualElement card = new VisualElement();
            card.AddToClassList("mm-card");

            // Only grant_unit items show a unit portrait; every other script passes 0.
            int portraitUnitType = item.script == "grant_unit" ? item.@params.unit_type : 0;
            card.Add(MenuScreenKit.CardHead(portraitUnitType, item.title, DetailLine(item), ""));

            if (!string.IsNullOrEmpty(item.description))
            {
                Label description = new Label(item.description);
                description.AddToClassList("mm-card-text");
                card.Add(description);
            }

            // With max_per_player 0 or below, the limit line is omitted.
            if (item.max_per_player > 0)
            {
                Label limit = new Label(
                    "Limit " + item.bought + " / " + item.max_per_player + " per player");
                limit.AddToClassList("mm-card-text");
                limit.AddToClassList("mm-card-text--dim");
                card.Add(limit);
            }

            // The dropdown is built before the Buy button because WhyCannotBuy reads whether it is
            // enabled.
            DropdownField targetDropdown = null;
            if (item.script == "repair_unit")
                targetDropdown = BuildRepairTarget(item, card);

            VisualElement actions = new VisualElement();
            actions.AddToClassList("mm-card-actions");

            // A price of 0 is labelled Free. The unaffordable class only changes the price label's
            // styling.
            bool affordable = shop.credits >= item.price;
            Label price = new Label(item.price > 0 ? MenuScreenKit.Credits(item.price) : "Free");
            price.AddToClassList("mm-price");
            if (!affordable)
                price.AddToClassList("mm-price--unaffordable");
            actions.Add(price);

            Button buyButton = new Button();
            buyButton.AddToClassList("mm-btn");
            buyButton.AddToClassList("mm-btn--primary");
            buyButton.AddToClassList("mm-btn--small");
            // The button text also states why it is blocked, such as Sold out, and reads Buy only
            // when nothing blocks it. busy disables the button without changing its text.
            string whyNot = WhyCannotBuy(item, affordable, targetDropdown);
            buyButton.text = whyNot ?? "Buy";
            buyButton.SetEnabled(whyNot == null && !busy);
            // BuyAsync is not awaited, and its own busy check rejects a click that arrives while a
            // purchase is running.
            buyButton.clicked += () => BuyAsync(item);
            actions.Add(buyButton);

            card.Add(actions);
            return card;
        }

        /// <summary>What the purchase would actually produce, in one line.</summary>
        private string DetailLine(ShopItem item)
        {
            // Unknown scripts fall back to the raw script name.
            ShopItemParams p = item.@params;
            switch (item.script)
            {
                case "grant_unit":
                    // A fixed unit_type takes precedence over the pool. With type 0 and a pool of
                    // 3, the line reads Random unit, 3 types.
                    if (p.unit_type > 0)
                        return UnitSelectCatalog.TypeName(p.unit_type);
                    if (p.unit_type_pool != null && p.unit_type_pool.Length > 0)
                        return "Random unit, " + p.unit_type_pool.Length + " types";
                    return "Random unit";
                case "expand_garage":
                    return "+" + p.slots + " hangar slots";
                case "expand_workshop":
                    return "+" + p.slots + " workshop bay(s)";
                case "repair_unit":
                    return "Field patch: +" + p.durability +
                        " durability, up to the unit's own limit";
                case "grant_credits":
                    return "+" + MenuScreenKit.Credits(p.amount);
                default:
                    return item.script;
            }
        }

        /// <summary>Dropdown listing the damaged units, most worn first.</summary>
        private DropdownField BuildRepairTarget(ShopItem item, VisualElement card)
        {
            List<InventoryUnit> damaged = DamagedUnits();
            DropdownField dropdown = new DropdownField();
            dropdown.AddToClassList("mm-target-dropdown");

            // With no candidates, a disabled placeholder is shown, which makes WhyCannotBuy report
            // Nothing to repair. The placeholder text distinguishes a failed inventory load from a
            // hangar with nothing worn.
            if (damaged.Count == 0)
            {
                dropdown.choices = new List<string> {
                    inventory == null ? "Hangar unavailable" : "No damaged units"
                };
                dropdown.index = 0;
                dropdown.SetEnabled(false);
                card.Add(dropdown);
                return dropdown;
            }

            List<string> choices = new List<string>();
            List<string> ids = new List<string>();
            foreach (InventoryUnit unit in damaged)
            {
                choices.Add(MenuScreenKit.CallSign(unit) + " (" +
                    UnitSelectCatalog.TypeName(unit.unit_type) + ") · " +
                    unit.durability + "/" + unit.max_durability);
                // ids runs parallel to choices, so a dropdown index maps straight to a
                // global_unit_id.
                ids.Add(unit.global_unit_id);
            }
            dropdown.choices = choices;

            // Restores the earlier pick by id after a re-render. If that unit has left the list,
            // for example by going into repair, IndexOf gives -1 and the most worn unit is
            // selected.
            int keep = repairTargets.TryGetValue(item.sku, out string chosen)
                ? ids.IndexOf(chosen) : -1;
            dropdown.index = keep >= 0 ? keep : 0;
            // Stored at once so BuyAsync finds a target even if the player never opens the
            // dropdown.
            repairTargets[item.sku] = ids[dropdown.index];

            dropdown.RegisterValueChangedCallback(_ =>
            {
                // The bounds check keeps an index outside the list from being written into
                // repairTargets.
                if (dropdown.index >= 0 && dropdown.index < ids.Count)
                    repairTargets[item.sku] = ids[dropdown.index];
            });
            card.Add(dropdown);
            return dropdown;
        }

        /// <summary>Owned units that can still be patched — worn and not in repair.</summary>
        private List<InventoryUnit> DamagedUnits()
        {
            List<InventoryUnit> list = new List<InventoryUnit>();
            if (inventory == null || inventory.units == null)
                return list;

            foreach (InventoryUnit unit in inventory.units)
            {
                // Only units that MenuScreenKit.IsWorn accepts and that are not in repair qualify.
                if (MenuScreenKit.IsWorn(unit) && !unit.in_repair)
                    list.Add(unit);
            }
            // Ascending durability puts the most worn first, for example 20, 55, 80.
            list.Sort((a, b) => a.durability.CompareTo(b.durability));
            return list;
        }

        private string WhyCannotBuy(ShopItem item, bool affordable,
            DropdownField targetDropdown)
        {
            // The checks run in a fixed order and the first match is returned, so an item that is
            // sold out and also unaffordable shows Sold out.
            if (item.sold_out)
                return "Sold out";
            if (!affordable)
                return "Not enough credits";
            // The hangar is full once units fill every slot, for example 5 units in 5 slots.
            if (item.script == "grant_unit" && shop.units_count >= shop.garage_slots)
                return "Hangar full";
            if (item.script == "expand_garage" &&
                shop.garage_slots >= shop.garage_slots_max)
                return "Hangar at max";
            if (item.script == "expand_workshop" &&
                shop.repair_slots >= shop.repair_slots_max)
                return "Workshop at max";
            if (item.script == "repair_unit" &&
                (targetDropdown == null || !targetDropdown.enabledSelf))
                return "Nothing to repair";
            return null;
        }

        private async Task BuyAsync(ShopItem item)
        {
            // This guard also stops a purchase started from a card drawn before busy was set.
            if (busy || shop == null)
                return;

            string target = "";
            // A repair needs the unit chosen in BuildRepairTarget; other scripts send an empty
            // target.
            if (item.script == "repair_unit" &&
                !repairTargets.TryGetValue(item.sku, out target))
            {
                MenuScreenKit.SetStatus(statusLabel, "Choose a unit to repair first.", true);
                return;
            }

            busy = true;
            // Re-rendered right away so every Buy button is drawn disabled while the request runs.
            Render();
            MenuScreenKit.SetStatus(statusLabel, "Buying " + item.title + "...", false);

            // A fresh id for each click, formatted as 32 hex digits without hyphens. ReceiptText
            // treats receipt.repeated as a purchase the server had already applied.
            string requestId = Guid.NewGuid().ToString("N");

            try
            {
                BuyShopItemResponse receipt = await MyNakamaManager.Instance
                    .BuyShopItemAsync(item.sku, target, requestId);
                MenuScreenKit.SetStatus(statusLabel, ReceiptText(item, receipt), false);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                MenuScreenKit.SetStatus(statusLabel, e.Message, true);
            }
            finally
            {
                // Cleared in finally so a failed purchase does not leave the buttons locked. They
                // come back enabled once the reload below renders.
                busy = false;
            }

            // Reloads with a new token, and keepStatus leaves the receipt or error text in place.
            await LoadAsync(++showToken, keepStatus: true);
        }

        private static string ReceiptText(ShopItem item, BuyShopItemResponse receipt)
        {
            // A repeated request produces, for example, "Already purchased, not charged again.
            // Hangar expanded to 6 slots. Balance ...".
            string prefix = receipt.repeated
                ? "Already purchased, not charged again. " : "";
            string balance = " Balance " + MenuScreenKit.Credits(receipt.credits) + ".";
            // A missing result is replaced with an empty one, so the messages read default field
            // values instead of failing.
            PurchaseResult result = receipt.result ?? new PurchaseResult();

            switch (item.script)
            {
                case "grant_unit":
                    return prefix + item.title + ": «" + result.name + "» (" +
                        UnitSelectCatalog.TypeName(result.unit_type) +
                        ") is now in your hangar." + balance;
                case "expand_garage":
                    return prefix + "Hangar expanded to " + result.garage_slots +
                        " slots." + balance;
                case "expand_workshop":
                    return prefix + "Workshop expanded to " + result.repair_slots +
                        " bays." + balance;
                case "repair_unit":
                    return prefix + "Unit restored to " + result.durability +
                        " durability." + balance;
                // The credit top-up reports the new wallet total and leaves out the separate
                // balance suffix.
                case "grant_credits":
                    return prefix + "Wallet topped up to " +
                        MenuScreenKit.Credits(result.credits) + ".";
                default:
                    return prefix + "Purchased " + item.title + "." + balance;
            }
        }
    }
}
