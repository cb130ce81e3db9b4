/*
 * Drives the workshop screen: it fetches the inventory, draws one card per busy or free repair
 * bay, and sends the player's place, cancel and rush actions to the server. Show resets the picker
 * and cancel-confirmation flags, starts or resumes a one-second ticker, and calls LoadAsync.
 * LoadAsync fetches the inventory while the unit catalog loads, stamps the fetch time in Apply,
 * then rebuilds every card in Render. Buttons either flip local flags and re-render, or start one
 * of three server actions. Each action sets busy, re-renders to disable buttons, awaits the
 * server, then reloads under a new showToken. Initialize must run before Show, or the screen stays
 * inert.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    // Workshop screen: the hangar's unit-repair bays plus manual bay management.
    // A worn unit is placed into a free bay by hand (the picker lists the lowest-durability
    // worn units first); a busy bay can be cancelled or rushed for credits.
    //
    // State with server-reported deadlines lives in InventoryResponse (fetched once per
    // open); waits count down locally between fetches by computing
    // remaining = server_seconds_left - (now - inventoryReceivedAt). The ticker only
    // re-fetches once a wait has actually hit zero (so the server finishes the job),
    // never while an action is in flight. The refresh button re-fetches on demand.
    public class WorkshopScreenController
    {
        /// <summary>
        /// Raised only by the back button; the controller does not hide itself, so the subscriber
        /// decides which screen comes next.
        /// </summary>
        public event Action BackRequested;
        public event Action HangarRequested;

        /// <summary>
        /// Set by Show and Hide; Tick returns at once while this is false, so a tick that fires
        /// after Hide changes nothing.
        /// </summary>
        public bool IsVisible { get; private set; }

        /// <summary>
        /// Stays null when Initialize found no WorkshopPanel or never ran; Show then returns early,
        /// so no ticker starts and nothing loads.
        /// </summary>
        private VisualElement panel;
        private Label slotsLabel;
        private Label creditsLabel;
        private Label summaryLabel;
        private Label statusLabel;
        private ScrollView slotsScroll;

        /// <summary>
        /// Null before the first successful fetch and after a failed one; Render then blanks the
        /// labels, and all three actions refuse to run.
        /// </summary>
        private InventoryResponse inventory;
        /// <summary>
        /// Local Unix seconds when the current inventory arrived; SecondsLeft measures the age of
        /// the server's countdowns from this moment.
        /// </summary>
        private long inventoryReceivedAt;
        /// <summary>
        /// Whether the first free bay shows the dropdown instead of the Place unit button; cleared
        /// by Show, the picker's Cancel, and a successful send.
        /// </summary>
        private bool pickerOpen;
        /// <summary>
        /// Empty means nothing is chosen yet; BuildPicker looks this id up on every re-render so
        /// the selection survives rebuilds.
        /// </summary>
        private string pickerUnitId = "";
        // global_unit_id whose cancel is waiting for confirmation — cancelling throws away
        // the repair progress, so it always asks first.
        private string cancelConfirmUnitId = "";
        /// <summary>
        /// True while a server action is awaited; Render disables the action buttons, and Tick and
        /// the action methods return early. Cleared in finally before the follow-up reload.
        /// </summary>
        private bool busy;

        // Guards against a slow fetch started by an earlier action overwriting the result
        // of a later one: every LoadAsync picks the next token and only the newest may apply.
        private int showToken;
        /// <summary>
        /// Created on the first Show with a 1000 ms interval, paused by Hide and resumed by later
        /// Shows, so only one schedule ever exists.
        /// </summary>
        private IVisualElementScheduledItem ticker;
        // The ticker's re-fetch still in flight: the next tick waits for it instead of starting another.
        private bool tickFetchPending;

        // Busy bay views that the ticker updates; rebuilt by Render.
        private readonly List<LiveRepair> liveRepairs = new List<LiveRepair>();

        /// <summary>
        /// Links a unit from the last fetch to the widgets that show its countdown; the unit's
        /// repair_seconds_left is only valid as of inventoryReceivedAt.
        /// </summary>
        private class LiveRepair
        {
            public InventoryUnit unit;
            public Label waitLabel;
            public VisualElement fill;
        }

        /// <summary>
        /// Looks up the workshop elements by name. A missing label, scroll view or button is
        /// skipped by its own null check, and only a missing panel disables the screen.
        /// </summary>
        public void Initialize(VisualElement root)
        {
            panel = root.Q<VisualElement>("WorkshopPanel");
            if (panel == null)
            {
                Debug.LogError(
                    "[Workshop] в разметке нет WorkshopPanel — мастерская не работает. "
                    + "Проверьте LobbyMenuRoot.uxml: шаблон Workshop.uxml должен быть в корне.");
                return;
            }

            slotsLabel = panel.Q<Label>("WorkshopSlotsLabel");
            creditsLabel = panel.Q<Label>("WorkshopCreditsLabel");
            summaryLabel = panel.Q<Label>("WorkshopSummaryLabel");
            statusLabel = panel.Q<Label>("WorkshopStatusLabel");
            slotsScroll = panel.Q<ScrollView>("WorkshopSlotsScroll");

            Button backButton = panel.Q<Button>("WorkshopBackButton");
            Button hangarButton = panel.Q<Button>("WorkshopHangarButton");
            Button refreshButton = panel.Q<Button>("WorkshopRefreshButton");

            if (backButton != null)
                backButton.clicked += () => BackRequested?.Invoke();
            if (hangarButton != null)
                hangarButton.clicked += () => HangarRequested?.Invoke();
            if (refreshButton != null)
                refreshButton.clicked += () => LoadAsync(++showToken);
        }

        /// <summary>
        /// placeUnitId is passed to LoadAsync, which sends that unit into a bay once the fetch
        /// succeeds, unless a newer load supersedes it.
        /// </summary>
        public void Show(string placeUnitId = null)
        {
            if (panel == null)
                return;

            IsVisible = true;
            panel.style.display = DisplayStyle.Flex;
            // A reopened screen starts with the picker and any cancel confirmation closed.
            pickerOpen = false;
            pickerUnitId = "";
            cancelConfirmUnitId = "";

            if (ticker == null)
                ticker = panel.schedule.Execute(Tick).Every(1000);
            else
                ticker.Resume();

            LoadAsync(++showToken, placeUnitId);
        }

        /// <summary>
        /// Only pauses the ticker and hides the panel; a load already in flight still applies its
        /// result and renders into the hidden panel.
        /// </summary>
        public void Hide()
        {
            IsVisible = false;
            ticker?.Pause();
            if (panel != null)
                panel.style.display = DisplayStyle.None;
        }

        // placeUnitId: after the fetch SendToRepair runs for that unit, unless a newer
        // load (showToken) superseded this one.
        private async Task LoadAsync(int token, string placeUnitId = null, bool keepStatus = false)
        {
            // Reloads after an action or a tick pass keepStatus so the action's result message is
            // not overwritten by the loading text.
            if (!keepStatus)
                MenuScreenKit.SetStatus(statusLabel, "Loading workshop...");

            try
            {
                // Start the inventory fetch and make sure the unit catalog is loaded meanwhile.
                Task<InventoryResponse> inventoryTask =
                    MyNakamaManager.Instance.GetInventoryAsync();
                await MenuScreenKit.EnsureUnitCatalogAsync();
                InventoryResponse response = await inventoryTask;

                // A newer load started meanwhile: returning here skips Apply, Render and the
                // pending placement, so the newer load decides what is shown.
                if (token != showToken)
                    return;

                Apply(response);
                if (!keepStatus)
                    MenuScreenKit.SetStatus(statusLabel, "");
            }
            catch (Exception e)
            {
                // A stale failure must not wipe an inventory that a newer load may already have
                // applied.
                if (token != showToken)
                    return;

                Debug.LogError(e);
                // Clearing the inventory makes Render show an empty screen and blocks all actions
                // until a fetch succeeds.
                inventory = null;
                MenuScreenKit.SetStatus(statusLabel, e.Message, true);
            }

            // Runs after success and after failure, so the cards always match the current value of
            // inventory.
            Render();

            // Placement only runs when the fetch succeeded; SendToRepairAsync then triggers its
            // own reload.
            if (!string.IsNullOrEmpty(placeUnitId) && inventory != null)
                await SendToRepairAsync(placeUnitId);
        }

        // Stamps the fetch moment BEFORE any Render so the first countdown reads exact.
        private void Apply(InventoryResponse response)
        {
            inventory = response;
            inventoryReceivedAt = LocalNow();
        }

        /// <summary>
        /// Whole seconds, so countdowns change at most once per tick.
        /// </summary>
        private static long LocalNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // Remaining wait adjusted by the time elapsed since the inventory fetch: the
        // server's value ages by (now - inventoryReceivedAt) between fetches.
        private long SecondsLeft(InventoryUnit unit)
        {
            // Example: the server reported 300 s and the fetch stamp was 1000. At now = 1120 this
            // gives 300 - 120 = 180. At now = 1400, 300 - 400 is negative and clamps to 0.
            return Math.Max(0, unit.repair_seconds_left - (LocalNow() - inventoryReceivedAt));
        }

        /// <summary>
        /// Full rebuild on every call: all cards and click handlers are recreated from inventory,
        /// busy, pickerOpen and cancelConfirmUnitId.
        /// </summary>
        private void Render()
        {
            if (slotsScroll == null)
                return;

            slotsScroll.Clear();
            // Dropping the old entries stops the ticker from updating labels that are no longer in
            // the panel.
            liveRepairs.Clear();

            if (inventory == null)
            {
                if (slotsLabel != null)
                    slotsLabel.text = "";
                if (creditsLabel != null)
                    creditsLabel.text = "";
                if (summaryLabel != null)
                    summaryLabel.text = "";
                return;
            }

            List<InventoryUnit> repairing = UnitsInRepair();
            // At least as many bays are in use as units report being in repair.
            int used = Mathf.Max(inventory.repair_slots_used, repairing.Count);
            // If used ever exceeds the bay count, the clamp shows zero free bays instead of a
            // negative number.
            int free = Mathf.Max(0, inventory.repair_slots - used);

            if (slotsLabel != null)
                slotsLabel.text = $"{used} / {inventory.repair_slots} bays in use";
            if (creditsLabel != null)
                creditsLabel.text = MenuScreenKit.Credits(inventory.credits);

            if (summaryLabel != null)
            {
                string rule = $"Free repair takes {inventory.repair_battles} battles or "
                              + $"{MenuScreenKit.Countdown(inventory.repair_seconds)}, whichever comes first.";
                summaryLabel.text = free > 0
                    ? $"{free} free bay(s). {rule}"
                    : "No free bays — cancel a repair, rush one, or buy a bay in the shop. " + rule;
            }

            // The no-bays message appears only when nothing is repairing either; units still in
            // repair keep their cards even with zero bays.
            if (inventory.repair_slots <= 0 && repairing.Count == 0)
            {
                Label empty = new Label("The workshop has no bays. Buy one in the shop.");
                empty.AddToClassList("mm-empty");
                slotsScroll.Add(empty);
                return;
            }

            // Busy bays first (stable row order so repairs don't jump around between ticks).
            foreach (InventoryUnit unit in repairing)
                slotsScroll.Add(BuildBusySlot(unit));

            // Empty bays last; the first one carries the place-a-unit control.
            for (int bay = 1, i = 0; i < free; bay++)
                if (!repairing.Exists(u => u.repair_bay == bay))
                    slotsScroll.Add(BuildEmptySlot(bay, canOpenPicker: i++ == 0));
        }

        /// <summary>
        /// Called only after Render has checked that inventory is not null. Sorting by repair_bay
        /// gives busy cards a fixed order across re-renders.
        /// </summary>
        private List<InventoryUnit> UnitsInRepair()
        {
            List<InventoryUnit> result = new List<InventoryUnit>();
            if (inventory.units == null)
                return result;
            foreach (InventoryUnit unit in inventory.units)
            {
                if (unit.in_repair)
                    result.Add(unit);
            }
            result.Sort((a, b) => a.repair_bay.CompareTo(b.repair_bay));
            return result;
        }

        /// <summary>
        /// Produces one of three variants: a plain card, a card with the picker, or a card with the
        /// Place unit button. Only the first free bay is built with canOpenPicker.
        /// </summary>
        private VisualElement BuildEmptySlot(int bayNumber, bool canOpenPicker)
        {
            VisualElement card = new VisualElement();
            card.AddToClassList("mm-card");
            card.AddToClassList("mm-slot");
            card.AddToClassList("mm-slot--empty");

            Label title = new Label($"Bay {bayNumber}");
            title.AddToClassList("mm-slot-title");
            card.Add(title);

            Label hint = new Label("Empty. Place a worn unit here to start its repair.");
            hint.AddToClassList("mm-card-text");
            hint.AddToClassList("mm-card-text--dim");
            card.Add(hint);

            if (!canOpenPicker)
                return card;

            if (pickerOpen)
            {
                card.Add(BuildPicker());
                return card;
            }

            VisualElement actions = new VisualElement();
            actions.AddToClassList("mm-card-actions");
            actions.AddToClassList("mm-card-actions--stacked");

            Button placeButton = new Button();
            placeButton.AddToClassList("mm-btn");
            placeButton.AddToClassList("mm-btn--primary");
            placeButton.AddToClassList("mm-btn--small");
            placeButton.text = "Place unit";
            placeButton.SetEnabled(!busy);
            // Opening the picker is purely local; no server call is made until Start repair.
            placeButton.clicked += () =>
            {
                pickerOpen = true;
                pickerUnitId = "";
                Render();
            };
            actions.Add(placeButton);

            card.Add(actions);
            return card;
        }

        // Inline picker instead of a modal: worn units not in repair, lowest durability first.
        private VisualElement BuildPicker()
        {
            VisualElement card = new VisualElement();
            card.AddToClassList("mm-picker");

            List<InventoryUnit> candidates = Candidates();

            DropdownField dropdown = new DropdownField();
            dropdown.AddToClassList("mm-target-dropdown");

            List<string> ids = new List<string>();
            // With no candidates, ids stays empty and a disabled placeholder row is shown, so
            // Start repair is disabled as well.
            if (candidates.Count == 0)
            {
                dropdown.choices = new List<string> { "No worn units in the hangar" };
                dropdown.index = 0;
                dropdown.SetEnabled(false);
            }
            else
            {
                List<string> choices = new List<string>();
                foreach (InventoryUnit unit in candidates)
                {
                    choices.Add(
                        $"{MenuScreenKit.CallSign(unit)} ({UnitSelectCatalog.TypeName(unit.unit_type)}) "
                        + $"· {unit.durability}/{unit.max_durability}");
                    ids.Add(unit.global_unit_id);
                }

                dropdown.choices = choices;

                // If the earlier choice is gone, the first candidate (the most worn) is selected.
                // pickerUnitId is overwritten so Start repair sends the unit that is actually
                // shown.
                int current = ids.IndexOf(pickerUnitId);
                dropdown.index = current >= 0 ? current : 0;
                pickerUnitId = ids[dropdown.index];

                dropdown.RegisterValueChangedCallback(_ =>
                {
                    // The bounds check protects against an index outside the list of ids built for
                    // this dropdown.
                    if (dropdown.index >= 0 && dropdown.index < ids.Count)
                        pickerUnitId = ids[dropdown.index];
                });
            }

            card.Add(dropdown);

            VisualElement actions = new VisualElement();
            actions.AddToClassList("mm-card-actions");
            actions.AddToClassList("mm-card-actions--stacked");

            Button cancelButton = new Button();
            cancelButton.AddToClassList("mm-btn");
            cancelButton.AddToClassList("mm-btn--ghost");
            cancelButton.AddToClassList("mm-btn--small");
            cancelButton.text = "Cancel";
            cancelButton.SetEnabled(!busy);
            cancelButton.clicked += () =>
            {
                pickerOpen = false;
                pickerUnitId = "";
                Render();
            };

            Button startButton = new Button();
            startButton.AddToClassList("mm-btn");
            startButton.AddToClassList("mm-btn--primary");
            startButton.AddToClassList("mm-btn--small");
            startButton.text = "Start repair";
            // Enabled only when there is a real unit to send and no action is running.
            startButton.SetEnabled(candidates.Count > 0 && !busy);
            // The returned task is not awaited; SendToRepairAsync catches the server call's
            // failure itself and shows it in the status label.
            startButton.clicked += () => SendToRepairAsync(pickerUnitId);

            actions.Add(cancelButton);
            actions.Add(startButton);

            card.Add(actions);
            return card;
        }

        /// <summary>
        /// Registers a LiveRepair and calls UpdateLive right away, so the wait text and progress
        /// bar are correct before the first tick.
        /// </summary>
        private VisualElement BuildBusySlot(InventoryUnit unit)
        {
            VisualElement card = new VisualElement();
            card.AddToClassList("mm-card");
            card.AddToClassList("mm-slot");
            card.AddToClassList("mm-slot--repairing");

            Label bayTitle = new Label($"Bay {unit.repair_bay}");
            bayTitle.AddToClassList("mm-slot-title");
            card.Add(bayTitle);

            card.Add(MenuScreenKit.CardHead(
                unit.unit_type,
                UnitSelectCatalog.TypeName(unit.unit_type),
                unit.name,
                MenuScreenKit.Stars(unit.stars)));

            card.Add(MenuScreenKit.DurabilityBar(
                unit.durability,
                inventory.min_durability,
                unit.max_durability));

            VisualElement progressRow = new VisualElement();
            progressRow.AddToClassList("mm-bar-row");

            VisualElement progressBar = new VisualElement();
            progressBar.AddToClassList("mm-bar");

            VisualElement fill = new VisualElement();
            fill.AddToClassList("mm-bar-fill");
            fill.AddToClassList("mm-bar-fill--worn");
            progressBar.Add(fill);

            Label progressLabel = new Label("repair");
            progressLabel.AddToClassList("mm-bar-label");

            progressRow.Add(progressBar);
            progressRow.Add(progressLabel);
            card.Add(progressRow);

            Label waitLabel = new Label();
            waitLabel.AddToClassList("mm-card-text");
            card.Add(waitLabel);

            LiveRepair live = new LiveRepair { unit = unit, waitLabel = waitLabel, fill = fill };
            liveRepairs.Add(live);
            UpdateLive(live);

            string attrs = MenuScreenKit.TypeAttributes(unit.unit_type);
            if (!string.IsNullOrEmpty(attrs))
            {
                Label attrLabel = new Label(attrs);
                attrLabel.AddToClassList("mm-card-text");
                attrLabel.AddToClassList("mm-card-text--dim");
                card.Add(attrLabel);
            }

            // Only one unit can be in confirmation at a time, since a single id is stored; that
            // card shows the confirmation in place of its action buttons.
            if (cancelConfirmUnitId == unit.global_unit_id)
            {
                card.Add(BuildCancelConfirm(unit));
                return card;
            }

            VisualElement actions = new VisualElement();
            actions.AddToClassList("mm-card-actions");
            actions.AddToClassList("mm-card-actions--stacked");

            // The lambdas capture the id string, so the click handlers keep the id from this
            // render.
            string unitId = unit.global_unit_id;

            Button cancelButton = new Button();
            cancelButton.AddToClassList("mm-btn");
            cancelButton.AddToClassList("mm-btn--ghost");
            cancelButton.AddToClassList("mm-btn--small");
            cancelButton.text = "Cancel repair";
            cancelButton.SetEnabled(!busy);
            cancelButton.clicked += () =>
            {
                cancelConfirmUnitId = unitId;
                Render();
            };

            // Compared against the credits from the last fetch, so the label and enabled state
            // reflect the balance at fetch time.
            bool canAfford = inventory.credits >= unit.rush_cost;
            Button rushButton = new Button();
            rushButton.AddToClassList("mm-btn");
            rushButton.AddToClassList("mm-btn--primary");
            rushButton.AddToClassList("mm-btn--small");
            rushButton.text = canAfford
                ? "Rush · " + MenuScreenKit.Credits(unit.rush_cost)
                : "Rush · " + MenuScreenKit.Credits(unit.rush_cost) + " (no funds)";
            rushButton.SetEnabled(canAfford && !busy);
            rushButton.clicked += () => RushAsync(unitId);

            actions.Add(cancelButton);
            actions.Add(rushButton);

            card.Add(actions);
            return card;
        }

        // Inline destructive confirmation (no modal, matching the rest of the screens):
        // nothing is repaired, so cancelling throws away the repair progress.
        private VisualElement BuildCancelConfirm(InventoryUnit unit)
        {
            VisualElement card = new VisualElement();
            card.AddToClassList("mm-picker");

            Label question = new Label(
                "Take the unit out unrepaired? Both timers reset: the next repair "
                + "starts from scratch.");
            question.AddToClassList("mm-card-text");
            question.AddToClassList("mm-status--error");
            card.Add(question);

            VisualElement actions = new VisualElement();
            actions.AddToClassList("mm-card-actions");
            actions.AddToClassList("mm-card-actions--stacked");

            string unitId = unit.global_unit_id;

            Button keepButton = new Button();
            keepButton.AddToClassList("mm-btn");
            keepButton.AddToClassList("mm-btn--primary");
            keepButton.AddToClassList("mm-btn--small");
            keepButton.text = "Keep repairing";
            keepButton.SetEnabled(!busy);
            // Backing out is local only: the flag is cleared and the card re-renders with its
            // normal buttons.
            keepButton.clicked += () =>
            {
                cancelConfirmUnitId = "";
                Render();
            };

            Button confirmButton = new Button();
            confirmButton.AddToClassList("mm-btn");
            confirmButton.AddToClassList("mm-btn--ghost");
            confirmButton.AddToClassList("mm-btn--small");
            confirmButton.text = "Yes, take it out";
            confirmButton.SetEnabled(!busy);
            // Only this button reaches the server; Cancel repair just opens this confirmation.
            confirmButton.clicked += () => CancelRepairAsync(unitId);

            actions.Add(keepButton);
            actions.Add(confirmButton);

            card.Add(actions);
            return card;
        }

        /// <summary>
        /// Worn, not-in-repair units sorted by ascending durability, so durabilities 20, 5, 50
        /// appear as 5, 20, 50. Returns an empty list when there is no inventory or unit list.
        /// </summary>
        private List<InventoryUnit> Candidates()
        {
            List<InventoryUnit> result = new List<InventoryUnit>();
            if (inventory == null || inventory.units == null)
                return result;
            foreach (InventoryUnit unit in inventory.units)
            {
                if (!unit.in_repair && MenuScreenKit.IsWorn(unit))
                    result.Add(unit);
            }

            result.Sort((a, b) => a.durability.CompareTo(b.durability));
            return result;
        }

        // Ticker: local countdown only. Never runs while an action is in flight (busy),
        // and re-fetches once a wait reached zero so completed repairs land.
        private async void Tick()
        {
            // Nothing to count down while hidden, while an action runs, before a fetch, or when no
            // bay is busy.
            if (!IsVisible || busy || inventory == null || liveRepairs.Count == 0)
                return;

            bool anyFinished = false;
            foreach (LiveRepair live in liveRepairs)
            {
                UpdateLive(live);
                // Counts only units whose fetched wait was above zero. If the server still reports
                // 0 s after a reload (for example, still waiting on battles), no further reloads
                // follow every second.
                if (SecondsLeft(live.unit) <= 0 && live.unit.repair_seconds_left > 0)
                    anyFinished = true;
            }

            // The flag stays set across the awaited load, so ticks during a slow fetch do not
            // start another one.
            if (anyFinished && !tickFetchPending)
            {
                tickFetchPending = true;
                // Taking a new token supersedes any other load still pending.
                await LoadAsync(++showToken, keepStatus: true);
                tickFetchPending = false;
            }
        }

        /// <summary>
        /// The fill shows completed progress. Example: 3 battles required with 2 left gives 0.667;
        /// 3600 s with 900 left gives 0.25. The minimum is 0.25, so the width is 75%. A zero
        /// requirement makes its fraction 1, so that path never counts as progress.
        /// </summary>
        private void UpdateLive(LiveRepair live)
        {
            InventoryUnit unit = live.unit;
            long left = SecondsLeft(unit);

            live.waitLabel.text = MenuScreenKit.RepairWait(unit, left);

            // Bar drains by whichever path finishes first: battles done or time served.
            float battleFraction = inventory.repair_battles > 0
                ? (float)unit.repair_battles_left / inventory.repair_battles
                : 1f;
            float timeFraction = inventory.repair_seconds > 0
                ? (float)left / inventory.repair_seconds
                : 1f;
            float barFraction = Mathf.Clamp01(Mathf.Min(battleFraction, timeFraction));

            live.fill.style.width = new Length((1f - barFraction) * 100f, LengthUnit.Percent);
        }

        /// <summary>
        /// Refuses while another action runs or without inventory; an empty id only sets an error
        /// status.
        /// </summary>
        private async Task SendToRepairAsync(string globalUnitId)
        {
            if (busy || inventory == null)
                return;

            if (string.IsNullOrEmpty(globalUnitId))
            {
                MenuScreenKit.SetStatus(statusLabel, "Choose a unit to repair first.", true);
                return;
            }

            busy = true;
            // Rendering with busy set disables every action button while the request is pending.
            Render();
            MenuScreenKit.SetStatus(statusLabel, "Sending to the workshop...");

            try
            {
                RepairJobResponse response =
                    await MyNakamaManager.Instance.SendToRepairAsync(globalUnitId);

                // The picker closes only on success; after a failure it stays open with the same
                // choice.
                pickerOpen = false;
                pickerUnitId = "";

                string name = response.unit != null
                    ? MenuScreenKit.CallSign(response.unit)
                    : "Unit";
                string wait = response.unit != null
                    ? MenuScreenKit.RepairWait(response.unit, response.unit.repair_seconds_left)
                    : "";

                // With no unit in the response, the bay shows as 0 and the wait text is empty.
                MenuScreenKit.SetStatus(
                    statusLabel,
                    $"{name} is in bay {(response.unit != null ? response.unit.repair_bay : 0)}, {wait}. "
                    + $"Bays in use: {response.repair_slots_used}.");
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                MenuScreenKit.SetStatus(statusLabel, e.Message, true);
            }
            finally
            {
                busy = false;
            }

            // Reloads after both success and failure to show the server's bay state, keeping the
            // result message; busy has already been cleared.
            await LoadAsync(++showToken, keepStatus: true);
        }

        /// <summary>
        /// Sent only from the confirmation card; cancelConfirmUnitId is cleared only on success, so
        /// a failed cancel leaves the confirmation open.
        /// </summary>
        private async Task CancelRepairAsync(string globalUnitId)
        {
            if (busy || inventory == null)
                return;

            busy = true;
            Render();
            MenuScreenKit.SetStatus(statusLabel, "Cancelling repair...");

            try
            {
                RepairJobResponse response =
                    await MyNakamaManager.Instance.CancelRepairAsync(globalUnitId);

                cancelConfirmUnitId = "";

                string cancelName = response.unit != null
                    ? MenuScreenKit.CallSign(response.unit)
                    : "Unit";
                MenuScreenKit.SetStatus(
                    statusLabel,
                    $"{cancelName} is back in the hangar unrepaired. "
                    + $"Bays in use: {response.repair_slots_used}.");
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                MenuScreenKit.SetStatus(statusLabel, e.Message, true);
            }
            finally
            {
                busy = false;
            }

            await LoadAsync(++showToken, keepStatus: true);
        }

        /// <summary>
        /// Pays credits to finish the repair now; the status text uses the amount paid and the new
        /// balance from the response, not local values.
        /// </summary>
        private async Task RushAsync(string globalUnitId)
        {
            if (busy || inventory == null)
                return;

            busy = true;
            Render();
            MenuScreenKit.SetStatus(statusLabel, "Paying for the remaining wait...");

            try
            {
                RepairUnitResponse response =
                    await MyNakamaManager.Instance.RepairUnitAsync(globalUnitId);

                string rushName = response.unit != null
                    ? MenuScreenKit.CallSign(response.unit)
                    : "Unit";
                string durability = response.unit != null
                    ? $"{response.unit.durability} / {response.unit.max_durability}"
                    : "";
                MenuScreenKit.SetStatus(
                    statusLabel,
                    $"{rushName} repaired to {durability} for {MenuScreenKit.Credits(response.paid)}. "
                    + $"Balance {MenuScreenKit.Credits(response.credits)}.");
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                MenuScreenKit.SetStatus(statusLabel, e.Message, true);
            }
            finally
            {
                busy = false;
            }

            // The reload refreshes credits, bays and the rush buttons' affordability from the
            // server.
            await LoadAsync(++showToken, keepStatus: true);
        }
    }
}
