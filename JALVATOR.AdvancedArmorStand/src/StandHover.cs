using System.Text;

namespace JALVATOR.AdvancedArmorStand;

/// <summary>
///     The stand's hover text: its name and, where the player has access, the keys to open it, change its pose
///     and attach an item.
/// </summary>
internal static class StandHover
{
    /// <summary>
    /// One builder is reused on every call and cleared at the start of Get.
    /// </summary>
    private static readonly StringBuilder Builder = new(256);

    /// <summary>Empty without a stand or without a loaded localization.</summary>
    internal static string Get(ArmorStand? stand)
    {
        if (stand == null || Localization.instance == null)
        {
            return string.Empty;
        }

        Builder.Length = 0;
        Builder.Append(stand.m_name);

        // Without access only the notice follows the name.
        if (!PrivateArea.CheckAccess(stand.transform.position, 0f, false, false))
        {
            // Localize replaces the $ tokens, including the key names, with their text.
            Builder.Append("\n$piece_noaccess");
            return Localization.instance.Localize(Builder.ToString());
        }

        Builder.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $jalvator_aas_open");
        // The pose line appears only on stands that have a pose switch.
        if (stand.m_changePoseSwitch != null)
        {
            Builder.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $jalvator_aas_changepose");
        }
        Builder.Append("\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach");

        return Localization.instance.Localize(Builder.ToString());
    }
}
