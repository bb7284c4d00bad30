// The host's part: starts the game stand-in, hands the plug-in assemblies to BepInEx's chainloader from its
// plugins folder, runs a few frames, prints what loaded and what each plug-in patched, and shuts down.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

string gameRoot = Path.Combine(Path.GetTempPath(), "jalvator-example");
Paths.SetRoot(gameRoot);
foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Where(IsPlugin))
    File.Copy(dll, Path.Combine(Paths.PluginPath, Path.GetFileName(dll)), true);

GameStandIn.Start();
Chainloader.Start();
GameStandIn.Frame(10);

System.Console.WriteLine();
System.Console.WriteLine($"Loaded {Chainloader.PluginInfos.Count} plug-ins:");
foreach (PluginInfo info in Chainloader.PluginInfos.Values)
{
    int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(info.Metadata.GUID));
    System.Console.WriteLine($"  {info.Metadata.Name} {info.Metadata.Version} ({info.Metadata.GUID}): {patched} game methods patched");
}

UnityEngine.Object.Destroy(Chainloader.ManagerObject);
int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0);
System.Console.WriteLine($"Unloaded; {left} methods still patched.");

// The plug-ins and the mods they stand beside (Jotunn, and the stand-ins under stubs/Mods).
static bool IsPlugin(string dll)
{
    string name = Path.GetFileName(dll);
    return name.StartsWith("JALVATOR.") || name == "Jotunn.dll" || name.StartsWith("Mods.");
}
