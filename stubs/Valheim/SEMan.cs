// Stand-in for the game's status effects: a StatusEffect asset with its name, duration and regen factors, and a
// character's SEMan holding the effects it has.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;

    public int NameHash() => name.GetStableHashCode();
    public Sprite m_icon;
    public Character m_character;

    public virtual string GetTooltipString() => Localization.instance.Localize(m_name);
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(se => se.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        StatusEffect have = m_statusEffects.Find(se => se.NameHash() == statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        // Unlike the game, which stores a clone of the asset, this stub stores and changes the
        // passed asset itself, so adding one asset to two managers leaves both sharing a single
        // instance.
        statusEffect.m_character = m_character;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) regenMultiplier *= se.m_healthRegenMultiplier; }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect se in m_statusEffects) staminaMultiplier *= se.m_staminaRegenMultiplier; }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (StatusEffect se in m_statusEffects) eitrMultiplier *= se.m_eitrRegenMultiplier; }
}
