// Stand-in for the game's ZDO manager: the id of this game session, which owns the ZDOs it creates, every ZDO by id
// and the ones picked for a save by chunk.
using System.Collections.Generic;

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
}
