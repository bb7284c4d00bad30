// Stand-in for the game's crafting stations (workbench, forge, cauldron): a named station with a level, whether it
// repairs or only upgrades, and usable from close by.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public int m_level = 1;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public float m_useDistance = 2f;
    public EffectList m_repairItemDoneEffects = new EffectList();

    public int GetLevel() => m_level;

    // Usable by a player standing near it.
    public bool CheckUsable(Player player, bool showMessage)
    {
        bool near = Vector3.Distance(player.transform.position, transform.position) <= m_useDistance;
        if (!near && showMessage) player.Message(MessageHud.MessageType.Center, "$msg_toofar");
        return near;
    }
}
