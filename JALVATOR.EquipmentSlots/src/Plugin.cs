/*
 * Entry point of the mod. Awake binds configuration and translations. It then either stays
 * inactive when the EAQS plugin is loaded, or applies Harmony patches, sets up the optional
 * integration hosts and wires setting changes to cache invalidation. While Active, Update drives
 * the per-frame ticks of the slot features and LateUpdate redraws the slot panel after the game's
 * own inventory update. StartLate builds UI for objects that already exist, and OnDestroy undoes
 * the language hook, the patches and the created UI.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    [BepInPlugin("jalvator.equipmentslots", "JALVATOR.EquipmentSlots", "0.1.17")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    // Optional integrations; each is handled in its own host class, so this mod
    // runs unchanged without any of them.
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.EquipMultipleUtilityItems", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("LuminairPrime.valheim.localcraftfromstorageprime", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zenox.betterui", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("jalvator.sleepingplayers", BepInDependency.DependencyFlags.SoftDependency)]
    // Loaded first where it is installed, so Awake sees it and stays switched off.
    [BepInDependency(Plugin.EaqsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.ClientMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string EaqsGuid = "randyknapp.mods.equipmentandquickslots";

        internal static ManualLogSource Log;
        /// <summary>
        /// Set only in Awake, after the EAQS check passes. While false, Update and LateUpdate do
        /// nothing.
        /// </summary>
        internal static bool Active { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            Translations.Register();
            // Live language switch: rebuild the texts already placed
            Localization.OnLanguageChange += SlotPanel.Invalidate;

            // Config, translations and the language hook are set up before this check, so they
            // exist even when the mod stays switched off.
            if (Chainloader.PluginInfos.ContainsKey(EaqsGuid))
            {
                Log.LogError("EquipmentAndQuickSlots is installed: JALVATOR.EquipmentSlots replaces it "
                    + "and stays switched off. Remove EquipmentAndQuickSlots; its slot items are "
                    + "converted on the next load.");
                return;
            }
            Active = true;

            // BetterArchery and multi-utility hosts are set up before PatchAll. The quick-stack
            // and craft-from-storage hosts receive the Harmony instance afterwards so they can add
            // their own patches.
            BetterArcheryHost.Setup();
            MultiUtilityHost.Setup();
            _harmony = new Harmony("jalvator.equipmentslots");
            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            QuickStackStoreHost.Setup(_harmony);
            LocalCraftFromStorageHost.Setup(_harmony);
            BetterUiHost.Setup();
            EpicLootHost.Setup();

            // Quick-slot keys and the modifier affect both panel labels and quick-slot bindings,
            // so both caches are invalidated.
            ModConfig.Quick1.SettingChanged += (_, _) => { SlotPanel.Invalidate(); QuickSlots.Invalidate(); };
            ModConfig.Quick2.SettingChanged += (_, _) => { SlotPanel.Invalidate(); QuickSlots.Invalidate(); };
            ModConfig.Quick3.SettingChanged += (_, _) => { SlotPanel.Invalidate(); QuickSlots.Invalidate(); };
            ModConfig.Quick4.SettingChanged += (_, _) => { SlotPanel.Invalidate(); QuickSlots.Invalidate(); };
            ModConfig.Quick5.SettingChanged += (_, _) => { SlotPanel.Invalidate(); QuickSlots.Invalidate(); };
            ModConfig.Quick6.SettingChanged += (_, _) => { SlotPanel.Invalidate(); QuickSlots.Invalidate(); };
            ModConfig.AltModifier.SettingChanged += (_, _) => { SlotPanel.Invalidate(); QuickSlots.Invalidate(); };
            // ShowKeys changes only panel text, so only the panel is rebuilt.
            ModConfig.ShowKeys.SettingChanged += (_, _) => SlotPanel.Invalidate();
            ModConfig.KeepWornInInventory.SettingChanged += (_, _) => EquipSync.MarkDirty();
            // A change to any of these three settings reruns the key-conflict check.
            ModConfig.ShowKeyConflicts.SettingChanged += (_, _) => KeyConflicts.Recheck();
            ModConfig.ShowOnKey.SettingChanged += (_, _) => KeyConflicts.Recheck();
            ModConfig.PanelKey.SettingChanged += (_, _) => KeyConflicts.Recheck();

            // The player, the HUD and the inventory window may already exist (a late load
            // or a reload), so build what applies to them now.
            StartLate();
        }

        private static void StartLate()
        {
            Player player = Player.m_localPlayer;
            // Each step is skipped when its target does not exist yet.
            if (player != null) { SlotInventory.Register(player.m_inventory); }
            if (Hud.instance != null) { QuickBar.Create(Hud.instance); }
            if (InventoryGui.instance != null) { SlotPanel.Create(InventoryGui.instance); }
        }

        private void Update()
        {
            if (!Active) { return; }
            // These ticks run in this fixed order once per frame while Active.
            QuickSlots.Tick();
            SlotPanel.TickKey();
            AmmoRefill.Tick();
            KeyConflicts.Tick();
            EquipSync.Tick();
            QuickBar.Tick();
            PlayerPreview.Tick();
        }

        // Runs after the game's own inventory update, so the panel is refreshed here.
        private void LateUpdate()
        {
            InventoryGui gui = InventoryGui.instance;
            // Refresh runs only when the mod is active, the inventory window is open and a local
            // player exists. ApplyShown is evaluated last and is not called unless the earlier
            // checks pass.
            if (Active && gui != null && InventoryGui.IsVisible() && Player.m_localPlayer != null
                && SlotPanel.ApplyShown())
            {
                SlotPanel.Refresh(gui, Player.m_localPlayer);
            }
        }

        private void OnDestroy()
        {
            // Unsubscribed unconditionally, since Awake subscribed before the EAQS check.
            Localization.OnLanguageChange -= SlotPanel.Invalidate;
            // _harmony stays null when Awake returned early, so the null-conditional skips
            // unpatching in that case.
            _harmony?.UnpatchSelf();
            SlotPanel.Destroy();
            QuickBar.Destroy();
            KeyConflicts.Destroy();
            HotbarAmmo.Destroy();
            PlayerPreview.Destroy();
        }
    }
}
