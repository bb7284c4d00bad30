/*
 * Harmony patches on Player that register each player's inventory with SlotInventory on Awake and
 * set the inventory's items in order around a load. Load is bracketed by EquipSync.Enter in the
 * prefix and Exit in the finalizer. In between, the postfix runs Migration.Normalize at low
 * priority and after the Harmony ID named in HarmonyAfter.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots.Patches
{
    [HarmonyPatch]
    internal static class PlayerPatches
    {
        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void Awake(Player __instance)
        {
            SlotInventory.Register(__instance.m_inventory);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        [HarmonyPrefix]
        private static void LoadPrefix()
        {
            EquipSync.Enter();
        }

        /// Puts the loaded items into their cells once the load is done.
        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyAfter("jalvator.sleepingplayers")]
        private static void LoadPostfix(Player __instance)
        {
            if (!Plugin.Active || __instance.m_inventory == null)
            {
                return;
            }
            try
            {
                // A count above zero means items were moved, so the inventory is reported as
                // changed. Exceptions are logged and do not stop the load.
                if (Migration.Normalize(__instance.m_inventory, Migration.VisibleRows(__instance)) > 0)
                {
                    __instance.m_inventory.Changed(false, false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Placing items after load failed: {e}");
            }
            // This runs even when normalizing failed.
            EquipSync.MarkDirty();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        [HarmonyFinalizer]
        private static void LoadDone()
        {
            EquipSync.Exit();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void OnSpawned()
        {
            // On spawn, BetterArcheryHost.KeepRow runs and the equipment is marked for a fresh
            // sync.
            BetterArcheryHost.KeepRow();
            EquipSync.MarkDirty();
        }
    }
}
