using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots;

// Which armour the character is drawn in, kept apart from what the armour does.
//
// The choice is kept on the character as a plain string in Player.m_customData. It holds
// '|'-joined prefab names for helmet, chest, legs and cape. It is applied whenever Humanoid
// rebuilds the body, which it does on every equip or unequip.
[HarmonyPatch]
internal static class Appearance
{
    /// <summary>
    /// The key is part of the saved character data, so renaming it loses every stored look.
    /// </summary>
    internal const string Key = "JALVATOR_EquipmentSlots_look";

    // Marks a slot that is drawn empty. ObjectDB has no prefab of this name.
    internal const string HiddenValue = "-";
    /// <summary>
    /// The order here is the order of the '|'-joined parts; changing it moves saved looks to other
    /// slots.
    /// </summary>
    internal static readonly SlotKind[] Kinds = { SlotKind.Helmet, SlotKind.Chest, SlotKind.Legs, SlotKind.Cape };

    internal static int IndexOf(SlotKind kind) => System.Array.IndexOf(Kinds, kind);

    // The prefab the slot is drawn in. It is null when nothing is chosen and when the slot is hidden.
    internal static GameObject? Chosen(Player player, int index)
    {
        string? value = ChosenName(player, index);
        // A name that ObjectDB does not know gives null, so that slot keeps the worn item's look.
        return value != null && value != HiddenValue && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(value) : null;
    }

    // True when the slot is drawn empty.
    internal static bool IsHidden(Player player, int index) => ChosenName(player, index) == HiddenValue;

    private static string? ChosenName(Player player, int index)
    {
        if (player?.m_customData is null || index < 0)
            return null;
        if (!player.m_customData.TryGetValue(Key, out string value))
            return null;
        string[] parts = value.Split('|');
        // A missing or empty part means no choice; for example "|-||" hides only the chest.
        return index < parts.Length && parts[index].Length > 0 ? parts[index] : null;
    }

    // Overrides one slot's draw and redraws the body. An empty name clears the override.
    internal static void Set(Player player, int index, string prefab)
    {
        if (player == null || index < 0 || index >= Kinds.Length)
            return;

        // Every slot is rebuilt from the stored value, so changing one slot keeps the other three.
        string[] parts = new string[Kinds.Length];
        for (int i = 0; i < parts.Length; i++)
            parts[i] = ChosenName(player, i) ?? "";
        parts[index] = prefab ?? "";

        string value = string.Join("|", parts);
        // When all four parts are empty the key is removed instead of storing "|||".
        if (value.Replace("|", "").Length == 0)
            player.m_customData.Remove(Key);
        else
            player.m_customData[Key] = value;

        // Redraws at once, because the Dress postfix only runs when the body is rebuilt.
        if (player.m_visEquipment != null)
            player.SetupVisEquipment(player.m_visEquipment, false);
    }

    // The drawable kind an item belongs in. Only the body pieces are drawable; everything else is None.
    internal static SlotKind KindOf(ItemDrop.ItemData item)
    {
        switch (item?.m_shared?.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return SlotKind.Helmet;
            case ItemDrop.ItemData.ItemType.Chest: return SlotKind.Chest;
            case ItemDrop.ItemData.ItemType.Legs: return SlotKind.Legs;
            case ItemDrop.ItemData.ItemType.Shoulder: return SlotKind.Cape;
        }
        return SlotKind.None;
    }

    // Pieces worth drawing for a slot: known to the player, with an icon, landing in that slot.
    // Each name is listed once. The caller owns the list.
    internal static List<GameObject> Known(Player player, SlotKind kind, List<GameObject> into)
    {
        into.Clear();
        ObjectDB db = ObjectDB.instance;
        if (player == null || db == null)
            return into;

        var seen = new HashSet<string>();
        for (int i = 0; i < db.m_items.Count; i++)
        {
            GameObject go = db.m_items[i];
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop ? drop.m_itemData.m_shared : null;
            if (shared is null || KindOf(drop.m_itemData) != kind)
                continue;
            // Pieces without an icon, or whose material the player has not learned, are never
            // offered.
            if ((shared.m_icons == null || shared.m_icons.Length == 0) || !player.m_knownMaterial.Contains(shared.m_name))
                continue;
            // Several prefabs can share one item name; only the first one in ObjectDB order is
            // listed.
            if (seen.Add(shared.m_name))
                into.Add(go);
        }
        return into;
    }

    // Makes the item's own prefab the look of its slot.
    internal static bool TakeLookOf(Player player, ItemDrop.ItemData item)
    {
        int index = IndexOf(KindOf(item));
        // Items that are not body pieces give index -1 and are refused.
        if (player == null || index < 0 || item.m_dropPrefab == null)
            return false;
        Set(player, index, item.m_dropPrefab.name);
        return true;
    }

    // Icon and display name for one element, from the prefab.
    internal static Sprite Icon(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        Sprite[] icons = drop ? drop.m_itemData.m_shared.m_icons : null;
        return icons != null && icons.Length > 0 ? icons[0] : null;
    }

    internal static string DisplayName(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "";
    }

    // Postfix: the chosen look overrides the visual items for its slots after the game has set them up.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    [HarmonyPostfix]
    private static void Dress(Humanoid __instance, VisEquipment visEq)
    {
        // Characters with no stored look get the game's own setup unchanged.
        if (!Plugin.Active || visEq == null || __instance is not Player player || player.m_customData is null || !player.m_customData.ContainsKey(Key))
            return;
        try
        {
            for (int i = 0; i < Kinds.Length; i++)
            {
                GameObject prefab = Chosen(player, i);
                // A hidden slot and a name that cannot be resolved both give a null prefab; only
                // the hidden marker is drawn empty.
                bool hidden = prefab == null && IsHidden(player, i);
                if (prefab == null && !hidden)
                    continue;
                // Hash 0 is passed to draw the slot empty; otherwise it is the prefab's stable
                // name hash.
                int name = hidden ? 0 : prefab.name.GetStableHashCode();
                switch (Kinds[i])
                {
                    case SlotKind.Helmet: visEq.SetHelmetItem(name); break;
                    case SlotKind.Chest: visEq.SetChestItem(name); break;
                    case SlotKind.Legs: visEq.SetLegItem(name); break;
                    case SlotKind.Cape: visEq.SetShoulderItem(name, 0, 1); break;
                }
            }
        }
        catch (System.Exception e)
        {
            // An error is logged rather than thrown, so a bad look cannot break the game's
            // equipment setup.
            Plugin.Log.LogError($"Dressing the chosen appearance failed: {e}");
        }
    }
}
