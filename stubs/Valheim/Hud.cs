// Stand-in for the game's HUD: its root object and hover name text; each frame it updates the crosshair, which
// writes the hovered object's hover text, as the game does.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public RectTransform m_crosshair;
    public bool m_pieceSelectionVisible;
    public bool m_radialOpen;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        var root = (RectTransform)m_rootObject.transform;
        root.SetParent(transform, false);
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.sizeDelta = Vector2.zero;
        var crosshair = new GameObject("crosshair", typeof(RectTransform));
        m_crosshair = (RectTransform)crosshair.transform;
        m_crosshair.SetParent(root, false);
        var hover = new GameObject("HoverName", typeof(RectTransform));
        hover.transform.SetParent(m_crosshair, false);
        var hoverRect = (RectTransform)hover.transform;
        hoverRect.pivot = new Vector2(0f, 0.5f);
        hoverRect.anchoredPosition = new Vector2(30f, 0f);
        hoverRect.sizeDelta = new Vector2(400f, 60f);
        m_hoverName = hover.AddComponent<TextMeshProUGUI>();
        m_hoverName.alignment = TextAlignmentOptions.Left;
        m_hoverName.fontSize = 18f;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null && !InventoryGui.IsVisible() ? hoverable.GetHoverText() : "";
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
}
