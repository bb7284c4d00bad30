/*
 * Decides whether the cauldron's food list is sorted, and by which stat, and builds the three
 * toggle buttons that set that choice. The sort actually used, By, reads the stored setting but
 * gives None unless the buttons option is on and the local player is at a cauldron, so the stored
 * choice is kept after the player leaves the station. IsFood, Value and Total supply the numbers a
 * sorter ranks items by. Each SortButton writes the shared ModConfig.FoodSort setting when clicked
 * and shows its tint only while that setting equals its own stat. Other buttons show the change
 * only once their Refresh is called.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    // Sorting food by one stat at the cauldron. Each stat has its own button, and at
    // most one of them is on at a time.
    internal static class FoodSort
    {
        // What the cauldron list is actually sorted by. None outside the cauldron and
        // whenever the buttons are switched off, whatever the setting says.
        internal static ModConfig.FoodSortBy By
        {
            get
            {
                // Both gates are checked on every read, so By drops to None as soon as the player
                // leaves the cauldron or the option is turned off, without clearing the stored
                // choice.
                if (!ModConfig.FoodSortButtons.Value || !AtCauldron()) return ModConfig.FoodSortBy.None;
                return ModConfig.FoodSort.Value;
            }
        }

        internal static bool AtCauldron()
        {
            // Without a local player there is no station to ask, so the result is false.
            CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            // Compares the prefab name rather than the object's own name.
            return station != null && Utils.GetPrefabName(station.gameObject) == "piece_cauldron";
        }

        /// <summary>
        /// True only when By resolves to a stat, which needs the buttons option, a cauldron and a
        /// stored choice other than None.
        /// </summary>
        internal static bool Active => By != ModConfig.FoodSortBy.None;

        // Food is a consumable with at least one of the three food stats set.
        internal static bool IsFood(ItemDrop.ItemData.SharedData shared)
        {
            // Null shared data is not food, and neither is a consumable with all three stats at
            // zero.
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
        }

        // The stat the food is ranked by.
        internal static float Value(ItemDrop.ItemData.SharedData shared, ModConfig.FoodSortBy by)
        {
            // None, or any value outside the three stats, falls through to 0, so every item then
            // ranks the same.
            switch (by)
            {
                case ModConfig.FoodSortBy.Health: return shared.m_food;
                case ModConfig.FoodSortBy.Stamina: return shared.m_foodStamina;
                case ModConfig.FoodSortBy.Eitr: return shared.m_foodEitr;
            }
            return 0f;
        }

        internal static float Total(ItemDrop.ItemData.SharedData shared)
        {
            // Sum of the three stats: 30 health, 20 stamina and 0 eitr give 50.
            return shared.m_food + shared.m_foodStamina + shared.m_foodEitr;
        }

        internal static Color ColorOf(ModConfig.FoodSortBy by)
        {
            // Health and Stamina get their own tints; every other value, Eitr included, gets the
            // light blue returned at the end.
            switch (by)
            {
                case ModConfig.FoodSortBy.Health: return new Color(1f, 0.50f, 0.50f);
                case ModConfig.FoodSortBy.Stamina: return new Color(1f, 1f, 0.50f);
            }
            return new Color(0.6f, 0.6f, 1f);
        }

        // The header band over the buttons, the way the categories are laid out.
        internal static Subgroups.Group Group => new Subgroups.Group { Order = 700, Name = Categories.Name(Category.Food) };

        // The items whose icons the buttons show, one per stat.
        private static readonly string[] IconItems = { "MeadHealthMedium", "MeadStaminaMedium", "MeadEitrMinor" };

        private static Translations.Key TitleOf(ModConfig.FoodSortBy by)
        {
            // Eitr, None and any other value fall through to the Eitr title.
            switch (by)
            {
                case ModConfig.FoodSortBy.Stamina: return Translations.Key.FoodSortStamina;
                case ModConfig.FoodSortBy.Health: return Translations.Key.FoodSortHealth;
            }
            return Translations.Key.FoodSortEitr;
        }

        // One of the three buttons: the base game frame and look, a stat's mead icon in
        // it, and a tint when on.
        internal sealed class SortButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// Set in Create; used to anchor and hide this button's tip.
            /// </summary>
            internal RectTransform Rect;

            /// <summary>
            /// The stat this button stands for, compared with the stored setting to decide whether
            /// it is on.
            /// </summary>
            private ModConfig.FoodSortBy _by;
            /// <summary>
            /// Tint overlay that Refresh shows or hides.
            /// </summary>
            private Image _selected;
            /// <summary>
            /// Captured at creation and handed to the tip.
            /// </summary>
            private InventoryGui _gui;

            internal static SortButton Create(RectTransform parent, Button template, ModConfig.FoodSortBy by)
            {
                GameObject go;
                Button button;
                // A given game button supplies the frame and look; without one the button is a
                // half-transparent black square.
                if (template != null)
                {
                    go = Instantiate(template.gameObject, parent, false);
                    // Gamepad hints, hover colour changes and the game's tooltip are removed from
                    // the copy, so only this class drives its tip and on state.
                    foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true)) DestroyImmediate(pad);
                    foreach (ButtonImageColor tint in go.GetComponentsInChildren<ButtonImageColor>(true)) DestroyImmediate(tint);
                    foreach (UITooltip tooltip in go.GetComponentsInChildren<UITooltip>(true)) DestroyImmediate(tooltip);
                    button = go.GetComponent<Button>();
                }
                else
                {
                    go = new GameObject("Button", typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(parent, false);
                    go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
                    button = go.AddComponent<Button>();
                }
                go.name = "JALVATOR_PerfectUI_FoodSort_" + by;
                // Activated in case the copied template was inactive.
                go.SetActive(true);

                SortButton self = go.AddComponent<SortButton>();
                self.Rect = (RectTransform)go.transform;
                self.Rect.localScale = Vector3.one;
                self._by = by;
                self._gui = InventoryGui.instance;

                // A fresh event drops any listeners copied from the template, so a click only runs
                // Clicked.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(self.Clicked);
                button.interactable = true;
                // Navigation off keeps controller navigation from moving onto these buttons.
                button.navigation = new Navigation { mode = Navigation.Mode.None };

                Transform label = go.transform.Find("Text");
                // Any copied text label is hidden; the icon alone identifies the stat.
                if (label != null) label.gameObject.SetActive(false);

                Transform iconTransform = go.transform.Find("Image");
                Image image = iconTransform != null ? iconTransform.GetComponent<Image>() : null;
                // With no usable Image child, one is created so an icon can always be set.
                if (image == null)
                {
                    GameObject iconObject = new GameObject("Image", typeof(RectTransform), typeof(Image));
                    iconObject.transform.SetParent(go.transform, false);
                    image = iconObject.GetComponent<Image>();
                }
                image.gameObject.SetActive(true);
                // Not a raycast target, so pointer events reach the button rather than the icon.
                image.raycastTarget = false;
                image.color = Color.white;
                image.preserveAspect = true;
                // The array is read at the stat's enum value minus one, so its order must follow
                // the enum's stats. With no ObjectDB or prefab, the sprite ends up null.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(IconItems[(int)by - 1]) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                image.sprite = drop != null ? drop.m_itemData.GetIcon() : null;
                // With no sprite, the image is disabled instead of drawing a blank white box.
                image.enabled = image.sprite != null;
                // An inset of 0.12 anchors the icon from 12% to 88% of the button on each axis.
                Stretch((RectTransform)image.transform, 0.12f);

                // "On" is a tint rather than the game's own highlight.
                GameObject highlightObject = new GameObject("JALVATOR_Selected", typeof(RectTransform), typeof(Image));
                highlightObject.layer = go.layer;
                highlightObject.transform.SetParent(go.transform, false);
                // Sibling index 0 draws the tint behind the icon and the other children.
                highlightObject.transform.SetSiblingIndex(0);
                self._selected = highlightObject.GetComponent<Image>();
                self._selected.raycastTarget = false;
                self._selected.color = ActiveTint;
                RectTransform highlightRect = (RectTransform)highlightObject.transform;
                Stretch(highlightRect, 0f);
                // After stretching, 4 units are pulled in from every edge so the tint sits inside
                // the frame.
                highlightRect.offsetMin = new Vector2(4f, 4f);
                highlightRect.offsetMax = new Vector2(-4f, -4f);
                // Starts off; Refresh turns it on.
                highlightObject.SetActive(false);

                return self;
            }

            /// <summary>
            /// A faint orange: alpha 0.16 lets the frame and icon show through.
            /// </summary>
            private static readonly Color ActiveTint = new Color(1f, 0.63f, 0.24f, 0.16f);

            internal void Refresh()
            {
                // Reads the stored setting, not By, so the on state shows even while By is None.
                _selected.gameObject.SetActive(ModConfig.FoodSort.Value == _by);
            }

            private void Clicked()
            {
                // Clicking the button that is on clears the sort to None, and clicking any other
                // stores its stat. With Health stored, clicking Health leaves None, while clicking
                // Stamina stores Stamina.
                ModConfig.FoodSort.Value = ModConfig.FoodSort.Value == _by ? ModConfig.FoodSortBy.None : _by;
                Refresh();
                // Clearing the selection keeps the clicked button from staying in the selected
                // state.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                // Shown again so the tip's text matches the new state.
                ShowTip();
            }

            private void ShowTip()
            {
                string text = Translations.Get(Translations.Key.FoodSortTip);
                // Only the button that is on appends the FoodSortOff line.
                if (ModConfig.FoodSort.Value == _by)
                {
                    text = text + "\n" + Translations.Get(Translations.Key.FoodSortOff);
                }
                CategoryTip.Show(_gui, Rect, Translations.Get(TitleOf(_by)), text, false, false, false, null);
            }

            public void OnPointerEnter(PointerEventData eventData) { ShowTip(); }

            public void OnPointerExit(PointerEventData eventData) { CategoryTip.Hide(Rect); }

            /// <summary>
            /// Hides any tip tied to this button when the button is switched off while hovered.
            /// </summary>
            private void OnDisable() { CategoryTip.Hide(Rect); }

            private static void Stretch(RectTransform rt, float inset)
            {
                // The inset is a fraction taken from each side: 0.12 gives anchors from 0.12 to
                // 0.88, and 0 fills the parent. Offsets are zeroed so the rect matches its
                // anchors.
                rt.anchorMin = new Vector2(inset, inset);
                rt.anchorMax = new Vector2(1f - inset, 1f - inset);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }
        }
    }
}
