// Stand-in for the game's portal: its model, exit distance and the swirl shown while it is connected to another
// portal (the connection kept beside its ZDO).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The swirl fades in while a portal connection is stored; here only a number fades, where the game
/// fades particles and lights.
/// </summary>
public class EffectFade : MonoBehaviour
{
    public float m_intensity;
    public bool m_active;

    public void SetActive(bool active) => m_active = active;
    public void Update() => m_intensity = Mathf.MoveTowards(m_intensity, m_active ? 1f : 0f, Time.deltaTime);
}

public class TeleportWorld : MonoBehaviour, Hoverable
{
    public MeshRenderer m_model;
    public float m_exitDistance = 1f;
    public EffectFade m_target_found;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_target_found == null)
        {
            var swirl = new GameObject("TargetFound");
            swirl.transform.SetParent(transform, false);
            m_target_found = swirl.AddComponent<EffectFade>();
        }
    }

    public bool TargetFound() => m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();

    public void Update()
    {
        if (m_target_found != null) m_target_found.SetActive(TargetFound());
    }

    public string GetHoverText() => Localization.instance.Localize("$piece_portal");
    public string GetHoverName() => "$piece_portal";
}
