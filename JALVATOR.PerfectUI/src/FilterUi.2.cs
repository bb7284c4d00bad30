/*
 * Filters the crafting panel's recipe list by category, by typed search words and by the
 * only-available toggle, and builds the controls for these on the panel. BeforeRecipeList runs
 * with the recipe list: it makes sure one FilterUi exists for the given InventoryGui, counts the
 * listed recipes per category, shows and lays out the search strip, the category column and the
 * food sort buttons, and then removes every recipe that Matches rejects. The filter state is
 * static, so it outlives a rebuilt instance. Typing, clicking a category or cycling changes that
 * state and calls Refresh, which asks the InventoryGui to update its crafting panel. Update hides
 * everything and clears the filter once the player has left the station.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// The crafting panel's recipe filter: a search strip to the right of the craft
    /// and upgrade tabs, a column of category buttons under the repair button, and
    /// food sort buttons at a cauldron.
    ///
    /// Everything is built once per InventoryGui and shown and hidden with the
    /// station.
    /// </summary>
    internal sealed class FilterUi : MonoBehaviour
    {
        /// <summary>
        /// Space between the rightmost visible tab and the left end of the search strip, in
        /// _holder's local units.
        /// </summary>
        private const float SearchGap = 8f;
        /// <summary>
        /// Space between the panel's right edge and the right end of the strip, or of the food sort
        /// buttons when they are shown.
        /// </summary>
        private const float RightMargin = 10f;
        /// <summary>
        /// Space between Repair and the top of the column, and between the column's foot and the
        /// panel's bottom.
        /// </summary>
        private const float ColumnGap = 8f;
        /// <summary>
        /// Space between two category buttons, and between two food sort buttons.
        /// </summary>
        private const float ButtonGap = 4f;

        /// <summary>
        /// The single live instance; Ensure replaces it when a different InventoryGui asks.
        /// </summary>
        private static FilterUi _instance;
        /// <summary>
        /// Indexed by the category's int value over 11 slots; slot 0 also gets a button and is
        /// cycled through like the others.
        /// </summary>
        private readonly CategoryButton[] _buttons = new CategoryButton[11];
        /// <summary>
        /// Recipes per category, refilled by Count on each call; slot 0 is raised for every listed
        /// recipe, so it holds the total.
        /// </summary>
        private readonly int[] _counts = new int[11];
        private readonly bool[] _new = new bool[11];
        /// <summary>
        /// The icon of the first counted recipe in each category, used in Layout when the category
        /// has no icon of its own.
        /// </summary>
        private readonly Sprite[] _fallbackIcons = new Sprite[11];
        /// <summary>
        /// One button per sort mode, created with the FoodSortBy values 1, 2 and 3.
        /// </summary>
        private readonly FoodSort.SortButton[] _foodSort = new FoodSort.SortButton[3];

        private static Category _category = Category.All;
        /// <summary>
        /// The lower-cased search words; an empty array means no search is applied.
        /// </summary>
        private static string[] _words = Array.Empty<string>();
        private static string _searchTextsLanguage;

        // The lower-cased search text of each recipe, cleared when the language changes
        private static readonly Dictionary<Recipe, string> SearchTexts =
            new Dictionary<Recipe, string>();

        // The names of the items the player carries, for the upgrade tab
        private static readonly HashSet<string> Owned = new HashSet<string>();

        /// <summary>
        /// Held in a static field, so RemoveAll gets the same delegate on each call; it reads
        /// _matchPlayer and _matchUpgrade, which must be set first.
        /// </summary>
        private static readonly Predicate<Recipe> Hidden = r => !Matches(r);

        private InventoryGui _gui;
        private RectTransform _holder;
        private TMP_InputField _search;
        private RectTransform _searchClip;
        private RectTransform _column;

        // The parent of _column: a child of the crafting panel that spans it, placed
        // at the background's sibling index.
        private RectTransform _columnHolder;
        /// <summary>
        /// Ensure also looks for this name when it clears leftovers from the crafting panel.
        /// </summary>
        private const string ColumnHolderName = "JALVATOR_PerfectUI_ColumnHolder";
        /// <summary>
        /// True from SetShown(true) until SetShown(false); Cycle, FocusSearch and Update check it.
        /// </summary>
        private bool _shown;

        private TMP_Text _searchHint;
        private TMP_Text _prevHint;
        private TMP_Text _nextHint;
        private TMP_Text _foodHint;
        private bool _hasFood;
        /// <summary>
        /// The unscaled time at which the tip opened by Cycle is hidden; 0 means no tip is waiting.
        /// </summary>
        private float _tipUntil;

        // The player and tab that Matches checks availability against
        private static Player _matchPlayer;
        private static bool _matchUpgrade;

        /// <summary>
        /// False whenever the filter is hidden, so a field that still holds focus has no effect on
        /// callers once the player leaves the station.
        /// </summary>
        internal static bool SearchFocused =>
            _instance != null && _instance._shown &&
            _instance._search != null && _instance._search.isFocused;

        /// <summary>
        /// True when any of the three filters would hide recipes; BeforeRecipeList skips RemoveAll
        /// otherwise.
        /// </summary>
        private static bool Filtering =>
            _category != Category.All || _words.Length > 0 || OnlyAvailable.Active;

        /// <summary>
        /// Does nothing when no instance exists.
        /// </summary>
        internal static void RefreshPanel() => _instance?.Refresh();

        /// <summary>
        /// Count the recipes in each category, lay out the search strip and the
        /// category column, and remove the recipes the filter hides.
        /// </summary>
        internal static void BeforeRecipeList(InventoryGui gui, List<Recipe> recipes)
        {
            // With no station the controls are hidden and the list is left whole.
            Player player = Player.m_localPlayer;
            if (player == null || player.GetCurrentCraftingStation() == null)
            {
                if (_instance != null) { _instance.SetShown(false); }
                return;
            }

            FilterUi filter = Ensure(gui);
            if (filter == null) { return; }

            // Loaded before Count and Matches, which both ask OnlyAvailable.Active.
            OnlyAvailable.Load(player);

            // A search typed while the setting was on is dropped
            if (!ModConfig.Search.Value && _words.Length > 0)
            {
                _words = Array.Empty<string>();
                filter._search?.SetTextWithoutNotify(string.Empty);
            }

            // With the column turned off, a category chosen earlier would filter the list with no
            // visible button, so it goes back to All.
            if (!ModConfig.CategoryColumn.Value || !StationSettings.Categories)
            { _category = Category.All; }

            // Matches takes only the recipe, so the player and tab are stored here before
            // RemoveAll runs.
            _matchPlayer = player;
            _matchUpgrade = gui.InUpradeTab();
            // Count must run before Layout, which reads the counts and _hasFood, and before the
            // Filtering check, because Count may move _category back to All.
            filter.Count(player, recipes);
            filter.SetShown(true);
            filter.Layout();
            if (Filtering) { recipes.RemoveAll(Hidden); }
        }

        /// <summary>Back to a full, unfiltered list.</summary>
        internal static void Reset()
        {
            // Clears the filter without refreshing the list; Update refreshes after its own call.
            _category = Category.All;
            _words = Array.Empty<string>();
            if (_instance != null && _instance._search != null)
            {
                // The field loses focus before its text is cleared; SetTextWithoutNotify keeps
                // OnSearchChanged and its Refresh from running.
                if (_instance._search.isFocused)
                { _instance._search.DeactivateInputField(false); }
                _instance._search.SetTextWithoutNotify(string.Empty);
            }
        }

        internal static void Destroy()
        {
            // Tips are destroyed even when no instance exists.
            CategoryTip.DestroyAll();
            if (_instance != null)
            {
                UnityEngine.Object.Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        private void OnDestroy()
        {
            // _columnHolder is a sibling of this object, not a child, so destroying this object
            // alone would leave the column behind.
            OnlyAvailable.Destroy();
            if (_columnHolder != null) { UnityEngine.Object.Destroy(_columnHolder.gameObject); }
        }

        /// <summary>One category each way, skipping empty ones.</summary>
        internal static void Cycle(int direction)
        {
            // Only steps while the column is visible, so a hidden column cannot change the
            // category.
            FilterUi filter = _instance;
            if (filter == null || !filter._shown || !filter._column.gameObject.activeSelf) { return; }

            // Adding 11 keeps the step non-negative for direction -1: from 0, (0 - 1 + 11) % 11 =
            // 10. The loop stops at the first slot with recipes; after 11 steps it is back at the
            // start, and then nothing changes.
            int next = (int)_category;
            for (int i = 0; i < 11; i++)
            {
                next = (next + direction + 11) % 11;
                if (filter._counts[next] > 0) { break; }
            }
            if (next == (int)_category) { return; }

            _category = (Category)next;
            filter.Refresh();

            CategoryButton chosen = filter._buttons[next];
            if (chosen != null && chosen.gameObject.activeInHierarchy)
            {
                // The name and count stay up for 1.5 s
                CategoryTip.Show(filter._gui, chosen.Rect, Categories.Name(_category),
                    Categories.RecipesWord() + ": " + filter._counts[next], false, false, false);
                // Update hides the tip once this time has passed.
                filter._tipUntil = Time.unscaledTime + 1.5f;
            }
        }

        internal static void FocusSearch()
        {
            if (_instance != null && _instance._shown && _instance._search != null)
            { _instance._search.ActivateInputField(); }
        }

        private void Update()
        {
            // Gamepad hints show only while the controls are shown and a gamepad is in use; the
            // category hints also need a visible column.
            bool pad = _shown && Gamepad.Active;
            Gamepad.Show(_searchHint, pad, "JoyRStickUp");
            OnlyAvailable.ShowPadHint(pad);

            bool columnShown = pad && _column != null && _column.gameObject.activeSelf;
            Gamepad.Show(_prevHint, columnShown, "JoyRStickLeft");
            Gamepad.Show(_nextHint, columnShown, "JoyRStickRight");
            // Resetting to 0 makes this hide run only once per tip.
            if (_tipUntil > 0f && Time.unscaledTime > _tipUntil)
            { _tipUntil = 0f; CategoryTip.Hide(); }

            // The station was left while the panel was shown
            if (_shown)
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.GetCurrentCraftingStation() == null)
                {
                    bool wasActive = Filtering;   // before Reset clears the filter
                    Reset();
                    SetShown(false);
                    // The panel is updated only if something had been filtered, to show every
                    // recipe again.
                    if (wasActive && InventoryGui.IsVisible()) { _gui.UpdateCraftingPanel(false); }
                }
            }
        }

        /// <summary>
        /// All three tests must pass. Each search word must appear in the recipe's text as a
        /// substring, in any order. Both sides were lower-cased with ToLowerInvariant, so the
        /// ordinal comparison matches regardless of case; "iron nail" keeps a recipe whose name or
        /// any requirement's name holds "iron" and "nail".
        /// </summary>
        private static bool Matches(Recipe recipe)
        {
            if (OnlyAvailable.Active && !OnlyAvailable.Available(_matchPlayer, recipe, _matchUpgrade))
            { return false; }

            if (_category != Category.All && Categories.Of(recipe) != _category) { return false; }

            if (_words.Length == 0) { return true; }
            string text = SearchText(recipe);
            foreach (string word in _words)
            {
                if (text.IndexOf(word, StringComparison.Ordinal) < 0) { return false; }
            }
            return true;
        }

        /// <summary>The recipe's name and its requirements' names, lower-cased and
        /// cached per recipe until the language changes.</summary>
        private static string SearchText(Recipe recipe)
        {
            // Read on every call, so a change of language clears all cached texts before the next
            // lookup.
            string language = Localization.instance.GetSelectedLanguage();
            if (language != _searchTextsLanguage) { SearchTexts.Clear(); _searchTextsLanguage = language; }

            if (!SearchTexts.TryGetValue(recipe, out string text))
            {
                // The item's name comes first, then each requirement's name after a newline, which
                // keeps a word without a newline from matching across two names.
                StringBuilder b = new StringBuilder(Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name));
                if (recipe.m_resources != null)
                {
                    foreach (Piece.Requirement r in recipe.m_resources)
                    {
                        if (r != null && r.m_resItem != null)
                        { b.Append('\n').Append(Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)); }
                    }
                }
                text = b.ToString().ToLowerInvariant();
                SearchTexts[recipe] = text;
            }
            return text;
        }

        /// <summary>
        /// Counts only what the current tab would list, and also what the only-available filter
        /// lets through, but ignores the search words and the chosen category. Each category's
        /// count therefore stays the same while the player types.
        /// </summary>
        private void Count(Player player, List<Recipe> recipes)
        {
            bool upgrade = _gui.InUpradeTab();

            // For upgrade recipes: the names of the items the player carries
            if (upgrade)
            {
                Owned.Clear();
                // Items are matched by their shared name, so any carried copy of an item counts.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) { Owned.Add(item.m_shared.m_name); }
            }

            // Reused arrays: no allocation per refresh
            Array.Clear(_counts, 0, _counts.Length);
            Array.Clear(_new, 0, _new.Length);
            Array.Clear(_fallbackIcons, 0, _fallbackIcons.Length);
            _hasFood = false;

            foreach (Recipe recipe in recipes)
            {
                if (recipe == null || recipe.m_item == null) { continue; }
                ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;

                bool listed = upgrade
                    ? shared.m_maxQuality > 1 && Owned.Contains(shared.m_name)   // an owned item that can be upgraded
                    : !recipe.m_noCraftOnlyUpgrade;

                if (!listed) { continue; }
                if (OnlyAvailable.Active && !OnlyAvailable.Available(player, recipe, upgrade)) { continue; }

                int category = (int)Categories.Of(recipe);
                // Food is only noted on the craft tab.
                _hasFood |= !upgrade && FoodSort.IsFood(shared);
                _counts[category]++;
                _counts[0]++;

                if (!upgrade && NewRecipes.IsNew(player, recipe))
                { _new[category] = true; _new[0] = true; }
                if (_fallbackIcons[category] == null)
                { _fallbackIcons[category] = recipe.m_item.m_itemData.GetIcon(); }
            }

            // Otherwise a category whose last recipe has gone would hide every recipe.
            if (_counts[(int)_category] == 0) { _category = Category.All; }   // the last of this one just went
        }

        /// <summary>Shows or hides the search strip; the column and the sort buttons
        /// are only hidden here, Layout shows them.</summary>
        private void SetShown(bool shown)
        {
            // Hiding also hides the column and the sort buttons, but showing leaves them for
            // Layout to decide.
            _shown = shown;
            OnlyAvailable.Shift(shown && ModConfig.OnlyAvailableButton.Value);
            if (_searchClip != null) { _searchClip.gameObject.SetActive(shown && ModConfig.Search.Value); }
            if (_column != null && !shown) { _column.gameObject.SetActive(false); }
            if (!shown) { ShowFoodSort(false); }
        }

        private static FilterUi Ensure(InventoryGui gui)
        {
            // A different InventoryGui means the old instance and its objects are destroyed and
            // all controls are built again.
            if (_instance != null && _instance._gui == gui) { return _instance; }
            Destroy();

            // Leftovers of an earlier instance that is no longer tracked
            for (int i = gui.m_crafting.childCount - 1; i >= 0; i--)
            {
                Transform child = gui.m_crafting.GetChild(i);
                if (child.name == "JALVATOR_PerfectUI" || child.name == ColumnHolderName)
                { UnityEngine.Object.DestroyImmediate(child.gameObject); }
            }

            // Any failure while building destroys the partial instance and returns null, and
            // BeforeRecipeList then leaves the list unfiltered.
            try
            {
                GameObject go = new GameObject("JALVATOR_PerfectUI", typeof(RectTransform));
                go.layer = gui.m_crafting.gameObject.layer;
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(gui.m_crafting, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                _instance = go.AddComponent<FilterUi>();
                _instance._gui = gui;
                _instance._holder = rt;
                _instance.BuildSearch();
                _instance.BuildColumn();
                _instance.BuildFoodSort();
                OnlyAvailable.Build(gui, rt);
                return _instance;
            }
            catch (Exception e)
            {
                PerfectUIPlugin.Log.LogError("Could not build the crafting filter: " + e);
                Destroy();
                return null;
            }
        }

        private void BuildSearch()
        {
            // Without a field to copy, _search stays null: Layout skips the strip and the search
            // words stay empty.
            if (BuildField.Original == null)
            {
                PerfectUIPlugin.Log.LogWarning("The build menu has no search field to copy: no recipe search.");
                return;
            }

            GameObject clipGo = new GameObject("JALVATOR_PerfectUI_SearchClip", typeof(RectTransform), typeof(RectMask2D));
            clipGo.layer = _holder.gameObject.layer;
            _searchClip = (RectTransform)clipGo.transform;
            _searchClip.SetParent(_holder, false);

            _search = BuildField.Copy(_searchClip, "JALVATOR_PerfectUI_Search");
            GameObject go = _search.gameObject;

            // The field reaches below the clip by its sprite's bottom border
            Image panelBack = go.GetComponent<Image>();
            // The sprite's bottom border in pixels, divided by pixels per unit times the
            // multiplier, gives its height in local units; with a border of 24, 1 pixel per unit
            // and a multiplier of 2 it is 12.
            float shadow = panelBack != null && panelBack.sprite != null && panelBack.pixelsPerUnit > 0
                ? panelBack.sprite.border.y / (panelBack.pixelsPerUnit * panelBack.pixelsPerUnitMultiplier)
                : 0f;
            // A measured border is clamped to 2 to 16; when none can be measured, 8 is used.
            shadow = shadow > 0 ? Mathf.Clamp(shadow, 2f, 16f) : 8f;

            RectTransform goRT = (RectTransform)go.transform;
            goRT.anchorMin = Vector2.zero;
            goRT.anchorMax = Vector2.one;
            goRT.pivot = new Vector2(0.5f, 0.5f);
            // Stretched over the clip but reaching shadow units lower; the clip's RectMask2D cuts
            // that part off.
            goRT.offsetMin = new Vector2(0f, -shadow);
            goRT.offsetMax = Vector2.zero;

            // The text area is moved back up by the same amount
            RectTransform textArea = go.transform.Find("Text Area") as RectTransform;
            // Keeps the text inside the part of the field the clip shows.
            if (textArea != null) { textArea.offsetMin += new Vector2(0f, shadow); }

            _search.onValueChanged.AddListener(OnSearchChanged);

            _searchHint = Gamepad.Hint(go.transform, "JoyRStickUp", "JALVATOR_PerfectUI_PadHint",
                _search.textComponent);
            RectTransform hintRT = _searchHint.rectTransform;
            hintRT.anchorMin = hintRT.anchorMax = new Vector2(1f, 0.5f);
            hintRT.pivot = new Vector2(1f, 0.5f);
            hintRT.sizeDelta = new Vector2(26f, 26f);
            // The field's centre sits shadow / 2 below the visible part's centre, so the hint is
            // raised by that much.
            hintRT.anchoredPosition = new Vector2(-6f, shadow / 2f);

            Look.ClearButton.Attach(_search, hintRT, shadow / 2f, 30f);

            // Scale and rotation are set to identity under the clip, whatever the copied field
            // carried.
            goRT.localScale = Vector3.one;

            goRT.localRotation = Quaternion.identity;
        }

        /// <summary>Three sort buttons, shown only at a cauldron that has food recipes,
        /// at the right end of the tabs' row; the search strip leaves them room.</summary>
        private void BuildFoodSort()
        {
            for (int i = 0; i < _foodSort.Length; i++)
            {
                // Each button is modelled on the Repair button and hidden until Layout shows it.
                _foodSort[i] = FoodSort.SortButton.Create(_holder, _gui.m_repairButton, (ModConfig.FoodSortBy)(i + 1));
                _foodSort[i].gameObject.SetActive(false);
            }

            // The gamepad hint sits at the first button's top-left corner
            _foodHint = Gamepad.Hint(_foodSort[0].transform, "JoyRStick", "JALVATOR_PerfectUI_PadFoodSort",
                _gui.m_recipeName);
            RectTransform hintRT = _foodHint.rectTransform;
            hintRT.anchorMin = hintRT.anchorMax = new Vector2(0f, 1f);
            hintRT.pivot = new Vector2(0.5f, 0.5f);
            hintRT.anchoredPosition = Vector2.zero;
            hintRT.sizeDelta = new Vector2(20f, 20f);
            _foodHint.fontSize = 14f;
        }

        private void ShowFoodSort(bool shown)
        {
            foreach (FoodSort.SortButton b in _foodSort)
            {
                // Only toggles buttons whose state differs.
                if (b != null && b.gameObject.activeSelf != shown) { b.gameObject.SetActive(shown); }
            }
        }

        private void BuildColumn()
        {
            // The column lives outside _holder, under its own holder
            GameObject holderGo = new GameObject(ColumnHolderName, typeof(RectTransform));
            holderGo.layer = _holder.gameObject.layer;
            _columnHolder = (RectTransform)holderGo.transform;
            _columnHolder.SetParent(_gui.m_crafting, false);
            _columnHolder.anchorMin = Vector2.zero;
            _columnHolder.anchorMax = Vector2.one;
            _columnHolder.offsetMin = Vector2.zero;
            _columnHolder.offsetMax = Vector2.zero;
            Transform bkg = _gui.m_crafting.Find("Bkg");
            _columnHolder.SetSiblingIndex(bkg != null ? bkg.GetSiblingIndex() : 0);

            GameObject go = new GameObject("JALVATOR_PerfectUI_Categories", typeof(RectTransform));
            go.layer = _holder.gameObject.layer;
            _column = (RectTransform)go.transform;
            _column.SetParent(_columnHolder, false);
            // A zero-size rect at _holder's origin. Anything Placed inside it lands where a rect
            // in _holder's space would, because _columnHolder spans the same panel as _holder.
            Place(_column, new Rect(0, 0, 0, 0));

            Button prototype = _gui.m_repairButton;
            for (int i = 0; i < 11; i++)
            { _buttons[i] = CategoryButton.Create((Category)i, _column, prototype, OnCategoryClicked); }

            // Gamepad hints for the previous and the next category
            TMP_Text prototypeText = _gui.m_recipeName;
            _prevHint = Gamepad.Hint(_column, "JoyRStickLeft", "JALVATOR_PerfectUI_PadPrev", prototypeText);
            _nextHint = Gamepad.Hint(_column, "JoyRStickRight", "JALVATOR_PerfectUI_PadNext", prototypeText);
            // Stays inactive until Layout finds enough categories.
            go.SetActive(false);
        }

        private void Layout()
        {
            // Rects here are in _holder's local space, as LocalRect returns them and Place expects
            // them.
            Rect panel = _holder.rect;

            if (_search != null)
            {
                // The strip starts to the right of the rightmost visible tab
                Rect above = default;
                bool anchored = false;

                // The only-available button, arranged from the tabs' unshifted places
                if (OnlyAvailable.Button != null && _gui.m_tabCraft != null && ModConfig.OnlyAvailableButton.Value)
                {
                    // The shift is undone while the tabs are measured and applied again right
                    // after, so Arrange sees the tabs' own places.
                    OnlyAvailable.Shift(false);
                    Rect craft = LocalRect((RectTransform)_gui.m_tabCraft.transform);
                    Rect upgrade = _gui.m_tabUpgrade != null
                        ? LocalRect((RectTransform)_gui.m_tabUpgrade.transform) : craft;
                    float listLeft = _gui.m_recipeListRoot != null
                        && _gui.m_recipeListRoot.parent is RectTransform list
                        ? LocalRect(list).xMin : craft.xMin;
                    Place(OnlyAvailable.Button, OnlyAvailable.Arrange(craft, _gui.m_tabCraft.gameObject.activeSelf,
                        upgrade, _gui.m_tabUpgrade != null && _gui.m_tabUpgrade.gameObject.activeSelf, listLeft));
                }
                OnlyAvailable.Shift(ModConfig.OnlyAvailableButton.Value);

                foreach (Button b in new[] { _gui.m_tabCraft, _gui.m_tabUpgrade })
                {
                    if (b == null || !b.gameObject.activeSelf) { continue; }
                    Rect r = LocalRect((RectTransform)b.transform);
                    // Keeps the visible tab with the largest right edge.
                    if (!anchored || r.xMax > above.xMax) { above = r; anchored = true; }
                }
                // Without a visible tab, a fixed rect near the panel's top left stands in.
                if (!anchored) { above = new Rect(panel.xMin, panel.yMax - 76f, 220f, 32f); }

                // The sort buttons at the right end of the tabs' row, right to left
                bool foodSort = _hasFood && ModConfig.FoodSortButtons.Value && FoodSort.AtCauldron();
                ShowFoodSort(foodSort);
                Gamepad.Show(_foodHint, foodSort && Gamepad.Active && ModConfig.GamepadControls.Value,
                    "JoyRStick");
                float clipRight = panel.xMax - RightMargin;
                if (foodSort)
                {
                    // Square buttons as high as the tab, placed right to left from clipRight. With
                    // clipRight 390 and height 32 they start at x 358, 322 and 286; clipRight ends
                    // at 390 - 3 × 36 - 4 = 278, where the strip stops.
                    float side = above.height;
                    for (int i = _foodSort.Length - 1; i >= 0; i--)
                    {
                        if (_foodSort[i] == null) { continue; }
                        Place(_foodSort[i].Rect, new Rect(clipRight - side, above.yMin, side, side));
                        _foodSort[i].Refresh();
                        clipRight -= side + ButtonGap;
                    }
                    clipRight -= ButtonGap;   // the gap before them
                }

                // The strip runs from 8 units right of the chosen tab to clipRight, at the tab's
                // height.
                Place(_searchClip, Rect.MinMaxRect(above.xMax + SearchGap, above.yMin, clipRight, above.yMax));
            }

            // The holder goes before the tabs' parent when both share a parent
            Transform crafting = _gui.m_tabCraft != null ? _gui.m_tabCraft.transform.parent : null;
            // Moving the holder to the index of the tabs' parent puts that parent after it, so the
            // tabs are drawn over the holder.
            if (crafting != null && crafting.parent == _holder.parent
                && _holder.GetSiblingIndex() > crafting.GetSiblingIndex())
            { _holder.SetSiblingIndex(crafting.GetSiblingIndex()); }

            int nonEmpty = 0;
            for (int i = 0; i < 11; i++) { if (_counts[i] > 0) { nonEmpty++; } }

            // Slot 0 is raised for every listed recipe, so a single category alone gives a count
            // of at most 2 and the column stays hidden.
            bool show = nonEmpty > 2 && ModConfig.CategoryColumn.Value && StationSettings.Categories;
            _column.gameObject.SetActive(show);
            if (!show) { return; }

            // Each button is at most Repair's size; the column fits between Repair and
            // the panel's bottom
            Rect repair = _gui.m_repairButton != null ? LocalRect((RectTransform)_gui.m_repairButton.transform) : new Rect(panel.xMin - 69f, panel.yMax - 190f, 64f, 64f);

            // When auto-repair hides Repair, the column starts at Repair's top and takes its
            // place.
            float topLimit = AutoRepair.HidesButton ? repair.yMax : repair.yMin - ColumnGap;
            float bottomLimit = panel.yMin + ColumnGap;
            // Buttons share the height left after the gaps, capped at Repair's width. With
            // topLimit 300, bottomLimit 8 and 5 categories: (300 - 8 - 4 × 4) / 5 = 55.2, below a
            // width of 64, so 55.2.
            float size = Mathf.Min(repair.width, (topLimit - bottomLimit - ButtonGap * (nonEmpty - 1)) / nonEmpty);
            // Buttons are right-aligned with Repair's right edge.
            float left = repair.xMax - size;
            float y = topLimit;

            for (int i = 0; i < 11; i++)
            {
                CategoryButton b = _buttons[i];
                if (b == null) { continue; }

                bool present = _counts[i] > 0;
                b.gameObject.SetActive(present);
                if (!present) { continue; }

                Place(b.Rect, new Rect(left, y - size, size, size));
                // Records where the button was just placed.
                b.SetRest(b.Rect.anchoredPosition);
                // The category's own icon first, then the first counted recipe's icon, then the
                // current station's icon.
                b.SetIcon(Categories.Icon((Category)i) ?? _fallbackIcons[i] ?? CurrentStationIcon());
                b.SetSelected(i == (int)_category);
                b.SetNew(_new[i]);
                b.SetTooltip(Categories.Name((Category)i), _counts[i]);
                y -= size + ButtonGap;
            }

            // Both hints sit left of the column's top, one above the other.
            Place(_prevHint.rectTransform, new Rect(left - 30f, topLimit - 26f, 26f, 26f));
            Place(_nextHint.rectTransform, new Rect(left - 30f, topLimit - 54f, 26f, 26f));
        }

        private Sprite CurrentStationIcon()
        {
            CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            return station != null ? station.m_icon : null;
        }

        /// <summary>A rect's bottom-left and top-right corners, in _holder's own space.</summary>
        private Rect LocalRect(RectTransform rt)
        {
            // A new corner array on each call; only corners 0 and 2 are read.
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);   // bottom-left, top-left, top-right, bottom-right
            Vector3 a = _holder.InverseTransformPoint(corners[0]);
            Vector3 c = _holder.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(a.x, a.y, c.x, c.y);
        }

        /// <summary>Anchored at _holder's pivot and pivoted at the bottom-left corner,
        /// so the rect is given in _holder's own space.</summary>
        private void Place(RectTransform rt, Rect r)
        {
            // With both anchors on _holder's pivot, anchoredPosition is measured from the pivot,
            // the origin of _holder's local space, and the zero pivot ties it to the rect's
            // bottom-left.
            rt.anchorMin = _holder.pivot;
            rt.anchorMax = _holder.pivot;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = r.min;
            rt.sizeDelta = r.size;
        }

        private void OnSearchChanged(string text)
        {
            // Split on spaces with empty parts dropped: "Iron  Nails " gives "iron" and "nails".
            _words = string.IsNullOrWhiteSpace(text)
                ? Array.Empty<string>()
                : text.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            Refresh();
        }
        private void OnCategoryClicked(Category category)
        {
            // Clicking the selected category goes back to All; the EventSystem selection is
            // cleared so no button stays selected afterwards.
            _category = category == _category ? Category.All : category;
            if (EventSystem.current != null) { EventSystem.current.SetSelectedGameObject(null); }

            Refresh();
        }

        private void Refresh()
        {
            try
            {
                // Only updates while the inventory is visible; an exception is logged instead of
                // leaving the input callback.
                if (InventoryGui.IsVisible()) { _gui.UpdateCraftingPanel(false); }
            }
            catch (Exception e) { PerfectUIPlugin.Log.LogError("Recipe list refresh failed: " + e); }
        }
    }
}
