// Stand-in for the game's player statistics keys.
public enum PlayerStatType
{
    /// <summary>
    /// Holds only part of the game's stat keys, so their numeric values need not match the game's.
    /// </summary>
    Deaths, PlayerSpawn, Jumps, ItemsPickedUp, Crafts, Builds, EnemyKills, PortalsUsed, DistanceTraveled,
    CookedItems, BurntItems, CookBonus, LeviathanSink, BossKillSolo, BossKillMultiplayer,
    DeathByUndefined, DeathByPlayerHit, DeathByAshlandsLava, DeathByTreeTier1,
    BuildClusterFloor, BuildClusterWall, BuildClusterRoof, BuildClusterFurniture, BuildClusterLighting,
    BuildClusterStorage, BuildClusterBuilding, BuildClusterArchitecture, BuildClusterDecor, FishCaughtTier1, ItemStandUses
}
