// Stand-in for the game's inventory grid: one cell element per inventory cell, drawn from the inventory each time
// the window updates (icon, amount, quality, durability, equipped, queued, no-teleport and food marks), pointer
// input on a cell turned into the window's select, right-click, enter and release callbacks, and a dragged item
// dropped onto a cell (stacked, moved or swapped).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public int m_height = 4;
    public Inventory m_inventory;
    public UIGroupHandler m_uiGroup;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased;
    public Action<InventoryElement> m_onEnter;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    private InventoryElement m_hovered;

    public static InventoryGrid Create(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<InventoryGrid>();
    }

    private void Awake()
    {
        if (m_gridRoot == null) m_gridRoot = (RectTransform)transform;
        if (m_elementPrefab == null) m_elementPrefab = InventoryElement.CreatePrefab();
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
        UpdateGamepad();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        m_width = width;
        m_height = height;
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject go = Instantiate(m_elementPrefab, m_gridRoot, false);
                    go.SetActive(true);
                    var rect = (RectTransform)go.transform;
                    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                    rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    UIInputHandler input = go.GetComponent<UIInputHandler>();
                    input.m_onLeftDown += OnLeftDown;
                    input.m_onLeftClick += OnLeftClick;
                    input.m_onLeftUp += OnLeftRelease;
                    input.m_onRightDown += OnRightDown;
                    input.m_onPointerEnter += OnPointerEnter;
                    UIDragHandler drag = go.GetComponent<UIDragHandler>();
                    drag.m_onBeginDrag += OnBeginDrag;
                    drag.m_onEndDrag += OnDragEnd;
                    drag.m_onReleasedOn += OnReleasedOn;
                    InventoryElement element = go.GetComponent<InventoryElement>();
                    element.Initialize(x, y);
                    m_elements.Add(element);
                }
        }
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                InventoryElement element = GetElement(x, y, width);
                if (element != null) element.Draw(m_inventory.GetItemAt(x, y), player, dragItem);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i GetPositionFromIndex(int i)
    {
        int width = m_inventory != null ? m_inventory.GetWidth() : 1;
        return new Vector2i(i % width, i / width);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && x < width && index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    public Vector2i m_selected;

    public Vector2i GetElementPos(InventoryElement element) => element.m_pos;

    // The gamepad's pad moves the selected cell within the grid while its group is active.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (m_uiGroup == null || !m_uiGroup.IsActive || !ZInput.IsGamepadActive()) return;
        if (ZInput.GetButtonDown("JoyDPadRight")) m_selected.x = Mathf.Min(m_selected.x + 1, m_width - 1);
        if (ZInput.GetButtonDown("JoyDPadLeft")) m_selected.x = Mathf.Max(m_selected.x - 1, 0);
        if (ZInput.GetButtonDown("JoyDPadDown")) m_selected.y = Mathf.Min(m_selected.y + 1, m_height - 1);
        if (ZInput.GetButtonDown("JoyDPadUp")) m_selected.y = Mathf.Max(m_selected.y - 1, 0);
    }
    public ItemDrop.ItemData GetGamepadSelectedItem() => m_uiGroup != null && m_uiGroup.IsActive && m_inventory != null ? m_inventory.GetItemAt(m_selected.x, m_selected.y) : null;

    public InventoryElement GetHoveredElement() => m_hovered != null && m_hovered.gameObject.activeInHierarchy ? m_hovered : null;

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.m_shared.m_description);

    // A dragged item put on a cell: stacked onto the same item, else the two swap when the whole stack moves, else
    // moved into the free cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        bool swap = there != null && (there.m_shared.m_name != item.m_shared.m_name
            || (item.m_shared.m_maxQuality > 1 && there.m_quality != item.m_quality) || there.m_shared.m_maxStackSize == 1) && item.m_stack == amount;
        if (!swap) return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        Vector2i from = item.m_gridPos;
        if (fromInventory == m_inventory)
        {
            there.m_gridPos = from;
            item.m_gridPos = pos;
            m_inventory.Changed();
            return true;
        }
        m_inventory.m_inventory.Remove(there);
        fromInventory.m_inventory.Remove(item);
        there.m_gridPos = from;
        item.m_gridPos = pos;
        fromInventory.m_inventory.Add(there);
        m_inventory.m_inventory.Add(item);
        fromInventory.Changed();
        m_inventory.Changed();
        return true;
    }

    private InventoryElement ElementOf(Component handler) => handler.GetComponent<InventoryElement>();

    private ItemDrop.ItemData ItemOf(InventoryElement element) => m_inventory?.GetItemAt(element.m_pos.x, element.m_pos.y);

    private static Modifier HeldModifier() => Input.GetKey(KeyCode.LeftShift) ? Modifier.Move : Input.GetKey(KeyCode.LeftControl) ? Modifier.Split : Modifier.Select;

    public void OnLeftClick(UIInputHandler clickHandler)
    {
        InventoryElement element = ElementOf(clickHandler);
        m_onSelected?.Invoke(this, ItemOf(element), element.m_pos, HeldModifier());
    }

    public void OnRightDown(UIInputHandler clickHandler)
    {
        InventoryElement element = ElementOf(clickHandler);
        m_onRightClick?.Invoke(this, ItemOf(element), element.m_pos);
    }

    public void OnLeftDown(UIInputHandler clickHandler) => m_hovered = ElementOf(clickHandler);

    public void OnLeftRelease(UIInputHandler clickHandler) => m_hovered = ElementOf(clickHandler);

    public void OnPointerEnter(UIInputHandler handler)
    {
        m_hovered = ElementOf(handler);
        m_onEnter?.Invoke(m_hovered);
    }

    // A drag picks the cell's item up, as a click does; it is put down where it is released.
    public void OnBeginDrag(UIDragHandler handler)
    {
        InventoryElement element = ElementOf(handler);
        m_onSelected?.Invoke(this, ItemOf(element), element.m_pos, Modifier.Select);
    }

    public void OnDragEnd(UIDragHandler handler) => m_hovered = null;

    public void OnReleasedOn(UIDragHandler handler)
    {
        InventoryElement element = ElementOf(handler);
        m_onReleased?.Invoke(this, ItemOf(element), element.m_pos);
    }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TextMeshProUGUI m_amount;
    public TextMeshProUGUI m_quality;
    public GuiBar m_durability;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public Vector2i m_pos;
    public bool m_used;
    public bool m_canBeDroppedOn;

    public Vector2i Position => m_pos;

    public void Initialize(int x, int y) => m_pos = new Vector2i(x, y);

    public static GameObject CreatePrefab()
    {
        var holder = new GameObject("InventoryElementPrefab");
        holder.SetActive(false);
        var go = new GameObject("InventoryElement", typeof(RectTransform));
        go.transform.SetParent(holder.transform, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(64f, 64f);
        go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        go.AddComponent<Button>();
        go.AddComponent<UIInputHandler>();
        go.AddComponent<UIDragHandler>();
        InventoryElement e = go.AddComponent<InventoryElement>();
        e.m_tooltip = go.AddComponent<UITooltip>();
        e.m_tooltip.m_tooltipPrefab = TooltipPrefab();
        e.m_icon = Child<Image>(go, "icon");
        e.m_amount = Child<TextMeshProUGUI>(go, "amount");
        e.m_amount.alignment = TextAlignmentOptions.BottomRight;
        e.m_quality = Child<TextMeshProUGUI>(go, "quality");
        e.m_quality.alignment = TextAlignmentOptions.TopRight;
        e.m_quality.color = new Color(1f, 0.8f, 0.2f);
        e.m_equiped = Child<Image>(go, "equiped");
        e.m_queued = Child<Image>(go, "queued");
        e.m_noteleport = Child<Image>(go, "noteleport");
        e.m_food = Child<Image>(go, "foodicon");
        Child<TextMeshProUGUI>(go, "binding").enabled = false;
        e.m_durability = Child<GuiBar>(go, "durability");
        e.m_durability.m_barImage = Child<Image>(e.m_durability.gameObject, "bar");
        e.m_durability.m_barImage.color = new Color(0.3f, 0.8f, 0.2f);
        e.m_selected = new GameObject("selected", typeof(RectTransform));
        e.m_selected.transform.SetParent(go.transform, false);
        return go;
    }

    private static GameObject TooltipPrefab()
    {
        var go = new GameObject("InventoryTooltip", typeof(RectTransform));
        go.SetActive(false);
        Child<TextMeshProUGUI>(go, "Topic").raycastTarget = false;
        Child<TextMeshProUGUI>(go, "Text").raycastTarget = false;
        return go;
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    public void Draw(ItemDrop.ItemData item, Player player, ItemDrop.ItemData dragItem)
    {
        m_used = item != null;
        m_icon.enabled = item != null;
        m_icon.sprite = item?.GetIcon();
        m_icon.color = item != null && item == dragItem ? Color.grey : Color.white;
        bool worn = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
        m_durability.gameObject.SetActive(worn);
        if (worn) m_durability.SetValue(item.GetDurabilityPercentage());
        m_equiped.enabled = item != null && item.m_equipped;
        m_queued.enabled = item != null && player != null && player.IsEquipActionQueued(item);
        m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
        m_food.enabled = item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f;
        m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
        m_amount.text = m_amount.enabled ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
        m_quality.text = m_quality.enabled ? item.m_quality.ToString() : "";
        if (item != null) m_tooltip.Set(item.m_shared.m_name, item.GetTooltip());
        else m_tooltip.Set("", "");
    }
}

public class GuiBar : MonoBehaviour
{
    public Image m_barImage;
    public float m_value = 1f;
    private Color m_originalColor;
    private bool m_colorSaved;

    /// <summary>
    /// SetValue in this stub only stores the number and leaves the bar image as it is, unlike the
    /// game's bar, which also redraws its fill to match the value.
    /// </summary>
    public void SetValue(float value) => m_value = value;

    public void SetColor(Color color)
    {
        if (!m_colorSaved) { m_originalColor = m_barImage.color; m_colorSaved = true; }
        m_barImage.color = color;
    }

    public void ResetColor()
    {
        if (m_colorSaved) m_barImage.color = m_originalColor;
    }
}
