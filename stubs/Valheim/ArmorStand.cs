// Stand-in for the game's ArmorStand: slots, each with its switch, whose attached items live in the stand's ZDO (the
// item's prefab hash under the slot's key, its data by the slot's index); each slot shows the model of its item;
// a pose switch cycles the pose. Its owner hands it to a player who asks for it while not using it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ArmorStand : MonoBehaviour, Hoverable
{
    [Serializable]
    public class ArmorStandSlot
    {
        public VisSlot m_slot;
        public Switch m_switch;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        public List<GameObject> m_supports = new List<GameObject>();
        public string m_visualName = "";
        public int m_visualVariant;
    }

    public static readonly int[] s_itemKeyHashes = Enumerable.Range(0, 32).Select(i => (i + "_item").GetStableHashCode()).ToArray();

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public Switch m_changePoseSwitch;
    public int m_poseCount = 4;
    public int m_pose;
    public EffectList m_effects = new EffectList();
    public ZNetView m_netViewOverride;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>();
        foreach (ArmorStandSlot slot in m_slots)
            if (slot.m_switch != null) slot.m_switch.m_onUse = UseItem;
        if (m_changePoseSwitch != null) m_changePoseSwitch.m_onUse = OnChangePose;
        m_nview.Register<int, int, int>("RPC_SetVisualItem", RPC_SetVisualItem);
        m_nview.Register<int>("RPC_SetPose", RPC_SetPose);
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        m_pose = m_nview.GetZDO().GetInt("pose");
        for (int i = 0; i < m_slots.Count; i++) SetVisualItem(i, GetAttachedItem(i), m_nview.GetZDO().GetInt(i + "_variant"));
        UpdateSupports();
    }

    public int GetAttachedItem(int index) => m_nview.GetZDO().GetInt(s_itemKeyHashes[index]);

    public bool HaveAttachment(int index) => GetAttachedItem(index) != 0;

    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) => item.m_dropPrefab != null && slot.m_supportedTypes.Contains(item.m_shared.m_itemType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        int index = m_slots.FindIndex(s => s.m_switch == caller);
        if (index < 0 || !PrivateArea.CheckAccess(transform.position)) return false;
        ZDO zdo = m_nview.GetZDO();
        if (item == null)
        {
            GameObject prefab = HaveAttachment(index) ? ObjectDB.instance.GetItemPrefab(GetAttachedItem(index)) : null;
            if (prefab == null) return false;
            ItemDrop.ItemData taken = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            taken.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(taken, zdo, index);
            if (!user.GetInventory().AddItem(taken)) return false;
            zdo.Set(s_itemKeyHashes[index], 0);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, 0, 0);
        }
        else
        {
            if (HaveAttachment(index) || !CanAttach(m_slots[index], item)) return false;
            ItemDrop.ItemData one = item.Clone();
            one.m_stack = 1;
            user.UnequipItem(item, false);
            user.GetInventory().RemoveItem(item, 1);
            int hash = item.m_dropPrefab.name.GetStableHashCode();
            zdo.Set(s_itemKeyHashes[index], hash);
            ItemDrop.SaveToZDO(one, zdo, index);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, hash, one.m_variant);
        }
        UpdateSupports();
        return true;
    }

    public void RPC_SetVisualItem(long sender, int index, int itemHash, int variant) => SetVisualItem(index, itemHash, variant);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int index, int itemHash, int variant)
    {
        // Only the item's prefab name and variant are recorded here, and no model is put on the
        // stand, unlike the game's armor stand, which shows the item equipped in its slot.
        GameObject prefab = itemHash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        m_slots[index].m_visualName = prefab != null ? prefab.name : "";
        m_slots[index].m_visualVariant = variant;
    }

    public void UpdateSupports()
    {
        for (int i = 0; i < m_slots.Count; i++)
            foreach (GameObject support in m_slots[i].m_supports) support.SetActive(HaveAttachment(i));
    }

    public bool OnChangePose(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || !PrivateArea.CheckAccess(transform.position)) return false;
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPose", (m_pose + 1) % m_poseCount);
        return true;
    }

    // Asked for the stand, its owner hands it over while it is not using the stand itself.
    public void RPC_RequestOwn(long sender)
    {
        if (!m_nview.GetZDO().GetBool("InUse")) m_nview.GetZDO().SetOwner(sender);
    }

    public void RPC_SetPose(long sender, int index)
    {
        // Only the pose number is stored here and no animation changes, unlike the game's stand,
        // which switches its figure to the new pose.
        m_pose = index;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set("pose", index);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}
