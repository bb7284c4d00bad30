/*
 * A switch beside the craft tabs whose on/off state is kept per character in custom data and read
 * by other code through Active. Build makes the button from the craft tab's look, Arrange works
 * out where it sits and how far the craft and upgrade tabs must slide, and Shift applies or undoes
 * that slide, showing the button only once Placed is also set. Toggle flips the state, saves it
 * for the player last given to Load, repaints and refreshes the panel, while Available is the
 * per-recipe test. Destroy undoes the slide and drops the references so a later Build starts
 * fresh.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// "Only available" — a switch beside the craft tabs, saved per
    /// character, that lists only the recipes the player can make now.
    /// </summary>
    internal static class OnlyAvailable
    {
        /// <summary>
        /// The stored value is "1" or "0"; anything but "1", including no entry, loads as off.
        /// </summary>
        private const string SaveKey = "jalvator.perfectui.onlyavailable";
        /// <summary>
        /// Pixels between the button's right edge and the craft tab in the shifted row.
        /// </summary>
        private const float Gap = 4f;
        private static readonly Color Amber = new Color(1.000f, 0.718f, 0.361f, 1f);
        private static readonly Color Off = new Color(0.75f, 0.72f, 0.68f, 0.55f);

        /// <summary>
        /// The switch's own state; Active also needs the config option, so turning the option off
        /// stops the effect without losing the saved choice.
        /// </summary>
        internal static bool On;
        /// <summary>
        /// Player whose state was last loaded; Toggle saves into this player's data.
        /// </summary>
        private static Player _of;
        private static InventoryGui _gui;
        private static RectTransform _button;
        private static Image _check;
        private static Image _image;
        private static Sprite _normal;
        private static Sprite _chosen;
        private static TMPro.TMP_Text _padHint;
        private static RectTransform _craft;
        private static RectTransform _upgrade;
        /// <summary>
        /// Tab positions captured in Build before any shift, so Shift can always put the tabs back
        /// exactly.
        /// </summary>
        private static Vector2 _craftPos;
        private static Vector2 _upgradePos;
        /// <summary>
        /// Offsets added to those positions while shifted; only Arrange changes them.
        /// </summary>
        private static float _craftDx;
        private static float _upgradeDx;
        /// <summary>
        /// _shifted says whether the offsets are applied; _placed says whether the button has been
        /// given its place, and the button shows only when both are true.
        /// </summary>
        private static bool _shifted;
        private static bool _placed;

        internal static bool Active => On && ModConfig.OnlyAvailableButton.Value;
        internal static RectTransform Button => _button;

        internal static void Load(Player player)
        {
            // Loading the same player again keeps the current state, so a toggle made this session
            // is not overwritten by a re-read.
            if (player == null || player == _of) return;
            _of = player;
            On = player.m_customData.TryGetValue(SaveKey, out string raw) && raw == "1";
            Paint();
        }

        /// <summary>
        /// Whether the player can make this recipe right now. The craft tab
        /// asks HaveRequirements; the upgrade tab asks whether some owned
        /// item of this recipe's type sits below its top quality AND the
        /// player meets the requirements of its next quality.
        /// </summary>
        internal static bool Available(Player player, Recipe recipe, bool upgradeTab)
        {
            if (player == null || recipe == null || recipe.m_item == null)
                return false;
            // With the no-cost cheat or the world's no-craft-cost key, every recipe counts as
            // available.
            if (player.NoCostCheat() || (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
                return true;
            if (!upgradeTab)
                return player.HaveRequirements(recipe, false, 1, 1);

            // Owned items are matched by shared name; for example a sword at quality 2 of 4 is
            // checked against the quality 3 requirements, and any single match is enough.
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == name && item.m_quality < item.m_shared.m_maxQuality
                    && player.HaveRequirements(recipe, false, item.m_quality + 1, 1))
                    return true;
            // Reached when no owned item qualifies, including when the player owns none of this
            // item.
            return false;
        }

        internal static void Build(InventoryGui gui, RectTransform holder)
        {
            _gui = gui;
            _craft = gui.m_tabCraft != null ? (RectTransform)gui.m_tabCraft.transform : null;
            _upgrade = gui.m_tabUpgrade != null ? (RectTransform)gui.m_tabUpgrade.transform : null;
            // Without a craft tab no button is made and _button stays as it was, so the other
            // members' null checks on it decide what happens.
            if (_craft == null) return;

            _craftPos = _craft.anchoredPosition;
            _upgradePos = _upgrade != null ? _upgrade.anchoredPosition : Vector2.zero;
            // Zeroed so offsets from an earlier Arrange do not move the new tabs before Arrange
            // runs again.
            _craftDx = _upgradeDx = 0f;

            GameObject go = new GameObject("JALVATOR_PerfectUI_OnlyAvailable",
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = holder.gameObject.layer;
            // Starts hidden and unplaced; Shift and the Placed setter show it.
            go.SetActive(false);
            _placed = false;
            _button = (RectTransform)go.transform;
            _button.SetParent(holder, false);
            // Zero size until the button is placed.
            _button.sizeDelta = Vector2.zero;

            Image image = go.GetComponent<Image>();
            Image source = gui.m_tabCraft.GetComponent<Image>();
            if (source != null)
            {
                image.sprite = source.sprite;
                image.type = source.type;
                image.material = source.material;
                image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            // Same transition, sprites and colours as the craft tab, so it reacts like one.
            button.transition = gui.m_tabCraft.transition;
            button.spriteState = gui.m_tabCraft.spriteState;
            button.colors = gui.m_tabCraft.colors;
            // Navigation is off, so directional input never moves the selection onto the switch.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(Toggle);
            _image = image;
            _normal = image.sprite;
            Sprite sel = JALVATOR.PerfectUI.Look.Skin.Get("button_tab_selected");
            // The (object) cast compares the reference directly instead of Unity's overloaded null
            // check; the fallback order is the skin sprite, then the tab's selected sprite, then
            // the normal sprite.
            _chosen = (object)sel != null ? sel : gui.m_tabCraft.spriteState.selectedSprite ?? _normal;

            GameObject checkGo = new GameObject("Check", typeof(RectTransform), typeof(Image));
            checkGo.layer = go.layer;
            RectTransform check = (RectTransform)checkGo.transform;
            check.SetParent(_button, false);
            // Anchors inset 18% on each side, so the check fills the middle 64% of the button.
            check.anchorMin = new Vector2(0.18f, 0.18f);
            check.anchorMax = new Vector2(0.82f, 0.82f);
            check.offsetMin = check.offsetMax = Vector2.zero;
            _check = checkGo.GetComponent<Image>();
            _check.sprite = Shapes.Check;
            // Not a raycast target, so clicks pass to the button's own image.
            _check.raycastTarget = false;
            _check.preserveAspect = true;

            go.AddComponent<Hover>();

            // Gamepad prompt under the switch.
            _padHint = Gamepad.Hint(_button, "JoyRStickDown", "JALVATOR_PerfectUI_PadAvailable", gui.m_recipeName);
            RectTransform h = _padHint.rectTransform;
            // Pivot and anchors at the bottom centre, then moved 18 below the button's bottom
            // edge.
            h.pivot = h.anchorMin = h.anchorMax = new Vector2(0.5f, 0f);
            h.anchoredPosition = new Vector2(0f, -18f);
            h.sizeDelta = new Vector2(40f, 18f);
            _padHint.GetComponent<TMPro.TMP_Text>().fontSize = 14f;
            // Load may have run before the button existed and painted nothing, so the current
            // state is applied now.
            Paint();
        }

        internal static void Shift(bool shift)
        {
            // Asking for the current state does nothing, which is why Arrange unshifts and
            // reshifts to apply new offsets.
            if (_craft == null || shift == _shifted)
                return;
            _shifted = shift;
            // For example with _craftDx 34 a craft tab at x 100 moves to 134, and unshifting
            // returns it to 100.
            _craft.anchoredPosition = _craftPos + new Vector2(shift ? _craftDx : 0f, 0f);
            if (_upgrade != null)
                _upgrade.anchoredPosition = _upgradePos + new Vector2(shift ? _upgradeDx : 0f, 0f);
            if (_button != null)
                _button.gameObject.SetActive(shift && Placed);
        }

        /// <summary>
        /// Whether the button has its place in the row; setting it while the
        /// tabs are shifted shows the button.
        /// </summary>
        internal static bool Placed
        {
            get => _placed;
            set
            {
                _placed = value;
                if (value && _shifted && _button != null)
                    _button.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// The whole shifted row: this button at the row's start, then the
        /// craft tab and the upgrade tab with their gap kept. Returns the
        /// button's rect.
        /// </summary>
        internal static Rect Arrange(Rect craftTab, bool craftShown,
            Rect upgradeTab, bool upgradeShown, float rowStart)
        {
            // A square as high as the craft tab, at rowStart and level with the tab's bottom.
            Rect button = new Rect(rowStart, craftTab.yMin, craftTab.height, craftTab.height);
            // Trace: craft tab 100 to 180, upgrade tab from 190, rowStart 100, height 30 gives the
            // button 100 to 130, gap 10, craft offset 134 minus 100 = 34, then left 224 and
            // upgrade offset 34.
            float gap = Mathf.Max(0f, upgradeTab.xMin - craftTab.xMax);
            float left = button.xMax + Gap;
            float craftDx = 0f, upgradeDx = 0f;
            if (craftShown)
            {
                craftDx = left - craftTab.xMin;
                left += craftTab.width + gap;
            }
            // With the craft tab hidden, left is still just past the button, so the upgrade tab
            // takes the craft tab's place.
            if (upgradeShown)
                upgradeDx = left - upgradeTab.xMin;

            // The small tolerance keeps float noise from re-shifting the tabs every call.
            if (Mathf.Abs(craftDx - _craftDx) > 0.01f || Mathf.Abs(upgradeDx - _upgradeDx) > 0.01f)
            {
                // Unshift with the old offsets before taking the new ones.
                bool shifted = _shifted;
                // Restores the original positions with the old offsets before they are replaced,
                // then the earlier shifted state is reapplied with the new ones.
                Shift(false);
                _craftDx = craftDx;
                _upgradeDx = upgradeDx;
                Shift(shifted);
            }
            return button;
        }

        /// <summary>
        /// The hint shows only while the button itself is active in the hierarchy.
        /// </summary>
        internal static void ShowPadHint(bool show)
            => Gamepad.Show(_padHint,
                show && _button != null && _button.gameObject.activeInHierarchy,
                "JoyRStickDown");

        internal static void Toggle()
        {
            On = !On;
            // Before any Load the state flips for the session but is not saved.
            if (_of != null)
                _of.m_customData[SaveKey] = On ? "1" : "0";
            Paint();
            // Clicking a button leaves it selected and highlighted.
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
            if (_button != null)
            {
                Hover hover = _button.GetComponent<Hover>();
                // If the pointer is still over the button, the tooltip is shown again so its line
                // matches the new state.
                if ((object)hover != null && hover.Over)
                    hover.ShowTip();
            }
            FilterUi.RefreshPanel();
        }

        internal static void Destroy()
        {
            // Tabs go back to their original positions first; On and _of stay, so the choice
            // survives a rebuild.
            Shift(false);
            if (_button != null)
                Object.Destroy(_button.gameObject);
            _button = null;
            _upgrade = null;
            _craft = null;
            _gui = null;
        }

        private static void Paint()
        {
            // Null checks let this run before Build has made the images.
            if (_check != null)
                _check.color = On ? Amber : Off;
            if (_image != null)
                _image.sprite = On ? _chosen : _normal;
        }

        /// <summary>
        /// The category tooltip: a title and one line for the switch's state.
        /// </summary>
        private sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// Lets Toggle refresh the tooltip only while the pointer is on the button.
            /// </summary>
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
            /// Hides the tip when Shift hides the button or it is destroyed, as no exit event may
            /// arrive then.
            /// </summary>
            private void OnDisable()
            {
                Over = false;
                CategoryTip.Hide(transform);
            }

            internal void ShowTip()
                => CategoryTip.Show(_gui, (RectTransform)transform,
                    Translations.Get(Translations.Key.OnlyAvailable),
                    Translations.Get(On ? Translations.Key.OnlyAvailableOn : Translations.Key.OnlyAvailableOff),
                    true, true, false, null);
        }
    }
}
