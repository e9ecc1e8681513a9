using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Takes the game's own gun mesh to use as our model - its shaders and
    /// textures in one. We copy it, strip its components and, when the source
    /// is a large mesh, carve the gun out of it.
    /// </summary>
    internal static class SwivelGunModel
    {
        static Transform _found;
        static bool _searched;
        public static float LastBarrelLength;
        public static float LastGirth;
        public static bool LastValid;
        public const float SearchRadius = 3.0f;

        public static Transform Find()
        {
            // A search that found nothing leaves _found null, so the next call searches again;
            // only a hit is cached. A cached object that Unity has since destroyed compares equal
            // to null and also triggers a fresh search.
            if (_searched && _found != null) return _found;
            _searched = true;

            Camera cam = Camera.main;
            if (cam == null)
            {
                DWLog.Info("Swivel gun: no camera - using primitives.");
                return null;
            }
            Vector3 me = cam.transform.position;
            StringBuilder nb = new StringBuilder();
            int n = 0;
            Transform best = null;
            float bestDist = float.MaxValue;

            // Dump every mesh near the player, so the log shows the real naming
            // and where the actual gun is.
            RawDump(me);

            // The nearest carronade by name wins; CloneVisual carves the gun out of it.
            Transform carr = FindCarronade(me);
            // A carronade is returned before CarronadeOnly is checked, so it wins in either mode.
            if (carr != null) { _found = carr; return _found; }

            // In carronade-only mode nothing else is searched.
            if (CarronadeOnly)
            {
                DWLog.Info("No carronade nearby - using the saved swivel gun instead.");
                return null;
            }

            // Prefer the mesh your crosshair is actually on.
            Transform aimed = AimPick();
            if (aimed != null) { _found = aimed; return _found; }

            // Search the ship's meshes if the ship is found, otherwise every
            // mesh in the scene.
            GameObject ship = GameObject.Find("_shifting world/BOAT Le Requin (131)(Clone)");
            // Under the ship, inactive children are included; the whole-scene fallback lists only
            // active objects.
            MeshFilter[] nm = ship != null
                ? ship.GetComponentsInChildren<MeshFilter>(true)
                : UnityEngine.Object.FindObjectsOfType<MeshFilter>();
            foreach (MeshFilter mf in nm)
            {
                if (mf == null || mf.sharedMesh == null) continue;
                // Children of the camera are what the player is holding, never the gun.
                if (mf.transform.IsChildOf(cam.transform)) continue;
                string ln = mf.gameObject.name.ToLowerInvariant();
                // Skip the player's hands, tools and triggers.
                bool skip = ln.Contains("grabber") || ln.Contains("hand")
                    || ln.Contains("telescope") || ln.Contains("spyglass")
                    || ln.Contains("compass") || ln.Contains("sextant")
                    || ln.Contains("capsule") || ln.Contains("dw_swivelgun")
                    || ln.Contains("embarktrigger") || ln.Contains("parchment")
                    || ln.Contains("coiled_rope");
                if (skip) continue;
                float dist = MeshDistance(mf, me);
                // This pass uses 3m. The raw dump uses 5m and the carronade search 8m, so the log
                // can list parts this pass rejects.
                if (dist > SearchRadius) continue;
                // A hand tool is centimetres; the gun is metres. Refuse
                // anything that small or that large.
                Vector3 b0 = mf.sharedMesh.bounds.size;
                Vector3 s0 = mf.transform.lossyScale;
                float longest = Mathf.Max(b0.x * s0.x, Mathf.Max(b0.y * s0.y, b0.z * s0.z));
                // World size is the mesh bounds times lossyScale. A 0.5m mesh at scale 2 measures
                // 1m and passes; the allowed range is 0.3m to 4m.
                if (longest > 4f || longest < 0.3f) continue;
                string lowerName = mf.gameObject.name.ToLowerInvariant();
                if (lowerName.Contains("hull") || lowerName.Contains("deck") || lowerName.Contains("water")
                    || lowerName.Contains("sail") || lowerName.Contains("mast")) continue;
                // Only the first 30 names are logged, but n counts every candidate.
                if (n < 30)
                {
                    nb.Append(mf.gameObject.name).Append(" [").Append(dist.ToString("0.0"))
                      .Append("m away, ").Append(longest.ToString("0.0")).Append("m long] | ");
                }
                n++;
                // On equal distances the earlier mesh is kept.
                if (dist < bestDist) { bestDist = dist; best = mf.transform; }
            }
            if (n > 0) DWLog.Info($"Parts within {SearchRadius}m of you: {nb}");
            else DWLog.Info($"Swivel gun: nothing found within {SearchRadius}m - stand right beside the gun and try again.");
            _found = best;
            if (best != null) DWLog.Info($"NEAREST PART CHOSEN: '{best.name}' at {bestDist:0.0}m - using it as the gun model.");
            return best;
        }

        /// <summary>Bakes a rotation into a mesh's vertices and normals (pivot
        /// untouched).</summary>
        static void BakeRotation(Mesh m, Quaternion q)
        {
            // Normals are rotated only when there is one per vertex; otherwise the mesh's normals
            // are left as they were.
            if (m == null) return;
            Vector3[] v = m.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = q * v[i];
            m.vertices = v;
            Vector3[] n = m.normals;
            if (n != null && n.Length == v.Length)
            {
                for (int i = 0; i < n.Length; i++) n[i] = q * n[i];
                m.normals = n;
            }
            // Without this the bounds stay the pre-rotation box.
            m.RecalculateBounds();
        }

        /// <summary>Forget the cached search result.</summary>
        public static void Reset() { _searched = false; _found = null; _hitValid = false; }

        /// <summary>The world point on the chosen source mesh that the carve
        /// grows from. Valid only after FindCarronade or AimPick found something.</summary>
        static Vector3 _hitWorld;
        static bool _hitValid;

        /// <summary>The nearest mesh named as a carronade within 8m. Sets
        /// _hitWorld to that mesh's vertex nearest the player, so CloneVisual
        /// carves from there.</summary>
        static Transform FindCarronade(Vector3 me)
        {
            Transform bestT = null;
            // Starting at 8 limits the search to meshes strictly closer than 8m. Ties keep the
            // first found.
            float bestDist = 8f;
            var fs = UnityEngine.Object.FindObjectsOfType<MeshFilter>();
            for (int i = 0; i < fs.Length; i++)
            {
                MeshFilter mf = fs[i];
                if (mf == null || mf.sharedMesh == null) continue;
                if (!mf.gameObject.name.ToLowerInvariant().Contains("carronade")) continue;
                Renderer r = mf.GetComponent<Renderer>();
                if (r == null) continue;
                // ClosestPoint on the bounds gives 0 when the player stands inside the box.
                float dist = Vector3.Distance(r.bounds.ClosestPoint(me), me);
                if (dist >= bestDist) continue;
                bestDist = dist;
                bestT = mf.transform;
                // The seed is rewritten on each closer match, so it ends on the winner's vertex.
                _hitWorld = NearestVertex(mf, me);
                _hitValid = true;
            }
            if (bestT != null) DWLog.Info($"CARRONADE FOUND by name at {bestDist:0.00}m - carving the nearest gun out of it.");
            return bestT;
        }

        /// <summary>Nearest mesh vertex to a world point - convert once to mesh-local.</summary>
        static Vector3 NearestVertex(MeshFilter mf, Vector3 me)
        {
            Vector3[] verts = mf.sharedMesh.vertices;
            Transform t = mf.transform;
            // One point goes to local space instead of every vertex to world space. Distances are
            // then compared in local units.
            Vector3 local = t.InverseTransformPoint(me);
            int bestI = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < verts.Length; i++)
            {
                float dd = (verts[i] - local).sqrMagnitude;
                if (dd < bestD) { bestD = dd; bestI = i; }
            }
            return t.TransformPoint(verts[bestI]);
        }

        /// <summary>The renderer your crosshair is actually on, nearest first - or
        /// null if the ray hits nothing.</summary>
        public static Transform AimPick()
        {
            Camera c = Camera.main;
            if (c == null) return null;
            Ray ray = new Ray(c.transform.position, c.transform.forward);
            var all = UnityEngine.Object.FindObjectsOfType<MeshFilter>();
            var hits = new List<KeyValuePair<float, MeshFilter>>();
            for (int i = 0; i < all.Length; i++)
            {
                MeshFilter mf = all[i];
                if (mf == null || mf.sharedMesh == null) continue;
                Renderer r = mf.GetComponent<Renderer>();
                if (r == null || !r.enabled) continue;
                if (mf.transform.IsChildOf(c.transform)) continue;
                string ln = mf.gameObject.name.ToLowerInvariant();
                if (ln.Contains("grabber") || ln.Contains("crosshair") || ln.Contains("skybox")
                    || ln.Contains("zodiac") || ln.Contains("dw_swivelgun")) continue;
                float d;
                // Intersect the renderer's bounds, not the exact mesh.
                if (!r.bounds.IntersectRay(ray, out d)) continue;
                // Bounds closer than 0.2m or beyond 12m are ignored.
                if (d < 0.2f || d > 12f) continue;
                hits.Add(new KeyValuePair<float, MeshFilter>(d, mf));
            }
            if (hits.Count == 0)
            {
                DWLog.Info("AIM PICK: crosshair hit nothing - point directly at the gun.");
                return null;
            }
            // Sorted ascending by distance, so index 0 is the nearest hit.
            hits.Sort(delegate(KeyValuePair<float, MeshFilter> a, KeyValuePair<float, MeshFilter> b)
            { return a.Key.CompareTo(b.Key); });
            DWLog.Info("=== AIM PICK: what your crosshair is on, nearest first ===");
            for (int i = 0; i < hits.Count && i < 10; i++)
            {
                MeshFilter mf = hits[i].Value;
                Vector3 b = mf.sharedMesh.bounds.size;
                Vector3 s = mf.transform.lossyScale;
                string path = mf.gameObject.name;
                Transform pp = mf.transform.parent;
                int dd = 0;
                while (pp != null && dd++ < 6) { path = pp.name + "/" + path; pp = pp.parent; }
                DWLog.Info($"  {hits[i].Key:0.00}m  {b.x * s.x:0.0}x{b.y * s.y:0.0}x{b.z * s.z:0.0}m  {path}");
            }
            DWLog.Info("=== END AIM PICK ===");
            // Prefer the nearest hit named as a carronade; otherwise the nearest hit.
            int carronadeIdx = 0;
            for (int ci = 0; ci < hits.Count; ci++)
                if (hits[ci].Value.gameObject.name.ToLowerInvariant().Contains("carronade"))
                { carronadeIdx = ci; break; }
            MeshFilter chosen = hits[carronadeIdx].Value;
            // Seed from the point where the ray met that mesh's bounds.
            _hitWorld = ray.GetPoint(hits[carronadeIdx].Key);
            _hitValid = true;
            DWLog.Info($"AIM PICK CHOSE: '{chosen.gameObject.name}' at {hits[carronadeIdx].Key:0.00}m.");
            return chosen.transform;
        }

        static float MeshDistance(MeshFilter mf, Vector3 from)
        {
            Renderer r = mf.GetComponent<Renderer>();
            if (r == null) return Vector3.Distance(mf.transform.position, from);
            return Vector3.Distance(r.bounds.ClosestPoint(from), from);
        }

        /// <summary>Dump every mesh within 5m with its size and hierarchy
        /// path, so the log shows exactly what is there.</summary>
        static void RawDump(Vector3 me)
        {
            MeshFilter[] all = UnityEngine.Object.FindObjectsOfType<MeshFilter>();
            var rows = new List<string>();
            foreach (MeshFilter mf in all)
            {
                if (mf == null || mf.sharedMesh == null) continue;
                float dist = MeshDistance(mf, me);
                if (dist > 5f) continue;
                Vector3 b = mf.sharedMesh.bounds.size;
                Vector3 s = mf.transform.lossyScale;
                float w = b.x * s.x, h = b.y * s.y, d = b.z * s.z;
                string path = mf.gameObject.name;
                Transform p = mf.transform.parent;
                int guard = 0;
                while (p != null && guard++ < 8) { path = p.name + "/" + path; p = p.parent; }
                // Meshes under 5cm on every axis are dropped.
                if (w < 0.05f && h < 0.05f && d < 0.05f) continue;
                if (path.Contains("OVRCameraRig") || path.Contains("needs ui")
                    || path.Contains("needs UI") || path.Contains("inventory")
                    || path.Contains("spyglass") || path.Contains("chronometer")
                    || path.Contains("skybox") || path.Contains("Zodiac")) continue;
                Renderer r = mf.GetComponent<Renderer>();
                string vis = r != null && r.enabled ? "vis" : "hidden";
                rows.Add($"{dist:0.00}m  {w:0.0}x{h:0.0}x{d:0.0}  {vis}  {path}");
            }
            // Each row starts with the distance as "0.00". Within 5m it has one digit before the
            // point, so text order equals distance order.
            rows.Sort();
            DWLog.Info($"=== RAW DUMP: {rows.Count} ship meshes within 5m ===");
            for (int i = 0; i < rows.Count && i < 80; i++) DWLog.Info("  " + rows[i]);
            DWLog.Info("=== END RAW DUMP ===");
        }

        public static GameObject CloneVisual(Transform parent)
        {
            // Cleared first, so a failed or uncarved clone never reports the previous sizes as
            // valid.
            LastValid = false;
            Transform src = Find();
            if (src == null) return null;
            try
            {
                GameObject copy = UnityEngine.Object.Instantiate(src.gameObject);
                copy.name = "DW_SwivelGunModel";
                copy.transform.SetParent(parent, false);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                // Follow the source's world scaling.
                copy.transform.localScale = src.lossyScale;

                // Strip live components - the original stays where it lives.
                foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                { if (mb != null) UnityEngine.Object.DestroyImmediate(mb); }
                foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
                { if (c != null) UnityEngine.Object.DestroyImmediate(c); }
                foreach (Rigidbody rb in copy.GetComponentsInChildren<Rigidbody>(true))
                { if (rb != null) UnityEngine.Object.DestroyImmediate(rb); }
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                { if (r != null) r.enabled = true; }

                // A source longer than 3m holds more than the gun, so carry only
                // the piece around the seed point.
                MeshFilter imf = copy.GetComponent<MeshFilter>();
                // Carving needs a seed point. Only FindCarronade and AimPick record one, so a
                // nearest-part source is cloned whole.
                if (imf != null && imf.sharedMesh != null && _hitValid)
                {
                    Vector3 s = src.lossyScale;
                    Vector3 ext = imf.sharedMesh.bounds.size;
                    float longest = Mathf.Max(ext.x * s.x, Mathf.Max(ext.y * s.y, ext.z * s.z));
                    if (longest > 3f)
                    {
                        DWLog.Info("Source is " + longest.ToString("0.0") + "m long - carving the gun out of it.");
                        Vector3 seedLocal = src.InverseTransformPoint(_hitWorld);
                        // The largest scale axis converts metres to mesh units; the 0.01 floor
                        // prevents division by zero. At scale 0.5, 0.35m becomes 0.7 local units.
                        float scale = Mathf.Max(0.01f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
                        // Fixed metres around the seed, converted to mesh-local units.
                        Mesh island = MeshIsland.Extract(imf.sharedMesh, seedLocal,
                            0.35f / scale, 1.6f / scale, 0.55f / scale);
                        if (island != null)
                        {
                            // Centre the pivot on the piece before aligning, so the
                            // rotation swings it on its own middle.
                            MeshIsland.CentrePivot(island);
                            // Turn the barrel's long axis so the muzzle points
                            // along local +Z.
                            imf.mesh = island;
                            // Size is read before the rotation, so ib[axis] lies along the barrel
                            // axis as BarrelAxis reports it.
                            Vector3 ib = island.bounds.size;
                            int axis = MeshIsland.BarrelAxis;
                            bool pos = MeshIsland.BarrelMuzzlePositive;
                            Quaternion q = Quaternion.identity;
                            // Euler(90,0,0) turns +Y to +Z and Euler(0,-90,0) turns +X to +Z; the
                            // signs flip for a muzzle on the negative side. A barrel already on +Z
                            // needs no turn.
                            if (axis == 1) q = Quaternion.Euler(pos ? 90f : -90f, 0f, 0f);
                            else if (axis == 0) q = Quaternion.Euler(0f, pos ? -90f : 90f, 0f);
                            else if (!pos) q = Quaternion.Euler(0f, 180f, 0f);
                            // Bake the rotation into the mesh itself.
                            BakeRotation(island, q);
                            // Re-centre after the rotation.
                            MeshIsland.CentrePivot(island);
                            // Capped at 1.8m. A 0.9-unit barrel at scale 2 gives 1.8m, and 1.2
                            // units at scale 2 also gives 1.8m.
                            LastBarrelLength = Mathf.Min(ib[axis] * scale, 1.8f);
                            // Girth is the larger of the two axes across the barrel.
                            LastGirth = Mathf.Max(ib[(axis + 1) % 3], ib[(axis + 2) % 3]) * scale;
                            LastValid = true;
                            DWLog.Info("Gun aligned: long axis " + (axis == 0 ? "X" : axis == 1 ? "Y" : "Z")
                                       + ", muzzle toward " + (pos ? "+" : "-") + ", barrel "
                                       + LastBarrelLength.ToString("0.00") + "m.");
                        }
                        else DWLog.Warn("Carve failed - keeping the whole piece.");
                    }
                }

                DWLog.Info($"Swivel gun model cloned from '{src.name}'.");
                return copy;
            }
            catch (Exception e)
            {
                // Any failure during cloning or carving returns null instead of a model.
                DWLog.Warn($"Swivel gun clone failed: {e.Message}");
                return null;
            }
        }

        // When set, only a carronade is used as the source model.
        public static bool CarronadeOnly = true;

        static readonly string[] Hints = { "pierrier", "swivel", "espingole", "perrier",
                                           "canon", "cannon", "gun" };
    }
}
