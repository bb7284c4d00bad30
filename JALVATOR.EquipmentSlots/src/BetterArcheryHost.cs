using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Hosts Better Archery's quiver, found by reflection rather than by holding a reference.
    /// Better Archery is told this mod is present and its quiver row is kept on the row this mod
    /// sets; its settings decide whether the quiver is on and shown.
    /// </summary>
    internal static class BetterArcheryHost
    {
        /// <summary>
        /// Better Archery is looked up by this id; a different id means it is never hosted.
        /// </summary>
        internal const string Guid = "ishid4.mods.betterarchery";

        // The row Better Archery keeps its quiver on while hosted.
        private const int QuiverRow = SlotLayout.QuiverRow;

        private static FieldInfo s_rowIndex;
        private static Func<bool> s_isQuiverEquipped;
        private static Func<ItemDrop.ItemData, string> s_customSlotName;
        private static ConfigEntry<bool> s_enabled, s_hudEnabled;

        /// <summary>Better Archery is present and its members were found: quivers are hosted.</summary>
        internal static bool Hosted { get; private set; }

        /// <summary>Whether the running Better Archery has its quiver turned on.</summary>
        internal static bool QuiverActive =>
            Hosted && s_enabled != null && s_enabled.Value;

        /// <summary>Whether Better Archery would draw its quiver: switched on, its HUD on, and a quiver
        /// equipped.</summary>
        internal static bool QuiverHudShown =>
            QuiverActive && s_hudEnabled != null && s_hudEnabled.Value && IsQuiverEquipped();

        /// <summary>
        /// Reads everything the hosting needs in one attempt; when a required member is missing,
        /// nothing is hosted.
        /// </summary>
        internal static void Setup()
        {
            // If Better Archery is not installed or not loaded, Hosted stays false and every query
            // answers false.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
                return;
            try
            {
                Type type = info.Instance.GetType();
                FieldInfo eaqsPresent = type.GetField("eaqsPresent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                s_rowIndex = type.GetField("QuiverRowIndex", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo query = type.GetMethod("IsQuiverEquipped", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // The HUD setting is optional. When it is missing, QuiverHudShown is always false.
                s_enabled = type.GetField("ConfigQuiverEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<bool>;
                s_hudEnabled = type.GetField("QuiverHudEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<bool>;

                // Both fields must be int because they are written with boxed ints below; a
                // mismatch would throw.
                if (eaqsPresent == null || eaqsPresent.FieldType != typeof(int) ||
                    s_rowIndex == null || s_rowIndex.FieldType != typeof(int) ||
                    query == null || s_enabled == null)
                {
                    Plugin.Log.LogWarning(
                        $"Better Archery {info.Metadata.Version}: its quiver members were not found; the quiver is not hosted " +
                        "(written for 2.0.0). Keep Better Archery's 'Enable Quiver' off, or arrows in the quiver may be lost.");
                    return;
                }

                // This one is optional. Without it, hosting goes ahead but IsQuiver always answers
                // false.
                Type creator = type.Assembly.GetType("Common.CustomSlotCreator");
                MethodInfo tag = creator?.GetMethod("GetCustomSlotName", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ItemDrop.ItemData) }, null);
                s_customSlotName = tag != null && tag.ReturnType == typeof(string)
                    ? (Func<ItemDrop.ItemData, string>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string>), tag)
                    : null;
                if (s_customSlotName == null)
                    Plugin.Log.LogWarning("Better Archery: Common.CustomSlotCreator.GetCustomSlotName was not found; the ammo slot cannot tell its quiver from arrows.");

                // Tell Better Archery this mod is present and move its quiver to this mod's row.
                eaqsPresent.SetValue(null, 1);
                // Hosted is set only after both writes and the delegate succeed. A throw here
                // leaves it false.
                s_rowIndex.SetValue(null, QuiverRow);
                s_isQuiverEquipped = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), query);
                Hosted = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Better Archery quiver hosting failed: {e.Message}");
            }
        }

        /// <summary>Restates the quiver row whenever something else has changed it.</summary>
        internal static void KeepRow()
        {
            // Hosted guarantees the row field was found. The field is written only when its value
            // differs.
            if (Hosted && (int)s_rowIndex.GetValue(null) != QuiverRow)
                s_rowIndex.SetValue(null, QuiverRow);
        }

        /// <summary>
        /// This cache is never cleared. All items that share one shared-data object share one
        /// answer.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Quivers =
            new Dictionary<ItemDrop.ItemData.SharedData, bool>();

        /// <summary>
        /// Whether Better Archery names this item's custom slot "quiver". The answer is kept per
        /// shared item data.
        /// </summary>
        internal static bool IsQuiver(ItemDrop.ItemData item)
        {
            // An item without a drop prefab answers false and is not cached, so it is checked
            // again later.
            if (!Hosted || s_customSlotName == null || item?.m_shared == null || item.m_dropPrefab == null)
                return false;
            if (Quivers.TryGetValue(item.m_shared, out bool quiver))
                return quiver;
            bool matched;
            try { matched = s_customSlotName(item) == "quiver"; }
            catch { matched = false; }   // the owning mod's detection failed for this item: not a quiver
            Quivers[item.m_shared] = matched;
            return matched;
        }

        /// <summary>
        /// Whether the current player has a quiver equipped, as Better Archery sees it; false while its
        /// quiver is off.
        /// </summary>
        internal static bool IsQuiverEquipped()
        {
            if (!QuiverActive) return false;
            // Any exception from the other mod is read as no quiver equipped.
            try { return s_isQuiverEquipped(); }
            catch { return false; }
        }
    }
}
