// Stand-in for the game's save plumbing: FileHelpers (local and cloud save folders, with a cloud quota),
// SaveSystem (session flags and the cloud check), SystemResourceManager (the loading-screen count) and the platform's
// achievement sync.
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Cloud files here live in a plain local folder with a settable byte quota; the cache,
/// loading-screen and achievement calls only count.
/// </summary>
public static class FileHelpers
{
    public enum FileSource { Local, Cloud }

    public static ulong s_cloudFreeBytes = 100UL * 1024 * 1024;

    public static string GetSourcePath(FileSource source) =>
        Path.Combine(Application.persistentDataPath, source == FileSource.Cloud ? "cloud" : "characters");

    public static bool OperationExceedsCloudCapacity(FileSource source, ulong bytes, int files, string[] paths) =>
        source == FileSource.Cloud && bytes > s_cloudFreeBytes;

    public static bool FileExistsCloud(string path) => File.Exists(path);

    public static void FileCopyOutFromCloud(string cloudPath, string localPath, bool deleteOnCloud)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(localPath));
        File.Copy(cloudPath, localPath, true);
        if (deleteOnCloud) File.Delete(cloudPath);
    }
}

[Flags]
public enum SaveSystemSessionFlags { None = 0, AttachStart = 1 }

public enum SaveDataType { World, Player }

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_sessionFlags;
    public static int s_cacheInvalidations;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;
    public static void InvalidateCache(SaveDataType type) => s_cacheInvalidations++;
    /// <summary>
    /// World and profile are ignored; the check passes while at least 1 MiB of the quota is free.
    /// </summary>
    public static bool CanSaveToCloudStorage(World world, PlayerProfile profile) => FileHelpers.s_cloudFreeBytes >= 1048576UL;
}

public static class SystemResourceManager
{
    public static int s_loadingScreenCount;

    public static void PushIsInLoadingScreen() => s_loadingScreenCount++;
    public static void PopIsInLoadingScreen() => s_loadingScreenCount--;
}

public static class ArrayExtensions
{
    public static T[] ToSingleArray<T>(this T item) => new[] { item };
}

namespace Splatform
{
    public class AchievementManager
    {
        public int m_synchronizations;
        public void Synchronize() => m_synchronizations++;
    }

    public class DistributionPlatform
    {
        public AchievementManager AchievementManager = new AchievementManager();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform = new DistributionPlatform();
    }
}
