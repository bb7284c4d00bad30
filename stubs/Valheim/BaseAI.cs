// Stand-in for the game's creature AI: whether it is alerted, its target and the one it follows, and which
// characters are enemies by faction.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    public Character m_targetCreature;
    public GameObject m_follow;

    public bool IsAlerted() => m_alerted;
    public bool HaveTarget() => m_targetCreature != null;
    public GameObject GetFollowTarget() => m_follow;
    public bool IsEnemy(Character other) => IsEnemy(GetComponent<Character>(), other);

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer()) return false;
        return a.m_faction != b.m_faction;
    }
}
