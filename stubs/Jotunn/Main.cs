// Stand-in for Jotunn, the mod library: its plug-in, which the parts that use it name as a hard dependency.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.3";
    }
}
