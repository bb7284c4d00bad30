// Stand-in for the game's ItemDrop: an item prefab's component holding its ItemData, with the item's shared data,
// durability and quality rules and its save/load to a ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => x + "," + y;
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private void Awake()
    {
        // Only sets the drop prefab and registers the instance here, whereas the game's ItemDrop
        // also loads its item data from the object's ZDO when it wakes.
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(gameObject.name.Replace("(Clone)", ""));
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public static void SaveToZDO(ItemData item, ZDO zdo) => SaveToZDO(item, zdo, -1);
    public static void SaveToZDO(ItemData item, ZDO zdo, int index)
    {
        string p = index < 0 ? "" : index + "_";
        zdo.Set(p + "durability", item.m_durability);
        zdo.Set(p + "stack", item.m_stack);
        zdo.Set(p + "quality", item.m_quality);
        zdo.Set(p + "variant", item.m_variant);
        zdo.Set(p + "crafterID", item.m_crafterID);
        zdo.Set(p + "crafterName", item.m_crafterName ?? "");
        zdo.Set(p + "worldLevel", item.m_worldLevel);
        zdo.Set(p + "dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set(p + "data_" + i, pair.Key);
            zdo.Set(p + "data__" + i++, pair.Value);
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo) => LoadFromZDO(item, zdo, -1);
    public static void LoadFromZDO(ItemData item, ZDO zdo, int index)
    {
        string p = index < 0 ? "" : index + "_";
        item.m_durability = zdo.GetFloat(p + "durability", item.m_durability);
        item.m_stack = zdo.GetInt(p + "stack", item.m_stack);
        item.m_quality = zdo.GetInt(p + "quality", item.m_quality);
        item.m_variant = zdo.GetInt(p + "variant", item.m_variant);
        item.m_crafterID = zdo.GetLong(p + "crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString(p + "crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt(p + "worldLevel", item.m_worldLevel);
        int count = zdo.GetInt(p + "dataCount");
        item.m_customData.Clear();
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString(p + "data_" + i)] = zdo.GetString(p + "data__" + i);
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max == 0f ? 1f : Mathf.Clamp01(m_durability / max);
        }
        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Bow || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs
                || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }
        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower * (1f + skillFactor);
        public float GetDeflectionForce() => m_shared.m_deflectionForce;
        public override string ToString() => m_shared.m_name + " x" + m_stack;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, true);

        // The description, then the numbers at the given quality.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1, bool showCrafter = true)
        {
            // Gives only the description, crafter, stack, weight, quality, durability, armor and
            // damage lines, while the game's tooltip has many more, such as food values.
            var text = new System.Text.StringBuilder(item.m_shared.m_description);
            text.Append("\n");
            if (showCrafter && !crafting && !string.IsNullOrEmpty(item.m_crafterName)) text.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            if (item.m_shared.m_maxStackSize > 1) text.Append("\n$item_stack: <color=orange>").Append(stackOverride >= 0 ? stackOverride : item.m_stack).Append("</color>");
            text.Append("\n$item_weight: <color=orange>").Append(item.m_shared.m_weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append("</color>");
            if (item.m_shared.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            if (item.m_shared.m_useDurability) text.Append("\n$item_durability: <color=orange>").Append(Mathf.CeilToInt(item.GetMaxDurability(qualityLevel))).Append("</color>");
            if (item.GetArmor(qualityLevel) > 0f) text.Append("\n$item_armor: <color=orange>").Append(item.GetArmor(qualityLevel)).Append("</color>");
            text.Append(item.m_shared.m_damages.GetTooltipString(item.m_shared.m_skillType));
            return text.ToString();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_weight = 1f;
            public float m_armor;
            public float m_armorPerLevel;
            public string m_ammoType = "";
            public bool m_teleportable = true;
            public int m_value;
            public int m_variants;
            public float m_equipDuration = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_setStatusEffect;
            public int m_setSize;
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public float m_blockPower;
            public float m_deflectionForce;
            public float m_timedBlockBonus = 1f;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public Attack m_attack = new Attack();
        }
    }
}
