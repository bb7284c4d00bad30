// Stand-in for the Local Craft From Storage Prime mod: its plug-in under its guid and its "Store Nearby" deposit, which
// moves each of the player's eligible items onto the chests nearby that already hold that item. Part 003 patches the
// deposit's eligibility check, found by reflection.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    [BepInPlugin("LuminairPrime.valheim.localcraftfromstorageprime", "Local Craft From Storage Prime", "1.0.0")]
    public class LocalCraftFromStoragePrime : BaseUnityPlugin
    {
    }

    public class DepositOperation
    {
        public const float Range = 20f;
        private readonly Player _player;

        public DepositOperation(Player player) => _player = player;

        public int Run()
        {
            Inventory bag = _player.GetInventory();
            List<Container> nearby = Object.FindObjectsOfType<Container>()
                .Where(c => Vector3.Distance(c.transform.position, _player.transform.position) <= Range).ToList();
            int moved = 0;
            foreach (ItemDrop.ItemData item in bag.GetAllItems().ToList())
            {
                if (!Eligible(item)) continue;
                Container chest = nearby.FirstOrDefault(c => c.GetInventory().CountItems(item.m_shared.m_name) > 0 && c.GetInventory().CanAddItem(item));
                if (chest == null) continue;
                bag.RemoveItem(item);
                chest.GetInventory().AddItem(item);
                moved++;
            }
            return moved;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Eligible(ItemDrop.ItemData item) => !item.m_equipped && item.m_gridPos.y > 0;
    }
}
