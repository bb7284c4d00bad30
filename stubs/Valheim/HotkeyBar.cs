// Stand-in for the game's hotbar: the first inventory row drawn as eight cells (icon, amount, equipped and queued
// marks, durability, the gamepad's selection); the gamepad steps along it and uses the selected item.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public GuiBar m_durability;
        public TMP_Text m_amount;
        public GameObject m_equiped;
        public GameObject m_queued;
        public GameObject m_selection;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public int m_selected;
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Awake()
    {
        m_elementPrefab = new GameObject("HotkeyElement", typeof(RectTransform));
        m_elementPrefab.SetActive(false);
        ((RectTransform)m_elementPrefab.transform).sizeDelta = new Vector2(64f, 64f);
        Part<Image>("bkg");
        Part<Image>("icon");
        Part<TextMeshProUGUI>("amount");
        Part<TextMeshProUGUI>("binding");
        Part<Image>("equiped");
        Part<Image>("queued");
        Part<Image>("selected");
        Part<GuiBar>("durability").m_barImage = Part<Image>("durability/bar");
    }

    private T Part<T>(string path) where T : Component
    {
        int slash = path.LastIndexOf('/');
        Transform parent = slash < 0 ? m_elementPrefab.transform : m_elementPrefab.transform.Find(path.Substring(0, slash));
        var go = new GameObject(path.Substring(slash + 1), typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && !player.IsDead() && !InventoryGui.IsVisible() && !Menu.IsVisible())
        {
            if (ZInput.GetButtonDown("JoyHotbarLeft")) m_selected--;
            if (ZInput.GetButtonDown("JoyHotbarRight")) m_selected++;
            m_selected = Mathf.Clamp(m_selected, 0, Mathf.Max(0, m_elements.Count - 1));
            if (ZInput.GetButtonDown("JoyHotbarUse"))
            {
                ItemDrop.ItemData item = m_items.Find(i => i.m_gridPos.x == m_selected);
                if (item != null) player.UseItem(null, item, false);
            }
        }
        UpdateIcons(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        // With no living player this stub only empties the item list, so the cells keep what they
        // last showed. The game destroys the cells and clears the element list in that case.
        if (player == null || player.IsDead()) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_gridPos.y == 0 && item.m_gridPos.x < 8) m_items.Add(item);
        while (m_elements.Count < 8)
        {
            GameObject go = Instantiate(m_elementPrefab, transform, false);
            go.name = "HotkeyElement" + m_elements.Count;
            ((RectTransform)go.transform).anchoredPosition = new Vector2(m_elements.Count * m_elementSpace, 0f);
            go.SetActive(true);
            m_elements.Add(new ElementData
            {
                m_go = go,
                m_icon = go.transform.Find("icon").GetComponent<Image>(),
                m_amount = go.transform.Find("amount").GetComponent<TMP_Text>(),
                m_equiped = go.transform.Find("equiped").gameObject,
                m_queued = go.transform.Find("queued").gameObject,
                m_selection = go.transform.Find("selected").gameObject,
                m_durability = go.transform.Find("durability").GetComponent<GuiBar>()
            });
            go.transform.Find("binding").GetComponent<TMP_Text>().text = m_elements.Count.ToString();
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ElementData e = m_elements[i];
            ItemDrop.ItemData item = m_items.Find(x => x.m_gridPos.x == i);
            e.m_used = item != null;
            e.m_icon.enabled = item != null;
            e.m_icon.sprite = item?.GetIcon();
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_equiped.SetActive(item != null && item.m_equipped);
            e.m_queued.SetActive(item != null && player.IsEquipActionQueued(item));
            e.m_selection.SetActive(ZInput.IsGamepadActive() && i == m_selected);
            bool worn = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            e.m_durability.gameObject.SetActive(worn);
            if (worn) e.m_durability.SetValue(item.GetDurabilityPercentage());
        }
    }
}
