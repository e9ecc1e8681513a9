// GunParts.cs
// Splits the iron barrel into parts and measures the pivot, so it can be aimed
// like the stock gun instead of popping back to horizontal each shot.
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Split stores its measurements in these static fields, so each call overwrites the last
    /// call's results. When Split returns early with an empty result, the fields keep their
    /// previous values.
    /// </summary>
    internal static class GunParts
    {
        public enum Part { Barrel, Yoke, Handle, Grip }

        public static float AxisY;
        public static float FootY;
        public static float FootX, FootZ;

        public static float BarrelMaxZ;

        public static Vector3 Pivot;
        public static Vector3 Foot;

        /// <summary>
        /// Returns an empty dictionary for a null mesh, a mesh without vertices or a whole
        /// triangle, or one whose pieces are all fragments. In every other case the barrel is
        /// present, and the other parts only when they have triangles.
        /// </summary>
        public static Dictionary<Part, Mesh> Split(Mesh src, float band, float barrelLength)
        {
            Dictionary<Part, Mesh> into = new Dictionary<Part, Mesh>();
            if (src == null) return into;

            Vector3[] verts = src.vertices;
            int[] tris = src.triangles;
            if (verts.Length == 0 || tris.Length < 3) return into;

            int triCount = tris.Length / 3;
            List<Piece> pieces = FindPieces(verts, tris, triCount);
            if (pieces.Count == 0) return into;

            // The barrel is the one that projects furthest forward.
            int barrel = 0;
            // Chosen by extent along Z. On a tie the lower-numbered piece is kept.
            for (int i = 1; i < pieces.Count; i++)
                if (pieces[i].bounds.size.z > pieces[barrel].bounds.size.z) barrel = i;

            // The trunnions: two pieces off the centre line, on opposite sides
            // of it, mirrored across it and level with each other. The closest
            // such pair wins.
            int tn1 = -1, tn2 = -1;
            float bestMate = float.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                if (i == barrel) continue;
                float xi = pieces[i].bounds.center.x;
                if (Mathf.Abs(xi) < 0.04f) continue; // on the centre line, not a trunnion
                for (int j = i + 1; j < pieces.Count; j++)
                {
                    if (j == barrel) continue;
                    float xj = pieces[j].bounds.center.x;
                    if (xi * xj > 0f) continue; // same side - not a pair
                    // A mirrored pair's X centres cancel: 0.20 and -0.18 give 0.02, inside the
                    // 0.05 tolerance.
                    float across = Mathf.Abs(xi + xj);
                    float level = Mathf.Abs(pieces[i].bounds.center.y - pieces[j].bounds.center.y);
                    float along = Mathf.Abs(pieces[i].bounds.center.z - pieces[j].bounds.center.z);
                    if (across > 0.05f || level > 0.05f || along > 0.05f) continue;
                    float miss = across + level + along;
                    // The strict comparison keeps the earlier pair when two pairs miss by the same
                    // amount.
                    if (miss < bestMate) { bestMate = miss; tn1 = i; tn2 = j; }
                }
            }

            // The yoke: the widest piece left.
            int cradle = -1;
            // Stays -1 only when the barrel and trunnions are the only pieces.
            for (int i = 0; i < pieces.Count; i++)
                if (i != barrel && i != tn1 && i != tn2
                    && (cradle < 0 || pieces[i].bounds.size.x > pieces[cradle].bounds.size.x))
                    cradle = i;

            // The pintle: the first piece left that sits no higher than just
            // above the yoke's bottom and close under it along Z.
            int pintle = -1;
            if (cradle >= 0)
            {
                for (int i = 0; i < pieces.Count; i++)
                {
                    if (i == barrel || i == cradle || i == tn1 || i == tn2) continue;
                    Bounds b2 = pieces[i].bounds;
                    if (b2.center.y > pieces[cradle].bounds.min.y + 0.03f) continue;
                    if (Mathf.Abs(b2.center.z - pieces[cradle].bounds.center.z) > 0.12f) continue;
                    // Pieces are scanned in order and only the first match counts; later
                    // candidates are sorted with the rest.
                    pintle = i;
                    break;
                }
            }

            // Everything else swings with the barrel, except a long thin rod,
            // which is dropped.
            List<int> follows = new List<int>();
            List<int> dropped = new List<int>();
            for (int i = 0; i < pieces.Count; i++)
            {
                if (i == barrel || i == cradle || i == pintle
                    || i == tn1 || i == tn2)
                    continue;
                Vector3 sz = pieces[i].bounds.size;
                // These are the longest, shortest and middle extents, the middle being the sum
                // less the other two. Size (0.02, 0.5, 0.05) gives 0.5, 0.02 and 0.05, so that
                // piece is dropped.
                float longest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                float o1 = Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z));
                float o2 = sz.x + sz.y + sz.z - longest - o1;
                if (longest > 0.3f && o1 < 0.07f && o2 < 0.07f)
                    dropped.Add(i);
                else
                    follows.Add(i);
            }

            for (int i = 0; i < pieces.Count; i++)
            {
                string used = i == barrel ? "BARREL" : i == cradle ? "YOKE"
                    : i == pintle ? "PINTLE"
                    : i == tn1 || i == tn2 ? "TRUNNION"
                    : dropped.Contains(i) ? "DROPPED (bare rod)"
                    : "swings with barrel";
                Bounds b2 = pieces[i].bounds;
                DWLog.Info("  piece " + i + " [" + used + "] " + pieces[i].tris.Count
                    + " tris, centre (" + b2.center.x.ToString("0.00") + "," + b2.center.y.ToString("0.00") + "," + b2.center.z.ToString("0.00")
                    + "), size (" + b2.size.x.ToString("0.00") + "," + b2.size.y.ToString("0.00") + "," + b2.size.z.ToString("0.00") + ")");
            }

            // The pivot sits between the trunnions on the centre line. Without
            // them it falls back to the barrel's height over the yoke, and
            // without a yoke to the barrel's own centre.
            if (tn1 >= 0 && tn2 >= 0)
            {
                Pivot = (pieces[tn1].bounds.center + pieces[tn2].bounds.center) * 0.5f;
                // X is forced onto the centre line even when the pair is slightly off-mirror.
                Pivot.x = 0f;
                DWLog.Info("Pivot measured from the trunnion bolts: " + Pivot);
            }
            else if (cradle >= 0)
            {
                Pivot = new Vector3(0f, pieces[barrel].bounds.center.y, pieces[cradle].bounds.center.z);
                DWLog.Warn("No trunnion pair found - pivoting on the barrel's centre line.");
            }
            else
            {
                Pivot = pieces[barrel].bounds.center;
                Pivot.x = 0f;
            }

            // The foot is the bottom of the pintle, else of the yoke, else of
            // the barrel, over its middle in Z.
            int footPiece = pintle >= 0 ? pintle : (cradle >= 0 ? cradle : barrel);
            {
                Bounds b = pieces[footPiece].bounds;
                // X is always zero here, so FootX always ends up zero.
                Foot = new Vector3(0f, b.min.y, b.center.z);
            }
            AxisY = Pivot.y;
            FootY = Foot.y;
            FootX = Foot.x;
            FootZ = Foot.z;

            // This is the barrel's front end along Z, in the source mesh's space.
            BarrelMaxZ = pieces[barrel].bounds.max.z;

            // The yoke, pintle and trunnions stay standing while the barrel swings.
            List<int> car = new List<int>();
            if (cradle >= 0) car.AddRange(pieces[cradle].tris);
            if (pintle >= 0) car.AddRange(pieces[pintle].tris);
            if (tn1 >= 0) car.AddRange(pieces[tn1].tris);
            if (tn2 >= 0) car.AddRange(pieces[tn2].tris);

            // The barrel mesh is added unconditionally. The yoke, handle and grip are added only
            // when they have triangles.
            if (car.Count > 0) AddMesh(into, Part.Yoke, src, verts, tris, car);
            AddMesh(into, Part.Barrel, src, verts, tris, pieces[barrel].tris);

            List<int> rigid = new List<int>();
            for (int i = 0; i < follows.Count; i++) rigid.AddRange(pieces[follows[i]].tris);
            if (rigid.Count > 0)
            {
                // What swings with the barrel is split into the iron handle and
                // the rope grip around its ball.
                List<int> bar = new List<int>();
                List<int> cord = new List<int>();
                SplitGrip(verts, tris, rigid, bar, cord);
                if (bar.Count > 0) AddMesh(into, Part.Handle, src, verts, tris, bar);
                if (cord.Count > 0) AddMesh(into, Part.Grip, src, verts, tris, cord);
                DWLog.Info("Handle split: " + bar.Count + " iron, " + cord.Count + " rope grip.");
            }

            DWLog.Info("Gun split into " + pieces.Count + " pieces. Pivot at " + Pivot
                + ", foot at " + Foot + ".");
            return into;
        }

        // The handle is two very different materials: an iron rod and a rope
        // grip around the ball. Triangles are sorted into the two by how far
        // they lie from the handle's long axis.
        private static void SplitGrip(Vector3[] verts, int[] tris, List<int> group,
            List<int> iron, List<int> rope)
        {
            if (group.Count == 0) return;
            // Seeding from a real vertex keeps the origin out of the bounds, which a default
            // Bounds would include.
            Bounds b = new Bounds(verts[tris[group[0] * 3]], Vector3.zero);
            for (int i = 0; i < group.Count; i++)
                for (int k = 0; k < 3; k++) b.Encapsulate(verts[tris[group[i] * 3 + k]]);

            Vector3 sz = b.size;
            // On ties, Y is chosen first, then X.
            int axis = sz.y >= sz.x && sz.y >= sz.z ? 1 : (sz.x >= sz.z ? 0 : 2);

            // One triangle at a time, by how wide it is across the long axis.
            float[] width = new float[group.Count];
            List<float> widths = new List<float>();
            for (int t = 0; t < group.Count; t++)
            {
                Vector3 c = (verts[tris[group[t] * 3]]
                    + verts[tris[group[t] * 3 + 1]]
                    + verts[tris[group[t] * 3 + 2]]) / 3f;
                Vector3 d = c - b.center;
                // Dropping the long-axis component leaves the distance from the axis line through
                // the bounds' centre.
                d[axis] = 0f;
                width[t] = d.magnitude;
                widths.Add(width[t]);
            }
            widths.Sort();
            // The median width stands for the rod and the largest for the ball. The list is never
            // empty, because the group is not.
            float bar = widths[widths.Count / 2];
            float ball = widths[widths.Count - 1];
            // A bar of 0.010 with a widest of 0.013 is under 0.0135, so no grip is split out.
            if (ball < bar * 1.35f)
            {
                // Nothing clearly wider than the rod: everything is iron.
                for (int i = 0; i < group.Count; i++) iron.Add(group[i]);
                DWLog.Info("Handle: no distinct grip (bar " + bar.ToString("0.000")
                    + ", widest " + ball.ToString("0.000") + ") - all iron.");
                return;
            }

            // A grip's doubled rope sits between the rod's own width and the
            // ball's. Whatever falls outside that band stays iron.
            float lo = bar * 1.22f;
            // For a ball under about 1.49 times the bar, ball times 0.82 falls below lo, and this
            // floor keeps a band 0.001 wide. A bar of 0.010 and a ball of 0.014 give 0.0122 to
            // 0.0132.
            float hi = Mathf.Max(lo + 0.001f, ball * 0.82f);
            for (int t = 0; t < group.Count; t++)
                (width[t] >= lo && width[t] <= hi ? rope : iron).Add(group[t]);
            DWLog.Info("Handle bands: bar " + bar.ToString("0.000") + ", rope "
                + lo.ToString("0.000") + "-" + hi.ToString("0.000")
                + ", ball " + ball.ToString("0.000") + ".");
        }

        // Groups the mesh's triangles into the parts the file actually
        // modelled, by joining together every set that shares a vertex
        // position. Positions are rounded to a thousandth first, because the
        // file's vertices are not shared between parts (so the same point can
        // exist several times over). Separate modelled parts touch barely at
        // all, so this does not glue them together.
        private class Piece
        {
            public Bounds bounds;
            /// <summary>
            /// The first point sets the bounds, so they are not stretched to include the origin.
            /// </summary>
            public bool first = true;
            public List<int> tris = new List<int>();
            public void Add(Vector3 p)
            {
                if (first) { bounds = new Bounds(p, Vector3.zero); first = false; }
                else bounds.Encapsulate(p);
            }
        }

        private static List<Piece> FindPieces(Vector3[] verts, int[] tris, int triCount)
        {
            Dictionary<Vector3, int> keys = new Dictionary<Vector3, int>();
            int[] vertKey = new int[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                // Scaling by 1000 and rounding makes points within about half a thousandth share a
                // key. Two points straddling a rounding boundary still get different keys.
                Vector3 q = new Vector3(
                    Mathf.Round(verts[i].x * 1000f),
                    Mathf.Round(verts[i].y * 1000f),
                    Mathf.Round(verts[i].z * 1000f));
                int key;
                // Keys are handed out densely from zero, in order of first appearance.
                if (!keys.TryGetValue(q, out key)) { key = keys.Count; keys[q] = key; }
                vertKey[i] = key;
            }

            // Which triangles use each position.
            Dictionary<int, List<int>> byVert = new Dictionary<int, List<int>>();
            for (int t = 0; t < triCount; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int v = vertKey[tris[t * 3 + k]];
                    List<int> list;
                    if (!byVert.TryGetValue(v, out list)) { list = new List<int>(); byVert[v] = list; }
                    list.Add(t);
                }
            }

            List<Piece> pieces = new List<Piece>();
            bool[] done = new bool[triCount];
            Queue<int> queue = new Queue<int>();
            for (int start = 0; start < triCount; start++)
            {
                if (done[start]) continue;
                Piece p = new Piece();
                // Triangles are marked when queued, not when dequeued, so each enters the queue
                // only once.
                done[start] = true; queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int t = queue.Dequeue();
                    p.tris.Add(t);
                    for (int k = 0; k < 3; k++)
                    {
                        int vi = tris[t * 3 + k];
                        p.Add(verts[vi]);
                        List<int> near;
                        if (!byVert.TryGetValue(vertKey[vi], out near)) continue;
                        for (int m = 0; m < near.Count; m++)
                        {
                            if (done[near[m]]) continue;
                            done[near[m]] = true;
                            queue.Enqueue(near[m]);
                        }
                    }
                }
                pieces.Add(p);
            }

            // Stray fragments of only a few triangles are left out.
            pieces.RemoveAll(delegate(Piece p) { return p.tris.Count < 8; });
            return pieces;
        }

        // Rebuilds kept triangles as their own mesh, with vertex normals and UVs
        // carried over from the original where there are any. Without normals
        // every part would light as one flat plate, so they are recalculated
        // when the source has none.
        private static void AddMesh(Dictionary<Part, Mesh> into, Part part,
            Mesh src, Vector3[] verts, int[] tris, List<int> keep)
        {
            Vector3[] srcNormal = src.normals;
            Vector2[] srcUv = src.uv;
            // Normals and UVs are carried only when there is exactly one per source vertex.
            bool haveNormals = srcNormal != null && srcNormal.Length == verts.Length;
            bool haveUvs = srcUv != null && srcUv.Length == verts.Length;

            Dictionary<int, int> remap = new Dictionary<int, int>();
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> u = new List<Vector2>();
            List<int> idx = new List<int>();
            for (int k = 0; k < keep.Count; k++)
            {
                int t = keep[k];
                for (int c = 0; c < 3; c++)
                {
                    int i = tris[t * 3 + c];
                    int ni;
                    // A source vertex shared by several kept triangles is copied once. New indices
                    // follow the order of first use.
                    if (!remap.TryGetValue(i, out ni))
                    {
                        ni = v.Count;
                        remap[i] = ni;
                        v.Add(verts[i]);
                        if (haveNormals) n.Add(srcNormal[i]);
                        if (haveUvs) u.Add(srcUv[i]);
                    }
                    idx.Add(ni);
                }
            }
            if (v.Count == 0) return;

            Mesh m = new Mesh();
            m.name = "DW_Gun" + part;
            // Vertices must be set before the triangles that index them.
            m.SetVertices(v);
            if (haveNormals) m.SetNormals(n);
            if (haveUvs) m.SetUVs(0, u);
            m.SetTriangles(idx, 0);
            // This needs the triangles set above to compute the normals.
            if (!haveNormals) m.RecalculateNormals();
            m.RecalculateBounds();
            // Replaces any mesh already stored for this part.
            into[part] = m;
        }
    }
}
