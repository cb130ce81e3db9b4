/*
 * Drives a unit-selection screen built from a UI Toolkit tree. Initialize binds the named elements
 * and buttons, and Show or Apply takes a UnitSelectState and redraws the unit pool, the local
 * squad, each player's picks and the controls. Clicking pool cards and squad slots edits a local
 * squad list and reports it through SelectionSubmitted. When picks are final, a pool click only
 * raises UnitPicked and leaves the squad unchanged. While the screen is shown, a one-second
 * scheduled ticker refreshes the status line with the deadline countdown. Initialize must run
 * before Show, and if the panel was not found every public call returns early.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace Assets.Scripts.UI
{
    public class UnitSelectScreenController
    {
        private VisualElement panel;
        private Label titleLabel;
        private Label countLabel;
        private Label hintLabel;
        private Label statusLabel;
        private ScrollView poolScroll;
        private ScrollView squadScroll;
        private ScrollView playersScroll;
        private Button confirmButton;
        private Button clearButton;
        private Button leaveButton;
        private UnitSelectState state;
        /// <summary>
        /// Copy of state.UnitsPerPlayer, clamped to zero or above. Zero means AddUnit puts no cap
        /// on the squad, and it also keeps the squad from ever counting as ready.
        /// </summary>
        private int unitsPerPlayer;
        /// <summary>
        /// Created on the first Show and after that only paused and resumed, so repeated Show and
        /// Hide calls never stack tickers.
        /// </summary>
        private IVisualElementScheduledItem countdownTicker;
        /// <summary>
        /// The local squad, replaced on each Apply by this player's units from the state. Order
        /// matters because squad slots remove by index.
        /// </summary>
        private readonly List<SquadPickItem> mySquad = new List<SquadPickItem>();
        /// <summary>
        /// Message from the last rejected click. While non-empty it replaces the normal hint, until
        /// a successful add, remove or clear, a Show, or ResetSelection.
        /// </summary>
        private string localNotice = "";
        /// <summary>
        /// Carries a fresh copy of the squad and whether it is a confirmation (true) or an
        /// in-progress edit (false).
        /// </summary>
        public event Action<List<SquadPickItem>, bool> SelectionSubmitted;
        /// <summary>
        /// Raised instead of editing the local squad when the state says picks are final.
        /// </summary>
        public event Action<SquadPickItem> UnitPicked;
        public event Action LeaveRequested;
        /// <summary>
        /// True only when Initialize found the panel and it is currently displayed.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return panel != null && panel.style.display == DisplayStyle.Flex;
            }
        }
        public VisualElement Panel
        {
            get
            {
                return panel;
            }
        }
        /// <summary>
        /// Only UnitSelectPanel is required. Every other element may be missing, and each later use
        /// checks it for null.
        /// </summary>
        public void Initialize(VisualElement root)
        {
            panel = root.Q<VisualElement>("UnitSelectPanel");
            if (panel == null)
            {
                Debug.LogError("[UnitSelect] в разметке нет UnitSelectPanel — экран выбора юнитов не работает. " + "Проверьте UnitSelect.uxml и его Instance в корневом UXML.");
                return;
            }

            titleLabel = root.Q<Label>("UnitSelectMapLabel");
            countLabel = root.Q<Label>("SquadCountLabel");
            hintLabel = root.Q<Label>("UnitSelectHintLabel");
            statusLabel = root.Q<Label>("UnitSelectStatusLabel");
            poolScroll = root.Q<ScrollView>("UnitCatalogScroll");
            squadScroll = root.Q<ScrollView>("MySquadScroll");
            playersScroll = root.Q<ScrollView>("PlayersUnitsScroll");
            confirmButton = root.Q<Button>("ConfirmUnitsButton");
            clearButton = root.Q<Button>("ClearSquadButton");
            leaveButton = root.Q<Button>("UnitSelectLeaveButton");
            if (leaveButton != null)
            {
                // Removing the handler before adding it keeps a repeated Initialize from attaching
                // it twice, so each click runs once.
                leaveButton.clicked -= OnLeaveClicked;
                leaveButton.clicked += OnLeaveClicked;
            }

            if (confirmButton != null)
            {
                confirmButton.clicked -= OnConfirmClicked;
                confirmButton.clicked += OnConfirmClicked;
            }

            if (clearButton != null)
            {
                clearButton.clicked -= OnClearClicked;
                clearButton.clicked += OnClearClicked;
            }

            Hide();
        }

        public void Hide()
        {
            // Pausing instead of disposing lets the next Show resume this same ticker.
            if (countdownTicker != null)
            {
                countdownTicker.Pause();
            }

            if (panel != null)
            {
                panel.style.display = DisplayStyle.None;
            }
        }

        public void Show(UnitSelectState newState)
        {
            if (panel == null)
            {
                return;
            }

            // Clears any notice left from a previous session, so the reopened screen starts with
            // the default hint.
            localNotice = "";
            panel.style.display = DisplayStyle.Flex;
            if (countdownTicker == null)
            {
                // Calls UpdateStatusLine every 1000 ms on the panel's scheduler, so the countdown
                // moves even when no new state arrives.
                countdownTicker = panel.schedule.Execute(UpdateStatusLine).Every(1000L);
            }

            countdownTicker.Resume();
            Apply(newState);
        }

        public void Apply(UnitSelectState newState)
        {
            // A null state is ignored, and the previously stored state stays in use.
            if (panel == null || newState == null)
            {
                return;
            }

            state = newState;
            unitsPerPlayer = Mathf.Max(0, newState.UnitsPerPlayer);
            UnitSelectPlayerView me = newState.FindMe();
            // Local picks are replaced, not merged: the squad becomes exactly what the state lists
            // for this player, or empty if FindMe finds no entry.
            mySquad.Clear();
            if (me != null && me.Units != null)
            {
                mySquad.AddRange(me.Units);
            }

            if (titleLabel != null)
            {
                titleLabel.text = newState.Title;
            }

            if (leaveButton != null)
            {
                leaveButton.style.display = (newState.ShowLeaveButton ? DisplayStyle.Flex : DisplayStyle.None);
            }

            RenderAll();
        }

        /// <summary>
        /// Does not redraw. Any later Apply refills the squad from the state in any case.
        /// </summary>
        public void ResetSelection()
        {
            mySquad.Clear();
            localNotice = "";
        }

        private void RenderAll()
        {
            RenderPool();
            RenderSquad();
            RenderPlayers();
            // UpdateControls runs last and also refreshes the status line.
            UpdateControls();
        }

        private void RenderPool()
        {
            if (poolScroll == null)
            {
                return;
            }

            // Cards are rebuilt from scratch on every render, and their click handlers are
            // discarded along with them.
            poolScroll.Clear();
            if (state == null || state.Pool.Count == 0)
            {
                Label empty = new Label("Nothing to pick: the hangar is empty or the unit list is unavailable.");
                empty.AddToClassList("us-pool-empty");
                poolScroll.Add(empty);
                return;
            }

            foreach (SquadPickItem item in state.Pool)
            {
                // Drives the highlight and the badge. For unique items it counts squad entries
                // with the same non-empty id; otherwise it counts id-less entries of the same
                // UnitType.
                int picked = CountInSquad(item);
                VisualElement card = new VisualElement();
                card.AddToClassList("us-card");
                if (picked > 0)
                {
                    card.AddToClassList("us-card--picked");
                }

                if (!item.Available)
                {
                    card.AddToClassList("us-card--broken");
                }

                card.Add(BuildIcon(item.UnitType, "us-card-icon"));
                // The title falls back to Name when TypeLabel is empty.
                Label nameLabel = new Label(string.IsNullOrEmpty(item.TypeLabel) ? item.Name : item.TypeLabel);
                nameLabel.AddToClassList("us-card-name");
                card.Add(nameLabel);
                // Unavailable cards are still drawn and still clickable. AddUnit then turns the
                // reason into a notice instead of adding the unit.
                Label summaryLabel = new Label(item.Available ? SubtitleFor(item) : item.UnavailableReason);
                summaryLabel.AddToClassList("us-card-summary");
                card.Add(summaryLabel);
                if (item.Stars > 0)
                {
                    // Star count is clamped to 1..5, so Stars = 7 shows five stars.
                    Label stars = new Label(new string('★', Mathf.Clamp(item.Stars, 1, 5)));
                    stars.AddToClassList("us-card-stars");
                    card.Add(stars);
                }

                if (picked > 0)
                {
                    // Unique units get a tick. Others show how many are in the squad, for example
                    // "2" for two of that type.
                    Label picks = new Label(item.Unique ? "✓" : picked.ToString());
                    picks.AddToClassList("us-card-badge");
                    card.Add(picks);
                }

                SquadPickItem captured = item;
                card.RegisterCallback(delegate (ClickEvent _)
                {
                    // Each card's click handler adds the item it was built for.
                    AddUnit(captured);
                });
                poolScroll.Add(card);
            }
        }

        private void RenderSquad()
        {
            if (squadScroll == null)
            {
                return;
            }

            squadScroll.Clear();
            for (int i = 0; i < mySquad.Count; i++)
            {
                // The index is copied because a for-loop variable is shared by all closures and
                // would equal mySquad.Count by the time of any click.
                int index = i;
                SquadPickItem item = mySquad[i];
                VisualElement slot = new VisualElement();
                slot.AddToClassList("us-slot");
                slot.tooltip = item.Name + " — click to remove from the squad";
                slot.Add(BuildIcon(item.UnitType, "us-slot-icon"));
                Label name = new Label(item.Name);
                name.AddToClassList("us-slot-name");
                slot.Add(name);
                slot.RegisterCallback(delegate (ClickEvent _)
                {
                    RemoveUnitAt(index);
                });
                squadScroll.Add(slot);
            }

            // Pads the list with numbered empty slots up to the limit. For example, 2 picked out
            // of 5 adds slots 3, 4 and 5. If the squad already meets or exceeds the limit, no
            // empty slots are added.
            for (int j = mySquad.Count; j < unitsPerPlayer; j++)
            {
                VisualElement empty = new VisualElement();
                empty.AddToClassList("us-slot");
                empty.AddToClassList("us-slot--empty");
                Label number = new Label((j + 1).ToString());
                number.AddToClassList("us-slot-index");
                empty.Add(number);
                squadScroll.Add(empty);
            }
        }

        private void RenderPlayers()
        {
            if (playersScroll == null)
            {
                return;
            }

            playersScroll.Clear();
            if (state == null)
            {
                return;
            }

            foreach (UnitSelectPlayerView p in state.Players)
            {
                VisualElement card = new VisualElement();
                card.AddToClassList("us-player-card");
                if (p.IsMe)
                {
                    card.AddToClassList("us-player-card--me");
                }

                VisualElement header = new VisualElement();
                header.AddToClassList("us-player-head");
                // "(you)" takes precedence over "(AI)".
                Label nameLabel = new Label((p.IsMe ? (p.Name + " (you)") : (p.IsAi ? (p.Name + " (AI)") : p.Name)));
                nameLabel.AddToClassList("us-player-name");
                header.Add(nameLabel);
                Label side = new Label(p.Color + " · " + p.Side);
                side.AddToClassList("us-player-side");
                header.Add(side);
                // This mark follows the player's Ready flag, whereas the ready count in the status
                // line counts players whose squad is full.
                Label mark = new Label(p.Ready ? "✓" : "…");
                mark.AddToClassList("us-player-mark");
                mark.AddToClassList(p.Ready ? "us-player-mark--ready" : "us-player-mark--wait");
                header.Add(mark);
                card.Add(header);
                VisualElement units = new VisualElement();
                units.AddToClassList("us-player-units");
                if (p.Units == null || p.Units.Count == 0)
                {
                    Label waiting = new Label("no squad picked");
                    waiting.AddToClassList("us-player-waiting");
                    units.Add(waiting);
                }
                else
                {
                    foreach (SquadPickItem unit in p.Units)
                    {
                        VisualElement icon = BuildIcon(unit.UnitType, "us-mini");
                        icon.tooltip = unit.Name + " · " + UnitSelectCatalog.TypeName(unit.UnitType);
                        units.Add(icon);
                    }
                }

                card.Add(units);
                playersScroll.Add(card);
            }
        }

        private void UpdateControls()
        {
            // Ready means the limit is positive and the squad has at least that many units. For
            // example, 3 of 3 is ready, while a limit of 0 never is.
            bool ready = unitsPerPlayer > 0 && !(mySquad.Count < unitsPerPlayer);
            bool finalPicks = state != null && state.PicksAreFinal;
            if (countLabel != null)
            {
                countLabel.text = $"{mySquad.Count} / {unitsPerPlayer}";
            }

            if (hintLabel != null)
            {
                // The local notice wins. Otherwise a full squad gets a message worded by
                // finalPicks, and a short squad gets the remaining count, for example 1 of 4 gives
                // "Pick 3 more unit(s).".
                hintLabel.text = ((!string.IsNullOrEmpty(localNotice)) ? localNotice : (ready ? (finalPicks ? "Squad is full. Waiting for the other players — you will deploy on the map in the match." : "Squad is full. You will be able to deploy your units on the map after the match starts.") : string.Format(finalPicks ? "Pick {0} more unit(s). The choice is final: a vehicle cannot be taken back out of the squad." : "Pick {0} more unit(s).", unitsPerPlayer - mySquad.Count)));
            }

            if (confirmButton != null)
            {
                // With no state yet, the confirm button is shown. It is enabled only when the
                // squad is ready.
                bool confirmVisible = state == null || state.ShowConfirmButton;
                confirmButton.style.display = (confirmVisible ? DisplayStyle.Flex : DisplayStyle.None);
                confirmButton.SetEnabled(ready);
            }

            if (clearButton != null)
            {
                // Hidden when picks are final, matching RemoveUnitAt, which refuses removals then.
                clearButton.style.display = (finalPicks ? DisplayStyle.None : DisplayStyle.Flex);
                clearButton.SetEnabled(mySquad.Count > 0);
            }

            UpdateStatusLine();
        }

        private void UpdateStatusLine()
        {
            if (statusLabel == null || state == null)
            {
                return;
            }

            List<string> parts = new List<string>();
            if (state.DeadlineUnix > 0)
            {
                // Seconds left against the current UTC time. For example, 95 shows "1:35" and 5
                // shows "0:05"; zero or less switches to the time-up text.
                long left = state.DeadlineUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                parts.Add((left > 0) ? $"Starts in: {left / 60}:{left % 60:00}" : "Time is up — the server fills the remaining slots");
            }

            // Counts players whose squad reaches the limit, whatever their Ready flag says.
            if (state.Players.Count > 0 && unitsPerPlayer > 0)
            {
                int ready = 0;
                foreach (UnitSelectPlayerView p in state.Players)
                {
                    if (p.Units != null && p.Units.Count >= unitsPerPlayer)
                    {
                        ready++;
                    }
                }

                parts.Add($"ready: {ready} / {state.Players.Count}");
            }

            if (!string.IsNullOrEmpty(state.Notice))
            {
                parts.Add(state.Notice);
            }

            // An empty parts list sets empty text.
            statusLabel.text = string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Checks run in order: availability, then duplicate unique unit, then full squad. A
        /// rejection only sets a notice and refreshes the controls; nothing is re-rendered or
        /// submitted.
        /// </summary>
        private void AddUnit(SquadPickItem item)
        {
            if (item == null)
            {
                return;
            }

            if (!item.Available)
            {
                localNotice = item.Name + ": " + item.UnavailableReason;
                UpdateControls();
                return;
            }

            if (item.Unique && CountInSquad(item) > 0)
            {
                localNotice = item.Name + " is already in the squad";
                UpdateControls();
                return;
            }

            if (unitsPerPlayer > 0 && mySquad.Count >= unitsPerPlayer)
            {
                localNotice = ((state != null && state.PicksAreFinal) ? "The squad is already full" : "The squad is already full — remove someone from the slots");
                UpdateControls();
                return;
            }

            localNotice = "";
            // With final picks, only UnitPicked is raised. The local squad, the cards and
            // SelectionSubmitted are left untouched.
            if (state != null && state.PicksAreFinal)
            {
                if (this.UnitPicked != null)
                {
                    this.UnitPicked(item);
                }

                return;
            }

            mySquad.Add(item);
            RenderAll();
            // Each accepted edit is sent unconfirmed, so listeners see the squad as it changes.
            Submit(false);
        }

        private void RemoveUnitAt(int index)
        {
            if (state != null && state.PicksAreFinal)
            {
                return;
            }

            // Ignores an index that no longer fits the squad.
            if (index < 0 || index >= mySquad.Count)
            {
                return;
            }

            localNotice = "";
            mySquad.RemoveAt(index);
            RenderAll();
            Submit(false);
        }

        private void OnLeaveClicked()
        {
            if (this.LeaveRequested != null)
            {
                this.LeaveRequested();
            }
        }

        private void OnClearClicked()
        {
            // Clearing an empty squad does nothing, so no empty submission is sent.
            if (mySquad.Count != 0)
            {
                localNotice = "";
                mySquad.Clear();
                RenderAll();
                Submit(false);
            }
        }

        private void OnConfirmClicked()
        {
            // Repeats the ready test from UpdateControls, so a confirmation is sent only with a
            // full squad under a positive limit.
            if (!(unitsPerPlayer <= 0 || mySquad.Count < unitsPerPlayer))
            {
                Submit(true);
            }
        }

        private void Submit(bool confirmed)
        {
            if (this.SelectionSubmitted != null)
            {
                // Listeners receive a copy, so later edits to mySquad do not alter a list they
                // keep.
                this.SelectionSubmitted(new List<SquadPickItem>(mySquad), confirmed);
            }
        }

        private static string SubtitleFor(SquadPickItem item)
        {
            // The name joins the summary only when it is non-empty and differs from TypeLabel.
            bool showName = !string.IsNullOrEmpty(item.Name) && item.Name != item.TypeLabel;
            return MenuScreenKit.JoinParts(showName ? item.Name : "", item.Summary);
        }

        private int CountInSquad(SquadPickItem item)
        {
            int count = 0;
            foreach (SquadPickItem other in mySquad)
            {
                // A unique item matches entries with the same non-empty GlobalUnitId. A non-unique
                // item matches only entries with no id and the same UnitType, so entries that
                // carry an id never count toward a type.
                if ((item.Unique ? (other.GlobalUnitId == item.GlobalUnitId && !string.IsNullOrEmpty(item.GlobalUnitId)) : (string.IsNullOrEmpty(other.GlobalUnitId) && other.UnitType == item.UnitType)))
                {
                    count++;
                }
            }

            return count;
        }

        private static VisualElement BuildIcon(int unitType, string className)
        {
            Image image = new Image();
            image.AddToClassList(className);
            // Without a sprite the image stays empty but keeps its class, so the layout still
            // holds.
            Sprite sprite = UnitSelectCatalog.IconFor(unitType);
            if (sprite != null)
            {
                image.sprite = sprite;
            }

            return image;
        }
    }
}
