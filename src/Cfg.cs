/*
 * The plug-in's settings in its BepInEx config file. Bind creates every entry, so the file is
 * written with its defaults and a description of each on first load. Every property reads its
 * entry when used, so a reload of the file takes effect at once. ConfigWatcher raises Changed
 * after the player edits the file in-game.
 */
using System;
using BepInEx.Configuration;

namespace PritaNex
{
    internal static class Cfg
    {
        private static ConfigEntry<string> _biomeOverrides;
        private static ConfigEntry<bool> _verbose;
        private static ConfigEntry<float> _defaultRadius;
        private static ConfigEntry<float> _maxRadius;
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<float> _standaloneShare;
        private static ConfigEntry<string> _buildCost;
        private static ConfigEntry<string> _station;
        private static ConfigEntry<string> _category;
        private static ConfigEntry<float> _iconPitch;
        private static ConfigEntry<float> _iconYaw;

        /// Raised on the main thread after the config file was edited and reloaded.
        internal static event Action Changed;

        internal static string BiomeOverrides => _biomeOverrides.Value;
        internal static bool Verbose => _verbose.Value;
        internal static float DefaultRadius => _defaultRadius.Value;
        internal static float MaxRadius => _maxRadius.Value;
        internal static float Interval => _interval.Value;
        internal static float StandaloneShare => _standaloneShare.Value;
        internal static string BuildCost => _buildCost.Value;
        internal static string Station => _station.Value;
        internal static string Category => _category.Value;
        internal static float IconPitch => _iconPitch.Value;
        internal static float IconYaw => _iconYaw.Value;

        internal static void Bind(ConfigFile config)
        {
            _biomeOverrides = config.Bind("Tiers", "BiomeOverrides", "",
                "Name=Biome rows, separated by ',' or ';', that place a material or an item in a biome " +
                "(Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth) or mark it Never.");
            _verbose = config.Bind("General", "Verbose", false, "Log every skipped chest and item.");
            _defaultRadius = config.Bind("Shredder", "DefaultRadius", 10f, "Work radius of a newly built Shredder, in metres (2 to MaxRadius).");
            _maxRadius = config.Bind("Shredder", "MaxRadius", 30f, "Largest work radius the settings window allows, in metres.");
            _interval = config.Bind("Shredder", "Interval", 5f, "Seconds between two shredded items.");
            _standaloneShare = config.Bind("Shredder", "StandaloneShare", 0.5f,
                "Fraction of the recipe's materials returned when PoV is not installed (0 to 1).");
            _buildCost = config.Bind("Piece", "BuildCost", "FineWood:10,Iron:6,SurtlingCore:1",
                "Build cost as Item:amount entries separated by ',' or ';'.");
            _station = config.Bind("Piece", "Station", "forge", "Prefab name of the crafting station needed to build it; empty for none.");
            _category = config.Bind("Piece", "Category", "", "Build tab: a built-in tab name or a custom tab; empty means LynxStations.");
            _iconPitch = config.Bind("Icon", "IconPitch", 20f, "Pitch of the build icon render, in degrees.");
            _iconYaw = config.Bind("Icon", "IconYaw", 35f, "Yaw of the build icon render, in degrees.");
        }

        internal static void RaiseChanged()
        {
            Changed?.Invoke();
        }
    }
}
