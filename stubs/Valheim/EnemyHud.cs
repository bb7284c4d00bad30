// Stand-in for the game's creature bars: a copy of the base bar (health, name, level stars, alert marks) per
// creature near the player, shown over it while it is hovered or close, and gone with it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMP_Text m_name;
        public GuiBar m_healthFast;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public float m_hoverTimer = 99999f;
        public bool m_isMount;
    }

    public static EnemyHud instance;
    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
        // The game's base bars are prepared objects set on the component, with separate bases for
        // bosses, players and mounts. This stub builds one base out of empty parts, and ShowHud
        // later looks those parts up by their names.
        m_baseHud = new GameObject("BaseHud", typeof(RectTransform));
        m_baseHud.transform.SetParent(transform, false);
        m_baseHud.SetActive(false);
        RectTransform health = Part("Health", m_baseHud.transform);
        health.sizeDelta = new Vector2(100f, 8f);
        GuiBar bar = Part("health_fast", health).gameObject.AddComponent<GuiBar>();
        bar.m_barImage = Part("bar", bar.transform).gameObject.AddComponent<Image>();
        Part("Name", m_baseHud.transform).gameObject.AddComponent<TextMeshProUGUI>();
        RectTransform level2 = Part("level_2", m_baseHud.transform);
        Part("star_back", level2).gameObject.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.one * 0.5f);
        Image star = Part("star", level2).gameObject.AddComponent<Image>();
        star.sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.one * 0.5f);
        star.sprite.name = "craft_icon";
        Part("level_3", m_baseHud.transform);
        Part("Alerted", m_baseHud.transform);
        Part("Aware", m_baseHud.transform);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private static RectTransform Part(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Character c in Character.GetAllCharacters())
            if (c != player && !m_huds.ContainsKey(c) && Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance) ShowHud(c);
        UpdateHuds(player, Time.deltaTime);
    }

    public void ShowHud(Character c)
    {
        // Every character gets a copy of this one base bar here. The game picks a different base
        // bar for a boss, a player or a mount.
        GameObject gui = Instantiate(m_baseHud, transform);
        gui.SetActive(true);
        var data = new HudData
        {
            m_character = c,
            m_gui = gui,
            m_name = gui.transform.Find("Name").GetComponent<TMP_Text>(),
            m_healthFast = gui.transform.Find("Health/health_fast").GetComponent<GuiBar>(),
            m_level2 = (RectTransform)gui.transform.Find("level_2"),
            m_level3 = (RectTransform)gui.transform.Find("level_3"),
            m_alerted = (RectTransform)gui.transform.Find("Alerted"),
            m_aware = (RectTransform)gui.transform.Find("Aware"),
        };
        data.m_name.text = Localization.instance.Localize(c.m_name);
        m_huds[c] = data;
    }

    // Bars follow their creature, show its health, level and alert; bars of creatures gone or far off go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        Camera camera = Utils.GetMainCamera();
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            Character c = pair.Key;
            HudData data = pair.Value;
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance * 2f)
            {
                Destroy(data.m_gui);
                gone.Add(c);
                continue;
            }
            data.m_hoverTimer = player.GetHoverCreature() == c ? 0f : data.m_hoverTimer + dt;
            data.m_healthFast.SetValue(c.GetHealthPercentage());
            data.m_level2.gameObject.SetActive(c.GetLevel() == 2);
            data.m_level3.gameObject.SetActive(c.GetLevel() == 3);
            BaseAI ai = c.GetBaseAI();
            data.m_alerted.gameObject.SetActive(ai != null && ai.IsAlerted());
            data.m_aware.gameObject.SetActive(ai != null && !ai.IsAlerted() && ai.HaveTarget());
            data.m_gui.SetActive(c.IsBoss() || data.m_hoverTimer < m_hoverShowDuration);
            if (camera != null) data.m_gui.transform.position = Utils.WorldToScreenPointScaled(camera, c.GetTopPoint());
        }
        foreach (Character c in gone) m_huds.Remove(c);
    }
}
