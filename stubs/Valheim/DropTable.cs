// Stand-in for the game's drop tables: DropTable (items with amounts and weights, as used by pickables and loot)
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
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
        public bool m_onePerPlayer;
    }

    public static readonly Dictionary<int, int> s_pseudoCounter = new Dictionary<int, int>();
    public List<Drop> m_drops = new List<Drop>();
}
