// Plain stand-in for BepInEx (the plug-in loader), written from the plug-in's calls: the plug-in
// attribute and base class, and the list of loaded plug-ins.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            if (meta != null) Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }

        public PluginInfo Info { get; }

        /// <summary>The plug-in's own settings file, under the config folder.</summary>
        public ConfigFile Config => _config ??= new ConfigFile(
            System.IO.Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().Name) + ".cfg"), true);
    }

    public static partial class Paths
    {
        /// <summary>The game folder's BepInEx tree; the host sets it before loading plug-ins.</summary>
        public static string BepInExRootPath { get; set; } =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bepinex");

        public static string ConfigPath => System.IO.Path.Combine(BepInExRootPath, "config");
        public static string CachePath => System.IO.Path.Combine(BepInExRootPath, "cache");
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
