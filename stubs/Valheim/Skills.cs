// Stand-in for the game's skills: the skill types with their descriptions, and a character's learnt skills, each
// with its level and the progress to the next, raised by use.
using System.Collections.Generic;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride, All = 999 }

    public class SkillDef
    {
        public SkillType m_skill;
        public UnityEngine.Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    // A learnt skill: its level and the progress towards the next one.
    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;
        public float GetNextLevelRequirement() => UnityEngine.Mathf.Pow(UnityEngine.Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : UnityEngine.Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level += 1f;
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>
    /// The game's skill definitions come from a list set on the player prefab, while this stub
    /// builds one per enum value except None and All, each with a blank 1x1 icon and a derived
    /// description key.
    /// </summary>
    public Skills()
    {
        foreach (SkillType type in System.Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None && type != SkillType.All) m_skills.Add(new SkillDef { m_skill = type, m_description = "$skill_" + type.ToString().ToLower() + "_description", m_icon = Icon(type.ToString()) });
    }

    public static UnityEngine.Sprite Icon(string name)
    {
        UnityEngine.Sprite icon = UnityEngine.Sprite.Create(new UnityEngine.Texture2D(1, 1), new UnityEngine.Rect(0f, 0f, 1f, 1f), UnityEngine.Vector2.zero);
        icon.name = name;
        return icon;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
            m_skillData[skillType] = skill = new Skill(m_skills.Find(def => def.m_skill == skillType) ?? new SkillDef { m_skill = skillType });
        return skill;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && Player.m_localPlayer != null && Player.m_localPlayer.GetSkills() == this)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLower() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    public float GetSkillLevel(SkillType skill) => m_skillData.TryGetValue(skill, out Skill data) ? data.m_level : 0f;
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;
}
