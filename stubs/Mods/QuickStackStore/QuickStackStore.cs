// Stand-in for the QuickStackStore mod: its plug-in under its guid; its quick stack (the player's items onto the same
// items in a chest) and restock (the player's stacks topped up from a chest), which leave alone the cells that its
// CompatibilitySupport names as another mod's slots (it knows none here: part 003 teaches it its own by patching);
// and its favourite borders, drawn on the player's inventory grid after the game draws it.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "QuickStackStore", "1.4.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
        public static readonly HashSet<ItemDrop.ItemData> Favorites = new HashSet<ItemDrop.ItemData>();
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.Patch(AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)), postfix: new HarmonyMethod(typeof(QuickStackStorePlugin), nameof(DrawBorders)));
        }

        private void OnDestroy() => _harmony.UnpatchSelf();

        private static void DrawBorders(InventoryGrid __instance, Player player)
        {
            if (player != null && __instance.m_inventory == player.GetInventory())
                BorderRenderer.UpdateGui(player, __instance.m_inventory, __instance.m_elements);
        }

        public static void QuickStack(Player player, Container container)
        {
            Inventory bag = player.GetInventory(), chest = container.GetInventory();
            foreach (ItemDrop.ItemData item in bag.GetAllItems().ToList())
            {
                if (Favorites.Contains(item) || CompatibilitySupport.IsEquipOrQuickSlot(bag.GetWidth(), bag.GetHeight(), item.m_gridPos)
                    || chest.CountItems(item.m_shared.m_name) == 0 || !chest.CanAddItem(item)) continue;
                bag.RemoveItem(item);
                chest.AddItem(item);
            }
        }

        public static void Restock(Player player, Container container)
        {
            Inventory bag = player.GetInventory(), chest = container.GetInventory();
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (CompatibilitySupport.IsEquipSlot(bag.GetWidth(), bag.GetHeight(), item.m_gridPos)) continue;
                int wanted = Mathf.Min(item.m_shared.m_maxStackSize - item.m_stack, chest.CountItems(item.m_shared.m_name));
                if (wanted <= 0) continue;
                chest.RemoveItem(item.m_shared.m_name, wanted);
                item.m_stack += wanted;
            }
            bag.Changed();
        }
    }

    public static class CompatibilitySupport
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsEquipOrQuickSlot(int inventoryWidth, int inventoryHeight, Vector2i itemPos) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsEquipSlot(int inventoryWidth, int inventoryHeight, Vector2i itemPos) => false;
    }

    public static class BorderRenderer
    {
        public const string BorderName = "QuickStackStore_Border";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateGui(Player player, Inventory inventory, List<InventoryElement> elements)
        {
            foreach (InventoryElement element in elements)
                element.transform.Find(BorderName)?.gameObject.SetActive(false);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                InventoryElement element = elements[item.m_gridPos.y * inventory.GetWidth() + item.m_gridPos.x];
                if (!QuickStackStorePlugin.Favorites.Contains(item)) continue;
                Transform border = element.transform.Find(BorderName);
                if (border == null)
                {
                    border = new GameObject(BorderName, typeof(RectTransform), typeof(Image)).transform;
                    border.SetParent(element.transform, false);
                }
                border.gameObject.SetActive(true);
            }
        }
    }
}
