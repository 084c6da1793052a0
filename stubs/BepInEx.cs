// Stand-in for BepInEx, the plug-in loader that starts the mod inside the game: the plug-in base
// class, its attributes and the Chainloader's table of loaded plug-ins.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info => (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
    }
}

namespace BepInEx.Configuration { }

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads a plug-in as BepInEx does: its own GameObject, AddComponent, then the table entry.</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var host = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            var plugin = host.AddComponent<T>();
            PluginInfos[plugin.Info.GUID] = new PluginInfo { Metadata = plugin.Info, Instance = plugin };
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plugin's settings file; the mod imports the namespace and reads no setting.</summary>
    public sealed class ConfigFile { }
}
