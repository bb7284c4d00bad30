// Stand-in for BepInEx 5's PluginInfo and MetadataHelper, written for this project: what the chainloader knows of a plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }
        internal Type Type { get; set; }

        internal static PluginInfo FromType(Type type, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata,
            Processes = type.GetCustomAttributes<BepInProcess>().ToList(),
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
            Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>().ToList(),
            Location = type.Assembly.Location,
            TypeName = type.FullName,
            Type = type
        };

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class MetadataHelper
    {
        /// <summary>
        /// Reads inherited attributes too, where BepInEx 5 reads only the type's own BepInPlugin.
        /// </summary>
        public static BepInPlugin GetMetadata(object plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>();
    }
}
