using HarmonyLib;
using System;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// Writes the recorded bytes from a copy of the profile, which a worker serialises and compresses while
    /// the rest of the profile is in play again.
    /// </summary>
    internal static class BackgroundSave
    {
        /// <summary>
        /// MemberwiseClone copies fields by reference. Every collection the worker writes or Merge
        /// compares is therefore replaced with its own copy afterwards.
        /// </summary>
        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo StatsField = AccessTools.Field(typeof(PlayerProfile), "m_playerStats");
        private static readonly FieldInfo WorldsField = AccessTools.Field(typeof(PlayerProfile), "m_worldData");

        /// <summary>
        /// -1 means Steam callbacks are not being skipped right now.
        /// </summary>
        private static float _steamSkippedSince = -1f;

        /// <summary>
        /// Volatile because the worker thread, the world save thread and the cloud check read it as
        /// well as the main thread.
        /// </summary>
        private static volatile Thread _thread;

        private static Job _job;

        /// <summary>
        /// Once set, this stays set for the session, and every patch here hands back to the game's
        /// own saving.
        /// </summary>
        private static bool _failed;

        // The garbage collector collecting on a timer during a save is easy to see.

        private static bool _gcHeld;

        private static bool _gcDraining;

        private static float _gcSince;

        private static float _gcDrainSince;

        private static long _gcStartBytes;

        private static int _gcDrainCount;

        private static volatile Thread _check;

        private static volatile bool _cloudLow;

        /// <summary>
        /// Real is the live profile and Copy is the one the worker writes. Before holds the stats
        /// as copied, so Merge can tell what the save itself changed. World is the game's world
        /// save thread, which the worker waits for.
        /// </summary>
        private sealed class Job
        {
            internal PlayerProfile Real;
            internal PlayerProfile Copy;
            internal PlayerProfile.PlayerStats[] Before;
            internal FastSave.MapSnapshot MapData;
            internal byte[] Map;
            internal Thread World;
            internal Exception Error;
        }

        internal static void Tick()
        {
            // Finish is only called once the worker has ended, so this tick never blocks.
            if (_thread != null && !_thread.IsAlive) Finish();
            TickGc();
            TickCloudWarning();
        }

        /// <summary>
        /// Left to the collector it aims for 2 ms a frame and overshoots, and each overshoot queues
        /// another behind it. It is switched to manual collection under the same name other mods
        /// use, only for as long as our save is pending, and CollectIncremental is the call those
        /// mods make every frame.
        /// </summary>
        private static void HoldGc()
        {
            // The collector is only held in incremental mode and only from the Enabled state. A
            // mode set by someone else is left alone.
            if (_gcHeld || !UnityEngine.Scripting.GarbageCollector.isIncremental) return;
            try
            {
                if (UnityEngine.Scripting.GarbageCollector.GCMode != UnityEngine.Scripting.GarbageCollector.Mode.Enabled) return;
                UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Manual;
                _gcHeld = true;
                _gcDraining = false;
                _gcSince = Time.realtimeSinceStartup;
                // Growth is measured from this baseline.
                _gcStartBytes = GC.GetTotalMemory(false);
            }
            catch (Exception error) { PerfectUIPlugin.Log.LogWarning("Could not hold the garbage collector during the save: " + error.Message); }
        }

        /// <summary>
        /// Manual mode stops collecting entirely, and would let memory grow for as long as a save takes,
        /// so it is only kept until the work behind the save has finished, and then handed back.
        /// </summary>
        private static void TickGc()
        {
            if (!_gcHeld) return;
            try
            {
                long grown = GC.GetTotalMemory(false) - _gcStartBytes;
                float now = Time.realtimeSinceStartup;
                bool busy = _thread != null
                    || (ZNet.instance != null && ZNet.instance.m_saveThread != null);

                // Safety limits: the collector is released once memory has grown by 1.5 GiB
                // (1610612736 bytes = 1.5 × 1024³) or it has been held for 60 s, whether or not a
                // save is still running.
                if (grown > 1610612736L || now - _gcSince > 60f) { ReleaseGc(); return; }
                // While our worker or the world save is running, the hold continues. Once draining
                // has begun, it goes on even if a new save starts.
                if (busy && !_gcDraining) return;

                if (!_gcDraining)
                {
                    // Letting go earlier starts a collection in the middle of the save's own
                    // serialisation, on the worker thread and on the UI.
                    _gcDraining = true;
                    _gcDrainSince = now;
                    _gcDrainCount = GC.CollectionCount(0);
                }

                // Each frame gets a 1.5 ms slice (1500000 ns). The collector is released when
                // there is no more work, a generation-0 collection has happened, or draining has
                // lasted 20 s.
                bool more = UnityEngine.Scripting.GarbageCollector.CollectIncremental(1500000UL);
                if (!more || GC.CollectionCount(0) > _gcDrainCount || now - _gcDrainSince > 20f) ReleaseGc();
            }
            catch (Exception error)
            {
                PerfectUIPlugin.Log.LogWarning("Held garbage collection failed: " + error.Message);
                // Any error releases the collector, so it is never left in manual mode.
                ReleaseGc();
            }
        }

        /// <summary>
        /// Our cleanup can outlast the collection state, and a freeze spent in the save is then attributed
        /// to the garbage collector, so the handback has to be reachable from wherever the save stops.
        /// </summary>
        internal static void ReleaseGc()
        {
            if (!_gcHeld) return;
            // The flags are cleared before the mode is set, so a throw here does not leave the
            // hold marked as active.
            _gcHeld = false;
            _gcDraining = false;
            try { UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Enabled; }
            catch (Exception) { }
        }


        /// <summary>
        /// The cloud check reads the same objects the work is writing, so it is held back until the save has.
        /// </summary>
        private static void WaitForCheck()
        {
            Thread check = _check;
            // The join is skipped when the check thread itself gets here, since joining itself
            // would never return.
            if (check != null && check.IsAlive && check != Thread.CurrentThread) check.Join();
        }

        /// <summary>
        /// Where the save stopped for the check, it is shown on the menu rather than posted from the worker.
        /// </summary>
        private static void TickCloudWarning()
        {
            if (!_cloudLow) return;
            // The flag is cleared first, so each recorded result shows the warning only once.
            _cloudLow = false;
            try { Menu.instance?.ShowCloudStorageLowNextSaveWarning(); }
            catch (Exception) { }
        }

        internal static void Finish()
        {
            Thread thread = _thread;
            if (thread == null) return;
            // If the worker is still writing, this blocks the calling thread until it ends.
            if (thread.IsAlive) thread.Join();

            Job job = _job;
            // The state is cleared before merging, so a throw in Merge cannot make the same job be
            // finished twice.
            _thread = null;
            _job = null;
            if (job == null) return;

            if (job.Error != null)
            {
                _failed = true;
                PerfectUIPlugin.Log.LogWarning("Background character save failed, saving the game's way from now on: " + job.Error);
                // _failed is set first, so this call takes the game's path. The write is redone
                // there only if the same profile is still current.
                if (Game.instance != null && Game.instance.m_playerProfile == job.Real && ZNet.instance != null)
                    Game.instance.SavePlayerProfile(false, false);
                return;
            }

            try { Merge(job); }
            catch (Exception error) { PerfectUIPlugin.Log.LogWarning("Background character save: merging back failed: " + error); }
        }

        private static void Start(Game game, PlayerProfile profile, Player player, bool setLogoutPoint)
        {
            // A check that outlived the last save still holds these objects, and taking the copy while
            // it runs would record half of what it reads.
            WaitForCheck();

            // Resets the periodic save timer, so the next save counts from here.
            game.m_saveTimer = 0f;
            // The push is paired with the pop in finally, so a throw cannot leave the loading flag
            // raised.
            SystemResourceManager.PushIsInLoadingScreen();
            try
            {
                // Everything that reads live game objects happens here on the main thread, before
                // the copy is taken.
                profile.SavePlayerData(player);

                Minimap map = Minimap.instance;
                MethodInfo getData = AccessTools.Method(typeof(Minimap), nameof(Minimap.GetMapData));
                MethodInfo saveData = AccessTools.Method(typeof(Minimap), nameof(Minimap.SaveMapData));
                FastSave.MapSnapshot mapData = null;
                // If another mod patches either map method, the map is saved on the main thread so
                // its patches run there. Otherwise only a snapshot is taken here, and the data is
                // built on the worker.
                if (Foreign(getData) || Foreign(saveData))
                {
                    map.SaveMapData();
                }
                else
                {
                    mapData = FastSave.MapSnapshot.Take(map);
                }

                if (setLogoutPoint) profile.SaveLogoutPoint();

                // Estimates the save at 1 MiB (1048576 bytes). If that would exceed the cloud
                // quota, the file source is switched to local before the copy, so the worker
                // writes locally.
                if (FileHelpers.OperationExceedsCloudCapacity(profile.m_fileSource, 1048576UL, 1, profile.GetPath().ToSingleArray()))
                {
                    string cloudPath = profile.GetPath();
                    profile.m_fileSource = FileHelpers.FileSource.Local;
                    string localPath = profile.GetPath();
                    if (FileHelpers.FileExistsCloud(cloudPath)) FileHelpers.FileCopyOutFromCloud(cloudPath, localPath, true);
                    SaveSystem.InvalidateCache(SaveDataType.Player);
                    ZLog.LogWarning("The character save operation may exceed the cloud save quota and it has therefore been moved to local storage!");
                }

                Splatform.PlatformManager.DistributionPlatform?.AchievementManager?.Synchronize();

                // The copy is taken after all recording and the storage switch, so it holds
                // exactly this save's state.
                Job job = new Job
                {
                    Real = profile,
                    Copy = Clone(profile),
                    MapData = mapData,
                    World = ZNet.instance.m_saveThread
                };
                // Before is a separate copy of the stats, because the worker's save changes Copy's
                // own stats.
                job.Before = CloneStats(job.Copy.m_playerStats);
                HoldGc();
                // A foreground thread keeps the process alive until the file is written.
                Thread worker = new Thread(() => Run(job)) { Name = "JALVATOR.PerfectUI character save", IsBackground = false };
                // _thread is set before Start, so the SaveFinished prefix can recognise calls made
                // on the worker.
                _job = job;
                _thread = worker;
                worker.Start();
            }
            finally
            {
                SystemResourceManager.PopIsInLoadingScreen();
            }
        }

        private static void Run(Job job)
        {
            try
            {
                Thread world = job.World;
                // The character waits for the world save to finish, so the two are written in
                // order.
                if (world != null && world.IsAlive) world.Join();

                if (job.MapData != null)
                {
                    job.Map = FastSave.Wrap(job.MapData.Build());
                    // The snapshot is dropped once it is built, to free it during the rest of the
                    // save.
                    job.MapData = null;
                    job.Copy.SetMapData(job.Map);
                }

                job.Copy.Save();
            }
            catch (Exception error)
            {
                // The error is kept for Finish, which handles it on the main thread.
                job.Error = error;
            }
        }

        /// <summary>
        /// Adds back only what was said during the save, so the next one compares against what was
        /// actually written.
        /// </summary>
        private static void Merge(Job job)
        {
            PlayerProfile real = job.Real;
            PlayerProfile copy = job.Copy;

            // These are the profile fields the save itself can change, copied back to the live
            // profile.
            real.m_lastSaveLoad = copy.m_lastSaveLoad;
            real.m_fileSource = copy.m_fileSource;
            real.m_createBackupBeforeSaving = copy.m_createBackupBeforeSaving;

            if (job.Map != null && ZNet.instance != null) real.SetMapData(job.Map);

            PlayerProfile.PlayerStats[] now = real.m_playerStats;
            PlayerProfile.PlayerStats[] said = copy.m_playerStats;
            PlayerProfile.PlayerStats[] before = job.Before;
            // Stats that cannot be matched are left as they are in play.
            if (now == null || said == null || before == null) return;

            // Stats are matched by index and stop at the shortest of the three arrays.
            for (int w = 0; w < now.Length && w < said.Length && w < before.Length; w++)
            {
                PlayerProfile.PlayerStats target = now[w];
                PlayerProfile.PlayerStats snapshot = before[w];
                PlayerProfile.PlayerStats worker = said[w];
                if (target == null || snapshot == null || worker == null) continue;

                Add(target.m_stats, snapshot.m_stats, worker.m_stats);
                Add(target.m_knownWorlds, snapshot.m_knownWorlds, worker.m_knownWorlds);
                Add(target.m_knownWorldKeys, snapshot.m_knownWorldKeys, worker.m_knownWorldKeys);
                Add(target.m_knownCommands, snapshot.m_knownCommands, worker.m_knownCommands);
                Add(target.m_itemPickupStats, snapshot.m_itemPickupStats, worker.m_itemPickupStats);
                Add(target.m_itemCraftStats, snapshot.m_itemCraftStats, worker.m_itemCraftStats);
                Add(target.m_pickableStats, snapshot.m_pickableStats, worker.m_pickableStats);
                Add(target.m_foodEatenStats, snapshot.m_foodEatenStats, worker.m_foodEatenStats);
                Add(target.m_piecesPlacedStats, snapshot.m_piecesPlacedStats, worker.m_piecesPlacedStats);
                if (target.m_enemyStats != null && worker.m_enemyStats != null && snapshot.m_enemyStats != null)
                {
                    for (int enemy = 0; enemy < target.m_enemyStats.Length && enemy < worker.m_enemyStats.Length && enemy < snapshot.m_enemyStats.Length; enemy++)
                        Add(target.m_enemyStats[enemy], snapshot.m_enemyStats[enemy], worker.m_enemyStats[enemy]);
                }
            }
        }

        private static void Add<T>(Dictionary<T, float> real, Dictionary<T, float> before, Dictionary<T, float> after)
        {
            if (real == null || before == null || after == null) return;
            foreach (KeyValuePair<T, float> entry in after)
            {
                // A key missing from Before counts as 0.
                before.TryGetValue(entry.Key, out float was);
                float gained = entry.Value - was;
                // Only the save's own change is added. For example: Before 5, written 6, live
                // value now 8 gives 9. Keys dropped by the save are not removed from the live
                // profile.
                if (gained == 0f) continue;
                real.TryGetValue(entry.Key, out float have);
                real[entry.Key] = have + gained;
            }
        }

        private static PlayerProfile Clone(PlayerProfile profile)
        {
            PlayerProfile copy = (PlayerProfile)Memberwise.Invoke(profile, null);
            StatsField.SetValue(copy, CloneStats(profile.m_playerStats));
            if (profile.m_worldData != null)
            {
                // A fresh dictionary with the same comparer, holding shallow copies of each entry,
                // so the worker writes from values that cannot change under it.
                Dictionary<long, PlayerProfile.WorldPlayerData> worlds = new Dictionary<long, PlayerProfile.WorldPlayerData>(profile.m_worldData.Count, profile.m_worldData.Comparer);
                foreach (KeyValuePair<long, PlayerProfile.WorldPlayerData> world in profile.m_worldData)
                    worlds[world.Key] = world.Value == null ? null : (PlayerProfile.WorldPlayerData)Memberwise.Invoke(world.Value, null);
                WorldsField.SetValue(copy, worlds);
            }
            return copy;
        }

        private static PlayerProfile.PlayerStats[] CloneStats(PlayerProfile.PlayerStats[] stats)
        {
            if (stats == null) return null;
            PlayerProfile.PlayerStats[] copy = new PlayerProfile.PlayerStats[stats.Length];
            for (int i = 0; i < stats.Length; i++)
            {
                PlayerProfile.PlayerStats entry = stats[i];
                if (entry == null) continue;
                PlayerProfile.PlayerStats clone = (PlayerProfile.PlayerStats)Memberwise.Invoke(entry, null);
                clone.m_stats = Copy(entry.m_stats);
                clone.m_knownWorlds = Copy(entry.m_knownWorlds);
                clone.m_knownWorldKeys = Copy(entry.m_knownWorldKeys);
                clone.m_knownCommands = Copy(entry.m_knownCommands);
                clone.m_itemPickupStats = Copy(entry.m_itemPickupStats);
                clone.m_itemCraftStats = Copy(entry.m_itemCraftStats);
                clone.m_pickableStats = Copy(entry.m_pickableStats);
                clone.m_foodEatenStats = Copy(entry.m_foodEatenStats);
                clone.m_piecesPlacedStats = Copy(entry.m_piecesPlacedStats);
                if (entry.m_enemyStats != null)
                    clone.m_enemyStats = Array.ConvertAll(entry.m_enemyStats, source => Copy(source));
                copy[i] = clone;
            }
            return copy;
        }

        private static Dictionary<TKey, TValue> Copy<TKey, TValue>(Dictionary<TKey, TValue> source)
        {
            // The comparer is kept so keys behave the same in the copy.
            return source == null ? null : new Dictionary<TKey, TValue>(source, source.Comparer);
        }

        /// <summary>
        /// Harmony owner IDs whose patches still count as our own.
        /// </summary>
        private static readonly string[] OwnPatchers = { "jalvator.perfectui", "jalvator.netsync" };

        private static bool Foreign(MethodBase method)
        {
            // A method that cannot be found is treated as patched, which leads to the game's save
            // path.
            if (method == null) return true;
            Patches patches = Harmony.GetPatchInfo(method);
            if (patches == null) return false;
            return patches.Owners.Any(owner => !OwnPatchers.Contains(owner));
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.SaveFinished))]
        private static class MenuSaveFinished
        {
            /// <summary>
            /// The vanilla version ends by asking the cloud quota, and does it on this thread. The state
            /// it reads is vanilla's to write, so it is queued until it has finished.
            /// </summary>
            private static bool Prefix(Menu __instance)
            {
                // The worker's own Save call reaches this on the worker, so it is handled even
                // when the option is off.
                bool onWorker = _thread != null && Thread.CurrentThread == _thread;
                if (!onWorker && (!ModConfig.BackgroundSave.Value || _failed)) return true;

                try
                {
                    __instance.m_lastSavedDate = DateTime.Now;
                    __instance.m_rebuildLayout = true;

                    // During a world save the check is skipped and only the menu state is updated.
                    if (ZNet.instance == null || ZNet.instance.IsSaving()) return false;

                    World world = ZNet.GetWorldIfIsHost();
                    PlayerProfile profile = Game.instance?.GetPlayerProfile();
                    if (onWorker)
                    {
                        // The worker is already off the main thread, so it checks directly. Start
                        // then waits for this before the next copy.
                        Check(world, profile);
                        return false;
                    }

                    Thread running = _check;
                    // Only one check runs at a time. A later request is dropped while one is
                    // running.
                    if (running != null && running.IsAlive) return false;

                    // A background thread, so a running check does not keep the game from exiting.
                    Thread check = new Thread(() => Check(world, profile)) { Name = "JALVATOR.PerfectUI cloud check", IsBackground = true };
                    _check = check;
                    check.Start();
                }
                catch (Exception error)
                {
                    PerfectUIPlugin.Log.LogWarning("Cloud storage check after the save failed: " + error.Message);
                }
                return false;
            }

            /// <summary>
            /// Only the result is recorded here. It is shown from the menu's own tick, because popping a
            /// message box from a worker thread would freeze the game with nothing to dismiss it.
            /// </summary>
            private static void Check(World world, PlayerProfile profile)
            {
                try
                {
                    if (!SaveSystem.CanSaveToCloudStorage(world, profile) || Menu.ExceedCloudStorageTest) _cloudLow = true;
                }
                catch (Exception) { }
            }
        }

        /// <summary>The vanilla update also drains Steam's queued callbacks, which is native work while our state is written.</summary>
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.Update))]
        private static class SteamCallbacks
        {
            private static bool Prefix()
            {
                if (!ModConfig.BackgroundSave.Value || _failed) return true;
                // While our save or the world save runs, Steam callbacks are skipped for up to 3
                // s. After that they run every frame until both saves end.
                bool saving = ( _thread != null && _thread.IsAlive) || (ZNet.instance != null && ZNet.instance.m_saveThread != null && ZNet.instance.m_saveThread.IsAlive);
                float now = Time.realtimeSinceStartup;
                if (!saving) { _steamSkippedSince = -1f; return true; }
                // Marks when skipping started.
                if (_steamSkippedSince < 0f) _steamSkippedSince = now;
                return now - _steamSkippedSince > 3f;
            }
        }

        /// <summary>A world save holds the collector as well.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        private static class WorldSave
        {
            private static void Prefix()
            {
                // The collector is held only while background saving is active.
                if (ModConfig.BackgroundSave.Value && !_failed) HoldGc();
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
        private static class ProfileSave
        {
            /// <summary>
            /// Off the main thread both of vanilla's periodic saves are taken over, the world first and
            /// the character once the world has reported back, so the pair still complete in order.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(Game __instance, bool setLogoutPoint, bool isFromRpc)
            {
                // Any earlier save is completed and merged first, on every path including the
                // game's own.
                Finish();

                if (!ModConfig.BackgroundSave.Value || _failed || __instance.m_shuttingDown) return true;
                if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.AttachStart))
                {
                    // A world that has not finished loading has nothing recorded to write, and the
                    // vanilla save does not wait either.
                    return true;
                }
                // When the network blocks hard saves, the game's own save handles the request.
                if (isFromRpc && ZNet.instance != null && ZNet.instance.HardSaveBlock()) return true;

                Player player = Player.m_localPlayer;
                PlayerProfile profile = __instance.m_playerProfile;
                // Without any of these the profile cannot be recorded, so the game's save handles
                // it.
                if (player == null || Minimap.instance == null || ZNet.instance == null || profile == null || profile.m_filename == null) return true;

                // If other mods patch the write methods, the game's path is used so their patches
                // run on the main thread.
                if (Foreign(AccessTools.Method(typeof(PlayerProfile), "SavePlayerToDisk")) || Foreign(AccessTools.Method(typeof(PlayerProfile), "Save"))) return true;

                try
                {
                    Start(__instance, profile, player, setLogoutPoint);
                    return false;
                }
                catch (Exception error)
                {
                    // A failure to start disables background saving for the session and clears the
                    // half-made state before the game saves.
                    _failed = true;
                    _thread = null;
                    _job = null;
                    PerfectUIPlugin.Log.LogWarning("Background character save could not start, saving the game's way from now on: " + error);
                    return true;
                }
            }
        }

        /// <summary>The world's thread waits while a save is still writing from the same objects.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorldThread))]
        private static class WorldThread
        {
            private static void Prefix()
            {
                Thread running = _thread;
                Job job = _job;
                WaitForCheck();
                // The world thread does not wait for a worker that is itself waiting on that world
                // thread, or on itself, since each would wait forever.
                if (running == null || job == null || job.World == Thread.CurrentThread || running == Thread.CurrentThread) return;
                try { running.Join(); } catch (Exception) { }
            }
        }
    }
}
