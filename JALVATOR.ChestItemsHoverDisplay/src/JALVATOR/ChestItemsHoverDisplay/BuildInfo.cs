/*
 * Holds the plugin's name, unique id and version as constants for the plugin attribute.
 */
namespace JALVATOR.ChestItemsHoverDisplay
{
    internal static class BuildInfo
    {
        public const string Name = "JALVATOR.ChestItemsHoverDisplay";
        public const string Guid = "jalvator.valheim.chestitemshoverdisplay";
        public const string Version = "0.3.3";
    }
}
