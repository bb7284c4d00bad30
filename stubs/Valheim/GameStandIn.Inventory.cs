// The game stand-in's inventory data: the Resting and Rested status effects and a crossbow (a weapon that needs
// reloading) in the item database.
using UnityEngine;

public static partial class GameStandIn
{
    private static void AddInventory(ObjectDB db, Transform prefabs)
    {
        db.m_StatusEffects.Add(Effect<SE_Stats>("Resting", "$se_resting_name", 20f));
        db.m_StatusEffects.Add(Effect<SE_Rested>("Rested", "$se_rested_name", 0f));
        GameObject crossbow = MakeItemPrefab(Item("CrossbowArbalest", "$item_crossbow_arbalest", ItemDrop.ItemData.ItemType.Bow, 1, 4, 200f), prefabs);
        crossbow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_requiresReload = true;
        db.m_items.Add(crossbow);
        Localization.instance.AddWord("item_crossbow_arbalest", "Arbalest");
    }

    private static T Effect<T>(string name, string token, float ttl) where T : StatusEffect
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = token;
        effect.m_ttl = ttl;
        return effect;
    }
}
