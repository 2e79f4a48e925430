/*
 * Renders a Shredder prefab to a Sprite through Jotunn's RenderManager. The render uses a stripped
 * visual copy built from the prefab's enabled mesh renderers. The result becomes the build icon at
 * startup, or eight PNG files written under the BepInEx config folder. The copy is created and
 * destroyed inside each Render call, so no state is kept between calls.
 */
using System;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace PritaNex
{
    /// Render-to-sprite machinery, shared by the build icon and the debug renders.
    /// A failed render comes back null and callers keep whatever they had.
    internal static class IconMaker
    {
        /// Yaw around the model's vertical and pitch above the horizon.
        internal static Quaternion DefaultRotation => Quaternion.Euler(Cfg.IconPitch, Cfg.IconYaw, 0);

        internal static Sprite Render(GameObject prefab, int size, Quaternion rotation)
        {
            // A null prefab returns null without touching RenderManager.
            if (prefab == null) return null;
            GameObject copy = null;
            try
            {
                copy = VisualCopy(prefab);
                // UseCache = false asks RenderManager for a fresh render on every call, so each
                // pitch and yaw in RenderSet gets its own image.
                var req = new RenderManager.RenderRequest(copy)
                {
                    Width = size,
                    Height = size,
                    Rotation = rotation,
                    FieldOfView = 0.5f,
                    DistanceMultiplier = 1.05f,
                    UseCache = false
                };
                return RenderManager.Instance.Render(req);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Shredder icon render failed: {e.Message}");
                return null;
            }
            finally
            {
                // The copy is destroyed whether rendering returned, threw or gave null, so no
                // copies stay in the scene.
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
            }
        }

        /// Only enabled mesh renderers under active objects go into the copy, and
        /// nothing snow-covered.
        private static GameObject VisualCopy(GameObject prefab)
        {
            var root = new GameObject("pritanex_iconcopy");
            root.transform.position = new Vector3(0f, -10000f, 0f);
            var pt = prefab.transform;
            foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !r.enabled) continue;
                if (!ActiveUnder(r.transform, pt) || IsSnow(r)) continue;
                var child = new GameObject(r.name) { layer = prefab.layer };
                child.transform.SetParent(root.transform, false);
                // Position, rotation and scale are taken relative to the prefab root, so the copy
                // reproduces the layout as if the root stood at the origin unrotated and unscaled;
                // a part with lossy scale (1,2,1) under a root of (0.5,0.5,0.5) gets local scale
                // (2,4,2).
                child.transform.localPosition = pt.InverseTransformPoint(r.transform.position);
                child.transform.localRotation = Quaternion.Inverse(pt.rotation) * r.transform.rotation;
                var s = r.transform.lossyScale; var ps = pt.lossyScale;
                child.transform.localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
                child.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }
            return root;
        }

        private static bool ActiveUnder(Transform t, Transform root)
        {
            // Walks from the renderer up to, but not including, the prefab root; one inactive
            // object on the way excludes the renderer, and the root's own active flag is not
            // checked.
            for (Transform c = t; c != null && c != root; c = c.parent)
                if (!c.gameObject.activeSelf) return false;
            return true;
        }

        private static bool IsSnow(Renderer r)
        {
            var m = r.sharedMaterial;
            // Matches "snow" in any case in the first shared material's name or its shader name,
            // and then in the renderer's object name; other materials on the renderer are not
            // examined.
            if (m != null && (m.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              (m.shader != null && m.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0)))
                return true;
            return r.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// Sets the Shredder's build icon.
        internal static void ApplyBuildIcon(GameObject prefab)
        {
            var piece = prefab == null ? null : prefab.GetComponent<Piece>();
            if (piece == null) return;
            // The build icon is always 128 pixels square at the configured pitch and yaw; a null
            // render leaves the piece's existing icon in place.
            var icon = Render(prefab, 128, DefaultRotation);
            if (icon != null) { piece.m_icon = icon; Plugin.Log.LogInfo("Shredder build icon rendered"); }
            else Plugin.Log.LogInfo("Shredder build icon: render unavailable, keeping the chest icon");
        }

        /// Full turn around the vertical, one shot every 45 degrees; returns a
        /// one-line result for the console.
        internal static string RenderSet(GameObject prefab, int size)
        {
            var dir = Path.Combine(Paths.ConfigPath, "PritaNex_icons");
            Directory.CreateDirectory(dir);
            int n = 0;
            // Yaws 0, 45, ..., 315 give eight renders; failed ones are skipped, so n counts
            // written files, and three failures would report "5 renders written".
            for (int yaw = 0; yaw < 360; yaw += 45)
            {
                var s = Render(prefab, size, Quaternion.Euler(Cfg.IconPitch, yaw, 0));
                if (s == null) continue;
                // The yaw is padded to three digits, as in shredder_yaw045.png, and WriteAllBytes
                // replaces any earlier file of that name.
                File.WriteAllBytes(Path.Combine(dir, $"shredder_yaw{yaw:000}.png"), s.texture.EncodeToPNG());
                // Only the file is kept; the sprite and its texture are released at once.
                UnityEngine.Object.Destroy(s.texture);
                UnityEngine.Object.Destroy(s);
                n++;
            }
            return n > 0 ? $"{n} renders written to {dir}" : "rendering failed (see the log)";
        }
    }
}
