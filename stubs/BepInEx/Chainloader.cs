// Stand-in for BepInEx.Bootstrap.Chainloader (host loader, not served by any registry): PluginInfos
// lists the loaded plug-ins by GUID. Host-side addition: Load(pluginType) does what BepInEx's own
// start-up does for each plug-in it finds, since there is no BepInEx start-up here: it registers the
// plug-in's PluginInfo, then adds the plug-in component to the shared manager GameObject (so its
// Awake runs) and records the instance. A GUID whose instance was destroyed may be loaded again.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        static GameObject manager;

        /// <summary>Host-side: loads one plug-in type the way BepInEx does and returns its instance.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.");
            if (PluginInfos.TryGetValue(meta.GUID, out var loaded) && loaded.Instance)
                throw new InvalidOperationException("Plug-in " + meta.GUID + " is already loaded.");
            PluginInfos.Remove(meta.GUID);
            var info = new PluginInfo { Metadata = meta };
            PluginInfos.Add(meta.GUID, info);
            if (!manager) manager = new GameObject("BepInEx_Manager");
            try { info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType); }
            catch { PluginInfos.Remove(meta.GUID); throw; }
            return info.Instance;
        }
    }
}
