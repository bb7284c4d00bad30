// Stand-in for the game's EffectArea: a sphere around a piece (such as a fire's heat) that a point can be inside.
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1 }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.Heat;
    public float m_radius = 3f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_allAreas.Find(area => (area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius);
}
