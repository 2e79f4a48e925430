// Stand-in for PoV, a loot mod (not the real mod): only what the plug-in's Compat reads. An item's
// PoV data comes from the game's per-item custom data; bonus chances, salvage share and material
// classes come from this stand-in's own config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;

namespace PoV
{
    [BepInPlugin("pov.loot", "PoV", "1.0.0")]
    public class PovPlugin : BaseUnityPlugin
    {
        private static ConfigEntry<string> _bonus;
        private static ConfigEntry<string> _classes;
        private static ConfigEntry<float> _share;

        private void Awake()
        {
            _bonus = Config.Bind("Salvage", "BonusChances", "0,0.1,0.2,0.3,0.4", "Salvage bonus chance per colour tier 0..4.");
            _classes = Config.Bind("Salvage", "MaterialClasses", "Bronze=1,Iron=2,Silver=3,BlackMetal=4", "Material=colour tier rows.");
            _share = Config.Bind("Salvage", "Share", 0.6f, "Fraction of the materials returned on salvage.");
        }

        // Custom data "pov_rarity": 0 common .. 4 legendary; an item without it is common.
        public static int GetRarity(ItemDrop.ItemData item)
        {
            if (!item.m_customData.TryGetValue("pov_rarity", out string v)) return 0;
            return int.TryParse(v, out int r) && r >= 0 && r <= 4 ? r : -1;
        }

        // Custom data "pov_sockets": comma-separated gems, "-" for an empty socket.
        public static bool HasFilledSocket(ItemDrop.ItemData item)
        {
            if (!item.m_customData.TryGetValue("pov_sockets", out string v)) return false;
            foreach (string gem in v.Split(','))
                if (gem.Trim().Length > 0 && gem.Trim() != "-") return true;
            return false;
        }

        public static bool IsUnidentified(ItemDrop.ItemData item)
        {
            return item.m_customData.TryGetValue("pov_unidentified", out string v) && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        public static float[] GetSalvageBonus(Player player)
        {
            var chances = new float[5];
            string[] parts = _bonus.Value.Split(',');
            for (int i = 0; i < chances.Length && i < parts.Length; i++)
                float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out chances[i]);
            return chances;
        }

        public static int GetMaterialClass(string prefab)
        {
            foreach (string row in _classes.Value.Split(','))
            {
                string[] kv = row.Split('=');
                if (kv.Length == 2 && kv[0].Trim() == prefab && int.TryParse(kv[1].Trim(), out int c)) return c;
            }
            return 0;
        }

        public static float GetSalvageShare() => _share.Value;
    }
}
