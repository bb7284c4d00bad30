// Stand-in for the game's item sources in the world, as the data they hold: what a pickable, a fish, a rock, a
// tree, a smashed or destroyed thing and a loot spawner give; what the processing stations (smelter, fermenter,
// incinerator, beehive, sap collector) turn out; the ammunition of turrets and catapults; and the grave.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}

public class PickableItem : MonoBehaviour
{
    [Serializable]
    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
    }

    public ItemDrop m_itemPrefab;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];
}

public class Fish : MonoBehaviour
{
    public GameObject m_pickupItem;
    public DropTable m_extraDrops = new DropTable();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class LootSpawner : MonoBehaviour
{
    public DropTable m_items = new DropTable();
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Incinerator : MonoBehaviour
{
    [Serializable]
    public class IncineratorConversion
    {
        public ItemDrop m_result;
    }

    public ItemDrop m_defaultResult;
    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
}

public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
}

public class SapCollector : MonoBehaviour
{
    public ItemDrop m_spawnItem;
}

public class Turret : MonoBehaviour
{
    [Serializable]
    public struct AmmoType
    {
        public ItemDrop m_ammo;
    }

    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
}

public class Catapult : MonoBehaviour
{
    public ItemDrop m_defaultAmmo;
}

public class TombStone : MonoBehaviour
{
}
