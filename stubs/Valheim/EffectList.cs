// Stand-in for the game's EffectList: the effect prefabs a piece spawns at a point; each is copied there.
using System;
using UnityEngine;

[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var created = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < m_effectPrefabs.Length; i++) created[i] = UnityEngine.Object.Instantiate(m_effectPrefabs[i], basePos, baseRot);
        return created;
    }
}
