// Stand-in for BepInEx 5's Chainloader, written for this project: loads the plug-in assemblies of Paths.PluginPath onto a manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.Internal;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Start()
        {
            if (ManagerObject != null)
            {
                Log.LogWarning("Chainloader already started.");
                return;
            }
            PluginInfos.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(ManagerObject);

            Dictionary<string, PluginInfo> candidates = Discover();
            Log.LogInfo($"{candidates.Count} plugins to load");
            DropUnloadable(candidates);
            foreach (PluginInfo info in Order(candidates))
            {
                BepInPlugin meta = info.Metadata;
                // Only presence and the hard flag are checked here, never a minimum version.
                BepInDependency missing = info.Dependencies.FirstOrDefault(d => IsHard(d) && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"Skipping [{info}]: its dependency {missing.DependencyGUID} failed to load.");
                    continue;
                }
                try
                {
                    Log.LogInfo($"Loading [{info}]");
                    PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError($"Error loading [{info}]: {e}");
                }
            }
            Log.LogInfo($"Chainloader startup complete: {PluginInfos.Count} plugins loaded");
        }

        private static Dictionary<string, PluginInfo> Discover()
        {
            var found = new Dictionary<string, PluginInfo>();
            if (!Directory.Exists(Paths.PluginPath))
                return found;
            var seen = new HashSet<Assembly>();
            // Assemblies are loaded through reflection as they are scanned. BepInEx 5 instead
            // reads their metadata with Mono.Cecil, without loading them, and caches the results
            // under the cache folder.
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                Type[] types;
                try
                {
                    string name = AssemblyName.GetAssemblyName(file).Name;
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
                    if (!seen.Add(assembly))
                        continue;
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch (Exception e)
                {
                    Log.LogWarning($"Skipping {file}: {e.Message}");
                    continue;
                }
                foreach (Type type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null)
                        continue;
                    // Of two plug-ins with one GUID, the first found in ordinal path order wins.
                    // BepInEx 5 keeps the one with the highest version.
                    if (found.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning($"Skipping {type.FullName} in {file}: plugin {meta.GUID} was found already.");
                        continue;
                    }
                    PluginInfo info = PluginInfo.FromType(type, meta);
                    info.Location = file;
                    found[meta.GUID] = info;
                }
            }
            return found;
        }

        private static void DropUnloadable(Dictionary<string, PluginInfo> candidates)
        {
            string process = Path.GetFileNameWithoutExtension(Paths.ProcessName);
            foreach (PluginInfo info in candidates.Values.ToList())
                if (info.Processes.Any() && !info.Processes.Any(p => string.Equals(Path.GetFileNameWithoutExtension(p.ProcessName), process, StringComparison.OrdinalIgnoreCase)))
                {
                    Log.LogWarning($"Skipping [{info}]: it is not meant for {Paths.ProcessName}.");
                    candidates.Remove(info.Metadata.GUID);
                }
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (PluginInfo info in candidates.Values.ToList())
                {
                    // A hard dependency counts as met once its GUID is among the candidates.
                    // Version requirements are not compared.
                    BepInDependency missing = info.Dependencies.FirstOrDefault(d => IsHard(d) && !candidates.ContainsKey(d.DependencyGUID));
                    BepInIncompatibility clash = info.Incompatibilities.FirstOrDefault(i => candidates.ContainsKey(i.IncompatibilityGUID));
                    if (missing == null && clash == null)
                        continue;
                    Log.LogError(missing != null
                        ? $"Skipping [{info}]: it needs {missing.DependencyGUID}, which is not installed."
                        : $"Skipping [{info}]: it is incompatible with {clash.IncompatibilityGUID}.");
                    candidates.Remove(info.Metadata.GUID);
                    changed = true;
                }
            }
        }

        private static List<PluginInfo> Order(Dictionary<string, PluginInfo> candidates)
        {
            var order = new List<PluginInfo>();
            var done = new HashSet<string>();
            List<PluginInfo> pending = candidates.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal).ToList();
            while (pending.Count > 0)
            {
                PluginInfo next = pending.FirstOrDefault(i =>
                    i.Dependencies.All(d => done.Contains(d.DependencyGUID) || !candidates.ContainsKey(d.DependencyGUID)));
                if (next == null)
                {
                    foreach (PluginInfo info in pending)
                        Log.LogError($"Skipping [{info}]: its dependencies form a cycle.");
                    break;
                }
                pending.Remove(next);
                done.Add(next.Metadata.GUID);
                order.Add(next);
            }
            return order;
        }

        private static bool IsHard(BepInDependency dependency) =>
            (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
    }
}
