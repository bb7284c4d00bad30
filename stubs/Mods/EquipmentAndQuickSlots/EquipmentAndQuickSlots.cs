// Stand-in for the Equipment and Quick Slots mod: its plug-in under its guid, which part 003 looks for to stay switched
// off beside it. The parts reach none of its members.
using BepInEx;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("randyknapp.mods.equipmentandquickslots", "Equipment and Quick Slots", "2.1.0")]
    public class EquipmentAndQuickSlots : BaseUnityPlugin
    {
    }
}
