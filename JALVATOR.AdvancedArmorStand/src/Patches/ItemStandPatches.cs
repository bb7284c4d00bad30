using HarmonyLib;
using System;
using System.Text;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand.Patches;

/// <summary>
/// Turns handled ItemStands into one-slot displays with a panel: interaction opens the panel,
/// hotbar use places through it, any item with a drop prefab may be attached, items without an
/// attach prefab get their own visual, and the hover text lists the panel's actions.
/// </summary>
[HarmonyPatch(typeof(ItemStand))]
internal static class ItemStandPatches
{
    /// <summary>
    /// Plain interaction on a handled stand opens the panel; alt interaction stays vanilla.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemStand.Interact))]
    private static bool InteractPrefix(ItemStand __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        try
        {
            // Alt interaction stays vanilla; the hover text offers it for changing orientation.
            if (alt || !ItemStandSession.Handles(__instance))
                return true;
            // hold is the hold-use repeat — don't spam RequestOpen meanwhile.
            if (!hold && user is Player player && player == Player.m_localPlayer)
                ItemStandSession.RequestOpen(__instance, player);
            // The interaction is reported as handled only on the initial press. Vanilla Interact
            // is skipped either way.
            __result = !hold;
            return false;
        }
        catch (Exception e)
        {
            AdvancedArmorStandPlugin.Log.LogError("ItemStand.Interact prefix failed: " + e);
            return true;
        }
    }

    /// <summary>
    /// Hotbar use: while the panel is open on this stand the item is placed through it; while
    /// another player holds the stand's lock, the use is refused.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemStand.UseItem))]
    private static bool UseItemPrefix(ItemStand __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        try
        {
            // Unhandled stands and users other than the local player keep vanilla behaviour.
            if (item == null || !(user is Player player) || player != Player.m_localPlayer || !ItemStandSession.Handles(__instance))
                return true;
            if (ItemStandSession.IsOpenOn(__instance))
            {
                if (!ItemStandSession.Current.PlaceFromPlayer(player, item))
                    player.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
                // The use is reported as handled even when placing failed, so vanilla does not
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
            AdvancedArmorStandPlugin.Log.LogError("ItemStand.UseItem prefix failed: " + e);
        }
        return true;
    }

    /// <summary>A handled stand accepts any item that has a drop prefab.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(ItemStand.CanAttach))]
    private static void CanAttachPostfix(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // This only widens vanilla: a vanilla true is never turned into false.
        if (!__result && item != null && item.m_dropPrefab != null && ItemStandSession.Handles(__instance))
            __result = true;
    }

    /// <summary>
    /// Items without an attach prefab get their visual built by <see cref="ItemStandVisual"/> on a
    /// handled stand; the state is written to the ZDO as vanilla does. Other items stay vanilla.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemStand.SetVisualItem))]
    private static bool SetVisualItemPrefix(ItemStand __instance,
        int itemHash, int variant, int quality, int orientation)
    {
        try
        {
            if (itemHash == 0 || ObjectDB.instance == null || !ItemStandSession.Handles(__instance))
                return true;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Items that have an attach prefab keep vanilla's visual.
            if (drop == null || ItemStand.GetAttachPrefab(prefab) != null)
                return true;

            // Quality is not compared, so a change in quality alone does not rebuild the visual.
            if (__instance.m_visualHash == itemHash && __instance.m_visualVariant == variant &&
                __instance.m_orientation == orientation)
                return false; // unchanged

            // The old visual is destroyed before the new one is built, so only one stays attached.
            if (__instance.m_visualItem != null)
                UnityEngine.Object.Destroy(__instance.m_visualItem);

            __instance.m_visualHash = itemHash;
            __instance.m_visualVariant = variant;
            __instance.m_orientation = orientation;
            // Only the owner writes the ZDO; other clients just rebuild their local visual.
            if (__instance.m_nview.IsOwner())
            {
                ZDO zdo = __instance.m_nview.GetZDO();
                zdo.Set(ZDOVars.s_item, itemHash);
                zdo.Set(ZDOVars.s_variant, variant);
                zdo.Set(ZDOVars.s_quality, quality);
                zdo.Set(ZDOVars.s_type, orientation);
            }

            __instance.m_visualItemDrop = drop;
            __instance.m_currentItemName = drop.m_itemData.m_shared.m_name;
            // The hover text offers an orientation change only when these settings hold more than
            // one entry.
            __instance.GetOrientationSettings(drop.m_itemData, ref __instance.m_orientationSettings);
            Transform attach = __instance.GetAttach(drop.m_itemData);
            __instance.m_visualItem = ItemStandVisual.Build(__instance, prefab, attach);

            if (__instance.m_updateCount > 0)
            {
                __instance.m_effects?.Create(attach.position, Quaternion.identity);
            }
            return false;
        }
        catch (Exception e)
        {
            AdvancedArmorStandPlugin.Log.LogError("ItemStand.SetVisualItem prefix failed: " + e);
            return true;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemStand.GetHoverText))]
    private static bool GetHoverTextPrefix(ItemStand __instance, ref string __result)
    {
        try
        {
            if (Localization.instance == null || Player.m_localPlayer == null || !ItemStandSession.Handles(__instance))
                return true;
            // The builder is shared and static, so it is cleared before each use.
            Builder.Length = 0;
            Builder.Append(__instance.m_name);
            // Without access, only the name and the no-access line are shown.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
            {
                Builder.Append("\n$piece_noaccess");
                __result = Localization.instance.Localize(Builder.ToString());
                return false;
            }
            if (__instance.HaveAttachment() && !string.IsNullOrEmpty(__instance.m_currentItemName))
                Builder.Append(" ( ").Append(__instance.m_currentItemName).Append(" )");
            Builder.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $jalvator_aas_open");
            // The orientation hint appears only for an attached item with more than one
            // orientation.
            if (__instance.HaveAttachment() && __instance.m_visualItemDrop != null && __instance.m_orientationSettings.Count > 1)
                Builder.Append(ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] $hud_changeorientation"
                    : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_changeorientation");
            Builder.Append("\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach");
            __result = Localization.instance.Localize(Builder.ToString());
            return false;
        }
        catch (Exception e)
        {
            AdvancedArmorStandPlugin.Log.LogError("ItemStand.GetHoverText prefix failed: " + e);
            return true;
        }
    }

    /// <summary>Reused builder (hover text runs every interaction frame).</summary>
    private static readonly StringBuilder Builder = new StringBuilder(256);
}
