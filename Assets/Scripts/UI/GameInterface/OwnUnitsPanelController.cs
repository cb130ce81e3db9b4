/*
 * Drives a side panel of a UI Toolkit document that runs in one of two modes. In the placement
 * phase, EnterPlacementMode fills the grid with picker tiles, one per chosen unit type or one per
 * shop unit when no squad is chosen, and reports clicks through PlacementUnitPicked and
 * PlaceAllRequested. Otherwise RefreshUnitTiles lists the player's own units and buildings and
 * fills per-unit dictionaries of tiles, command badges, score badges and charge strips, which
 * later events and Update then change in place. Start must run before any of this, because it
 * looks up the elements and subscribes to the stage, cell-selection and command-point events;
 * OnDestroy removes those subscriptions.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.Scripts.Units;
using System.Collections.Generic;

namespace Assets.Scripts.UI.GameInterface
{
    // Бокова панель «ВАШИ ЮНИТЫ» (UXML: OwnUnitsPanel).
    // Показывает юнитов залогиненного игрока в виде плиток: имя, полоска ХП
    // (красная при сильной потере ХП). Значок справа — текущая команда юнита
    // («-» пока команда не выбрана). Клик по плитке выделяет клетку юнита.
    public class OwnUnitsPanelController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still refers to this object, so
        /// destroying an older panel does not wipe a newer one's registration.
        /// </summary>
        public static OwnUnitsPanelController Instance { get; private set; }

        // Клик по плитке на подбор-фазе — сообщает номер выбранного типа юнита.
        public event System.Action<int> PlacementUnitPicked;
        // Клик по «Разместить рандомно» на подбор-фазе — команда «поставь всё сам».
        public event System.Action PlaceAllRequested;

        /// <summary>
        /// If left empty in the inspector, Awake falls back to the UIDocument on the same
        /// GameObject; Start dereferences it directly, so one of the two must exist.
        /// </summary>
        [SerializeField] private UIDocument uiDocument;

        /// <summary>
        /// Looked up by name in Start and left null when the layout has no such element, so most
        /// uses check before touching them. The same grid holds either picker tiles or own-unit
        /// tiles, because every rebuild clears it first.
        /// </summary>
        private VisualElement _ownUnitsGrid;
        private Label _title;
        private Label _placementHint;
        private Button _placeAllButton;

        // Подбор-фаза: панель вместо состава — пикалка юнитов для кликов по карте,
        // + кнопка случайной расстановки. Плитки показывают выбранные типы юнитов
        // и «× оставшихся» штук из выбранного состава.
        private bool _placementMode;
        /// <summary>
        /// Zero means nothing is picked; the value is kept so SetPlacementPick can restore the
        /// highlight after a rebuild replaces the tiles.
        /// </summary>
        private int _pickedUnitId;
        /// <summary>
        /// Kept apart from the button's visibility so every rebuild can decide visibility again;
        /// ShowPlacementFinished clears it so the button stays hidden.
        /// </summary>
        private bool _randomPlacementAllowed;
        /// <summary>
        /// Keyed by unitID and used only to move the pick highlight; a second tile for the same id
        /// would replace the first entry.
        /// </summary>
        private readonly Dictionary<int, VisualElement> _placementTiles = new Dictionary<int, VisualElement>();

        // Постройки — в отдельном ряду наверху, с очками за ход в плитке.
        private VisualElement _ownBuildingsRow;
        /// <summary>
        /// Building tiles go here; the surrounding row is hidden when there are none.
        /// </summary>
        private VisualElement _ownBuildingsGrid;

        // Клавиша «след. юнит» (Tab): бежит только по юнитам, видимым в панели.
        private readonly List<UnitData> _displayedUnits = new List<UnitData>();

        /// <summary>
        /// These tile maps are all emptied at the start of RefreshUnitTiles, so they describe only
        /// the tiles currently on screen.
        /// </summary>
        private Dictionary<UnitData, VisualElement> _unitTiles = new Dictionary<UnitData, VisualElement>();
        /// <summary>
        /// Only non-building tiles get a command badge; only building tiles get a score badge.
        /// </summary>
        private Dictionary<UnitData, Label> _commandBadges = new Dictionary<UnitData, Label>();
        private Dictionary<UnitData, Label> _scoreBadges = new Dictionary<UnitData, Label>();
        // Полоски зарядов (n из max) под ХП-полоской плитки.
        private Dictionary<UnitData, VisualElement> _chargeStrips = new Dictionary<UnitData, VisualElement>();
        /// <summary>
        /// Charges last drawn for each strip; comparing against them lets the per-frame update
        /// rebuild a strip only when its charges change.
        /// </summary>
        private Dictionary<UnitData, UnitChargesInfo> _chargesShown = new Dictionary<UnitData, UnitChargesInfo>();
        /// <summary>
        /// Capture points whose OnCaptureStatusChanged this panel listens to, one per capturable
        /// tile, kept so the listeners can be removed before the next rebuild or on destroy.
        /// </summary>
        private List<IsCapturable> _subscribedPoints = new List<IsCapturable>();
        /// <summary>
        /// Every active capture point in the scene at the last refresh, watched for owner changes
        /// whether or not the player owns it.
        /// </summary>
        private List<IsCapturable> _watchedPoints = new List<IsCapturable>();
        /// <summary>
        /// Mirrors the stage event; while false, charge strips show the default value instead of
        /// live charges.
        /// </summary>
        private bool _executeMode;

        void Awake()
        {
            if (uiDocument == null)
                uiDocument = GetComponent<UIDocument>();

            Instance = this;
        }

        void Start()
        {
            _ownUnitsGrid = uiDocument.rootVisualElement.Q<VisualElement>("OwnUnitsGrid");
            _ownBuildingsRow = uiDocument.rootVisualElement.Q<VisualElement>("OwnBuildingsRow");
            _ownBuildingsGrid = uiDocument.rootVisualElement.Q<VisualElement>("OwnBuildingsGrid");
            _title = uiDocument.rootVisualElement.Q<Label>("OwnUnitsTitle");
            _placementHint = uiDocument.rootVisualElement.Q<Label>("PlacementHint");
            _placeAllButton = uiDocument.rootVisualElement.Q<Button>("btnPlaceAllRandom");
            // Both stay hidden until EnterPlacementMode shows them.
            SetDisplayed(_placementHint, false);
            SetDisplayed(_placeAllButton, false);
            // The click handler is attached once here and only forwards to PlaceAllRequested
            // listeners; the button itself is shown only in placement mode.
            if (_placeAllButton != null)
                _placeAllButton.clicked += () => PlaceAllRequested?.Invoke();
            // The row is shown again only when RefreshUnitTiles places at least one building tile.
            SetBuildingsRowVisible(false);

            // The three singletons are dereferenced without checks, so they must already exist
            // when Start runs.
            ClientStageManager.Instance.ClientGameModeChanged += OnGameModeChanged;
            GameLogicInterfaceController.Instance.OnCellSelected += OnCellSelected;
            ClientManager.Instance.OnCommandPointsChanged += OnCommandPointsChanged;
        }

        void Update()
        {
            // Клавиша «следующий юнит» (Tab) — пока игрок не печатает в чате
            // (Tab в чате не должен скакать по выделению).
            if (Input.GetKeyDown(KeyCode.Tab) && !ChatPanelView.IsTyping)
                SelectNextUnit();
            // Runs every frame, but only strips whose charges changed are rebuilt.
            UpdateChargeStrips();
        }

        void OnDestroy()
        {
            // The squad-selection handler is removed even when placement mode was never entered;
            // removing a handler that was not added leaves a C# event unchanged.
            UnsubscribeFromPoints();
            UnwatchPointsOwners();
            ClientSquadSelection.Changed -= RebuildPlacementTiles;
            if (Instance == this)
                Instance = null;

            // Other singletons may be destroyed before this panel during teardown, hence the null
            // checks before unsubscribing.
            if (ClientStageManager.Instance != null)
                ClientStageManager.Instance.ClientGameModeChanged -= OnGameModeChanged;

            if (GameLogicInterfaceController.Instance != null)
                GameLogicInterfaceController.Instance.OnCellSelected -= OnCellSelected;

            if (ClientManager.Instance != null)
                ClientManager.Instance.OnCommandPointsChanged -= OnCommandPointsChanged;
        }

        // При выходе из execute-фазы плитки юнитов пересобираются.
        private void OnGameModeChanged(bool isExecuteMode)
        {
            // Stored first so the next Update draws charge strips for the new mode.
            _executeMode = isExecuteMode;

            // Entering execute mode keeps the current tiles; leaving it rebuilds them from
            // scratch, which also ends placement mode.
            if (!isExecuteMode)
                RefreshUnitTiles();
        }

        // Подбор-фаза: панель переключается в пикалку — плитки юнитов, которые
        // можно разместить, вместо своего состава. Выбор сообщается через событие.
        public void EnterPlacementMode(bool allowRandomPlacement)
        {
            _placementMode = true;
            _randomPlacementAllowed = allowRandomPlacement;
            // Reset so no picker tile starts highlighted.
            _pickedUnitId = 0;

            // Оставшиеся лимиты плиток обновляются сами при смене выбранного состава.
            ClientSquadSelection.Changed -= RebuildPlacementTiles;
            ClientSquadSelection.Changed += RebuildPlacementTiles;

            SetDisplayed(_placementHint, true);
            // Provisional: RebuildPlacementTiles sets this visibility again just below, also
            // requiring at least one unit left.
            SetDisplayed(_placeAllButton, allowRandomPlacement);
            RebuildPlacementTiles();
        }

        // Всё своё уже на поле, сервер только ждёт остальных игроков —
        // оставлять плитки и кнопку кликабельными тут бессмысленно.
        public void ShowPlacementFinished()
        {
            // Has no effect outside placement mode.
            if (!_placementMode)
                return;

            _pickedUnitId = 0;
            _randomPlacementAllowed = false; // пересборка ниже не покажет кнопку снова
            SetDisplayed(_placeAllButton, false);
            // Unsubscribing freezes the tiles, so a later squad change cannot rebuild them and
            // overwrite the finished message.
            ClientSquadSelection.Changed -= RebuildPlacementTiles;
            // The rebuild resets the hint text and removes the done class, so the finished message
            // has to be set after it, not before.
            RebuildPlacementTiles();

            if (_placementHint != null)
            {
                _placementHint.text = "All units deployed — waiting for the other players...";
                _placementHint.AddToClassList("placement-hint--done");
            }
        }

        // Подсветка выбранной плитки.
        public void SetPlacementPick(int unitID)
        {
            // Stored so a rebuild can restore the highlight; an id without a tile, such as 0, just
            // clears every highlight.
            _pickedUnitId = unitID;
            foreach (var kvp in _placementTiles)
            {
                if (kvp.Value == null)
                    continue;
                if (kvp.Key == unitID)
                    kvp.Value.AddToClassList("unit-tile-selected");
                else
                    kvp.Value.RemoveFromClassList("unit-tile-selected");
            }
        }

        // Выход из подбор-фазы: плитки пикалки убираются.
        public void ExitPlacementMode()
        {
            // Read before LeavePlacementMode clears the flag; the grid is emptied only if picker
            // tiles were showing, so a redundant call keeps own-unit tiles.
            bool wasActive = _placementMode;
            LeavePlacementMode();
            if (wasActive && _ownUnitsGrid != null)
                _ownUnitsGrid.Clear();
        }

        void LeavePlacementMode()
        {
            // These resets run every time; the steps after the early return run only if placement
            // mode was active.
            ClientSquadSelection.Changed -= RebuildPlacementTiles;
            _placementTiles.Clear();
            _pickedUnitId = 0;

            if (!_placementMode)
                return;

            _placementMode = false;
            _randomPlacementAllowed = false;
            SetDisplayed(_placementHint, false);
            SetDisplayed(_placeAllButton, false);
            if (_placementHint != null)
                _placementHint.RemoveFromClassList("placement-hint--done");

            // Restores the normal title that UpdatePlacementTexts replaced.
            if (_title != null)
                _title.text = "YOUR UNITS";
        }

        // Строит плитки пикалки из текущего выбранного состава: по одной
        // плитке на каждый выбранный тип юнита, со счётчиком «× оставшихся».
        // Без выбранного состава — все продаваемые юниты UnitManager,
        // без счётчика (`remaining < 0`): иначе панель пустая, кликать нечего.
        void RebuildPlacementTiles()
        {
            // Also stops rebuilds triggered by the Changed event once placement mode is over.
            if (!_placementMode || _ownUnitsGrid == null)
                return;
            _ownUnitsGrid.Clear();
            _placementTiles.Clear();
            // Picker tiles use only the main grid, so the buildings row is hidden.
            SetBuildingsRowVisible(false);

            if (UnitManager.Instance == null || UnitManager.Instance.allUnits == null)
                return;

            // Sum of remaining counts across chosen types, e.g. 2 left of one type plus 1 of
            // another gives 3; it stays 0 when no squad is chosen.
            int unitsLeft = 0;
            if (ClientSquadSelection.HasSelection)
            {
                // Distinct types, so a type that appears in several squad entries gets a single
                // tile.
                foreach (int unitType in DistinctChosenUnitTypes())
                {
                    UnitData unit = UnitManager.Instance.GetUnitByID(unitType);
                    // A type missing from UnitManager gets a warning and adds nothing to the
                    // count.
                    if (unit == null)
                    {
                        Debug.LogWarning($"[OwnUnitsPanel] юнита {unitType} из выбранного состава нет в UnitManager");
                        continue;
                    }

                    int remaining = ClientSquadSelection.RemainingCount(unitType);
                    unitsLeft += remaining;
                    AddPlacementTile(unit, remaining);
                }
            }
            else
            {
                foreach (UnitData unit in UnitManager.Instance.allUnits)
                {
                    if (unit == null || !unit.UnitInShop)
                        continue;
                    AddPlacementTile(unit, -1); // без выбранного состава — нет лимита и счётчика
                }
            }

            UpdatePlacementTexts(unitsLeft);
            // With a squad chosen the button needs units left, e.g. allowed but 0 left hides it;
            // without a squad there is no count and only the permission matters.
            SetDisplayed(_placeAllButton, _randomPlacementAllowed && (unitsLeft > 0 || !ClientSquadSelection.HasSelection));
            SetPlacementPick(_pickedUnitId); // подсветка восстанавливается на новом наборе плиток
        }

        void UpdatePlacementTexts(int unitsLeft)
        {
            // The count appears only with a chosen squad, e.g. 3 remaining gives a title ending in
            // "3 LEFT".
            if (_title != null)
                _title.text = ClientSquadSelection.HasSelection
                    ? $"DEPLOY YOUR UNITS — {unitsLeft} LEFT"
                    : "DEPLOY YOUR UNITS";

            if (_placementHint == null)
                return;

            // Clears the finished style set by ShowPlacementFinished, since this text is the
            // in-progress hint.
            _placementHint.RemoveFromClassList("placement-hint--done");
            _placementHint.text = "Pick a unit below, then click a highlighted cell on the map. Right click cancels the pick.";
        }

        static List<int> DistinctChosenUnitTypes()
        {
            // Types keep the order of their first appearance in Chosen, so tiles follow the
            // squad's order.
            var types = new List<int>();
            foreach (ClientSquadSelection.Entry entry in ClientSquadSelection.Chosen)
            {
                if (!types.Contains(entry.UnitType))
                    types.Add(entry.UnitType);
            }
            return types;
        }

        // `remaining` < 0 — без выбранного состава, счётчик-штука не нужен (и клик не блокируется).
        void AddPlacementTile(UnitData unit, int remaining)
        {
            VisualElement tile = new VisualElement();
            tile.AddToClassList("unit-tile");
            tile.AddToClassList("placement-tile");
            // The full name goes in the tooltip because the label shows only the short form.
            tile.tooltip = unit.unitName;

            Label nameLabel = new Label();
            nameLabel.AddToClassList("unit-tile-name");
            nameLabel.text = ShortNameOf(unit);
            tile.Add(nameLabel);

            // Drawn only when a limit exists, so a type with none left still shows "×0".
            if (remaining >= 0)
            {
                Label countBadge = new Label();
                countBadge.AddToClassList("unit-count-badge");
                countBadge.text = "×" + remaining;
                tile.Add(countBadge);
            }

            // A type with 0 left gets the empty style and no click handler, so it cannot be
            // picked; positive counts and the unlimited -1 stay clickable.
            if (remaining == 0)
                tile.AddToClassList("placement-tile--empty");
            else
            {
                // Copied to a local so the click lambda captures the id value.
                int unitId = unit.unitID;
                tile.RegisterCallback<ClickEvent>(_ => PlacementUnitPicked?.Invoke(unitId));
            }

            _ownUnitsGrid.Add(tile);
            // Stored by id so SetPlacementPick can find the tile.
            _placementTiles[unit.unitID] = tile;
        }

        static string ShortNameOf(UnitData unit)
        {
            // Короткое имя юнита, если задано; иначе — первые 4 буквы имени.
            if (!string.IsNullOrEmpty(unit.shortName))
                return unit.shortName.ToUpper();
            // Longer names are cut to four letters, e.g. "Archer" becomes "ARCH"; shorter names
            // are kept whole.
            if (unit.unitName.Length <= 4)
                return unit.unitName.ToUpper();
            return unit.unitName.Substring(0, 4).ToUpper();
        }

        /// <summary>
        /// DisplayStyle.None takes the element out of layout entirely instead of leaving an empty
        /// gap.
        /// </summary>
        static void SetDisplayed(VisualElement element, bool displayed)
        {
            if (element != null)
                element.style.display = displayed ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Полоски зарядов пересобираются только когда заряды юнита изменились.
        // Вне execute-фазы заряды считаются пустыми.
        void UpdateChargeStrips()
        {
            foreach (var kvp in _chargeStrips)
            {
                UnitData unit = kvp.Key;
                VisualElement strip = kvp.Value;
                if (strip == null)
                    continue;

                // Outside execute mode the default value is compared and drawn instead of the
                // unit's live charges.
                UnitChargesInfo charges = (unit != null && _executeMode)
                    ? unit.Charges.Value
                    : default;

                // A strip seen for the first time, or whose charges differ from the last drawn, is
                // rebuilt; otherwise it is left untouched.
                if (!_chargesShown.TryGetValue(unit, out UnitChargesInfo shown) || !shown.Equals(charges))
                {
                    _chargesShown[unit] = charges;
                    RebuildChargeStrip(strip, charges);
                }
            }
        }

        static void RebuildChargeStrip(VisualElement strip, UnitChargesInfo charges)
        {
            strip.Clear();
            // A maximum of zero hides the strip entirely.
            if (charges.max == 0)
            {
                strip.style.display = DisplayStyle.None;
                return;
            }
            strip.style.display = DisplayStyle.Flex;

            // One pip per maximum charge; pips from index left onward get the empty style, e.g.
            // left 1 of max 3 gives one filled and two empty.
            for (int i = 0; i < charges.max; i++)
            {
                VisualElement charge = new VisualElement();
                charge.AddToClassList("unit-charge");
                if (i >= charges.left)
                    charge.AddToClassList("unit-charge--empty");
                strip.Add(charge);
            }
        }

        void OnCellSelected(HexCellRuntime cell)
        {
            // A null cell, or a cell with no unit, clears every selection highlight but still
            // reapplies damage marks.
            UpdateTileHighlights(cell?.unitData);
        }

        /// <summary>
        /// The count itself is ignored; every badge is recomputed because any unit's command may
        /// have changed.
        /// </summary>
        void OnCommandPointsChanged(int pointsUsed)
        {
            UpdateCommandBadges();
        }

        // Постройка — юнит с флагом isBuilding или захватываемая точка.
        static bool IsBuildingUnit(UnitData unit)
        {
            // Units that pass this go to the buildings row and get a score badge instead of a
            // command badge.
            return unit.isBuilding || unit is IsCapturable;
        }

        void RefreshUnitTiles()
        {
            if (_ownUnitsGrid == null)
                return;

            // Плитки подбора сбрасываются перед показом своего состава.
            LeavePlacementMode();

            // Old capture-status listeners are removed before the tiles they update are thrown
            // away and rebuilt below.
            UnsubscribeFromPoints();
            _ownUnitsGrid.Clear();
            if (_ownBuildingsGrid != null)
                _ownBuildingsGrid.Clear();
            _unitTiles.Clear();
            _commandBadges.Clear();
            _scoreBadges.Clear();
            _chargeStrips.Clear();
            _chargesShown.Clear();
            _displayedUnits.Clear();

            var myUnits = ClientManager.Instance.GetMyUnits(true);
            // Read before the tiles are built so the currently selected unit's new tile starts
            // highlighted.
            UnitData selected = GameLogicInterfaceController.Instance.selectedCell?.unitData;

            int buildingCount = 0;
            foreach (var unit in myUnits)
            {
                bool isBuilding = IsBuildingUnit(unit);
                var tile = BuildTile(unit, unit == selected, isBuilding);
                _unitTiles[unit] = tile;

                if (isBuilding)
                {
                    // Without a buildings grid, a building tile is still built and stored in the
                    // maps but is neither shown nor counted.
                    if (_ownBuildingsGrid != null)
                    {
                        _ownBuildingsGrid.Add(tile);
                        buildingCount++;
                    }
                }
                else
                {
                    _ownUnitsGrid.Add(tile);
                    _displayedUnits.Add(unit); // Tab-перебор только по юнитам
                }
            }

            SetBuildingsRowVisible(buildingCount > 0);
            // Rewatched after every refresh so points found now are covered; the old subscriptions
            // are dropped first.
            WatchAllPointsOwners();
        }

        // Наблюдаем playerInfo.OnValueChanged по всем точкам на сцене — плитки
        // пересобираются только когда точку захватил или потерял сам игрок:
        // чужие перемены не должны сбивать выделение плиток.
        void WatchAllPointsOwners()
        {
            // Dropping the previous subscriptions first keeps each point's handler from being
            // added twice across refreshes.
            UnwatchPointsOwners();
            // Inactive points are skipped, and the order of the returned points is not sorted.
            foreach (var point in FindObjectsByType<IsCapturable>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                point.playerInfo.OnValueChanged += OnPointOwnerChanged;
                _watchedPoints.Add(point);
            }
        }

        void UnwatchPointsOwners()
        {
            foreach (var point in _watchedPoints)
                if (point != null)
                    point.playerInfo.OnValueChanged -= OnPointOwnerChanged;
            _watchedPoints.Clear();
        }

        void OnPointOwnerChanged(PlayerInfo oldOwner, PlayerInfo newOwner)
        {
            if (_placementMode)
                return; // панель подбора не должна трогаться сменой владельца

            // Without the player's own id no change can be attributed to them, so nothing is
            // rebuilt.
            string myId = ClientManager.InfoAboutMe?.PlayerGlobalId;
            if (string.IsNullOrEmpty(myId))
                return;

            // E.g. the player taking a point from someone else sets youGot and rebuilds, so the
            // point appears among buildings; a transfer between two other players is ignored.
            bool youLost = oldOwner != null && oldOwner.PlayerGlobalId == myId;
            bool youGot = newOwner != null && newOwner.PlayerGlobalId == myId;
            if (!youLost && !youGot)
                return;

            RefreshUnitTiles();
        }

        void SetBuildingsRowVisible(bool visible)
        {
            if (_ownBuildingsRow != null)
                _ownBuildingsRow.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        VisualElement BuildTile(UnitData unit, bool isSelected, bool isBuilding)
        {
            VisualElement tile = new VisualElement();
            tile.AddToClassList("unit-tile");
            if (isBuilding)
                tile.AddToClassList("building-tile");

            // Ratio of current to maximum health; a maximum of zero or less gives 0 instead of
            // dividing.
            float hpPercent = unit.maxHealth > 0 ? unit.getHealth() / unit.maxHealth : 0f;
            // Selection wins over damage, so a selected tile never also gets the damaged style;
            // e.g. 40 of 100 health marks an unselected tile as damaged.
            if (isSelected)
                tile.AddToClassList("unit-tile-selected");
            else if (hpPercent < 0.5f)
                tile.AddToClassList("unit-tile-damaged");

            Label nameLabel = new Label();
            nameLabel.AddToClassList("unit-tile-name");
            nameLabel.text = ShortNameOf(unit);
            tile.Add(nameLabel);

            VisualElement hpBg = new VisualElement();
            hpBg.AddToClassList("unit-hp-bg");

            VisualElement hpFill = new VisualElement();
            hpFill.AddToClassList("unit-hp-fill");
            hpFill.style.width = Length.Percent(hpPercent * 100f);
            // E.g. 25 of 100 health gets both the damaged tile and this fill colour, while 40 of
            // 100 gets only the damaged tile.
            if (hpPercent < 0.3f)
                hpFill.style.backgroundColor = new Color(1f, 0.41f, 0.31f);
            hpBg.Add(hpFill);
            tile.Add(hpBg);

            // Полоски зарядов: заполнены = осталось, пусты = потрачено.
            // Скрыта у юнитов без зарядов (Charges.max == 0).
            VisualElement chargesStrip = new VisualElement();
            chargesStrip.AddToClassList("unit-charges");
            chargesStrip.style.display = DisplayStyle.None; // наполняется UpdateChargeStrips
            // Клики проходят сквозь полоску на плитку.
            chargesStrip.pickingMode = PickingMode.Ignore;
            tile.Add(chargesStrip);
            // Registered here so the next UpdateChargeStrips, finding no drawn value yet, fills
            // it.
            _chargeStrips[unit] = chargesStrip;

            // У юнитов справа — значок команды, у построек — очки за ход.
            if (!isBuilding)
            {
                Label badge = new Label();
                badge.AddToClassList("unit-command-badge");
                SetBadge(badge, GetPlayerCommand(unit));
                tile.Add(badge);
                _commandBadges[unit] = badge;
            }
            else
            {
                Label score = new Label();
                score.AddToClassList("unit-score-badge");
                SetScoreBadge(score, unit);
                tile.Add(score);
                _scoreBadges[unit] = score;

                if (unit is IsCapturable capturable)
                {
                    // The point is recorded so UnsubscribeFromPoints can remove this listener
                    // before the next rebuild.
                    capturable.OnCaptureStatusChanged.AddListener(OnPointStatusChanged);
                    _subscribedPoints.Add(capturable);
                }
            }

            UnitData capturedUnit = unit;
            // Клик по плитке выбирает юнита.
            tile.RegisterCallback<ClickEvent>(_ => SelectUnit(capturedUnit));
            return tile;
        }

        // Tab — следующий по списку плиток юнит, стоящий на клетке; после
        // последнего возвращает к началу.
        void SelectNextUnit()
        {
            if (_displayedUnits.Count == 0)
                return;

            UnitData selected = GameLogicInterfaceController.Instance.selectedCell?.unitData;
            int currentIndex = _displayedUnits.IndexOf(selected);
            // With no selection or a unit not in the list, the start is -1 so the first step lands
            // on index 0.
            int startIndex = currentIndex >= 0 ? currentIndex : -1;
            for (int step = 1; step <= _displayedUnits.Count; step++)
            {
                // E.g. 4 units with index 3 selected tries 0, 1, 2, then 3; after at most Count
                // steps the loop ends, so the current unit can be chosen again if it is the only
                // one on a cell.
                int i = (startIndex + step) % _displayedUnits.Count;
                UnitData unit = _displayedUnits[i];
                if (unit != null && unit.location != null)
                {
                    SelectUnit(unit);
                    return;
                }
            }
        }

        // Выделяет клетку юнита и наводит на неё камеру.
        void SelectUnit(UnitData unit)
        {
            // Юнит без клетки выбрать нельзя — просто ничего не делаем.
            if (unit == null || unit.location == null)
                return;

            GameLogicInterfaceController.Instance.SelectCell(unit.location);

            // Camera focus is optional: without a main camera or a FreeFlyCamera2 on it, only the
            // cell is selected.
            if (Camera.main == null)
                return;
            FreeFlyCamera2 cam = Camera.main.GetComponent<FreeFlyCamera2>();
            if (cam != null)
                cam.FocusCameraOnCell(unit.location);
        }

        void UpdateCommandBadges()
        {
            foreach (var kvp in _commandBadges)
            {
                var unit = kvp.Key;
                SetBadge(kvp.Value, GetPlayerCommand(unit));
            }
        }

        static CommandItem GetPlayerCommand(UnitData unit)
        {
            if (unit == null || ClientManager.Instance == null)
                return null;

            // Команда показывается только у юнитов, которые ClientManager
            // числит среди юнитов с командами.
            var withCommands = ClientManager.Instance.GetUnitsWithCommands();
            // A unit not in this list shows "-" even when its commandItem is set.
            for (int i = 0; i < withCommands.Count; i++)
                if (withCommands[i] == unit)
                    return unit.commandItem;

            return null;
        }

        void UpdateTileHighlights(UnitData selectedUnit)
        {
            foreach (var kvp in _unitTiles)
            {
                var unit = kvp.Key;
                var tile = kvp.Value;
                // Health is read again here, so damage marks follow current health rather than the
                // health when the tile was built.
                float hpPercent = unit.maxHealth > 0 ? unit.getHealth() / unit.maxHealth : 0f;

                tile.RemoveFromClassList("unit-tile-selected");
                tile.RemoveFromClassList("unit-tile-damaged");

                if (unit == selectedUnit)
                    tile.AddToClassList("unit-tile-selected");
                else if (hpPercent < 0.5f)
                    tile.AddToClassList("unit-tile-damaged");
            }
        }

        void OnPointStatusChanged(IsCapturable point)
        {
            if (point == null)
                return;
            // Only points with a score badge on screen are updated; others are ignored.
            if (_scoreBadges.TryGetValue(point, out Label score))
                SetScoreBadge(score, point);
        }

        void UnsubscribeFromPoints()
        {
            foreach (var point in _subscribedPoints)
                if (point != null)
                    point.OnCaptureStatusChanged.RemoveListener(OnPointStatusChanged);
            _subscribedPoints.Clear();
        }

        static void SetScoreBadge(Label badge, UnitData unit)
        {
            badge.RemoveFromClassList("score-badge-empty");
            badge.RemoveFromClassList("score-badge-blocked");

            // A building that is not a capture point always shows "-".
            if (!(unit is IsCapturable point))
            {
                badge.text = "-";
                badge.tooltip = "No score per turn";
                badge.AddToClassList("score-badge-empty");
                return;
            }

            int score = point.GetScorePerTurn();
            // Checked before the score test, so a blocked point shows "×" with its score, e.g.
            // "×2", even when that score is 0 or below.
            if (point.ScoreBlocked.Value)
            {
                badge.text = "×" + score;
                badge.tooltip = $"Score blocked by enemy unit in zone (losing {score} per turn)";
                badge.AddToClassList("score-badge-blocked");
                return;
            }
            // A zero or negative score shows "-" with the empty style.
            if (score <= 0)
            {
                badge.text = "-";
                badge.tooltip = "No score per turn";
                badge.AddToClassList("score-badge-empty");
                return;
            }

            // E.g. a score of 3 shows "+3" with no extra style.
            badge.text = "+" + score;
            badge.tooltip = $"{score} score per turn";
        }

        static void SetBadge(Label badge, CommandItem commandItem)
        {
            // The empty style is cleared first because the same badge is reused across updates.
            badge.RemoveFromClassList("empty-command");
            if (commandItem != null)
            {
                // Имя команды; если оно пустое — имя типа команды.
                if (commandItem.CommandType.DisplayName != "")
                    badge.text = commandItem.CommandType.DisplayName;
                else
                    badge.text = commandItem.CommandType.GetType().Name;
                return;
            }

            // A unit with no command shows "-" with the empty style.
            badge.text = "-";
            badge.AddToClassList("empty-command");
        }
    }
}
