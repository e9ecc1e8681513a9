using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Separates the ironwork - bolts, rings, axle caps, capsquares - out of a gun carriage's timber
    /// meshes, so it can be drawn as iron. The carriage counterpart of DWWood's carronade split.
    /// </summary>
    internal static class DWCarriageMetal
    {
        /// <summary>
        /// Each source mesh with its split, or null when it has no ironwork to separate. The split
        /// is also entered under itself, so a carriage dressed twice is never split twice.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> _splits = new Dictionary<Mesh, Mesh>();
        private static bool _saidSample;

        /// <summary>
        /// Splits every timber mesh under root into timber (sub-mesh 0, keeping its dressed
        /// material) and iron (sub-mesh 1, drawn in metal). Returns how many meshes had ironwork
        /// separated.
        /// </summary>
        internal static int Apply(GameObject root, Material metal, Material ironSample)
        {
            int separated = 0;
            try
            {
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    // The same timber names DressCarriage dresses as wood; a barrel is left alone.
                    string n = mf.gameObject.name.ToLowerInvariant();
                    bool box = n.Contains("carriage") || n.Contains("wheel")
                        || n.Contains("cart") || n.Contains("truck") || n.Contains("slide");
                    if (!box || n.Contains("barrel") || n.Contains("tube")) continue;
                    Mesh src = mf.sharedMesh;
                    Mesh split;
                    if (!_splits.TryGetValue(src, out split))
                    {
                        // A mesh already in more than one part (a carronade's split slide, or one
                        // authored with its own iron) keeps its parts.
                        if (src.subMeshCount != 1) split = null;
                        else if (!src.isReadable)
                        {
                            split = null;
                            DWLog.Warn("Carriage: mesh '" + src.name + "' is not readable, so her ironwork cannot be separated. Tick Read/Write Enabled on it in Unity and rebuild the dwpirates bundle; no code change needed.");
                        }
                        else split = Split(src);
                        _splits[src] = split;
                        if (split != null) _splits[split] = split;
                    }
                    // A filter already holding its split finds itself and is done.
                    if (split == null || split == src) continue;
                    mf.sharedMesh = split;
                    Renderer rend = mf.GetComponent<Renderer>();
                    if (rend != null) rend.sharedMaterials = new[] { rend.sharedMaterial, metal };
                    separated++;
                }
                // What the barrel became, once, beside the carriage's ironwork.
                if (separated > 0 && ironSample != null && !_saidSample)
                {
                    _saidSample = true;
                    DWLog.Info("Carriage ironwork drawn in '" + (metal != null ? metal.name : "?") + "' beside the barrel's cast '"
                        + ironSample.name + "' (colour #" + ColorUtility.ToHtmlStringRGB(ironSample.color) + ").");
                }
            }
            catch (System.Exception e) { DWLog.Warn("Carriage ironwork: " + e.Message); }
            return separated;
        }

        /// <summary>
        /// Sorts the mesh's connected bodies into timber and iron by DWWood's carronade rule, and
        /// builds the two-part mesh. Null when she has no ironwork, or no timber.
        /// </summary>
        private static Mesh Split(Mesh src)
        {
            Vector3[] verts = src.vertices;
            int[] tris = src.triangles;
            if (verts.Length == 0 || tris.Length == 0) return null;

            // Connected bodies, with vertices at one position welded so a ring is one body.
            var rep = new Dictionary<long, int>(verts.Length);
            int[] parent = new int[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                long k = DWWood.Key(verts[i]);
                int r;
                if (rep.TryGetValue(k, out r)) parent[i] = r;
                else { rep[k] = i; parent[i] = i; }
            }
            for (int t = 0; t < tris.Length; t += 3)
            {
                DWWood.Union(parent, DWWood.Find(parent, tris[t]), DWWood.Find(parent, tris[t + 1]));
                DWWood.Union(parent, DWWood.Find(parent, tris[t + 1]), DWWood.Find(parent, tris[t + 2]));
            }
            var boxes = new Dictionary<int, Bounds>();
            for (int i = 0; i < verts.Length; i++)
            {
                int r = DWWood.Find(parent, i);
                Bounds b;
                if (boxes.TryGetValue(r, out b)) { b.Encapsulate(verts[i]); boxes[r] = b; }
                else boxes[r] = new Bounds(verts[i], Vector3.zero);
            }

            // Timber is long and thick against the largest body: a diagonal of at least a quarter
            // of the largest's and a thinnest side of 0.05 or more. The rest is iron.
            float bedDiag = 0f;
            foreach (Bounds b in boxes.Values) bedDiag = Mathf.Max(bedDiag, b.size.magnitude);
            var timber = new HashSet<int>();
            foreach (KeyValuePair<int, Bounds> kv in boxes)
            {
                Vector3 s = kv.Value.size;
                if (s.magnitude >= bedDiag * 0.25f && Mathf.Min(s.x, Mathf.Min(s.y, s.z)) >= 0.05f) timber.Add(kv.Key);
            }

            var woodIdx = new List<int>();
            var ironIdx = new List<int>();
            for (int t = 0; t < tris.Length; t += 3)
            {
                var bucket = timber.Contains(DWWood.Find(parent, tris[t])) ? woodIdx : ironIdx;
                bucket.Add(tris[t]);
                bucket.Add(tris[t + 1]);
                bucket.Add(tris[t + 2]);
            }
            if (ironIdx.Count == 0 || woodIdx.Count == 0) return null;
            DWLog.Info("Carriage split '" + src.name + "': " + boxes.Count + " bodies (" + timber.Count + " timber, "
                + (boxes.Count - timber.Count) + " ironwork) -> " + (woodIdx.Count / 3) + " + " + (ironIdx.Count / 3) + " tris.");
            return DWWood.MakeTwoPart(src, verts, woodIdx, ironIdx, "_DWIron");
        }
    }
}
