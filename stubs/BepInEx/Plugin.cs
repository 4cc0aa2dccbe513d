// Stand-in for BepInEx's plugin model: BaseUnityPlugin (Info, Logger, Config), the BepInPlugin /
// BepInDependency attributes, PluginInfo and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Runs at AddComponent, before Awake, as in BepInEx: everything is ready for Awake.
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = BepInPlugin.FromType(GetType());
            if (meta == null) throw new InvalidOperationException("BaseUnityPlugin without a BepInPlugin attribute: " + GetType());
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Dependencies = BepInDependency.FromType(GetType()) };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // Any text System.Version cannot parse becomes 0.0.0 here. BepInEx also accepts
            // semantic versions such as "1.2.3-beta" and leaves Version null when parsing fails.
            this.Version = System.Version.TryParse(Version, out Version v) ? v : new Version(0, 0, 0);
        }

        public static BepInPlugin FromType(Type t) => (BepInPlugin)GetCustomAttribute(t, typeof(BepInPlugin), false);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        /// <summary>
        /// Only this flags form exists here. BepInEx also takes a minimum-version string and checks
        /// it when loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public static List<BepInDependency> FromType(Type t) =>
            new List<BepInDependency>((BepInDependency[])GetCustomAttributes(t, typeof(BepInDependency), false));
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type type;

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    // The folders the loader works with; Chainloader.Start sets them.
    public static class Paths
    {
        public static string PluginPath { get; internal set; } = AppContext.BaseDirectory;
        public static string ConfigPath { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }
}
