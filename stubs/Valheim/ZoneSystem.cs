// Stand-in for the game's zone system: the world's global keys.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's GlobalKeys enum holds many more keys.
/// </summary>
public enum GlobalKeys { NoCraftCost, NoBuildCost, TeleportAll, PlayerDamage, EnemyDamage, NoMonsterDropProtection }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}
