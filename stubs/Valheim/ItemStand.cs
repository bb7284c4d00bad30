// Stand-in for the game's ItemStand: one item hung on the stand, kept in its ZDO (hash, variant, quality and the
// orientation); the stand shows a copy of the item's "attach" model at the attach point of the orientation. Its owner
// hands it to a player who asks for it while not using it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public enum Orientation { Vertical, Horizontal, Standing }

    public string m_name = "$piece_itemstand";
    public bool m_canBeRemoved = true;
    public bool m_autoAttach;
    public StatusEffect m_guardianPower;
    public Orientation m_orientationType = Orientation.Vertical;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<Transform> m_attachPoints = new List<Transform>();
    public EffectList m_effects = new EffectList();
    public ZNetView m_nview;
    public GameObject m_visualItem;
    public ItemDrop m_visualItemDrop;
    public string m_currentItemName = "";
    public int m_visualHash;
    public int m_visualVariant;
    public int m_orientation;
    public List<Transform> m_orientationSettings = new List<Transform>();
    public int m_updateCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<int, int, int, int>("SetVisualItem", RPC_SetVisualItem);
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
    }

    private void Update() => UpdateVisual();

    public void UpdateVisual()
    {
        ZDO zdo = m_nview.GetZDO();
        SetVisualItem(zdo.GetInt(ZDOVars.s_item), zdo.GetInt(ZDOVars.s_variant), zdo.GetInt(ZDOVars.s_quality, 1), zdo.GetInt(ZDOVars.s_type));
        m_updateCount++;
    }

    public bool HaveAttachment() => m_nview.GetZDO().GetInt(ZDOVars.s_item) != 0;
    public int GetOrientation() => m_orientation;

    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item.transform.Find("attach");
        return attach != null ? attach.gameObject : null;
    }

    public void GetOrientationSettings(ItemDrop.ItemData item, ref List<Transform> settings)
    {
        settings.Clear();
        settings.AddRange(m_attachPoints);
    }

    public Transform GetAttach(ItemDrop.ItemData item) =>
        m_orientationSettings.Count > 0 ? m_orientationSettings[Mathf.Clamp(m_orientation, 0, m_orientationSettings.Count - 1)] : transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null && GetAttachPrefab(item.m_dropPrefab) != null
        && (m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (alt)
        {
            if (m_orientationSettings.Count < 2) return false;
            m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", m_visualHash, m_visualVariant, zdo.GetInt(ZDOVars.s_quality, 1), (m_orientation + 1) % m_orientationSettings.Count);
            return true;
        }
        GameObject prefab = m_canBeRemoved ? ObjectDB.instance.GetItemPrefab(zdo.GetInt(ZDOVars.s_item)) : null;
        if (prefab == null) return false;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.LoadFromZDO(item, zdo);
        if (!user.GetInventory().AddItem(item)) return false;
        zdo.Set(ZDOVars.s_item, 0);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || !CanAttach(item)) return false;
        ItemDrop.ItemData one = item.Clone();
        one.m_stack = 1;
        user.UnequipItem(item, false);
        user.GetInventory().RemoveItem(item, 1);
        int hash = item.m_dropPrefab.name.GetStableHashCode();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_item, hash);
        ItemDrop.SaveToZDO(one, zdo);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", hash, one.m_variant, one.m_quality, 0);
        return true;
    }

    // Asked for the stand, its owner hands it over while it is not using the stand itself.
    public void RPC_RequestOwn(long sender)
    {
        if (!m_nview.GetZDO().GetBool("InUse")) m_nview.GetZDO().SetOwner(sender);
    }

    public void RPC_SetVisualItem(long sender, int itemHash, int variant, int quality, int orientation) => SetVisualItem(itemHash, variant, quality, orientation);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int itemHash, int variant, int quality, int orientation)
    {
        if (m_visualHash == itemHash && m_visualVariant == variant && m_orientation == orientation) return;
        if (m_visualItem != null) Destroy(m_visualItem);
        m_visualItem = null;
        m_visualItemDrop = null;
        m_currentItemName = "";
        m_visualHash = itemHash;
        m_visualVariant = variant;
        m_orientation = orientation;
        if (m_nview.IsOwner())
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(ZDOVars.s_item, itemHash);
            zdo.Set(ZDOVars.s_variant, variant);
            zdo.Set(ZDOVars.s_quality, quality);
            zdo.Set(ZDOVars.s_type, orientation);
        }
        GameObject prefab = itemHash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        GameObject attach = prefab != null ? GetAttachPrefab(prefab) : null;
        if (attach == null) return;
        m_visualItemDrop = prefab.GetComponent<ItemDrop>();
        m_currentItemName = m_visualItemDrop.m_itemData.m_shared.m_name;
        GetOrientationSettings(m_visualItemDrop.m_itemData, ref m_orientationSettings);
        Transform at = GetAttach(m_visualItemDrop.m_itemData);
        m_visualItem = Instantiate(attach, at);
        if (m_updateCount > 0) m_effects.Create(at.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(HaveAttachment()
        ? m_name + " ( " + m_currentItemName + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take"
        : m_name + "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach");

    public string GetHoverName() => m_name;
}
