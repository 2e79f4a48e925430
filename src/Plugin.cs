/*
 * Entry point for BepInEx. Awake sets the shared logger and instance, binds config, applies all
 * Harmony patches and starts the config watcher. Start runs compatibility detection and registers
 * the dump command. OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace PritaNex
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lynx.pritanex";
        public const string Name = "PritaNex";
        public const string Version = "1.0.4";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg.Bind(Config);
            _harmony = new Harmony(Guid);
            // Applies every [HarmonyPatch] class in this assembly, including the container and
            // menu patches.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            ConfigWatcher.Start(this);
            Log.LogInfo($"{Name} {Version} loaded");
        }

        private void Start()
        {
            Compat.Detect();
            DumpCommand.Register();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
