using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace JALVATOR.EquipmentSlots;

/// <summary>
/// Raises a quick slot key label inside its cell so that it clears the cell's count text and, when
/// low enough, the top of a given bar; it is never lowered below its rest position. Measurements are
/// cached per text object until <see cref="Forget"/> is called.
/// </summary>
internal static class KeyLabelLift
{
    /// <summary>
    /// A count is measured once; a later change of its text or size keeps the old value until
    /// Forget.
    /// </summary>
    private static readonly Dictionary<TMP_Text, float> DigitTops = new Dictionary<TMP_Text, float>();
    private static readonly Dictionary<TMP_Text, float> Baselines = new Dictionary<TMP_Text, float>();
    /// <summary>
    /// The label text each baseline was taken for, so a changed label is measured again.
    /// </summary>
    private static readonly Dictionary<TMP_Text, string> Measured = new Dictionary<TMP_Text, string>();

    internal static void Forget()
    {
        DigitTops.Clear();
        Baselines.Clear();
        Measured.Clear();
    }

    /// <summary>
    /// Positions one key label: at its rest height, raised just far enough that it clears the visible
    /// count text and, if the bar's top lies in the lower half of the cell, the bar; clamped so the
    /// label stays inside the cell.
    /// </summary>
    internal static void Place(RectTransform cell, TMP_Text label, float rest, TMP_Text count, RectTransform bar)
    {
        if (cell == null || label == null) { return; }
        var top = rest;
        if (count != null && count.enabled && count.gameObject.activeSelf && !string.IsNullOrEmpty(count.text))
        {
            if (!DigitTops.TryGetValue(count, out var digitTop))
            {
                digitTop = GlyphTop(cell, count);
                DigitTops[count] = digitTop;
            }
            // The y position is treated as the height of the label's rect bottom above the cell's
            // bottom. Example: digit top 14 and baseline 3 give 14 + 1.5 - 3 = 12.5.
            top = Mathf.Max(top, digitTop + 1.5f - Baseline(label));
        }
        if (bar != null && bar.gameObject.activeSelf)
        {
            var barTop = cell.InverseTransformPoint(bar.TransformPoint(new Vector3(0f, bar.rect.yMax, 0f))).y - cell.rect.yMin;
            // A bar reaching into the upper half of the cell is ignored.
            if (barTop < cell.rect.height * 0.5f)
            {
                top = Mathf.Max(top, barTop + 1f - Baseline(label));
            }
        }
        // The Max keeps the upper limit at or above rest when the label is taller than the cell.
        // Example: cell 40, label 20, rest 4 gives a range of 4 to 20.
        top = Mathf.Clamp(top, rest, Mathf.Max(rest, cell.rect.height - label.rectTransform.rect.height));
        var position = label.rectTransform;
        // Small differences are left alone so the position is not rewritten every frame.
        if (Mathf.Abs(position.anchoredPosition.y - top) > 0.01f)
        {
            position.anchoredPosition = new Vector2(position.anchoredPosition.x, top);
        }
    }

    /// <summary>
    /// The text's visible top edge in the cell's space, from its visible characters.
    /// </summary>
    private static float GlyphTop(RectTransform cell, TMP_Text text)
    {
        // Builds the mesh now so textInfo matches the current text.
        text.ForceMeshUpdate();
        var info = text.textInfo;
        // The bounds top is used only when no character is visible.
        var top = text.textBounds.max.y;
        var any = false;
        for (var i = 0; i < info.characterCount; i++)
        {
            if (info.characterInfo[i].isVisible)
            {
                top = any ? Mathf.Max(top, info.characterInfo[i].topRight.y) : info.characterInfo[i].topRight.y;
                any = true;
            }
        }
        return cell.InverseTransformPoint(text.rectTransform.TransformPoint(new Vector3(0f, top, 0f))).y - cell.rect.yMin;
    }

    /// <summary>
    /// The distance from the label's rect bottom to its lowest visible character, measured once per
    /// label text; 0 when nothing is visible.
    /// </summary>
    private static float Baseline(TMP_Text label)
    {
        var text = label.text ?? "";
        if (Baselines.TryGetValue(label, out var baseline) && Measured.TryGetValue(label, out var previous) && previous == text)
        {
            return baseline;
        }
        label.ForceMeshUpdate();
        var info = label.textInfo;
        baseline = 0f;
        var any = false;
        for (var i = 0; i < info.characterCount; i++)
        {
            if (info.characterInfo[i].isVisible)
            {
                baseline = any ? Mathf.Min(baseline, info.characterInfo[i].bottomLeft.y) : info.characterInfo[i].bottomLeft.y;
                any = true;
            }
        }
        // Nothing visible gives 0 and is not cached, so the next call measures again.
        baseline = any ? baseline - label.rectTransform.rect.yMin : 0f;
        if (any)
        {
            Baselines[label] = baseline;
            Measured[label] = text;
        }
        return baseline;
    }
}
