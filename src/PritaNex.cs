using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PritaNex
{
    internal enum Status
    {
        Idle,
        Working,
        Paused,
        OutputFull,
        NothingToDo
    }

    // Item categories the shredder can handle.
    //   Weapons   Bows, swords, etc. Whatever counts as a weapon in game.
    //   Armour    Chest, legs and helmet.
    //   Shields
    //   Tools     Pickaxes, hoes, etc.
    //   Capes
    internal enum Cat
    {
        None = -1,
        Weapons = 0,
        Armour = 1,
        Shields = 2,
        Tools = 3,
        Capes = 4
    }

    // Output for one shredded item: the raw ingredients the
    // player would have got back at the workbench.
    internal struct Payout
    {
        public ItemDrop Item;
        public int Amount;
    }

    /// <summary>
    /// Tier numbers: 1 to 8 are biomes and index Names, 0 is Off, -1 is Unknown, 99 is Never.
    /// Name() turns each back into text.
    /// </summary>
    internal static class Tiers
    {
        // Off, Unknown and Never are not counted in `Max`.
        internal const int Off = 0;
        internal const int Unknown = -1;
        internal const int Never = 99;

        // 1-8, in game order
        internal static readonly string[] Names =
        {
            "Off", "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North"
        };

        private static readonly Dictionary<string, int> BiomeWords = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Meadows", 1 }, { "BlackForest", 2 }, { "Black Forest", 2 }, { "Swamp", 3 },
            { "Mountain", 4 }, { "Mountains", 4 }, { "Ocean", 3 }, { "Plains", 5 },
            { "Mistlands", 6 }, { "Ashlands", 7 }, { "DeepNorth", 8 }, { "Deep North", 8 },
            { "Never", Never }
        };

        private static readonly Dictionary<string, int> Materials = Build(

            // Meadows: meadow drops, starter wood and stone
            (1,
             "FoxPelt_TW,ShardEikthyr_TW,Wood,Stone,Flint,LeatherScraps,DeerHide,Resin,Feathers,HardAntler,Raspberry,Mushroom,Dandelion,TrophyDeer,TrophyBoar,TrophyNeck,TrophyEikthyr,Honey,Coal"),

            // Black Forest
            (2,
             "Copper,Tin,Bronze,BronzeNails,TrollHide,FineWood,RoundLog,BoneFragments,GreydwarfEye,SurtlingCore,Ruby,ShardElder_TW,EnchantedWoodBlackForest_TW,AncientSeed,Thistle,TrophyGreydwarf,TrophyGreydwarfBrute,TrophyGreydwarfShaman,TrophyFrostTroll,TrophySkeleton,TrophyTheElder,CryptKey,CopperOre,TinOre,Blueberries,Carrot,TrophyBjorn,BjornHide,BjornPaw"),

            // Swamp
            (3,
             "Iron,IronNails,Chain,ElderBark,Guck,Root,Bloodbag,Ooze,Entrails,WitheredBone,IronScrap,IronOre,TrophyDraugr,TrophyDraugrElite,TrophyLeech,TrophyBlob,TrophyWraith,TrophySurtling,TrophyAbomination,TrophyBonemass,Wishbone,SwampKey,Turnip,TrophyKvastur,Chitin,SerpentScale,TrophySerpent,TrophyLeviathan,ShardBonemass_TW,EnchantedWoodSwamp_TW"),

            // Mountain
            (4,
             "Silver,SilverOre,WolfPelt,WolfFang,WolfClaw,WolfHairBundle,Obsidian,FreezeGland,DragonTear,Crystal,JuteRed,TrophyWolf,TrophyHatchling,TrophyFenring,TrophyCultist,TrophyUlv,TrophySGolem,TrophyDragonQueen,DragonEgg,Onion,TrophyCultist_Hildir,FenrisHair,FenrisClaw,YmirRemains,ShardModer_TW,EnchantedWoodMountain_TW"),

            // Plains
            (5,
             "BlackMetal,BlackMetalScrap,LinenThread,Flax,Needle,LoxPelt,Tar,YagluthDrop,GoblinTotem,Barley,TrophyLox,TrophyDeathsquito,TrophyGoblin,TrophyGoblinBrute,TrophyGoblinShaman,TrophyGrowth,TrophyGoblinKing,TrophyGoblinBruteBrosShaman,TrophyGoblinBruteBrosBrute,UndeadBjornRibcage,TrophyBjornUndead,LoxBone_TW,ProwlerFang_TW,TrophyProwler_TW,ShardYagluth_TW,EnchantedWoodPlains_TW"),

            // Mistlands
            (6,
             "Carapace,Eitr,Sap,ScaleHide,Mandible,YggdrasilWood,JuteBlue,BlackMarble,RoyalJelly,Wisp,Bilebag,BlackCore,Fiddleheadfern,DvergrNeedle,QueenDrop,MechanicalSpring,Softtissue,BlackSoup,TrophySeeker,TrophySeekerBrute,TrophyGjall,TrophyDvergr,TrophyHare,TrophySeekerQueen,DvergrKeyFragment,GiantBloodSack,TrophyTick,TrophyFallenValkyrie_old,VenomousFang_TW,DarkCrystal_TW,Amethyst_TW,ShardQueen_TW,EnchantedWoodMistlands_TW"),

            // Ashlands
            (7,
             "FlametalNew,Flametal,FlametalOreNew,FlametalOre,CharredBone,AskHide,AskBladder,CelestialFeather,MorgenSinew,MorgenHeart,GemstoneRed,GemstoneBlue,GemstoneGreen,Blackwood,CharcoalResin,CeramicPlate,ProustitePowder,BellFragment,Grausten,MoltenCore,BonemawSerpentTooth,CharredCogwheel,TrophyCharredMelee,TrophyCharredArcher,TrophyCharredMage,TrophyFallenValkyrie,TrophyAsksvin,TrophyVolture,TrophyMorgen,TrophyBonemawSerpent,TrophyFader,FaderDrop,Pot_Shard_Red,PowderedDragonEgg,SulfurStone,DyrnwynBladeFragment,DyrnwynHiltFragment,DyrnwynTipFragment,ShardFader_TW,EnchantedWoodAshlands_TW"));

        /// <summary>
        /// Names has Max + 1 entries, so every tier from 0 to Max indexes it directly.
        /// </summary>
        internal const int Max = 8;

        // Name=Biome rows the user supplied, parsed once per change
        private static Dictionary<string, int> _overrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static string _overridesSource;

        // Unknown materials we have already warned about, so a missing mod does not spam the log
        private static readonly HashSet<string> _reportedUnknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Memo for unknown items, so the big fallback recipe chain runs once per piece
        private static readonly Dictionary<string, int> _derived = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Biome named in the piece name, for items with no recipe and no known material
        private static readonly (string Word, int Tier)[] NameWords =
        {
            ("DeepNorth", Tiers.Max), ("Ashlands", 7), ("Mistlands", 6), ("Plains", 5),
            ("Mountain", 4), ("Swamp", 3), ("BlackForest", 2), ("Meadows", 1)
        };

        private static Dictionary<string, int> Build(params (int Tier, string Names)[] rows)
        {
            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach ((int tier, string names) in rows)
            {
                // Empty names from doubled or trailing commas are skipped.
                foreach (string raw in names.Split(','))
                {
                    string name = raw.Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    // Keep the highest tier when a name shows up twice (Ashlands wins over Meadows)
                    if (!map.TryGetValue(name, out int existing) || tier > existing)
                    {
                        map[name] = tier;
                    }
                }
            }

            return map;
        }

        private static void RefreshOverrides()
        {
            string source = Cfg.BiomeOverrides ?? "";
            // _overridesSource starts as null, so the first call always parses, even when the
            // setting is empty. After that an unchanged string returns at once, which lets every
            // lookup call this.
            if (source == _overridesSource)
            {
                return;
            }

            _overridesSource = source;
            Dictionary<string, int> fresh = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in source.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A row with no '=' or with more than one is rejected whole. A name given twice
                // keeps its last row.
                string[] kv = part.Split('=');
                if (kv.Length != 2)
                {
                    Plugin.Log.LogWarning($"BiomeOverrides: ignoring '{part.Trim()}' (expected Name=Biome)");
                    continue;
                }

                string name = kv[0].Trim();
                // Biome words match without regard to case. "Never" maps to tier 99, and "Off" is
                // not accepted here.
                if (!BiomeWords.TryGetValue(kv[1].Trim(), out int tier))
                {
                    Plugin.Log.LogWarning($"BiomeOverrides: unknown biome '{kv[1].Trim()}' for {name}");
                    continue;
                }

                fresh[name] = tier;
            }

            _overrides = fresh;
            // Derived tiers were worked out under the previous overrides, so they are dropped with
            // them. Materials already reported as unknown stay reported.
            _derived.Clear();
            if (fresh.Count > 0)
            {
                Plugin.Log.LogInfo($"BiomeOverrides: {fresh.Count} entries");
            }
        }

        // Biome of a material, or Unknown if it is not in the table
        internal static int MaterialTierOf(string prefab)
        {
            RefreshOverrides();
            return MaterialTier(prefab);
        }

        private static int MaterialTier(string prefab)
        {
            // User rows win, so they can correct or extend the built in table
            if (_overrides.TryGetValue(prefab, out int overrideTier))
            {
                return overrideTier;
            }

            return Materials.TryGetValue(prefab, out int tier) ? tier : Unknown;
        }

        internal static int ItemTier(string itemPrefab, Recipe recipe)
        {
            return ItemTier(itemPrefab, recipe, 0);
        }

        // For an ingredient with no table entry and a recipe of its own (modded variant of
        // something the table knows); anything left over falls back to the biome named in
        // its prefab name.
        private static int DerivedTier(ItemDrop res, int depth)
        {
            string name = res.name;
            if (_derived.TryGetValue(name, out int cached))
            {
                return cached;
            }

            int derived = Unknown;
            // The depth cap bounds the chain ItemTier → DerivedTier → ItemTier. An ingredient is
            // not cached until it returns, so a recipe that leads back to itself would otherwise
            // recurse without end. From the public entry at depth 0, recipes are followed at
            // depths 0, 1 and 2; at depth 3 only the name fallback is tried.
            if (depth < 3 && res.m_itemData != null)
            {
                Recipe recipe = Salvage.RecipeOf(res.m_itemData);
                if (recipe != null)
                {
                    // quiet keeps unknown materials deep in a sub-recipe out of the log. The
                    // nested call still returns Unknown at the first one, which sends this
                    // ingredient on to the name fallback.
                    derived = ItemTier(name, recipe, depth + 1, quiet: true);
                }
            }

            if (derived == Unknown)
            {
                // Highest tier first, so a name holding two biome words gets the higher one.
                // "Mountain" also matches "Mountains".
                foreach ((string word, int tier) in NameWords)
                {
                    if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        derived = tier;
                        break;
                    }
                }
            }

            // Unknown is cached as well, so an ingredient that neither a recipe nor its name can
            // place is not worked out again on every lookup. The cache lasts until the overrides
            // text changes.
            _derived[name] = derived;
            return derived;
        }

        private static int ItemTier(string itemPrefab, Recipe recipe, int depth, bool quiet = false)
        {
            RefreshOverrides();
            // Per item override wins over everything else
            if (!string.IsNullOrEmpty(itemPrefab) && _overrides.TryGetValue(itemPrefab, out int itemOverride))
            {
                return itemOverride;
            }

            if (recipe?.m_resources == null)
            {
                return Unknown;
            }

            int max = 0;
            bool onlyUnknownTrophy = false;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null)
                {
                    continue;
                }

                if (req.m_amount <= 0 && req.m_amountPerLevel <= 0)
                {
                    continue;
                }

                string mat = req.m_resItem.name;

                // TW upgrader-only requirements are extra 0/1 flags, not real ingredients.
                if (mat.StartsWith("Upgrader", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int tier = MaterialTier(mat);
                // Only ingredients with a base amount are derived; per-level-only ones are dropped
                // just below instead.
                if (tier == Unknown && req.m_amount > 0)
                {
                    // Not in the table, but it may be a base material with a recipe
                    // of its own (e.g. a modded ore variant). Derive from that before
                    // giving up.
                    tier = DerivedTier(req.m_resItem, depth);
                }

                if (tier == Unknown && req.m_amount <= 0)
                {
                    // Per level requirements (levelling stars) are not ingredients;
                    // counting them would mark the whole item unknown.
                    continue;
                }

                // This runs after derivation, so a mod trophy whose name holds a biome word is
                // placed by that word instead of being skipped.
                if (tier == Unknown && mat.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                {
                    // Mod bosses ship their own trophies; not unknown, just skipped
                    onlyUnknownTrophy = true;
                    continue;
                }

                if (tier == Unknown)
                {
                    // Never guess an item's level from a material we have not seen before
                    // (a new mod, or one we mis-spelled). Better to flag it and let the
                    // player decide than to file it under the wrong biome.
                    if (!quiet && _reportedUnknown.Add(mat))
                    {
                        Plugin.Log.LogInfo($"Material '{mat}' (in {itemPrefab}) has no biome, so items made with it are never shredded. To allow them, add '{mat}=<Biome>' to BiomeOverrides.");
                    }

                    // The first unknown material ends the item at once, so later ingredients are
                    // neither checked nor logged. _reportedUnknown.Add is false for a name already
                    // seen, so each material is logged once for the life of the process, whatever
                    // its case.
                    return Unknown;
                }

                // The highest ingredient tier wins, so one material overridden to Never (99) puts
                // the whole item at Never.
                if (tier > max)
                {
                    max = tier;
                }
            }

            if (max == 0 && onlyUnknownTrophy && Cfg.Verbose)
            {
                Plugin.Log.LogInfo($"{itemPrefab}: only unknown trophies in its recipe, so its biome is unknown");
            }

            // max stays 0 when every ingredient was skipped (no amount, upgrader flag, per-level
            // only, or unknown trophy). That case is Unknown, not Off.
            return max == 0 ? Unknown : max;
        }

        internal static string Name(int tier)
        {
            if (tier == Never)
            {
                return "Never";
            }

            if (tier < 0)
            {
                return "Unknown";
            }

            return tier < Names.Length ? Names[tier] : tier.ToString();
        }
    }

    // Spins the shredder shafts and animates each shredded item dropping into the machine
    public class ShredderVisual : MonoBehaviour
    {
        // Child names inside the piece_pritanex prefab
        internal const string ShaftAName = "lynx_shaft_a";
        internal const string ShaftBName = "lynx_shaft_b";
        internal const string ThroatName = "lynx_throat";
        internal const string MouthName = "lynx_mouth";

        private Transform _shaftA;
        private Transform _shaftB;
        private Transform _throat;
        private Transform _mouth;

        private ShredderPiece _piece;
        private float _speed;
        private float _angle;
        private float _burst;

        private const float IdleSpeed = 35f;
        private const float BurstSpeed = 260f;

        private void Awake()
        {
            _shaftA = Find(ShaftAName);
            _shaftB = Find(ShaftBName);
            _throat = Find(ThroatName);
            _mouth = Find(MouthName);
            _piece = GetComponent<ShredderPiece>();
        }

        // Inactive children are found too
        private Transform Find(string n)
        {
            // GetComponentsInChildren includes this object itself, and the first match in
            // hierarchy order wins.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == n)
                {
                    return t;
                }
            }

            return null;
        }

        private void Update()
        {
            // Without both shafts nothing spins, though drops still play.
            if (_shaftA == null || _shaftB == null)
            {
                return;
            }

            float target = 0f;
            if (_piece != null && _piece.Valid)
            {
                Status s = _piece.CurrentStatus;
                // Only Working and NothingToDo spin at idle speed. Idle, Paused and OutputFull let
                // the shafts run down unless a burst is active.
                if (s == Status.Working || s == Status.NothingToDo)
                {
                    target = IdleSpeed;
                }
            }

            if (_burst > 0f)
            {
                _burst -= Time.deltaTime;
                target = BurstSpeed;
            }

            // Spin-up is faster than spin-down. Going from 35 to 260 deg/s takes 225 / 900 = 0.25
            // s, while going from 260 back to 0 takes 260 / 250 ≈ 1.04 s.
            _speed = Mathf.MoveTowards(_speed, target, (target > _speed ? 900f : 250f) * Time.deltaTime);
            // Below this speed the shafts hold their last angle instead of creeping.
            if (_speed <= 0.01f)
            {
                return;
            }

            // Wrapping at 360 keeps the angle small, so float precision does not wear down over a
            // long session.
            _angle = (_angle + _speed * Time.deltaTime) % 360f;

            // A blade mesh with the same angle on both shafts meets itself every
            // 180 degrees instead of passing, so the second shaft is offset.
            _shaftA.localRotation = Quaternion.Euler(_angle, 0f, 0f);
            _shaftB.localRotation = Quaternion.Euler(-_angle + 22.5f, 0f, 0f);
        }

        // Candidate vanilla prefabs, one picked at random per effect
        private static readonly string[] ClangSounds = { "sfx_metal_blocked", "sfx_metal_shield_blocked", "sfx_sword_hit", "sfx_spear_hit" };
        private static readonly string[] KnockSounds = { "sfx_build_hammer_metal", "sfx_metal_blocked", "sfx_spear_hit", "sfx_sword_hit" };
        private static readonly string[] SparkVfx = { "vfx_HitSparks" };
        private static readonly string[] ChipVfx = { "vfx_RockHit" };

        private enum Kind { Clang, Knock, Spark }

        // Longest axis of the last built item model, in its own space
        private Vector3 _longAxis = Vector3.right;

        // Drops a copy of the item into the mouth; the shafts run at burst
        // speed until the item is gone.
        internal void PlayShred(string itemPrefab)
        {
            float fall = UnityEngine.Random.Range(0.8f, 1.0f);
            // The int overload excludes the upper bound, so there are 2 to 4 hops.
            int hops = UnityEngine.Random.Range(2, 5);
            float hop = UnityEngine.Random.Range(0.42f, 0.6f);    // hop span
            float sink = UnityEngine.Random.Range(0.85f, 1.2f);

            // The burst covers the whole drop plus a 0.4 s tail. A fall of 0.9, three hops of 0.5
            // and a sink of 1.0 give 3.8 s. A new shred overwrites the remaining time rather than
            // adding to it.
            _burst = fall + hops * hop + sink + 0.4f;
            StartCoroutine(Drop(itemPrefab, fall, hops, hop, sink));
        }

        // Fall, a few bounces on the teeth, then sink out of sight
        private IEnumerator Drop(string itemPrefab, float fallTime, int hops, float hop, float sinkTime)
        {
            // A failed build leaves model null; the drop still runs its timing and effects with
            // nothing visible.
            Transform model = null;
            try
            {
                model = BuildItemModel(itemPrefab);
            }
            catch (Exception e)
            {
                if (Cfg.Verbose)
                {
                    Plugin.Log.LogWarning($"item model failed: {e.Message}");
                }
            }

            // Taken now, so a later item's model build cannot change this drop's long/short motion.
            bool isLong = _isLong;
            Transform frame = _throat != null ? _throat.parent : transform;
            Vector3 start = _mouth != null ? _mouth.position : transform.position + Vector3.up * 1.5f;
            Vector3 teeth = _throat != null ? _throat.position : transform.position + Vector3.up;
            if (model != null)
            {
                // Parented to the shredder, so destroying the station also removes a model still
                // in flight.
                model.SetParent(transform, true);
                model.position = start;
                if (isLong)
                {
                    // Maps the model's longest axis onto the frame's right axis, with a random
                    // roll about that axis, so long items fall lengthwise across the frame.
                    model.rotation = frame.rotation * Quaternion.FromToRotation(_longAxis, Vector3.right)
                        * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), _longAxis);
                }
                else
                {
                    model.rotation = Quaternion.Euler(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f));
                }
            }

            Vector3 scale0 = model != null ? model.localScale : Vector3.one;
            Vector3 spin = isLong
                ? frame.right * UnityEngine.Random.Range(-160f, 160f) + UnityEngine.Random.insideUnitSphere * 15f
                : new Vector3(UnityEngine.Random.Range(-160f, 160f), UnityEngine.Random.Range(-160f, 160f), UnityEngine.Random.Range(-160f, 160f));

            // Landing spot just above the teeth
            Vector3 rest = teeth + Vector3.up * 0.08f;

            // Fall in, easing in
            float t = 0f;
            while (t < fallTime)
            {
                if (model != null)
                {
                    float p = t / fallTime;
                    // p * p eases in: halfway through the fall time the model has covered a
                    // quarter of the distance.
                    model.position = Vector3.Lerp(start, rest, p * p);
                    model.Rotate(spin * Time.deltaTime, Space.World);
                }

                yield return null;
                t += Time.deltaTime;
            }
            Fx(Kind.Clang, rest, 1.15f);

            // Each hop lands and settles a bit flatter than the one before it.
            float height = UnityEngine.Random.Range(0.14f, 0.26f);
            float shrink = UnityEngine.Random.Range(0.45f, 0.65f);
            Vector3 drift = frame.right * UnityEngine.Random.Range(-1f, 1f) * (isLong ? 0.06f : 0.25f)
                + frame.forward * UnityEngine.Random.Range(-0.05f, 0.05f);

            for (int i = 0; i < hops; i++)
            {
                Vector3 from = rest;
                // drift is split evenly, so all hops together move the model by drift once.
                Vector3 to = rest + drift / hops + frame.forward * UnityEngine.Random.Range(-0.02f, 0.02f);
                // Each later hop is 12% shorter than the base; the fourth (i = 3) lasts 0.64 of
                // it.
                t = hop * UnityEngine.Random.Range(0.8f, 1.1f) * (1f - 0.12f * i);
                for (float u = 0f; u < t; u += Time.deltaTime)
                {
                    if (model != null)
                    {
                        float p = u / t;
                        // Sinks from 0 to 0.04 below the path across all hops, so the item settles
                        // gradually.
                        float s = 0.04f * (i + p) / hops;
                        // sin(p * π) is 0 at both ends, so each hop leaves from and lands on from
                        // and to exactly.
                        model.position = Vector3.Lerp(from, to, p) + Vector3.up * (Mathf.Sin(p * Mathf.PI) * height - s);
                        model.Rotate(spin * (0.6f * Time.deltaTime), Space.World);
                    }

                    yield return null;
                }

                // Each landing sits 0.013 lower than the end of the last hop.
                rest = to + Vector3.down * 0.013f;
                // Only the last landing clangs. Strength drops by 0.15 per hop, down to 0.55 at i
                // = 3.
                Fx(i == hops - 1 ? Kind.Clang : Kind.Knock, rest, 1f - 0.15f * i);
                // With height 0.2 and shrink 0.5, the hops peak at 0.2, 0.1 and 0.05.
                height *= shrink;

                // Long items keep most of their spin; others tumble more freely after each landing
                spin = Vector3.Lerp(spin, UnityEngine.Random.insideUnitSphere * 200f, isLong ? 0.15f : 0.5f);
            }

            // Sink into the frame, shrinking until gone
            float sparkRate = UnityEngine.Random.Range(3f, 9f);
            t = 0f;
            while (t < sinkTime)
            {
                if (model != null)
                {
                    float p = t / sinkTime;
                    model.position = rest + Vector3.down * (0.3f * p * p)
                        + UnityEngine.Random.insideUnitSphere * 0.025f * (1f - p);
                    // Scale falls to 5% on a p² curve, so most of the shrinking happens near the
                    // end.
                    model.localScale = scale0 * Mathf.Lerp(1f, 0.05f, p * p);
                    model.Rotate(frame.right, 300f * Time.deltaTime, Space.World);
                }

                // Sparks stop for the last 30% of the sink. A per-frame chance of deltaTime × rate
                // gives about rate sparks per second, between 3 and 9.
                if (t < sinkTime * 0.7f && UnityEngine.Random.value < Time.deltaTime * sparkRate)
                {
                    Fx(Kind.Spark, rest + Vector3.down * 0.1f, UnityEngine.Random.Range(0.5f, 0.9f));
                }

                yield return null;
                t += Time.deltaTime;
            }

            Fx(Kind.Clang, teeth, 1f);
            if (model != null)
            {
                Destroy(model.gameObject);
            }
        }

        // Random pick from the list, with as many tries as there are names
        private static GameObject Pick(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[UnityEngine.Random.Range(0, names.Length)];
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (p != null)
                {
                    return p;
                }

                // Keyed per name, so a missing prefab warns once however often it is picked.
                Compat.WarnOnce("fx_" + name, $"Effect prefab '{name}' not found; skipping it");
            }

            return null;
        }

        // Clang: sparks and a metal sound, 30% extra chips.
        // Knock: 80% sparks, plus a knock sound.
        // Spark: sparks, 15% extra knock sound.
        private static void Fx(Kind kind, Vector3 at, float strength)
        {
            List<EffectList.EffectData> list = new List<EffectList.EffectData>();
            void Add(GameObject p, bool scale)
            {
                if (p != null)
                {
                    list.Add(new EffectList.EffectData { m_prefab = p, m_enabled = true, m_variant = -1, m_randomRotation = true, m_scale = scale });
                }
            }

            switch (kind)
            {
                case Kind.Clang:
                    Add(Pick(SparkVfx), true);
                    Add(Pick(ClangSounds), false);
                    if (UnityEngine.Random.value < 0.3f) Add(Pick(ChipVfx), true);
                    break;
                case Kind.Knock:
                    if (UnityEngine.Random.value < 0.8f) Add(Pick(SparkVfx), true);
                    Add(Pick(KnockSounds), false);
                    break;
                default:
                    Add(Pick(SparkVfx), true);
                    if (UnityEngine.Random.value < 0.15f) Add(Pick(KnockSounds), false);
                    break;
            }

            // Nothing is spawned when no prefab resolved, for example before ZNetScene exists.
            if (list.Count == 0)
            {
                return;
            }

            // Jitter so repeated landings do not stack in one spot
            at += UnityEngine.Random.insideUnitSphere * 0.08f;
            // Strength 1.15 with factor 0.5 gives 0.575. A spark at 0.5 with factor 0.35 gives
            // 0.175, which is raised to 0.2.
            float s = Mathf.Clamp(strength * UnityEngine.Random.Range(0.35f, 0.65f), 0.2f, 0.75f);
            try
            {
                new EffectList { m_effectPrefabs = list.ToArray() }.Create(at, UnityEngine.Random.rotation, null, s);
            }
            catch (Exception e)
            {
                if (Cfg.Verbose)
                {
                    Plugin.Log.LogWarning($"effect failed: {e.Message}");
                }
            }
        }

        // Set by BuildItemModel: the model is long enough to fall lengthwise;
        // otherwise it tumbles freely.
        private bool _isLong;

        // Builds a stand-alone copy of the item's visible meshes (LOD 0 where there is one),
        // sharing the prefab's meshes and materials, so the prefab itself is never touched.
        private Transform BuildItemModel(string itemPrefab)
        {
            if (string.IsNullOrEmpty(itemPrefab) || ObjectDB.instance == null)
            {
                return null;
            }

            GameObject go = ObjectDB.instance.GetItemPrefab(itemPrefab);
            if (go == null)
            {
                return null;
            }

            Transform rootT = go.transform;

            List<Renderer> renderers = new List<Renderer>();
            LODGroup lod = go.GetComponentInChildren<LODGroup>(true);
            if (lod != null && lod.GetLODs().Length > 0)
            {
                // Only LOD 0, the most detailed level, is used. Its renderer entries can be null,
                // which the filter below removes.
                renderers.AddRange(lod.GetLODs()[0].renderers);
            }
            else
            {
                renderers.AddRange(go.GetComponentsInChildren<Renderer>(true));
            }

            // A worn piece carries its own renderers, shown only while equipped; skipping
            // the inactive ones is not enough, so those are dropped by name as well.
            renderers.RemoveAll(r => r == null || !r.enabled || !ActiveInPrefab(r.transform, rootT) || IsWornMesh(r.transform, rootT));

            // Many armour prefabs have both a MeshRenderer and a SkinnedMeshRenderer for
            // the same piece; use the MeshRenderer there and the skinned mesh where there is none.
            if (renderers.Exists(r => r is MeshRenderer))
            {
                renderers.RemoveAll(r => r is SkinnedMeshRenderer);
            }

            Transform holder = new GameObject("lynx_shred_item").transform;
            Bounds bounds = default;
            bool any = false;

            // Each part is placed in rootT's frame, so the holder reproduces the prefab's layout.
            // Effect renderers are skipped: they are bursts, not part of the object.
            foreach (Renderer r in renderers)
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
                {
                    continue;
                }

                Mesh mesh = r is SkinnedMeshRenderer smr
                    ? smr.sharedMesh
                    : (r is MeshRenderer ? r.GetComponent<MeshFilter>()?.sharedMesh : null);
                if (mesh == null)
                {
                    continue;
                }

                GameObject part = new GameObject("part");
                part.transform.SetParent(holder, false);
                part.transform.localPosition = rootT.InverseTransformPoint(r.transform.position);
                part.transform.localRotation = Quaternion.Inverse(rootT.rotation) * r.transform.rotation;
                Vector3 s0 = r.transform.lossyScale, s1 = rootT.lossyScale;
                // Dividing lossy scales per axis gives the part's scale relative to the root.
                part.transform.localScale = new Vector3(s0.x / s1.x, s0.y / s1.y, s0.z / s1.z);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;

                // Bounds cannot be read off the renderers: for skinned ones
                // localBounds is the authored bind-pose box, not the skinned mesh.
                Bounds mb = mesh.bounds;
                Matrix4x4 m = Matrix4x4.TRS(part.transform.localPosition, part.transform.localRotation, part.transform.localScale);
                // Each of the eight corners of the mesh box is moved into holder space, so the
                // combined box covers every part as placed.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 p = new Vector3((k & 1) == 0 ? mb.min.x : mb.max.x, (k & 2) == 0 ? mb.min.y : mb.max.y, (k & 4) == 0 ? mb.min.z : mb.max.z);
                    Vector3 w = m.MultiplyPoint3x4(p);
                    if (!any) { bounds = new Bounds(w, Vector3.zero); any = true; }
                    else { bounds.Encapsulate(w); }
                }
            }

            if (!any)
            {
                Destroy(holder.gameObject);
                return null;
            }

            foreach (Transform child in holder)
            {
                // Centres the parts on the holder, so positioning and rotating the holder acts on
                // the item's middle.
                child.localPosition -= bounds.center;
            }

            Vector3 size = bounds.size;
            float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // Clamped so a hidden extra mesh cannot throw it out of scale
            float target = Mathf.Clamp(longest * 0.75f, 0.55f, 1.35f);
            // A near-zero size keeps scale 1 rather than dividing by almost nothing.
            holder.localScale = Vector3.one * (longest > 0.001f ? target / longest : 1f);
            // Ties go to x, then to y.
            _longAxis = (size.x >= size.y && size.x >= size.z) ? Vector3.right
                : (size.y >= size.z ? Vector3.up : Vector3.forward);

            // A target above 0.85 means a longest side over about 1.13 (0.85 / 0.75).
            _isLong = target > 0.85f;
            return holder;
        }

        // True if t and every parent up to root is active in the prefab
        private static bool ActiveInPrefab(Transform t, Transform root)
        {
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                if (!cur.gameObject.activeSelf)
                {
                    return false;
                }

                if (cur == root)
                {
                    return true;
                }
            }

            // A transform not under root finds no inactive parent, so it counts as active.
            return true;
        }

        // Meshes under an attach_skin child are only shown while the item is worn
        private static bool IsWornMesh(Transform t, Transform root)
        {
            // Only the transforms below root are checked; the root's own name is not.
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                if (cur.name.StartsWith("attach_skin", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
