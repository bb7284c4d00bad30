using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace JALVATOR.EquipmentSlots
{
    // Keeps QuickStackStore's sort, store, quick stack and restock away from the slot cells, and keeps its
    // favourite borders from breaking the inventory window.
    //
    // QuickStackStore is strictly optional: when its installed version doesn't match these signatures,
    // the patch is skipped and its own behaviour is untouched.
    internal static class QuickStackStoreHost
    {
        /// <summary>
        /// The BepInEx plugin GUID that is looked up in the chainloader. The hooks are only
        /// attempted when a plugin with this GUID is loaded.
        /// </summary>
        internal const string Guid = "goldenrevolver.quick_stack_store";

        /// <summary>
        /// True only when both slot checks were patched. With only one of them found, that one is
        /// still patched, but this stays false.
        /// </summary>
        internal static bool Hooked { get; private set; }

        internal static void Setup(Harmony harmony)
        {
            // Returns without patching anything when there is no Harmony instance, or when
            // QuickStackStore is not loaded or has no instance.
            if (harmony == null || !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info)
                || info.Instance == null)
            {
                return;
            }

            Assembly assembly = info.Instance.GetType().Assembly;
            HookSlotChecks(harmony, assembly, info);
            HookBorders(harmony, assembly, info);
        }

        // CompatibilitySupport.IsEquipOrQuickSlot and IsEquipSlot are what its sort, store, quick stack and
        // restock ask before leaving a cell alone; both are taught about the slot rows here.
        private static void HookSlotChecks(Harmony harmony, Assembly assembly, PluginInfo info)
        {
            try
            {
                Type support = assembly.GetType("QuickStackStore.CompatibilitySupport");
                // The parameter types must match exactly. Otherwise GetMethod returns null and the
                // check counts as missing.
                Type[] slot = { typeof(int), typeof(int), typeof(Vector2i) };
                MethodInfo equip = support?.GetMethod("IsEquipOrQuickSlot", BindingFlags.Public | BindingFlags.Static, null, slot, null);
                MethodInfo strict = support?.GetMethod("IsEquipSlot", BindingFlags.Public | BindingFlags.Static, null, slot, null);

                if (equip != null)
                {
                    harmony.Patch(equip, postfix: new HarmonyMethod(typeof(QuickStackStoreHost), nameof(LeaveSlotsAlone)));
                }

                if (strict != null)
                {
                    harmony.Patch(strict, postfix: new HarmonyMethod(typeof(QuickStackStoreHost), nameof(LeaveSlotsAloneButRestock)));
                }

                // Each method is patched when it is found, even if the other one is missing. Only
                // the warning and Hooked depend on both.
                if (equip == null || strict == null)
                {
                    Plugin.Log.LogWarning($"QuickStackStore {info.Metadata.Version}: its IsEquipOrQuickSlot / IsEquipSlot check " +
                        "was not found, so its sort, store, quick stack or restock may move items out of the slots.");
                    return;
                }

                Hooked = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not teach QuickStackStore about the slots: " + e.Message);
            }
        }

        // BorderRenderer.UpdateGui draws the favourite borders. While it runs for the player's inventory, the
        // items below the grid's height are taken out of the inventory's list and put back afterwards; for the
        // slot panel's own grid it is skipped. Any failure in it is swallowed.
        private static void HookBorders(Harmony harmony, Assembly assembly, PluginInfo info)
        {
            try
            {
                Type type = assembly.GetType("QuickStackStore.BorderRenderer");
                MethodInfo method = type?.GetMethod(
                    "UpdateGui",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    new[] { typeof(Player), typeof(Inventory), typeof(List<InventoryElement>) },
                    null);

                if (method == null)
                {
                    Plugin.Log.LogWarning($"QuickStackStore {info.Metadata.Version}: its border renderer was not found; " +
                        "if its favourite borders throw, the inventory window stops updating.");
                    return;
                }

                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(QuickStackStoreHost), nameof(BordersBefore)),
                    finalizer: new HarmonyMethod(typeof(QuickStackStoreHost), nameof(BordersAfter)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not guard QuickStackStore's favourite borders: " + e.Message);
            }
        }

        // Rows 20 to 31 hold the slot cells.
        private static bool IsSlotRow(Vector2i pos)
        {
            // Rows 20 to 31 inclusive, twelve rows, are treated as slot rows.
            return pos.y >= SlotLayout.FirstRow && pos.y <= SlotLayout.LastRow;
        }

        // Slot rows and locked cells are left alone.
        private static void LeaveSlotsAlone(Vector2i itemPos, ref bool __result)
        {
            // An answer of true that QuickStackStore already gave is kept. While the mod is
            // inactive, nothing is added to it.
            if (__result || !Plugin.Active)
            {
                return;
            }

            if (IsSlotRow(itemPos) || Locks.IsLocked(itemPos))
            {
                __result = true;
            }
        }

        // The same, except that the first six cells of row 22 stay open to restocking.
        private static void LeaveSlotsAloneButRestock(Vector2i itemPos, ref bool __result)
        {
            if (__result || !Plugin.Active)
            {
                return;
            }

            // Cells 0 to 5 of row 22 are treated as quiver cells here. They stay open to
            // restocking, so arrows there can be topped up.
            bool inQuiver = itemPos.y == 22 && itemPos.x >= 0 && itemPos.x < 6;
            if ((IsSlotRow(itemPos) && !inQuiver) || Locks.IsLocked(itemPos))
            {
                __result = true;
            }
        }

        /// <summary>
        /// QuickStackStore's parameters are bound by position (__0, __1, __2). Returning false
        /// skips UpdateGui for the slot panel's grid. __state carries the removed items to the
        /// finalizer.
        /// </summary>
        private static bool BordersBefore(
            Player __0, Inventory __1, List<InventoryElement> __2,
            out List<KeyValuePair<int, ItemDrop.ItemData>> __state)
        {
            __state = null;
            // Only the local player's own inventory is touched. Any other inventory is drawn as
            // usual.
            if (!Plugin.Active || __0 == null || __1 == null || __0.m_inventory != __1)
            {
                return true;
            }

            if (SlotPanel.Grid != null && __2 == SlotPanel.Grid.m_elements)
            {
                return false;
            }

            int height = __1.GetHeight();
            List<ItemDrop.ItemData> items = __1.m_inventory;
            // Walks backwards so that RemoveAt never shifts an index still to be visited. __state
            // therefore ends up in descending index order.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i] != null && items[i].m_gridPos.y >= height)
                {
                    (__state ?? (__state = new List<KeyValuePair<int, ItemDrop.ItemData>>())).Add(new KeyValuePair<int, ItemDrop.ItemData>(i, items[i]));
                    items.RemoveAt(i);
                }
            }

            return true;
        }

        /// <summary>
        /// Static, so a failure is logged at most once for the whole session.
        /// </summary>
        private static bool s_borderErrorLogged;

        /// <summary>
        /// A finalizer runs after the method, whether it threw or was skipped by the prefix. In the
        /// skipped case __state is null. Returning null swallows the exception.
        /// </summary>
        private static Exception BordersAfter(Exception __exception, Inventory __1, List<KeyValuePair<int, ItemDrop.ItemData>> __state)
        {
            if (__state != null && __1 != null)
            {
                List<ItemDrop.ItemData> items = __1.m_inventory;
                // Each item goes back to its old index, or to the end when the list has become shorter.
                for (int i = __state.Count - 1; i >= 0; i--)
                {
                    // Walking __state backwards reinserts in ascending index order. For example,
                    // items removed from 5 and then 2 are stored as [5, 2]; index 2 goes back
                    // first, then 5, so both end where they were.
                    items.Insert(Math.Min(__state[i].Key, items.Count), __state[i].Value);
                }
            }

            // A failure is swallowed here so the inventory window keeps updating. Only the first one is
            // logged: this runs on every window refresh.
            if (__exception != null && !s_borderErrorLogged)
            {
                s_borderErrorLogged = true;
                Plugin.Log.LogWarning("QuickStackStore's favourite borders failed (ignored, so the inventory window keeps updating; logged once): " + __exception);
            }

            return null;
        }
    }
}
