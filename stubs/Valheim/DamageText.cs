// Stand-in for the game's floating damage numbers: a number is sent to everyone as a routed call, and each receiver
// adds a text over the world position, which rises and goes after a while.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public TMP_Text m_textField;
    }

    public static DamageText instance;
    public float m_textDuration = 1.5f;
    public float m_maxTextDistance = 30f;
    public float m_rise = 1f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register<ZPackage>("RPC_DamageText", RPC_DamageText);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void LateUpdate() => UpdateWorldTexts(Time.deltaTime);

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType text = type == HitData.DamageModifier.Immune ? TextType.Immune
            : type == HitData.DamageModifier.Resistant || type == HitData.DamageModifier.VeryResistant || type == HitData.DamageModifier.SlightlyResistant ? TextType.Resistant
            : type == HitData.DamageModifier.Weak || type == HitData.DamageModifier.VeryWeak || type == HitData.DamageModifier.SlightlyWeak ? TextType.Weak : TextType.Normal;
        ShowText(text, pos, Mathf.CeilToInt(dmg).ToString(CultureInfo.InvariantCulture), player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        var pkg = new ZPackage();
        pkg.Write((int)type);
        pkg.Write(pos);
        pkg.Write(text);
        pkg.Write(player);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_DamageText", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DamageText(long sender, ZPackage pkg)
    {
        var type = (TextType)pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        string text = pkg.ReadString();
        bool player = pkg.ReadBool();
        Camera camera = Utils.GetMainCamera();
        float distance = camera != null ? Vector3.Distance(camera.transform.position, pos) : 0f;
        AddInworldText(type, pos, distance, text, player && Player.m_localPlayer != null && sender == Player.m_localPlayer.GetPlayerID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        if (distance > m_maxTextDistance) return;
        // In the game the text object is copied from a prepared text prefab set on the component.
        // This stub builds a bare object with a TextMeshPro text instead.
        var gui = new GameObject("WorldText", typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        TMP_Text field = gui.AddComponent<TextMeshProUGUI>();
        field.text = type == TextType.Heal ? "+" + text : text;
        field.color = type == TextType.Heal ? Color.green : type == TextType.Weak ? new Color(1f, 0.6f, 0.2f) : type == TextType.Resistant ? Color.grey : Color.white;
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_gui = gui, m_textField = field });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWorldTexts(float dt)
    {
        Camera camera = Utils.GetMainCamera();
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance text = m_worldTexts[i];
            text.m_timer += dt;
            if (text.m_timer > m_textDuration)
            {
                Destroy(text.m_gui);
                m_worldTexts.RemoveAt(i);
                continue;
            }
            if (camera != null) text.m_gui.transform.position = Utils.WorldToScreenPointScaled(camera, text.m_worldPos + Vector3.up * m_rise * text.m_timer);
        }
    }
}
