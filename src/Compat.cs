/*
 * Integration with three optional mods: PoV (a loot mod), Kvist (a sorting mod) and an
 * item-drawer mod. The plug-in depends hard on Jotunn alone, so each of these is found among the
 * loaded BepInEx plug-ins at Start and reached by reflection. Without them every answer here is
 * the plug-in's own: no PoV data, no Kvist, no drawers, and the configured standalone share.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PritaNex
{
    internal static class Compat
    {
        private const string PovGuid = "pov.loot";
        private const string KvistGuid = "kvist.sort";
        private const string DrawersGuid = "itemdrawers";

        internal static bool Pov { get; private set; }
        internal static bool Kvist { get; private set; }
        /// PoV is loaded but its item checks could not be bound; items are then kept.
        internal static bool PovProtectionBroken { get; private set; }
        /// The ZDO key in which Kvist reads a chest's label.
        internal static int KvistLabel { get; private set; }

        private static MethodInfo _rarity, _socket, _unidentified, _bonus, _class, _share, _kvistIndex;
        private static Type _nest, _drawer;
        private static readonly HashSet<string> _warned = new HashSet<string>();

        internal static void Detect()
        {
            Pov = Kvist = PovProtectionBroken = false;
            _nest = _drawer = null;
            Type pov = PluginType(PovGuid);
            if (pov != null)
            {
                Pov = true;
                _rarity = AccessTools.Method(pov, "GetRarity");
                _socket = AccessTools.Method(pov, "HasFilledSocket");
                _unidentified = AccessTools.Method(pov, "IsUnidentified");
                _bonus = AccessTools.Method(pov, "GetSalvageBonus");
                _class = AccessTools.Method(pov, "GetMaterialClass");
                _share = AccessTools.Method(pov, "GetSalvageShare");
                PovProtectionBroken = _rarity == null || _socket == null || _unidentified == null;
                if (PovProtectionBroken) Plugin.Log.LogWarning("PoV found, but its item checks could not be bound; PoV items are kept");
            }

            Type kvist = PluginType(KvistGuid);
            if (kvist != null)
            {
                var key = AccessTools.Field(kvist, "LabelKey")?.GetValue(null) as string;
                _kvistIndex = AccessTools.Method(kvist, "IndexChanged");
                _nest = kvist.Assembly.GetType("Kvist.KvistNest");
                Kvist = key != null && _kvistIndex != null;
                if (Kvist) KvistLabel = key.GetStableHashCode();
                else Plugin.Log.LogWarning("Kvist found, but its label key could not be bound; no labels are set");
            }

            Type drawers = PluginType(DrawersGuid);
            if (drawers != null) _drawer = drawers.Assembly.GetType("ItemDrawers.Drawer");

            Plugin.Log.LogInfo($"Compat: PoV {(Pov ? "found" : "not found")}, Kvist {(Kvist ? "found" : "not found")}, " +
                               $"item drawers {(_drawer != null ? "found" : "not found")}");
        }

        private static Type PluginType(string guid)
        {
            return Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null ? info.Instance.GetType() : null;
        }

        private static object Call(MethodInfo m, params object[] args)
        {
            try { return m?.Invoke(null, args); }
            catch (Exception ex)
            {
                WarnOnce("call_" + m.Name, $"{m.Name} failed: {ex.InnerException?.Message ?? ex.Message}");
                return null;
            }
        }

        // 0 common, 1 magic, 2 rare, 3 unique, 4 legendary; -1 when it can't tell.
        internal static int Rarity(ItemDrop.ItemData item) => Call(_rarity, item) is int r ? r : -1;

        // Fails closed: an answer that can't be had counts as socketed or unidentified.
        internal static bool HasFilledSocket(ItemDrop.ItemData item) => !(Call(_socket, item) is bool b) || b;

        internal static bool IsUnidentified(ItemDrop.ItemData item) => !(Call(_unidentified, item) is bool b) || b;

        internal static float[] LocalBonusChances()
        {
            var result = new float[5];
            if (Pov && Call(_bonus, Player.m_localPlayer) is float[] chances)
                Array.Copy(chances, result, Math.Min(chances.Length, result.Length));
            return result;
        }

        internal static int MaterialClass(string materialPrefab) => Pov && Call(_class, materialPrefab) is int c ? c : 0;

        internal static float Share() => Pov && Call(_share) is float s ? s : Cfg.StandaloneShare;

        internal static void KvistIndexChanged()
        {
            if (Kvist) Call(_kvistIndex);
        }

        internal static bool IsKvistNest(GameObject go) => _nest != null && go != null && go.GetComponent(_nest) != null;

        internal static bool IsDrawer(GameObject go) => _drawer != null && go != null && go.GetComponent(_drawer) != null;

        internal static void WarnOnce(string key, string message)
        {
            if (_warned.Add(key)) Plugin.Log.LogWarning(message);
        }
    }
}
