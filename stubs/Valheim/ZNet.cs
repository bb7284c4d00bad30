// Stand-in for the game's network session: ZNet (the world clock and the world save on its own thread), ZNetScene
// (the prefabs by name), ZDOExtraData (the save copies of ZDO values and the connections between ZDOs) and
// ZRoutedRpc (routed calls, handled locally).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world = new World();
    public Thread m_saveThread;
    public double m_netTime = 2040.0;
    public bool m_publicReferencePosition;
    public bool m_hardSaveBlocked;
    public int m_worldSaves;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void Update() => m_netTime += Time.deltaTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public bool IsSaving() => m_saveThread != null;
    public bool HardSaveBlock() => m_hardSaveBlocked;
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    /// <summary>
    /// Any live ZNet counts as the host in this stub. The game's ZNet gives its world only on the
    /// server and null otherwise.
    /// </summary>
    public static World GetWorldIfIsHost() => instance != null ? instance.m_world : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (m_saveThread != null) return;
        ZDOMan.instance.PrepareSave();
        ZDOExtraData.PrepareSave();
        Thread thread = m_saveThread = new Thread(SaveWorldThread);
        thread.Start();
        if (sync) thread.Join();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorldThread()
    {
        var pkg = new ZPackage();
        ZDOMan.instance.SaveZDOs(pkg);
        m_world.m_savedData = pkg.GetArray();
        m_world.m_savedZDOs = ZDOExtraData.s_saveInts.Count + ZDOExtraData.s_saveStrings.Count;
        m_worldSaves++;
        m_saveThread = null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    /// <summary>
    /// Every point is ready in this stub, whereas the game's ZNetScene answers false until the
    /// zones around the point are loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
}

public class ZDOConnectionHashData
{
    public ZDOExtraData.ConnectionType m_type;
    public int m_hash;

    public ZDOConnectionHashData(ZDOExtraData.ConnectionType type, int hash) { m_type = type; m_hash = hash; }
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, (ConnectionType type, ZDOID target)> s_connections = new Dictionary<ZDOID, (ConnectionType, ZDOID)>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_connectionsHashData = new Dictionary<ZDOID, ZDOConnectionHashData>();

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>();

    public static void Set<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, T value)
    {
        if (!table.TryGetValue(id, out BinarySearchDictionary<int, T> values)) table[id] = values = new BinarySearchDictionary<int, T>();
        values[hash] = value;
    }

    public static void SetConnection(ZDOID id, ConnectionType type, ZDOID target) => s_connections[id] = (type, target);

    public static ZDOID GetConnectionZDOID(ZDOID id, ConnectionType type) =>
        s_connections.TryGetValue(id, out var connection) && connection.type == type ? connection.target : ZDOID.None;

    public static void RegenerateConnectionHashData()
    {
        s_connectionsHashData.Clear();
        foreach (var kv in s_connections)
            s_connectionsHashData[kv.Key] = new ZDOConnectionHashData(kv.Value.type, kv.Value.target.GetHashCode());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PrepareSave()
    {
        RegenerateConnectionHashData();
        s_saveFloats = Copy(s_floats);
        s_saveVec3s = Copy(s_vec3);
        s_saveQuats = Copy(s_quats);
        s_saveInts = Copy(s_ints);
        s_saveLongs = Copy(s_longs);
        s_saveStrings = Copy(s_strings);
        s_saveByteArrays = Copy(s_byteArrays);
        s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>(s_connectionsHashData);
    }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> all)
    {
        var copy = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(all.Count);
        foreach (var kv in all) copy[kv.Key] = (BinarySearchDictionary<int, T>)kv.Value.Clone();
        return copy;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    private static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance ?? (s_instance = new ZRoutedRpc());
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        // The sender handed to the handler is the local player's ID, or 0 without one. In the game
        // it is the sending peer's ID.
        args[0] = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        // Every ZPackage argument is rewound to position 0 so the handler reads it from the start.
        // This is needed because here the caller's own package is passed in, where the game hands
        // the handler a package received over the network.
        foreach (object arg in args) if (arg is ZPackage pkg) pkg.SetPos(0);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
}
