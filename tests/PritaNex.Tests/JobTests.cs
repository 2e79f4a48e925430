// One test a job (shared/DESIGN.md), each through the example's world as the start joins it.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PritaNex.Example;
using UnityEngine;
using Xunit;

namespace PritaNex.Tests
{
    /// <summary>
    /// Checks each of the plug-in's jobs. Most tests start an in-process world with Host.Start,
    /// drive it with console commands, set cut-offs through Host.Cut and read the captured log,
    /// hover text and chest contents. Two tests run the example as its own process and feed it
    /// typed lines. Registered prefabs, the config file and settings are shared between tests, so
    /// tests that change them put them back in finally blocks or disposable scopes.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Load_binds_config_logs_detects_mods_and_registers_commands()
        {
            // The example runs as a child process, so the config file it writes lands under
            // Host.LastRunDir, that run's working directory.
            string output = Host.RunExample("", "pritanex_why", "quit");
            Assert.Contains("PritaNex 1.0.4 loaded", output);
            Assert.Contains("Compat: PoV not found, Kvist not found, item drawers not found", output);
            Assert.Contains("why: Shredder status=", output);
            string cfg = File.ReadAllText(Path.Combine(Host.LastRunDir, "BepInEx", "config", "lynx.pritanex.cfg"));
            Assert.Contains("BuildCost = FineWood:10,Iron:6,SurtlingCore:1", cfg);
            // The patch lookup below needs the plug-in loaded in this process, so an in-process
            // start follows the child run.
            Host.Start();
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), nameof(Container.Interact)));
            Assert.Contains(Plugin.Guid, info.Owners);
        }

        [Fact]
        public void Piece_is_registered_on_the_hammer_with_config_cost_station_tab_and_icon()
        {
            Host.Start();
            // GetPrefab reads the name-hash map, while the next line checks the m_prefabs list;
            // both must hold the piece.
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_pritanex");
            Assert.Contains(prefab, ZNetScene.instance.m_prefabs);
            var table = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(prefab, table.m_pieces);
            var piece = prefab.GetComponent<Piece>();
            // These are the default BuildCost entries, FineWood:10,Iron:6,SurtlingCore:1, that the
            // load test finds in the config.
            Assert.Equal(new[] { "FineWood x10", "Iron x6", "SurtlingCore x1" }, piece.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
            Assert.Equal("$piece_forge", piece.m_craftingStation.m_name);
            // Asking for the same category name again must give the value the piece got, and that
            // value lies past Max, outside the built-in tabs.
            Assert.Equal(PieceManager.Instance.AddPieceCategory("LynxStations"), piece.m_category);
            Assert.True(piece.m_category > Piece.PieceCategory.Max);
            Assert.NotNull(piece.m_icon);
            var chest = prefab.GetComponent<Container>();
            // The built chest has no lid objects and no lid_closed child, and its 6 by 4 grid
            // gives 24 slots.
            Assert.Null(chest.m_open);
            Assert.Null(chest.m_closed);
            Assert.Equal(6 * 4, chest.m_width * chest.m_height);
            var names = prefab.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
            Assert.Contains("lynx_shaft_a", names);
            Assert.DoesNotContain("lid_closed", names);
        }

        [Fact]
        public void A_base_chest_whose_body_sits_under_its_closed_lid_keeps_that_lid()
        {
            Host.Start();
            var chest = ZNetScene.instance.GetPrefab("piece_chest");
            Transform body = chest.GetComponentsInChildren<Transform>(true).First(t => t.name == "body");
            Transform parent = body.parent;
            var table = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // The first build is kept so the finally block can restore it after removing the
            // rebuilt prefab from the hammer's list and destroying it. Otherwise later tests would
            // see a changed prefab and base chest.
            GameObject built = Registration.Prefab;
            // Passing true keeps the body's world pose while it moves under the closed lid, which
            // is the case whose lid must then be kept.
            body.SetParent(chest.GetComponent<Container>().m_closed.transform, true);
            try
            {
                // Clearing Registration.Prefab makes the next start build the piece again from the
                // altered chest.
                Registration.Prefab = null;
                Host.Start();
                var names = Registration.Prefab.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
                Assert.Contains("body", names);
                Assert.Contains("lid_closed", names);
                Assert.DoesNotContain("lid_open", names);
            }
            finally
            {
                body.SetParent(parent, true);
                table.m_pieces.Remove(Registration.Prefab);
                Object.DestroyImmediate(Registration.Prefab);
                Registration.Prefab = built;
            }
        }

        [Fact]
        public void Headless_server_skips_visuals_and_the_piece_still_shreds()
        {
            // click 2 raises category 0 by one tier, as Host.Cut does, and the later lines let the
            // shredder work and list the chests.
            string output = Host.RunExample("-nographics", "altuse", "click 2", "click 15", "wait 8", "chests", "quit");
            Assert.Contains("Headless server: skipping Shredder visuals", output);
            Assert.Contains("Shredded Flint knife (q1, Meadows)", output);
            // The escaped parentheses make the pattern match the literal text "(Public)".
            Assert.Matches("shredder \\(Public\\): .*Flint x2", output);
        }

        [Fact]
        public void Editing_the_config_file_in_game_updates_the_registered_piece()
        {
            var w = Host.Start();
            // The real config file is rewritten, so the finally block writes back the original
            // text and waits until the piece has a station again, which means the watcher has
            // reloaded it.
            string path = Plugin.Instance.Config.ConfigFilePath;
            string original = File.ReadAllText(path);
            var piece = ZNetScene.instance.GetPrefab("piece_pritanex").GetComponent<Piece>();
            // Edit replaces the whole BuildCost, Station and Category lines of the original text;
            // (?m) makes ^ and $ match at every line.
            string Edit(string cost, string station, string category) =>
                Regex.Replace(Regex.Replace(Regex.Replace(original, "(?m)^BuildCost = .*$", "BuildCost = " + cost),
                    "(?m)^Station = .*$", "Station = " + station), "(?m)^Category = .*$", "Category = " + category);
            try
            {
                // Stone is unknown, so only Wood:3 is kept and the piece has one requirement; the
                // log line for Stone is checked below.
                File.WriteAllText(path, Edit("Wood:3;Stone:2", "piece_workbench", "Furniture"));
                // WaitFor runs frames with real sleeps for up to 10 seconds, because the file
                // watcher reports changes on its own time.
                Host.WaitFor(w, () => piece.m_resources.Length == 1 && piece.m_category == Piece.PieceCategory.Furniture);
                Assert.Equal("Wood", piece.m_resources[0].m_resItem.name);
                Assert.Equal(3, piece.m_resources[0].m_amount);
                Assert.Equal("$piece_workbench", piece.m_craftingStation.m_name);
                Assert.Contains("BuildCost: no item called 'Stone'", Host.Log);

                // An empty cost falls back to the three-item default, hence a length of 3, and the
                // unknown station leaves m_craftingStation null.
                File.WriteAllText(path, Edit("", "anvil", ""));
                Host.WaitFor(w, () => piece.m_resources.Length == 3);
                Assert.Contains("BuildCost is empty or invalid; using the default cost", Host.Log);
                Assert.Contains("CraftingStation: no station prefab called 'anvil'", Host.Log);
                Assert.Null(piece.m_craftingStation);
            }
            finally
            {
                File.WriteAllText(path, original);
                Host.WaitFor(w, () => piece.m_craftingStation != null);
            }
        }

        [Fact]
        public void Shredder_takes_one_matching_item_and_pays_its_materials()
        {
            var w = Host.Start();
            // One tier on category 0 admits Meadows items, so the flint knife in chest1 is
            // shredded, while the one in the private chest stays.
            Host.Cut(w, (0, 1));
            w.Execute("wait 8");
            Assert.Contains("Shredded Flint knife (q1, Meadows) from Chest @", Host.Log);
            Assert.Contains("-> Wood x1, Flint x2, LeatherScraps x1", Host.Log);
            var s = Host.Piece(w);
            Assert.Equal(1, s.ShreddedCount);
            Assert.Equal("Flint knife", s.LastShredded);
            Assert.Equal(Status.NothingToDo, s.CurrentStatus);
            // The Flint x2 from the log line ends up in the shredder's own inventory.
            Assert.Equal(2, Host.Count(w.Shredder, "Flint"));
            Assert.Equal(0, Host.Count(w.Chests["chest1"], "KnifeFlint"));
            Assert.Equal(1, Host.Count(w.Chests["private"], "KnifeFlint"));
        }

        [Fact]
        public void Full_output_chest_stops_the_shredder()
        {
            var w = Host.Start();
            // 24 stacks of 50 Resin fill all 6 x 4 = 24 slots, so the shredder stops and the knife
            // stays in chest1.
            for (int i = 0; i < 24; i++) w.Execute("put shredder Resin 50");
            Host.Cut(w, (0, 1));
            w.Execute("wait 5");
            Assert.Equal(Status.OutputFull, Host.Piece(w).CurrentStatus);
            Assert.Contains("Output full", w.Shredder.GetHoverText());
            Assert.Equal(1, Host.Count(w.Chests["chest1"], "KnifeFlint"));
        }

        [Fact]
        public void Biome_tiers_come_from_materials_and_config_overrides()
        {
            var w = Host.Start();
            Host.Cut(w, (0, 1));
            w.Execute("pritanex_why");
            Assert.Contains("Bronze sword [SwordBronze] q1: Black Forest is above the Meadows cutoff | tier Black Forest", Host.Log);
            Assert.Contains("Iron sword [SwordIron] q1: Swamp is above the Meadows cutoff", Host.Log);
            // Overrides can be keyed by material (Bronze) or by prefab name (SwordIron), and can
            // give a tier or Never.
            using (Host.Setting(Plugin.Instance, "Tiers", "BiomeOverrides", "Bronze=Meadows; SwordIron=Never"))
            {
                // Clearing the log first means the checks below see only the report written under
                // the override.
                Host.Clear();
                w.Execute("pritanex_why");
                Assert.Contains("Bronze sword [SwordBronze] q1: WOULD SHRED | tier Meadows", Host.Log);
                Assert.Contains("Iron sword [SwordIron] q1: BiomeOverrides says Never", Host.Log);
            }
        }

        [Fact]
        public void Hover_text_shows_settings_hint_status_and_count()
        {
            var w = Host.Start();
            w.Execute("hover");
            // Before any cut-off the hover text gives the idle reason and no count; after one
            // shred the count appears.
            Assert.Contains("[<color=yellow><b>Shift + E</b></color>] Settings", Host.Log);
            Assert.Contains("Idle: every category is Off", Host.Log);
            Assert.DoesNotContain("shredded)", Host.Log);
            Host.Cut(w, (0, 1));
            w.Execute("wait 4");
            Assert.Contains("(1 shredded)", w.Shredder.GetHoverText());
        }

        [Fact]
        public void Why_command_reports_chest_by_chest_and_item_by_item()
        {
            var w = Host.Start();
            Host.Cut(w, (0, 1));
            w.Execute("pritanex_why");
            string log = Host.Log;
            Assert.Contains("why: Shredder status=", log);
            // Three chests are expected to be usable, and the personal chest is reported as
            // skipped.
            Assert.Equal(3, Regex.Matches(log, @"\[Chest @[0-9.]+m\] usable").Count);
            Assert.Contains("SKIPPED: personal chest (never shredded from)", log);
            Assert.Contains("Flint knife [KnifeFlint] q1: WOULD SHRED | tier Meadows, station $piece_workbench", log);
            Assert.Contains("Leather tunic [ArmorLeatherChest] q1: Armour cutoff is Off", log);
            Assert.Contains("Message (TopLeft): Shredder report written to the log", log);
        }

        [Fact]
        public void Icon_command_writes_eight_pngs_with_the_size_clamped()
        {
            var w = Host.Start();
            // A size of 10 is asked for, yet the width read below is 64, so the size is clamped
            // up.
            w.Execute("pritanex_icon 10");
            string dir = Path.Combine(Paths.ConfigPath, "PritaNex_icons");
            Assert.Contains("pritanex_icon: 8 renders written to " + dir, Host.Log);
            var files = Directory.GetFiles(dir, "shredder_yaw*.png");
            Assert.Equal(8, files.Length);
            byte[] png = File.ReadAllBytes(Path.Combine(dir, "shredder_yaw045.png"));
            // A PNG starts with 0x89 'P' 'N' 'G', and its width is the big-endian int at bytes 16
            // to 19 of the IHDR chunk.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            Assert.Equal(64, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
        }

        [Fact]
        public void Shafts_spin_while_working_burst_on_a_drop_and_run_down_when_paused()
        {
            var w = Host.Start();
            Transform shaft = w.Shredder.GetComponentsInChildren<Transform>(true).First(t => t.name == "lynx_shaft_a");
            // Step runs one frame and returns the shaft's turn in degrees; Host.Angle uses the
            // absolute dot product, so q and -q count as the same rotation.
            float Step()
            {
                var before = shaft.localRotation;
                w.Run(World.FrameTime);
                return Host.Angle(before, shaft.localRotation);
            }
            w.Execute("wait 2");
            // While idle with every category Off, the shaft turns less than 0.1 degrees a frame.
            Assert.InRange(Step(), 0f, 0.1f);
            Host.Cut(w, (0, 1));
            float burst = 0f;
            // Up to 300 frames run until one turns at least 8 degrees, the burst on a drop; the
            // peak must then fall between 8 and 9.
            for (int i = 0; i < 300 && burst < 8f; i++) burst = System.Math.Max(burst, Step());
            Assert.InRange(burst, 8f, 9f);
            Assert.NotNull(w.Shredder.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "lynx_shred_item"));
            w.Execute("wait 7");
            // After the burst, the working spin is expected at 1 to 1.3 degrees a frame.
            Assert.InRange(Step(), 1f, 1.3f);
            w.Execute("altuse");
            // The second-to-last button is clicked, then the last one saves; the status is then
            // expected to be Paused, with the shaft nearly still.
            w.Execute($"click {w.Buttons().Count - 2}");
            w.Execute($"click {w.Buttons().Count - 1}");
            w.Execute("wait 8");
            Assert.Equal(Status.Paused, Host.Piece(w).CurrentStatus);
            Assert.InRange(Step(), 0f, 0.1f);
        }

        [Fact]
        public void Unload_removes_the_patches()
        {
            var w = Host.Start();
            w.Quit();
            // Harmony's GetPatchInfo gives null when no patch is left, which ?. and ?? turn into
            // an empty owner list.
            Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), nameof(Container.Interact)))?.Owners.ToArray() ?? new string[0]);
            // With the patches gone, alt-use is expected to open the shredder as a plain
            // inventory.
            w.Execute("altuse");
            Assert.Contains("Inventory open: Shredder", Host.Log);
        }
    }
}
