/*
 * Holds the on/off state of an only-available crafting filter and a button beside the crafting
 * tabs that toggles it. Available decides whether a recipe can be made now, on either the craft or
 * the upgrade tab. Build creates the button in a holder, copying the craft tab's look, and records
 * the tabs' original positions. Arrange computes how far each tab must move to make room, and
 * Shift applies or removes that offset and shows the button only while shifted. The state is
 * stored per player as "1" or "0", read by Load and written by Toggle.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI;

// A third button beside the crafting tabs: when on, only recipes the player can make right now
// are listed.
internal static class OnlyAvailable
{
    private const string SaveKey = "jalvator.perfectui.onlyavailable";
    private const float Gap = 4f;

    /// <summary>
    /// Check colour when the filter is on; Off is the dimmed, half transparent colour used when it
    /// is off.
    /// </summary>
    private static readonly Color Amber = new(1f, 0.718f, 0.361f);
    private static readonly Color Off = new(0.75f, 0.72f, 0.68f, 0.55f);

    /// <summary>
    /// Raw toggle; Active also requires the config option.
    /// </summary>
    internal static bool On;
    /// <summary>
    /// Player whose state is loaded; Toggle saves to it.
    /// </summary>
    private static Player? _of;
    private static InventoryGui? _gui;
    private static RectTransform? _button;
    private static Image? _check;
    private static Image? _image;
    private static Sprite? _normal;
    private static Sprite? _chosen;
    private static TMPro.TMP_Text? _padHint;

    // The two crafting tabs, their original positions, and how far each is moved.
    private static RectTransform? _craft;
    private static RectTransform? _upgrade;
    private static Vector2 _craftPos;
    private static Vector2 _upgradePos;
    private static float _craftDx;
    private static float _upgradeDx;
    /// <summary>
    /// Lets Shift skip repeated calls with the same state.
    /// </summary>
    private static bool _shifted;

    internal static bool Active => On && ModConfig.OnlyAvailableButton.Value;
    internal static RectTransform? Button => _button;

    internal static void Load(Player player)
    {
        // Repeat calls for the same player keep the in-memory state; a new player starts off
        // unless "1" is saved.
        if (player == null || player == _of)
        {
            return;
        }
        _of = player;
        On = player.m_customData.TryGetValue(SaveKey, out string? value) && value == "1";
        Paint();
    }

    // On the upgrade tab a recipe counts when any carried item of it can be raised one level.
    internal static bool Available(Player player, Recipe recipe, bool upgradeTab)
    {
        if (player == null || recipe == null || recipe.m_item == null)
        {
            return false;
        }
        // The no-cost cheat or the NoCraftCost world key makes every recipe count.
        if (player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
        {
            return true;
        }
        if (!upgradeTab)
        {
            // Craft tab: requirements for one item at quality 1.
            return player.HaveRequirements(recipe, false, 1, 1);
        }
        string name = recipe.m_item.m_itemData.m_shared.m_name;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // Example: a carried item at quality 2 with max 4 counts if the player meets the
            // quality 3 requirements; items already at max quality never count.
            if (item.m_shared.m_name == name && item.m_quality < item.m_shared.m_maxQuality && player.HaveRequirements(recipe, false, item.m_quality + 1, 1))
            {
                return true;
            }
        }
        return false;
    }

    internal static void Build(InventoryGui gui, RectTransform holder)
    {
        _gui = gui;
        _craft = gui.m_tabCraft != null ? (RectTransform)gui.m_tabCraft.transform : null;
        _upgrade = gui.m_tabUpgrade != null ? (RectTransform)gui.m_tabUpgrade.transform : null;
        // Without a craft tab nothing is built, and Shift later does nothing.
        if (_craft == null)
        {
            return;
        }
        // Saved positions are the base for every offset, so Shift never adds offsets up.
        _craftPos = _craft.anchoredPosition;
        _upgradePos = _upgrade != null ? _upgrade.anchoredPosition : Vector2.zero;
        // Zeroed so the first Arrange that finds an offset applies it.
        _craftDx = _upgradeDx = 0f;

        GameObject gameObject = new("JALVATOR_PerfectUI_OnlyAvailable", typeof(RectTransform), typeof(Image), typeof(Button));
        gameObject.layer = holder.gameObject.layer;
        _button = gameObject.transform as RectTransform;
        _button!.SetParent(holder, false);

        Image image = gameObject.GetComponent<Image>();
        Image craft = gui.m_tabCraft.GetComponent<Image>();
        if (craft != null)
        {
            image.sprite = craft.sprite;
            image.type = craft.type;
            image.material = craft.material;
            image.pixelsPerUnitMultiplier = craft.pixelsPerUnitMultiplier;
        }

        Button button = gameObject.GetComponent<Button>();
        button.targetGraphic = image;
        button.transition = gui.m_tabCraft.transition;
        button.spriteState = gui.m_tabCraft.spriteState;
        button.colors = gui.m_tabCraft.colors;
        // Kept out of UI navigation.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(Toggle);

        _image = image;
        _normal = image.sprite;
        // Fallback order: skin sprite, the tab's selected sprite, then the normal sprite.
        _chosen = Look.Skin.Get("button_tab_selected") ?? gui.m_tabCraft.spriteState.selectedSprite ?? _normal;

        GameObject checkObject = new("Check", typeof(RectTransform), typeof(Image));
        checkObject.layer = gameObject.layer;
        RectTransform check = (RectTransform)checkObject.transform;
        check.SetParent(_button, false);
        // Inset from every edge of the button.
        check.anchorMin = new Vector2(0.18f, 0.18f);
        check.anchorMax = new Vector2(0.82f, 0.82f);
        check.offsetMin = check.offsetMax = Vector2.zero;
        _check = checkObject.GetComponent<Image>();
        _check.sprite = Shapes.Check;
        // Clicks pass through the check to the button image.
        _check.raycastTarget = false;
        _check.preserveAspect = true;

        gameObject.AddComponent<Hover>();
        _padHint = Gamepad.Hint(_button, "JoyRStickDown", "JALVATOR_PerfectUI_PadAvailable", gui.m_recipeName);
        // Centred under the button.
        RectTransform hint = _padHint.rectTransform;
        hint.anchorMin = hint.anchorMax = hint.pivot = new Vector2(0.5f, 0f);
        // Hint sits 18 units below the button's bottom edge.
        hint.anchoredPosition = new Vector2(0f, -18f);
        hint.sizeDelta = new Vector2(40f, 18f);
        _padHint.GetComponent<TMPro.TMP_Text>().fontSize = 14f;

        Paint();
    }

    // Moving the tab pair is how the new button gets room; the button shows only while they are moved.
    internal static void Shift(bool shift)
    {
        if (_craft == null || shift == _shifted)
        {
            return;
        }
        _shifted = shift;
        // Shifting places a tab at its saved position plus its offset; unshifting returns it to
        // the saved position.
        _craft.anchoredPosition = _craftPos + new Vector2(shift ? _craftDx : 0f, 0f);
        if (_upgrade != null)
        {
            _upgrade.anchoredPosition = _upgradePos + new Vector2(shift ? _upgradeDx : 0f, 0f);
        }
        if (_button != null)
        {
            _button.gameObject.SetActive(shift);
        }
    }

    internal static Rect Arrange(Rect craftTab, bool craftShown, Rect upgradeTab, bool upgradeShown, float rowStart)
    {
        // A square button at rowStart, level with the craft tab and as tall.
        Rect buttonTab = new(rowStart, craftTab.yMin, craftTab.height, craftTab.height);
        // Keeps the spacing between the two tabs, treating overlap as zero.
        float gap = Mathf.Max(0f, upgradeTab.xMin - craftTab.xMax);
        float right = buttonTab.xMax + Gap;
        float craftDx = 0f;
        float upgradeDx = 0f;
        if (craftShown)
        {
            // Example: rowStart 10 and height 30 put the button at 10 to 40, so right is 44; a
            // craft tab at xMin 50 and width 100 gives craftDx -6. With a gap of 5, right becomes
            // 149.
            craftDx = right - craftTab.xMin;
            right += craftTab.width + gap;
        }
        if (upgradeShown)
        {
            upgradeDx = right - upgradeTab.xMin;
        }
        // Shift ignores calls that do not change the state, so new offsets are applied by
        // unshifting, storing them, then restoring the earlier state.
        if (Mathf.Abs(craftDx - _craftDx) > 0.01f || Mathf.Abs(upgradeDx - _upgradeDx) > 0.01f)
        {
            bool wasShifted = _shifted;
            Shift(false);
            _craftDx = craftDx;
            _upgradeDx = upgradeDx;
            Shift(wasShifted);
        }
        return buttonTab;
    }

    internal static void ShowPadHint(bool show)
    {
        // The hint shows only while the button is active in the hierarchy.
        Gamepad.Show(_padHint, show && _button != null && _button.gameObject.activeInHierarchy, "JoyRStickDown");
    }

    internal static void Toggle()
    {
        On = !On;
        if (_of != null)
        {
            // With no loaded player the toggle lives only in memory.
            _of.m_customData[SaveKey] = On ? "1" : "0";
        }
        Paint();
        // Release the button so it does not stay selected.
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
        // Refresh the tooltip while the pointer is over the button.
        if (_button != null)
        {
            Hover? hover = _button.GetComponent<Hover>();
            if (hover != null && hover.Over)
            {
                hover.ShowTip();
            }
        }
        // Has the filter panel refresh so the new state takes effect.
        FilterUi.RefreshPanel();
    }

    private static void Paint()
    {
        if (_check != null)
        {
            _check.color = On ? Amber : Off;
        }
        if (_image != null)
        {
            _image.sprite = On ? _chosen : _normal;
        }
    }

    internal static void Destroy()
    {
        // Tabs go back to their saved positions before the button is removed.
        Shift(false);
        if (_button != null)
        {
            UnityEngine.Object.Destroy(_button.gameObject);
        }
        // With these cleared, Shift returns early until Build runs again; _of and On are kept.
        _button = _upgrade = _craft = null;
        _gui = null;
    }

    /// <summary>
    /// Tracks the pointer over the button so Toggle can refresh a tooltip that is open.
    /// </summary>
    private sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal bool Over;

        public void OnPointerEnter(PointerEventData eventData)
        {
            Over = true;
            ShowTip();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Over = false;
            CategoryTip.Hide(transform);
        }

        /// <summary>
        /// Hides the tip when the button is deactivated, such as by Shift(false).
        /// </summary>
        private void OnDisable()
        {
            Over = false;
            CategoryTip.Hide(transform);
        }

        internal void ShowTip()
        {
            // Shows the filter name with its current on or off text.
            CategoryTip.Show(_gui, (RectTransform)transform, Translations.Get(Translations.Key.OnlyAvailable), Translations.Get(On ? Translations.Key.FilterOn : Translations.Key.FilterOff), true, true, false);
        }
    }
}
