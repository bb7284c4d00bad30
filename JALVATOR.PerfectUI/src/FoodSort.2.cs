/*
 * Decides whether and how food is sorted at a cauldron, and builds the buttons that change that
 * choice. By reports None unless the button option is on and the local player's current crafting
 * station is the cauldron; otherwise it returns the stored sort. IsFood, Value and Total read food
 * stats from an item's shared data, and ColorOf and TitleOf map each sort to a tint and a tooltip
 * title. A SortButton writes its sort into the config when clicked, but it refreshes only its own
 * highlight, so the other buttons change only when their Refresh runs.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI;

/// <summary>
/// At a cauldron, three per-property buttons (health, stamina, eitr) pick how food is
/// sorted. Clicking the active button again turns the sort off.
/// </summary>
internal static class FoodSort
{
    internal static ModConfig.FoodSortBy By
    {
        get
        {
            // The stored choice is kept but not applied away from the cauldron or with the buttons
            // switched off, so it comes back on the next cauldron visit.
            if (!ModConfig.FoodSortButtons.Value || !AtCauldron()) return ModConfig.FoodSortBy.None;
            return ModConfig.FoodSort.Value;
        }
    }

    // The cauldron, specifically, matched by its prefab name.
    internal static bool AtCauldron()
    {
        // With no local player there is no station, and the check below fails.
        CraftingStation station = Player.m_localPlayer != null
            ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        // Only an exact prefab-name match counts, so every other crafting station returns false.
        return station != null && Utils.GetPrefabName(station.gameObject) == "piece_cauldron";
    }

    internal static bool Active => By != ModConfig.FoodSortBy.None;

    internal static bool IsFood(ItemDrop.ItemData.SharedData shared)
    {
        // Null shared data, a non-consumable, or a consumable with all three stats at zero is not
        // food.
        return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
    }

    /// <summary>
    /// Shared must be non-null here. None returns 0 for every item, so all sort keys are equal.
    /// </summary>
    internal static float Value(ItemDrop.ItemData.SharedData shared, ModConfig.FoodSortBy by)
    {
        switch (by)
        {
            case ModConfig.FoodSortBy.Health: return shared.m_food;
            case ModConfig.FoodSortBy.Stamina: return shared.m_foodStamina;
            case ModConfig.FoodSortBy.Eitr: return shared.m_foodEitr;
            default: return 0f;
        }
    }

    // All three bars on one item, for telling an all-rounder from one-trick.
    internal static float Total(ItemDrop.ItemData.SharedData shared)
    {
        // For example, 20 health and 20 stamina total 40, while a 30-health-only item totals 30.
        return shared.m_food + shared.m_foodStamina + shared.m_foodEitr;
    }

    /// <summary>
    /// None and Eitr both fall to the bluish default.
    /// </summary>
    internal static Color ColorOf(ModConfig.FoodSortBy by)
    {
        switch (by)
        {
            case ModConfig.FoodSortBy.Health: return new Color(1f, 0.50f, 0.50f, 1f);
            case ModConfig.FoodSortBy.Stamina: return new Color(1f, 1f, 0.50f, 1f);
            default: return new Color(0.60f, 0.60f, 1f, 1f);
        }
    }

    /// <summary>
    /// A new group is built on each read, always with order 700 and the food category's name.
    /// </summary>
    internal static Subgroups.Group Group => new Subgroups.Group { Order = 700, Name = Categories.Name(Category.Food) };

    /// <summary>
    /// Create picks an entry by the sort's numeric value minus one, so this order must match the
    /// enum's numbering of the three sorts.
    /// </summary>
    private static readonly string[] IconItems = { "MeadHealthMedium", "MeadStaminaMedium", "MeadEitrMinor" };

    /// <summary>
    /// Only a button's own sort reaches this method, so None never has to pick a title.
    /// </summary>
    private static Translations.Key TitleOf(ModConfig.FoodSortBy by)
    {
        switch (by)
        {
            case ModConfig.FoodSortBy.Stamina: return Translations.Key.FoodSortStamina;
            case ModConfig.FoodSortBy.Health: return Translations.Key.FoodSortHealth;
            default: return Translations.Key.FoodSortEitr;
        }
    }

    internal sealed class SortButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// A faint amber with alpha 0.16, drawn behind the icon.
        /// </summary>
        private static readonly Color ActiveTint = new Color(1f, 0.63f, 0.24f, 0.16f);

        internal RectTransform Rect;
        private ModConfig.FoodSortBy _by;
        private Image _selected;
        private InventoryGui _gui;

        internal static SortButton Create(RectTransform parent, Button template, ModConfig.FoodSortBy by)
        {
            GameObject go;
            Button button;
            if (template != null)
            {
                // A clone of the template has its gamepad, colour and tooltip components removed
                // at once, so the copy carries none of them.
                go = Instantiate(template.gameObject, parent, false);
                foreach (UIGamePad gamePad in go.GetComponentsInChildren<UIGamePad>(true)) DestroyImmediate(gamePad);
                foreach (ButtonImageColor tint in go.GetComponentsInChildren<ButtonImageColor>(true)) DestroyImmediate(tint);
                foreach (UITooltip tooltip in go.GetComponentsInChildren<UITooltip>(true)) DestroyImmediate(tooltip);
                button = go.GetComponent<Button>();
            }
            else
            {
                // With no template, the fallback is a plain half-transparent black square.
                go = new GameObject("Button", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(parent, false);
                go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
                button = go.AddComponent<Button>();
            }

            go.name = "JALVATOR_PerfectUI_FoodSort_" + by;
            // The template may be inactive, so the clone is switched on explicitly.
            go.SetActive(true);

            SortButton comp = go.AddComponent<SortButton>();
            comp.Rect = (RectTransform)go.transform;
            comp.Rect.localScale = Vector3.one;
            comp._by = by;
            // The tooltip is shown on the gui that exists when the button is made.
            comp._gui = InventoryGui.instance;

            // A fresh event drops any listeners copied from the template, so a click runs only
            // Clicked.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(comp.Clicked);
            button.interactable = true;
            // With navigation off, directional input never moves selection onto this button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };

            Transform textTransform = go.transform.Find("Text");
            // The text label is hidden because the button shows only an icon.
            if (textTransform != null) textTransform.gameObject.SetActive(false);

            Transform imageTransform = go.transform.Find("Image");
            Image icon = imageTransform != null ? imageTransform.GetComponent<Image>() : null;
            // The template's Image child is reused when it has an Image component; otherwise a new
            // one is made.
            if (icon == null)
            {
                GameObject iconGo = new GameObject("Image", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(go.transform, false);
                icon = iconGo.GetComponent<Image>();
            }
            icon.gameObject.SetActive(true);
            icon.raycastTarget = false;
            icon.color = Color.white;
            icon.preserveAspect = true;

            // If there is no ObjectDB, the prefab is missing or it has no ItemDrop, the sprite is
            // null and the icon is disabled.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(IconItems[(int)by - 1]) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            icon.sprite = drop != null ? drop.m_itemData.GetIcon() : null;
            icon.enabled = icon.sprite != null;
            // An inset of 0.12 keeps the icon in the middle 76% of each side.
            Stretch((RectTransform)icon.transform, 0.12f);

            // The active sort gets its own tinted object as the first child, behind the icon,
            // so it stays visible without hovering.
            GameObject selectedGo = new GameObject("JALVATOR_Selected", typeof(RectTransform), typeof(Image));
            selectedGo.layer = go.layer;
            selectedGo.transform.SetParent(go.transform, false);
            selectedGo.transform.SetSiblingIndex(0);
            comp._selected = selectedGo.GetComponent<Image>();
            comp._selected.raycastTarget = false;
            comp._selected.color = ActiveTint;
            RectTransform selectedRect = (RectTransform)selectedGo.transform;
            Stretch(selectedRect, 0f);
            selectedRect.offsetMin = new Vector2(4f, 4f);
            // The highlight sits 4 units in from every edge of the button.
            selectedRect.offsetMax = new Vector2(-4f, -4f);
            // It starts hidden and only Refresh shows it.
            selectedGo.SetActive(false);

            return comp;
        }

        /// <summary>
        /// This compares the stored config value, not By, so the highlight follows the saved
        /// choice.
        /// </summary>
        internal void Refresh() { _selected.gameObject.SetActive(ModConfig.FoodSort.Value == _by); }

        private void Clicked()
        {
            // For example, with Health stored, clicking Health sets None and clicking Stamina sets
            // Stamina.
            ModConfig.FoodSort.Value = ModConfig.FoodSort.Value == _by ? ModConfig.FoodSortBy.None : _by;
            Refresh();
            // Clearing the selection stops the button from staying selected after the click.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            ShowTip();
        }

        private void ShowTip()
        {
            string text = Translations.Get(Translations.Key.FoodSortTip);
            // The turn-off hint is added only while this button's sort is the active one.
            if (ModConfig.FoodSort.Value == _by) text += "\n" + Translations.Get(Translations.Key.FoodSortOff);
            CategoryTip.Show(_gui, Rect, Translations.Get(TitleOf(_by)), text);
        }

        public void OnPointerEnter(PointerEventData eventData) { ShowTip(); }
        public void OnPointerExit(PointerEventData eventData) { CategoryTip.Hide(Rect); }

        /// <summary>
        /// The tip is also hidden on disable, so it does not stay up when the panel closes under
        /// the pointer.
        /// </summary>
        private void OnDisable() { CategoryTip.Hide(Rect); }

        private static void Stretch(RectTransform rt, float inset)
        {
            // Anchors inset by the fraction on each side, with offsets zeroed, make the rect fill
            // exactly that anchor box.
            rt.anchorMin = new Vector2(inset, inset);
            rt.anchorMax = new Vector2(1f - inset, 1f - inset);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
