using System;
using System.Collections.Generic;
using UnityEngine;

namespace PritaNex
{
    // The Shredder's salvage pipeline: item category, recipe lookup, returned materials,
    // fit check for the output chest and the payout.
    internal static class Salvage
    {
        internal const int CatCount = 5;
        internal static readonly string[] CatNames = { "Weapons", "Armour", "Shields", "Tools", "Capes" };

        private static readonly Dictionary<string, Recipe> _recipeCache = new Dictionary<string, Recipe>();
        private static ObjectDB _cacheDb; // cache cleared whenever the ObjectDB changes

        // --- what kind of gear is it? -------------------------------------------

        internal static Cat CategoryOf(ItemDrop.ItemData item)
        {
            var t = item?.m_shared;
            // Null items and items without shared data are never salvaged.
            if (t == null) return Cat.None;
            switch (t.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Pickaxes and fishing rods are typed as weapons, so their skill moves them
                    // into Tools.
                    bool tool = t.m_skillType == Skills.SkillType.Pickaxes
                             || t.m_skillType == Skills.SkillType.Fishing;
                    return tool ? Cat.Tools : Cat.Weapons;
                case ItemDrop.ItemData.ItemType.Tool:
                    return Cat.Tools;
                case ItemDrop.ItemData.ItemType.Shield:
                    return Cat.Shields;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                    return Cat.Armour;
                case ItemDrop.ItemData.ItemType.Shoulder: // capes
                    return Cat.Capes;
            }
            return Cat.None;
        }

        // --- which recipe makes it? ---------------------------------------------
        //
        // The first enabled recipe that makes the item and doesn't consume it, else
        // ObjectDB.GetRecipe. Results are cached per ObjectDB.
        internal static Recipe RecipeOf(ItemDrop.ItemData item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || item?.m_shared == null) return null;
            // A new ObjectDB instance means recipes may have changed, so cached lookups from the
            // old one are discarded.
            if (!ReferenceEquals(_cacheDb, db)) { _recipeCache.Clear(); _cacheDb = db; }

            // Keyed by the shared display-name token, not the prefab name.
            string key = item.m_shared.m_name;
            if (_recipeCache.TryGetValue(key, out Recipe cached)) return cached;

            Recipe found = null, fallback = null;
            foreach (var r in db.m_recipes)
            {
                if (r == null || r.m_item == null || !r.m_enabled) continue;
                if (r.m_item.m_itemData?.m_shared?.m_name != key) continue;
                // Upgrade-style recipes that consume their own product are skipped, so salvage
                // never hands the item back.
                if (UsesItself(r)) continue;
                found = r;
                break;
            }
            if (found == null)
            {
                Recipe r = db.GetRecipe(item);
                if (r != null && r.m_item != null && !UsesItself(r)) fallback = r;
            }

            var result = found ?? fallback;
            _recipeCache[key] = result; // negative results are cached too
            return result;
        }

        // A recipe that consumes its own product.
        private static bool UsesItself(Recipe r)
        {
            if (r?.m_resources == null || r.m_item == null) return false;
            string name = r.m_item.m_itemData?.m_shared?.m_name;
            foreach (var req in r.m_resources)
            {
                if (req?.m_resItem?.m_itemData?.m_shared?.m_name == name) return true;
            }
            return false;
        }

