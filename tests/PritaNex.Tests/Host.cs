// Test host: the example's world with the plug-in loaded through the loader stand-in, one config
// folder for the test run, and the console output (log lines and messages) captured.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using PritaNex.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PritaNex.Tests
{
    internal static class Host
    {
        private static readonly StringWriter Out = new StringWriter();
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "pritanex-tests-" + Environment.ProcessId);

        static Host()
        {
            Paths.ConfigPath = Path.Combine(Dir, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Console.SetOut(Out);
        }

        internal static World Start(params string[] mods)
        {
            var world = World.Start(mods);
            Clear();
            return world;
        }

        internal static string Log => Out.ToString();

        internal static string LastRunDir;

        internal static void Clear() => Out.GetStringBuilder().Clear();

        internal static ShredderPiece Piece(World w) => w.Shredder.GetComponent<ShredderPiece>();

        /// Sets cut-offs (category index, biome tier) in the settings window and saves.
        internal static void Cut(World w, params (int Cat, int Tier)[] cuts)
        {
            w.Execute("altuse");
            foreach (var (cat, tier) in cuts)
                for (int i = 0; i < tier; i++) w.Execute($"click {2 * cat + 2}");
            w.Execute($"click {w.Buttons().Count - 1}");
        }

        /// A string setting of a loaded plug-in's config; returns the old value.
        internal static string Set(BaseUnityPlugin plugin, string section, string key, string value)
        {
            var entry = plugin.Config.Bind(section, key, "", "");
            string old = entry.Value;
            entry.Value = value;
            return old;
        }

        /// Sets a string setting until the scope is disposed, then puts the old value back.
        internal static IDisposable Setting(BaseUnityPlugin plugin, string section, string key, string value) =>
            new Restore(plugin, section, key, Set(plugin, section, key, value));

        private sealed class Restore : IDisposable
        {
            private readonly BaseUnityPlugin _plugin;
            private readonly string _section, _key, _old;

            internal Restore(BaseUnityPlugin plugin, string section, string key, string old) =>
                (_plugin, _section, _key, _old) = (plugin, section, key, old);

            public void Dispose() => Set(_plugin, _section, _key, _old);
        }

        internal static int Count(Container c, string prefab) =>
            c.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// Runs frames until the condition holds, letting real time pass for the file watcher.
        internal static void WaitFor(World w, Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < 10)
            {
                w.Run(World.FrameTime);
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(done(), "condition not reached in time");
        }

        /// Angle in degrees between two rotations.
        internal static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(1f, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w));
            return 2f * (float)Math.Acos(dot) * 180f / (float)Math.PI;
        }

        /// Runs the start as a player does: its program, typed lines on standard input.
        internal static string RunExample(string args, params string[] lines)
        {
            string dir = LastRunDir = Path.Combine(Dir, "run" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "PritaNex.Example.dll")}\" {args}")
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            foreach (string l in lines) p.StandardInput.WriteLine(l);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(120000), "example did not exit");
            return output + err.Result;
        }
    }
}
