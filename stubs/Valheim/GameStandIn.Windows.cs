// The game stand-in's data for the inventory's windows: the trophies and the creatures that drop them (a boss among
// them), the achievements, the words for skills, biomes, trophies and effects, and the lit materials the game's own
// panels wear.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameStandIn
{
    private static readonly ItemDef[] s_trophies =
    {
        Item("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 20),
        Item("TrophyEikthyr", "$item_trophy_eikthyr", ItemDrop.ItemData.ItemType.Trophy, 20),
        Item("TrophyGreydwarf", "$item_trophy_greydwarf", ItemDrop.ItemData.ItemType.Trophy, 20),
    };

    private static readonly Dictionary<string, string> s_windowWords = new Dictionary<string, string>
    {
        { "skill_swords", "Swords" }, { "skill_run", "Run" }, { "skill_run_description", "Run faster, tire slower." },
        { "biome_meadows", "Meadows" }, { "biome_blackforest", "Black Forest" },
        { "enemy_boar", "Boar" }, { "enemy_greydwarf", "Greydwarf" }, { "enemy_eikthyr", "Eikthyr" },
        { "item_trophy_boar", "Boar trophy" }, { "item_trophy_eikthyr", "Eikthyr trophy" }, { "item_trophy_greydwarf", "Greydwarf trophy" },
        { "item_trophy_deer_lore", "The deer's antlers, shed in the meadows." },
        { "menu_close", "Close" }, { "menu_yes", "Yes" }, { "menu_no", "No" },
        { "inventory_activeeffects", "Active effects" }, { "se_rested", "Rested" }, { "se_wet", "Wet" },
        { "inventory_achievement_secret", "Secret" }, { "inventory_achievement_secret_description", "Keep playing to find out." },
        { "achievement_hunter", "Meadow hunter" }, { "achievement_hunter_desc", "Hunt the meadows' game." },
        { "achievement_troll", "Troll slayer" }, { "achievement_troll_desc", "Slay a troll." },
    };

    private static void AddWindows(ObjectDB db, Transform prefabs)
    {
        foreach (ItemDef def in s_trophies) ZNetScene.instance.AddPrefab(Add(db, MakeItemPrefab(def, prefabs)));
        foreach (var word in s_windowWords) Localization.instance.AddWord(word.Key, word.Value);
        Dropper(db, prefabs, "Boar", "$enemy_boar", "TrophyBoar", 0.15f, false);
        Dropper(db, prefabs, "Greydwarf", "$enemy_greydwarf", "TrophyGreydwarf", 0.05f, false);
        Dropper(db, prefabs, "Eikthyr", "$enemy_eikthyr", "TrophyEikthyr", 1f, true);
        var hunter = new Achievement { m_name = "$achievement_hunter", m_description = "$achievement_hunter_desc", m_iconLocked = Icon("01_hunter"), m_icon = Icon("hunter") };
        hunter.m_enemyStatsTriggers.Add(new Achievement.Trigger { m_stat = "$enemy_deer", m_amount = 2f });
        hunter.m_enemyStatsTriggers.Add(new Achievement.Trigger { m_stat = "$enemy_boar", m_amount = 3f });
        var troll = new Achievement { m_name = "$achievement_troll", m_description = "$achievement_troll_desc", m_isSecret = true, m_iconLocked = Icon("02_troll"), m_icon = Icon("troll") };
        troll.m_enemyStatsTriggers.Add(new Achievement.Trigger { m_stat = "$enemy_troll", m_amount = 1f });
        Achievements.m_instance.m_achievementLists.Add(new AchievementList { m_achievements = { troll, hunter } });
        Shader lit = Shader.Find("Custom/LitGui");
        InventoryGui.instance.m_player.Find("Bkg").GetComponent<Image>().material = new Material(lit) { name = "litpanel" };
        InventoryGui.instance.m_tabCraft.GetComponent<Image>().material = new Material(lit) { name = "lithud" };
    }

    private static GameObject Add(ObjectDB db, GameObject item)
    {
        db.m_items.Add(item);
        return item;
    }

    private static void Dropper(ObjectDB db, Transform prefabs, string prefab, string name, string trophy, float chance, bool boss)
    {
        GameObject go = Creature(prefab, name, prefabs);
        go.GetComponent<Character>().m_boss = boss;
        go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = db.GetItemPrefab(trophy), m_chance = chance });
        ZNetScene.instance.AddPrefab(go);
    }

    private static Sprite Icon(string name)
    {
        // Achievement icons here are blank 1x1 sprites that differ only by name, where the game's
        // icons are drawn art.
        Sprite sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        sprite.name = name;
        return sprite;
    }
}
