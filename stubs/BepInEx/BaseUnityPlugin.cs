// Stand-in for BepInEx's plug-in base class, its attributes, PluginInfo, Paths and the Chainloader's
// plug-in list (BepInEx is not available here).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = dependencyGuid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance)
        {
            Metadata = metadata;
            Instance = instance;
        }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
    }

    /// <summary>Folders of the BepInEx install. The host sets ConfigPath (e.g. from --config).</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// A plug-in reads its [BepInPlugin] attribute on construction (before Awake), gets a logger
    /// named after the plug-in and a config file "GUID.cfg" under Paths.ConfigPath, and is listed in
    /// Chainloader.PluginInfos under its GUID.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null) throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo(metadata, this);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; each BaseUnityPlugin adds itself when created.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
