// Stand-in for the engine (UnityEngine): rendering state - shaders, materials, meshes, mesh filters and
// renderers, textures (pixels held in memory, PNG read and written), render textures and blits, text
// meshes, line and trail renderers, lights, curves and gradients, render settings and primitives.
// Nothing is drawn; every object holds what is set on it. Written from the plug-ins' calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps rendering state in plain objects, so plug-in code can run without a graphics device.
    /// Materials keep their property values in dictionaries. Meshes keep copied arrays and work out
    /// bounds and normals on the CPU. Textures hold Color32 arrays, which blits, ReadPixels and the
    /// PNG reader and writer copy between. Primitives are built from quads, get the shared default
    /// material and a collider that matches the shape. Mesh filters and renderers hand out shared
    /// objects until mesh, material or materials is read; that read replaces them with copies owned
    /// by the object.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }
    public enum LightType { Spot, Directional, Point }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class ColorUtility
    {
        private static string Hex(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(s)) return false;
            string h = s.StartsWith("#") ? s.Substring(1) : s;
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if ((h.Length != 6 && h.Length != 8) || !h.All(Uri.IsHexDigit)) return false;
            float P(int i) => Convert.ToInt32(h.Substring(i, 2), 16) / 255f;
            color = new Color(P(0), P(2), P(4), h.Length == 8 ? P(6) : 1f);
            return true;
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; }
    }

    /// <summary>A shader of this build, found by name. The build has the few named in Builtin.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Builtin = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_EmissionColor" },
            ["Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex" },
        };
        private static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;
        internal readonly int queue;

        private Shader(string name, string[] props) { this.name = name; properties = new HashSet<string>(props); queue = name == "Standard" || name == "Diffuse" ? 2000 : 3000; }

        public static Shader Find(string name)
        {
            // Only the four names in Builtin are found here, and any other name gives null,
            // whereas Unity finds every shader included in the build.
            if (name == null || !Builtin.TryGetValue(name, out string[] props)) return null;
            if (!_found.TryGetValue(name, out Shader s) || s == null) _found[name] = s = new Shader(name, props);
            return s;
        }
    }

    public class Material : Object
    {
        private Shader _shader;
        private int _queue = -1;
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { _shader = shader; name = ""; if (HasProperty("_Color")) _colors["_Color"] = Color.white; Resources.Loose.Add(this); }
        public Material(Material source)
        {
            _shader = source._shader; _queue = source._queue; name = source.name;
            _colors = new Dictionary<string, Color>(source._colors); _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures); _keywords = new HashSet<string>(source._keywords);
            Resources.Loose.Add(this);
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get => _queue >= 0 ? _queue : _shader != null ? _shader.queue : 2000; set => _queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => _shader != null && _shader.properties.Contains(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : Color.clear;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[][] _triangles = { new int[0] };
        private Bounds _bounds;

        public Mesh() { Resources.Loose.Add(this); }

        /// <summary>
        /// Always true in this stub, while in Unity a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public int subMeshCount { get => _triangles.Length; set { Array.Resize(ref _triangles, Math.Max(1, value)); for (int i = 0; i < _triangles.Length; i++) _triangles[i] ??= new int[0]; } }
        public Bounds bounds { get => _bounds; set => _bounds = value; }
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
                if (_normals.Length != _vertices.Length) _normals = new Vector3[0];
                if (_uv.Length != _vertices.Length) _uv = new Vector2[0];
            }
        }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Checked(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Checked(value); }
        public int[] triangles
        {
            get => _triangles.SelectMany(t => t).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        private T[] Checked<T>(T[] value)
        {
            value ??= new T[0];
            if (value.Length != 0 && value.Length != _vertices.Length)
                throw new ArgumentException("Mesh.normals/uv: the array must have as many entries as there are vertices");
            return (T[])value.Clone();
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= _triangles.Length) throw new IndexOutOfRangeException("Mesh.SetTriangles: sub-mesh " + submesh + " of " + _triangles.Length);
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= _vertices.Length))
                throw new ArgumentException("Mesh.SetTriangles: indices must come in threes and refer to the mesh's vertices");
            _triangles[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            _bounds = b;
        }

        /// <summary>Each vertex's normal is the area-weighted sum of the faces around it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] tris in _triangles)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>The primitive shapes' meshes: a unit cube, a sphere of radius 0.5, a cylinder 2 tall and 1 across.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int s = v.Count;
                v.AddRange(new[] { a, b, c, d });
                uv.AddRange(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            const int seg = 16;
            if (type == PrimitiveType.Cube)
            {
                Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (Vector3 n in axes)
                {
                    Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up, r = Vector3.Cross(u, n);
                    Vector3 c = n * 0.5f; u *= 0.5f; r *= 0.5f;
                    Quad(c - r - u, c + r - u, c + r + u, c - r + u);
                }
            }
            else if (type == PrimitiveType.Sphere)
            {
                const int rings = 8;
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < seg; j++)
                    {
                        Vector3 P(int a, int b)
                        {
                            float th = Mathf.PI * a / rings, ph = 2f * Mathf.PI * b / seg;
                            return new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), -Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f;
                        }
                        Quad(P(i, j), P(i + 1, j), P(i + 1, j + 1), P(i, j + 1));
                    }
            }
            else
            {
                Vector3 R(int j, float y) { float ph = 2f * Mathf.PI * j / seg; return new Vector3(Mathf.Cos(ph) * 0.5f, y, Mathf.Sin(ph) * 0.5f); }
                for (int j = 0; j < seg; j++)
                {
                    Quad(R(j, -1f), R(j, 1f), R(j + 1, 1f), R(j + 1, -1f));
                    Quad(new Vector3(0, 1f, 0), R(j + 1, 1f), R(j, 1f), new Vector3(0, 1f, 0));
                    Quad(new Vector3(0, -1f, 0), R(j, -1f), R(j + 1, -1f), new Vector3(0, -1f, 0));
                }
            }
            var m = new Mesh { name = type.ToString() };
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return m;
        }

        private static Material _default;
        internal static Material DefaultMaterial => _default != null ? _default : (_default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _own;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _own = false; } }
        /// <summary>The filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (_mesh != null && !_own) { _mesh = Instantiate(_mesh); _mesh.name = _mesh.name.Replace("(Clone)", " Instance"); _own = true; }
                return _mesh;
            }
            set { _mesh = value; _own = true; }
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _own;
        internal bool autoAdded;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>Static objects' mesh renderers are batched together.</summary>
        public bool isPartOfStaticBatch => this is MeshRenderer && gameObject.isStatic;

        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { sharedMaterials = new[] { value }; } }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])(value ?? new Material[0]).Clone(); _own = false; } }
        /// <summary>The renderer's own copies of its materials, made on first use.</summary>
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!_own)
                {
                    _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    _own = true;
                }
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>World box of what is drawn; a point at the object where it draws nothing measurable.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds? local = LocalBounds();
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                return WorldBox(transform, local.Value);
            }
        }

        internal virtual Bounds? LocalBounds() => null;

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, corner)));
            }
            return b;
        }

        /// <summary>Adds the renderer a component brings with it, unless one is there.</summary>
        internal static void Companion<T>(GameObject go) where T : Renderer
        {
            if (go.GetComponent<T>() == null) go.AddComponent<T>().autoAdded = true;
        }

        // A renderer added by hand (or by a clone) takes the place of one its component brought along.
        internal override void Attach(GameObject go)
        {
            foreach (Component c in go.components.ToList())
                if (c is Renderer r && r.autoAdded && r.GetType() == GetType()) { r.destroyed = true; go.components.Remove(r); }
            base.Attach(go);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? m.bounds : (Bounds?)null;
        }
    }

    /// <summary>A polyline through its points, in world space or the object's own.</summary>
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        /// <summary>Host: the line's points.</summary>
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; positions.CopyTo(_positions, 0); }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(_positions, positions, n);
            return n;
        }
    }

    /// <summary>A trail left behind a moving object; it holds its settings.</summary>
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    /// <summary>Text drawn in the world; it brings a MeshRenderer with it.</summary>
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;

        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            Renderer.Companion<MeshRenderer>(go);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; private set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; private set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        internal int w, h;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        internal Texture() { Resources.Loose.Add(this); }
        internal void Resize(int width, int height) { w = width; h = height; pixels = new Color32[width * height]; }
    }

    /// <summary>A texture whose pixels are held in memory, row by row from the bottom.</summary>
    public sealed class Texture2D : Texture
    {
        private bool _readable = true;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // The mipChain and linear arguments are ignored, so no mip levels or colour space are
            // kept.
            Resize(width, height);
            format = textureFormat;
        }

        public bool isReadable => _readable;
        private void MustRead() { if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable"); }
        public Color32[] GetPixels32() { MustRead(); return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { MustRead(); if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: wrong number of pixels"); pixels = (Color32[])colors.Clone(); }
        public void SetPixels(Color[] colors) { MustRead(); if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: wrong number of pixels"); pixels = colors.Select(c => (Color32)c).ToArray(); }
        /// <summary>
        /// This stub drops coordinates outside the texture, whereas Unity clamps or repeats them
        /// according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { MustRead(); if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Only the readable flag changes here, while Unity also uploads the pixels to the GPU and
        /// rebuilds mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _readable = false; }

        /// <summary>Copies pixels of the active render texture into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // This stub throws when no render texture is active, whereas Unity then reads from the
            // screen.
            if (rt == null) throw new InvalidOperationException("ReadPixels: no render texture is active");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.w && sy < rt.h && dx < w && dy < h && sx >= 0 && sy >= 0) pixels[dy * w + dx] = rt.pixels[sy * rt.w + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        private RenderTexture(int width, int height) { Resize(width, height); }
        /// <summary>
        /// Each call makes a new texture and ignores the depth, format and read-write arguments,
        /// while Unity hands out textures from a reused pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp == null) return; DestroyImmediate(temp); Resources.Loose.Remove(temp); }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    int sx = source.w == 0 ? 0 : x * source.w / dest.w, sy = source.h == 0 ? 0 : y * source.h / dest.h;
                    dest.pixels[y * dest.w + x] = source.pixels.Length > 0 ? source.pixels[sy * source.w + sx] : default;
                }
        }
    }

    /// <summary>PNG files, 8 bits a channel (grey, grey+alpha, RGB, RGBA, palette), not interlaced.</summary>
    public static class ImageConversion
    {
        private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            Color32[] px = tex.GetPixels32();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = px[y * w + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4); }
            }
            byte[] data = raw.ToArray();
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte v in data) { a = (a + v) % 65521; b = (b + a) % 65521; }
            WriteBE(z, (b << 16) | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>Reads a PNG into the texture, which takes the image's size. False when the data is no PNG it reads.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // This stub reads only 8-bit, non-interlaced PNG data, while Unity's LoadImage also
            // reads JPG.
            try
            {
                byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
                if (data == null || data.Length < 8 || !data.Take(8).SequenceEqual(sig)) return false;
                int w = 0, h = 0, depth = 0, type = 0, interlace = 0, at = 8;
                byte[] palette = new byte[0], trns = new byte[0];
                var idat = new MemoryStream();
                while (at + 8 <= data.Length)
                {
                    int len = (int)ReadBE(data, at);
                    string id = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                    int body = at + 8;
                    if (id == "IHDR") { w = (int)ReadBE(data, body); h = (int)ReadBE(data, body + 4); depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12]; }
                    else if (id == "PLTE") palette = data.Skip(body).Take(len).ToArray();
                    else if (id == "tRNS") trns = data.Skip(body).Take(len).ToArray();
                    else if (id == "IDAT") idat.Write(data, body, len);
                    else if (id == "IEND") break;
                    at = body + len + 4;
                }
                int bpp = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
                if (w <= 0 || h <= 0 || depth != 8 || bpp == 0 || interlace != 0) return false;
                var raw = new MemoryStream();
                using (var d = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress)) d.CopyTo(raw);
                byte[] r = raw.ToArray();
                int stride = w * bpp;
                if (r.Length < (stride + 1) * h) return false;
                var px = new Color32[w * h];
                byte[] prev = new byte[stride], cur = new byte[stride];
                for (int y = 0; y < h; y++)
                {
                    int f = r[y * (stride + 1)];
                    for (int i = 0; i < stride; i++)
                    {
                        int x = r[y * (stride + 1) + 1 + i], left = i >= bpp ? cur[i - bpp] : 0, up = prev[i], ul = i >= bpp ? prev[i - bpp] : 0;
                        int p = left + up - ul, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - ul);
                        int pred = f == 0 ? 0 : f == 1 ? left : f == 2 ? up : f == 3 ? (left + up) / 2 : pa <= pb && pa <= pc ? left : pb <= pc ? up : ul;
                        cur[i] = (byte)(x + pred);
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * bpp;
                        Color32 c;
                        switch (type)
                        {
                            case 0: c = new Color32(cur[o], cur[o], cur[o], 255); break;
                            case 2: c = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                            case 3: int k = cur[o]; c = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], k < trns.Length ? trns[k] : (byte)255); break;
                            case 4: c = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                            default: c = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        }
                        px[(h - 1 - y) * w + x] = c;
                    }
                    byte[] t = prev; prev = cur; cur = t;
                }
                tex.Resize(w, h);
                tex.pixels = px;
                return true;
            }
            catch (Exception) { return false; }
        }

        private static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        private static uint ReadBE(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
        private static void Chunk(Stream s, string id, byte[] body)
        {
            byte[] head = System.Text.Encoding.ASCII.GetBytes(id);
            WriteBE(s, (uint)body.Length);
            s.Write(head, 0, 4); s.Write(body, 0, body.Length);
            uint c = 0xFFFFFFFFu;
            foreach (byte v in head.Concat(body)) c = Crc[(c ^ v) & 0xFF] ^ (c >> 8);
            WriteBE(s, c ^ 0xFFFFFFFFu);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
