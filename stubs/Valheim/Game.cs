// Stand-in for the game's session object: the player profile (its stats, its data per world, saved to a file), the
// player prefab, the world's regen rates, and the periodic world and character saves.
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
    public long m_playerID = 1L;
    public string m_playerName = "Player";
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
    }

    public class WorldPlayerData
    {
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
        public byte[] m_mapData;
    }

    public PlayerStats[] m_playerStats = { new PlayerStats() };
    public Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();
    public string m_filename = "player";
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public System.DateTime m_lastSaveLoad;
    public bool m_createBackupBeforeSaving;
    public byte[] m_playerData;

    public WorldPlayerData GetWorldData(long worldUID)
    {
        if (!m_worldData.TryGetValue(worldUID, out WorldPlayerData data)) m_worldData[worldUID] = data = new WorldPlayerData();
        return data;
    }

    private WorldPlayerData CurrentWorld() => GetWorldData(ZNet.GetWorldIfIsHost()?.m_uid ?? 0L);

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats[0].m_stats.TryGetValue(stat, out float value);
        m_playerStats[0].m_stats[stat] = value + amount;
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer == null) return;
        CurrentWorld().m_haveLogoutPoint = true;
        CurrentWorld().m_logoutPoint = Player.m_localPlayer.transform.position;
    }

    public void SetMapData(byte[] data) => CurrentWorld().m_mapData = data;
    public string GetPath() => System.IO.Path.Combine(FileHelpers.GetSourcePath(m_fileSource), m_filename + ".fch");

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Save()
    {
        m_lastSaveLoad = System.DateTime.Now;
        bool saved = SavePlayerToDisk();
        if (Menu.instance != null) Menu.instance.SaveFinished();
        return saved;
    }

    // The character's data, its map per world and its stats, written in order.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool SavePlayerToDisk()
    {
        // Only the player data, each world's map data and the stats go into the file; there is no
        // version, player name, player ID or logout point. The file is overwritten in place with
        // no backup, even when m_createBackupBeforeSaving is set. The game's own profile save
        // writes those fields too, adds a hash and can keep a backup first.
        var pkg = new ZPackage();
        pkg.Write(m_playerData ?? new byte[0]);
        pkg.Write(m_worldData.Count);
        foreach (KeyValuePair<long, WorldPlayerData> world in m_worldData)
        {
            pkg.Write(world.Key);
            pkg.Write(world.Value.m_mapData ?? new byte[0]);
        }
        pkg.Write(m_playerStats[0].m_stats.Count);
        foreach (KeyValuePair<PlayerStatType, float> stat in m_playerStats[0].m_stats) { pkg.Write((int)stat.Key); pkg.Write(stat.Value); }
        string path = GetPath();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        System.IO.File.WriteAllBytes(path, pkg.GetArray());
        return true;
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_staminaRegenRate = 1f;
    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile.IncrementStat(stat, amount);

    public static int m_worldLevel;
    public float m_saveTimer;
    public float m_saveInterval = 1200f;
    public bool m_shuttingDown;
    public System.DateTime m_lastCollectResources = System.DateTime.Now;

    public void Update()
    {
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer > m_saveInterval)
        {
            m_saveTimer = 0f;
            if (ZNet.instance != null) ZNet.instance.SaveWorld(false);
            SavePlayerProfile(false, false);
        }
        CollectResourcesCheckPeriodic();
    }

    // The character is recorded and written at once.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint, bool isFromRpc)
    {
        m_saveTimer = 0f;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        if (Minimap.instance != null) Minimap.instance.SaveMapData();
        if (setLogoutPoint) m_playerProfile.SaveLogoutPoint();
        m_playerProfile.Save();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CollectResourcesCheckPeriodic()
    {
        if ((System.DateTime.Now - m_lastCollectResources).TotalSeconds > 1200.0) CollectResources(false);
    }

    public void CollectResources(bool displayMessage)
    {
        if (displayMessage) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_freeingmemory");
        System.GC.Collect();
        m_lastCollectResources = System.DateTime.Now;
    }
}
