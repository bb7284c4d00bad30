// Stand-in for the game's cooking station: raw items go into slots (through its add-food switch or a used item), cook
// over a lit fire and turn into their cooked item, then burn if left; slots and fuel live in its ZDO, and adding or
// emptying a slot goes through its RPCs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "$piece_cookingstation";
    public Switch m_addFoodSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots;
    public bool m_requireFire = true;
    public bool m_fireLit = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public bool m_canOvercookItems = true;
    public bool m_canGiveBonusYield;
    public Skills.SkillType m_skill = Skills.SkillType.Cooking;
    public PlayerStatType m_cookStat = PlayerStatType.CookedItems;
    public PlayerStatType m_burntStat = PlayerStatType.BurntItems;
    public PlayerStatType m_bonusStat = PlayerStatType.CookBonus;
    public ZNetView m_nview;
    public float m_updateTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_slots == null)
        {
            m_slots = new Transform[2];
            for (int i = 0; i < m_slots.Length; i++) m_slots[i] = Part("slot" + i).transform;
        }
        if (m_addFoodSwitch == null) m_addFoodSwitch = Part("add_food").AddComponent<Switch>();
        m_addFoodSwitch.m_hoverText = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cook";
        m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private GameObject Part(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go;
    }

    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 1f) return;
        m_updateTimer -= 1f;
        UpdateCooking();
    }

    // Every second over a lit fire each slot cooks a second more: a raw item turns into its cooked item when its time is
    // up, and a cooked one burns when left as long again (if the station burns food).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !IsFireLit()) return;
        if (m_useFuel)
        {
            if (GetFuel() <= 0f) return;
            SetFuel(GetFuel() - 1f / m_secPerFuel);
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cooked, out Status status, out bool cheated);
            if (string.IsNullOrEmpty(item) || status == Status.Burnt) continue;
            ItemConversion conversion = GetItemConversion(item);
            cooked += 1f;
            if (conversion == null) continue;
            if (status == Status.NotDone && cooked > conversion.m_cookTime)
            {
                SetSlot(i, conversion.m_to.gameObject.name, cooked, Status.Done, cheated, 0L);
                RPC_SetSlotVisual(0L, i, conversion.m_to.gameObject.name);
            }
            else if (status == Status.Done && m_canOvercookItems && m_overCookedItem != null && cooked > conversion.m_cookTime * 2f)
            {
                SetSlot(i, m_overCookedItem.gameObject.name, cooked, Status.Burnt, cheated, 0L);
                RPC_SetSlotVisual(0L, i, m_overCookedItem.gameObject.name);
            }
            else SetSlot(i, item, cooked, status, cheated, 0L);
        }
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot + "_time", 0f);
        status = (Status)zdo.GetInt("slot" + slot + "_status", 0);
        cheated = zdo.GetBool("slot" + slot + "_cheated", false);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated, long cook)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot + "_time", cookedTime);
        zdo.Set("slot" + slot + "_status", (int)status);
        zdo.Set("slot" + slot + "_cheated", cheated);
        zdo.Set("slot" + slot + "_cook", cook);
    }

    /// <summary>
    /// A lit fire is only the m_fireLit flag here, unlike the game's station, which needs a burning
    /// fire under it before it cooks.
    /// </summary>
    public bool IsFireLit() => !m_requireFire || m_fireLit;
    public float GetFuel() => m_nview.GetZDO().GetFloat("fuel", 0f);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set("fuel", Mathf.Clamp(fuel, 0f, m_maxFuel));

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            if (string.IsNullOrEmpty(item)) return i;
        }
        return -1;
    }

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName || c.m_to != null && c.m_to.gameObject.name == itemName);

    public bool IsItemAllowed(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null && m_conversion.Exists(c => c.m_from != null && c.m_from.gameObject.name == item.m_dropPrefab.name);

    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useFuel && m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            if (GetFuel() > m_maxFuel - 1) return false;
            user.GetInventory().RemoveOneItem(item);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        if (!IsItemAllowed(item)) return false;
        if (!IsFireLit())
        {
            user.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        if (GetFreeSlot() < 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? user.GetInventory().GetAllItems().Find(IsItemAllowed);
        if (item != null) return OnUseItem(user, item);
        user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
        return false;
    }

    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone, cheated, sender);
        RPC_SetSlotVisual(sender, slot, itemName);
    }

    public void RPC_AddFuel(long sender) => SetFuel(GetFuel() + 1f);

    public void RPC_SetSlotVisual(long sender, int slot, string itemName)
    {
        Transform at = m_slots[slot];
        for (int i = at.childCount - 1; i >= 0; i--) Destroy(at.GetChild(i).gameObject);
        // An empty object named after the item is placed in the slot, unlike the game's station,
        // which shows the item's own model there.
        if (!string.IsNullOrEmpty(itemName)) new GameObject(itemName).transform.SetParent(at, false);
    }

    // Takes the first cooked or burnt item out to the user.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (string.IsNullOrEmpty(item) || status == Status.NotDone) continue;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            ItemDrop.ItemData taken = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            taken.m_dropPrefab = prefab;
            if (!user.GetInventory().AddItem(taken)) ItemDrop.DropItem(taken, 1, transform.position + Vector3.up, Quaternion.identity);
            // Taking food out only counts a stat here and gives no skill or bonus yield, unlike
            // the game, where it raises the Cooking skill.
            Game.instance?.IncrementPlayerStat(status == Status.Burnt ? m_burntStat : m_cookStat, 1f);
            SetSlot(i, "", 0f, Status.NotDone, false, 0L);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => OnUseItem(user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cooking_take");

    public string GetHoverName() => m_name;
}
