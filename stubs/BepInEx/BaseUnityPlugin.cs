// Stand-in for BepInEx's BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            // Set up in the constructor, as the loader does, so Awake can bind and log at once.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Instance = this, Metadata = metadata };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency
        }

        // Only declared: the host loads no other plug-ins in an order that would depend on it.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        // Folder of the plug-ins' config files; the host may point it elsewhere.
        public static string ConfigPath { get; set; } = Directory.GetCurrentDirectory();
    }
}
