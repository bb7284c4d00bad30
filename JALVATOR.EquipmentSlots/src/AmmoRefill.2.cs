using HarmonyLib;

namespace JALVATOR.EquipmentSlots;

// Refills the bow after a draw has used up the equipped stack of ammunition. A stack with the same
// name is preferred. Failing that, any ammo of the same type in the inventory is equipped, once the
// attack that used up the last round is over.
[HarmonyPatch]
internal static class AmmoRefill
{
    // What just ran dry: the name and the ammunition type of the round the last draw consumed.
    private static string? s_ranOutName;
    private static string? s_ranOutType;

    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    [HarmonyPostfix]
    private static void UseAmmo(Attack __instance, ref ItemDrop.ItemData ammoItem, bool __result)
    {
        // Only a successful draw by the local player counts; other characters and failed ammo use
        // are ignored.
        if (!Plugin.Active || !__result || ammoItem is null || !ModConfig.AutoEquipAmmo.Value || __instance.m_character is not Player player || player != Player.m_localPlayer)
            return;

        // A stack that is still in the inventory with rounds left has not run dry, so nothing is
        // recorded.
        if (player.GetInventory().ContainsItem(ammoItem) && ammoItem.m_stack > 0) // rounds are left in the equipped stack
            return;

        s_ranOutName = ammoItem.m_shared.m_name;
        s_ranOutType = ammoItem.m_shared.m_ammoType;
    }

    internal static void Tick()
    {
        // The type is the flag: a null type means nothing ran dry, and it is always cleared
        // together with the name.
        if (s_ranOutType is null)
            return;

        Player? player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            // A missing or dead player drops the pending refill rather than keeping it for later.
            s_ranOutType = null;
            return;
        }

        // Let the running attack finish before anything is equipped.
        if (player.InAttack())
            return;

        string? name = s_ranOutName;
        string? ammoType = s_ranOutType;
        // Cleared before the search, so a refill is tried only once per run-out even when nothing
        // is found.
        s_ranOutType = null;
        s_ranOutName = null;

        ItemDrop.ItemData? loose = player.GetAmmoItem();
        // Something of the same type is still equipped and in the inventory, so the refill is not
        // needed.
        if (loose is not null && player.GetInventory().ContainsItem(loose) && loose.m_shared.m_ammoType == ammoType)
            return;

        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData? spare = null;
        foreach (ItemDrop.ItemData item in inventory.m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_shared.m_ammoType == ammoType)
            {
                spare = item;
                break;
            }
        }
        // With no stack of the same name, any ammo of the same type is taken.
        spare ??= inventory.GetAmmoItem(ammoType, null);
        if (spare is null)
            return;

        // Only ammo item types are equipped; anything else returned by the search is left alone.
        if (spare.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            player.EquipItem(spare, true);
    }
}
