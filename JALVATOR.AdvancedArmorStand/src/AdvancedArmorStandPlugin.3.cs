/*
 * Sets up the mod when BepInEx loads it. In Awake it stores the shared logger, registers English
 * and Russian text for the $jalvator_aas_ tokens used by the hover prompt and the stand buttons,
 * and applies every Harmony patch found in this assembly. In OnDestroy it closes any open stand
 * session, then destroys the cloned buttons (DestroyAll first runs Restore, which re-shows hidden
 * vanilla UI and reverts the panel), and finally removes its own patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Reflection;

namespace JALVATOR.AdvancedArmorStand;

[BepInPlugin("jalvator.advancedarmorstand", "JALVATOR.AdvancedArmorStand", "0.1.1")]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
public sealed class AdvancedArmorStandPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Static so other classes in the mod can log through it; it stays null until Awake assigns it.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Kept so OnDestroy can remove the patches made under this Harmony id with UnpatchSelf.
    /// </summary>
    private Harmony? _harmony;

    private void Awake()
    {
        Log = Logger;
        AddLocalization();
        _harmony = new Harmony("jalvator.advancedarmorstand");
        // PatchAll scans the executing assembly for Harmony patch classes, so the patches are
        // active from this point on.
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
    }

    private void OnDestroy()
    {
        // Closes the session first, then DestroyAll restores the vanilla container UI and panel
        // layout before destroying the clones, and only then are the patches removed.
        StandSession.Current?.Close();
        StandButtons.DestroyAll();
        _harmony?.UnpatchSelf();
    }

    private static void AddLocalization()
    {
        // Keys are registered without the leading $. The UI strings refer to them as $key, and
        // Localization.Localize resolves them.
        CustomLocalization localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
        // Passed by ref because that is how AddTranslation takes it. The same variable is reused
        // for the second table.
        string language = "English";
        localization.AddTranslation(ref language, new Dictionary<string, string>
        {
            { "jalvator_aas_open", "Open" },
            { "jalvator_aas_changepose", "Change pose" },
            { "jalvator_aas_equip", "Equip" },
            { "jalvator_aas_swap", "Swap" },
            { "jalvator_aas_hang", "Hang" },
            { "jalvator_aas_takeall", "Take off" },
            { "jalvator_aas_busy", "The armor stand is busy, try again" },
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
            { "jalvator_aas_cell_excluded", "Skipped when swapping\nRight-click: include again" },
        });
        // This table mirrors the English keys one for one (19 entries), so each token resolves in
        // both languages.
        language = "Russian";
        localization.AddTranslation(ref language, new Dictionary<string, string>
        {
            { "jalvator_aas_open", "Открыть" },
            { "jalvator_aas_changepose", "Сменить позу" },
            { "jalvator_aas_equip", "Надеть" },
            { "jalvator_aas_swap", "Обменяться" },
            { "jalvator_aas_hang", "Повесить" },
            { "jalvator_aas_takeall", "Снять" },
            { "jalvator_aas_busy", "Стойка занята, попробуйте ещё раз" },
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
            { "jalvator_aas_cell_excluded", "Не участвует в обмене\nПКМ: снова включить" },
        });
    }
}
