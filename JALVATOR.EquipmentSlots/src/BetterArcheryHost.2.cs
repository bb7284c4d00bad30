using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace JALVATOR.EquipmentSlots;

// Better Archery. When it is installed, its quiver is moved to row 23 and kept there. Its
// quiver-related members are reached through reflection, so there is no compile-time reference.
// When their shape differs, the quiver is not hosted and a warning is logged.
internal static class BetterArcheryHost
{
    internal const string Guid = "ishid4.mods.betterarchery";

    /// <summary>
    /// Set only when every required member is found; everything else is checked against Hosted
    /// first.
    /// </summary>
    private static FieldInfo s_rowIndex = null!;
    private static Func<bool> s_isQuiverEquipped = null!;
    private static Func<ItemDrop.ItemData, string> s_customSlotName = null!;
    private static ConfigEntry<bool>? s_enabled;
    private static ConfigEntry<bool>? s_hudEnabled;

    // Cache of whether a shared item data is a quiver.
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Quivers = new();

    internal static bool Hosted { get; private set; }
    internal static bool QuiverActive => Hosted && s_enabled != null && s_enabled.Value;

    internal static bool QuiverHudShown => QuiverActive && s_hudEnabled != null && s_hudEnabled.Value && IsQuiverEquipped();

    internal static void Setup()
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
            return;
        try
        {
            Type t = info.Instance.GetType();
            FieldInfo? eaqsPresent = t.GetField("eaqsPresent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            s_rowIndex = t.GetField("QuiverRowIndex", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!;
            MethodInfo? isEquipped = t.GetMethod("IsQuiverEquipped", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Only a ConfigEntry<bool> is accepted; a field of any other type is treated as
            // missing.
            s_enabled = t.GetField("ConfigQuiverEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<bool>;
            // Optional: without this field no quiver HUD is shown.
            s_hudEnabled = t.GetField("QuiverHudEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<bool>;

            // Every required member must exist with the expected type before anything is written
            // to Better Archery.
            if (eaqsPresent == null || eaqsPresent.FieldType != typeof(int) || s_rowIndex == null || s_rowIndex.FieldType != typeof(int) || isEquipped == null || s_enabled == null)
            {
                Plugin.Log.LogWarning($"Better Archery {info.Metadata.Version}: its quiver members were not found; the quiver is not hosted " +
                                      "(written for 2.0.0). Keep Better Archery's 'Enable Quiver' off, or arrows in the quiver may be lost.");
                return;
            }

            // Its classification of custom slots. Best-effort: without it IsQuiver stays false.
            Type? custom = t.Assembly.GetType("Common.CustomSlotCreator");
            MethodInfo? named = custom?.GetMethod("GetCustomSlotName", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ItemDrop.ItemData) }, null);
            // A method that is missing or does not return a string leaves the delegate null, and
            // IsQuiver then returns false.
            s_customSlotName = named is { ReturnType: { } rt } && rt == typeof(string) ? (Func<ItemDrop.ItemData, string>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string>), named) : null!;
            if (s_customSlotName == null)
            {
                Plugin.Log.LogWarning("Better Archery: Common.CustomSlotCreator.GetCustomSlotName was not found; the ammo slot cannot tell its quiver from arrows.");
            }

            // These writes happen only after all members check out, so a partial failure never
            // changes Better Archery's state.
            eaqsPresent.SetValue(null, 1);
            s_rowIndex.SetValue(null, SlotLayout.QuiverRow);
            s_isQuiverEquipped = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), isEquipped);
            // Set last, so Hosted is never true while a delegate is still unbound.
            Hosted = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Better Archery quiver hosting failed: {e.Message}");
        }
    }

    // Puts the quiver row back to 23 whenever it has been changed.
    internal static void KeepRow()
    {
        if (!Hosted)
            return;
        // Better Archery can write the row again after setup, so it is checked and put back each
        // time.
        if ((int)s_rowIndex.GetValue(null) != SlotLayout.QuiverRow)
            s_rowIndex.SetValue(null, SlotLayout.QuiverRow);
    }

    // Whether Better Archery classifies the item as a quiver.
    internal static bool IsQuiver(ItemDrop.ItemData item)
    {
        if (!Hosted || s_customSlotName == null || item?.m_shared is not { } shared || item.m_dropPrefab == null)
            return false;
        // The result is cached by shared data, so items with the same definition are classified
        // only once.
        if (Quivers.TryGetValue(shared, out bool cached))
            return cached;
        bool is_quiver;
        try { is_quiver = s_customSlotName(item) == "quiver"; }
        catch { is_quiver = false; }
        Quivers[shared] = is_quiver;
        return is_quiver;
    }

    internal static bool IsQuiverEquipped()
    {
        if (!QuiverActive)
            return false;
        // An exception from Better Archery counts as no quiver equipped.
        try { return s_isQuiverEquipped(); }
        catch { return false; }
    }
}
