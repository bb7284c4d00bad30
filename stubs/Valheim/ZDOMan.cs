// Stand-in for the game's ZDO manager: the id of this game session, which owns the ZDOs it creates, every ZDO by id
// and the ones picked for a save by chunk, written with their saved values.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static long s_sessionID = 1L;

    public static long GetSessionID() => s_sessionID;

    public class SaveData
    {
        public Dictionary<Vector2i, List<ZDO>> m_objectsByChunk = new Dictionary<Vector2i, List<ZDO>>();
    }

    private static ZDOMan s_instance;
    public static ZDOMan instance => s_instance ?? (s_instance = new ZDOMan());
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public SaveData m_saveData;

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // A world save takes the persistent ZDOs, listed by the zone they stand in.
    public void PrepareSave()
    {
        m_saveData = new SaveData();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent) continue;
            var zone = new Vector2i(Mathf.FloorToInt(zdo.m_position.x / 64f), Mathf.FloorToInt(zdo.m_position.z / 64f));
            if (!m_saveData.m_objectsByChunk.TryGetValue(zone, out List<ZDO> list)) m_saveData.m_objectsByChunk[zone] = list = new List<ZDO>();
            list.Add(zdo);
        }
    }

    // On the world save's thread: each picked ZDO with its values as ZDOExtraData's save copies hold them.
    public void SaveZDOs(ZPackage pkg)
    {
        foreach (List<ZDO> list in m_saveData.m_objectsByChunk.Values)
            foreach (ZDO zdo in list)
            {
                ZDOID id = zdo.m_uid;
                pkg.Write(id.UserID);
                pkg.Write((long)id.ID);
                pkg.Write(zdo.m_prefab);
                pkg.Write(zdo.m_position);
                Values(pkg, ZDOExtraData.s_saveFloats, id, pkg.Write);
                Values(pkg, ZDOExtraData.s_saveVec3s, id, pkg.Write);
                Values(pkg, ZDOExtraData.s_saveQuats, id, q => { pkg.Write(q.x); pkg.Write(q.y); pkg.Write(q.z); pkg.Write(q.w); });
                Values(pkg, ZDOExtraData.s_saveInts, id, pkg.Write);
                Values(pkg, ZDOExtraData.s_saveLongs, id, pkg.Write);
                Values(pkg, ZDOExtraData.s_saveStrings, id, pkg.Write);
                Values(pkg, ZDOExtraData.s_saveByteArrays, id, pkg.Write);
                bool connected = ZDOExtraData.s_saveConnections.TryGetValue(id, out ZDOConnectionHashData connection);
                pkg.Write(connected ? (int)connection.m_type : 0);
                pkg.Write(connected ? connection.m_hash : 0);
            }
    }

    private static void Values<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, System.Action<T> write)
    {
        if (!table.TryGetValue(id, out BinarySearchDictionary<int, T> values)) { pkg.Write(0); return; }
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> pair in values) { pkg.Write(pair.Key); write(pair.Value); }
    }
}
