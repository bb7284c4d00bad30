using HarmonyLib;
using System;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand.Patches;

/// <summary>
/// Hover text for the stand's switches, the visual guard for items the stand cannot show, and
/// hotbar use while the stand's panel is open or locked by another player.
/// </summary>
[HarmonyPatch(typeof(ArmorStand))]
internal static class ArmorStandPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(ArmorStand.Awake))]
    private static void AwakePostfix(ArmorStand __instance)
    {
        // Without a network view or ZDO, the hover callbacks are not installed and vanilla hover
        // text stays.
        if (__instance.m_nview == null || __instance.m_nview.GetZDO() == null)
            return;
        ArmorStand stand = __instance;
        // One callback is shared by every slot switch and the pose switch, so all of them show the
        // stand's hover text.
        Switch.TooltipCallback tooltip = () => StandHover.Get(stand);
        foreach (ArmorStand.ArmorStandSlot slot in stand.m_slots)
            if (slot.m_switch != null)
                slot.m_switch.m_onHover = tooltip;
        if (stand.m_changePoseSwitch != null)
            stand.m_changePoseSwitch.m_onHover = tooltip;
    }

    /// <summary>
    /// Items that are storage-only or have nothing to show on the stand are displayed as an empty
    /// slot: the hash is zeroed before vanilla builds the visual.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ArmorStand.SetVisualItem))]
    private static void SetVisualItemPrefix(ref int itemHash)
    {
        // A hash of 0 already means empty. Without ObjectDB the type cannot be checked, so the
        // hash passes unchanged.
        if (itemHash == 0 || ObjectDB.instance == null)
            return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
            return;

        ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
        // Setting the hash to 0 makes vanilla build an empty slot while the ZDO keeps the item.
        if (StandLayout.IsStorageOnlyType(type) || !StandSlots.HasVisual(prefab, type))
            itemHash = 0;
    }

    /// <summary>
    /// Guards vanilla's own stand interaction: while the extended panel is open for this stand,
    /// items from the hotbar go through the panel; while another player holds its lock, the
    /// stand is not theirs to touch.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ArmorStand.UseItem))]
    private static bool UseItemPrefix(ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        try
        {
            if (item == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                return true;
            // Only the local player's use is routed; other users get vanilla behaviour.
            if (!(user is Player player) || player != Player.m_localPlayer)
                return true;

            if (StandSession.IsOpenOn(__instance))
            {
                if (!StandSession.Current.PlaceFromPlayer(player, item, -1))
                    player.Message(MessageHud.MessageType.Center, "$piece_armorstand_cantattach");
                // The use is reported as handled even when placement failed, so vanilla does not
                // attach the item as well.
                __result = true;
                return false;
            }
            // This is checked only when the panel is not open on this stand.
            if (StandLock.IsHeldByOther(__instance.m_nview.GetZDO()))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                __result = true;
                return false;
            }
        }
        catch (Exception e)
        {
            // On an error, vanilla's UseItem runs as if unpatched.
            AdvancedArmorStandPlugin.Log.LogError("ArmorStand.UseItem prefix failed: " + e);
        }
        return true;
    }
}

// A stand's slot or pose switch opens the session instead of vanilla's interaction; [Alt] still changes the pose
[HarmonyPatch(typeof(Switch), nameof(Switch.Interact), typeof(Humanoid), typeof(bool), typeof(bool))]
internal static class SwitchInteractPatch
{
    private static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        try
        {
            // Switches that do not belong to a stand keep vanilla's interaction
            ArmorStand stand = __instance.GetComponentInParent<ArmorStand>();
            if (stand == null || stand.m_nview == null || !stand.m_nview.IsValid()) return true;

            bool pose_switch = __instance == stand.m_changePoseSwitch;
            // Switches of a stand that are neither a slot nor the pose switch keep vanilla's
            // interaction.
            if (!pose_switch && !ServesSlot(stand, __instance)) return true;
            
            // Holding the key never repeats the open; it reports nothing done.
            if (hold) { __result = false; return false; }
            
            // Alt cycles the stand's pose like vanilla does
            if (alt && stand.m_changePoseSwitch != null && stand.m_changePoseSwitch.m_onUse != null)
            {
                // The pose switch's own use callback runs, so Alt behaves the same on every
                // switch of the stand.
                __result = stand.m_changePoseSwitch.m_onUse(
                    stand.m_changePoseSwitch, character, null);
                return false;
            }
            
            // Other characters get the interaction reported as done without a session being
            // opened.
            if (character is Player player && player == Player.m_localPlayer)
                StandSession.RequestOpen(stand, player);
            
            __result = true;
            return false;
        }
        catch (System.Exception e)
        {
            AdvancedArmorStandPlugin.Log.LogError($"Switch.Interact prefix failed: {e}");
            return true;
        }
    }

    private static bool ServesSlot(ArmorStand stand, Switch sw)
    {
        foreach (ArmorStand.ArmorStandSlot slot in stand.m_slots)
        {
            if (slot.m_switch == sw) return true;
        }
        return false;
    }
}
