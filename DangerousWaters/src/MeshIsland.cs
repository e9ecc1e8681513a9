/*
 * Cuts out the connected piece of a mesh around an aim point and records which way its barrel
 * lies. Extract takes each triangle's centroid, welds vertices by rounded position, maps each
 * welded vertex to its triangles, seeds from triangles near the aim point and floods outward
 * through shared vertices. It then measures the barrel while the piece is still only the flooded
 * part, optionally adds loose triangles inside widened bounds, and copies the kept triangles into
 * a new mesh. The barrel result goes into the static BarrelAxis and BarrelMuzzlePositive fields,
 * so callers read them after Extract; an Extract call that returns null before the flood leaves
 * them unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    // <summary>
    // Cuts the connected piece of a mesh around an aim point out into a mesh of
    // its own, and measures which way the barrel in it points.
    //
    // Triangles are joined through vertices welded by position, so seams that
    // split a surface still count as connected.
    // </summary>
    internal static class MeshIsland
    {
        /// <summary>
        /// Passes a zero grab radius, so only triangles connected to the seeds are kept.
        /// </summary>
        public static Mesh Extract(Mesh src, Vector3 localCenter, float seedRadius, float maxRadius)
        {
            return Extract(src, localCenter, seedRadius, maxRadius, 0f);
        }

        // <summary>
        // Starts from the triangles within seedRadius of the aim point and grows
        // outwards through shared vertices, never past maxRadius. With a grab
        // radius, loose triangles inside the grown bounds of the piece are taken
        // as well.
        // </summary>
        public static Mesh Extract(Mesh src, Vector3 localCenter, float seedRadius, float maxRadius, float grabRadius)
        {
            // Null, empty or triangle-less meshes give null before any shared state is touched.
            if (src == null) return null;
            Vector3[] verts = src.vertices;
            int[] tris = src.triangles;
            if (verts.Length == 0 || tris.Length < 3) return null;

            // Indices beyond a multiple of three are ignored by the integer division.
            int triCount = tris.Length / 3;
            // All distance and bounds tests use these centroids, so a large triangle counts as
            // inside when its centre is, even if its corners reach further.
            Vector3[] centre = new Vector3[triCount];
            for (int t = 0; t < triCount; t++)
                centre[t] = (verts[tris[t * 3]] + verts[tris[t * 3 + 1]] + verts[tris[t * 3 + 2]]) / 3f;

            // Weld vertices to the millimetre.
            var weld = new Dictionary<Vector3, int>();
            int[] welded = new int[verts.Length];
            for (int v = 0; v < verts.Length; v++)
            {
                // Rounding to whole millimetres merges near-coincident seam vertices, but two
                // points straddling a half-millimetre boundary still split: x = 0.12349 gives 123,
                // x = 0.12351 gives 124.
                Vector3 key = new Vector3(Mathf.Round(verts[v].x * 1000f),
                                          Mathf.Round(verts[v].y * 1000f),
                                          Mathf.Round(verts[v].z * 1000f));
                int id;
                if (!weld.TryGetValue(key, out id))
                {
                    // Ids are handed out densely in order of first appearance, so they double as a
                    // count of distinct positions.
                    id = weld.Count;
                    weld[key] = id;
                }
                welded[v] = id;
            }

            // Each triangle is listed once per corner under its welded vertex; this is the
            // adjacency the flood walks.
            var trisAt = new Dictionary<int, List<int>>();
            for (int t = 0; t < triCount; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int w = welded[tris[t * 3 + k]];
                    List<int> list;
                    if (!trisAt.TryGetValue(w, out list))
                    {
                        list = new List<int>();
                        trisAt[w] = list;
                    }
                    list.Add(t);
                }
            }

            bool[] keep = new bool[triCount];
            var queue = new Queue<int>();
            // Squared radii avoid a square root per comparison.
            float seedSq = seedRadius * seedRadius;
            float maxSq = maxRadius * maxRadius;
            for (int t = 0; t < triCount; t++)
            {
                if ((centre[t] - localCenter).sqrMagnitude <= seedSq)
                {
                    keep[t] = true;
                    queue.Enqueue(t);
                }
            }
            // With no seed triangle there is nothing to grow from, so the caller gets null and the
            // barrel fields keep their previous values.
            if (queue.Count == 0)
            {
                DWLog.Warn("Mesh island: nothing within " + seedRadius + "m of the aim point.");
                return null;
            }

            // Breadth-first flood. The keep flag stops any triangle being queued twice, and
            // neighbours whose centroid lies outside maxRadius are skipped, though seeds stay kept
            // even when seedRadius exceeds maxRadius.
            while (queue.Count > 0)
            {
                int t = queue.Dequeue();
                for (int k = 0; k < 3; k++)
                {
                    List<int> list;
                    if (!trisAt.TryGetValue(welded[tris[t * 3 + k]], out list)) continue;
                    foreach (int other in list)
                    {
                        if (keep[other]) continue;
                        if ((centre[other] - localCenter).sqrMagnitude > maxSq) continue;
                        keep[other] = true;
                        queue.Enqueue(other);
                    }
                }
            }

            // Measured before the grab pass so loose grabbed triangles cannot skew the axis or the
            // muzzle end.
            MeasureBarrelAxis(keep, centre, tris, verts, triCount);

            if (grabRadius > 0f)
            {
                for (int pass = 0; pass < 1; pass++)
                {
                    Bounds b = IslandBounds(keep, centre, triCount);
                    Vector3 size = b.size;
                    // The longest side of the centroid bounds is taken as the barrel; y wins ties,
                    // then x over z. Size (0.4, 0.3, 2.1) picks z.
                    int axis = size.y >= size.x && size.y >= size.z ? 1 : size.x >= size.z ? 0 : 2;
                    // Reach further along the barrel than around it.
                    Vector3 grow = new Vector3(grabRadius * 0.62f, grabRadius * 0.62f, grabRadius * 0.62f);
                    grow[axis] = grabRadius * 1.5f;
                    // Bounds.Expand adds to the full size, so doubling grow widens each side by
                    // grow: with grabRadius 1, 0.62 m around the barrel and 1.5 m along it.
                    b.Expand(grow * 2f);
                    int took = 0;
                    for (int t = 0; t < triCount; t++)
                    {
                        if (keep[t]) continue;
                        // Taken by centroid position alone, with no connection to the piece
                        // required.
                        if (!b.Contains(centre[t])) continue;
                        keep[t] = true;
                        took++;
                    }
                    DWLog.Info("Mesh island: pass " + (pass + 1) + " took " + took + " more triangles touching the barrel.");
                    if (took == 0) break;
                }
            }

            Vector3[] normals = src.normals;
            Vector2[] uvs = src.uv;
            // Normals and UVs are copied only when they match the vertex count one to one;
            // otherwise normals are recalculated and UVs dropped.
            bool hasNormals = normals != null && normals.Length == verts.Length;
            bool hasUvs = uvs != null && uvs.Length == verts.Length;
            // Remapping original rather than welded indices keeps seams and their split normals
            // and UVs in the output.
            var remap = new Dictionary<int, int>();
            var outVerts = new List<Vector3>();
            var outNormals = new List<Vector3>();
            var outUvs = new List<Vector2>();
            var outTris = new List<int>();
            int kept = 0;
            for (int t = 0; t < triCount; t++)
            {
                if (!keep[t]) continue;
                kept++;
                for (int k = 0; k < 3; k++)
                {
                    int old = tris[t * 3 + k];
                    int idx;
                    if (!remap.TryGetValue(old, out idx))
                    {
                        idx = outVerts.Count;
                        remap[old] = idx;
                        outVerts.Add(verts[old]);
                        if (hasNormals) outNormals.Add(normals[old]);
                        if (hasUvs) outUvs.Add(uvs[old]);
                    }
                    outTris.Add(idx);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "DW_ExtractedGun";
            mesh.SetVertices(outVerts);
            if (hasNormals) mesh.SetNormals(outNormals);
            if (hasUvs) mesh.SetUVs(0, outUvs);
            mesh.SetTriangles(outTris, 0);
            if (!hasNormals) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Vector3 cut = mesh.bounds.size;
            DWLog.Info("Mesh island: cut " + kept + " of " + triCount + " triangles, size "
                       + cut.x.ToString("0.0") + "x" + cut.y.ToString("0.0") + "x" + cut.z.ToString("0.0") + "m.");
            return mesh;
        }

        // The barrel runs along the longest side of the piece; the muzzle is the
        // thinner end, judged by the mean distance of vertices from the axis in
        // the outer quarter at each end.
        private static void MeasureBarrelAxis(bool[] keep, Vector3[] centre, int[] tris, Vector3[] verts, int triCount)
        {
            // Bounds come from triangle centroids, while the end radii below are measured from the
            // vertices themselves.
            Bounds b = IslandBounds(keep, centre, triCount);
            Vector3 size = b.size;
            int axis = size.y >= size.x && size.y >= size.z ? 1 : size.x >= size.z ? 0 : 2;
            BarrelAxis = axis;
            float lo = b.min[axis];
            float hi = b.max[axis];
            float len = hi - lo;
            // A piece with no length along its axis cannot show a thin end, so positive is
            // assumed.
            if (len < 0.0001f)
            {
                BarrelMuzzlePositive = true;
                return;
            }
            // Only vertices in the outer quarter at each end are compared; the middle half is
            // ignored.
            float lowEnd = lo + len * 0.25f;
            float highEnd = hi - len * 0.25f;
            Vector3 mid = b.center;
            float lowRadius = 0f, highRadius = 0f;
            int lowCount = 0, highCount = 0;
            for (int t = 0; t < triCount; t++)
            {
                if (!keep[t]) continue;
                for (int k = 0; k < 3; k++)
                {
                    // Vertices are read once per triangle corner, so a vertex shared by many
                    // triangles weighs more in the means.
                    Vector3 v = verts[tris[t * 3 + k]];
                    float along = v[axis];
                    // Zeroing the axis component leaves the distance from the line through the
                    // bounds centre along the barrel.
                    Vector3 off = v - mid;
                    off[axis] = 0f;
                    float r = off.magnitude;
                    if (along <= lowEnd)
                    {
                        lowRadius += r;
                        lowCount++;
                    }
                    else if (along >= highEnd)
                    {
                        highRadius += r;
                        highCount++;
                    }
                }
            }
            // The muzzle is the end with the smaller mean radius: means of 0.20 m low and 0.12 m
            // high give true. An empty end also gives true.
            BarrelMuzzlePositive = lowCount == 0 || highCount == 0
                                   || highRadius / highCount < lowRadius / lowCount;
        }

        /// <summary>
        /// With nothing kept the default empty bounds come back; Extract only calls this after at
        /// least one seed is kept.
        /// </summary>
        private static Bounds IslandBounds(bool[] keep, Vector3[] centre, int triCount)
        {
            bool first = true;
            Bounds b = default(Bounds);
            for (int t = 0; t < triCount; t++)
            {
                if (!keep[t]) continue;
                if (first)
                {
                    b = new Bounds(centre[t], Vector3.zero);
                    first = false;
                }
                else b.Encapsulate(centre[t]);
            }
            return b;
        }

        // <summary>
        // Whether the thinner end of a mesh along the given axis is its positive
        // end, judged by the mean distance of vertices from the axis in the outer
        // fifth at each end. True when it cannot be told.
        // </summary>
        public static bool ThinEndIsPositive(Mesh m, int axis)
        {
            // Null or vertex-less meshes give the default answer, true.
            if (m == null) return true;
            Vector3[] verts = m.vertices;
            if (verts.Length == 0) return true;

            float lo = float.MaxValue;
            float hi = float.MinValue;
            for (int i = 0; i < verts.Length; i++)
            {
                // Unlike MeasureBarrelAxis, the extent here comes from vertices, not triangle
                // centroids.
                float along = verts[i][axis];
                if (along < lo) lo = along;
                if (along > hi) hi = along;
            }
            float len = hi - lo;
            if (len < 0.0001f) return true;

            // The outer fifth at each end is compared, a narrower band than the quarter used
            // during extraction.
            float lowEnd = lo + len * 0.2f;
            float highEnd = hi - len * 0.2f;
            float lowRadius = 0f, highRadius = 0f;
            int lowCount = 0, highCount = 0;
            for (int i = 0; i < verts.Length; i++)
            {
                // The radius is measured from the axis line through the mesh origin, not the
                // bounds centre, so the answer depends on where the pivot sits; CentrePivot puts
                // it at the bounds centre.
                Vector3 off = verts[i];
                off[axis] = 0f;
                float r = off.magnitude;
                if (verts[i][axis] <= lowEnd)
                {
                    lowRadius += r;
                    lowCount++;
                }
                else if (verts[i][axis] >= highEnd)
                {
                    highRadius += r;
                    highCount++;
                }
            }
            // With no vertices in one end band there is nothing to compare, so true.
            if (lowCount == 0 || highCount == 0) return true;
            return highRadius / highCount < lowRadius / lowCount;
        }

        // Moves the vertices so the mesh's bounds are centred on its origin.
        public static void CentrePivot(Mesh m)
        {
            if (m == null) return;
            // Relies on the mesh bounds being current, which Extract ensures with
            // RecalculateBounds.
            Vector3 c = m.bounds.center;
            Vector3[] verts = m.vertices;
            for (int i = 0; i < verts.Length; i++) verts[i] -= c;
            // Mesh.vertices returns a copy, so the shifted array must be assigned back before the
            // bounds are recalculated.
            m.vertices = verts;
            m.RecalculateBounds();
        }

        /// <summary>
        /// Defaults before any extraction: the z axis, with the muzzle at the positive end.
        /// </summary>
        public static int BarrelAxis = 2;
        public static bool BarrelMuzzlePositive = true;
    }
}
