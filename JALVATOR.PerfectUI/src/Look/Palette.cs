/*
 * Holds the colours shared by the skin as static readonly fields. Most are built from 0xRRGGBB
 * integers by Hex. Floor is given as float components with its own alpha, and Clear is white at
 * zero alpha. WithAlpha is an extension used across the skin to reuse a colour at another opacity.
 */
using UnityEngine;

namespace JALVATOR.PerfectUI.Look;

/// <summary>
/// One source of truth for colour.
/// </summary>
static class Palette
{
    /// <summary>
    /// Each byte is masked out and divided by 255. For example 0x336699 gives 51/255 = 0.2, 102/255
    /// = 0.4 and 153/255 = 0.6. Bits above the low 24 are ignored.
    /// </summary>
    static internal Color Hex(int rgb, float alpha = 1) => new(
        ((rgb >> 16) & 255) / 255f,
        ((rgb >> 8) & 255) / 255f,
        (rgb & 255) / 255f, alpha);

    /// <summary>
    /// As an extension this can be called as Palette.Accent.WithAlpha(0.35f) or as
    /// WithAlpha(Accent, 0.35f). Only alpha changes.
    /// </summary>
    internal static Color WithAlpha(this Color c, float a) => new(c.r, c.g, c.b, a);

    // text
    internal static readonly Color Ink = Hex(0xEEE4D2); // primary copy
    internal static readonly Color Dim = Hex(0xA99A84); // helper copy

    // accent
    internal static readonly Color Accent = Hex(0xE9A53C);
    internal static readonly Color AccentHover = Hex(0xF6BE62);
    internal static readonly Color OnAccent = Hex(0x23170A); // text on an accent fill
    internal static readonly Color AccentDeep = Hex(0x4A3419);

    // surfaces
    internal static readonly Color Floor = new(0.047058824f, 0.03529412f, 0.023529412f, 0.92f);
    internal static readonly Color Surface = Hex(0x16110D);
    internal static readonly Color Surface2 = Hex(0x1E1812);
    internal static readonly Color Surface3 = Hex(0x271F17);
    internal static readonly Color Field = Hex(0x2A2119); // idle text card
    internal static readonly Color FieldHot = Hex(0x3A2D21);
    internal static readonly Color TrackOff = Hex(0x3B3026);

    internal static readonly Color Rule = Hex(0x33291F);
    internal static readonly Color Avatar = Hex(0x5E4A38);
    internal static readonly Color Notice = Hex(0xE0603A);
    internal static readonly Color Clear = new(1, 1, 1, 0);
}
