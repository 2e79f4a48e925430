// The optional mods through their stand-ins: PoV's rarity cap, protections, bonus and share;
// Kvist's label and nests; item drawers.
using System.Linq;
using BepInEx.Bootstrap;
using PritaNex.Example;
using Xunit;

namespace PritaNex.Tests
{
    /// <summary>
    /// Starts the example world with optional mods loaded by name through Host.Start, then checks
    /// how the shredder treats their items and containers, using the settings window's lines, the
    /// captured log and chest contents. Cut-offs are set with Host.Cut, which opens the settings
    /// window, clicks a category's button once per tier step and saves. pritanex_why then writes a
    /// per-item and per-chest report into the captured log.
    /// </summary>
    public class CompatTests
    {
        [Fact]
        public void PoV_items_above_the_cap_unique_socketed_and_unidentified_are_kept()
        {
            var w = Host.Start("pov");
            w.Execute("altuse");
            Assert.Contains(w.WindowLines(), l => l.StartsWith("PoV rarity  [13] <  Common only"));
            Assert.Contains("Salvage bonus: Ragnar's  ·  Save to use yours", w.WindowLines());
            w.Execute("click 18");
            // Emptying chest1 first leaves only the four knives put next, so a final count of 4
            // means none of them was shredded.
            w.Chests["chest1"].GetInventory().GetAllItems().Clear();
            foreach (string data in new[] { "pov_rarity=1", "pov_rarity=3", "pov_sockets=Ruby,-", "pov_unidentified=1" })
                w.Execute("put chest1 KnifeFlint " + data);
            // (0, 1) clicks button 2 once: category 0 goes up one tier, then the last button
            // saves.
            Host.Cut(w, (0, 1));
            w.Execute("pritanex_why");
            Assert.Contains("q1: rarity above the allowed maximum", Host.Log);
            Assert.Contains("q1: unique/legendary (always protected)", Host.Log);
            Assert.Contains("q1: has a socketed gem", Host.Log);
            Assert.Contains("q1: unidentified", Host.Log);
            w.Execute("wait 10");
            Assert.Equal(4, w.Chests["chest1"].GetInventory().NrOfItems());
        }

        [Fact]
        public void PoV_bonus_is_stamped_by_the_builder_and_rolled_by_material_class_at_PoV_share()
        {
            var w = Host.Start("pov");
            var s = Host.Piece(w);
            Assert.Equal("Ragnar", s.BonusBy);
            Assert.Equal(new[] { 0f, 0.1f, 0.2f, 0.3f, 0.4f }, s.Bonus());
            var pov = Chainloader.PluginInfos["pov.loot"].Instance;
            // The scope puts the old BonusChances value back on dispose, even when an assert
            // fails, so later tests see the default.
            using (Host.Setting(pov, "Salvage", "BonusChances", "0,0,1,0,0"))
            {
                // (0, 3) clicks button 2 three times, raising category 0 three tier steps, which
                // reaches the Swamp-tier iron sword checked below.
                Host.Cut(w, (0, 3));
                Assert.Equal(new[] { 0f, 0f, 1f, 0f, 0f }, s.Bonus());
                w.Chests["chest1"].GetInventory().GetAllItems().Clear();
                w.Execute("wait 8");
                Assert.Contains("Shredded Iron sword (q1, Swamp) from Chest", Host.Log);
                Assert.Contains("-> Wood x1, Iron x20, LeatherScraps x1", Host.Log);
            }
        }

        [Fact]
        public void Kvist_label_is_set_once_and_nests_and_drawers_are_never_scanned()
        {
            var w = Host.Start("kvist", "drawers");
            // The label key is hashed like every other ZDO key, with the stable FNV-1a hash of its
            // name.
            var label = "kvist_label".GetStableHashCode();
            var zdo = w.Shredder.GetComponent<ZNetView>().GetZDO();
            w.Execute("wait 1");
            Assert.Equal("sort_me", zdo.GetString(label, ""));
            Assert.Contains(w.Shredder, Kvist.KvistPlugin.Indexed.Keys);
            // After the label is cleared and frames run, it is expected to stay empty, so the
            // label is written only once.
            zdo.Set(label, "");
            w.Execute("wait 6");
            Assert.Equal("", zdo.GetString(label, ""));

            Host.Cut(w, (0, 1));
            w.Execute("pritanex_why");
            Assert.Contains("SKIPPED: Kvist's nest", Host.Log);
            Assert.Contains("SKIPPED: item drawer", Host.Log);
            w.Execute("wait 20");
            // The knife leaves chest1, but the ones in the nest and the drawer stay, because both
            // were skipped.
            Assert.Equal(0, Host.Count(w.Chests["chest1"], "KnifeFlint"));
            Assert.Equal(1, Host.Count(w.Chests["nest"], "KnifeFlint"));
            Assert.Equal(1, Host.Count(w.Chests["drawer"], "KnifeFlint"));
        }
    }
}
