// Stand-in for the game's networking layer: ZDOs keep their values in ZDOExtraData's dictionaries keyed by the game's
// stable string hash and count a data revision; a ZNetView owns one ZDO and can claim it for this session; RPCs call
// their handler locally, sent by this session.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The game computes this hash by another formula, so hashes made here do not equal those the
    /// game stores or sends for the same name.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId = 1;
    public ZDOID m_uid = new ZDOID(1, s_nextId++);
    public uint DataRevision;
    public Vector3 m_position;
    public int m_prefab;
    public bool Persistent = true;

    // The values live in ZDOExtraData's table for their type, under this ZDO's id.
    private void SetValue<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, int hash, T value)
    {
        if (table.TryGetValue(m_uid, out BinarySearchDictionary<int, T> values) && values.TryGetValue(hash, out T old) && Equals(old, value)) return;
        ZDOExtraData.Set(table, m_uid, hash, value);
        DataRevision++;
    }
    private T GetValue<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, int hash, T defaultValue) =>
        table.TryGetValue(m_uid, out BinarySearchDictionary<int, T> values) && values.TryGetValue(hash, out T v) ? v : defaultValue;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => SetValue(ZDOExtraData.s_ints, hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => SetValue(ZDOExtraData.s_floats, hash, value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => SetValue(ZDOExtraData.s_longs, hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => SetValue(ZDOExtraData.s_strings, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, Vector3 value) => SetValue(ZDOExtraData.s_vec3, name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => SetValue(ZDOExtraData.s_byteArrays, name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => SetValue(ZDOExtraData.s_byteArrays, hash, value);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => GetValue(ZDOExtraData.s_ints, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => GetValue(ZDOExtraData.s_floats, hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => GetValue(ZDOExtraData.s_longs, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => GetValue(ZDOExtraData.s_strings, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => GetValue(ZDOExtraData.s_byteArrays, hash, defaultValue);
    public long m_owner = ZDOMan.GetSessionID();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public ZDO() => ZDOMan.instance.m_objectsByID[m_uid] = this;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => ZDOExtraData.GetConnectionZDOID(m_uid, type);
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => ZDOExtraData.SetConnection(m_uid, type, target);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public ZDO m_zdo;
    public bool m_persistent = true;
    public static bool m_forceDisableInit;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // A view woken while m_forceDisableInit is set gets no ZDO: it is a copy that is not part of the world.
    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        m_zdo.m_prefab = gameObject.name.Replace("(Clone)", "").GetStableHashCode();
        m_zdo.m_position = transform.position;
        m_zdo.Persistent = m_persistent;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(0L, method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
}
