using System.Linq;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand;

/// <summary>
/// Helpers for reading and writing the items of a vanilla ArmorStand's slots on its ZDO.
/// </summary>
internal static class StandSlots
{
    /// <summary>
    /// The slot's stored prefab hash; 0 means the slot is empty, which is what Clear writes and
    /// Load checks for.
    /// </summary>
    internal static int StoredHash(ArmorStand stand, int index) =>
        stand.m_nview.GetZDO().GetInt(ArmorStand.s_itemKeyHashes[index]);

    /// <summary>
    /// Whether a prefab has anything to show on the stand: chest and leg armor always qualify,
    /// everything else needs an "attach" or "attach_skin" child.
    /// </summary>
    internal static bool HasVisual(GameObject prefab, ItemDrop.ItemData.ItemType type) =>
        type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs ||
        prefab.transform.Cast<Transform>().Any(t => t.gameObject.name is "attach" or "attach_skin");

    /// <summary>The occupant of one of your ArmorStand slots, or null if the slot is empty/unknown.</summary>
    internal static ItemDrop.ItemData Load(ArmorStand stand, int index)
    {
        int hash = StoredHash(stand, index);
        if (hash == 0)
            return null;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
            return null;

        // The prefab's item data is cloned first, so the slot's saved state is loaded onto the
        // clone.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        // The drop prefab is set here because Store later takes the hash from its name.
        item.m_dropPrefab = prefab;
        ItemDrop.LoadFromZDO(item, stand.m_nview.GetZDO(), index);

        // Keep the stored durability; only the stack and the equipped flag are normalised.
        item.m_stack = Mathf.Max(1, item.m_stack);
        item.m_equipped = false;
        return item;
    }

    /// <summary>
    /// Writes the hash and item data of a slot on the ZDO and broadcasts RPC_SetVisualItem so every
    /// client attaches the visual.
    /// </summary>
    internal static void Store(ArmorStand stand, int index, ItemDrop.ItemData item, int stack = 1)
    {
        ZDO zdo = stand.m_nview.GetZDO();

        ItemDrop.ItemData saved = item.Clone();
        // A stack below 1 is saved as 1; for example, stack 0 is stored as 1.
        saved.m_stack = Mathf.Max(1, stack);
        saved.m_equipped = false;
        // This is the same hash that Load passes to GetItemPrefab, so a stored slot resolves back
        // to its prefab.
        int hash = item.m_dropPrefab.name.GetStableHashCode();
        zdo.Set(ArmorStand.s_itemKeyHashes[index], hash);
        ItemDrop.SaveToZDO(saved, zdo, index);

        stand.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, hash, saved.m_variant);
    }

    internal static void Clear(ArmorStand stand, int index)
    {
        // Only the hash is zeroed. The item data keys stay, but Load reports the slot as empty
        // once the hash is 0.
        stand.m_nview.GetZDO().Set(ArmorStand.s_itemKeyHashes[index], 0);
        stand.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, 0, 0);
    }
}
