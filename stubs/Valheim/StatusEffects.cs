// Stand-in for the game's kinds of status effect: SE_Stats (health, stamina and eitr up front and over time, regen,
// damage modifiers and a skill gain bonus, all shown in its tooltip), SE_Rested (the comfort order of pieces, its time by comfort) and the
// effects that hurt over time (burning, poison, smoke) or just last (wet).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetTooltipString()
    {
        var text = new StringBuilder();
        if (m_healthUpFront != 0f) text.Append("$se_health: <color=orange>").Append(m_healthUpFront).Append("</color>\n");
        if (m_healthOverTime != 0f) text.Append("$se_health: <color=orange>").Append(m_healthOverTime).Append("</color>\n");
        if (m_staminaUpFront != 0f) text.Append("$se_stamina: <color=orange>").Append(m_staminaUpFront).Append("</color>\n");
        if (m_healthRegenMultiplier != 1f) text.Append("$se_healthregen: <color=orange>").Append(Mathf.RoundToInt((m_healthRegenMultiplier - 1f) * 100f)).Append("%</color>\n");
        foreach (HitData.DamageModPair mod in m_mods) text.Append("$inventory_").Append(mod.m_type.ToString().ToLower()).Append(": ").Append(mod.m_modifier).Append('\n');
        if (m_ttl > 0f) text.Append("$se_ttl: <color=orange>").Append(Mathf.CeilToInt(m_ttl)).Append("</color>\n");
        return text.ToString();
    }

    // Health over time is handed out in equal parts over the effect's time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character != null && m_healthOverTime > 0f && m_ttl > 0f)
            m_character.m_health = Mathf.Min(m_character.m_maxHealth, m_character.m_health + m_healthOverTime * dt / m_ttl);
    }
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    // Grouped pieces first, by group, the most comfortable of a group first; then the rest by name.
    public static int PieceComfortSort(Piece x, Piece y)
    {
        if (x.m_comfortGroup != y.m_comfortGroup) return x.m_comfortGroup.CompareTo(y.m_comfortGroup);
        int comfort = y.GetComfort().CompareTo(x.GetComfort());
        return comfort != 0 ? comfort : string.CompareOrdinal(x.m_name, y.m_name);
    }
}

public class SE_Burning : StatusEffect
{
    public float m_fireDamagePerSecond = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character != null) m_character.ApplyDamage(new HitData { m_hitType = HitData.HitType.Burning, m_damage = new HitData.DamageTypes { m_fire = m_fireDamagePerSecond * dt } }, true, false);
    }
}

public class SE_Poison : StatusEffect
{
    public float m_damagePerSecond = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character != null) m_character.ApplyDamage(new HitData { m_hitType = HitData.HitType.Poisoned, m_damage = new HitData.DamageTypes { m_poison = m_damagePerSecond * dt } }, true, false);
    }
}

public class SE_Smoke : StatusEffect
{
    public float m_damagePerSecond = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character != null) m_character.ApplyDamage(new HitData { m_hitType = HitData.HitType.Smoke, m_damage = new HitData.DamageTypes { m_damage = m_damagePerSecond * dt } }, true, false);
    }
}

public class SE_Wet : StatusEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);
}
