/*
 * Places fold-able group headers into the crafting list and lays out the recipe rows beneath them.
 * Apply takes one group per row of m_availableRecipes, in the same order, and Layout walks those
 * rows. It starts a header at each run of consecutive rows that share an Order and stacks headers
 * and unfolded rows from the top down. Rows of folded groups are deactivated. Headers are pooled
 * and reused by position. Folded orders are kept in a set that is loaded lazily from the local
 * player's custom data and written back after each toggle. When the row count and group count
 * disagree, headers are hidden and no rows are moved.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Look;

namespace JALVATOR.PerfectUI;

/// <summary>
/// Lays the recipe list out in groups, each under a clickable header that folds and
/// unfolds it. Headers are placed into vanilla's own list content, and folded groups are
/// stored per character in custom data.
/// </summary>
internal static class GroupList
{
    /// <summary>
    /// HeaderAt searches for this name to destroy stray headers.
    /// </summary>
    private const string HeaderName = "JALVATOR_PerfectUI_Group";
    private const float HeaderHeight = 26f;
    /// <summary>
    /// Each header takes 28 units of height: 26 for the header plus a 2-unit gap.
    /// </summary>
    private const float HeaderGap = 2f;

    /// <summary>
    /// The stored value is a comma-separated list of group orders, such as "700,300".
    /// </summary>
    private const string FoldedKey = "jalvator.perfectui.folded";

    /// <summary>
    /// Entry k is the k-th header from the top in the current layout.
    /// </summary>
    private static readonly List<Header> Pool = new List<Header>();
    /// <summary>
    /// Orders are stored rather than positions, so a group's fold state follows it when the list
    /// changes.
    /// </summary>
    private static readonly HashSet<int> Folded = new HashSet<int>();
    /// <summary>
    /// RowGroups[i] belongs to row i of gui.m_availableRecipes, and every lookup relies on that
    /// one-to-one order.
    /// </summary>
    private static readonly List<Subgroups.Group> RowGroups = new List<Subgroups.Group>();
    /// <summary>
    /// This is the player that Folded was loaded for; when the local player changes, the set is
    /// reloaded.
    /// </summary>
    private static Player _foldedOf;
    private static InventoryGui _gui;

    internal static void Apply(InventoryGui gui, List<Subgroups.Group> rowGroups)
    {
        RowGroups.Clear();
        // The caller's list is copied, so that list can change afterwards without affecting the
        // layout.
        RowGroups.AddRange(rowGroups);
        _gui = gui;
        Layout();
    }

    internal static void Hide()
    {
        foreach (Header header in Pool)
            if (header != null) header.gameObject.SetActive(false);
    }

    internal static void DestroyAll()
    {
        foreach (Header header in Pool)
            if (header != null) UnityEngine.Object.Destroy(header.gameObject);
        // Clearing the pool and the gui means the next Layout or HeaderAt starts from scratch.
        Pool.Clear();
        RowGroups.Clear();
        _gui = null;
    }

    // A newly selected recipe that is hidden in a folded group opens that group.
    internal static void Reveal(InventoryGui gui)
    {
        GameObject selected = gui.m_selectedRecipe.InterfaceElement;
        // Nothing is needed when there is no row, the row is already shown, or the gui is not the
        // one last laid out.
        if (selected == null || selected.activeSelf || gui != _gui) return;

        List<InventoryGui.RecipeDataPair> rows = gui.m_availableRecipes;
        // A mismatch means RowGroups is stale, so indices cannot be trusted.
        if (rows.Count != RowGroups.Count) return;

        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].InterfaceElement != selected) continue;
            // A selected row is hidden only when its group is folded, so this toggle unfolds that
            // group.
            Toggle(RowGroups[i].Order);
            return;
        }
    }

    private static void Toggle(int order)
    {
        LoadFolded();
        // Remove returns false when the order is absent, and it is then added. For example, {700}
        // toggled at 700 gives {}, and toggled at 300 gives {300}.
        if (!Folded.Remove(order)) Folded.Add(order);
        // The set is saved only once LoadFolded has bound it to a player.
        if (_foldedOf != null) _foldedOf.m_customData[FoldedKey] = string.Join(",", Folded);
        // Clearing the selection stops the header button from staying selected after the toggle.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        Layout();
    }

    private static void LoadFolded()
    {
        Player player = Player.m_localPlayer;
        // The set is parsed once per player and then kept in memory.
        if (player == null || player == _foldedOf) return;
        _foldedOf = player;
        Folded.Clear();

        string stored;
        if (!player.m_customData.TryGetValue(FoldedKey, out stored) || string.IsNullOrEmpty(stored)) return;
        string[] parts = stored.Split(',');
        foreach (string part in parts)
        {
            int order;
            // Empty or non-numeric parts are skipped.
            if (int.TryParse(part, out order)) Folded.Add(order);
        }
    }

    private static void Layout()
    {
        LoadFolded();

        InventoryGui gui = _gui;
        if (gui == null || gui.m_recipeListRoot == null) return;

        List<InventoryGui.RecipeDataPair> rows = gui.m_availableRecipes;
        if (rows.Count != RowGroups.Count)
        {
            Hide();
            return;
        }

        // Y starts at the content's top and becomes more negative going down.
        float y = 0f;
        int used = 0;
        int i = 0;
        while (i < rows.Count)
        {
            Subgroups.Group group = RowGroups[i];
            int end = i;
            while (end < rows.Count && RowGroups[end].Order == group.Order) end++;

            bool folded = Folded.Contains(group.Order);

            // Used counts the headers placed so far. HeaderAt reuses or creates the header at that
            // position.
            Header header = HeaderAt(gui, used++);
            header.Show(group, end - i, folded);
            RectTransform headerRt = (RectTransform)header.transform;
            headerRt.anchoredPosition = new Vector2(0f, y);
            y -= HeaderHeight + HeaderGap;

            for (int j = i; j < end; j++)
            {
                GameObject go = rows[j].InterfaceElement;
                // A row with no element is skipped but still counted in its header's count.
                if (go == null) continue;
                go.SetActive(!folded);
                // Folded rows are deactivated and take no space.
                if (folded) continue;

                RectTransform rt = (RectTransform)go.transform;
                rt.anchoredPosition = new Vector2(0f, y);
                // For example, with a row space of 32: the header sits at 0, then y is -28, the
                // rows go at -28 and -60, and y ends at -92.
                y -= gui.m_recipeListSpace;
            }

            i = end;
        }

        // Headers left over from a longer earlier layout are hidden.
        for (int k = used; k < Pool.Count; k++)
            if (Pool[k] != null) Pool[k].gameObject.SetActive(false);

        // The content height is the height used, which is -y, but never less than the vanilla base
        // size.
        gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(gui.m_recipeListBaseSize, -y));
    }

    private static Header HeaderAt(InventoryGui gui, int index)
    {
        // Destroyed headers and headers parented under a different list root are dropped.
        Pool.RemoveAll(h => h == null || h.transform.parent != gui.m_recipeListRoot);
        if (Pool.Count == 0)
        {
            // Headers left over from an earlier pool are cleared before new ones are made.
            for (int k = gui.m_recipeListRoot.childCount - 1; k >= 0; k--)
            {
                Transform child = gui.m_recipeListRoot.GetChild(k);
                if (child.name == HeaderName) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        while (Pool.Count <= index) Pool.Add(Header.Create(gui));
        return Pool[index];
    }

    private sealed class Header : MonoBehaviour
    {
        private static readonly Color Amber = new Color(1f, 0.718f, 0.361f, 1f);

        private TMP_Text _name, _count;
        private RectTransform _arrow;
        /// <summary>
        /// Show sets this value, and the click handler reads it at click time, so a reused header
        /// toggles whichever group it shows now.
        /// </summary>
        private int _order;

        internal static Header Create(InventoryGui gui)
        {
            GameObject go = new GameObject(HeaderName, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = gui.m_recipeListRoot.gameObject.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(gui.m_recipeListRoot, false);
            // The header stretches across the full width at the top, with a top-left pivot, so
            // anchoredPosition.y places its top edge.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(0f, HeaderHeight);

            // The background is the button's target graphic, tinted by its colour block.
            Image bg = go.GetComponent<Image>();
            bg.color = Color.white;

            Button button = go.GetComponent<Button>();
            button.targetGraphic = bg;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock colors = button.colors;
            colors.normalColor = new Color(0.08f, 0.06f, 0.045f, 0.8f);
            colors.highlightedColor = new Color(0.2f, 0.15f, 0.1f, 0.9f);
            colors.pressedColor = new Color(0.28f, 0.2f, 0.12f, 0.95f);
            // Selected and disabled share the normal colour, so a clicked header does not stay
            // tinted.
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = colors.normalColor;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;

            Header header = go.AddComponent<Header>();
            // The lambda reads header._order when clicked, not when it is created.
            button.onClick.AddListener(() => Toggle(header._order));

            GameObject arrowGo = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
            arrowGo.layer = go.layer;
            header._arrow = (RectTransform)arrowGo.transform;
            header._arrow.SetParent(rt, false);
            header._arrow.anchorMin = header._arrow.anchorMax = new Vector2(0f, 0.5f);
            header._arrow.pivot = new Vector2(0.5f, 0.5f);
            // The chevron is centred 12 units from the left edge, at mid-height.
            header._arrow.anchoredPosition = new Vector2(12f, 0f);
            header._arrow.sizeDelta = new Vector2(11f, 11f);
            Image arrow = arrowGo.GetComponent<Image>();
            arrow.sprite = Shapes.Chevron;
            arrow.color = Amber;
            arrow.preserveAspect = true;
            arrow.raycastTarget = false;

            // The font is copied from the vanilla row's "name" text when it exists; otherwise
            // TextMeshPro's defaults stay.
            TMP_Text style = gui.m_recipeElementPrefab != null
                ? gui.m_recipeElementPrefab.transform.Find("name")?.GetComponent<TMP_Text>()
                : null;

            // The name spans from 24 units in on the left to 30 units in on the right, while the
            // right-aligned count fills the width, keeping an 8-unit right margin.
            header._name = Text("Name", rt, style, TextAlignmentOptions.Left, new Vector2(24f, 0f), new Vector2(-30f, 0f));
            header._name.color = Amber;
            header._count = Text("Count", rt, style, TextAlignmentOptions.Right, new Vector2(0f, 0f), new Vector2(-8f, 0f));
            header._count.color = new Color(0.8f, 0.78f, 0.74f, 1f);
            return header;
        }

        internal void Show(Subgroups.Group group, int count, bool folded)
        {
            _order = group.Order;
            gameObject.SetActive(true);
            _name.text = group.Name;
            _count.text = count.ToString();
            // The count is shown or hidden by the config setting each time.
            _count.gameObject.SetActive(ModConfig.GroupCounts);
            // The chevron turns a quarter about its centre when the group is folded.
            _arrow.localEulerAngles = new Vector3(0f, 0f, folded ? 90f : 0f);
        }

        /// <summary>
        /// Text stretches across the parent, with left as the lower-left offset and right as the
        /// upper-right offset.
        /// </summary>
        private static TMP_Text Text(string name, RectTransform parent, TMP_Text style, TextAlignmentOptions align, Vector2 left, Vector2 right)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = left;
            rt.offsetMax = right;

            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (style != null)
            {
                text.font = style.font;
                text.fontSharedMaterial = style.fontSharedMaterial;
            }
            text.fontSize = 14f;
            text.fontStyle = FontStyles.Bold;
            text.alignment = align;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Long names end in an ellipsis rather than wrapping onto a second line.
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }
    }
}
