// Stand-in for the game's inventory window: shown with or without an open container, holding the player grid,
// whose element prefab carries the slot texts and durability bar the game draws in each cell.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
        m_playerGrid = InventoryGrid.Create("PlayerGrid", transform);
        m_containerGrid = InventoryGrid.Create("ContainerGrid", transform);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Inventory m_inventory;

    public static InventoryGrid Create(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<InventoryGrid>();
    }

    private void Awake()
    {
        m_gridRoot = (RectTransform)transform;
        m_elementPrefab = InventoryElement.CreatePrefab();
    }

    public Inventory GetInventory() => m_inventory;
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TextMeshProUGUI m_amount;
    public TextMeshProUGUI m_quality;
    public GuiBar m_durability;
    public Image m_equiped;
    public Image m_queued;
    public GameObject m_selected;
    public Vector2i m_pos;

    public static GameObject CreatePrefab()
    {
        var go = new GameObject("InventoryElement", typeof(RectTransform));
        go.SetActive(false);
        InventoryElement e = go.AddComponent<InventoryElement>();
        e.m_icon = Child<Image>(go, "icon");
        e.m_amount = Child<TextMeshProUGUI>(go, "amount");
        e.m_amount.alignment = TextAlignmentOptions.BottomRight;
        e.m_quality = Child<TextMeshProUGUI>(go, "quality");
        e.m_quality.alignment = TextAlignmentOptions.TopRight;
        e.m_quality.color = new Color(1f, 0.8f, 0.2f);
        e.m_equiped = Child<Image>(go, "equiped");
        e.m_queued = Child<Image>(go, "queued");
        e.m_durability = Child<GuiBar>(go, "durability");
        e.m_durability.m_barImage = Child<Image>(e.m_durability.gameObject, "bar");
        e.m_durability.m_barImage.color = new Color(0.3f, 0.8f, 0.2f);
        e.m_selected = new GameObject("selected", typeof(RectTransform));
        e.m_selected.transform.SetParent(go.transform, false);
        return go;
    }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }
}

public class GuiBar : MonoBehaviour
{
    public Image m_barImage;
    public float m_value = 1f;
    public void SetValue(float value) => m_value = value;
    public void SetColor(Color color) => m_barImage.color = color;
}
