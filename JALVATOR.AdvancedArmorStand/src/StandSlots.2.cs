using HarmonyLib;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand
{
    internal static class StandSlots
    {
        // The slot's item hash, read straight from the stand's ZDO — the same data vanilla reads.
        internal static int StoredHash(ArmorStand stand, int index) => stand.m_nview.GetZDO().GetInt(ArmorStand.s_itemKeyHashes[index]);

        // Whether the prefab renders anything on the stand at all. Chest and legs always pass; every other type must carry
        // an "attach" or "attach_skin" child to show up on the stand.
        internal static bool HasVisual(GameObject prefab, ItemDrop.ItemData.ItemType type)
        {
            // Chest and legs are accepted without looking at the prefab's children at all.
            if (type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs)
                return true;

            Transform t = prefab.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                // Only direct children are checked; an attach point nested deeper does not count.
                string n = t.GetChild(i).gameObject.name;
                if (n == "attach" || n == "attach_skin") return true;
            }
            return false;
        }

        // A fresh copy of the slot's item, rebuilt from its prefab and the stand's ZDO.
        internal static ItemDrop.ItemData Load(ArmorStand stand, int index)
        {
            int hash = StoredHash(stand, index);
            // Zero marks an empty slot, so nothing is rebuilt and the caller gets null.
            if (hash == 0) return null;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // A hash with no ItemDrop prefab behind it yields null rather than a half-built item.
            if (drop == null) return null;

            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;        // Storing the item back needs its drop prefab
            ItemDrop.LoadFromZDO(item, stand.m_nview.GetZDO(), index);
            // A loaded stack is never below one, even when the ZDO stored zero.
            item.m_stack = Mathf.Max(1, item.m_stack);
            item.m_equipped = false;
            return item;
        }

        /// <summary>
        /// The stack defaults to one; any value below one is raised to one before saving.
        /// </summary>
        internal static void Store(ArmorStand stand, int index, ItemDrop.ItemData item, int stack = 1)
        {
            ZDO zdo = stand.m_nview.GetZDO();
            ItemDrop.ItemData clone = item.Clone();
            clone.m_stack = Mathf.Max(1, stack);
            clone.m_equipped = false;

            // The hash comes from the drop prefab's name, so an item without a drop prefab cannot
            // be stored.
            int hash = item.m_dropPrefab.name.GetStableHashCode();
            // The hash is written before the item data, and both go to the same ZDO index that
            // Load reads back.
            zdo.Set(ArmorStand.s_itemKeyHashes[index], hash);
            ItemDrop.SaveToZDO(clone, zdo, index);

            // Re-render the slot's model on every client
            stand.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, hash, clone.m_variant);
        }

        internal static void Clear(ArmorStand stand, int index)
        {
            // Only the hash is zeroed; the rest of the slot's saved item data stays in the ZDO.
            stand.m_nview.GetZDO().Set(ArmorStand.s_itemKeyHashes[index], 0);
            stand.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, 0, 0);
        }
    }
}
