// Stand-in for the Equip Multiple Utility Items mod: its plug-in under its guid with the two settings that part 003
// reads by reflection: the mod's switch and how many utility items may be worn at once (1 by default, as in the game).
using BepInEx;
using BepInEx.Configuration;

namespace EquipMultipleUtilityItems
{
    [BepInPlugin("aedenthorn.EquipMultipleUtilityItems", "Equip Multiple Utility Items", "0.4.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> modEnabled;
        public static ConfigEntry<int> maxEquippedItems;

        private void Awake()
        {
            modEnabled = Config.Bind("General", "Enabled", true, "Enables the mod.");
            maxEquippedItems = Config.Bind("General", "MaxEquippedItems", 1, "How many utility items may be worn at once.");
        }
    }
}
