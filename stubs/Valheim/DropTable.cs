// Stand-in for the game's drop tables: DropTable (items with weights, as used by pickables and loot)
// and CharacterDrop (what a creature drops, with chances).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public float m_chance = 1f;
    }

    public static readonly Dictionary<int, int> s_pseudoCounter = new Dictionary<int, int>();
    public List<Drop> m_drops = new List<Drop>();
}
