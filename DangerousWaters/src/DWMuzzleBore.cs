using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    // Widens or narrows the opening at a barrel's muzzle by moving the barrel mesh's
    // VERTICES about the bore. Applied to a gun object when it is built; left as
    // modelled wherever the opening is not there to be found.
    internal static class DWMuzzleBore
    {
        // Per the player's tuning: the Royal's and the Chaser's mouths wider, the rest left as modelled.
        internal static float FactorFor(GunType t)
        {
            // A factor of 1.0 makes Apply return without touching the mesh.
            switch (t)
            {
                case GunType.Royal:   return 1.30f;
                case GunType.Chaser:  return 1.15f;
                case GunType.Smasher: return 1.0f;
                default:              return 1.0f;
            }
        }

        // Cached per barrel mesh x factor, so a rebuilt gun reuses its reshaped mesh.
        private static readonly Dictionary<string, Mesh> _made = new Dictionary<string, Mesh>();
        /// <summary>
        /// Each message key is logged only once.
        /// </summary>
        private static readonly HashSet<string> _said = new HashSet<string>();

        internal static void Apply(GameObject root, GunType type)
        {
            float k = FactorFor(type);
            // A factor within 0.01 of 1 counts as unchanged.
            if (root == null || Mathf.Abs(k - 1f) < 0.01f) return;
            try
            {
                Transform muzzle = null;
                Transform[] ts = root.GetComponentsInChildren<Transform>(true);
                // This takes the first transform named exactly "Muzzle", inactive ones included.
                for (int i = 0; i < ts.Length; i++) if (ts[i].name == "Muzzle") { muzzle = ts[i]; break; }

                // The barrel mesh is the one strictly under a part named for one.
                MeshFilter barrel = null;
                MeshFilter[] mfs = root.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < mfs.Length; i++)
                {
                    MeshFilter mf = mfs[i];
                    if (mf == null || mf.sharedMesh == null) continue;
                    Transform t = mf.transform;
                    // The walk stops before the root, so the root's own name never counts.
                    while (t != null && t != root.transform)
                    {
                        string n = t.name.ToLowerInvariant();
                        if (n.Contains("barrel") || n.Contains("tube")) { barrel = mf; break; }
                        t = t.parent;
                    }
                    if (barrel != null) break;
                }
                if (barrel == null || muzzle == null)
                {
                    Say(type + ":find", "Muzzle bore " + type + ": no " + (barrel == null ? "barrel mesh" : "Muzzle point") + " found - left as modelled.");
                    return;
                }

                Mesh src = barrel.sharedMesh;
                // A swapped-in mesh carries this suffix. Reshaping it again would apply the factor
                // twice.
                if (src.name.EndsWith("_DWBore")) return;      // already built - rebuilt gun
                // Vertices cannot be read from a mesh that is not readable.
                if (!src.isReadable)
                {
                    Say(type + ":read", "Muzzle bore " + type + ": barrel mesh '" + src.name + "' is not readable - left as modelled.");
                    return;
                }

                string key = src.GetInstanceID() + "|" + k.ToString("F3");
                Mesh made;
                if (!_made.TryGetValue(key, out made))
                {
                    // The muzzle mouth in the barrel mesh's own space.
                    made = Reshape(src, barrel.transform.InverseTransformPoint(muzzle.position), k, type.ToString());
                    _made[key] = made;
                }
                if (made != null) barrel.sharedMesh = made;
            }
            catch (System.Exception e) { DWLog.Warn("Muzzle bore " + type + ": " + e.Message); }
        }

        // Returns a new mesh (clone of `src` with its vertices moved) or null when the
        // opening is not there to be found - in which case the original stands.
        private static Mesh Reshape(Mesh src, Vector3 muzzleLocal, float k, string label)
        {
            Vector3[] v = src.vertices;
            if (v.Length == 0) return null;
            Bounds b = src.bounds;

            // The barrel runs along its longest axis; the mouth is the end nearer the
            // muzzle point.
            int axis = (b.size.x >= b.size.y && b.size.x >= b.size.z) ? 0 : (b.size.y >= b.size.z ? 1 : 2);
            // u and w are the two axes across the bore.
            int u = (axis == 0) ? 1 : 0, w = (axis == 2) ? 1 : 2;
            float len = b.size[axis];
            float face = Mathf.Abs(muzzleLocal[axis] - b.max[axis]) <= Mathf.Abs(muzzleLocal[axis] - b.min[axis])
                ? b.max[axis] : b.min[axis];
            // For example, a 2 m barrel gives a tolerance of 0.04 m either side of the face.
            float tol = len * 0.02f;

            // The bore's centre: the ring's own average.
            float cu = 0f, cv = 0f; int n = 0;
            for (int i = 0; i < v.Length; i++) if (Mathf.Abs(v[i][axis] - face) < tol) { cu += v[i][u]; cv += v[i][w]; n++; }
            // Fewer than 8 face vertices are not taken as a ring.
            if (n < 8)
            {
                DWLog.Warn("Muzzle bore " + label + ": no muzzle face found - left as modelled.");
                return null;
            }
            cu /= n; cv /= n;

            // Distances of the face's vertices from the centre: the lip is near the
            // smallest, the rim the outermost.
            List<float> rim = new List<float>(n);
            for (int i = 0; i < v.Length; i++)
                if (Mathf.Abs(v[i][axis] - face) < tol)
                    rim.Add(Mathf.Sqrt((v[i][u] - cu) * (v[i][u] - cu) + (v[i][w] - cv) * (v[i][w] - cv)));
            rim.Sort();
            // For example, 40 face vertices give index 2.
            float bore = rim[rim.Count / 20];                    // the mouth's lip: 5th percentile
            float outer = rim[rim.Count - 1];

            // A face with no real hole, or one whose new lip would overrun the rim, is left alone.
            if (bore <= len * 0.002f || outer <= bore * 1.2f || bore * k >= outer * 0.9f)
            {
                DWLog.Warn("Muzzle bore " + label + ": face does not read as a bore (lip " + bore.ToString("F4") + ", rim " + outer.ToString("F4") + ") - left as modelled.");
                return null;
            }

            int moved = 0;
            for (int i = 0; i < v.Length; i++)
            {
                float d = Mathf.Abs(v[i][axis] - face);
                float qu = v[i][u] - cu, qv = v[i][w] - cv;
                float rr = Mathf.Sqrt(qu * qu + qv * qv);
                // Vertices on the centre line have no direction to move in.
                if (rr < 0.000001f) continue;

                float newR = rr;
                if (d < tol)
                {
                    // The face: out to the bore, scale there; past it, blend back to the unmoved rim.
                    if (rr <= bore * 1.02f) newR = rr * k;
                    else if (rr < outer) newR = rr + (k * bore - bore) * (outer - rr) / (outer - bore);
                }
                else if (d < len * 0.15f && rr <= bore * 1.08f)
                {
                    // Just inside the bore: scale along with the lip.
                    newR = rr * k;
                }
                if (Mathf.Abs(newR - rr) < 0.0000001f) continue;

                v[i][u] = cu + qu * newR / rr;
                v[i][w] = cv + qv * newR / rr;
                moved++;
            }

            // The mesh asset is shared, so the moved vertices go on a copy of its own.
            Mesh m = Object.Instantiate(src);
            m.name = src.name + "_DWBore";
            m.vertices = v;
            // Bounds are recalculated, because the face has moved.
            m.RecalculateBounds();
            DWLog.Info("Muzzle bore " + label + ": mouth " + (k > 1f ? "widened" : "narrowed") + " x" + k.ToString("F2") + " (lip " + bore.ToString("F4") + " -> " + (bore * k).ToString("F4") + ", rim " + outer.ToString("F4") + " unmoved; " + moved + " vertices on the face and just inside the bore).");
            return m;
        }

        private static void Say(string key, string line)
        {
            if (_said.Add(key)) DWLog.Info(line);
        }
    }
}
