// Stand-in for the game's creature parts: Tameable (taming by feeding over time, then tame; hunger), Procreation
// (love points and pregnancy of tame ones), Growup (what the young becomes), MonsterAI (what it eats), and the spawn
// system's lists of what spawns in which biome.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_commandable;
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsTamed() => GetComponent<Character>().IsTamed();
    public float GetRemainingTime() => m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
    public int GetTameness() => (int)(100f * (1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)));
    public bool IsHungry() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds > m_fedDuration;
    public string GetStatusString() => IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy";

    // While fed and not yet tame, taming time runs down; at zero the creature is tame.
    public void Update()
    {
        if (IsTamed() || IsHungry() || ZNet.instance == null) return;
        float left = GetRemainingTime() - Time.deltaTime;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) GetComponent<Character>().m_tamed = true;
    }
}

public class Procreation : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_pregnancyDuration = 60f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;
    public int GetLovePoints() => m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints, 0);
}

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    }

    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public void Awake() => m_instances.Add(this);
    public void OnDestroy() => m_instances.Remove(this);
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
