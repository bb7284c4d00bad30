// Stand-in for the game's characters: Character (health, status effects, damage modifiers), Humanoid (inventory,
// equipping and unequipping by item type, the visible equipment and the worn items' status effects) and Player (the
// local player, its id and what it hovers, Use and the hotbar keys, using and eating items, the queue of timed equip
// actions, its figures, and its save and load, auto pickup, resting by a fire). Hovering is set by whoever plays the
// game, as the game's aim would.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public ZNetView m_nview;
    public Animator m_animator;
    public SEMan m_seman = new SEMan();
    public float m_health = 25f;
    public float m_maxHealth = 25f;
    public bool m_inAttack;
    public bool m_inDodge;
    public bool m_swimming;
    public bool m_onGround = true;
    public HitData.DamageModifiers m_damageModifiers;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman.m_character = this;
        m_collider = GetComponentInChildren<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public virtual bool IsPlayer() => false;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;
    public SEMan GetSEMan() => m_seman;
    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => weakspot != null ? weakspot.m_damageModifiers : m_damageModifiers;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true) { }

    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    public int m_level = 1;
    public Collider m_collider;
    public bool m_crouching;

    public static List<Character> GetAllCharacters() => s_characters;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_health / m_maxHealth : 0f;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;

    // The hit's damage comes off the health; the number shows over the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        float damage = hit.GetTotalDamage();
        m_health = Mathf.Max(0f, m_health - damage);
        if (showDamageText && DamageText.instance != null)
            DamageText.instance.ShowText(mod, GetTopPoint(), damage, IsPlayer());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
    public bool IsCrouching() => m_crouching;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public VisEquipment m_visEquipment;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    public Inventory GetInventory() => m_inventory;

    // A drop is taken into the inventory (and its object destroyed) when there is room for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        // autoequip and autoPickupDelay are ignored in this stub; the game uses them to equip a
        // picked-up item and to make a freshly dropped item wait before it can be auto-picked up.
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.AddItem(item)) return false;
        Destroy(go);
        ShowPickupMessage(item, item.m_stack);
        return true;
    }

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Replace(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Replace(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Replace(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Replace(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Replace(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Replace(ref m_trinketItem, item); break;
            case ItemDrop.ItemData.ItemType.Ammo: Replace(ref m_ammoItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield: Replace(ref m_leftItem, item); break;
            // Bows also land in the right hand here, while the game holds a bow in the left hand.
            // A shield put on here also leaves a two-handed weapon in the right hand, which the
            // game unequips.
            default:
                if (item.IsTwoHanded() && m_leftItem != null) UnequipItem(m_leftItem, false);
                Replace(ref m_rightItem, item);
                break;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    private void Replace(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) UnequipItem(slot, false);
        slot = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
            UnequipItem(item, false);
    }

    public void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        // Only the helmet, chest, legs and shoulder items reach the visible equipment here. The
        // game also shows the hand items and the utility item, and sets hair and beard.
        visEq.SetHelmetItem(PrefabHash(m_helmetItem));
        visEq.SetChestItem(PrefabHash(m_chestItem));
        visEq.SetLegItem(PrefabHash(m_legItem));
        visEq.SetShoulderItem(PrefabHash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0, m_shoulderItem != null ? m_shoulderItem.m_quality : 0);
    }

    private static int PrefabHash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentStatusEffects()
    {
        // Armor set bonuses are not counted here. The game also adds an item's set status effect
        // once enough pieces of that set are worn.
        var wanted = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && item.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!wanted.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in wanted)
            if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects = wanted;
    }

    /// <summary>
    /// Nothing plays here, while the game creates the character's equip effects.
    /// </summary>
    public void TriggerEquipEffect(ItemDrop.ItemData item) { }

    // Items outside the grid, or sharing a cell with another, are dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        var taken = new HashSet<Vector2i>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            Vector2i p = item.m_gridPos;
            bool inGrid = p.x >= 0 && p.y >= 0 && p.x < m_inventory.GetWidth() && p.y < m_inventory.GetHeight();
            if (!inGrid || !taken.Add(p)) DropItem(m_inventory, item, item.m_stack);
        }
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        // The items only leave the inventory here; nothing is spawned in the world, as the game's
        // drop does.
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (amount >= item.m_stack) UnequipItem(item, false);
        return inventory.RemoveItem(item, amount);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public long m_playerID = 1;
    public string m_playerName = "Player";
    public GameObject m_hovering;
    public bool m_isLoading;
    public bool m_teleporting;
    public bool m_spawned;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<string, string> m_uniqueKeys = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Skills m_skills = new Skills();
    public List<Food> m_foods = new List<Food>();
    public float m_stamina = 50f;
    public float m_maxStamina = 50f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_eiterRegen = 5f;
    public float m_maxCarryWeight = 300f;
    public int m_comfortLevel;
    public string m_guardianPower = "";
    public int m_guardianPowerHash;
    public float m_guardianPowerCooldown;
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public static string[] s_equipmentModifierTooltips = { "$item_movement_modifier" };

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_duration;
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true) => MessageHud.instance?.ShowMessage(type, msg, amount, icon, log);
    public static bool m_enableAutoPickup = true;
    public float m_autoPickupRange = 2f;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public CraftingStation m_currentStation;
    public bool m_noPlacementCost;
    public bool m_inShelter;
    public Character m_hoveringCreature;
    public Ship m_controlledShip;
    public ItemDrop.ItemData m_weaponLoaded;
    public PieceTable m_buildPieces;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool InShelter() => m_inShelter;
    public Character GetHoverCreature() => m_hoveringCreature;
    public Ship GetControlledShip() => m_controlledShip;
    public List<string> GetTrophies() => new List<string>(m_trophies);
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        // discover is ignored here, and a station's level is not checked. With discover the game
        // only asks that the resources are known, not held.
        if (m_noPlacementCost) return true;
        if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name)) return false;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (m_noPlacementCost) return;
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;

    public bool InPlaceMode() => m_buildPieces != null;

    // The piece is built at the place and its resources are used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        // doAttack is ignored and no placement check is made. The game also refuses blocked or
        // unsupported spots and plays the build swing.
        var placed = new Recipe { m_resources = piece.m_resources };
        if (!HaveRequirements(placed, false, 1)) return false;
        ConsumeResources(piece.m_resources, 1);
        Instantiate(piece.gameObject, pos, rot);
        Game.instance?.IncrementPlayerStat(PlayerStatType.Builds, 1f);
        return true;
    }

    // Drops marked for auto-pickup within reach are taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        // dt is unused and everything marked in range is taken at once. The game pulls drops
        // toward the player and takes them only when close and within carry weight.
        if (!m_enableAutoPickup) return;
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            if (!drop.m_autoPickup) continue;
            Pickup(drop.gameObject);
        }
    }

    // Sheltered in a fire's heat the player is Resting; once Resting has lasted its time Rested comes, the longer the
    // more comfort, and is kept fresh while resting goes on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        if (!InShelter() || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat) == null)
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectResting);
            return;
        }
        StatusEffect resting = m_seman.GetStatusEffect(SEMan.s_statusEffectResting);
        if (resting == null)
        {
            resting = m_seman.AddStatusEffect(ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectResting));
            resting.m_time = 0f;
        }
        resting.m_time += dt;
        if (resting.m_time < resting.m_ttl) return;
        var rested = (SE_Rested)m_seman.AddStatusEffect(ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested));
        rested.m_time = 0f;
        rested.m_ttl = rested.m_baseTTL + rested.m_TTLPerComfortLevel * Mathf.Max(0, m_comfortLevel - 1);
    }

    // The local player's physics step: drops in reach are picked up and the surroundings' effects updated.
    private void FixedUpdate()
    {
        if (this != m_localPlayer) return;
        AutoPickup(Time.fixedDeltaTime);
        UpdateEnvStatusEffects(Time.fixedDeltaTime);
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsTeleporting() => m_teleporting;
    public bool ShowTeleportAnimation() => m_teleporting;
    public bool TakeInput() => !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus());
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeys.TryGetValue(key, out value);
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public int GetComfortLevel() => m_comfortLevel;
    public List<Food> GetFoods() => m_foods;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public float GetEquipmentEitrRegenModifier() => Worn().Sum(i => i.m_shared.m_eitrRegenModifier);
    public float GetEquipmentModifierPlusSE(int index) => index == 0 ? Worn().Sum(i => i.m_shared.m_movementModifier) : 0f;

    private IEnumerable<ItemDrop.ItemData> Worn() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.GetArmor());

    // An item used outside the inventory window is offered to the hovered object first, when it takes items.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui = false)
    {
        inventory = inventory ?? m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        Interactable hovered = !fromInventoryGui && m_hovering != null ? m_hovering.GetComponentInParent<Interactable>() : null;
        if (hovered != null && hovered.UseItem(this, item)) return;
        if (item.IsEquipable()) ToggleEquipped(item);
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && EatFood(item)) inventory.RemoveItem(item, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        // Any number of different foods can be eaten here. The game allows three at a time and
        // lets the same food be eaten again once it is running low.
        if (m_foods.Exists(f => f.m_name == item.m_shared.m_name)) return false;
        m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        return true;
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_actionQueue.Exists(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null || IsEquipActionQueued(item)) return;
        m_actionQueue.Add(new MinorActionData
        {
            m_type = IsItemEquiped(item) ? MinorActionData.ActionType.Unequip : MinorActionData.ActionType.Equip,
            m_item = item,
            m_duration = item.m_shared.m_equipDuration
        });
    }

    // Only the head of the queue runs; when its time is up the equip, unequip or reload happens.
    private void Update()
    {
        UpdateInteract();
        UpdateHotbar();
        UpdateWeaponLoading();
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += Time.deltaTime;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Unequip) UnequipItem(action.m_item);
        else SetWeaponLoaded(action.m_item);
    }

    // A weapon that needs reloading is reloaded once it is in hand; put away, it is no longer loaded.
    public void UpdateWeaponLoading()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (m_weaponLoaded != null && m_weaponLoaded != weapon) SetWeaponLoaded(null);
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon
            || m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.m_shared.m_attack.m_reloadTime });
    }

    // Use pressed uses the hovered object, the alternative use while AltPlace is held; held down, it is used again
    // as a hold every fifth of a second.
    public void UpdateInteract()
    {
        if (m_hovering == null || !TakeInput()) return;
        bool alt = ZInput.GetButton("AltPlace");
        if (ZInput.GetButtonDown("Use")) Interact(m_hovering, false, alt);
        else if (ZInput.GetButton("Use") && Time.time - m_lastHoverInteractTime > 0.2f) Interact(m_hovering, true, alt);
    }

    // Hotbar key n uses the item in cell n of the inventory's first row.
    public void UpdateHotbar()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        for (int i = 0; i < 8; i++)
            if (ZInput.GetButtonDown("Hotbar" + (i + 1))) UseItem(null, m_inventory.GetItemAt(i, 0), false);
    }

    public float m_lastHoverInteractTime;

    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipDeathDropItems() => UnequipAllItems();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => m_spawned = true;

    public void Save(ZPackage pkg)
    {
        // Only the inventory and custom data are written. The game's player save also holds a
        // version, foods, skills, known recipes and more, so the two formats differ.
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    // The inventory as saved; worn items are put on again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        UnequipAllItems();
        m_inventory.Load(pkg);
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped) EquipItem(item, false);
        m_isLoading = false;
    }
}
