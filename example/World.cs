// The host's part of the start: loads the plug-ins through the BepInEx stand-in, makes the game's
// assets (a chest, the Hammer, a workbench, a forge, effects, gear with recipes, materials), wakes
// ObjectDB and ZNetScene, spawns the local player, places chests and has the player build a
// Shredder, then runs typed lines as the game's console and the player would. The tests reuse it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace PritaNex.Example
{
    /// <summary>
    /// Holds one built world: the local player, the Shredder and the named chests. The static
    /// fields keep the assets and the loaded plug-in set between calls to Start, so each later
    /// world reuses the same prefabs.
    /// </summary>
    public class World
    {
        /// <summary>
        /// Length of every simulated frame. Run steps in it, so "wait 1" runs 30 frames.
        /// </summary>
        public const float FrameTime = 1f / 30f;
        /// <summary>
        /// Creator of every piece the world places, apart from the chest named private.
        /// </summary>
        public const long PlayerId = 1001;
        /// <summary>
        /// Owner of the chest named private, so that chest belongs to someone other than the local
        /// player.
        /// </summary>
        public const long OtherPlayerId = 2002;

        /// <summary>
        /// Inactive root under which every asset lives. It is made once by MakeAssets and kept with
        /// DontDestroyOnLoad. While it is null, the assets still have to be made.
        /// </summary>
        private static GameObject _assets;
        /// <summary>
        /// Sorted, comma-joined mod names of the current plug-in load, e.g. "kvist,pov".
        /// LoadPlugins compares against it and Build splits it. Quit resets it to null so the next
        /// Start loads again.
        /// </summary>
        private static string _loaded;
        /// <summary>
        /// The names --mods accepts, each mapped to its plug-in type. LoadPlugins reports any other
        /// name and skips it.
        /// </summary>
        private static readonly Dictionary<string, Type> Mods = new Dictionary<string, Type>
        {
            { "pov", typeof(PoV.PovPlugin) }, { "kvist", typeof(Kvist.KvistPlugin) }, { "drawers", typeof(ItemDrawers.DrawersPlugin) }
        };

        // Gear: prefab, display name, type, skill, station prefab, recipe as Item:amount:perLevel.
        private static readonly (string, string, ItemType, SkillType, string, string)[] Gear =
        {
            ("KnifeFlint", "Flint knife", ItemType.OneHandedWeapon, SkillType.Knives, "piece_workbench", "Wood:2:1,Flint:4:2,LeatherScraps:2:1"),
            ("SwordBronze", "Bronze sword", ItemType.OneHandedWeapon, SkillType.Swords, "forge", "Wood:2:0,Bronze:8:4,LeatherScraps:2:1"),
            ("SwordIron", "Iron sword", ItemType.OneHandedWeapon, SkillType.Swords, "forge", "Wood:2:0,Iron:20:10,LeatherScraps:3:1"),
            ("ArmorLeatherChest", "Leather tunic", ItemType.Chest, SkillType.None, "piece_workbench", "DeerHide:6:6"),
            ("ShieldWood", "Wood shield", ItemType.Shield, SkillType.Blocking, "piece_workbench", "Wood:10:5,Resin:4:2"),
            ("PickaxeAntler", "Antler pickaxe", ItemType.TwoHandedWeapon, SkillType.Pickaxes, "piece_workbench", "Wood:10:5,HardAntler:1:0"),
            ("CapeDeerHide", "Deer hide cape", ItemType.Shoulder, SkillType.None, "piece_workbench", "DeerHide:4:4,BoneFragments:5:0"),
        };
        /// <summary>
        /// Each becomes a stackable item of up to 50. Its display name splits the camel case, so
        /// "LeatherScraps" becomes "Leather Scraps".
        /// </summary>
        private static readonly string[] Materials =
            { "Wood", "Flint", "LeatherScraps", "Bronze", "Iron", "DeerHide", "Resin", "HardAntler", "BoneFragments", "FineWood", "SurtlingCore" };
        /// <summary>
        /// Bare GameObjects with no components, on layer 0. They exist only as names in the prefab
        /// list handed to ZNetScene.
        /// </summary>
        private static readonly string[] Effects =
            { "vfx_HitSparks", "vfx_RockHit", "sfx_metal_blocked", "sfx_metal_shield_blocked", "sfx_sword_hit", "sfx_spear_hit", "sfx_build_hammer_metal" };
        /// <summary>
        /// Every asset in creation order. The order matters: the chest is made first, so index 1 is
        /// the workbench and index 2 the forge, which is how the Hammer's table finds them.
        /// </summary>
        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>
        /// One recipe per Gear row, copied into each new ObjectDB.
        /// </summary>
        private static readonly List<Recipe> Recipes = new List<Recipe>();

        public Player Player;
        /// <summary>
        /// Container of the piece_pritanex piece placed at the origin. The use, altuse, hover and
        /// move lines act on it.
        /// </summary>
        public Container Shredder;
        /// Every chest by its name here, the Shredder's own first.
        public readonly Dictionary<string, Container> Chests = new Dictionary<string, Container>();

        /// Loads the plug-ins (again, when the set of mods differs) and builds a fresh world.
        public static World Start(IEnumerable<string> mods, bool noGraphics = false)
        {
            // Null for -nographics, Vulkan otherwise. It is set before the plug-ins load and
            // before the world is built.
            SystemInfo.graphicsDeviceType = noGraphics ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
            // Trimming, lowercasing and sorting make any order or case give the same key, so "Pov,
            // kvist" and "kvist,pov" both become "kvist,pov".
            LoadPlugins(mods.Select(m => m.Trim().ToLowerInvariant()).OrderBy(m => m).ToArray());
            // The previous world goes with the scene. The asset root was marked DontDestroyOnLoad,
            // and it is only rebuilt when it is null.
            EngineHost.UnloadScene();
            if (_assets == null) MakeAssets();
            var world = new World();
            world.Build();
            return world;
        }

        private static void LoadPlugins(string[] mods)
        {
            string key = string.Join(",", mods);
            // Reloads are skipped only when the key is unchanged and the manager object still
            // exists. Quit destroys that object, so a Start after Quit always loads again.
            if (_loaded == key && Chainloader.ManagerObject != null) return;
            if (Chainloader.ManagerObject != null)
            {
                // Tears down the previous load: the manager object is destroyed at once and the
                // plug-in table is emptied, so no lookup by GUID finds a plug-in from the old set.
                Object.DestroyImmediate(Chainloader.ManagerObject);
                Chainloader.PluginInfos.Clear();
            }
            // Jotunn and this plug-in are loaded in every set, ahead of the optional mods.
            var types = new List<Type> { typeof(Jotunn.Main), typeof(Plugin) };
            foreach (string m in mods)
            {
                if (Mods.TryGetValue(m, out Type t)) types.Add(t);
                else Console.WriteLine("Unknown mod: " + m);
            }
            Chainloader.LoadPlugins(types);
            EngineHost.RunFrame(FrameTime); // Start: the plug-in detects the mods and registers its commands
            // The key is recorded only after the load and its first frame have run.
            _loaded = key;
        }

        // ---------------- the game's assets ----------------

        private static void MakeAssets()
        {
            _assets = new GameObject("_Assets");
            // Components on an inactive hierarchy don't wake. These templates therefore stay
            // dormant, while each Instantiate copy is made without this parent and runs.
            _assets.SetActive(false);
            Object.DontDestroyOnLoad(_assets);
            int piece = LayerMask.NameToLayer("piece");
            var wood = new Material(Shader.Find("Custom/Piece")) { name = "wood_chest" };

            // Chest of 5 by 2, so 10 slots, and public.
            var chest = Asset("piece_chest", piece);
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Piece>().m_name = "$piece_chest";
            var container = chest.AddComponent<Container>();
            container.m_name = "$piece_chest";
            container.m_width = 5;
            container.m_height = 2;
            container.m_privacy = Container.PrivacySetting.Public;
            var body = new GameObject("New");
            body.transform.SetParent(chest.transform, false);
            Box(body.transform, "body", new Vector3(0f, 0.3f, 0f), new Vector3(1.4f, 0.6f, 0.8f), wood);
            // The closed lid is visible and the open lid hidden. The collider below spans heights
            // 0 to 0.7, which is the body plus the closed lid, whose top is 0.65 + 0.05.
            container.m_closed = Box(body.transform, "lid_closed", new Vector3(0f, 0.65f, 0f), new Vector3(1.4f, 0.1f, 0.8f), wood);
            container.m_open = Box(body.transform, "lid_open", new Vector3(0f, 0.9f, -0.4f), new Vector3(1.4f, 0.8f, 0.1f), wood);
            container.m_open.SetActive(false);
            Collider(chest, new Vector3(0f, 0.35f, 0f), new Vector3(1.4f, 0.7f, 0.8f));

            // The workbench and forge share one shape. Their Piece and CraftingStation carry the
            // same localization key.
            foreach (var (name, station) in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge") })
            {
                var go = Asset(name, piece);
                go.AddComponent<ZNetView>();
                go.AddComponent<Piece>().m_name = station;
                go.AddComponent<CraftingStation>().m_name = station;
                Box(go.transform, "model", new Vector3(0f, 0.5f, 0f), Vector3.one, wood);
                Collider(go, new Vector3(0f, 0.5f, 0f), Vector3.one);
            }

            foreach (string name in Effects) Asset(name, 0);

            // Built as an asset but taken out of Prefabs again, so it stays under the root but
            // reaches neither ObjectDB nor ZNetScene. It offers the chest, the workbench and the
            // forge.
            var table = Asset("_HammerPieceTable", 0).AddComponent<PieceTable>();
            table.m_pieces.AddRange(new[] { chest, Prefabs[1], Prefabs[2] });
            Prefabs.Remove(table.gameObject);
            Item("Hammer", "Hammer", ItemType.Tool, SkillType.None, 1).m_itemData.m_shared.m_buildPieces = table;

            // Materials come before the gear, because each recipe looks its materials up in
            // Prefabs by name.
            foreach (string name in Materials) Item(name, Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " "), ItemType.Material, SkillType.None, 50);
            foreach (var (name, display, type, skill, station, mats) in Gear)
            {
                var drop = Item(name, display, type, skill, 1);
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + name;
                recipe.m_item = drop;
                // Crafting and repair use the same station, found by the prefab name in the Gear
                // row.
                recipe.m_craftingStation = recipe.m_repairStation = Prefabs.First(p => p.name == station).GetComponent<CraftingStation>();
                // Each entry is Item:amount:perLevel. "Flint:4:2" needs 4 Flint, plus 2 more per
                // level.
                recipe.m_resources = mats.Split(',').Select(m => m.Split(':')).Select(m => new Piece.Requirement
                {
                    m_resItem = Prefabs.First(p => p.name == m[0]).GetComponent<ItemDrop>(),
                    m_amount = int.Parse(m[1]),
                    m_amountPerLevel = int.Parse(m[2])
                }).ToArray();
                Recipes.Add(recipe);
            }
        }

        /// <summary>
        /// Every asset is made on the given layer, parented under the inactive root and appended to
        /// Prefabs.
        /// </summary>
        private static GameObject Asset(string name, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(_assets.transform, false);
            Prefabs.Add(go);
            return go;
        }

        private static GameObject Box(Transform parent, string name, Vector3 pos, Vector3 size, Material mat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the cube's own collider now rather than at the end of a
            // frame. Pieces get their collider separately through Collider.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = name;
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        private static void Collider(GameObject go, Vector3 center, Vector3 size)
        {
            var c = go.AddComponent<BoxCollider>();
            c.center = center;
            c.size = size;
        }

        private static ItemDrop Item(string name, string display, ItemType type, SkillType skill, int maxStack)
        {
            var go = Asset(name, LayerMask.NameToLayer("item"));
            // Stackables get a 0.3 m cube and single items a 0.1 by 0.1 by 1 m bar, each with its
            // own material named after the item.
            var model = Box(go.transform, "model", Vector3.zero, maxStack > 1 ? Vector3.one * 0.3f : new Vector3(0.1f, 0.1f, 1f),
                new Material(Shader.Find("Standard")) { name = name });
            model.layer = go.layer;
            var drop = go.AddComponent<ItemDrop>();
            // "KnifeFlint" gets the name "$item_knifeflint". The next lines add the key
            // "item_knifeflint", mapped to "Flint knife".
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_skillType = skill, m_maxStackSize = maxStack
            };
            drop.m_itemData.m_dropPrefab = go;
            Translations["item_" + name.ToLowerInvariant()] = display;
            return drop;
        }

        /// <summary>
        /// Keys without the $ sign. Item adds every item's name, and Build copies the whole table
        /// into each new Localization.
        /// </summary>
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>
        {
            { "piece_chest", "Chest" }, { "piece_workbench", "Workbench" }, { "piece_forge", "Forge" }, { "piece_container_open", "Open" }, { "KEY_Use", "E" }, { "KEY_AltPlace", "Shift" }
        };

        // ---------------- the world ----------------

        private void Build()
        {
            // Each world starts with world level 0 and a fresh Localization.
            Game.m_worldLevel = 0;
            Localization.instance = new Localization();
            foreach (var kv in Translations) Localization.instance.m_translations[kv.Key] = kv.Value;

            var main = new GameObject("_GameMain");
            // Kept inactive until both lists are set, so ObjectDB only wakes at SetActive(true),
            // when it can already see its items and recipes.
            main.SetActive(false);
            var db = main.AddComponent<ObjectDB>();
            // Only prefabs with an ItemDrop: the materials, the Hammer and the gear. The chest,
            // stations and effects are left out.
            db.m_items = Prefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
            // A copy, so this world's database never changes the static list.
            db.m_recipes = new List<Recipe>(Recipes);
            main.AddComponent<InventoryGui>();
            main.AddComponent<Menu>();
            main.SetActive(true);

            var net = new GameObject("_NetScene");
            net.SetActive(false);
            net.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(Prefabs);
            net.SetActive(true); // ZNetScene wakes: the plug-in registers its piece

            var p = new GameObject("Player");
            // The player stays inactive until its id, position and local-player slot are set.
            p.SetActive(false);
            Player = p.AddComponent<Player>();
            Player.SetPlayerID(PlayerId, "Ragnar");
            p.transform.position = new Vector3(0f, 0f, -2f);
            Player.m_localPlayer = Player;
            p.SetActive(true);

            Place("piece_workbench", "workbench", new Vector3(-3f, 0f, -3f), PlayerId);
            Place("forge", "forge", new Vector3(5f, 0f, -1f), PlayerId);
            // This prefab comes only from the plug-in's registration when ZNetScene woke. The
            // Shredder is entered first, so it heads the chests list.
            Shredder = Place("piece_pritanex", "shredder", Vector3.zero, PlayerId).GetComponent<Container>();
            Chests["shredder"] = Shredder;
            Chests["chest1"] = Place("piece_chest", "chest1", new Vector3(3f, 0f, 2f), PlayerId).GetComponent<Container>();
            Chests["chest2"] = Place("piece_chest", "chest2", new Vector3(-3f, 0f, 2f), PlayerId).GetComponent<Container>();
            Chests["chest3"] = Place("piece_chest", "chest3", new Vector3(0f, 0f, 4f), PlayerId).GetComponent<Container>();
            // The privacy setting changes after placement, on this instance only.
            Chests["private"] = Place("piece_chest", "private", new Vector3(3f, 0f, -3f), OtherPlayerId).GetComponent<Container>();
            Chests["private"].m_privacy = Container.PrivacySetting.Private;
            // A loaded Kvist or item-drawer mod has one of its chests here, which the Shredder must leave alone.
            string[] mods = _loaded.Split(',');
            if (mods.Contains("kvist")) Mark("nest", typeof(Kvist.KvistNest), new Vector3(-5f, 0f, 1f));
            if (mods.Contains("drawers")) Mark("drawer", typeof(ItemDrawers.Drawer), new Vector3(5f, 0f, 3f));

            // Starting contents. "chest1 Wood 20" puts 20 Wood, since Wood is stackable, while
            // "chest2 ShieldWood 2" puts a quality-2 shield. They are put without printing.
            foreach (string put in new[] { "chest1 KnifeFlint", "chest1 SwordBronze", "chest1 Wood 20", "chest2 ArmorLeatherChest",
                                           "chest2 ShieldWood 2", "chest3 SwordIron", "chest3 PickaxeAntler", "chest3 CapeDeerHide", "private KnifeFlint" })
                Put(("put " + put).Split(' '), false);
            Run(FrameTime);
        }

        /// A chest holding a Flint knife, marked with the given mod's component.
        private void Mark(string name, Type mark, Vector3 position)
        {
            // Placed like any chest, then given the mod's component so the compat checks can see
            // it.
            var go = Place("piece_chest", name, position, PlayerId);
            go.AddComponent(mark);
            Chests[name] = go.GetComponent<Container>();
            Put(new[] { "put", name, "KnifeFlint" }, false);
        }

        /// A piece placed from its registered prefab, its creator set as the game does when a player builds it.
        public GameObject Place(string prefab, string name, Vector3 position, long creator)
        {
            // The prefab must be in ZNetScene's list. The copy is active because it has no
            // inactive parent.
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            go.name = name;
            go.GetComponent<Piece>().SetCreator(creator);
            return go;
        }

        public void Run(float seconds)
        {
            // The 0.0001 margin absorbs float drift: Run(1) runs 30 frames, not 31. Partial frames
            // round up, so Run(0.05) runs 2.
            for (float t = 0f; t < seconds - 0.0001f; t += FrameTime) EngineHost.RunFrame(FrameTime);
        }

        // ---------------- typed lines ----------------

        /// Runs one typed line; false once the player quits.
        public bool Execute(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (w[0].ToLowerInvariant())
            {
                // Quit returns without running the closing frame.
                case "quit":
                    return false;
                case "wait":
                    // Parsed with the invariant culture, so "wait 0.5" works whatever the system
                    // locale.
                    Run(float.Parse(w[1], CultureInfo.InvariantCulture));
                    return true;
                case "put":
                    Put(w, true);
                    break;
                case "chests":
                    // Skips chests whose object has been destroyed, which Unity's null check
                    // reports as null.
                    foreach (var kv in Chests.Where(kv => kv.Value != null))
                        Console.WriteLine($"{kv.Key} ({kv.Value.m_privacy}): " + string.Join(", ", kv.Value.GetInventory().GetAllItems().Select(Describe)));
                    break;
                case "use":
                case "altuse":
                    Shredder.Interact(Player, false, w[0] == "altuse");
                    if (InventoryGui.IsVisible()) Console.WriteLine("Inventory open: " + Localization.instance.Localize(Shredder.m_name));
                    break;
                case "hover":
                    Console.WriteLine(Shredder.GetHoverText());
                    break;
                case "ui":
                    PrintWindow();
                    break;
                case "click":
                    var buttons = Buttons();
                    int n = int.Parse(w[1]);
                    // Buttons are numbered from 1 in the order Buttons returns them, the same
                    // order the ui line prints.
                    if (n >= 1 && n <= buttons.Count) buttons[n - 1].onClick.Invoke();
                    else Console.WriteLine("No button " + n);
                    break;
                case "key":
                    // The key name is matched without regard to case, so "key escape" presses
                    // KeyCode.Escape.
                    Input.SimulateKeyDown((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                    break;
                case "move":
                    // Puts the player the given distance in -z from the Shredder. "move 3" with
                    // the Shredder at the origin gives (0, 0, -3).
                    Player.transform.position = Shredder.transform.position - Vector3.forward * float.Parse(w[1], CultureInfo.InvariantCulture);
                    break;
                default:
                    // Every other line goes to the console commands registered with Jotunn.
                    if (!CommandManager.Instance.TryRunCommand(line)) Console.WriteLine("Unknown command: " + w[0]);
                    break;
            }
            Run(FrameTime); // one frame, so the game reacts as it would
            return true;
        }

        /// The game closes: the plug-in's object is destroyed.
        public void Quit()
        {
            // Destroy takes effect at the end of a frame, hence the frame that follows. Clearing
            // the key and the plug-in table then makes the next Start load from scratch.
            Object.Destroy(Chainloader.ManagerObject);
            Run(FrameTime);
            _loaded = null;
            Chainloader.PluginInfos.Clear();
        }

        private void Put(string[] w, bool say)
        {
            // Prints the usage when fewer than three words are given or the chest name is unknown.
            if (w.Length < 3 || !Chests.TryGetValue(w[1], out Container chest)) { Console.WriteLine("put CHEST ITEM [QUALITY] [key=value ...]"); return; }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(w[2]);
            if (prefab == null) { Console.WriteLine("No item called " + w[2]); return; }
            // A clone, so the prefab's own item data stays as it was.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            foreach (string arg in w.Skip(3))
            {
                // Splits at the first '=' only, so "a=b=c" stores "b=c" under "a". For plain
                // numbers, the last one wins.
                string[] kv = arg.Split('=', 2);
                if (kv.Length == 2) item.m_customData[kv[0]] = kv[1];
                else if (item.m_shared.m_maxStackSize > 1) item.m_stack = int.Parse(arg); // a number is the amount for stackables
                else item.m_quality = int.Parse(arg);
            }
            string what = Describe(item); // AddItem may split the item over stacks
            bool added = chest.GetInventory().AddItem(item);
            if (say) Console.WriteLine(added ? $"Put {what} into {w[1]}" : $"No room in {w[1]}");
        }

        /// <summary>
        /// Gives e.g. "Wood x20", or "Flint knife q2 [k=v]": the amount for stackables, the quality
        /// otherwise.
        /// </summary>
        private static string Describe(ItemDrop.ItemData item)
        {
            string s = Localization.instance.Localize(item.m_shared.m_name) + (item.m_shared.m_maxStackSize > 1 ? " x" + item.m_stack : " q" + item.m_quality);
            return item.m_customData.Count == 0 ? s : s + " [" + string.Join(" ", item.m_customData.Select(kv => kv.Key + "=" + kv.Value)) + "]";
        }

        private static Transform Panel()
        {
            // The first child of the object named PritaNex_Settings. It is null when that object
            // is missing or has no children.
            var root = GameObject.Find("PritaNex_Settings");
            return root != null && root.transform.childCount > 0 ? root.transform.GetChild(0) : null;
        }

        /// The open window's buttons, in the order the ui verb numbers them.
        public List<Button> Buttons()
        {
            var panel = Panel();
            // Only direct children of the panel, in child order. A button nested deeper is not
            // counted.
            return panel == null ? new List<Button>() : panel.Cast<Transform>().Select(t => t.GetComponent<Button>()).Where(b => b != null).ToList();
        }

        /// The open window's texts, one row a line, each button shown as [N] label.
        public List<string> WindowLines()
        {
            var lines = new List<string>();
            var panel = Panel();
            if (panel == null) return lines;
            float? rowY = null;
            int n = 0;
            foreach (RectTransform t in panel)
            {
                // A button is numbered before its label is checked, so a button with an empty
                // label still uses up its number and the numbers stay in step with Buttons. Other
                // texts lose their rich-text tags: "<b>Radius</b>" becomes "Radius".
                string text = t.GetComponent<Button>() != null
                    ? $"[{++n}] {t.GetComponentInChildren<TMP_Text>(true).text}"
                    : Regex.Replace(t.GetComponent<TMP_Text>()?.text ?? "", "<.*?>", "");
                // Skipped children leave rowY unchanged, so the next child is still compared with
                // the last shown one.
                if (text.Length == 0) continue;
                // A child at the same anchored y as the previous one joins the last line,
                // separated by two spaces. The first child never joins, because rowY starts null.
                if (rowY == t.anchoredPosition.y) lines[lines.Count - 1] += "  " + text;
                else lines.AddRange(text.Split('\n'));
                rowY = t.anchoredPosition.y;
            }
            return lines;
        }

        private void PrintWindow()
        {
            var lines = WindowLines();
            // Prints the note only when there are no lines.
            if (lines.Count == 0) Console.WriteLine("No window open");
            foreach (string l in lines) Console.WriteLine("  " + l);
        }
    }
}
