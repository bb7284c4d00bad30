// The game stand-in's start: builds what the game's scenes hold (the GUI canvas with the HUD and the inventory
// window, the item database, the network scene with the world clock, the world's creatures and where they spawn, the
// local player, their bodies with colliders of their size) and the pieces a player meets, and runs frames.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class GameStandIn
{
    public static GameObject Root;
    public static RectTransform Gui;

    public static void Start()
    {
        ZInput.Initialize();
        Root = new GameObject("_GameMain");
        var gui = new GameObject("GUI", typeof(RectTransform));
        Gui = (RectTransform)gui.transform;
        Gui.sizeDelta = new Vector2(Screen.width, Screen.height);
        Gui.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        gui.AddComponent<Canvas>();
        gui.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem)).transform.SetParent(Root.transform, false);
        new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.transform.SetParent(Root.transform, false);

        var db = new GameObject("_ObjectDB");
        db.transform.SetParent(Root.transform, false);
        ObjectDB objectDB = db.AddComponent<ObjectDB>();
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        prefabs.transform.SetParent(Root.transform, false);
        foreach (ItemDef def in s_items) objectDB.m_items.Add(MakeItemPrefab(def, prefabs.transform));
        foreach (var word in s_words) Localization.instance.AddWord(word.Key, word.Value);
        AddInventory(objectDB, prefabs.transform);
        AddCrafting(objectDB, prefabs.transform);
        new GameObject("_ZoneSystem", typeof(ZoneSystem)).transform.SetParent(Root.transform, false);
        Game game = new GameObject("_Game", typeof(Game)).GetComponent<Game>();
        game.transform.SetParent(Root.transform, false);
        game.m_playerPrefab = new GameObject("Player", typeof(ZNetView));
        game.m_playerPrefab.transform.SetParent(prefabs.transform, false);
        Body(game.m_playerPrefab);
        game.m_playerPrefab.AddComponent<Player>();

        Panel<Hud>("Hud");
        Panel<InventoryGui>("Inventory_screen");
        Panel<MessageHud>("MessageHud");
        Panel<Minimap>("Minimap").transform.SetParent(Hud.instance.m_rootObject.transform, false);
        Panel<Menu>("Menu");
        Panel<StoreGui>("Store_Screen");
        Panel<TextInput>("TextInput");
        Panel<Console>("Console");
        Panel<UnifiedPopup>("UnifiedPopup");
        Panel<TextViewer>("TextViewer");
        Panel<EnemyHud>("EnemyHud");
        Panel<DamageText>("DamageText");
        Panel<TextsDialog>("Texts").gameObject.SetActive(false);
        Panel<SkillsDialog>("Skills").gameObject.SetActive(false);
        var net = new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(EnvMan), typeof(SteamManager));
        net.transform.SetParent(Root.transform, false);
        foreach (GameObject item in objectDB.m_items) ZNetScene.instance.AddPrefab(item);
        AddHud(objectDB, prefabs.transform);
        AddWindows(objectDB, prefabs.transform);
        GameObject deer = Creature("Deer", "$enemy_deer", prefabs.transform);
        deer.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = objectDB.GetItemPrefab("TrophyDeer"), m_chance = 0.5f });
        ZNetScene.instance.AddPrefab(deer);
        ZoneSystem.instance.gameObject.AddComponent<SpawnSystemList>().m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = deer, m_biome = Heightmap.Biome.Meadows });
        new WorldGenerator(ZNet.instance.m_world);
        new GameObject("GameCamera").AddComponent<GameCamera>().transform.SetParent(Root.transform, false);

        Player.m_localPlayer = SpawnPlayer("Player", 1L);
    }

    public static void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step();
    }

    private static T Panel<T>(string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(Gui, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return go.AddComponent<T>();
    }

    public static Player SpawnPlayer(string name, long playerID)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        Body(go);
        Player player = go.AddComponent<Player>();
        player.m_playerID = playerID;
        player.m_playerName = name;
        go.SetActive(true);
        return player;
    }

    private static GameObject Creature(string prefab, string name, Transform parent)
    {
        var go = new GameObject(prefab, typeof(ZNetView));
        go.transform.SetParent(parent, false);
        go.AddComponent<Rigidbody>();
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.6f, 0f);
        body.size = new Vector3(0.8f, 1.2f, 1.4f);
        go.AddComponent<Character>().m_name = name;
        return go;
    }

    // A creature of the network scene's prefabs, standing at a point.
    public static Character SpawnCreature(string prefab, Vector3 position)
    {
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        return go.GetComponent<Character>();
    }

    // What a character's body carries: its visible equipment, the model's animator and its physics.
    private static void Body(GameObject go)
    {
        go.AddComponent<VisEquipment>();
        go.AddComponent<Rigidbody>();
        BoxCollider body = go.AddComponent<BoxCollider>();
        // The game's characters stand in a capsule collider. Here the body is a box 0.6 wide and
        // 1.8 tall, with its centre raised 0.9, so that its base sits at the object's origin.
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
    }

    public static ItemDrop.ItemData CreateItem(string prefabName, int stack = 1, int quality = 1)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    public static Container SpawnChest(string name = "$piece_chest_wood", int width = 5, int height = 2)
    {
        var go = new GameObject("piece_chest_wood");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        Container container = go.AddComponent<Container>();
        container.m_name = name;
        container.m_width = width;
        container.m_height = height;
        go.SetActive(true);
        return container;
    }

    public static Vagon SpawnCart()
    {
        var go = new GameObject("Cart");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        Vagon vagon = go.AddComponent<Vagon>();
        vagon.m_name = "$tool_cart";
        var box = new GameObject("Container");
        box.transform.SetParent(go.transform, false);
        vagon.m_container = box.AddComponent<Container>();
        vagon.m_container.m_name = "$piece_chest_wood";
        vagon.m_container.m_width = 6;
        vagon.m_container.m_height = 3;
        go.SetActive(true);
        return vagon;
    }

    public static ArmorStand SpawnArmorStand()
    {
        var go = new GameObject("ArmorStand");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        ArmorStand stand = go.AddComponent<ArmorStand>();
        Slot(stand, VisSlot.HandRight, ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Torch, ItemDrop.ItemData.ItemType.Tool);
        Slot(stand, VisSlot.HandLeft, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Torch);
        Slot(stand, VisSlot.BackRight, ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Bow);
        Slot(stand, VisSlot.BackLeft, ItemDrop.ItemData.ItemType.Shield);
        Slot(stand, VisSlot.Helmet, ItemDrop.ItemData.ItemType.Helmet);
        Slot(stand, VisSlot.Chest, ItemDrop.ItemData.ItemType.Chest);
        Slot(stand, VisSlot.Legs, ItemDrop.ItemData.ItemType.Legs);
        Slot(stand, VisSlot.Shoulder, ItemDrop.ItemData.ItemType.Shoulder);
        Slot(stand, VisSlot.Utility, ItemDrop.ItemData.ItemType.Utility);
        stand.m_changePoseSwitch = SwitchOn(stand, "pose");
        go.SetActive(true);
        return stand;
    }

    private static void Slot(ArmorStand stand, VisSlot vis, params ItemDrop.ItemData.ItemType[] types)
    {
        stand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = vis, m_supportedTypes = new List<ItemDrop.ItemData.ItemType>(types), m_switch = SwitchOn(stand, vis.ToString()) });
    }

    private static Switch SwitchOn(Component piece, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(piece.transform, false);
        return go.AddComponent<Switch>();
    }

    // Puts an item on a stand's slot as attaching it does, without taking it from anyone.
    public static void SetVisualItem(this ArmorStand stand, int index, ItemDrop.ItemData item)
    {
        ZDO zdo = stand.m_nview.GetZDO();
        int hash = item.m_dropPrefab.name.GetStableHashCode();
        zdo.Set(ArmorStand.s_itemKeyHashes[index], hash);
        ItemDrop.SaveToZDO(item, zdo, index);
        stand.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, hash, item.m_variant);
    }

    public static ItemStand SpawnItemStand()
    {
        var go = new GameObject("itemstand");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_itemstand";
        ItemStand stand = go.AddComponent<ItemStand>();
        var attach = new GameObject("attach");
        attach.transform.SetParent(go.transform, false);
        stand.m_attachPoints.Add(attach.transform);
        stand.m_supportedTypes.AddRange(new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Trophy });
        go.SetActive(true);
        return stand;
    }

    public static PrivateArea SpawnWard(Vector3 position, long owner)
    {
        var go = new GameObject("guard_stone");
        go.transform.position = position;
        PrivateArea ward = go.AddComponent<PrivateArea>();
        ward.m_owner = owner;
        return ward;
    }

    private struct ItemDef
    {
        public string Prefab, Token;
        public ItemDrop.ItemData.ItemType Type;
        public int Stack, Quality;
        public float Durability, Armor;
    }

    private static ItemDef Item(string prefab, string token, ItemDrop.ItemData.ItemType type, int stack = 1, int quality = 1, float durability = 0f, float armor = 0f)
        => new ItemDef { Prefab = prefab, Token = token, Type = type, Stack = stack, Quality = quality, Durability = durability, Armor = armor };

    private static readonly ItemDef[] s_items =
    {
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50),
        Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50),
        Item("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50),
        Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100),
        Item("ArrowFlint", "$item_arrow_flint", ItemDrop.ItemData.ItemType.Ammo, 100),
        Item("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, 1, 4, 100f),
        Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 200f),
        Item("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 100f),
        Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 1, 100f),
        Item("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 1, 4, 200f),
        Item("AtgeirBronze", "$item_atgeir_bronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 4, 175f),
        Item("HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet, 1, 4, 200f, 8f),
        Item("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest, 1, 4, 200f, 8f),
        Item("ArmorBronzeLegs", "$item_legs_bronze", ItemDrop.ItemData.ItemType.Legs, 1, 4, 200f, 8f),
        Item("CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, 1, 4, 200f, 1f),
        Item("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.Utility),
        Item("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 1, 4, 200f, 2f),
        Item("TrinketBronzeHealth", "$item_trinket_bronzehealth", ItemDrop.ItemData.ItemType.Trinket),
        Item("Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch, 1, 1, 20f),
        Item("CookedMeat", "$item_boar_meat_cooked", ItemDrop.ItemData.ItemType.Consumable, 20),
        Item("RawMeat", "$item_boar_meat", ItemDrop.ItemData.ItemType.Material, 20),
        Item("Coal", "$item_coal", ItemDrop.ItemData.ItemType.Material, 50),
        Item("GoldRing", "$item_gold_ring", ItemDrop.ItemData.ItemType.Misc, 1, 1, 0f, 3f),
        Item("Ruby", "$item_ruby", ItemDrop.ItemData.ItemType.Material, 20),
        Item("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 20),
    };

    private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>
    {
        { "item_wood", "Wood" }, { "item_stone", "Stone" }, { "item_resin", "Resin" }, { "item_arrow_wood", "Wood arrow" },
        { "item_arrow_flint", "Flint arrow" }, { "item_bow", "Crude bow" }, { "item_sword_iron", "Iron sword" },
        { "item_axe_stone", "Stone axe" }, { "item_hammer", "Hammer" }, { "item_shield_wood", "Wood shield" },
        { "item_atgeir_bronze", "Bronze atgeir" }, { "item_helmet_bronze", "Bronze helmet" }, { "item_chest_bronze", "Bronze plate cuirass" },
        { "item_legs_bronze", "Bronze plate leggings" }, { "item_cape_deerhide", "Deer hide cape" }, { "item_beltstrength", "Megingjord" },
        { "item_gold_ring", "Gold ring" }, { "item_ruby", "Ruby" }, { "item_torch", "Torch" }, { "item_boar_meat_cooked", "Cooked boar meat" }, { "item_boar_meat", "Boar meat" }, { "item_coal", "Coal" }, { "item_trophy_deer", "Deer trophy" },
        { "piece_chest_wood", "Chest" }, { "tool_cart", "Cart" }, { "piece_armorstand", "Armor stand" },
        { "piece_container_open", "Open" }, { "KEY_Use", "E" }, { "msg_newday", "Day $1" }, { "enemy_deer", "Deer" },
    };

    private static GameObject MakeItemPrefab(ItemDef def, Transform parent)
    {
        var go = new GameObject(def.Prefab);
        go.transform.SetParent(parent, false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = def.Token;
        shared.m_itemType = def.Type;
        shared.m_maxStackSize = def.Stack;
        shared.m_maxQuality = def.Quality;
        shared.m_useDurability = def.Durability > 0f;
        shared.m_maxDurability = def.Durability;
        shared.m_armor = def.Armor;
        // Every bow-type item takes arrows here, including the crossbow added in AddInventory. In
        // the game, the crossbow shoots bolts.
        if (def.Type == ItemDrop.ItemData.ItemType.Ammo || def.Type == ItemDrop.ItemData.ItemType.Bow) shared.m_ammoType = "$ammo_arrows";
        var texture = new Texture2D(1, 1);
        // Item icons are blank 1x1 sprites named after the prefab, not the game's drawn icons.
        shared.m_icons = new[] { Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
        shared.m_icons[0].name = def.Prefab;
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_durability = def.Durability;
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        // The model is an empty mesh with only bounds of 0.2 by 0.4 by 0.2 and no vertices, unlike
        // the game's item meshes.
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = def.Prefab, bounds = new Bounds(Vector3.zero, new Vector3(0.2f, 0.4f, 0.2f)) };
        model.AddComponent<MeshRenderer>();
        if (drop.m_itemData.IsEquipable()) new GameObject("attach").transform.SetParent(go.transform, false);
        return go;
    }
}
