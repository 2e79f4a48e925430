/*
 * Builds and registers a Shredder building piece derived from the game's chest. A Harmony postfix
 * on ZNetScene.Awake builds the prefab while Prefab is still null: it clones piece_chest into a
 * hidden holder that persists across scenes, resizes its container and strips its lid objects, and
 * on rendering clients adds a generated hopper with two hooked rotor shafts. On every Awake the
 * postfix then adds the prefab to the scene's prefab list and named-prefab map, applies the build
 * cost, station and tab from the config, and adds it to the hammer's piece table. Build sets _zns
 * before AddMachine runs, because Donor uses it to borrow materials from game pieces, and config
 * edits re-run ApplyPieceConfig through the static constructor's subscription.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;

namespace PritaNex
{
    internal static class Registration
    {
        /// <summary>
        /// The stable hash of this name is the key the postfix writes into the scene's named-prefab
        /// map.
        /// </summary>
        internal const string PrefabName = "piece_pritanex";
        private const string BasePrefab = "piece_chest";

        /// <summary>
        /// Stays null until Build finishes, and ApplyPieceConfig does nothing while it is null.
        /// </summary>
        internal static GameObject Prefab;
        private static bool _iconDone;
        /// <summary>
        /// Kept inactive, so every clone parented under it is inactive in the hierarchy while it
        /// serves as a prefab.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// A Harmony field reference into ZNetScene's private hash-to-prefab map, so lookups of the
        /// prefab by name can find the piece.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> _named =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        // Set by Build(); used by Donor() to borrow game materials.
        private static ZNetScene _zns;

        /// <summary>
        /// A static constructor runs once, before the first use of any member, so the handler is
        /// subscribed exactly once.
        /// </summary>
        static Registration()
        {
            // Editing the config file in-game updates the already-registered piece.
            Cfg.Changed += () =>
            {
                // The exception is caught here so that a bad config value only logs a warning and
                // does not escape into whatever raises Cfg.Changed.
                try { ApplyPieceConfig(); }
                catch (Exception ex) { Plugin.Log.LogWarning("Applying piece config failed: " + ex.Message); }
            };
        }

        // The hammer only shows pieces its piece table lists.
        private static void AddToHammer(ZNetScene zns)
        {
            // Any missing link in the chain gives null and takes the warning path.
            PieceTable table = zns.GetPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (table == null)
            {
                Plugin.Log.LogWarning("Hammer piece table not found; Shredder can't be built");
                return;
            }
            // Repeated ZNetScene.Awake calls would otherwise add the piece to the table more than
            // once.
            if (!table.m_pieces.Contains(Prefab))
            {
                table.m_pieces.Add(Prefab);
            }
        }

        // The build cost, station and build tab can be changed in the config file at any time:
        // edit it in-game and the recipe updates straight away.
        internal static void ApplyPieceConfig()
        {
            var zns = ZNetScene.instance;
            if (Prefab == null || zns == null)
            {
                return; // not built yet - Awake() reads the config again once it is
            }
            Piece piece = Prefab.GetComponent<Piece>();

            var reqs = new List<Piece.Requirement>();
            // Entries are split on ',' or ';' and each is read as "Item:Amount". For example,
            // "Wood:5; Iron" yields Wood x5 and Iron x1, and "Wood:abc" also yields 1.
            foreach (string entry in (Cfg.BuildCost ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = entry.Split(':');
                string item = kv[0].Trim();
                int amount = kv.Length > 1 && int.TryParse(kv[1].Trim(), out int n) ? n : 1;
                // The item part must match a prefab name in the scene; unknown names are logged
                // and skipped.
                ItemDrop drop = zns.GetPrefab(item)?.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    Plugin.Log.LogWarning("BuildCost: no item called '" + item + "'");
                    continue;
                }
                // Math.Max turns a zero or negative amount into 1.
                reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = Math.Max(1, amount), m_recover = true });
            }
            // The default items are looked up the same way, so any that are missing from the scene
            // are left out.
            if (reqs.Count == 0) // config got mangled - never leave the piece buildable for free
            {
                Plugin.Log.LogWarning("BuildCost is empty or invalid; using the default cost");
                foreach (var def in new[] { ("FineWood", 10), ("Iron", 6), ("SurtlingCore", 1) })
                {
                    ItemDrop drop = zns.GetPrefab(def.Item1)?.GetComponent<ItemDrop>();
                    if (drop != null) reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = def.Item2, m_recover = true });
                }
            }
            // The whole array is replaced, so entries removed from the config no longer cost
            // anything.
            piece.m_resources = reqs.ToArray();

            string station = (Cfg.Station ?? "").Trim();
            // An empty name means no station is required.
            piece.m_craftingStation = station.Length == 0 ? null : zns.GetPrefab(station)?.GetComponent<CraftingStation>();
            // When the name is unknown, the station stays null, so the piece needs no station, and
            // the mismatch is only logged.
            if (station.Length > 0 && piece.m_craftingStation == null)
            {
                Plugin.Log.LogWarning("CraftingStation: no station prefab called '" + station + "'");
            }

            piece.m_category = ResolveCategory((Cfg.Category ?? "").Trim());
        }

        // Built-in tab names are found by name; anything else (including names starting with a digit)
        // is handed to Jotunn as a custom tab name.
        private static Piece.PieceCategory ResolveCategory(string name)
        {
            // Names are trimmed by the caller, so a blank config value lands here as empty.
            if (name.Length == 0) name = "LynxStations";
            // Enum.TryParse also accepts numeric text and undefined values, so digit-leading names
            // and values above Max are sent to Jotunn as custom tab names. For example, "misc"
            // resolves to Misc, while "5" becomes a custom tab called "5".
            if (!char.IsDigit(name[0]) && Enum.TryParse<Piece.PieceCategory>(name, true, out var cat) && cat <= Piece.PieceCategory.Max)
            {
                return cat;
            }
            try
            {
                return PieceManager.Instance.AddPieceCategory(name); // reuses the tab if it already exists
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not create build tab '" + name + "' via Jotunn (" + ex.Message + "); using Misc");
                return Piece.PieceCategory.Misc;
            }
        }

        private static void Build(ZNetScene zns)
        {
            GameObject baseObj = zns.GetPrefab(BasePrefab);
            if (baseObj == null)
            {
                Plugin.Log.LogError("Base prefab " + BasePrefab + " not found; Shredder not registered");
                return;
            }

            // The prefab lives in a permanent hidden holder that survives scene changes.
            if (_holder == null)
            {
                _holder = new GameObject("PritaNex_Prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            // worldPositionStays false puts the clone in the holder's local space.
            GameObject go = UnityEngine.Object.Instantiate(baseObj, _holder.transform, false);
            go.name = PrefabName;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // Logs the chest hierarchy two levels deep, which shows which children are lid and
            // which are body.
            Plugin.Log.LogInfo("piece_chest layout: " + Describe(go.transform, 0));

            Piece piece = go.GetComponent<Piece>();
            piece.m_name = "Shredder";
            piece.m_description = "Pulls low-tier gear out of nearby chests and salvages it into materials. " +
                                  "E opens the output chest, Shift+E opens the settings.";

            Container chest = go.GetComponent<Container>();
            chest.m_name = "Shredder";
            // A 6 x 4 grid gives 24 output slots.
            chest.m_width = 6;
            chest.m_height = 4;
            chest.m_autoDestroyEmpty = false;
            // Replaces the chest's default items with an empty table.
            chest.m_defaultItems = new DropTable();

            // Measure the whole chest first; these bounds stand in if the body-only bounds come out flat.
            Bounds b = LocalBounds(go.transform);
            RemoveLid(go, chest, b); // drops the lid objects unless they hold the body
            Bounds body = LocalBounds(go.transform); // body only, once the lid is gone
            if (body.size.y < 0.1f) body = b; // if discounting went wrong, stack on the full bounds

            // The first non-snow material becomes the prototype for the generated materials in
            // AddMachine.
            Material trim = null;
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!IsSnow(r) && r.sharedMaterial != null) { trim = r.sharedMaterial; break; }
            }

            // Must be set before AddMachine, because Donor reads it to find donor pieces.
            _zns = zns;
            // A Null graphics device means nothing is rendered, so only the geometry is skipped,
            // and the behaviour components below are still added.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Plugin.Log.LogInfo("Headless server: skipping Shredder visuals");
            }
            else
            {
                try
                {
                    AddMachine(go, body, trim);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Shredder visuals failed (piece still works): " + ex);
                }
            }
            go.AddComponent<ShredderVisual>();
            go.AddComponent<ShredderPiece>();

            // Assigned last, so Prefab is non-null only after a complete build. An exception
            // earlier is caught by the postfix, and the next Awake calls Build again.
            Prefab = go;
            Plugin.Log.LogInfo(string.Format("Shredder prefab built (body {0:0.00} x {1:0.00} x {2:0.00} m)",
                body.size.x, body.size.y, body.size.z));
        }

        // Destroys the chest's open/closed lid objects, except one that also holds the chest body.
        private static void RemoveLid(GameObject go, Container chest, Bounds full)
        {
            // Duplicates are removed in case m_open and m_closed are the same object, and the root
            // itself is excluded so it is never destroyed.
            var lids = new List<GameObject>();
            foreach (GameObject lid in new[] { chest.m_open, chest.m_closed })
            {
                if (lid != null && lid != go && !lids.Contains(lid)) lids.Add(lid);
            }
            if (lids.Count == 0)
            {
                Plugin.Log.LogInfo("Chest has no lid objects; the hopper sits on top");
                return;
            }

            Transform keep = null;
            // The body is taken to be the first rendered, non-snow mesh whose bottom is within 1
            // cm of the whole chest's floor. With full.min.y = 0, a mesh whose bottom is at 0.005
            // qualifies.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.GetComponent<Renderer>() == null || IsSnow(mf.GetComponent<Renderer>())) continue;
                // The body is the mesh that stands on the floor of the whole chest, under a lid
                // object or not; a mesh under a hidden object measures zero and is passed over.
                Bounds mb = LocalBounds(mf.transform, go.transform);
                if (mb.size.y > 0f && mb.min.y <= full.min.y + 0.01f) { keep = mf.transform; break; }
            }

            foreach (GameObject lid in lids)
            {
                // IsChildOf is also true when keep is the lid object itself.
                if (keep != null && keep.IsChildOf(lid.transform))
                {
                    Plugin.Log.LogInfo("Kept '" + lid.name + "' (it holds the chest body)");
                    continue;
                }
                Plugin.Log.LogInfo("Removed chest lid '" + lid.name + "'");
                // The lid is destroyed immediately rather than at the end of the frame, because
                // Build measures the body right after this and the lid must already be gone.
                UnityEngine.Object.DestroyImmediate(lid);
            }
            // Unity's == reports destroyed objects as null, so these lines replace the stale
            // references with real nulls.
            if (chest.m_open == null) chest.m_open = null;
            if (chest.m_closed == null) chest.m_closed = null;
        }

        /// <summary>
        /// Returns the first matching renderer's shared material from the listed prefabs in order.
        /// The `what` argument is used only in the log line.
        /// </summary>
        private static Material Donor(string what, bool triplanarOnly, params string[] prefabs)
        {
            // The first pass only takes triplanar materials; the second pass, unless triplanarOnly, takes any.
            for (int pass = 0; pass < (triplanarOnly ? 1 : 2); pass++)
            {
                foreach (string name in prefabs)
                {
                    // With no scene recorded, every prefab is skipped and the method returns null.
                    GameObject src = _zns != null ? _zns.GetPrefab(name) : null;
                    if (src == null) continue;
                    foreach (var r in src.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        Material m = r.sharedMaterial;
                        if (m == null || IsSnow(r)) continue;
                        bool tri = m.IsKeywordEnabled("_TRIPLANARMAP_ON");
                        if (pass == 0 && !tri) continue;
                        Plugin.Log.LogInfo(what + " material from '" + name + "/" + r.name + "' (" + m.name + ", shader " +
                                           m.shader?.name + ", triplanar " + (tri ? "on" : "off") + ")");
                        // The donor's shared material is returned as is, so the machine parts
                        // share that material with the donor piece.
                        return m;
                    }
                }
            }
            Plugin.Log.LogInfo(what + ": no suitable donor piece, using a generated texture on the chest's material");
            return null; // fall back to a generated texture on the chest's own material
        }

        /// <summary>
        /// Case-insensitive: "snow" in the shader name, the material name, or the name of any
        /// transform from the renderer up to the scene root.
        /// </summary>
        private static bool IsSnow(Renderer r)
        {
            Material m = r.sharedMaterial;
            if (m != null && (m.shader != null && m.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0
                              || m.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }
            for (Transform t = r.transform; t != null; t = t.parent)
            {
                if (t.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static void AddMachine(GameObject go, Bounds body, Material baseMat)
        {
            // Wood may come from any material on the second pass, while iron must be triplanar.
            // Each falls back to a generated texture on the chest's material.
            Material wood = Donor("Hopper wood", false, "wood_floor", "wood_floor_1x1", "wood_wall_half")
                            ?? Meshes.MakeMaterial("pritanex_wood", Meshes.WoodTexture(), metallic: 0f, smoothness: 0.15f, proto: baseMat);
            Material iron = Donor("Iron", true, "piece_dvergr_metal_wall_2x2", "iron_floor_1x1", "iron_floor_2x2",
                                  "iron_wall_1x1", "iron_wall_2x2")
                            ?? Meshes.MakeMaterial("pritanex_iron", Meshes.IronTexture(0.45f, "pritanex_iron"),
                                                   metallic: 0.7f, smoothness: 0.45f, proto: baseMat);
            // The dark material is always generated.
            Material dark = Meshes.MakeMaterial("pritanex_dark", Meshes.IronTexture(0.10f, "pritanex_dark"),
                                                metallic: 0.3f, smoothness: 0.2f, proto: baseMat);

            // Example: body extents x 0.8 and z 0.5 give hx 0.776 and hz 0.485, which make the
            // opening ox 0.904 and oz 0.681.
            float hx = body.extents.x * 0.97f, hz = body.extents.z * 0.97f; // rim sits inside the body
            float rimH = 0.42f, t = 0.04f;                                  // hopper height, wall thickness
            float ox = hx * 1.1f + 0.05f, oz = hz * 1.3f + 0.05f;           // hopper opening

            // Local Y of the machine is measured from the body's top.
            var machine = new GameObject("lynx_machine");
            machine.layer = go.layer;
            machine.transform.SetParent(go.transform, false);
            // Lowered 5 mm so the hopper overlaps the body top instead of leaving a gap.
            machine.transform.localPosition = new Vector3(body.center.x, body.max.y - 0.005f, body.center.z);

            Part(machine.transform, "lynx_hopper", Meshes.Hopper(hx, hz, ox, oz, rimH, t), wood, Vector3.zero);
            // The rim is centred on the wall's midline, half a wall thickness inside the opening.
            Part(machine.transform, "lynx_rim", Meshes.Rim(ox - t * 0.5f, oz - t * 0.5f, rimH, t * 1.4f), iron, Vector3.zero);
            Part(machine.transform, "lynx_band", Meshes.Rim(hx + 0.005f, hz + 0.005f, 0.05f, 0.07f), iron, Vector3.zero);

            // Dark plate around the throat and the rotor shafts over it.
            Part(machine.transform, "lynx_throat_plate", Meshes.Plate(new Vector3((hx - t) * 2f, 0.02f, (hz - t) * 2f)), dark,
                 new Vector3(0f, 0.012f, 0f));

            // With hx 0.776 and hz 0.485: rotorLen is 1.432, discL is 0.2225 clamped to 0.16, tipR
            // is 0.109, pitch is 0.242, rotorY is 0.19, and discs is floor(11.93) = 11.
            float rotorLen = (hx - t) * 2f - 0.04f;
            float discL = Mathf.Clamp((hz - t) * 2f * 0.25f, 0.08f, 0.16f);
            float tipR = discL * 0.68f, coreR = tipR * 0.4f;
            float pitch = discL + tipR * 0.75f;                                             // distance between the shafts
            float rotorY = 0.03f + discL;
            int discs = Mathf.Max(3, Mathf.FloorToInt(rotorLen / 0.12f));
            Mesh hookA = Meshes.HookedDisc(tipR, discL, 0.06f, 3, 8);
            // The second shaft uses a mirrored copy of the disc, so its hooks face the other way.
            Mesh hookB = Meshes.MirrorZ(hookA, "pritanex_disc_b");
            Mesh axle = Meshes.Axle(rotorLen, coreR, 12);
            for (int i = 0; i < 2; i++) // the second shaft's discs are offset by 6 cm
            {
                var rotor = new GameObject(i == 0 ? "lynx_shaft_a" : "lynx_shaft_b");
                rotor.layer = go.layer;
                rotor.transform.SetParent(machine.transform, false);
                rotor.transform.localPosition = new Vector3(0f, rotorY, i == 0 ? -pitch * 0.5f : pitch * 0.5f);
                Part(rotor.transform, "axle", axle, iron, Vector3.zero);
                float off = i == 0 ? 0f : 0.06f;
                for (int d = 0; d < discs; d++)
                {
                    // Discs are spaced 12 cm apart starting 6 cm in from the shaft end, and the
                    // break keeps every disc at least 3 cm inside the far end. On shaft B in the
                    // example, the last disc sits at x 0.604, below the 0.686 limit.
                    float x = -rotorLen * 0.5f + 0.06f + d * 0.12f + off;
                    if (x > rotorLen * 0.5f - 0.03f) break;
                    // Each disc is turned 37 degrees more than the one before, so the hooks spiral
                    // along the shaft.
                    Part(rotor.transform, "disc", i == 0 ? hookA : hookB, iron,
                         new Vector3(x, 0f, 0f)).transform.localRotation = Quaternion.Euler(d * 37f, 0f, 0f);
                }
            }

            // Throat and mouth are empty transforms that only mark positions: the throat sits half
            // a disc length above the shafts, and the mouth sits 35 cm above the hopper.
            var throat = new GameObject("lynx_throat");
            throat.transform.SetParent(machine.transform, false);
            throat.transform.localPosition = new Vector3(0f, rotorY + discL * 0.5f, 0f);

            var mouth = new GameObject("lynx_mouth");
            mouth.transform.SetParent(machine.transform, false);
            mouth.transform.localPosition = new Vector3(0f, rimH + 0.35f, 0f);

            // One box covers the hopper opening and height; it is centred halfway up because the
            // machine's origin is at the body top.
            var col = machine.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, rimH * 0.5f, 0f);
            col.size = new Vector3(ox * 2f, rimH, oz * 2f);
        }

        // One child GameObject per mesh.
        private static GameObject Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos)
        {
            var o = new GameObject(name) { layer = parent.gameObject.layer };
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>();
            // With a null material, the renderer keeps its default.
            if (mat != null) r.sharedMaterial = mat;
            return o;
        }

        // Mesh bounds transformed into `root`'s local space
        private static Bounds LocalBounds(Transform t, Transform root = null)
        {
            root = root ?? t;
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            bool any = false;
            // If no mesh counts, the result stays as a zero-size default, which callers read as a
            // size.y of 0.
            Bounds result = default;
            foreach (var mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.GetComponent<Renderer>() == null) continue;
                if (!CountsForBounds(mf.transform, root)) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // All 8 corners are transformed into the root's space, because a rotated box's own
                // bounds would not give the axis-aligned extent there.
                Matrix4x4 m = toRoot * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose min or max on x, y and z.
                    var c = new Vector3((i & 1) == 0 ? mb.min.x : mb.max.x,
                                        (i & 2) == 0 ? mb.min.y : mb.max.y,
                                        (i & 4) == 0 ? mb.min.z : mb.max.z);
                    Vector3 p = m.MultiplyPoint3x4(c);
                    if (!any)
                    {
                        result = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        result.Encapsulate(p);
                    }
                }
            }
            return result;
        }

        // Skips snow parts and anything under an inactive object below the root.
        private static bool CountsForBounds(Transform t, Transform root)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (p == root) return true;
                if (!p.gameObject.activeSelf) return false;
            }
            return true;
        }

        /// <summary>
        /// Produces names nested two levels deep, for example "piece_chest [a [b, c], d]".
        /// </summary>
        private static string Describe(Transform t, int depth)
        {
            var sb = new StringBuilder(t.name);
            if (depth >= 2 || t.childCount == 0) return sb.ToString();
            sb.Append(" [");
            for (int i = 0; i < t.childCount; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Describe(t.GetChild(i), depth + 1));
            }
            return sb.Append(']').ToString();
        }

        // Builds and registers the piece whenever ZNetScene wakes up.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwake
        {
            /// <summary>
            /// The low priority orders this postfix after higher-priority Awake postfixes.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    if (Prefab == null) Build(__instance);
                    if (Prefab == null) return;

                    // The Contains check avoids a duplicate entry when a later scene wakes.
                    if (!__instance.m_prefabs.Contains(Prefab)) __instance.m_prefabs.Add(Prefab);
                    // Assigning through the indexer overwrites an existing key, where Add would
                    // throw on a duplicate.
                    _named(__instance)[PrefabName.GetStableHashCode()] = Prefab;

                    // Runs on every Awake so that item and station prefabs are looked up again in
                    // the new scene.
                    ApplyPieceConfig(); // build cost / station / tab from the config file
                    AddToHammer(__instance); // lets the hammer build it

                    // The flag limits icon creation to once per process, even though Awake runs
                    // repeatedly.
                    if (!_iconDone)
                    {
                        _iconDone = true;
                        IconMaker.ApplyBuildIcon(Prefab); // build menu icon
                    }
                }
                catch (Exception ex)
                {
                    // Logging here keeps a failed registration from breaking the rest of
                    // ZNetScene.Awake.
                    Plugin.Log.LogError("Shredder registration failed: " + ex);
                }
            }
        }
    }
}
