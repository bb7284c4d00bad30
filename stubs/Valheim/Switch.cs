// Stand-in for the game's Switch: a hoverable, usable part of a piece whose owner decides, through callbacks, what
// using it (with or without an item) does and what its hover text says.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;
}
