// The settings window (job 6) and the access rules it and the Shredder rest on.
using System;
using System.Linq;
using HarmonyLib;
using PritaNex.Example;
using UnityEngine;
using Xunit;

namespace PritaNex.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Window_edits_a_copy_and_save_sends_it_to_the_owner()
        {
            var w = Host.Start();
            // Alt-use on the Shredder opens the window. Buttons are numbered in brackets, and
            // clicking 2 steps the Weapons cutoff from Off to Meadows, which stores Cut[0] as 1.
            w.Execute("altuse");
            Assert.True(SettingsUI.IsOpen);
            Assert.Contains("Weapons  [1] <  Off  [2] >", w.WindowLines());
            w.Execute("click 2");
            w.Execute("click 12");
            Assert.Contains("Weapons  [1] <  Meadows and below  [2] >", w.WindowLines());
            Assert.Contains("Work radius  [11] <  11 m  [12] >", w.WindowLines());
            // The preview ring follows the unsaved radius. After one frame its first dash sits 11
            // m out on the ground plane.
            var ring = UnityEngine.Object.FindObjectsOfType<RadiusRing>().Single();
            Assert.Equal(11f, ring.Radius);
            w.Run(World.FrameTime);
            Transform dash = ring.transform.GetChild(0);
            Assert.Equal(11f, new Vector3(dash.position.x, 0f, dash.position.z).magnitude, 2);
            // The stored settings are still 0, so edits stay in the window's copy until button 15
            // saves them.
            Assert.Equal(0, Host.Piece(w).ReadSettings().Cut[0]);
            w.Execute("click 15");
            Assert.False(SettingsUI.IsOpen);
            var saved = Host.Piece(w).ReadSettings();
            Assert.Equal(1, saved.Cut[0]);
            Assert.Equal(11f, saved.Radius);
            // Saving closes the window, logs the player's name with the changed values and removes
            // the ring.
            Assert.Contains("Shredder settings saved by Ragnar: Weapons<=Meadows, radius 11m", Host.Log);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<RadiusRing>());
        }

        [Fact]
        public void Window_closes_on_cancel_escape_walking_away_death_and_inventory()
        {
            var w = Host.Start();
            Action[] closers =
            {
                () => w.Execute("click 16"),
                () => w.Execute("key escape"),
                () => w.Execute("move 9"),
                () => { w.Player.SetHealth(0f); w.Run(World.FrameTime); },
                () => w.Execute("use"),
            };
            // Each round restores health, steps back within reach, hides the inventory, then
            // reopens and changes a cutoff so there is an edit to throw away. The final Cut[0] of
            // 0 shows that no closer saved. Menu staying hidden shows that escape closed only the
            // window.
            foreach (Action close in closers)
            {
                w.Player.SetHealth(100f);
                w.Execute("move 2");
                InventoryGui.instance.Hide();
                w.Execute("altuse");
                w.Execute("click 2");
                Assert.True(SettingsUI.IsOpen);
                close();
                Assert.False(SettingsUI.IsOpen);
                Assert.False(Menu.IsVisible());
            }
            Assert.Equal(0, Host.Piece(w).ReadSettings().Cut[0]);
        }

        [Fact]
        public void While_open_nothing_is_hovered_and_the_store_counts_as_visible()
        {
            var w = Host.Start();
            // m_hovering is private, so a Harmony field accessor reads it. While the window is
            // open the hover target is cleared and StoreGui reports visible. Both return once the
            // window is cancelled.
            var hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
            Assert.NotNull(hovering(w.Player));
            w.Execute("altuse");
            w.Run(World.FrameTime);
            Assert.Null(hovering(w.Player));
            Assert.True(StoreGui.IsVisible());
            w.Execute("click 16");
            Assert.NotNull(hovering(w.Player));
            Assert.False(StoreGui.IsVisible());
        }

        [Fact]
        public void Alt_use_without_access_shows_cant_open_and_opens_nothing()
        {
            var w = Host.Start();
            // A private Shredder built by someone else gives the standard can't-open message and
            // opens neither the window nor the inventory.
            w.Shredder.m_privacy = Container.PrivacySetting.Private;
            w.Shredder.GetComponent<Piece>().SetCreator(World.OtherPlayerId);
            w.Execute("altuse");
            Assert.Contains("Message (Center): $msg_cantopen", Host.Log);
            Assert.False(SettingsUI.IsOpen);
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void Wards_block_the_builder_unless_he_placed_or_is_permitted_on_them()
        {
            var w = Host.Start();
            Host.Cut(w, (0, 3), (1, 1), (2, 1), (3, 1), (4, 2));
            // Places a workbench with an enabled 1.5 m ward one unit beside chest3, owned by the
            // given player.
            PrivateArea Ward(long creator)
            {
                var go = w.Place("piece_workbench", "ward", w.Chests["chest3"].transform.position + Vector3.right, creator);
                var ward = go.AddComponent<PrivateArea>();
                ward.m_radius = 1.5f;
                ward.SetEnabled(true);
                return ward;
            }
            var theirs = Ward(World.OtherPlayerId);
            w.Execute("pritanex_why");
            Assert.Contains("SKIPPED: behind a ward the builder can't access", Host.Log);
            // While the other player's ward covers it, chest3 keeps its 3 items and no
            // single-stack items show up in chest1.
            w.Execute("wait 20");
            Assert.Equal(3, w.Chests["chest3"].GetInventory().NrOfItems());
            Assert.Equal(0, w.Chests["chest1"].GetInventory().GetAllItems().Count(i => i.m_shared.m_maxStackSize == 1));

            // Once the builder is permitted on that ward and a second ward he placed is added, the
            // chest is no longer reported as warded.
            theirs.AddPermitted(World.PlayerId, "Ragnar");
            Ward(World.PlayerId);
            Host.Clear();
            w.Execute("pritanex_why");
            Assert.DoesNotContain("SKIPPED: behind a ward", Host.Log);
        }
    }
}
