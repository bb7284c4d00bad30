// Stand-in for BepInEx 5's BaseUnityPlugin, written for this project: the plug-in component with its info, log source and config file.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = MetadataHelper.GetMetadata(this)
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.TypeName == GetType().FullName)
            {
                Info = info;
            }
            else
            {
                Info = PluginInfo.FromType(GetType(), metadata);
                Info.Instance = this;
            }
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        /// <summary>
        /// Public in this stub, whereas BepInEx 5 declares a plug-in's Logger protected.
        /// </summary>
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
