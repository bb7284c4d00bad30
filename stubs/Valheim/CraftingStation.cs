// Stand-in for the game's crafting stations (workbench, forge, cauldron): a named station with a level, whether it
// repairs or only upgrades, usable from close by, and used by a player to craft at it.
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

    // A player using the station stands at it with the inventory open.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || !CheckUsable(player, true)) return false;
        player.m_currentStation = this;
        InventoryGui.instance.Show(null);
        return true;
    }

    // Usable by a player standing near it.
    public bool CheckUsable(Player player, bool showMessage)
    {
        bool near = Vector3.Distance(player.transform.position, transform.position) <= m_useDistance;
        if (!near && showMessage) player.Message(MessageHud.MessageType.Center, "$msg_toofar");
        return near;
    }
}
