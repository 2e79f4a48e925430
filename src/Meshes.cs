/*
 * Builds the Shredder's geometry and surfaces in code. Each mesh function feeds quads, boxes or
 * raw vertices into a private Builder, and Builder.Build turns its lists into a Mesh. Textures are
 * filled pixel by pixel from Perlin noise. MakeMaterial wraps a texture in a Standard-shader
 * material, or else in a cleared copy of a fallback material. Every call creates new Mesh,
 * Texture2D or Material objects, and nothing is cached here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PritaNex
{
    /// Procedural meshes for the parts of the Shredder, plus the wood and iron
    /// textures and materials. Nothing here is loaded from disk.
    internal static class Meshes
    {
        /// Open hopper shell: tapered outer and inner walls, wall thickness t, joined
        /// by rim faces at the top and the bottom.
        internal static Mesh Hopper(float bx, float bz, float tx, float tz, float h, float t)
        {
            var b = new Builder();
            // Corners run (-,-), (+,-), (+,+), (-,+) in x and z; the bottom square has half-sizes
            // bx, bz at y 0, and the top has tx, tz at y h.
            var bot = new[] { new Vector3(-bx, 0, -bz), new Vector3(bx, 0, -bz), new Vector3(bx, 0, bz), new Vector3(-bx, 0, bz) };
            var top = new[] { new Vector3(-tx, h, -tz), new Vector3(tx, h, -tz), new Vector3(tx, h, tz), new Vector3(-tx, h, tz) };
            var inB = new Vector3[4]; var inT = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                // Each inner corner moves toward the centre by t on both axes, using the sign of
                // its outer coordinate: corner (0.5, 0, -0.4) with t 0.05 becomes (0.45, 0,
                // -0.35).
                inB[i] = new Vector3(bot[i].x - Mathf.Sign(bot[i].x) * t, 0, bot[i].z - Mathf.Sign(bot[i].z) * t);
                inT[i] = new Vector3(top[i].x - Mathf.Sign(top[i].x) * t, h, top[i].z - Mathf.Sign(top[i].z) * t);
            }
            for (int i = 0; i < 4; i++)
            {
                // j is the next corner, wrapping 3 back to 0, so the four sides close the shell.
                int j = (i + 1) % 4;
                // Outer and inner quads list their corners in opposite orders, so Quad's
                // cross-product normal points away from the centre on the outside and toward it on
                // the inside; the narrow rims take a larger UV scale.
                b.QuadAuto(bot[j], bot[i], top[i], top[j], 1.2f);  // outside faces
                b.QuadAuto(inB[i], inB[j], inT[j], inT[i], 1.2f);  // inside faces
                b.QuadAuto(inT[i], inT[j], top[j], top[i], 4);  // rim tops
                b.QuadAuto(bot[i], bot[j], inB[j], inB[i], 4);  // rim bottoms
            }
            return b.Build("pritanex_hopper");
        }

        /// A square frame of four bars of width w around the hopper top at height h.
        internal static Mesh Rim(float tx, float tz, float h, float w)
        {
            var b = new Builder();
            // The front and back bars are tx*2+w long, so they cover the side bars' corners: tx
            // 0.5 and w 0.1 give 1.1, reaching 0.55, the outer edge of a side bar centred at 0.5.
            b.Box(new Vector3(0, h, -tz), new Vector3(tx * 2 + w, w, w));
            b.Box(new Vector3(0, h, tz), new Vector3(tx * 2 + w, w, w));
            b.Box(new Vector3(-tx, h, 0), new Vector3(w, w, tz * 2 + w));
            b.Box(new Vector3(tx, h, 0), new Vector3(w, w, tz * 2 + w));
            return b.Build("pritanex_rim");
        }

        /// A single box of the given size.
        internal static Mesh Plate(Vector3 size)
        {
            var b = new Builder();
            b.Box(Vector3.zero, size);
            return b.Build("pritanex_plate");
        }

        /// Cylinder along X, without end caps.
        internal static Mesh Axle(float length, float radius, int sides = 12)
        {
            var b = new Builder();
            float half = length * 0.5f;
            for (int i = 0; i < sides; i++)
            {
                // Each side spans 2π/sides of angle, 30 degrees with the default 12 sides.
                float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                var p0 = new Vector3(0, Mathf.Cos(a0) * radius, Mathf.Sin(a0) * radius);
                var p1 = new Vector3(0, Mathf.Cos(a1) * radius, Mathf.Sin(a1) * radius);
                // UVs run 0.2 across each side and the full length along it, so the texture
                // repeats once per unit of axle length.
                b.Quad(new Vector3(-half, p0.y, p0.z), new Vector3(-half, p1.y, p1.z),
                       new Vector3(half, p1.y, p1.z), new Vector3(half, p0.y, p0.z),
                       new Vector2(0, 0), new Vector2(0.2f, 0), new Vector2(0.2f, length), new Vector2(0, length));
            }
            return b.Build("pritanex_axle");
        }

        /// A flat disc of hooked arms with its thickness along X: each hook sweeps out
        /// from r0 to r1 and comes back. Both faces are fans from the centre to the
        /// outline, joined by a side wall along every outline edge.
        internal static Mesh HookedDisc(float r0, float r1, float thickness, int hooks = 4, int stepsPerHook = 10)
        {
            var b = new Builder();
            var outline = new List<Vector2>();
            for (int k = 0; k < hooks; k++)
            {
                for (int j = 0; j <= stepsPerHook; j++)
                {
                    // Over stepsPerHook+1 points the angle advances 0.92 of the hook's sector, and
                    // the radius grows from r0 to r1 along t^1.3, slowly at first; with 4 hooks
                    // each sector is 90 degrees and the tip sits at 82.8.
                    float t = j / (float)stepsPerHook;   // arm (0) -> hook tip (1)
                    float ang = (k + t * 0.92f) / hooks * Mathf.PI * 2;
                    float r = r0 + (r1 - r0) * Mathf.Pow(t, 1.3f);
                    outline.Add(new Vector2(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r));
                }
                // After the tip the outline returns at 0.97 of the sector (87.3 degrees with 4
                // hooks) and 0.93 of r1, then drops to r0 at the sector's end, where the next hook
                // starts.
                float ang2 = (k + 0.97f) / hooks * Mathf.PI * 2;  // back along the hook
                outline.Add(new Vector2(Mathf.Cos(ang2) * r1 * 0.93f, Mathf.Sin(ang2) * r1 * 0.93f));
                float ang3 = (k + 1f) / hooks * Mathf.PI * 2;     // back at the arm
                outline.Add(new Vector2(Mathf.Cos(ang3) * r0, Mathf.Sin(ang3) * r0));
            }
            float hx = thickness * 0.5f;
            // Each hook adds stepsPerHook+3 points, so n is 52 with the defaults.
            int n = outline.Count;

            // Each face (-1/+1 on x): a fan from the centre to the outline, wound to
            // face outward.
            for (int s = -1; s <= 1; s += 2)
            {
                // c0 is this face's centre vertex, and its outline vertices follow at c0+1 to
                // c0+n.
                int c0 = b.V.Count;
                var side = new Vector3(s, 0, 0);
                b.V.Add(new Vector3(s * hx, 0, 0)); b.N.Add(side); b.U.Add(new Vector2(0.5f, 0.5f));
                foreach (var o in outline)
                {
                    b.V.Add(new Vector3(s * hx, o.x, o.y)); b.N.Add(side);
                    // The UV scale maps radius r1 to half the texture, with the centre at (0.5,
                    // 0.5) and hook tips near the edge.
                    b.U.Add(new Vector2(0.5f + o.x / (2 * r1), 0.5f + o.y / (2 * r1)));
                }
                for (int k = 0; k < n; k++)
                {
                    // c wraps to the first outline vertex, so the last triangle closes the fan;
                    // the two faces take opposite index orders because they face opposite ways.
                    int a = c0 + 1 + k, c = c0 + 1 + (k + 1) % n;
                    if (s > 0) { b.T.Add(c0); b.T.Add(a); b.T.Add(c); }  // outward points +x
                    else { b.T.Add(c0); b.T.Add(c); b.T.Add(a); }
                }
            }

            // The side wall: one quad per outline edge.
            for (int k = 0; k < n; k++)
            {
                var p = outline[k]; var q = outline[(k + 1) % n];
                // Wall quads use a fixed 0.1 UV square, so every side shows the same small patch
                // of texture whatever its length.
                b.Quad(new Vector3(hx, p.x, p.y), new Vector3(-hx, p.x, p.y),
                       new Vector3(-hx, q.x, q.y), new Vector3(hx, q.x, q.y),
                       new Vector2(0, 0), new Vector2(0.1f, 0), new Vector2(0.1f, 0.1f), new Vector2(0, 0.1f));
            }

            return b.Build("pritanex_disc");
        }

        /// Mirrors a mesh across Z, with the winding corrected.
        internal static Mesh MirrorZ(Mesh src, string name)
        {
            var v = src.vertices; var nrm = src.normals; var tri = src.triangles;
            // Negating z flips handedness, so swapping the second and third index of each triangle
            // keeps faces wound as before; normals are negated in z to match, and UVs are reused
            // unchanged.
            for (int i = 0; i < v.Length; i++) { v[i].z = -v[i].z; nrm[i].z = -nrm[i].z; }
            for (int t = 0; t < tri.Length; t += 3) { int s = tri[t + 1]; tri[t + 1] = tri[t + 2]; tri[t + 2] = s; }
            var m = new Mesh { name = name, vertices = v, normals = nrm, uv = src.uv, triangles = tri };
            m.RecalculateBounds();
            return m;
        }

        internal static Texture2D WoodTexture()
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, mipChain: true) { name = "pritanex_wood", wrapMode = TextureWrapMode.Repeat };
            // The fixed seed gives the same plank brightness on every run.
            var rnd = new System.Random(1337);
            var pix = new Color[128 * 128];
            float[] ring = new float[4];
            // Each of the four 32-pixel planks gets a brightness factor between 0.85 and 1.15.
            for (int i = 0; i < 4; i++) ring[i] = 0.85f + (float)rnd.NextDouble() * 0.3f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // x picks the plank and fx the position inside it: x 70 gives plank 2 and fx
                    // 6/32 = 0.1875.
                    int plank = x / 32; float fx = (x % 32) / 32f;
                    // The noise is sampled far more coarsely along y than x, which stretches it
                    // into long grain, and plank*7 shifts each plank to a different part of the
                    // noise.
                    float noise = Mathf.PerlinNoise(x * 0.35f, y * 0.03f + plank * 7f) * 0.25f
                                + Mathf.PerlinNoise(x * 1.7f, y * 0.11f) * 0.08f;
                    // fx below 0.04 or above 0.96 darkens to 0.45; with 32 pixels that is columns
                    // 0 and 1 and column 31 of each plank, a three-pixel seam at each joint.
                    float seam = (fx < 0.04f || fx > 0.96f) ? 0.45f : 1f;
                    float v = (0.55f + noise) * ring[plank] * seam;
                    pix[y * 128 + x] = new Color(0.42f * v, 0.29f * v, 0.18f * v, 1f);
                }
            // Apply(true) also rebuilds the mipmaps that the mipChain texture was created with.
            t.SetPixels(pix); t.Apply(true);
            return t;
        }

        /// Dark iron with a faint scratched-metal grain.
        internal static Texture2D IronTexture(float baseValue, string name)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: true) { name = name, wrapMode = TextureWrapMode.Repeat };
            var pix = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Two noise layers add up to about 0.17 on top of baseValue.
                    float n = Mathf.PerlinNoise(x * 0.21f, y * 0.21f) * 0.12f + Mathf.PerlinNoise(x * 0.9f, y * 0.9f) * 0.05f;
                    float v = baseValue + n;
                    // Where a coarse noise exceeds 0.72, red gains 0.06 and green 0.024, leaving
                    // warmer streaks.
                    float scratch = Mathf.PerlinNoise(x * 0.08f + 3, y * 0.08f) > 0.72f ? 0.06f : 0f;
                    pix[y * 64 + x] = new Color(v + scratch, v + scratch * 0.4f, v, 1f);
                }
            t.SetPixels(pix); t.Apply(true);
            return t;
        }

        /// Standard shader on Valheim, with a clone of an existing material as the
        /// fallback when the shader cannot be found.
        internal static Material MakeMaterial(string name, Texture2D tex, float metallic, float smoothness, Material proto)
        {
            Material m = null;
            // Shader.Find returns null when the shader is not available, which sends control to
            // the fallback.
            var std = Shader.Find("Standard");
            if (std != null)
            {
                m = new Material(std);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            }
            else if (proto != null)
            {
                m = new Material(proto);
                // The clone drops the base material's extra maps and resets its tint to white, so
                // only the supplied texture shows.
                foreach (var p in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap" })
                    if (m.HasProperty(p)) m.SetTexture(p, null);
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            }
            // With no Standard shader and no fallback the result is null, and callers must handle
            // that.
            if (m == null) return null;
            m.name = name;
            m.mainTexture = tex;
            // Scale is reset to one, so the UVs from Builder tile exactly as computed.
            m.mainTextureScale = Vector2.one;
            return m;
        }

        /// <summary>
        /// Collects mesh data in four lists. V, N and U grow together, so one index addresses a
        /// position, a normal and a UV, and T holds triple indices into them. HookedDisc writes
        /// into the lists directly and keeps that pairing.
        /// </summary>
        private class Builder
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> U = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                // One flat normal serves the whole quad, from edges a→b and a→d, so corners are
                // expected in order around a planar quad.
                var n = Vector3.Cross(b - a, d - a).normalized;
                int s = V.Count;
                V.Add(a); V.Add(b); V.Add(c); V.Add(d);
                for (int i = 0; i < 4; i++) N.Add(n);
                U.Add(ua); U.Add(ub); U.Add(uc); U.Add(ud);
                // The two triangles a-b-c and a-c-d share the diagonal a-c.
                T.Add(s); T.Add(s + 1); T.Add(s + 2); T.Add(s); T.Add(s + 2); T.Add(s + 3);
            }
            public void QuadAuto(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float scale = 1f)
            {
                // UV extents follow edge lengths times scale: a 0.5 by 0.25 face at scale 2 gets
                // UVs up to (1, 0.5), so texture density stays the same across faces of different
                // size.
                float w = Vector3.Distance(a, b) * scale, h = Vector3.Distance(a, d) * scale;
                Quad(a, b, c, d, new Vector2(0, 0), new Vector2(w, 0), new Vector2(w, h), new Vector2(0, h));
            }
            /// Closed box; each face's UVs follow its size, two repeats per unit.
            public void Box(Vector3 center, Vector3 size)
            {
                var e = size * 0.5f;
                // P turns a corner sign triple into a point, so P(1,-1,1) is center + (e.x, -e.y,
                // e.z).
                Vector3 P(float x, float y, float z) => center + new Vector3(x * e.x, y * e.y, z * e.z);
                QuadAuto(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), 2);   // front
                QuadAuto(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), 2); // back
                QuadAuto(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), 2);   // right
                QuadAuto(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), 2); // left
                QuadAuto(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), 2);   // top
                QuadAuto(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), 2); // bottom
            }
            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                // Vertices go in before the triangles that index them; the list contents are read
                // at this point, so the Builder should not be reused after Build.
                m.SetVertices(V); m.SetNormals(N); m.SetUVs(0, U); m.SetTriangles(T, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
