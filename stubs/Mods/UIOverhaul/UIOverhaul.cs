// Stand-in for the UIOverhaul mod: its plug-in under its guid with the settings by which it takes over the game's
// windows: its master switch, its inventory restyle and one switch per window. It takes over no window until that
// window's switch is turned on.
using BepInEx;

namespace UIOverhaul
{
    [BepInPlugin("jalvator.uioverhaul", "UIOverhaul", "1.0.0")]
    public class UIOverhaul : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Enabled", true, "The mod's master switch.");
            Config.Bind("Screens", "RestyleInventory", true, "Restyles the inventory screen and the windows opened from it.");
            foreach (string window in new[] { "ReplaceSkills", "ReplaceTrophies", "ReplaceAchievements", "RestyleInventoryWindow", "RestyleCompendium" })
                Config.Bind("Inventory", window, false, "Takes this window over.");
        }
    }
}
