/*
 * Plugin entry point that sets up and tears down the armor stand and item stand features. Awake
 * stores the logger in a static field for the other classes, registers English and Russian texts
 * for the $jalvator_aas_* keys, and then applies every Harmony patch in this assembly. OnDestroy
 * reverses this: it closes any open armor stand or item stand session and removes the stand
 * buttons while the patches are still in place, and only then unpatches.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace JALVATOR.AdvancedArmorStand
{
    [BepInPlugin("jalvator.advancedarmorstand", "JALVATOR.AdvancedArmorStand", "0.1.3")]
    [BepInDependency("com.jotunn.jotunn")]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public sealed class AdvancedArmorStandPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that other classes, such as the item stand sync code, can log without a plugin
        /// reference. It is null until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            // Assigned first, so that anything run later in Awake, including patched code, can
            // already log.
            Log = Logger;

            // Texts are registered before any patch is applied, so the $-prefixed keys can be
            // resolved as soon as patched code first shows them.
            AddLocalization();

            _harmony = new Harmony("jalvator.advancedarmorstand");
            // Applies every Harmony patch class found in this assembly, under the same id that
            // UnpatchSelf later uses.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void OnDestroy()
        {
            // Both sessions are closed before unpatching, so an item stand session still writes
            // its pending change through End. The null-conditional calls cover the usual case
            // where no session is open.
            StandSession.Current?.Close();
            ItemStandSession.Current?.Close();
            StandButtons.DestroyAll();
            // The null-conditional call covers an Awake that failed before the Harmony instance
            // was created.
            _harmony?.UnpatchSelf();
        }

        private static void AddLocalization()
        {
            // Keys are used with a $ prefix in texts, for example $jalvator_aas_busy_item.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();

            // Both languages define the same 20 keys. A new key should be added to both
            // dictionaries. The \n in the cell hint texts splits the tooltip into two lines.
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "jalvator_aas_open", "Open" },
                { "jalvator_aas_changepose", "Change pose" },
                { "jalvator_aas_equip", "Equip" },
                { "jalvator_aas_swap", "Swap" },
                { "jalvator_aas_hang", "Hang" },
                { "jalvator_aas_takeall", "Take off" },
                { "jalvator_aas_busy", "The armor stand is busy, try again" },
                { "jalvator_aas_busy_item", "The item stand is busy, try again" },
                { "jalvator_aas_cell_helmet", "Helmet" },
                { "jalvator_aas_cell_chest", "Chest" },
                { "jalvator_aas_cell_legs", "Legs" },
                { "jalvator_aas_cell_cape", "Cape" },
                { "jalvator_aas_cell_trinket", "Trinket" },
                { "jalvator_aas_cell_utility", "Utility" },
                { "jalvator_aas_cell_weapon", "Weapon" },
                { "jalvator_aas_cell_offhand", "Shield" },
                { "jalvator_aas_cell_twohanded", "Two-handed: takes both hands" },
                { "jalvator_aas_cell_ammo", "Ammo" },
                { "jalvator_aas_cell_hint", "Empty stand slot\nRight-click: skip when swapping" },
                { "jalvator_aas_cell_excluded", "Skipped when swapping\nRight-click: include again" }
            });

            // Same key set as the English block. Only the shown values differ.
            localization.AddTranslation("Russian", new Dictionary<string, string>
            {
                { "jalvator_aas_open", "Открыть" },
                { "jalvator_aas_changepose", "Сменить позу" },
                { "jalvator_aas_equip", "Надеть" },
                { "jalvator_aas_swap", "Обменяться" },
                { "jalvator_aas_hang", "Повесить" },
                { "jalvator_aas_takeall", "Снять" },
                { "jalvator_aas_busy", "Стойка занята, попробуйте ещё раз" },
                { "jalvator_aas_busy_item", "Подставка занята, попробуйте ещё раз" },
                { "jalvator_aas_cell_helmet", "Шлем" },
                { "jalvator_aas_cell_chest", "Нагрудник" },
                { "jalvator_aas_cell_legs", "Поножи" },
                { "jalvator_aas_cell_cape", "Плащ" },
                { "jalvator_aas_cell_trinket", "Тринкет" },
                { "jalvator_aas_cell_utility", "Пояс" },
                { "jalvator_aas_cell_weapon", "Оружие" },
                { "jalvator_aas_cell_offhand", "Щит" },
                { "jalvator_aas_cell_twohanded", "Двуручное: занимает обе руки" },
                { "jalvator_aas_cell_ammo", "Стрелы" },
                { "jalvator_aas_cell_hint", "Пустой слот стойки\nПКМ: не трогать при обмене" },
                { "jalvator_aas_cell_excluded", "Не участвует в обмене\nПКМ: снова включить" }
            });
        }
    }
}
