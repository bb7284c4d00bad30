/*
 * Clones the HUD's gamepad power item three times into a row of quick-slot cells beside it, then
 * every Tick shows or hides them, places them and paints each from an inventory cell chosen by
 * SlotLayout.QuickCell. Create must run with a live Hud before Tick does any work, and Destroy
 * removes the clones and clears the static state so the next Create builds from scratch. All state
 * is static: the widget array, the handle that marks the row's corner, and the placement last
 * applied. Draw caches what each cell last showed and repaints only when that changes; parts
 * cloned from the inventory's cell prefab are added on first need, and clearing ShownItem forces a
 * retry when they are not yet available.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JALVATOR.EquipmentSlots;

// Three quick-slot cells cloned from the HUD's power item and placed in a row beside it.
internal static class QuickBar
{
    /// <summary>
    /// Per-cell references into the cloned hierarchy, plus the values last drawn, which Draw
    /// compares to skip unchanged repaints.
    /// </summary>
    private sealed class Widget
    {
        internal RectTransform Root;
        internal Image Icon;
        internal TMPro.TMP_Text Name;
        internal TMPro.TMP_Text Amount;
        internal GameObject Selected;
        internal GameObject TimeBar;

        internal ItemDrop.ItemData ShownItem;
        internal int ShownStack = -1;
        internal string ShownLabel;
        internal bool ShownWorn;
        internal bool ShownAlt;
        /// <summary>
        /// Draw only produces -1 or a rounded 0..1 fraction here, so -2 never matches and the first
        /// Draw of a new widget always paints, even for an empty cell.
        /// </summary>
        internal float ShownDurability = -2f;
        internal int ShownQuality = -1;
        /// <summary>
        /// Captured in Build so the alt-page tint can be undone by restoring each image's authored
        /// color.
        /// </summary>
        internal Image[] FrameImages;
        internal Color[] FrameColors;
        internal Image Food;
        internal GameObject PadCursor;

        internal GuiBar Durability;
        internal TMPro.TMP_Text Quality;
    }

    internal const string HandleName = "JALVATOR_QuickSlots";
    private const float KeyRest = 2f;

    /// <summary>
    /// Only the RGB is applied; each frame image keeps its own authored alpha.
    /// </summary>
    private static readonly Color AltFrame = new(0.35f, 0.65f, 1f, 1f);
    private static readonly Widget[] Widgets = new Widget[3];
    private static RectTransform s_power;
    private static Hud s_hud;
    private static RectTransform s_handle;
    private static Vector2 s_powerCorner;
    /// <summary>
    /// NaN never equals any value, so while these hold NaN, Tick's comparison always calls
    /// PlaceHandle.
    /// </summary>
    private static Vector2 s_placedOffset = new(float.NaN, float.NaN);
    private static float s_placedSpacing = float.NaN;

    internal static void Destroy()
    {
        for (var i = 0; i < Widgets.Length; ++i)
        {
            // The root may already be gone with its scene, so it is checked before use.
            if (Widgets[i]?.Root != null)
            {
                var go = Widgets[i].Root.gameObject;
                // Hidden and renamed first: Destroy only takes effect at the end of the frame.
                go.SetActive(false);
                go.name = "JALVATOR_QuickSlot_old";
                Object.Destroy(go);
            }
            Widgets[i] = null;
        }

        if (s_handle != null)
        {
            s_handle.name = "JALVATOR_QuickSlots_old";
            Object.Destroy(s_handle.gameObject);
        }
        s_handle = null;
        // Resetting to NaN makes the next placement check in Tick re-place the handle; clearing
        // s_hud makes Tick return at once.
        s_placedSpacing = float.NaN;
        s_hud = null;
        s_power = null;
    }

    internal static void Create(Hud hud)
    {
        // A new HUD starts with the controller on its hotbar, not on the quick-slot row.
        GamepadQuickSlots.Reset();
        try
        {
            // Failures are logged and not passed on; widgets built before the failure stay in the
            // array.
            Build(hud);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not build the HUD quick slots: {e}");
        }
    }

    private static void Build(Hud hud)
    {
        s_hud = hud;
        s_power = hud.m_gpRoot;
        // With no power item there is nothing to clone, so no widgets or handle are built.
        if (s_power == null) { return; }

        for (var i = 0; i < Widgets.Length; ++i)
        {
            // Cloned under the power item's parent with local values kept, so each cell has the
            // item's size, anchors and pivot; it stays inactive until Tick shows it.
            var go = Object.Instantiate(s_power.gameObject, s_power.parent, false);
            go.name = "JALVATOR_QuickSlot" + (i + 1);
            go.SetActive(false);

            var widget = new Widget
            {
                Root = (RectTransform)go.transform,
                Icon = Child<Image>(go, "Icon"),
                Name = Child<TMPro.TMP_Text>(go, "Name"),
                Amount = Child<TMPro.TMP_Text>(go, "TimeText"),
                Selected = go.transform.Find("selected")?.gameObject,
                TimeBar = go.transform.Find("TimeBar")?.gameObject
            };
            // The clone's input handlers still belong to the power item; they stay off.
            foreach (var handler in go.GetComponentsInChildren<UIInputHandler>(true))
            {
                handler.enabled = false;
            }

            // Child lookups above return null for missing parts, and every later use checks for
            // that.
            StripForeign(go);
            widget.TimeBar?.SetActive(false);
            if (widget.Selected != null)
            {
                widget.FrameImages = widget.Selected.GetComponentsInChildren<Image>(true);
                widget.FrameColors = new Color[widget.FrameImages.Length];
                for (var f = 0; f < widget.FrameImages.Length; ++f)
                {
                    widget.FrameColors[f] = widget.FrameImages[f].color;
                }
            }
            // Key label and amount are pinned to the cell's bottom corners.
            Corner(widget.Name, new Vector2(1f, 0f), new Vector2(-3f, 2f), TMPro.TextAlignmentOptions.BottomRight);
            Corner(widget.Amount, new Vector2(0f, 0f), new Vector2(3f, 2f), TMPro.TextAlignmentOptions.BottomLeft);

            Widgets[i] = widget;
        }

        // An empty RectTransform that only records where the row starts; no cell is parented to
        // it.
        var handleGo = new GameObject(HandleName, typeof(RectTransform));
        s_handle = (RectTransform)handleGo.transform;
        s_handle.SetParent(s_power.parent, false);
        // Widgets are absolutely placed, not laid out: the handle shares the power item's anchors
        // so it stays beside it on resizes and aspect changes.
        s_handle.anchorMin = s_power.anchorMin;
        s_handle.anchorMax = s_power.anchorMax;
        // With a zero pivot, the handle's anchoredPosition is the row's bottom-left corner.
        s_handle.pivot = Vector2.zero;
        handleGo.AddComponent<LayoutElement>().ignoreLayout = true;

        var power = s_power.rect;
        // Converts the item's pivot position into its bottom-right corner, in the shared anchor
        // frame. Example: anchoredPosition (100, 50), pivot (0.5, 0.5) and an 80 by 80 rect give
        // (100 + 40, 50 - 40) = (140, 10).
        s_powerCorner = s_power.anchoredPosition
            + new Vector2((1f - s_power.pivot.x) * power.width, -s_power.pivot.y * power.height);
        PlaceHandle();
    }

    // The handle is its row's bottom-left corner, so cell one starts right of the power item
    // at the item's height.
    private static void PlaceHandle()
    {
        // Sizes the row as three cell widths plus two gaps and records the offset and spacing it
        // used, so Tick can tell when the configuration changed. Example: width 70 and gap 5 give
        // a 220-wide handle.
        var off = ModConfig.HudOffset.Value;
        var gap = ModConfig.HudSpacing.Value;
        var power = s_power.rect;
        s_handle.sizeDelta = new Vector2(3f * power.width + 2f * gap, power.height);
        s_handle.anchoredPosition = s_powerCorner + new Vector2(gap, 0f) + off;
        s_placedOffset = off;
        s_placedSpacing = gap;
        BetterUiHost.Rebase(HandleName, s_handle.anchoredPosition);
    }

    // Removes components from assemblies other than the game's and Unity's that came along with the clone.
    private static void StripForeign(GameObject go)
    {
        // Null entries are skipped before their type is read; Destroy is deferred, so removing
        // components during the loop is allowed.
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) { continue; }
            if (!IsGameOrUnity(mb.GetType().Assembly.GetName().Name))
            {
                Object.Destroy(mb);
            }
        }

        // The cells are placed by hand, never by a layout group.
        var layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        layout.ignoreLayout = true;
    }

    private static bool IsGameOrUnity(string assembly)
    {
        // Ordinal prefix and exact-name matches; components from any other assembly are destroyed
        // by StripForeign.
        return assembly.StartsWith("UnityEngine", StringComparison.Ordinal)
            || assembly.StartsWith("Unity.", StringComparison.Ordinal)
            || assembly == "assembly_valheim" || assembly == "assembly_guiutils"
            || assembly == "assembly_utils" || assembly == "gui_framework";
    }

    // Pinned to a cell corner at no more than 14 points, without wrapping.
    private static void Corner(TMPro.TMP_Text text, Vector2 corner, Vector2 offset, TMPro.TextAlignmentOptions alignment)
    {
        if (text == null) { return; }
        text.enableAutoSizing = false;
        text.fontSize = Mathf.Min(text.fontSize, 14f);
        text.alignment = alignment;
        text.overflowMode = TMPro.TextOverflowModes.Overflow;
        text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        var rect = text.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = corner;
        rect.sizeDelta = new Vector2(60f, 18f);
        rect.anchoredPosition = offset;
    }

    private static T Child<T>(GameObject root, string name) where T : Component
    {
        // Transform.Find looks up a child path under root; a missing child or component yields
        // null.
        var t = root.transform.Find(name);
        return t != null ? t.GetComponent<T>() : null;
    }

    internal static void Tick()
    {
        // Does nothing until Build has produced at least the first widget.
        if (s_hud == null || Widgets[0] == null || Widgets[0].Root == null) { return; }

        var player = Player.m_localPlayer;
        var show = ModConfig.HudEnabled.Value && player != null && !player.IsDead();
        var pad = GamepadQuickSlots.Selected;
        // The second page of slots, indexes 3 to 5, is drawn while the alt key is held or the
        // gamepad selection is 3 or higher.
        var alt = show && (QuickSlots.AltHeld() || pad >= 3);
        var gap = ModConfig.HudSpacing.Value;

        // The configured corner; cell i sits one cell width + the configured gap to the right.
        if (s_handle == null) { return; }
        if (ModConfig.HudOffset.Value != s_placedOffset || gap != s_placedSpacing) { PlaceHandle(); }

        // Each cell copies the handle's scale, so offsets along the row are scaled by it too.
        var scale = s_handle.localScale;
        for (var i = 0; i < Widgets.Length; ++i)
        {
            var widget = Widgets[i];
            if (widget.Root.gameObject.activeSelf != show) { widget.Root.gameObject.SetActive(show); }
            if (!show) { continue; }

            var cell = widget.Root.rect;
            // A cell's anchoredPosition is its pivot, so the pivot offset is added to the row
            // corner. Example: width 70, gap 5, pivot (0.5, 0.5), scale 1, i = 2 gives x = 2 * 75
            // + 35 = 185 and y = 35 past the handle.
            var corner = s_handle.anchoredPosition + new Vector2(
                (i * (cell.width + gap) + widget.Root.pivot.x * cell.width) * scale.x,
                widget.Root.pivot.y * cell.height * scale.y);
            if (widget.Root.anchoredPosition != corner) { widget.Root.anchoredPosition = corner; }
            if (widget.Root.localScale != scale) { widget.Root.localScale = scale; }

            var index = alt ? i + 3 : i;
            var cellRef = SlotLayout.QuickCell(index);
            // An empty inventory cell gives null, which Draw shows as an empty slot.
            var item = player.m_inventory.GetItemAt(cellRef.Pos.x, cellRef.Pos.y);
            // With key labels turned off, the label is an empty string, which also goes into the
            // cache comparison.
            Draw(widget, player, item, ModConfig.ShowKeys.Value ? QuickSlots.Label(index) : "", alt);
            PadCursor(widget, pad == index);
        }
    }

    // The hotbar's own selection frame, grown past each side of the cell: marks the gamepad's choice.
    private static void PadCursor(Widget widget, bool on)
    {
        // The frame is cloned only on the first call that turns it on, from the first hotbar
        // element's selection; if no hotbar is found, later calls try again.
        if (widget.PadCursor == null)
        {
            if (!on) { return; }
            var hotbar = s_hud != null ? s_hud.GetComponentInChildren<HotkeyBar>(true) : null;
            var selection = hotbar != null && hotbar.m_elements.Count > 0 ? hotbar.m_elements[0].m_selection : null;
            if (selection == null) { return; }

            widget.PadCursor = Object.Instantiate(selection, widget.Root, false);
            widget.PadCursor.name = "JALVATOR_PadCursor";
            var rect = (RectTransform)widget.PadCursor.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Stretched over the cell and pushed 4 units past each edge.
            rect.offsetMin = new Vector2(-4f, -4f);
            rect.offsetMax = new Vector2(4f, 4f);
            foreach (var graphic in widget.PadCursor.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }
        }

        // Parts cloned later are also moved to the end, so this runs on every call to keep the
        // frame drawn above them.
        widget.PadCursor.transform.SetAsLastSibling();
        if (widget.PadCursor.activeSelf != on) { widget.PadCursor.SetActive(on); }
    }

    private static void Draw(Widget widget, Player player, ItemDrop.ItemData item, string label, bool alt)
    {
        var worn = item != null && (item.m_equipped || player.IsItemEquiped(item));
        var stackAmount = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack : -1;
        // Rounded to three decimals so tiny wear does not force a repaint each frame, e.g. 0.12345
        // becomes 0.123; -1 when the item has no durability or is at full durability.
        var durability = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()
            ? Mathf.Round(item.GetDurabilityPercentage() * 1000f) / 1000f
            : -1f;
        var qualityLevel = item != null && item.m_shared.m_maxQuality > 1 ? item.m_quality : -1;

        // A broken item's bar blinks on every frame, also when nothing else changed.
        if (durability == 0f) { Blink(widget); }
        if (widget.ShownItem == item && widget.ShownStack == stackAmount && widget.ShownLabel == label
            && widget.ShownWorn == worn && widget.ShownAlt == alt && widget.ShownDurability == durability
            && widget.ShownQuality == qualityLevel)
        {
            // Unchanged state: repaint only when the item's icon changed.
            if (item == null || widget.Icon == null || widget.Icon.sprite == item.GetIcon()) { return; }
        }

        widget.ShownItem = item;
        widget.ShownStack = stackAmount;
        widget.ShownLabel = label;
        widget.ShownWorn = worn;
        widget.ShownAlt = alt;
        widget.ShownDurability = durability;
        widget.ShownQuality = qualityLevel;

        // Durability bar and quality text from the inventory's cell; without them, retry next frame.
        if (!CellParts(widget))
        {
            // Clearing ShownItem makes the next Draw miss the cache and call CellParts again; an
            // empty cell never has durability or quality, so it never takes this path.
            if (durability >= 0f || qualityLevel >= 0) { widget.ShownItem = null; }
        }

        if (widget.Durability != null)
        {
            widget.Durability.gameObject.SetActive(durability >= 0f);
            if (durability > 0f)
            {
                widget.Durability.SetValue(durability);
                widget.Durability.ResetColor();
            }
            else if (durability == 0f)
            {
                widget.Durability.SetValue(1f);   // The color comes from Blink.
            }
        }

        if (widget.Quality != null)
        {
            widget.Quality.enabled = qualityLevel >= 0;
            if (qualityLevel >= 0)
            {
                // Falls back to the plain number when BetterUiHost.QualityText returns null.
                widget.Quality.text = BetterUiHost.QualityText(item) ?? qualityLevel.ToString();
            }
        }

        BetterUiHost.Paint(widget.Quality, widget.Durability, item);

        if (widget.FrameImages != null)
        {
            for (var f = 0; f < widget.FrameImages.Length; ++f)
            {
                var authored = widget.FrameColors[f];
                widget.FrameImages[f].color = alt ? new Color(AltFrame.r, AltFrame.g, AltFrame.b, authored.a) : authored;
            }
        }

        if (widget.Icon != null)
        {
            // The color is reset to white before EpicLootHost.Icon is given the image and item.
            widget.Icon.enabled = item != null;
            widget.Icon.sprite = item?.GetIcon();
            widget.Icon.color = Color.white;
            EpicLootHost.Icon(widget.Icon, item);
        }

        if (widget.Name != null)
        {
            widget.Name.text = label;
        }
        if (widget.Amount != null)
        {
            widget.Amount.text = stackAmount >= 0 ? stackAmount.ToString() : "";
        }

        // The game's equipped highlight.
        widget.Selected?.SetActive(worn);

        // Food items show the inventory's food badge in their food color.
        var foodAura = item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
        // Fork is called only for food, so a badge made for an earlier food item is found through
        // widget.Food and hidden for other items.
        var badge = foodAura ? Fork(widget) : widget.Food;
        // No badge could be cloned yet, so the cache is cleared to retry next frame.
        if (foodAura && badge == null) { widget.ShownItem = null; }

        if (badge != null)
        {
            badge.enabled = foodAura;
            if (foodAura) { badge.color = SlotPanel.FoodColor(item.m_shared); }
        }

        // Runs on every repaint, after the key label, amount and durability bar have their final
        // state.
        KeyLabelLift.Place(widget.Root, widget.Name, KeyRest, widget.Amount,
            widget.Durability != null ? (RectTransform)widget.Durability.transform : null);
    }

    private static void Blink(Widget widget)
    {
        if (widget.Durability != null && widget.Durability.gameObject.activeSelf)
        {
            // The sign of sin(10t) flips every π/10, about 0.31 seconds, alternating between red
            // and fully transparent.
            widget.Durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f));
        }
    }

    // Clones the inventory cell prefab's durability bar and quality text into the widget once.
    private static bool CellParts(Widget widget)
    {
        // Both parts exist after the first success, so later calls return at once.
        if (widget.Durability != null && widget.Quality != null) { return true; }

        var element = InventoryGui.instance?.m_playerGrid?.m_elementPrefab?.GetComponent<InventoryElement>();
        // The inventory GUI or its cell prefab may not exist yet; Draw then retries on a later
        // frame.
        if (element == null || element.m_durability == null || element.m_quality == null) { return false; }

        if (widget.Durability == null)
        {
            var go = Object.Instantiate(element.m_durability.gameObject, widget.Root, false);
            go.name = "Durability";
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Only the bar's graphics and its GuiBar remain, so no other behaviour cloned from
                // the prefab runs inside the cell.
                if (mb is not Graphic && mb is not GuiBar) { Object.Destroy(mb); }
            }
            foreach (var graphic in go.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }
            go.SetActive(false);
            widget.Durability = go.GetComponent<GuiBar>();
        }

        if (widget.Quality == null)
        {
            var go = Object.Instantiate(element.m_quality.gameObject, widget.Root, false);
            go.name = "Quality";
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb is not Graphic) { Object.Destroy(mb); }
            }
            widget.Quality = go.GetComponent<TMPro.TMP_Text>();
            if (widget.Quality != null) { widget.Quality.raycastTarget = false; widget.Quality.enabled = false; }
        }

        // Keeps the key label drawn above the newly added bar and quality text.
        widget.Name?.transform.SetAsLastSibling();
        // Can still be false when a clone lacks the expected component, which keeps Draw retrying.
        return widget.Durability != null && widget.Quality != null;
    }

    // Clones the inventory cell prefab's food badge into the widget once.
    private static Image Fork(Widget widget)
    {
        // Returns the badge cloned earlier; it is built at most once per widget.
        if (widget.Food != null) { return widget.Food; }

        var element = InventoryGui.instance?.m_playerGrid?.m_elementPrefab?.GetComponent<InventoryElement>();
        if (element == null || element.m_food == null) { return null; }

        var go = Object.Instantiate(element.m_food.gameObject, widget.Root, false);
        go.name = "Food";
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb is not Graphic) { Object.Destroy(mb); }
        }
        // Drawn above the cell's other parts; the pad cursor is moved above it again on each Tick.
        go.transform.SetAsLastSibling();
        widget.Food = go.GetComponent<Image>();
        if (widget.Food != null) { widget.Food.raycastTarget = false; }
        return widget.Food;
    }
}
