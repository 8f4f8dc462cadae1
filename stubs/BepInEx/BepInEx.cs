// Stand-in for BepInEx 5: BaseUnityPlugin, the plugin attributes, Paths, the chainloader's plugin
// table, the preloader's patcher run and the logger.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder of the game; the host sets it before anything loads.</summary>
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static void SetRoot(string bepInExRoot) { BepInExRootPath = Path.GetFullPath(bepInExRoot); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().Single();
            // Info is always a new PluginInfo here, so it is not the object Chainloader.Load
            // stores for the same GUID. BepInEx's constructor reuses the chainloader's PluginInfos
            // entry when there is one.
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;
        /// <summary>Records a plugin that is loaded (its info only, as for a library plugin).</summary>
        public static void Register(string guid, string name, string version) => PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
        /// <summary>Loads a plugin type as the chainloader does: one manager object, one component each.</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var meta = typeof(T).GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().Single();
            var info = new PluginInfo { Metadata = meta }; PluginInfos[meta.GUID] = info;
            if (manager == null) manager = new GameObject("BepInEx_Manager");
            var plugin = manager.AddComponent<T>(); info.Instance = plugin; return plugin;
        }
    }
}

namespace BepInEx.Preloader
{
    public static class AssemblyPatcher
    {
        /// <summary>
        /// Loads every patcher assembly in BepInEx/patchers and, as the preloader does once the game's
        /// assemblies are patched, calls each patcher's Finish.
        /// </summary>
        public static void RunPatchers()
        {
            if (!Directory.Exists(Paths.PatcherPluginPath)) return;
            // Only Finish is called here. BepInEx's preloader also calls a patcher's Initialize
            // and its Patch for each assembly named in TargetDLLs, and it needs a static Patch
            // method.
            foreach (var file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
                foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(t => t.IsPublic && t.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) != null))
                    type.GetMethod("Finish", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
