// Stand-in for BepInEx, the plug-in loader (not the real loader): the plug-in attributes, paths,
// BaseUnityPlugin, the chainloader that loads plug-ins, and HarmonyX's UnpatchSelf over Lib.Harmony.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version stays the given string here, while BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            /// <summary>
            /// This stub has only HardDependency; BepInEx also has SoftDependency, for a plug-in
            /// that loads whether or not the other one is present.
            /// </summary>
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// Where plug-ins keep their config files; the host may point it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin fails here with a NullReferenceException; BepInEx throws
            // an InvalidOperationException instead.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// Loads the given plug-in classes in order onto the one manager object.
        public static void LoadPlugins(IEnumerable<Type> pluginTypes)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Plug-ins load in the order given, so a dependency listed after the plug-in that
            // needs it counts as missing; BepInEx sorts plug-ins by their dependencies first.
            foreach (Type type in pluginTypes)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID))
                {
                    Log.LogError($"Skipping [{meta.Name}]: a plug-in with GUID {meta.GUID} is loaded already");
                    continue;
                }
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Skipping [{meta.Name}]: missing dependencies {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[meta.GUID] = plugin.Info;
            }
        }
    }
}

namespace HarmonyLib
{
    /// HarmonyX's member that the plug-in calls, over Lib.Harmony.
    public static class HarmonyExtensions
    {
        /// Removes every patch made with this instance's own id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
