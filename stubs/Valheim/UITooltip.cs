// Stand-in for the game's tooltips: a control's topic and text, shown by copying the tooltip prefab into the
// control's canvas while the pointer is over it, placed at the control's anchor.
using UnityEngine;
using UnityEngine.EventSystems;
using System.Runtime.CompilerServices;

/// <summary>
/// A single tooltip, kept in static fields, is copied from the prefab into the nearest canvas on
/// pointer enter and destroyed on its owner's exit; it sits at the anchor's position, and
/// m_fixedPosition is unused.
/// </summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public static GameObject m_tooltip;
    public static UITooltip m_current;
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public string m_topic = "";
    public string m_text = "";
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    public void Set(string topic, string text, RectTransform anchor, Vector2 fixedPosition)
    {
        Set(topic, text);
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        HideTooltip();
        Canvas canvas = GetComponentInParent<Canvas>();
        if (m_tooltipPrefab == null || canvas == null) return;
        m_current = this;
        m_tooltip = Instantiate(m_tooltipPrefab, canvas.transform, false);
        m_tooltip.SetActive(true);
        Transform topic = m_tooltip.transform.Find("Topic"), text = m_tooltip.transform.Find("Text");
        if (topic != null) topic.GetComponent<TMPro.TMP_Text>().text = Localization.instance.Localize(m_topic);
        if (text != null) text.GetComponent<TMPro.TMP_Text>().text = Localization.instance.Localize(m_text);
        AnchorTooltip(m_anchor != null ? m_anchor : transform as RectTransform);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AnchorTooltip(RectTransform anchor)
    {
        if (m_tooltip == null || anchor == null) return;
        m_tooltip.transform.position = anchor.position;
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}
