/*
 * Builds the hover prompt for an armor stand. It starts with the name, then adds either a
 * no-access line when PrivateArea.CheckAccess fails, or the Open prompt, the Change pose prompt
 * (only if the stand has a pose switch) and the vanilla attach prompt. The result is localized as
 * one string.
 */
using System.Text;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand;

internal static class StandHover
{
    private static readonly StringBuilder Builder = new(256);

    internal static string Get(ArmorStand stand)
    {
        if (stand == null || Localization.instance is null)
        {
            return string.Empty;
        }

        // The shared builder is cleared at the start of each call instead of allocating a new one.
        Builder.Length = 0;
        Builder.Append(stand.m_name);
        if (!PrivateArea.CheckAccess(stand.transform.position, 0f, false, false))
        {
            Builder.Append("\n$piece_noaccess");
            return Localization.instance.Localize(Builder.ToString());
        }

        Builder.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $jalvator_aas_open");
        if (stand.m_changePoseSwitch != null)
        {
            Builder.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $jalvator_aas_changepose");
        }

        Builder.Append("\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach");
        return Localization.instance.Localize(Builder.ToString());
    }
}
