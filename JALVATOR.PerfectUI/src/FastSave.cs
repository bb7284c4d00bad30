/*
 * Two save steps are replaced by Harmony prefixes: the world save's preparation of ZDO extra data,
 * and the packing of the minimap's save data. Each prefix returns false to skip the game's method
 * once it has produced the result itself. It returns true, so the game's own code runs, when its
 * config switch is off, when the plugin with NetSyncGuid is loaded, or when it throws. For the
 * map, MapSnapshot.Take first copies the map's state, Build then lays it out in the save format,
 * and Wrap writes 8 before the compressed payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    internal static class FastSave
    {
        /// <summary>
        /// When a plugin with this GUID is loaded, both prefixes step aside and the game's code
        /// runs. This is checked again on every save.
        /// </summary>
        private const string NetSyncGuid = "jalvator.netsync";
        /// <summary>
        /// These flags only keep the warning to one log line per kind. Later saves still try the
        /// fast path first.
        /// </summary>
        private static bool _worldFailed;
        private static bool _mapFailed;

        private static bool NetSyncLoaded()
        {
            return Chainloader.PluginInfos.ContainsKey(NetSyncGuid);
        }

        // The world save's PrepareSave, redone over only the ZDOs that are being saved
        // (m_saveData.m_objectsByChunk) instead of every ZDO in ZDOMan.m_objectsByID.
        // Each extra-data table is copied for those ZDOs only; the connection data is
        // regenerated and copied whole, as the game does.
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave))]
        private static class WorldSave
        {
            private static bool Prefix()
            {
                // A missing ZDOMan or missing save data falls through to the game's PrepareSave
                // rather than failing here.
                if (!ModConfig.FastWorldSave.Value || ZDOMan.instance?.m_saveData?.m_objectsByChunk == null || NetSyncLoaded())
                {
                    return true;
                }
                try
                {
                    var count = 0;
                    // The first pass only counts the ZDOs being saved, so that the share check
                    // below runs before any list is built.
                    foreach (var (_, list) in ZDOMan.instance.m_saveData.m_objectsByChunk)
                    {
                        count += list.Count;
                    }
                    // When a large share of all ZDOs is saved anyway, the game's own pass is used.
                    if (count * 3 > ZDOMan.instance.m_objectsByID.Count)
                    {
                        // For example, with 1000 ZDOs in m_objectsByID, saving 400 gives 1200 >
                        // 1000 and the game's pass runs. Saving 300 gives 900 and the subset path
                        // runs.
                        return true;
                    }
                    // The list is sized from the count above, so it is filled without growing.
                    var zdos = new List<ZDO>(count);
                    foreach (var (_, list) in ZDOMan.instance.m_saveData.m_objectsByChunk)
                    {
                        zdos.AddRange(list);
                    }
                    // The connection hash data is regenerated before it is copied, so the saved
                    // copy reflects the current connections.
                    ZDOExtraData.RegenerateConnectionHashData();
                    ZDOExtraData.s_saveFloats = Subset(ZDOExtraData.s_floats, zdos);
                    ZDOExtraData.s_saveVec3s = Subset(ZDOExtraData.s_vec3, zdos);
                    ZDOExtraData.s_saveQuats = Subset(ZDOExtraData.s_quats, zdos);
                    ZDOExtraData.s_saveInts = Subset(ZDOExtraData.s_ints, zdos);
                    ZDOExtraData.s_saveLongs = Subset(ZDOExtraData.s_longs, zdos);
                    ZDOExtraData.s_saveStrings = Subset(ZDOExtraData.s_strings, zdos);
                    ZDOExtraData.s_saveByteArrays = Subset(ZDOExtraData.s_byteArrays, zdos);
                    // The connection table is copied as a new dictionary of every entry, not
                    // narrowed to the saved ZDOs.
                    ZDOExtraData.s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>(ZDOExtraData.s_connectionsHashData);
                    // Every s_save table is now set, so the game's PrepareSave is skipped.
                    return false;
                }
                catch (Exception e)
                {
                    if (!_worldFailed)
                    {
                        PerfectUIPlugin.Log.LogWarning("Fast world save failed, using the game's: " + e);
                    }
                    _worldFailed = true;
                    return true;
                }
            }

            private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Subset<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> all, List<ZDO> zdos)
            {
                // Capacity is at most the smaller of the two counts, since a ZDO enters the subset
                // only if it has an entry in this table.
                var subset = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(Math.Min(all.Count, zdos.Count));
                for (var i = 0; i < zdos.Count; i++)
                {
                    var uid = zdos[i].m_uid;
                    // A ZDO with no entry in this table is left out. A uid listed twice is cloned
                    // only once.
                    if (all.TryGetValue(uid, out var dict) && !subset.ContainsKey(uid))
                    {
                        // Each table is cloned rather than shared with the live data.
                        subset[uid] = (BinarySearchDictionary<int, T>)dict.Clone();
                    }
                }
                return subset;
            }
        }

        internal static ZPackage MapData(Minimap map)
        {
            return MapSnapshot.Take(map).Build();
        }

        internal static byte[] Wrap(ZPackage data)
        {
            var pkg = new ZPackage();
            // The size of the uncompressed data is read before compressing, so the log line can
            // show both sizes.
            pkg.Write(8);
            var raw = data.Size();
            pkg.WriteCompressed(data);
            ZLog.Log($"Minimap: compressed mapData {raw} => {pkg.Size()} bytes");
            return pkg.GetArray();
        }

        // The map data is packed from a snapshot straight into the game's save format,
        // writing the explored flags in bulk instead of one by one.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetMapData))]
        private static class MapSave
        {
            private static bool Prefix(Minimap __instance, ref byte[] __result)
            {
                // When the switch is off or the other plugin is loaded, the game's GetMapData
                // builds the bytes instead.
                if (!ModConfig.FastMapSave.Value || NetSyncLoaded())
                {
                    return true;
                }
                try
                {
                    __result = Write(__instance);
                    // __result already holds the wrapped bytes, so returning false skips the
                    // game's GetMapData.
                    return false;
                }
                catch (Exception e)
                {
                    if (!_mapFailed)
                    {
                        PerfectUIPlugin.Log.LogWarning("Fast map save failed, using the game's: " + e);
                    }
                    _mapFailed = true;
                    return true;
                }
            }

            private static byte[] Write(Minimap map)
            {
                return Wrap(MapData(map));
            }
        }

        internal sealed class MapSnapshot
        {
            private int _textureSize;
            private int _count;
            private byte[] _explored;
            private byte[] _others;
            private bool[] _othersLoose;
            private byte[] _tail;

            // The snapshot holds a copy of everything Build reads.
            internal static MapSnapshot Take(Minimap map)
            {
                // The explored flags are packed eight to a byte, lowest bit first. For example, n
                // = 10 needs (10 + 7) / 8 = 2 bytes.
                var n = map.m_explored.Length;
                var s = new MapSnapshot { _textureSize = map.m_textureSize, _count = n };
                s._explored = new byte[(n + 7) / 8];
                map.m_explored.CopyTo(s._explored, 0);
                if (map.m_exploredOthers.Length == n)
                {
                    s._others = new byte[(n + 7) / 8];
                    map.m_exploredOthers.CopyTo(s._others, 0);
                }
                else
                {
                    // When the lengths differ, the flags are copied one by one.
                    s._othersLoose = new bool[n];
                    for (var i = 0; i < n; i++)
                    {
                        s._othersLoose[i] = map.m_exploredOthers[i];
                    }
                }
                var tail = new ZPackage();
                // The count of pins with m_save set is written first, then those pins' fields in
                // the same order. Pins without m_save are left out of both.
                tail.Write(map.m_pins.Count(pin => pin.m_save));
                foreach (var pin in map.m_pins)
                {
                    if (!pin.m_save)
                    {
                        continue;
                    }
                    tail.Write(pin.m_name);
                    tail.Write(pin.m_pos);
                    tail.Write((int)pin.m_type);
                    tail.Write(pin.m_checked);
                    tail.Write(pin.m_ownerID);
                    tail.Write(pin.m_author.ToString());
                }
                // The last field in the tail is the flag for whether the reference position is
                // public.
                tail.Write(ZNet.instance.IsReferencePositionPublic());
                // The tail is kept as finished bytes, so Build only has to append it.
                s._tail = tail.GetArray();
                return s;
            }

            internal ZPackage Build()
            {
                var pkg = new ZPackage();
                // The capacity covers 4 bytes for the texture size, one byte per flag for each of
                // the two flag arrays, and the tail. For example, 100 flags and a 20-byte tail
                // give 224.
                pkg.m_stream.Capacity = 4 + 2 * _count + _tail.Length;
                pkg.Write(_textureSize);
                // One buffer of _count bytes is filled and written for each flag array in turn.
                var bytes = new byte[_count];
                // Each flag is written as one byte: the packed flags are expanded into one
                // reused buffer and written in one go.
                Expand(_explored, bytes, _count);
                pkg.m_writer.Write(bytes, 0, _count);
                if (_others != null)
                {
                    Expand(_others, bytes, _count);
                }
                else
                {
                    // Buffer.BlockCopy copies each bool as one byte, giving the same
                    // one-byte-per-flag layout that Expand produces.
                    Buffer.BlockCopy(_othersLoose, 0, bytes, 0, _count);
                }
                pkg.m_writer.Write(bytes, 0, _count);
                // The tail's bytes are appended as they are, with no length written before them.
                pkg.m_writer.Write(_tail);
                return pkg;
            }

            // Unpacks the bits of each byte, lowest bit first, into one byte per flag.
            private static void Expand(byte[] packed, byte[] bytes, int count)
            {
                // The loop handles whole bytes of eight flags, and the loop after it reads the
                // leftover bits. For example, with count = 10, full = 1 fills bytes 0 to 7, then i
                // = 8 and 9 read bits 0 and 1 of packed[1].
                var full = count >> 3;
                var p = 0;
                var o = 0;
                while (p < full)
                {
                    var b = packed[p];
                    bytes[o] = (byte)(b & 0x01);
                    bytes[o + 1] = (byte)((b >> 1) & 0x01);
                    bytes[o + 2] = (byte)((b >> 2) & 0x01);
                    bytes[o + 3] = (byte)((b >> 3) & 0x01);
                    bytes[o + 4] = (byte)((b >> 4) & 0x01);
                    bytes[o + 5] = (byte)((b >> 5) & 0x01);
                    bytes[o + 6] = (byte)((b >> 6) & 0x01);
                    bytes[o + 7] = (byte)((b >> 7) & 0x01);
                    p++;
                    o += 8;
                }
                for (var i = full << 3; i < count; i++)
                {
                    bytes[i] = (byte)((packed[i >> 3] >> (i & 7)) & 1);
                }
            }
        }
    }
}
