/*
 * Runs the hangar panel inside a UI Toolkit tree. Initialize finds the panel and its widgets by
 * name and wires the buttons. Show makes the panel visible and starts LoadAsync, which fetches the
 * inventory through MyNakamaManager while the unit catalog is ensured, then calls Render. Render
 * rebuilds the whole list of cards from the cached inventory. Card actions change a field and call
 * Render again instead of patching elements. showToken drops loads that a newer Show or refresh
 * has overtaken, and busy disables card buttons while a rename request is pending. Initialize must
 * run before Show; without HangarPanel, Show does nothing.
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
    /// Ангар штаба: карточки юнитов с параметрами и статистикой боёв, переименование позывного.
    /// </summary>
    public class HangarScreenController
    {
        private VisualElement panel;
        private Label garageLabel;
        private Label creditsLabel;
        private Label summaryLabel;
        private Label statusLabel;
        private Toggle damagedOnlyToggle;
        private ScrollView unitsScroll;
        /// <summary>
        /// Last successfully loaded inventory. Render reads it, and RenameAsync edits unit names in
        /// it in place. A failed load leaves the previous value untouched.
        /// </summary>
        private InventoryResponse inventory;
        /// <summary>
        /// True only while RenameAsync awaits the server. Cards built during that time get disabled
        /// buttons, and a second rename returns early.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Incremented by every Show and refresh. Each load captures its value and discards its own
        /// result if the counter has moved on by the time the awaits finish.
        /// </summary>
        private int showToken;
        /// <summary>
        /// Id of the unit whose card shows the rename row; empty means no row is open. It is
        /// cleared by Show and by a successful rename.
        /// </summary>
        private string renamingUnitId = "";

        public event System.Action BackRequested;
        /// <summary>
        /// Carries the global_unit_id of the unit whose "To workshop" button was pressed.
        /// </summary>
        public event System.Action<string> WorkshopRequested;

        public bool IsVisible { get; private set; }

        /// <summary>
        /// Must be called before Show. If HangarPanel is absent, every other field stays null and
        /// the screen stays inert. Missing child widgets are tolerated because each later use
        /// checks for null.
        /// </summary>
        public void Initialize(VisualElement root)
        {
            panel = root.Q<VisualElement>("HangarPanel");
            if (panel == null)
            {
                Debug.LogError("[Hangar] в разметке нет HangarPanel — ангар не работает. Проверьте LobbyMenuRoot.uxml: шаблон Hangar.uxml должен быть в корне.");
                return;
            }
            garageLabel = panel.Q<Label>("HangarGarageLabel");
            creditsLabel = panel.Q<Label>("HangarCreditsLabel");
            summaryLabel = panel.Q<Label>("HangarSummaryLabel");
            statusLabel = panel.Q<Label>("HangarStatusLabel");
            damagedOnlyToggle = panel.Q<Toggle>("HangarDamagedOnlyToggle");
            unitsScroll = panel.Q<ScrollView>("HangarUnitsScroll");

            var backButton = panel.Q<Button>("HangarBackButton");
            var refreshButton = panel.Q<Button>("HangarRefreshButton");
            if (backButton != null)
                backButton.clicked += () => BackRequested?.Invoke();
            if (refreshButton != null)
                refreshButton.clicked += () => LoadAsync(++showToken);
            if (damagedOnlyToggle != null)
                damagedOnlyToggle.RegisterValueChangedCallback(_ => Render());
        }

        public void Show()
        {
            if (panel == null)
                return;
            IsVisible = true;
            panel.style.display = DisplayStyle.Flex;
            // Reopening the hangar starts with no rename row open.
            renamingUnitId = "";
            LoadAsync(++showToken);
        }

        public void Hide()
        {
            IsVisible = false;
            if (panel != null)
                panel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// The inventory request is started before the catalog await so that both run concurrently.
        /// The inventory task is awaited only after the catalog is ready.
        /// </summary>
        private async Task LoadAsync(int token)
        {
            MenuScreenKit.SetStatus(statusLabel, "Loading hangar...", false);
            try
            {
                // Каталог ставит отсутствующие юниты вдогонку, если манифест аддрессаблов
                // отдали от более древней вершины истории бандлов, чем сервер.
                var inventoryTask = MyNakamaManager.Instance.GetInventoryAsync();
                await MenuScreenKit.EnsureUnitCatalogAsync();
                var response = await inventoryTask;
                // Example: Show issues token 1, and a refresh then issues token 2. When load 1
                // finishes, showToken is 2, so load 1 returns without touching inventory or
                // redrawing.
                if (token != showToken)
                    return;
                inventory = response;
                MenuScreenKit.SetStatus(statusLabel, "", false);
            }
            catch (Exception ex)
            {
                // A failure from a superseded load is ignored, so it cannot overwrite the status
                // of the newer load.
                if (token != showToken)
                    return;
                Debug.LogError(ex);
                MenuScreenKit.SetStatus(statusLabel, ex.Message, true);
            }
            // After a failure this redraws with the previous inventory, or with blank labels if
            // nothing has loaded yet.
            Render();
        }

        private void Render()
        {
            if (unitsScroll == null)
                return;
            unitsScroll.Clear();

            // Before the first successful load, the header labels are blanked and the list stays
            // empty, without the empty-hangar message.
            if (inventory == null)
            {
                if (garageLabel != null) garageLabel.text = "";
                if (creditsLabel != null) creditsLabel.text = "";
                if (summaryLabel != null) summaryLabel.text = "";
                return;
            }

            if (garageLabel != null)
                garageLabel.text = $"{inventory.units_count} / {inventory.garage_slots} slots";
            if (creditsLabel != null)
                creditsLabel.text = MenuScreenKit.Credits(inventory.credits);

            // A copy, so sorting here does not reorder inventory.units. A null unit array counts
            // as no units.
            var units = new List<InventoryUnit>(inventory.units ?? new InventoryUnit[0]);
            int worn = 0, broken = 0, repairing = 0;
            // Each unit falls into at most one bucket, checked in the order repair, then not
            // ready, then worn. A unit that is not ready is therefore never also counted as worn.
            foreach (var unit in units)
            {
                if (unit.in_repair)
                    repairing++;
                else if (!unit.ready)
                    broken++;
                else if (MenuScreenKit.IsWorn(unit))
                    worn++;
            }
            if (summaryLabel != null)
            {
                // Example: 5 units with 1 not ready, 2 worn and none repairing give "5 units · 1
                // worn out · 2 worn".
                string summary = $"{units.Count} units";
                if (broken > 0)
                    summary += $" · {broken} worn out";
                if (worn > 0)
                    summary += $" · {worn} worn";
                if (repairing > 0)
                    summary += $" · {repairing} in workshop ({inventory.repair_slots_used} / {inventory.repair_slots} bays)";
                if (broken == 0 && worn == 0 && repairing == 0)
                    summary += " · all in fighting shape";
                summaryLabel.text = summary;
            }

            bool damagedOnly = damagedOnlyToggle != null && damagedOnlyToggle.value;
            // Сначала разобранные, потом чинящиеся, потом изношенные, потом годные к бою.
            units.Sort((a, b) =>
            {
                // Ties in rank are ordered by unit_type, then by name using ordinal comparison, so
                // the order is stable between renders.
                int rankA = Rank(a);
                int rankB = Rank(b);
                if (rankA != rankB)
                    return rankA.CompareTo(rankB);
                if (a.unit_type != b.unit_type)
                    return a.unit_type.CompareTo(b.unit_type);
                return String.Compare(a.name, b.name, StringComparison.Ordinal);
            });

            int shown = 0;
            foreach (var unit in units)
            {
                // With the filter on, only units that IsWorn reports or that are in repair remain.
                if (damagedOnly && !MenuScreenKit.IsWorn(unit) && !unit.in_repair)
                    continue;
                unitsScroll.Add(BuildCard(unit));
                shown++;
            }

            // Empty-slot cards appear only without the filter. Example: 6 garage slots and 4 units
            // give 2 empty cards. If the count exceeds the slots, free is negative and the loop
            // adds nothing.
            if (!damagedOnly)
            {
                int free = inventory.garage_slots - units.Count;
                for (int i = 0; i < free; i++)
                {
                    unitsScroll.Add(BuildEmptySlotCard());
                    shown++;
                }
            }

            // With zero units, the shop hint is shown. Otherwise the filter has hidden every unit.
            if (shown == 0)
            {
                var empty = new Label(units.Count == 0
                    ? "The hangar is empty. Visit the shop to get your first units."
                    : "No worn units.");
                empty.AddToClassList("mm-empty");
                unitsScroll.Add(empty);
            }
        }

        /// <summary>
        /// Sort key using the same priority as the summary buckets: in repair is checked first, so
        /// a unit in repair ranks 1 even if it is not ready.
        /// </summary>
        private static int Rank(InventoryUnit unit)
        {
            if (unit.in_repair) return 1;
            if (!unit.ready) return 0;
            if (MenuScreenKit.IsWorn(unit)) return 2;
            return 3;
        }

        private VisualElement BuildCard(InventoryUnit unit)
        {
            bool worn = MenuScreenKit.IsWorn(unit);
            var card = new VisualElement();
            card.AddToClassList("mm-card");
            // The style class and the state text below follow the same priority: not ready and not
            // repairing, then in repair, then worn.
            if (!unit.ready && !unit.in_repair)
                card.AddToClassList("mm-card--broken");
            else if (unit.in_repair)
                card.AddToClassList("mm-slot--repairing");
            else if (worn)
                card.AddToClassList("mm-card--worn");

            string state = "";
            if (unit.in_repair)
                state = "in workshop";
            else if (!unit.ready)
                state = "worn out";
            else if (worn)
                state = "worn";

            string title = MenuScreenKit.JoinParts(unit.name, state);
            card.Add(MenuScreenKit.CardHead(unit.unit_type, UnitSelectCatalog.TypeName(unit.unit_type), title, MenuScreenKit.Stars(unit.stars)));

            // Шкала прочности юнита.
            card.Add(MenuScreenKit.DurabilityBar(unit.durability, inventory.min_durability, unit.max_durability));

            if (unit.in_repair)
            {
                var repairLine = new Label($"Bay {unit.repair_bay}: {MenuScreenKit.RepairWait(unit, unit.repair_seconds_left)}. Rush for {MenuScreenKit.Credits(unit.rush_cost)} in the workshop.");
                repairLine.AddToClassList("mm-card-text");
                card.Add(repairLine);
            }
            else if (!unit.ready)
            {
                var broken = new Label("Worn out: cannot go to battle. Send it to the workshop.");
                broken.AddToClassList("mm-card-text");
                broken.AddToClassList("mm-status--error");
                card.Add(broken);
            }

            string attributes = MenuScreenKit.TypeAttributes(unit.unit_type);
            if (!string.IsNullOrEmpty(attributes))
            {
                var attrs = new Label(attributes);
                attrs.AddToClassList("mm-card-text");
                attrs.AddToClassList("mm-card-text--dim");
                card.Add(attrs);
            }

            // Боевая статистика: бои, фраги, урон, лечение, потери, ремонты.
            var career = new Label(CareerLine(unit));
            career.AddToClassList("mm-card-text");
            career.AddToClassList("mm-card-text--dim");
            card.Add(career);

            var actions = new VisualElement();
            actions.AddToClassList("mm-card-actions");
            // Copied into a local so that each card's click handlers keep their own unit's id.
            string unitId = unit.global_unit_id;
            var renameButton = new Button();
            renameButton.AddToClassList("mm-btn");
            renameButton.AddToClassList("mm-btn--ghost");
            renameButton.AddToClassList("mm-btn--small");
            renameButton.text = "Rename";
            renameButton.SetEnabled(!busy);
            renameButton.clicked += () =>
            {
                // Clicking Rename on the unit already being renamed closes its row. Clicking it on
                // another unit moves the single row there. Either way the full list is rebuilt.
                renamingUnitId = renamingUnitId == unitId ? "" : unitId;
                Render();
            };
            actions.Add(renameButton);

            // The workshop button is offered only for worn units that are not already in repair.
            if (worn && !unit.in_repair)
            {
                var repairButton = new Button();
                repairButton.AddToClassList("mm-btn");
                repairButton.AddToClassList("mm-btn--primary");
                repairButton.AddToClassList("mm-btn--small");
                repairButton.text = "To workshop";
                repairButton.SetEnabled(!busy);
                repairButton.clicked += () => WorkshopRequested?.Invoke(unitId);
                actions.Add(repairButton);
            }
            card.Add(actions);

            if (renamingUnitId == unit.global_unit_id)
                card.Add(BuildRenameRow(unit));
            return card;
        }

        private static VisualElement BuildEmptySlotCard()
        {
            var card = new VisualElement();
            card.AddToClassList("mm-card");
            card.AddToClassList("mm-slot--empty");
            card.Add(MenuScreenKit.CardHead(-1, "Empty slot", "Buy a unit in the shop to fill it", ""));
            return card;
        }

        /// <summary>
        /// The field is prefilled with the current name and capped at 24 characters, the same limit
        /// RenameAsync checks. The Save button and Enter (main or keypad) both pass the field's
        /// current text to RenameAsync without awaiting it.
        /// </summary>
        private VisualElement BuildRenameRow(InventoryUnit unit)
        {
            var row = new VisualElement();
            row.AddToClassList("mm-rename-row");

            var field = new TextField();
            field.AddToClassList("mm-rename-field");
            field.value = unit.name ?? "";
            field.maxLength = 24;

            var saveButton = new Button();
            saveButton.AddToClassList("mm-btn");
            saveButton.AddToClassList("mm-btn--primary");
            saveButton.AddToClassList("mm-btn--small");
            saveButton.text = "Save";
            saveButton.SetEnabled(!busy);
            string unitId = unit.global_unit_id;
            saveButton.clicked += () => RenameAsync(unitId, field.value);
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                    RenameAsync(unitId, field.value);
            });

            row.Add(field);
            row.Add(saveButton);
            return row;
        }

        /// <summary>
        /// Example: 3 battles, 2 kills, 150 damage, 0 healed, 1 death and 2 repairs give "Battles 3
        /// · Kills 2 · Damage 150 · Lost 1 · Repairs 2". Healed appears only when above zero, and
        /// repairs are appended even with no battles.
        /// </summary>
        private static string CareerLine(InventoryUnit unit)
        {
            string line;
            if (unit.battles == 0)
            {
                line = "No battles yet";
            }
            else
            {
                line = $"Battles {unit.battles} · Kills {unit.kills} · Damage {unit.damage_dealt}";
                if (unit.damage_healed > 0)
                    line += $" · Healed {unit.damage_healed}";
                line += $" · Lost {unit.deaths}";
            }
            if (unit.repairs > 0)
                line += $" · Repairs {unit.repairs}";
            return line;
        }

        /// <summary>
        /// Length is checked after trimming, so "   " is rejected. busy is set and the list is
        /// redrawn before the request so every card button is disabled meanwhile.
        /// </summary>
        private async Task RenameAsync(string globalUnitId, string newName)
        {
            if (busy || inventory == null)
                return;
            newName = (newName ?? "").Trim();
            if (newName.Length == 0 || newName.Length > 24)
            {
                MenuScreenKit.SetStatus(statusLabel, "Callsign must be 1 to 24 characters.", true);
                return;
            }
            busy = true;
            Render();
            try
            {
                var response = await MyNakamaManager.Instance.RenameUnitAsync(globalUnitId, newName);
                // Matches on the id returned by the server and copies the returned name into the
                // cached inventory, so no reload is needed.
                foreach (var unit in inventory.units)
                {
                    if (unit.global_unit_id == response.global_unit_id)
                        unit.name = response.name;
                }
                // Only a success closes the rename row. After a failure the row stays open with
                // the typed text for another try.
                renamingUnitId = "";
                MenuScreenKit.SetStatus(statusLabel, "Callsign saved: " + response.name, false);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
                MenuScreenKit.SetStatus(statusLabel, ex.Message, true);
            }
            finally
            {
                // Runs on success and on failure, re-enabling the buttons and redrawing with the
                // outcome.
                busy = false;
                Render();
            }
        }
    }
}
