using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Equips another stack of the same ammo when a shot uses up the equipped one, falling
    /// back to any ammo of the same type.
    ///
    /// It looks for the ammo that was just drawn, not for what is selected.
    /// </summary>
    [HarmonyPatch]
    internal static class AmmoRefill
    {
        // What was just drawn, when it was the last of its stack.
        private static string s_ranOutName;    // the stack's name -- refill prefers a stack of the same arrow
        private static string s_ranOutType;    // its ammo type -- refill falls back to any of that type

        // A stack that is still in the inventory with something left in it has not run out;
        // anything else is remembered for the next Tick.
        [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
        [HarmonyPostfix]
        private static void UseAmmo(Attack __instance, ref ItemDrop.ItemData ammoItem, bool __result)
        {
            // A false result means no ammo was used, so nothing ran out.
            if (!Plugin.Active || !__result || ammoItem == null || !ModConfig.AutoEquipAmmo.Value) return;
            if (!(__instance.m_character is Player player) || player != Player.m_localPlayer) return;

            // The stack is still held and not empty, so it has not run out.
            if (player.GetInventory().ContainsItem(ammoItem) && ammoItem.m_stack > 0) return;

            s_ranOutName = ammoItem.m_shared.m_name;
            s_ranOutType = ammoItem.m_shared.m_ammoType;
        }

        internal static void Tick()
        {
            // The name and type are always set together, so the type alone tells whether a refill
            // is pending.
            if (s_ranOutType == null) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) { s_ranOutType = null; return; }
            // The run-out stays pending and is tried again on a later Tick.
            if (player.InAttack()) return;   // wait until the attack is over

            // The pending state is cleared before any checks, so each run-out gets exactly one
            // refill attempt.
            string name = s_ranOutName;
            string type = s_ranOutType;
            s_ranOutType = null;
            s_ranOutName = null;

            // Ammo of that type that is still in the inventory is already equipped: nothing to do.
            ItemDrop.ItemData current = player.GetAmmoItem();
            // If ammo of that type is already equipped and held, a refill would replace it, so
            // nothing is done.
            if (current != null && player.GetInventory().ContainsItem(current) &&
                current.m_shared.m_ammoType == type)
                return;

            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData candidate = null;
            // The first stack in inventory order with the same name wins.
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                if (item.m_shared.m_name == name && item.m_shared.m_ammoType == type)
                {
                    candidate = item;
                    break;
                }
            }

            candidate = candidate ?? inventory.GetAmmoItem(type, null);
            // Only items of an ammo type are equipped; anything else the fallback returns is left
            // alone.
            if (candidate != null && (candidate.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                                      candidate.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable))
                player.EquipItem(candidate, true);
        }
    }
}
