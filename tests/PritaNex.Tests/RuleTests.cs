// The rules the jobs rest on: biome tiers, salvage maths, the settings payload, the Shredder's
// skip reasons and the piece's config parsing.
using System.Collections.Generic;
using System.Linq;
using PritaNex.Example;
using UnityEngine;
using Xunit;

namespace PritaNex.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a bare GameObject carrying an ItemDrop whose shared name is "$" plus the given
        /// name and whose drop prefab is the object itself. The object keeps the plain name, so
        /// assertions that read Item.name or m_resItem.name see "Wood" rather than "$Wood".
        /// </summary>
        private static ItemDrop Drop(string name, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            var go = new GameObject(name);
            var d = go.AddComponent<ItemDrop>();
            d.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$" + name, m_maxStackSize = maxStack, m_itemType = type };
            d.m_itemData.m_dropPrefab = go;
            return d;
        }

        /// <summary>
        /// Turns each tuple into a Requirement with a base amount and a per-level amount. The
        /// recipe's own m_amount keeps its default unless a test sets it.
        /// </summary>
        private static Recipe Recipe(ItemDrop item, params (ItemDrop Item, int Amount, int PerLevel)[] reqs)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.m_item = item;
            r.m_resources = reqs.Select(q => new Piece.Requirement { m_resItem = q.Item, m_amount = q.Amount, m_amountPerLevel = q.PerLevel }).ToArray();
            return r;
        }

        [Fact]
        public void Tiers_place_items_by_material_override_derivation_and_name()
        {
            Host.Start();
            ItemDrop wood = Drop("Wood"), iron = Drop("Iron"), silver = Drop("Silver");
            // Wood and Iron alone give tier 3. The Iron=Plains override further down lifts the
            // same recipe to 5, so the item takes the tier of its highest material.
            Assert.Equal(3, Tiers.ItemTier("T_Plain", Recipe(Drop("T_Plain", 1), (wood, 2, 1), (iron, 5, 2))));

            ItemDrop ingot = Drop("SilverIngotX");
            // The ingot is added to ObjectDB as crafted from Silver, so its tier of 4 comes
            // through that recipe.
            ObjectDB.instance.m_recipes.Add(Recipe(ingot, (silver, 2, 0)));
            Assert.Equal(4, Tiers.ItemTier("T_Derived", Recipe(Drop("T_Derived", 1), (wood, 2, 1), (ingot, 1, 0))));

            // This material has no recipe and no override, and it still lands on tier 6 through
            // the biome word in its name.
            Assert.Equal(6, Tiers.ItemTier("T_Named", Recipe(Drop("T_Named", 1), (Drop("ShardMistlandsX"), 1, 0))));

            // One material that cannot be placed makes the whole item Unknown even though Wood is
            // known, and the miss is logged with both names.
            Assert.Equal(Tiers.Unknown, Tiers.ItemTier("T_Unknown", Recipe(Drop("T_Unknown", 1), (wood, 1, 0), (Drop("Mysterium"), 1, 0))));
            Assert.Contains("Material 'Mysterium' (in T_Unknown) has no biome", Host.Log);

            // StarDust costs 0 at the base level and only has a per-level cost, so it is left out.
            // Wood alone sets tier 1 instead of the item becoming Unknown.
            Assert.Equal(1, Tiers.ItemTier("T_Stars", Recipe(Drop("T_Stars", 1), (wood, 2, 0), (Drop("StarDust"), 0, 1))));

            // The override string is a comma list of Name=Biome pairs. Never is a valid biome, an
            // entry with two '=' is skipped, and an unknown biome is skipped with a log line.
            using (Host.Setting(Plugin.Instance, "Tiers", "BiomeOverrides", "Iron=Plains, T_Never=Never, Bad=Row=1, Wood=Moon"))
            {
                Assert.Equal(5, Tiers.ItemTier("T_Plain", Recipe(Drop("T_Plain", 1), (wood, 2, 1), (iron, 5, 2))));
                // A Never override on the crafted item's own name gives Tiers.Never whatever its
                // materials are.
                Assert.Equal(Tiers.Never, Tiers.ItemTier("T_Never", Recipe(Drop("T_Never", 1), (wood, 1, 0))));
                Assert.Contains("BiomeOverrides: ignoring 'Bad=Row=1' (expected Name=Biome)", Host.Log);
                Assert.Contains("BiomeOverrides: unknown biome 'Moon' for Wood", Host.Log);
            }
        }

        [Fact]
        public void Salvage_sorts_categories_and_picks_the_crafting_recipe()
        {
            Host.Start();
            ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None) =>
                new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type, m_skillType = skill } };
            // A two-handed weapon that uses the Pickaxes skill is filed as Tools, not Weapons, so
            // the skill is weighed before the item type.
            Assert.Equal(Cat.Tools, Salvage.CategoryOf(Item(ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes)));
            Assert.Equal(Cat.Weapons, Salvage.CategoryOf(Item(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows)));
            Assert.Equal(Cat.Capes, Salvage.CategoryOf(Item(ItemDrop.ItemData.ItemType.Shoulder)));
            Assert.Equal(Cat.None, Salvage.CategoryOf(Item(ItemDrop.ItemData.ItemType.Material)));

            ItemDrop axe = Drop("AxeX", 1), wood = Drop("Wood");
            // The upgrade recipe lists the axe among its own requirements and is registered first.
            // RecipeOf still returns the recipe that crafts the axe from Wood alone.
            var upgrade = Recipe(axe, (axe, 1, 0), (wood, 1, 0));
            var craft = Recipe(axe, (wood, 4, 2));
            ObjectDB.instance.m_recipes.Add(upgrade);
            ObjectDB.instance.m_recipes.Add(craft);
            Assert.Same(craft, Salvage.RecipeOf(axe.m_itemData));
        }

        [Fact]
        public void Salvage_pays_every_quality_level_by_stack_and_share()
        {
            Host.Start();
            ItemDrop wood = Drop("Wood"), iron = Drop("Iron"), sword = Drop("SwordX", 1);
            var item = sword.m_itemData.Clone();
            item.m_quality = 3;
            // At quality 3 the first Wood row costs 2+1+1=4 and the last Wood row costs 2, for 6.
            // Iron costs 20+10+10=40. The sword's own row is dropped, both Wood rows merge, and a
            // share of 0.5 gives Wood 3 and Iron 20.
            var pay = Salvage.Returns(item, Recipe(sword, (wood, 2, 1), (iron, 20, 10), (sword, 1, 0), (wood, 2, 0)), 0.5f, null);
            Assert.Equal(new[] { "Wood x3", "Iron x20" }, pay.Select(p => p.Item.name + " x" + p.Amount));

            ItemDrop arrow = Drop("ArrowX", 100);
            var arrows = arrow.m_itemData.Clone();
            arrows.m_stack = 15;
            var r = Recipe(arrow, (wood, 8, 0));
            r.m_amount = 20;
            // The recipe makes 20 arrows for 8 Wood, so a stack of 15 at a full share returns
            // 8×15/20 = 6.
            Assert.Equal(6, Salvage.Returns(arrows, r, 1f, null).Single().Amount);
        }

        [Fact]
        public void Fits_counts_partly_filled_stacks_and_pay_drops_the_overflow()
        {
            var w = Host.Start();
            ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            ItemDrop flint = ObjectDB.instance.GetItemPrefab("Flint").GetComponent<ItemDrop>();
            // Two slots. Wood at 45 leaves 5 free on the part-filled stack and 50 in the empty
            // slot, so 55 Wood fits exactly. One Flint then needs a third slot, so Fits turns
            // false.
            var inv = new Inventory("test", null, 2, 1);
            var stack = wood.m_itemData.Clone();
            stack.m_stack = 45;
            inv.AddItem(stack);
            var pay = new List<Payout> { new Payout { Item = wood, Amount = 55 } };
            Assert.True(Salvage.Fits(inv, pay));
            pay.Add(new Payout { Item = flint, Amount = 1 });
            Assert.False(Salvage.Fits(inv, pay));

            // Pay still adds all of the Wood, bringing the total to 100. The Flint that no longer
            // fits is spawned at the given position and logged.
            Salvage.Pay(inv, pay, new Vector3(0f, 1f, 0f));
            Assert.Equal(100, inv.GetAllItems().Sum(i => i.m_stack));
            Assert.Contains("Output full while paying Flint x1; dropped it on the ground instead", Host.Log);
            // The spawned Flint is the only ItemDrop object in the scene, which shows the Wood was
            // never dropped.
            var dropped = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single();
            Assert.Equal("$item_flint", dropped.m_itemData.m_shared.m_name);
        }

        [Fact]
        public void Settings_survive_the_package_round_trip_with_any_category_count()
        {
            // Five cutoffs plus radius, rarity and paused, written in that order and read back
            // from the raw bytes.
            var s = new ShredSettings { Cut = new[] { 1, 2, 3, 4, 5 }, Radius = 12.5f, MaxRarity = 2, Paused = true };
            var p = new ZPackage();
            s.Write(p);
            var back = ShredSettings.Read(new ZPackage(p.GetArray()));
            Assert.Equal(s.Cut, back.Cut);
            Assert.Equal((12.5f, 2, true), (back.Radius, back.MaxRarity, back.Paused));

            // The hand-built package copies the wire layout: the count, that many ints, then a
            // float, an int and a bool. Read keeps the first five cutoffs, yet Radius is still 9,
            // so the two extra ints are consumed rather than mistaken for the radius.
            var longer = new ZPackage();
            longer.Write(7);
            for (int i = 0; i < 7; i++) longer.Write(i + 1);
            longer.Write(9f);
            longer.Write(1);
            longer.Write(false);
            var read = ShredSettings.Read(new ZPackage(longer.GetArray()));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, read.Cut);
            Assert.Equal(9f, read.Radius);
        }

        [Fact]
        public void Shredder_skips_with_its_reasons()
        {
            var w = Host.Start();
            // Sets category 0 to cutoff 1, which makes Weapons "Meadows and below". Every other
            // category stays Off, which is why the leather tunic is reported as Off.
            Host.Cut(w, (0, 1));
            w.Place("piece_chest", "far", new Vector3(10.5f, 0f, 0f), World.PlayerId);
            // A second Shredder close by makes chests that both can reach report "another
            // Shredder".
            w.Place("piece_pritanex", "other", new Vector3(-2f, 0f, 0f), World.PlayerId);
            w.Chests["chest2"].SetInUse(true);
            // With the forge gone, the bronze sword fails the station check once its tier passes.
            UnityEngine.Object.Destroy(GameObject.Find("forge"));
            w.Run(World.FrameTime);
            w.Execute("pritanex_why");
            string log = Host.Log;
            Assert.Contains("SKIPPED: out of range", log);
            Assert.Contains("SKIPPED: another Shredder", log);
            Assert.Contains("SKIPPED: open by a player", log);
            Assert.Contains("Bronze sword [SwordBronze] q1: Black Forest is above the Meadows cutoff", log);
            Assert.Contains("Leather tunic [ArmorLeatherChest] q1: Armour cutoff is Off", log);
            // With the bronze sword forced to Meadows it clears the tier check and is then stopped
            // by the missing forge, so the tier is checked before the station.
            using (Host.Setting(Plugin.Instance, "Tiers", "BiomeOverrides", "SwordBronze=Meadows"))
            {
                Host.Clear();
                w.Execute("pritanex_why");
                Assert.Contains("Bronze sword [SwordBronze] q1: its crafting/repair station isn't within range", Host.Log);
                Assert.Contains("Flint knife [KnifeFlint] q1: WOULD SHRED", Host.Log);
            }
        }

        [Fact]
        public void Piece_config_parses_cost_station_and_tab()
        {
            Host.Start();
            var piece = ZNetScene.instance.GetPrefab("piece_pritanex").GetComponent<Piece>();
            // Host.Set returns the previous value, and the finally block restores all three values
            // and re-applies them. BuildCost splits on ';' and ','. A missing amount or a 0
            // becomes 1, spaces are trimmed, and an unknown item is logged and dropped.
            string cost = Host.Set(Plugin.Instance, "Piece", "BuildCost", "Wood:5;Iron, Flint:0 ,Nope:2");
            string station = Host.Set(Plugin.Instance, "Piece", "Station", "");
            // Category names are matched without regard to case, so "furniture" gives
            // PieceCategory.Furniture.
            string category = Host.Set(Plugin.Instance, "Piece", "Category", "furniture");
            try
            {
                Registration.ApplyPieceConfig();
                Assert.Equal(new[] { "Wood x5", "Iron x1", "Flint x1" }, piece.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
                Assert.Contains("BuildCost: no item called 'Nope'", Host.Log);
                Assert.Null(piece.m_craftingStation);
                Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);

                // A name that isn't a built-in category gets a value above Max. A different name
                // gets a different value, and asking for "4Tab" again gives back the same value.
                Host.Set(Plugin.Instance, "Piece", "Category", "4Tab");
                Registration.ApplyPieceConfig();
                var custom = piece.m_category;
                Assert.True(custom > Piece.PieceCategory.Max);
                Host.Set(Plugin.Instance, "Piece", "Category", "MyTab");
                Registration.ApplyPieceConfig();
                Assert.NotEqual(custom, piece.m_category);
                Host.Set(Plugin.Instance, "Piece", "Category", "4Tab");
                Registration.ApplyPieceConfig();
                Assert.Equal(custom, piece.m_category);
            }
            finally
            {
                Host.Set(Plugin.Instance, "Piece", "BuildCost", cost);
                Host.Set(Plugin.Instance, "Piece", "Station", station);
                Host.Set(Plugin.Instance, "Piece", "Category", category);
                Registration.ApplyPieceConfig();
            }
        }
    }
}
