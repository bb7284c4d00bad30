// The game stand-in's crafting data: the crafting stations (workbench, cauldron), the weapons and foods they make
// with their stats, the recipes in the item database, and a station spawned where a player uses it.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameStandIn
{
    public static readonly Dictionary<string, CraftingStation> StationPrefabs = new Dictionary<string, CraftingStation>();

    private static readonly ItemDef[] s_craftedItems =
    {
        Item("KnifeFlint", "$item_knife_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 100f),
        Item("SpearFlint", "$item_spear_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 100f),
        Item("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Material, 50),
        Item("DeerMeat", "$item_deer_meat", ItemDrop.ItemData.ItemType.Material, 20),
        Item("QueensJam", "$item_queensjam", ItemDrop.ItemData.ItemType.Consumable, 10),
        Item("DeerStew", "$item_deerstew", ItemDrop.ItemData.ItemType.Consumable, 10),
    };

    private static readonly Dictionary<string, string> s_craftingWords = new Dictionary<string, string>
    {
        { "item_knife_flint", "Flint knife" }, { "item_spear_flint", "Flint spear" }, { "item_raspberries", "Raspberries" },
        { "item_deer_meat", "Deer meat" }, { "item_queensjam", "Queens jam" }, { "item_deerstew", "Deer stew" },
        { "item_helmet_leather", "Leather helmet" }, { "piece_workbench", "Workbench" }, { "piece_cauldron", "Cauldron" },
    };

    private static void AddCrafting(ObjectDB db, Transform prefabs)
    {
        foreach (ItemDef def in s_craftedItems) db.m_items.Add(MakeItemPrefab(def, prefabs));
        foreach (var word in s_craftingWords) Localization.instance.AddWord(word.Key, word.Value);
        Weapon(db, "KnifeFlint", Skills.SkillType.Knives, new HitData.DamageTypes { m_slash = 12f });
        Weapon(db, "SpearFlint", Skills.SkillType.Spears, new HitData.DamageTypes { m_pierce = 20f });
        Food(db, "QueensJam", 14f, 40f);
        Food(db, "DeerStew", 45f, 15f);

        CraftingStation workbench = Station("piece_workbench", "$piece_workbench", prefabs);
        CraftingStation cauldron = Station("piece_cauldron", "$piece_cauldron", prefabs);
        cauldron.m_canRepair = false;
        Recipe(db, workbench, "Hammer", 1, ("Wood", 3));
        Recipe(db, workbench, "Torch", 1, ("Wood", 1), ("Resin", 1));
        Recipe(db, workbench, "KnifeFlint", 1, ("Wood", 2), ("Stone", 4));
        Recipe(db, workbench, "SpearFlint", 1, ("Wood", 5), ("Stone", 10));
        Recipe(db, workbench, "ShieldWood", 1, ("Wood", 10), ("Resin", 4));
        Recipe(db, workbench, "HelmetLeather", 1, ("TrophyDeer", 2));
        Recipe(db, workbench, "HelmetBronze", 1, ("Stone", 5), ("Resin", 2));
        Recipe(db, workbench, "ArmorBronzeChest", 1, ("Stone", 10), ("Resin", 5));
        Recipe(db, workbench, "ArrowWood", 20, ("Wood", 8));
        Recipe(db, cauldron, "DeerStew", 1, ("DeerMeat", 1), ("Raspberry", 2));
        Recipe(db, cauldron, "QueensJam", 1, ("Raspberry", 8));
    }

    private static ItemDrop.ItemData.SharedData Shared(ObjectDB db, string prefab) => db.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

    private static void Weapon(ObjectDB db, string prefab, Skills.SkillType skill, HitData.DamageTypes damages)
    {
        ItemDrop.ItemData.SharedData shared = Shared(db, prefab);
        shared.m_skillType = skill;
        shared.m_damages = damages;
    }

    private static void Food(ObjectDB db, string prefab, float health, float stamina)
    {
        ItemDrop.ItemData.SharedData shared = Shared(db, prefab);
        shared.m_food = health;
        shared.m_foodStamina = stamina;
        shared.m_foodBurnTime = 1200f;
    }

    private static CraftingStation Station(string prefab, string token, Transform prefabs)
    {
        var go = new GameObject(prefab);
        go.transform.SetParent(prefabs, false);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = token;
        return StationPrefabs[prefab] = station;
    }

    private static void Recipe(ObjectDB db, CraftingStation station, string item, int amount, params (string Item, int Amount)[] resources)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = db.GetItemPrefab(item).GetComponent<ItemDrop>();
        recipe.m_amount = amount;
        recipe.m_craftingStation = station;
        recipe.m_resources = System.Array.ConvertAll(resources, r => new Piece.Requirement { m_resItem = db.GetItemPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount });
        db.m_recipes.Add(recipe);
    }

    // A station of the prefab put up where the player stands.
    public static CraftingStation SpawnCraftingStation(string prefab)
    {
        CraftingStation station = Object.Instantiate(StationPrefabs[prefab]);
        if (Player.m_localPlayer != null) station.transform.position = Player.m_localPlayer.transform.position;
        return station;
    }
}
