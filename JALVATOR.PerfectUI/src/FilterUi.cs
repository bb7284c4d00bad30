/*
 * Adds search, category and food-sort filters to the crafting panel and narrows the recipe list
 * the game is about to show. BeforeRecipeList runs with the game's recipe list. It builds or
 * reuses the single component and counts recipes per category. It then lays out the controls and
 * removes every recipe that Matches rejects. The filter state (category and search words) is
 * static, so it outlives a rebuilt component. Input handlers change that state and call Refresh,
 * which asks the InventoryGui to redraw its crafting panel, so the list passes through
 * BeforeRecipeList again. Matches reads _matchPlayer and _matchUpgrade, so they must be set before
 * RemoveAll runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// Lives on a generated holder object under the crafting panel; at most one instance is
    /// referenced through _instance at a time.
    /// </summary>
    internal sealed class FilterUi : MonoBehaviour
    {
        /// <summary>
        /// Horizontal space between the rightmost tab and the search box, and also the fallback
        /// vertical inset when the copied field's frame sprite gives none.
        /// </summary>
        private const float SearchGap = 8f;
        private const float RightMargin = 10f;
        private const float ColumnGap = 8f;
        private const float ButtonGap = 4f;
        /// <summary>
        /// Index 0 of every per-category array below acts as the total: Count bumps it for each
        /// counted recipe, and only button 0 gets the double-click action.
        /// </summary>
        private const int CategoryCount = Categories.Count;
        /// <summary>
        /// Replaced whenever BeforeRecipeList arrives with a different InventoryGui; Destroy clears
        /// it.
        /// </summary>
        private static FilterUi _instance;
        private static string _searchTextsLanguage;
        /// <summary>
        /// Static so the chosen category and search words survive the component being destroyed and
        /// rebuilt; Reset returns both to no filtering.
        /// </summary>
        private static Category _category = Category.All;
        private static string[] _words = Array.Empty<string>();

        /// <summary>
        /// Lowercased name-plus-ingredients text per recipe, built once per recipe and dropped
        /// whenever the selected language changes.
        /// </summary>
        private static readonly Dictionary<Recipe, string> SearchTexts = new Dictionary<Recipe, string>();
        /// <summary>
        /// Scratch set of item names in the player's inventory, refilled by Count on the upgrade
        /// tab only.
        /// </summary>
        private static readonly HashSet<string> Owned = new HashSet<string>();
        /// <summary>
        /// Kept in a field so RemoveAll reuses one delegate instead of creating a new one on every
        /// list build.
        /// </summary>
        private static readonly Predicate<Recipe> Hidden = r => !Matches(r);

        private InventoryGui _gui;
        private RectTransform _holder;
        private TMP_InputField _search;
        private RectTransform _searchClip;
        private RectTransform _column;
        private RectTransform _columnHolder;
        /// <summary>
        /// Also used by Ensure to find and remove leftover holders, because this holder is parented
        /// to the crafting panel rather than to this component.
        /// </summary>
        private const string ColumnHolderName = "JALVATOR_PerfectUI_ColumnHolder";
        private bool _shown;
        private TMP_Text _searchHint;
        private TMP_Text _prevHint;
        private TMP_Text _nextHint;
        private TMP_Text _foodHint;
        private bool _hasFood;
        /// <summary>
        /// Unscaled time at which Update hides the tip shown by Cycle; 0 means no hide is pending.
        /// </summary>
        private float _tipUntil;

        private readonly CategoryButton[] _buttons = new CategoryButton[CategoryCount];
        private readonly int[] _counts = new int[CategoryCount];
        private readonly bool[] _new = new bool[CategoryCount];
        private readonly Sprite[] _fallbackIcons = new Sprite[CategoryCount];
        /// <summary>
        /// One button per ModConfig.FoodSortBy value from 1 to 3; BuildFoodSort casts i + 1.
        /// </summary>
        private readonly FoodSort.SortButton[] _foodSort = new FoodSort.SortButton[3];

        /// <summary>
        /// True only while the filter is shown and the search field itself holds keyboard focus.
        /// </summary>
        internal static bool SearchFocused
        {
            get { return _instance != null && _instance._shown && _instance._search != null && _instance._search.isFocused; }
        }

        /// <summary>
        /// When this is false, BeforeRecipeList leaves the game's list untouched.
        /// </summary>
        private static bool Filtering
        {
            get { return _category != Category.All || _words.Length > 0 || OnlyAvailable.Active; }
        }

        internal static void RefreshPanel()
        {
            if (_instance != null)
            {
                _instance.Refresh();
            }
        }

        /// <summary>
        /// Away from a crafting station, nothing is built or filtered; the filter is only hidden.
        /// Otherwise the order matters: availability is loaded before Count reads
        /// OnlyAvailable.Active, Count runs before Layout reads the counts and _hasFood, and Count
        /// may reset _category before Filtering and Matches read it.
        /// </summary>
        internal static void BeforeRecipeList(InventoryGui gui, List<Recipe> recipes)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetCurrentCraftingStation() == null)
            {
                if (_instance != null)
                {
                    _instance.SetShown(false);
                }
                return;
            }

            FilterUi ui = Ensure(gui);
            if (ui == null)
            {
                return;
            }

            OnlyAvailable.Load(player);

            // With search turned off in the config, stale words would keep filtering behind a
            // hidden field, so they are dropped together with the field text.
            if (!ModConfig.Search.Value && _words.Length > 0)
            {
                _words = Array.Empty<string>();
                if (ui._search != null)
                {
                    ui._search.SetTextWithoutNotify(string.Empty);
                }
            }

            if (!ModConfig.CategoryColumn.Value || !StationSettings.Categories)
            {
                _category = Category.All;
            }

            // Matches is called through the static Hidden predicate and cannot take arguments, so
            // the player and tab are stored here first.
            _matchPlayer = player; _matchUpgrade = gui.InUpradeTab();
            ui.Count(player, recipes);
            ui.SetShown(true);
            ui.Layout();

            if (Filtering)
            {
                recipes.RemoveAll(Hidden);
            }
        }

        /// <summary>
        /// Focus is released before the text is cleared. SetTextWithoutNotify keeps OnSearchChanged
        /// from firing, so Reset itself never triggers a redraw.
        /// </summary>
        internal static void Reset()
        {
            _category = Category.All;
            _words = Array.Empty<string>();
            if (_instance != null && _instance._search != null)
            {
                if (_instance._search.isFocused)
                {
                    _instance._search.DeactivateInputField(false);
                }
                _instance._search.SetTextWithoutNotify(string.Empty);
            }
        }

        /// <summary>
        /// Unity destroys objects at the end of the frame, so _instance is nulled at once to stop
        /// callers from reusing the dying component.
        /// </summary>
        internal static void Destroy()
        {
            CategoryTip.DestroyAll();
            if (_instance != null)
            {
                UnityEngine.Object.Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        private void OnDestroy()
        {
            // The shared only-available control is torn down only when no other instance has taken
            // over. The column holder hangs off the crafting panel, not this object, so it has to
            // be destroyed by hand.
            if (_instance == null || _instance == this) { OnlyAvailable.Destroy(); }
            if (_columnHolder != null)
            {
                UnityEngine.Object.Destroy(_columnHolder.gameObject);
            }
        }

        /// <summary>
        /// Steps through the categories in the given direction, wrapping around, until it reaches
        /// one that has recipes. Example with 5 categories, current 1 and direction -1: next = (1 -
        /// 1 + 5) % 5 = 0, which is taken if _counts[0] &gt; 0. After CategoryCount steps without a
        /// hit, next is back at the start and nothing changes.
        /// </summary>
        internal static void Cycle(int direction)
        {
            FilterUi ui = _instance;
            if (ui == null || !ui._shown || !ui._column.gameObject.activeSelf)
            {
                return;
            }

            int next = (int)_category;
            for (int i = 0; i < CategoryCount; i++)
            {
                next = (next + direction + CategoryCount) % CategoryCount;
                if (ui._counts[next] > 0)
                {
                    break;
                }
            }

            if (next == (int)_category)
            {
                return;
            }

            _category = (Category)next;
            ui.Refresh();

            CategoryButton button = ui._buttons[next];
            if (button != null && button.gameObject.activeInHierarchy)
            {
                // The tip names the category and its recipe count and is hidden 1.5 seconds later
                // by Update.
                CategoryTip.Show(ui._gui, button.Rect, Categories.Name(_category), Categories.RecipesWord() + ": " + ui._counts[next], false, false, false, null);
                ui._tipUntil = Time.unscaledTime + 1.5f;
            }
        }

        internal static void FocusSearch()
        {
            if (_instance != null && _instance._shown && _instance._search != null)
            {
                _instance._search.ActivateInputField();
            }
        }

        /// <summary>
        /// Gamepad hints follow the current input device each frame. The column hints appear only
        /// while the column is active.
        /// </summary>
        private void Update()
        {
            bool pad = _shown && Gamepad.Active;
            bool columnShown = pad && _column != null && _column.gameObject.activeSelf;
            Gamepad.Show(_searchHint, pad, "JoyRStickUp");
            OnlyAvailable.ShowPadHint(pad);
            Gamepad.Show(_prevHint, columnShown, "JoyRStickLeft");
            Gamepad.Show(_nextHint, columnShown, "JoyRStickRight");

            if (_tipUntil > 0f && Time.unscaledTime > _tipUntil)
            {
                _tipUntil = 0f;
                CategoryTip.Hide(null);
            }

            // Leaving the station while shown clears the filters. Filtering is read before Reset
            // clears it, and the panel is redrawn only if a filter was active, so the full list
            // comes back.
            if (_shown && (Player.m_localPlayer == null || Player.m_localPlayer.GetCurrentCraftingStation() == null))
            {
                bool was = Filtering;
                Reset();
                SetShown(false);
                if (was && InventoryGui.IsVisible())
                {
                    _gui.UpdateCraftingPanel(false);
                }
            }
        }
        private static Player _matchPlayer; private static bool _matchUpgrade;
        /// <summary>
        /// Checks are applied in this order: availability, then category, then search words. Every
        /// word must occur somewhere in the recipe's search text (an AND of ordinal substring tests
        /// on lowercase text). Example: words "iron" and "nail" match only recipes whose name or
        /// ingredient names contain both.
        /// </summary>
        private static bool Matches(Recipe recipe)
        {
            if (OnlyAvailable.Active && !OnlyAvailable.Available(_matchPlayer, recipe, _matchUpgrade))
            {
                return false;
            }

            if (_category != Category.All && Categories.Of(recipe) != _category)
            {
                return false;
            }

            if (_words.Length == 0)
            {
                return true;
            }

            string text = SearchText(recipe);
            for (int i = 0; i < _words.Length; i++)
            {
                if (text.IndexOf(_words[i], StringComparison.Ordinal) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The text is the localized item name followed by each non-null ingredient's localized
        /// name, separated by newlines and lowercased with the invariant culture to match how
        /// OnSearchChanged lowercases the words.
        /// </summary>
        private static string SearchText(Recipe recipe)
        {
            string language = Localization.instance.GetSelectedLanguage();
            if (language != _searchTextsLanguage)
            {
                SearchTexts.Clear();
                _searchTextsLanguage = language;
            }

            string text;
            if (!SearchTexts.TryGetValue(recipe, out text))
            {
                StringBuilder builder = new StringBuilder(Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name));
                if (recipe.m_resources != null)
                {
                    foreach (Piece.Requirement requirement in recipe.m_resources)
                    {
                        if (requirement != null && requirement.m_resItem != null)
                        {
                            builder.Append('\n').Append(Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name));
                        }
                    }
                }
                text = builder.ToString().ToLowerInvariant();
                SearchTexts[recipe] = text;
            }
            return text;
        }

        /// <summary>
        /// Fills _counts, _new, _fallbackIcons and _hasFood from the unfiltered list. On the
        /// upgrade tab, a recipe counts only if its item can reach a quality above 1 and an item
        /// with the same name is in the inventory. On the craft tab, upgrade-only recipes are
        /// skipped.
        /// </summary>
        private void Count(Player player, List<Recipe> recipes)
        {
            bool upgrade = _gui.InUpradeTab();
            if (upgrade)
            {
                Owned.Clear();
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    Owned.Add(item.m_shared.m_name);
                }
            }

            Array.Clear(_counts, 0, _counts.Length);
            Array.Clear(_new, 0, _new.Length);
            Array.Clear(_fallbackIcons, 0, _fallbackIcons.Length);
            _hasFood = false;

            for (int i = 0; i < recipes.Count; i++)
            {
                Recipe recipe = recipes[i];
                if (recipe == null || recipe.m_item == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData item = recipe.m_item.m_itemData.m_shared;
                bool shown = upgrade ? item.m_maxQuality > 1 && Owned.Contains(item.m_name) : !recipe.m_noCraftOnlyUpgrade;
                if (!shown)
                {
                    continue;
                }

                int index = (int)Categories.Of(recipe);
                // The icon is taken from the first recipe seen in each category, before the
                // availability check, so it does not depend on the only-available filter.
                if (_fallbackIcons[index] == null)
                {
                    _fallbackIcons[index] = recipe.m_item.m_itemData.GetIcon();
                }

                // Unavailable recipes are left out of the counts, so with only-available on, a
                // category whose recipes are all unavailable gets no button.
                if (OnlyAvailable.Active && !OnlyAvailable.Available(player, recipe, upgrade))
                {
                    continue;
                }

                _hasFood |= !upgrade && FoodSort.IsFood(item);
                _counts[index]++;
                _counts[0]++;
                if (!upgrade && NewRecipes.IsNew(player, recipe))
                {
                    _new[index] = true;
                    _new[0] = true;
                }
            }

            // A selected category that has nothing left would empty the list, so the selection
            // falls back to All.
            if (_counts[(int)_category] == 0)
            {
                _category = Category.All;
            }
        }

        /// <summary>
        /// Only hides the column. Layout alone decides when it becomes visible.
        /// </summary>
        private void SetShown(bool shown)
        {
            _shown = shown;
            OnlyAvailable.Shift(shown && ModConfig.OnlyAvailableButton.Value);
            if (_searchClip != null)
            {
                _searchClip.gameObject.SetActive(shown && ModConfig.Search.Value);
            }
            if (_column != null && !shown)
            {
                _column.gameObject.SetActive(false);
            }
            if (!shown)
            {
                ShowFoodSort(false);
            }
        }

        /// <summary>
        /// Reuses the instance while the InventoryGui is the same. Otherwise it destroys the old
        /// one and removes leftover objects by name, walking backwards because each removal shifts
        /// later child indices. DestroyImmediate removes them before the new objects with the same
        /// names are created. On any build exception, the partial build is destroyed and null is
        /// returned, so BeforeRecipeList skips filtering.
        /// </summary>
        private static FilterUi Ensure(InventoryGui gui)
        {
            if (_instance != null && _instance._gui == gui)
            {
                return _instance;
            }

            Destroy();

            // ReSharper disable once Unity.InefficientPropertyAccess
            for (int i = gui.m_crafting.childCount - 1; i >= 0; i--)
            {
                // ReSharper disable once Unity.InefficientPropertyAccess
                Transform child = gui.m_crafting.GetChild(i);
                if (child.name == "JALVATOR_PerfectUI" || child.name == ColumnHolderName)
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            try
            {
                GameObject go = new GameObject("JALVATOR_PerfectUI", typeof(RectTransform));
                go.layer = gui.m_crafting.gameObject.layer;
                RectTransform holder = (RectTransform)go.transform;
                holder.SetParent(gui.m_crafting, false);
                holder.anchorMin = Vector2.zero;
                holder.anchorMax = Vector2.one;
                holder.offsetMin = Vector2.zero;
                holder.offsetMax = Vector2.zero;

                _instance = go.AddComponent<FilterUi>();
                _instance._gui = gui;
                _instance._holder = holder;
                _instance.BuildSearch();
                _instance.BuildColumn();
                _instance.BuildFoodSort();
                OnlyAvailable.Build(gui, holder);
                return _instance;
            }
            catch (Exception e)
            {
                PerfectUIPlugin.Log.LogError("Could not build the crafting filter: " + e);
                Destroy();
                return null;
            }
        }

        /// <summary>
        /// Copies the build menu's search field into a RectMask2D clip. The inset is the frame
        /// sprite's bottom border in units, for example a 24-pixel border at 1 pixel per unit and
        /// multiplier 2 gives 12, clamped to 2–16. The field extends that far below the clip, where
        /// the mask cuts it off, and the text area's bottom is raised by the same amount.
        /// </summary>
        private void BuildSearch()
        {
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
            GameObject field = _search.gameObject;
            Image frame = field.GetComponent<Image>();
            float vInset = frame != null && frame.sprite != null && frame.pixelsPerUnit > 0f ? frame.sprite.border.y / (frame.pixelsPerUnit * frame.pixelsPerUnitMultiplier) : 0f;
            vInset = vInset > 0f ? Mathf.Clamp(vInset, 2f, 16f) : SearchGap;
            RectTransform fieldRect = (RectTransform)field.transform;
            fieldRect.anchorMin = Vector2.zero;
            fieldRect.anchorMax = Vector2.one;
            fieldRect.pivot = new Vector2(0.5f, 0.5f);
            fieldRect.offsetMin = new Vector2(0f, -vInset);
            fieldRect.offsetMax = Vector2.zero;
            RectTransform text = field.transform.Find("Text Area") as RectTransform;
            if (text != null)
            {
                text.offsetMin += new Vector2(0f, vInset);
            }

            _search.onValueChanged.AddListener(OnSearchChanged);
            _searchHint = Gamepad.Hint(field.transform, "JoyRStickUp", "JALVATOR_PerfectUI_PadHint", _search.textComponent);
            RectTransform hint = _searchHint.rectTransform;
            hint.anchorMin = hint.anchorMax = new Vector2(1f, 0.5f);
            hint.pivot = new Vector2(1f, 0.5f);
            hint.sizeDelta = new Vector2(26f, 26f);
            // The field's centre sits vInset / 2 below the clip's centre, so this offset centres
            // the hint on the visible part of the field.
            hint.anchoredPosition = new Vector2(-6f, vInset / 2f);
            Look.ClearButton.Attach(_search, hint, vInset / 2f, 30f);

            fieldRect.localScale = Vector3.one;
            fieldRect.localRotation = Quaternion.identity;
        }

        private void BuildFoodSort()
        {
            for (int i = 0; i < _foodSort.Length; i++)
            {
                // Each button starts hidden. Layout shows the buttons only at a cauldron-type
                // check with food recipes present.
                _foodSort[i] = FoodSort.SortButton.Create(_holder, _gui.m_repairButton, (ModConfig.FoodSortBy)(i + 1));
                _foodSort[i].gameObject.SetActive(false);
            }
            _foodHint = Gamepad.Hint(_foodSort[0].transform, "JoyRStick", "JALVATOR_PerfectUI_PadFoodSort", _gui.m_recipeName);
            RectTransform hint = _foodHint.rectTransform;
            hint.anchorMin = hint.anchorMax = new Vector2(0f, 1f);
            hint.pivot = new Vector2(0.5f, 0.5f);
            hint.anchoredPosition = Vector2.zero;
            hint.sizeDelta = new Vector2(20f, 20f);
            _foodHint.fontSize = 14f;
        }

        /// <summary>
        /// Toggles only the buttons whose state differs from the requested one.
        /// </summary>
        private void ShowFoodSort(bool shown)
        {
            foreach (FoodSort.SortButton button in _foodSort)
            {
                if (button != null && button.gameObject.activeSelf != shown)
                {
                    button.gameObject.SetActive(shown);
                }
            }
        }

        /// <summary>
        /// The column lives in its own stretched holder under the crafting panel. That holder takes
        /// the background's sibling index, so it is drawn before the background, or first of all
        /// when there is no "Bkg" child. Only the All button (index 0) gets the double-click
        /// handler that marks every recipe as seen.
        /// </summary>
        private void BuildColumn()
        {
            GameObject holderGo = new GameObject(ColumnHolderName, typeof(RectTransform));
            holderGo.layer = _holder.gameObject.layer;
            _columnHolder = (RectTransform)holderGo.transform;
            _columnHolder.SetParent(_gui.m_crafting, false);
            _columnHolder.anchorMin = Vector2.zero;
            _columnHolder.anchorMax = Vector2.one;
            _columnHolder.offsetMin = Vector2.zero;
            _columnHolder.offsetMax = Vector2.zero;
            Transform background = _gui.m_crafting.Find("Bkg");
            _columnHolder.SetSiblingIndex(background != null ? background.GetSiblingIndex() : 0);

            GameObject go = new GameObject("JALVATOR_PerfectUI_Categories", typeof(RectTransform));
            go.layer = _holder.gameObject.layer;
            _column = (RectTransform)go.transform;
            _column.SetParent(_columnHolder, false);
            Place(_column, new Rect(0f, 0f, 0f, 0f));

            Button template = _gui.m_repairButton;
            for (int i = 0; i < CategoryCount; i++)
            {
                Category category = (Category)i;
                _buttons[i] = CategoryButton.Create(category, _column, template, OnCategoryClicked, i == 0 ? (Action)OnAllDoubleClicked : null);
            }

            TMP_Text hintStyle = _gui.m_recipeName;
            _prevHint = Gamepad.Hint(_column, "JoyRStickLeft", "JALVATOR_PerfectUI_PadPrev", hintStyle);
            _nextHint = Gamepad.Hint(_column, "JoyRStickRight", "JALVATOR_PerfectUI_PadNext", hintStyle);

            go.SetActive(false);
        }

        /// <summary>
        /// Runs after Count on every list build. It positions the only-available button against the
        /// tabs and the search box beside the rightmost active tab, with optional food-sort
        /// buttons, and the category column below the repair button.
        /// </summary>
        private void Layout()
        {
            Rect panel = _holder.rect;

            if (OnlyAvailable.Button != null && _gui.m_tabCraft != null && ModConfig.OnlyAvailableButton.Value)
            {
                // Shift is turned off while the tab and list rectangles are measured, then set
                // back to the configured value.
                OnlyAvailable.Shift(false);
                Rect craftTab = LocalRect(_gui.m_tabCraft.transform); Rect upgradeTab = _gui.m_tabUpgrade != null ? LocalRect(_gui.m_tabUpgrade.transform) : craftTab;
                float listLeft = _gui.m_recipeListRoot != null && _gui.m_recipeListRoot.parent is RectTransform content ? LocalRect(content).xMin : craftTab.xMin; Place(OnlyAvailable.Button, OnlyAvailable.Arrange(craftTab, _gui.m_tabCraft.gameObject.activeSelf, upgradeTab, _gui.m_tabUpgrade != null && _gui.m_tabUpgrade.gameObject.activeSelf, listLeft));
                OnlyAvailable.Placed = true;
            }
            OnlyAvailable.Shift(ModConfig.OnlyAvailableButton.Value);

            if (_search != null)
            {
                Rect band = default(Rect);
                bool any = false;
                // The search band copies the active tab whose right edge lies furthest right; with
                // no active tab, a fixed 220 by 32 band near the panel's top-left is used.
                foreach (Button tab in new[] { _gui.m_tabCraft, _gui.m_tabUpgrade })
                {
                    if (tab == null || !tab.gameObject.activeSelf)
                    {
                        continue;
                    }
                    Rect tabRect = LocalRect(tab.transform);
                    if (!any || tabRect.xMax > band.xMax)
                    {
                        band = tabRect;
                        any = true;
                    }
                }

                if (!any)
                {
                    band = new Rect(panel.xMin, panel.yMax - 76f, 220f, 32f);
                }

                bool foodSort = _hasFood && ModConfig.FoodSortButtons.Value && FoodSort.AtCauldron();
                ShowFoodSort(foodSort);
                Gamepad.Show(_foodHint, foodSort && Gamepad.Active && ModConfig.GamepadControls.Value, "JoyRStick");
                float right = panel.xMax - RightMargin;
                // Square buttons as tall as the band are laid right to left from the last one.
                // Example: right 490, side 32, gap 4 gives buttons at x 458, 422 and 386. right
                // ends at 382 and then drops to 378, where the search box stops.
                if (foodSort)
                {
                    float side = band.height;
                    for (int i = _foodSort.Length - 1; i >= 0; i--)
                    {
                        if (_foodSort[i] == null)
                        {
                            continue;
                        }
                        Place(_foodSort[i].Rect, new Rect(right - side, band.yMin, side, side));
                        _foodSort[i].Refresh();
                        right -= side + ButtonGap;
                    }

                    right -= ButtonGap;
                }
                Place(_searchClip, Rect.MinMaxRect(band.xMax + SearchGap, band.yMin, right, band.yMax));
            }

            Transform tabsParent = _gui.m_tabCraft != null ? _gui.m_tabCraft.transform.parent : null;
            // Moves the holder to the tab container's index when it sits after it, so the tabs are
            // drawn over the filter controls.
            if (tabsParent != null
                && tabsParent.parent == _holder.parent
                && _holder.GetSiblingIndex() > tabsParent.GetSiblingIndex())
            {
                _holder.SetSiblingIndex(tabsParent.GetSiblingIndex());
            }

            int visible = 0;
            for (int i = 0; i < CategoryCount; i++)
            {
                if (_counts[i] > 0)
                {
                    visible++;
                }
            }

            // visible includes index 0, which is nonzero whenever any recipe was counted. So a
            // single category with recipes gives visible = 2 and no column.
            bool shown = visible > 2 && ModConfig.CategoryColumn.Value && StationSettings.Categories;
            _column.gameObject.SetActive(shown);
            if (!shown)
            {
                return;
            }

            Rect repair = _gui.m_repairButton != null ? LocalRect(_gui.m_repairButton.transform) : new Rect(panel.xMin - 69f, panel.yMax - 190f, 64f, 64f);
            // When auto-repair hides the repair button, the column starts at its top; otherwise it
            // starts one ColumnGap below it.
            float top = AutoRepair.HidesButton ? repair.yMax : repair.yMin - ColumnGap;
            float bottom = panel.yMin + 8f;
            // Buttons shrink to share the height but never grow past the repair button's width.
            // Example: top 400, bottom 8, five buttons with gap 4 give (392 - 16) / 5 = 75.2,
            // capped at a width of 64.
            float size = Mathf.Min(repair.width, (top - bottom - ButtonGap * (visible - 1)) / visible);
            float x = repair.xMax - size;
            float y = top;
            for (int i = 0; i < CategoryCount; i++)
            {
                CategoryButton button = _buttons[i];
                if (button == null)
                {
                    continue;
                }

                bool present = _counts[i] > 0;
                button.gameObject.SetActive(present);
                if (!present)
                {
                    continue;
                }

                Place(button.Rect, new Rect(x, y - size, size, size));
                button.SetRest(button.Rect.anchoredPosition);
                // Other categories prefer the first recipe's icon, then the category icon, then
                // the station icon; All prefers the station icon.
                button.SetIcon(i != 0 ? (_fallbackIcons[i] ?? Categories.Icon((Category)i) ?? CurrentStationIcon()) : (CurrentStationIcon() ?? Categories.Icon((Category)i)));
                button.SetSelected(i == (int)_category);
                button.SetNew(_new[i]);
                button.SetTooltip(Categories.Name((Category)i), _counts[i]);
                y -= size + ButtonGap;
            }
            Place(_prevHint.rectTransform, new Rect(x - 30f, top - 26f, 26f, 26f));
            Place(_nextHint.rectTransform, new Rect(x - 30f, top - 54f, 26f, 26f));
        }

        private Sprite CurrentStationIcon()
        {
            CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            return station != null ? station.m_icon : null;
        }

        /// <summary>
        /// GetWorldCorners returns bottom-left at index 0 and top-right at index 2. These are
        /// mapped into the holder's local space, the same space Place writes into. The cast throws
        /// for a Transform that is not a RectTransform.
        /// </summary>
        private Rect LocalRect(Transform rt)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)rt).GetWorldCorners(corners);
            Vector3 min = _holder.InverseTransformPoint(corners[0]);
            Vector3 max = _holder.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Anchoring at the holder's pivot with a zero pivot makes anchoredPosition the rectangle's
        /// lower-left corner measured from that pivot, which is how LocalRect expresses positions.
        /// </summary>
        private void Place(RectTransform rt, Rect r)
        {
            rt.anchorMin = _holder.pivot;
            rt.anchorMax = _holder.pivot;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = r.min;
            rt.sizeDelta = r.size;
        }

        private void OnSearchChanged(string text)
        {
            // Splits the lowercased text on spaces and drops empty parts. Example: "Iron  Nails"
            // gives "iron" and "nails", and whitespace-only text gives no words.
            _words = string.IsNullOrWhiteSpace(text) ? Array.Empty<string>() : text.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Refresh();
        }

        private void OnAllDoubleClicked()
        {
            Player player = Player.m_localPlayer;
            // Redraws only when at least one recipe was newly marked as seen.
            if (player == null || NewRecipes.MarkAllRecipesSeen(player) == 0)
            {
                return;
            }
            Refresh();
        }

        private void OnCategoryClicked(Category category)
        {
            // Clicking the selected category again returns to All. The EventSystem selection is
            // cleared so the clicked button does not stay selected.
            _category = category == _category ? Category.All : category;
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
            Refresh();
        }

        /// <summary>
        /// Redraws only while the inventory is visible. The redraw re-enters BeforeRecipeList, and
        /// any exception is logged rather than passed back to the UI callback that asked for it.
        /// </summary>
        private void Refresh()
        {
            try
            {
                if (InventoryGui.IsVisible())
                {
                    _gui.UpdateCraftingPanel(false);
                }
            }
            catch (Exception e)
            {
                PerfectUIPlugin.Log.LogError("Recipe list refresh failed: " + e);
            }
        }
    }
}
