// Stand-in for the game's hit data: a hit's damage amounts by type (with their tooltip lines) and kind of hit, and how
// a body takes each type.
using System.Text;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum DamageType { Damage, Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, Lava }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        /// <summary>
        /// The skillType argument is ignored, and each line shows the single rounded amount. The
        /// game uses the local player's skill in that type to show a damage range, and it also
        /// lists chop and pickaxe damage, which this stub leaves out.
        /// </summary>
        public string GetTooltipString(Skills.SkillType skillType = Skills.SkillType.None)
        {
            var sb = new StringBuilder();
            Line(sb, "$inventory_damage", m_damage);
            Line(sb, "$inventory_blunt", m_blunt);
            Line(sb, "$inventory_slash", m_slash);
            Line(sb, "$inventory_pierce", m_pierce);
            Line(sb, "$inventory_fire", m_fire);
            Line(sb, "$inventory_frost", m_frost);
            Line(sb, "$inventory_lightning", m_lightning);
            Line(sb, "$inventory_poison", m_poison);
            Line(sb, "$inventory_spirit", m_spirit);
            return sb.ToString();
        }

        private static void Line(StringBuilder sb, string key, float value)
        {
            if (value != 0f) sb.Append('\n').Append(key).Append(": <color=orange>").Append(Mathf.RoundToInt(value)).Append("</color>");
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }
}

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}
