using System;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    // Procedural lateen sail for cosmetic pirate ships.
    //
    // We can't read the mast mesh (non-readable), so we build simple mesh triangles whose
    // fixed anchor points sit on a yard crossing each mast (located via world bounds of the
    // mast's Renderers). SetAmount blends the clew corner so SailRig trim still reads
    // visually.
    public class FakeSails : MonoBehaviour
    {
        public static FakeSails Create(GameObject ship)
        {
            var fs = ship.AddComponent<FakeSails>();
            // A failed build is only logged; the component is still returned and SetAmount works
            // on whatever sails were added.
            try { fs.Build(); } catch (Exception e) { DWLog.Warn("FakeSails: build failed - " + e.Message); }
            return fs;
        }

        // ---- mesh-specific state ----
        private class Lateen
        {
            // anchor points in the sail object's local space
            public MeshFilter mesh;   // mesh renderer holding the triangle
            public Renderer   renderer;
            public Vector3    v0, v1; // yard ends, fixed
            public Vector3    clew;   // foot corner that pulls with sheet
        }

        private readonly List<Lateen> _sails = new List<Lateen>();

        private void Build()
        {
            var xforms = GetComponentsInChildren<Transform>(true);
            var masts = new List<Transform>();
            var heights = new List<float>();

            foreach (var t in xforms)
            {
                // Inactive children are returned by the call above but skipped here.
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                string n = t.name.ToLowerInvariant();
                if (!(n.StartsWith("mast") || n.Contains("_mast"))) continue;
                var renderers = t.GetComponentsInChildren<Renderer>(false);
                if (renderers == null || renderers.Length == 0) continue;
                Bounds b = new Bounds(t.position, Vector3.zero);
                bool first = false;
                foreach (var r in renderers)
                {
                    if (r == null || !r.enabled) continue;
                    if (!first) { b = r.bounds; first = true; }
                    else b.Encapsulate(r.bounds);
                }
                // Skips masts with no enabled renderer or under 5 units tall.
                if (!first || b.size.y < 5f) continue;
                // de-dupe near-identical masts
                bool dup = false;
                for (int i = 0; i < masts.Count; i++)
                {
                    Vector3 d = masts[i].position - t.position; d.y = 0f;
                    // Masts within 2.5 units horizontally count as one; the taller replaces the
                    // entry in place so masts and heights stay index-aligned.
                    if (d.magnitude < 2.5f) { dup = true; if (b.size.y > heights[i]) { masts[i] = t; heights[i] = b.size.y; } break; }
                }
                if (!dup) { masts.Add(t); heights.Add(b.size.y); }
            }

            // Cap to the two tallest masts
            while (masts.Count > 2)
            {
                int shortest = 0;
                // This finds the shortest remaining mast, so each pass drops it and the two
                // tallest stay in their original order.
                for (int i = 1; i < masts.Count; i++) if (heights[i] < heights[shortest]) shortest = i;
                masts.RemoveAt(shortest); heights.RemoveAt(shortest);
            }

            Transform shipRoot = transform;
            for (int i = 0; i < masts.Count; i++) BuildLateen(shipRoot, masts[i], heights[i]);
            DWLog.Info("FakeSails: built " + _sails.Count + " lateen(s) on " + masts.Count + " mast(s).");
        }

        // The yard crosses the mast at 60% of its height, tilted up and aft. The sail triangle
        // hangs from the yard; its clew sits just above the mast base and swings on sheet trim.
        private void BuildLateen(Transform shipRoot, Transform mast, float mastHeight)
        {
            Vector3 mastLocal = shipRoot.InverseTransformPoint(mast.position);
            float yBase = mastLocal.y;

            // Yard: one continuous spar centred on the mast.
            float yardLen = mastHeight * 1.05f;
            Vector3 forwardYard = new Vector3(0f, 0.82f, -0.57f).normalized;
            Vector3 mastHead = new Vector3(mastLocal.x, yBase + mastHeight * 0.6f, mastLocal.z); // yard centre at mast
            Vector3 yardTail = mastHead - forwardYard * (yardLen * 0.5f);
            Vector3 yardHead = mastHead + forwardYard * (yardLen * 0.5f);

            var root = new GameObject("DW_FakeSail");
            root.transform.SetParent(shipRoot, false);
            // Sail vertices are relative to this yard-tail origin, so the clew must be offset from
            // it too.
            root.transform.localPosition = yardTail;
            root.transform.localRotation = Quaternion.identity;

            // ----- spar: a single continuous cylinder along the yard -----
            var yardCyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            yardCyl.name = "DW_FakeYard";
            // The collider is removed so the spar is visual only.
            UnityEngine.Object.Destroy(yardCyl.GetComponent<Collider>());
            yardCyl.transform.SetParent(shipRoot, false);
            yardCyl.transform.localPosition = mastHead;
            yardCyl.transform.localRotation = Quaternion.FromToRotation(Vector3.up, forwardYard);
            // Unity's cylinder primitive is 2 units tall, so a y scale of half the yard length
            // spans it exactly.
            yardCyl.transform.localScale = new Vector3(0.14f, (yardLen) * 0.5f, 0.14f);
            var yardRenderer = yardCyl.GetComponent<Renderer>();
            if (yardRenderer != null)
            {
                if (PirateSpawner.CapturedSparMaterial != null) yardRenderer.sharedMaterial = PirateSpawner.CapturedSparMaterial;
                else if (PirateSpawner.CapturedSailMaterial != null) yardRenderer.sharedMaterial = PirateSpawner.CapturedSailMaterial;
            }

            // ----- sail triangle, relative to the yard tail. -----
            Vector3 v0L = Vector3.zero;
            Vector3 v1L = yardHead - yardTail;
            Vector3 clewL = v1L * 0.18f;
            // Clew sits 1.2 above the mast base, expressed relative to the yard tail. For
            // mastHeight 10 and yBase 0, the tail is at y≈1.69, so clewL.y≈-0.49.
            clewL.y = yBase + 1.2f - yardTail.y;

            var mesh = new Mesh();
            mesh.vertices = new Vector3[] { v0L, v1L, clewL, v0L, v1L, clewL };
            // Both windings are listed so the sail shows from either side despite backface
            // culling.
            mesh.triangles = new int[] { 0, 1, 2, 3, 5, 4 }; // front + back
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var mf = root.AddComponent<MeshFilter>(); mf.mesh = mesh;
            var mr = root.AddComponent<MeshRenderer>();
            if (PirateSpawner.CapturedSailMaterial != null) mr.sharedMaterial = PirateSpawner.CapturedSailMaterial;

            var lat = new Lateen();
            lat.mesh = mf; lat.renderer = mr;
            lat.v0 = v0L; lat.v1 = v1L; lat.clew = clewL;
            _sails.Add(lat);
        }

        public void SetAmount(float amount)
        {
            amount = Mathf.Clamp01(amount);
            foreach (var s in _sails)
            {
                if (s == null || s.mesh == null || s.mesh.mesh == null) continue;
                Vector3 yardPt = (s.v0 + s.v1) * 0.5f;
                // 0 = clew drawn up to the yard, 1 = fully set
                var verts = s.mesh.mesh.vertices;
                if (verts.Length < 3) continue;
                // At 0 the clew collapses onto the yard midpoint, giving a flat triangle; at 0.5
                // it sits halfway.
                verts[2] = Vector3.Lerp(yardPt, s.clew, amount);
                if (verts.Length > 5) verts[5] = verts[2];
                s.mesh.mesh.vertices = verts;
                s.mesh.mesh.RecalculateNormals();
                s.mesh.mesh.RecalculateBounds();
                // Below 0.04 the sail is hidden.
                if (s.renderer != null) s.renderer.enabled = amount > 0.04f;
            }
        }
    }
}
