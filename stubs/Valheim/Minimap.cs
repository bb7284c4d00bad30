// Stand-in for the game's map: its mode (none, small, large) decides whether the small or the large map shows; the
// explored flags and the pins (named through the pin name field), packed as map data for the character save; world
// points to map points and back.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;

    private void Awake()
    {
        instance = this;
        m_explored = new System.Collections.BitArray(m_textureSize * m_textureSize);
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        m_smallRoot = Part("small", transform).gameObject;
        var small = (RectTransform)m_smallRoot.transform;
        small.anchorMin = small.anchorMax = small.pivot = Vector2.one;
        small.anchoredPosition = new Vector2(-20f, -20f);
        small.sizeDelta = new Vector2(220f, 220f);
        m_mapImageSmall = Part("map", m_smallRoot.transform).gameObject.AddComponent<UnityEngine.UI.RawImage>();
        RectTransform image = m_mapImageSmall.rectTransform;
        image.anchorMin = Vector2.zero;
        image.anchorMax = Vector2.one;
        image.offsetMin = new Vector2(10f, 10f);
        image.offsetMax = new Vector2(-10f, -10f);
        m_windMarker = Part("WindMarker", m_smallRoot.transform);
        m_windMarker.anchorMin = m_windMarker.anchorMax = new Vector2(0f, 1f);
        m_windMarker.anchoredPosition = new Vector2(35f, -35f);
        m_windMarker.sizeDelta = new Vector2(40f, 40f);
        m_largeRoot = Part("large", transform).gameObject;
        ((RectTransform)m_largeRoot.transform).sizeDelta = new Vector2(900f, 900f);
        m_mapImageLarge = Part("map", m_largeRoot.transform).gameObject.AddComponent<UnityEngine.UI.RawImage>();
        ((RectTransform)m_mapImageLarge.transform).sizeDelta = new Vector2(800f, 800f);
        m_gamepadCrosshair = Part("GamepadCrosshair", m_largeRoot.transform);
        m_nameInput = Part("NameInput", m_largeRoot.transform).gameObject.AddComponent<TMPro.TMP_InputField>();
        m_nameInput.gameObject.SetActive(false);
        m_largeRoot.SetActive(false);
        m_exploredOthers = new System.Collections.BitArray(m_textureSize * m_textureSize);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    private static RectTransform Part(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public UnityEngine.UI.RawImage m_mapImageSmall;
    public UnityEngine.UI.RawImage m_mapImageLarge;
    public RectTransform m_windMarker;
    public RectTransform m_gamepadCrosshair;
    public TMPro.TMP_InputField m_nameInput;
    public PinData m_namePin;
    public float m_pixelSize = 64f;
    public bool[] m_visibleIconTypes = new bool[14];

    // The small map shows in small mode, the large one in large mode; leaving the large map closes the pin name field.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        if (m_mode == MapMode.Large && mode != MapMode.Large && m_namePin != null) HidePinTextInput();
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        return pin;
    }

    // Each pin type's icon, a blank placeholder made once per type.
    public readonly System.Collections.Generic.Dictionary<PinType, Sprite> m_pinIcons = new System.Collections.Generic.Dictionary<PinType, Sprite>();

    public Sprite GetSprite(PinType type)
    {
        if (!m_pinIcons.TryGetValue(type, out Sprite icon))
        {
            m_pinIcons[type] = icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
            icon.name = type.ToString();
        }
        return icon;
    }

    public void ShowPinNameInput(PinData pin)
    {
        m_namePin = pin;
        m_nameInput.gameObject.SetActive(true);
        m_nameInput.text = pin.m_name;
    }

    public void OnPinTextEntered(string t)
    {
        if (m_namePin != null) m_namePin.m_name = t;
        HidePinTextInput();
    }

    // The name being typed is dropped and the field closes.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void HidePinTextInput(bool delayTextReset = false)
    {
        m_namePin = null;
        // delayTextReset is ignored and the text is always cleared at once, while the game can
        // leave the clearing to a later update.
        m_nameInput.SetTextWithoutNotify("");
        m_nameInput.gameObject.SetActive(false);
    }

    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float size = m_textureSize * m_pixelSize;
        mx = p.x / size + 0.5f;
        my = p.z / size + 0.5f;
    }

    // The world point under a screen point on the large map, as its image shows the map.
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        var rt = (RectTransform)m_mapImageLarge.transform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mousePos, null, out Vector2 local);
        Rect rect = rt.rect;
        Rect uv = m_mapImageLarge.uvRect;
        float u = uv.xMin + (local.x - rect.xMin) / rect.width * uv.width;
        float v = uv.yMin + (local.y - rect.yMin) / rect.height * uv.height;
        float size = m_textureSize * m_pixelSize;
        return new Vector3((u - 0.5f) * size, 0f, (v - 0.5f) * size);
    }

    public int m_textureSize = 256;
    public System.Collections.BitArray m_explored;
    public System.Collections.BitArray m_exploredOthers;

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save = true;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
        public Sprite m_icon;
        public float m_worldSize;
    }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public System.Collections.Generic.List<PinData> m_pins = new System.Collections.Generic.List<PinData>();

    public void Explore(int x, int y) => m_explored[y * m_textureSize + x] = true;

    // The explored flags one byte each, then the saved pins.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public byte[] GetMapData()
    {
        var data = new ZPackage();
        data.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) data.m_writer.Write(m_explored[i]);
        for (int i = 0; i < m_explored.Length; i++) data.m_writer.Write(m_exploredOthers[i]);
        System.Collections.Generic.List<PinData> saved = m_pins.FindAll(pin => pin.m_save);
        data.Write(saved.Count);
        foreach (PinData pin in saved)
        {
            data.Write(pin.m_name);
            data.Write(pin.m_pos);
            data.Write((int)pin.m_type);
            data.Write(pin.m_checked);
            data.Write(pin.m_ownerID);
            data.Write(pin.m_author);
        }
        data.Write(ZNet.instance != null && ZNet.instance.IsReferencePositionPublic());
        var pkg = new ZPackage();
        pkg.Write(8);
        pkg.WriteCompressed(data);
        return pkg.GetArray();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SaveMapData()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null) profile.SetMapData(GetMapData());
    }
}
