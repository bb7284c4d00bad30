// Stand-in for the Equip Multiple Utility Items mod: its plug-in under its guid with the two settings that part 003
// reads by reflection: the mod's switch and how many utility items may be worn at once (1 by default, as in the game).
// While it is on, a utility item put on beside a worn one is worn too, up to that number.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace EquipMultipleUtilityItems
{
    [BepInPlugin("aedenthorn.EquipMultipleUtilityItems", "Equip Multiple Utility Items", "0.4.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> modEnabled;
        public static ConfigEntry<int> maxEquippedItems;

        private Harmony _harmony;

        private void Awake()
        {
            modEnabled = Config.Bind("General", "Enabled", true, "Enables the mod.");
            maxEquippedItems = Config.Bind("General", "MaxEquippedItems", 1, "How many utility items may be worn at once.");
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)), prefix: new HarmonyMethod(typeof(BepInExPlugin), nameof(WearBeside)));
            _harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.IsItemEquiped)), postfix: new HarmonyMethod(typeof(BepInExPlugin), nameof(Worn)));
        }

        private void OnDestroy() => _harmony.UnpatchSelf();

        // The utility items worn beside the game's own one.
        private static readonly HashSet<ItemDrop.ItemData> s_extra = new HashSet<ItemDrop.ItemData>();

        private static bool WearBeside(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Inventory inventory = __instance.GetInventory();
            if (!modEnabled.Value || item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || __instance.m_utilityItem == null
                || __instance.IsItemEquiped(item) || !inventory.ContainsItem(item)
                || 1 + s_extra.Count(i => i.m_equipped && inventory.ContainsItem(i)) >= maxEquippedItems.Value) return true;
            s_extra.Add(item);
            item.m_equipped = __result = true;
            return false;
        }

        private static void Worn(ItemDrop.ItemData item, ref bool __result)
        {
            if (modEnabled.Value && item != null && item.m_equipped && s_extra.Contains(item)) __result = true;
        }
    }
}
