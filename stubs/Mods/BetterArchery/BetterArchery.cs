// Stand-in for the Better Archery mod: its plug-in under its guid with the quiver members that part 003 reads and
// writes by reflection, and its quiver: an item whose custom slot is "quiver", put on and taken off in that slot of
// its own. The quiver counts only while its "Enable Quiver" setting is on (off by default).
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "2.0.0")]
    public class BetterArchery : BaseUnityPlugin
    {
        public const string QuiverPrefab = "BetterArchery_Quiver";

        public static int eaqsPresent;
        public static int QuiverRowIndex = 2;
        public static ConfigEntry<bool> ConfigQuiverEnabled;
        public static ConfigEntry<bool> QuiverHudEnabled;

        private Harmony _harmony;

        private void Awake()
        {
            ConfigQuiverEnabled = Config.Bind("Quiver", "Enable Quiver", false, "Arrows are carried in a quiver worn in a slot of its own.");
            QuiverHudEnabled = Config.Bind("Quiver", "Quiver HUD", true, "Shows the worn quiver's arrows on the HUD.");
            if (ObjectDB.instance.GetItemPrefab(QuiverPrefab) == null) ObjectDB.instance.m_items.Add(MakeQuiver());
            Common.CustomSlotCreator.SlotByPrefab[QuiverPrefab] = "quiver";
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)), prefix: new HarmonyMethod(typeof(BetterArchery), nameof(EquipInSlot)));
            _harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.IsItemEquiped)), postfix: new HarmonyMethod(typeof(BetterArchery), nameof(WornInSlot)));
        }

        private void OnDestroy() => _harmony.UnpatchSelf();

        public static bool IsQuiverEquipped()
        {
            Player player = Player.m_localPlayer;
            return ConfigQuiverEnabled.Value && player != null
                && player.GetInventory().GetAllItems().Exists(item => item.m_equipped && IsQuiver(item));
        }

        private static bool IsQuiver(ItemDrop.ItemData item) => Common.CustomSlotCreator.GetCustomSlotName(item) == "quiver";

        private static bool EquipInSlot(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || !IsQuiver(item)) return true;
            foreach (ItemDrop.ItemData worn in __instance.GetInventory().GetAllItems())
                if (IsQuiver(worn)) worn.m_equipped = false;
            item.m_equipped = __result = __instance.GetInventory().ContainsItem(item);
            return false;
        }

        private static void WornInSlot(ItemDrop.ItemData item, ref bool __result)
        {
            if (item != null && IsQuiver(item)) __result = item.m_equipped;
        }

        private static GameObject MakeQuiver()
        {
            var go = new GameObject(QuiverPrefab);
            go.SetActive(false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared.m_name = "$item_quiver";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
            return go;
        }
    }
}

namespace Common
{
    public static class CustomSlotCreator
    {
        internal static readonly Dictionary<string, string> SlotByPrefab = new Dictionary<string, string>();

        public static string GetCustomSlotName(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && SlotByPrefab.TryGetValue(item.m_dropPrefab.name, out string slot) ? slot : null;
    }
}
