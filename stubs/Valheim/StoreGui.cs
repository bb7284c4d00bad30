// Stand-in for the game's trader window: visible or not; the trader's goods as rows, shown while it is, the selected one,
// buying it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rows are built from the trader's available goods and matched to them by position, so each click,
/// gamepad step or index query looks the selection up again in a fresh list.
/// </summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public Trader m_trader;
    public RectTransform m_listRoot;
    public List<GameObject> m_itemList = new List<GameObject>();
    public Trader.TradeItem m_selectedItem;
    public string m_coinName = "$item_coins";

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_visible = true;
        FillList();
        m_listRoot.gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_trader = null;
        if (m_listRoot != null) m_listRoot.gameObject.SetActive(false);
    }

    // A row per good the trader has now; the selection stays on the same good when it is still offered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillList()
    {
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        if (m_listRoot == null) m_listRoot = (RectTransform)new GameObject("ListRoot", typeof(RectTransform)).transform;
        m_listRoot.SetParent(transform, false);
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        foreach (Trader.TradeItem item in items)
        {
            var row = new GameObject(item.m_prefab != null ? item.m_prefab.name : item.m_name, typeof(RectTransform));
            row.transform.SetParent(m_listRoot, false);
            row.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(item.m_prefab != null ? item.m_prefab.m_itemData.m_shared.m_name : item.m_name) + " " + item.m_price;
            row.AddComponent<Button>().onClick.AddListener(() => OnSelectedItem(row));
            m_itemList.Add(row);
        }
        if (!items.Contains(m_selectedItem)) m_selectedItem = items.Count > 0 ? items[0] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSelectedItemIndex() => m_trader != null ? m_trader.GetAvailableItems().IndexOf(m_selectedItem) : -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(GameObject button)
    {
        int index = m_itemList.IndexOf(button);
        if (index >= 0) m_selectedItem = m_trader.GetAvailableItems()[index];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeGamepadInput()
    {
        if (m_trader == null || m_itemList.Count == 0) return;
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        int index = items.IndexOf(m_selectedItem);
        if (ZInput.GetButtonDown("JoyLStickDown")) m_selectedItem = items[Mathf.Min(index + 1, items.Count - 1)];
        if (ZInput.GetButtonDown("JoyLStickUp")) m_selectedItem = items[Mathf.Max(index - 1, 0)];
    }

    public void Update()
    {
        if (m_visible && ZInput.IsGamepadActive()) UpdateRecipeGamepadInput();
    }

    // The selected good is paid for with coins and put in the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || m_selectedItem.m_prefab == null || player == null) return;
        Inventory inventory = player.GetInventory();
        // Price is paid only in coins named by m_coinName, and the coins are removed only after
        // the item fits in the inventory.
        if (inventory.CountItems(m_coinName) < m_selectedItem.m_price) return;
        ItemDrop.ItemData item = m_selectedItem.m_prefab.m_itemData.Clone();
        item.m_dropPrefab = m_selectedItem.m_prefab.gameObject;
        item.m_stack = m_selectedItem.m_stack;
        if (!inventory.AddItem(item)) return;
        inventory.RemoveItem(m_coinName, m_selectedItem.m_price);
    }
}
