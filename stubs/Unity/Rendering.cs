// Stand-in for the Unity engine: meshes, renderers, materials, shaders, textures (EncodeToPNG writes a real PNG),
// sprites and the graphics device (not the real engine; nothing is drawn).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, where graphicsDeviceType is read-only and reports the API in use, the host can
    /// set it here, and it otherwise reads Vulkan whenever -nographics is absent.
    /// </summary>
    public static class SystemInfo
    {
        // Null (no renderer) when started with -nographics; the host may set it.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0 ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        private readonly Vector2[][] _uv = new Vector2[8][];
        private int[] _tris = new int[0];

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])(_uv[0] ?? new Vector2[0]).Clone(); set => _uv[0] = (Vector2[])value.Clone(); }
        // One submesh only.
        public int[] triangles { get => (int[])_tris.Clone(); set { if (Valid(value)) _tris = (int[])value.Clone(); } }

        public void SetVertices(List<Vector3> inVertices) => _v = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _n = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uv[channel] = uvs.ToArray();

        /// <summary>
        /// Neither this nor the triangles setter touches bounds, which change only through
        /// RecalculateBounds or the bounds setter, whereas Unity recalculates bounds on both by
        /// default.
        /// </summary>
        public void SetTriangles(List<int> tris, int submesh)
        {
            if (submesh != 0) Console.Error.WriteLine("Failed setting triangles. Submesh index is out of bounds.");
            else if (Valid(tris.ToArray())) _tris = tris.ToArray();
        }

        /// <summary>
        /// Rejected indices are reported on Console.Error rather than through Unity's log, and the
        /// mesh keeps its earlier triangles.
        /// </summary>
        private bool Valid(int[] t)
        {
            if (t.Length % 3 == 0 && t.All(i => i >= 0 && i < _v.Length)) return true;
            Console.Error.WriteLine("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return false;
        }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }

        private static Mesh _cube;
        // The shared unit cube of CreatePrimitive: 24 vertices, outward faces wound clockwise.
        internal static Mesh UnitCube
        {
            get
            {
                if (!(_cube is null)) return _cube;
                var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
                foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    var a = d.y != 0f ? Vector3.forward : Vector3.up;
                    var b = Vector3.Cross(d, a);  // Cross(a, b) == d
                    var o = (d - a - b) * 0.5f;
                    int s = v.Count;
                    v.AddRange(new[] { o, o + a, o + a + b, o + b });
                    n.AddRange(new[] { d, d, d, d });
                    uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                    t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                }
                var m = new Mesh { name = "Cube" };
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
                m.RecalculateBounds();
                return _cube = m;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])_mats.Clone();
            set => _mats = value == null ? new Material[0] : (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    [Serializable]
    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public sealed class Shader : Object
    {
        internal string[] _props;
        private static Dictionary<string, Shader> _builtIn;

        // Only the shaders built into this stand-in are found; others give null, as shaders missing from a build do.
        public static Shader Find(string name)
        {
            if (_builtIn == null)
            {
                string[] basic = { "_Color", "_MainTex" };
                string[] standard = { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_BumpMap", "_MetallicGlossMap",
                                      "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap" };
                _builtIn = new[] { "Standard", "Sprites/Default", "Unlit/Color", "Custom/Piece" }
                    .ToDictionary(n => n, n => new Shader { _name = n, _props = n == "Standard" ? standard : basic });
            }
            return name != null && _builtIn.TryGetValue(name, out var s) ? s : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }
        public Material(Material source)
        {
            shader = source.shader;
            _name = source._name;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        private static Material _default;
        internal static Material DefaultMaterial => _default ?? (_default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        public Shader shader { get; set; }
        public Color color { set => SetColor("_Color", value); }
        public Texture mainTexture { set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { set => _props["_MainTex_Scale"] = value; }

        public bool HasProperty(string name) => !(shader is null) && Array.IndexOf(shader._props, name) >= 0;
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        /// <summary>
        /// No method here adds a keyword, and a copied material takes only its source's set, which
        /// is also empty, so this always returns false; Unity materials can have keywords enabled.
        /// </summary>
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _px;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored: pixels are always held as Color values with no
        /// mip levels, whereas Unity allocates storage in the given format and builds a mip chain
        /// when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _px = new Color[width * height];  // starts transparent black
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _px.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            Array.Copy(colors, _px, _px.Length);
        }

        // Pixels live only on the CPU here; there is no GPU copy to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // RGBA8 PNG; row 0 of the texture is the bottom row, so rows are written top-down from the last.
        public byte[] EncodeToPNG()
        {
            var raw = new byte[(width * 4 + 1) * height];
            int k = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[k++] = 0;  // filter: none
                for (int x = 0; x < width; x++)
                {
                    var c = _px[y * width + x];
                    raw[k++] = Byte(c.r); raw[k++] = Byte(c.g); raw[k++] = Byte(c.b); raw[k++] = Byte(c.a);
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);  // zlib header
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            WriteBE(z, (b << 16) | a);  // Adler-32
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)width); WriteBE(ihdr, (uint)height);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);  // 8-bit RGBA, deflate, no filter, no interlace
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        private static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        private static uint[] _crcTable;
        private static void Chunk(Stream s, string type, byte[] data)
        {
            if (_crcTable == null)
            {
                _crcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    _crcTable[n] = c;
                }
            }
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (var x in body) crc = _crcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
            WriteBE(s, (uint)data.Length);
            s.Write(body, 0, body.Length);
            WriteBE(s, crc ^ 0xFFFFFFFFu);
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect and pivot are dropped, so the sprite holds only a texture and a name, unlike Unity,
        /// which uses them to cut out and place the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, _name = texture?.name ?? "" };
    }
}
