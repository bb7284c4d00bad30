// Stand-in for the game's trader: the goods it sells, those behind a world key left out until the key is set.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public string m_name = "";
        public int m_stack = 1;
        public int m_price = 10;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();
    public static readonly HashSet<string> s_globalKeys = new HashSet<string>();

    public List<TradeItem> GetAvailableItems() =>
        m_items.FindAll(item => string.IsNullOrEmpty(item.m_requiredGlobalKey) || s_globalKeys.Contains(item.m_requiredGlobalKey));
}
