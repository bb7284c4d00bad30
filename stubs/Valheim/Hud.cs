// Stand-in for the game's HUD: its root object and hover name text; each frame it updates the crosshair, which
// writes the hovered object's hover text, as the game does, the black loading screen of a teleport and the status
// effect icons. It holds the forsaken power's item (icon, name, time) and the hotbar.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public UnityEngine.UI.Image m_crosshair;
    public bool m_pieceSelectionVisible;
    public bool m_radialOpen;
    public RectTransform m_gpRoot;
    public TextMeshProUGUI m_gpName;
    public BuildUi m_buildUi;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public CanvasGroup m_loadingScreen;
    public UnityEngine.UI.Image m_loadingImage;
    public GameObject m_teleportingProgress;
    public RectTransform m_statusEffectListRoot;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public bool m_userHidden;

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
        m_crosshair = crosshair.AddComponent<UnityEngine.UI.Image>();
        m_crosshair.transform.SetParent(root, false);
        var hover = new GameObject("HoverName", typeof(RectTransform));
        hover.transform.SetParent(m_crosshair.transform, false);
        var hoverRect = (RectTransform)hover.transform;
        hoverRect.pivot = new Vector2(0f, 0.5f);
        hoverRect.anchoredPosition = new Vector2(30f, 0f);
        hoverRect.sizeDelta = new Vector2(400f, 60f);
        m_hoverName = hover.AddComponent<TextMeshProUGUI>();
        m_hoverName.alignment = TextAlignmentOptions.Left;
        m_hoverName.fontSize = 18f;
        var power = new GameObject("GuardianPower", typeof(RectTransform));
        m_gpRoot = (RectTransform)power.transform;
        m_gpRoot.SetParent(root, false);
        m_gpRoot.anchorMin = m_gpRoot.anchorMax = Vector2.zero;
        m_gpRoot.anchoredPosition = new Vector2(60f, 60f);
        m_gpRoot.sizeDelta = new Vector2(60f, 60f);
        power.AddComponent<UnityEngine.UI.Image>();
        power.AddComponent<UIInputHandler>();
        foreach (string part in new[] { "Icon", "selected", "TimeBar" })
            new GameObject(part, typeof(RectTransform), typeof(UnityEngine.UI.Image)).transform.SetParent(m_gpRoot, false);
        m_gpName = new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_gpName.transform.SetParent(m_gpRoot, false);
        new GameObject("TimeText", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(m_gpRoot, false);
        new GameObject("HotKeyBar", typeof(RectTransform), typeof(HotkeyBar)).transform.SetParent(root, false);
        m_buildUi = BuildUi.Child("BuildHud", root).gameObject.AddComponent<BuildUi>();
        m_statusEffectListRoot = BuildUi.Child("StatusEffects", root);
        m_staminaBar2Root = BuildUi.Child("staminapanel", root);
        m_eitrBarRoot = BuildUi.Child("eitrpanel", root);
        RectTransform loading = BuildUi.Child("LoadingBlack", transform);
        m_loadingScreen = loading.gameObject.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        BuildUi.Child("Bkg", loading).gameObject.AddComponent<UnityEngine.UI.Image>();
        m_loadingImage = BuildUi.Child("LoadingImage", loading).gameObject.AddComponent<UnityEngine.UI.Image>();
        m_teleportingProgress = BuildUi.Child("TeleportingProgress", loading).gameObject;
        BuildUi.Child("Swirl", m_teleportingProgress.transform).gameObject.AddComponent<UnityEngine.UI.Image>();
        loading.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        UpdateCrosshair(Player.m_localPlayer, 0f);
        UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
        if (Player.m_localPlayer != null) UpdateStatusEffects(new List<StatusEffect>(Player.m_localPlayer.GetSEMan().GetStatusEffects()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // The bow draw amount is ignored, and Update always passes 0. The game uses it to draw the
        // bow's crosshair and also tints the crosshair, while this stub sets only the hover text.
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null && !InventoryGui.IsVisible() ? hoverable.GetHoverText() : "";
    }

    /// <summary>
    /// The game asks whether the build HUD's piece selection window is open. This stub reads a
    /// plain flag that stays false until something sets it.
    /// </summary>
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    // The black loading screen fades in while the player teleports and out after.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        bool black = player != null && player.ShowTeleportAnimation();
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, black ? 1f : 0f, dt);
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0f);
    }

    // One icon per effect given, named after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count) m_statusEffects.Add(BuildUi.Child("StatusEffect", m_statusEffectListRoot));
        for (int i = 0; i < statusEffects.Count; i++) m_statusEffects[i].name = statusEffects[i].name;
    }
    public static bool InRadial() => instance != null && instance.m_radialOpen;
}
