// Stand-in for the game's achievements: Achievements (the lists of achievements; one is unlocked when every trigger
// has reached its amount in the player's stats), and AchievementsGui (the achievements panel and its details window,
// which adds one row per trigger, a few per frame, and empties its list when it closes).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class Achievement
{
    [Serializable]
    public class Trigger
    {
        public string m_stat = "";
        public float m_amount = 1f;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Sprite m_iconLocked;
    public bool m_isSecret;
    public bool m_unlocked;
    public bool m_clickable = true;
    public List<Trigger> m_statTrigger = new List<Trigger>();
    public List<Trigger> m_enemyStatsTriggers = new List<Trigger>();
    public List<Trigger> m_knownWorldTriggers = new List<Trigger>();
    public List<Trigger> m_knownWorldKeysTriggers = new List<Trigger>();
    public List<Trigger> m_knownCommandsTriggers = new List<Trigger>();
    public List<Trigger> m_piecePlacedTriggers = new List<Trigger>();
    public List<Trigger> m_itemPickupTriggers = new List<Trigger>();
    public List<Trigger> m_itemCraftTriggers = new List<Trigger>();
    public List<Trigger> m_foodEatenTriggers = new List<Trigger>();
    public List<Trigger> m_pickableTriggers = new List<Trigger>();

    public IEnumerable<Trigger> AllTriggers()
    {
        foreach (List<Trigger> list in new[] { m_statTrigger, m_enemyStatsTriggers, m_knownWorldTriggers, m_knownWorldKeysTriggers, m_knownCommandsTriggers,
            m_piecePlacedTriggers, m_itemPickupTriggers, m_itemCraftTriggers, m_foodEatenTriggers, m_pickableTriggers })
            foreach (Trigger trigger in list) yield return trigger;
    }
}

[Serializable]
public class AchievementList
{
    public List<Achievement> m_achievements = new List<Achievement>();
}

public class Achievements
{
    public static Achievements m_instance = new Achievements();
    public List<AchievementList> m_achievementLists = new List<AchievementList>();

    // A stat's count summed over the profile's records, whichever table holds it.
    public static float GetProgress(string stat)
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return 0f;
        float sum = 0f;
        foreach (PlayerProfile.PlayerStats stats in profile.m_playerStats)
        {
            if (Enum.TryParse(stat, out PlayerStatType type) && stats.m_stats.TryGetValue(type, out float v)) sum += v;
            foreach (Dictionary<string, float> table in new[] { stats.m_knownWorlds, stats.m_knownWorldKeys, stats.m_knownCommands, stats.m_itemPickupStats,
                stats.m_itemCraftStats, stats.m_pickableStats, stats.m_foodEatenStats, stats.m_piecesPlacedStats })
                if (table.TryGetValue(stat, out float t)) sum += t;
            foreach (Dictionary<string, float> enemies in stats.m_enemyStats)
                if (enemies.TryGetValue(stat, out float e)) sum += e;
        }
        return sum;
    }

    public void UpdateUnlocks()
    {
        foreach (AchievementList list in m_achievementLists)
            foreach (Achievement a in list.m_achievements)
                if (!a.m_unlocked && new List<Achievement.Trigger>(a.AllTriggers()).TrueForAll(t => GetProgress(t.m_stat) >= t.m_amount)) a.m_unlocked = true;
    }
}

public class AchievementDetailUnlockCondition : MonoBehaviour
{
    public TMP_Text StatName;
    public TMP_Text Progress;
}

public class AchievementsGui : MonoBehaviour
{
    public GameObject m_achievementDetails;
    public RectTransform m_achievementDetailsListRoot;
    public AchievementDetailUnlockCondition m_achievementDetailsElementPrefab;
    public Scrollbar m_detailsScrollbar;
    public TMP_Text m_detailsName;
    public int m_detailStatsPerFrame = 10;
    public Achievement m_shownAchievement;
    public List<GameObject> m_rows = new List<GameObject>();
    private readonly Queue<Achievement.Trigger> m_pending = new Queue<Achievement.Trigger>();

    public void Awake()
    {
        Part("AchFrame", transform);
        m_achievementDetails = Part("AchDetails", transform).gameObject;
        m_achievementDetails.SetActive(false);
        m_detailsName = Part("Name", m_achievementDetails.transform).gameObject.AddComponent<TextMeshProUGUI>();
        RectTransform scroll = Part("Scroll", m_achievementDetails.transform);
        scroll.gameObject.AddComponent<ScrollRect>();
        m_achievementDetailsListRoot = Part("ListRoot", scroll);
        m_achievementDetailsListRoot.gameObject.AddComponent<GridLayoutGroup>();
        m_detailsScrollbar = Part("Scrollbar", m_achievementDetails.transform).gameObject.AddComponent<Scrollbar>();
        AchievementDetailUnlockCondition row = Part("DetailElement", transform).gameObject.AddComponent<AchievementDetailUnlockCondition>();
        row.gameObject.SetActive(false);
        m_achievementDetailsElementPrefab = row;
        row.StatName = Part("StatName", row.transform).gameObject.AddComponent<TextMeshProUGUI>();
        row.Progress = Part("Progress", row.transform).gameObject.AddComponent<TextMeshProUGUI>();
    }

    private static RectTransform Part(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    public void UpdateList()
    {
        Achievements.m_instance.UpdateUnlocks();
        foreach (GameObject row in m_rows) Destroy(row);
        m_rows.Clear();
        foreach (AchievementList list in Achievements.m_instance.m_achievementLists)
            foreach (Achievement a in list.m_achievements)
            {
                RectTransform row = Part(a.m_name, transform.Find("AchFrame"));
                row.gameObject.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(a.m_isSecret && !a.m_unlocked ? "$inventory_achievement_secret" : a.m_name);
                m_rows.Add(row.gameObject);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenAchievementDetails(Achievement achievement, bool clickable)
    {
        if (!clickable || achievement == null) return;
        m_shownAchievement = achievement;
        m_detailsName.text = Localization.instance.Localize(achievement.m_isSecret ? "$inventory_achievement_secret" : achievement.m_name);
        m_pending.Clear();
        if (!achievement.m_isSecret) foreach (Achievement.Trigger trigger in achievement.AllTriggers()) m_pending.Enqueue(trigger);
        m_achievementDetails.SetActive(true);
    }

    public void OnCloseAchievementDetails()
    {
        m_achievementDetails.SetActive(false);
        foreach (Transform row in m_achievementDetailsListRoot) Destroy(row.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateStatRow(string statKey, float currentAmount, float totalAmount)
    {
        AchievementDetailUnlockCondition condition = Instantiate(m_achievementDetailsElementPrefab, m_achievementDetailsListRoot);
        condition.gameObject.SetActive(true);
        bool met = currentAmount >= totalAmount;
        condition.StatName.text = met ? Localization.instance.Localize(statKey) : "???";
        condition.Progress.text = met ? totalAmount + " / " + totalAmount : "? / " + totalAmount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        for (int i = 0; i < m_detailStatsPerFrame && m_pending.Count > 0; i++)
        {
            Achievement.Trigger trigger = m_pending.Dequeue();
            CreateStatRow(trigger.m_stat, Mathf.Min(Achievements.GetProgress(trigger.m_stat), trigger.m_amount), trigger.m_amount);
        }
    }
}
