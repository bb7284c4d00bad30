// Stand-in for the game's storage pieces: Container (a named inventory with privacy), Vagon (a cart carrying a
// container), ArmorStand (slots whose attached items live in its ZDO) and the ward (PrivateArea).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Container : MonoBehaviour, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public ZNetView m_rootObjectOverride;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || GetCreator() == playerID || GetCreator() == 0L;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => m_name;
}

public class Vagon : MonoBehaviour, Hoverable
{
    public string m_name = "Cart";
    public Container m_container;

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}

public enum VisSlot
{
    HandLeft, HandRight, BackLeft, BackRight, Helmet, Chest, Legs, Shoulder, Utility, Beard, Hair
}

public class ArmorStand : MonoBehaviour, Hoverable
{
    [Serializable]
    public class ArmorStandSlot
    {
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    }

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public ZNetView m_netViewOverride;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>();
    }

    public int GetAttachedItem(int index)
    {
        string name = m_nview.GetZDO().GetString(index + "_item");
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }

    public bool HaveAttachment(int index) => GetAttachedItem(index) != 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int index, ItemDrop.ItemData item)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(index + "_item", item == null || item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
        if (item != null) ItemDrop.SaveToZDO(item, zdo, index);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public long m_owner;
    public List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    public bool HaveLocalAccess() => Player.m_localPlayer != null && (m_owner == Player.m_localPlayer.GetPlayerID() || m_permitted.Contains(Player.m_localPlayer.GetPlayerID()));

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        return true;
    }
}
