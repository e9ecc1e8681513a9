/*
 * Persists one custom gun mesh and its texture as files beside the plugin, and rebuilds them as
 * GameObjects. Save keeps the mesh and material in memory, then writes a binary mesh file and a
 * PNG. LoadOnce reads that same field order back, so Save and LoadOnce must change together. Build
 * calls LoadOnce and attaches the in-memory mesh to a new object under the given parent. The
 * static mesh, material and _tried flag are shared, so a failed or empty load is not attempted
 * again in the session.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace DangerousWaters
{
    // The swivel gun as new geometry. The mesh and its material are written next to
    // the plugin as plain binary + PNG, and built here on demand.
    internal static class SwivelGunAsset
    {
        /// <summary>
        /// LoadOnce rejects any file whose first two ints do not equal Magic and Version.
        /// </summary>
        private const int Magic = 0x44575347; // 'DWSG'
        private const int Version = 1;

        /// <summary>
        /// Null until Save runs or a load succeeds; once set, LoadOnce returns true without
        /// touching the disk.
        /// </summary>
        private static Mesh _mesh;
        private static Material _material;
        /// <summary>
        /// Set by the first load attempt whatever its outcome.
        /// </summary>
        private static bool _tried;

        // Where the loose files live: next to our DLL, or else a folder of ours under
        // the plugins folder.
        private static string OurFolder
        {
            get
            {
                try
                {
                    // When the assembly location is empty or reading it throws, the plugins-folder
                    // path below is used instead.
                    string dir = Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location);
                    if (!string.IsNullOrEmpty(dir)) return dir;
                }
                catch { }
                return Path.Combine(Paths.PluginPath, "DangerousWaters");
            }
        }

        private static string Folder
        {
            get { return OurFolder; }
        }
        private static string MeshFile
        {
            get { return Path.Combine(Folder, "swivelgun.mesh"); }
        }
        private static string TexFile
        {
            get { return Path.Combine(Folder, "swivelgun.png"); }
        }

        public static bool Exists
        {
            // True on the file's mere presence; whether it loads is only known when Build runs.
            get { return _mesh != null || File.Exists(MeshFile); }
        }

        // ---------------------------------------------------- saving

        // The gun's geometry and its look are written to disk and built from those
        // files from then on.
        public static void Save(Mesh mesh, Material material, float barrel, float girth)
        {
            if (mesh == null) return;
            _mesh = mesh;
            _material = material;
            // The in-memory shape is updated before writing, so it holds even if the file write
            // fails.
            BarrelLength = barrel;
            Girth = girth;
            try
            {
                if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder);
                Vector3[] v = mesh.vertices, n = mesh.normals;
                Vector2[] uv = mesh.uv;
                int[] tri = mesh.triangles;
                // Normals and UVs are stored only when there is exactly one per vertex; otherwise
                // a false flag is written and the loader skips them.
                bool hasN = n != null && n.Length == v.Length;
                bool hasU = uv != null && uv.Length == v.Length;

                using (BinaryWriter w = new BinaryWriter(File.Open(MeshFile, FileMode.Create)))
                {
                    w.Write(Magic);
                    w.Write(Version);
                    w.Write(barrel);
                    w.Write(girth);
                    w.Write(v.Length);
                    // Each float is 4 bytes, so 100 vertices take 1200 bytes for positions, 1200
                    // for normals and 800 for UVs.
                    for (int i = 0; i < v.Length; i++) { w.Write(v[i].x); w.Write(v[i].y); w.Write(v[i].z); }
                    w.Write(hasN);
                    if (hasN) for (int i = 0; i < n.Length; i++) { w.Write(n[i].x); w.Write(n[i].y); w.Write(n[i].z); }
                    w.Write(hasU);
                    if (hasU) for (int i = 0; i < uv.Length; i++) { w.Write(uv[i].x); w.Write(uv[i].y); }
                    w.Write(tri.Length);
                    for (int i = 0; i < tri.Length; i++) w.Write(tri[i]);
                }
                // The texture is written after the mesh file. A texture failure logs its own
                // warning and leaves the mesh file in place.
                SaveTexture(material);
                DWLog.Info("Swivel gun saved as an item: " + v.Length + " vertices -> " + MeshFile);
            }
            catch (Exception e) { DWLog.Warn("Could not save the swivel gun: " + e.Message); }
        }

        private static void SaveTexture(Material material)
        {
            if (material == null || material.mainTexture == null) return;
            Texture src = material.mainTexture;
            // The main texture may not be CPU-readable, so it is blitted into a temporary render
            // texture. ReadPixels then copies from whichever render texture is active.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                t.ReadPixels(new Rect(0f, 0f, src.width, src.height), 0, 0);
                t.Apply();
                File.WriteAllBytes(TexFile, t.EncodeToPNG());
                UnityEngine.Object.Destroy(t);
                DWLog.Info("Swivel gun texture saved (" + src.width + "x" + src.height + ").");
            }
            catch (Exception e) { DWLog.Warn("Could not save the gun texture: " + e.Message); }
            finally
            {
                // The previous active render texture is restored and the temporary released
                // whether or not the copy succeeded.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // -------------------------------------------------------- building (every level)

        public static GameObject Build(Transform parent)
        {
            // Returns null when no mesh is in memory and none can be loaded.
            if (!LoadOnce()) return null;
            GameObject go = new GameObject("DW_SwivelGunModel");
            go.transform.SetParent(parent, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.mesh = _mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // Without a saved material, the plain fallback colour is used.
            mr.material = _material != null ? _material : FallbackMaterial();
            return go;
        }

        private static bool LoadOnce()
        {
            if (_mesh != null) return true;   // created fresh this session - already in memory
            if (_tried) return false;         // tried once, nothing to load, stop trying
            _tried = true;
            // A missing file leaves _tried set, so later Builds return null at once until Save
            // supplies a mesh.
            if (!File.Exists(MeshFile)) return false;
            try
            {
                using (BinaryReader r = new BinaryReader(File.Open(MeshFile, FileMode.Open)))
                {
                    // These early returns happen inside the using block, so the reader is closed.
                    if (r.ReadInt32() != Magic) { DWLog.Warn("Swivel gun file is not ours."); return false; }
                    if (r.ReadInt32() != Version) { DWLog.Warn("Swivel gun file is an old version."); return false; }
                    BarrelLength = r.ReadSingle();
                    Girth = r.ReadSingle();
                    // The stored counts size the arrays. Normals and UVs reuse the vertex count,
                    // matching the writer's one-per-vertex rule.
                    int nv = r.ReadInt32();
                    Vector3[] v = new Vector3[nv];
                    for (int i = 0; i < nv; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Vector3[] n = null;
                    if (r.ReadBoolean())
                    {
                        n = new Vector3[nv];
                        for (int i = 0; i < nv; i++) n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }
                    Vector2[] uv = null;
                    if (r.ReadBoolean())
                    {
                        uv = new Vector2[nv];
                        for (int i = 0; i < nv; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int nt = r.ReadInt32();
                    int[] tri = new int[nt];
                    for (int i = 0; i < nt; i++) tri[i] = r.ReadInt32();

                    Mesh m = new Mesh();
                    m.name = "DW_SwivelGun";
                    m.vertices = v;
                    if (n != null) m.normals = n;
                    if (uv != null) m.uv = uv;
                    m.triangles = tri;
                    // Normals are computed only when none were stored; bounds are always
                    // recomputed.
                    if (n == null) m.RecalculateNormals();
                    m.RecalculateBounds();
                    _mesh = m;
                }
                _material = LoadMaterial();
                DWLog.Info("Swivel gun item loaded from disk - available on any ship.");
                return true;
            }
            catch (Exception e)
            {
                DWLog.Warn("Could not load the saved swivel gun: " + e.Message);
                return false;
            }
        }

        private static Material LoadMaterial()
        {
            // Starts from the fallback and only swaps in the texture, so a missing or undecodable
            // PNG still gives the plain coloured material.
            Material mat = FallbackMaterial();
            try
            {
                if (!File.Exists(TexFile)) return mat;
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                // dimensions.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (t.LoadImage(File.ReadAllBytes(TexFile)))
                {
                    mat.mainTexture = t;
                    // White removes the fallback tint so the texture shows unaltered.
                    mat.color = Color.white;
                }
            }
            catch (Exception e) { DWLog.Warn("Gun texture load failed: " + e.Message); }
            return mat;
        }

        private static Material FallbackMaterial()
        {
            Shader s = Shader.Find("Standard");
            // Uses the Standard shader when it can be found, otherwise Diffuse.
            Material m = s != null ? new Material(s) : new Material(Shader.Find("Diffuse"));
            m.color = new Color(0.42f, 0.36f, 0.22f);
            return m;
        }

        // Shape of the saved gun, read back with the mesh.
        public static float BarrelLength = 1.4f;
        /// <summary>
        /// Like BarrelLength, keeps this default until Save or a successful LoadOnce overwrites it.
        /// </summary>
        public static float Girth = 0.4f;
    }
}