        // --- the payout ---------------------------------------------------------
        //
        // Every quality level's cost, scaled by stack size over what one craft makes, times share;
        // each unit of the remainder gets a bonus roll by material class.
        internal static List<Payout> Returns(ItemDrop.ItemData item, Recipe r, float share, float[] bonusByClass)
        {
            var list = new List<Payout>();
            if (r?.m_resources == null) return list;

            int q = Math.Max(1, item.m_quality);
            int stack = Math.Max(1, item.m_stack);
            // Example: a recipe making 20 from 8 of a material, shredding a stack of 15, gives
            // 8*15/20 = 6.
            int per = Math.Max(1, r.m_amount); // what one craft makes
            foreach (var req in r.m_resources)
            {
                if (req?.m_resItem == null) continue;
                if (req.m_resItem.m_itemData?.m_shared?.m_name == item.m_shared.m_name) continue; // no self-refunds

                int full = 0;
                for (int level = 1; level <= q; level++) full += req.GetAmount(level); // stars stack from 1
                full = full * stack / per; // every star level paid out, partial crafts rounded down
                if (full <= 0) continue;

                // Example: full 9 with share 0.5 keeps floor(4.5) = 4, and the other 5 units each
                // roll for a bonus.
                int kept = Mathf.FloorToInt(full * share);
                int remainder = full - kept;
                int bonus = 0;
                if (remainder > 0 && bonusByClass != null)
                {
                    int cls = Compat.MaterialClass(req.m_resItem.name);
                    // Class 0 and classes past the end of the array get no bonus, so index 0 is
                    // never read.
                    float chance = cls > 0 && cls < bonusByClass.Length ? bonusByClass[cls] : 0f;
                    if (chance > 0f)
                    {
                        for (int i = 0; i < remainder; i++)
                        {
                            if (UnityEngine.Random.value < chance) bonus++;
                        }
                    }
                }
                int amount = kept + bonus;
                if (amount <= 0) continue;

                int idx = list.FindIndex(p => p.Item == req.m_resItem); // merge same material across recipe lines
                // Read, changed and written back, so the merge also works if Payout is a value
                // type.
                if (idx >= 0) { var m = list[idx]; m.Amount += amount; list[idx] = m; }
                else list.Add(new Payout { Item = req.m_resItem, Amount = amount });
            }
            return list;
        }

        // Free space in existing stacks is used first; the remainder needs empty slots.
        internal static bool Fits(Inventory inv, List<Payout> payouts)
        {
            if (payouts.Count == 0) return true;
            int emptySlots = inv.GetEmptySlots();
            // Existing stacks are matched against the current world level, the same level Pay
            // stamps on new items.
            float wl = Game.m_worldLevel;
            foreach (var p in payouts)
            {
                ItemDrop.ItemData.SharedData s = p.Item.m_itemData.m_shared;
                int maxStack = Math.Max(1, s.m_maxStackSize);
                int fit = inv.FindFreeStackSpace(s.m_name, wl); // partial space of existing stacks counts as free space
                int rem = p.Amount - fit;
                if (rem > 0)
                {
                    // Example: 70 to add with 20 free in existing stacks and a max stack of 50
                    // leaves 50 and needs 1 slot; 51 would need 2.
                    emptySlots -= (rem + maxStack - 1) / maxStack; // stacks the remainder would open
                    // Each payout is checked against existing stacks on its own, while empty slots
                    // are shared across all of them.
                    if (emptySlots < 0) return false;
                }
            }
            return true;
        }

        // --- the move: add the materials to the output chest ---------------------
        //
        // Each payout is added in stacks of at most the item's max stack size; whatever
        // doesn't fit is dropped at dropAt.
        internal static void Pay(Inventory inv, List<Payout> payouts, Vector3 dropAt)
        {
            foreach (var p in payouts)
            {
                int remaining = p.Amount;
                int cap = Math.Max(1, p.Item.m_itemData.m_shared.m_maxStackSize);
                while (remaining > 0)
                {
                    int n = Math.Min(remaining, cap);
                    remaining -= n;
                    // Cloned per stack, so each added stack is its own ItemData.
                    ItemDrop.ItemData drop = p.Item.m_itemData.Clone();
                    drop.m_dropPrefab = p.Item.gameObject;
                    drop.m_stack = n;
                    // Salvaged materials are always quality 1, stamped with the current world
                    // level so they can merge with existing stacks.
                    drop.m_quality = 1;
                    drop.m_worldLevel = (byte)Game.m_worldLevel;
                    if (!inv.AddItem(drop))
                    {
                        // Output is full: drop the stack on the ground instead
                        ItemDrop.DropItem(drop, n, dropAt, Quaternion.identity);
                        Plugin.Log.LogWarning(string.Format(
                            "Output full while paying {0} x{1}; dropped it on the ground instead", p.Item.name, n));
                    }
                }
            }
        }

        internal static string Describe(List<Payout> payouts)
        {
            if (payouts.Count == 0) return "nothing";
            var parts = new List<string>();
            foreach (var p in payouts) parts.Add(p.Item.name + " x" + p.Amount);
            return string.Join(", ", parts);
        }
    }
}
