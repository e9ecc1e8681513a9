using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace DangerousWaters
{
    // Reads the ship's shell and reports where its gun ports are. Diagnostic only.
    //
    // Every vessel may carry a pair of spaces: the ship space and the walk space.
    // This gathers the colliders of both, picks the biggest mesh as the hull, and
    // casts rays inboard at it from outside, on both sides. Cells that hit nothing
    // inside the solid band of the hull are openings; every enclosed one is walked
    // out to its true sill, head, aft and fore edges and logged.
    //
    // It also NAMES every collider in the shell and its size, geometry or not - so a
    // hull the probe misclassifies still leaves its box on the record.
    internal static class DWGunPortProbe
    {
        /// <summary>
        /// Shared by every CastIn call and read straight after each cast, so it must not be used
        /// re-entrantly. A cast that crosses more than 64 colliders keeps only 64 of them.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[64];

        // 0.1 m, then 0.02 m where the wall is thin.
        private const float Coarse   = 0.10f;
        private const float Fine     = 0.02f;
        private const float MinPort  = 0.15f;
        /// <summary>
        /// Openings larger than this either way are still logged, but flagged. A notch to the rail
        /// wider than this is dropped.
        /// </summary>
        private const float BigPort  = 1.6f;   // gangway-sized
        /// <summary>
        /// Budget for rows times columns of one side's grid. The coarse step grows until the grid
        /// fits.
        /// </summary>
        private const int   MaxCells = 25000;

        private const float LookRange = 300f;

        internal static void Run()
        {
            DWLog.Info("=============== GUN PORT PROBE ===============");
            try
            {
                Transform boat = FindBoat();
                if (boat == null)
                {
                    DWLog.Info("No vessel found. Stand aboard a ship, or look straight at one " +
                               "within " + LookRange.ToString() + " m, and press again.");
                    DWLog.Info("============= END GUN PORT PROBE =============");
                    return;
                }
                DWLog.Info("Vessel: " + boat.name + "   (you are " +
                           (Aboard(boat) ? "ABOARD - the push collider will be off" : "NOT aboard - the push collider will be on") + ")");

                Shell shell = GatherShell(boat);
                if (shell == null || shell.hull == null)
                {
                    DWLog.Warn("Could not identify this vessel's hull collision. Nothing further can be measured.");
                    DWLog.Info("============= END GUN PORT PROBE =============");
                    return;
                }

                Anatomy(shell);
                Calibrate(shell);
                Sweep(shell);
            }
            catch (Exception e) { DWLog.Warn("Gun port probe: " + e); }
            DWLog.Info("============= END GUN PORT PROBE =============");
        }

        private static Transform FindBoat()
        {
            // 1. Where the vessel under your feet ACTUALLY IS, rather than whatever the
            //    camera happens to be looking at.
            try
            {
                // Any failure here is swallowed, and the search falls through to the camera ray.
                if (GameState.currentBoat != null)
                {
                    Transform root = DWGunSaves.BoatRootOf(GameState.currentBoat);
                    if (root != null) return root;
                }
            }
            catch { }

            // 2. Otherwise, what the camera is LOOKING AT.
            try
            {
                Camera cam = Camera.main;
                if (cam == null) return null;
                RaycastHit hit;
                // everything but layers 2 and 4
                if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out hit,
                    LookRange, ~(Physics.IgnoreRaycastLayer | (1 << 4)), QueryTriggerInteraction.Ignore))
                    return null;
                if (hit.collider == null) return null;

                Transform root = DWGunSaves.BoatRootOf(hit.collider.transform);
                if (root == null) return null;
                // Only accept it if this is genuinely a boat, not the seabed.
                if (root.GetComponent<Rigidbody>() == null &&
                    root.GetComponentInChildren<BoatDamage>() == null)
                    return null;
                DWLog.Info("Looking at " + hit.collider.name + ", " + hit.distance.ToString("F0") + " m away.");
                return root;
            }
            catch { return null; }
        }

        private static bool Aboard(Transform boat)
        {
            try
            {
                if (GameState.currentBoat == null) return false;
                return BoatCatalog.IsPlayerVessel(boat, GameState.currentBoat);
            }
            catch { return false; }
        }

        // ---- the shell these tests aim into ---------------------------

        private class Shell
        {
            public Transform  boat;        // the ship space
            public Transform  walk;        // its pair
            public HashSet<Collider> shipParts = new HashSet<Collider>();
            public HashSet<Collider> walkParts = new HashSet<Collider>();
            public Collider   hull;        // the one surface everything is laid out on
            public Transform  hullSpace;   // whichever space carries `hull`
            public Bounds     box;         // the hull's extent, in that space's local axes
        }

        private static Shell GatherShell(Transform root)
        {
            Shell s = new Shell();
            s.boat = root;

            // WHICH SPACE IS WALKABLE, AND WHICH IS THE SHELL: BoatEmbarkCollider
            // knows its walk collider, and its parent is the ship space.
            try
            {
                FieldInfo fWalk = AccessTools.Field(typeof(BoatEmbarkCollider), "walkCollider");
                foreach (BoatEmbarkCollider c in root.GetComponentsInChildren<BoatEmbarkCollider>(true))
                {
                    if (c == null || fWalk == null || c.transform.parent == null) continue;
                    Transform w = fWalk.GetValue(c) as Transform;
                    if (w == null) continue;

                    s.walk = w;
                    // The first embark collider that names a walk collider settles both spaces.
                    // Any others are ignored.
                    s.boat = c.transform.parent;
                    break;
                }
            }
            catch (Exception e) { DWLog.Warn("  walk col lookup: " + e.Message); }

            // A SHIP WITH NO WALKABLE SPACE simply leaves s.walk null: every s.walk
            // reference below already guards.
            if (s.walk == null)
                DWLog.Warn("  this vessel has no walk collider - only her ship-space surfaces can be swept.");

            // Every collider under the root is gathered, except triggers and layer-13 ones.
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger && c.gameObject.layer != 13) s.shipParts.Add(c);

            // HullPlayerCollider's hull clone counts as ship space too.
            try
            {
                FieldInfo fHull = AccessTools.Field(typeof(HullPlayerCollider), "hullCol");
                foreach (HullPlayerCollider hc in root.GetComponentsInChildren<HullPlayerCollider>(true))
                {
                    if (hc == null || fHull == null) continue;
                    Transform h = fHull.GetValue(hc) as Transform;
                    if (h == null) continue;
                    foreach (Collider c in h.GetComponentsInChildren<Collider>(true))
                        if (c != null && !c.isTrigger) s.shipParts.Add(c);
                }
            }
            catch (Exception e2) { DWLog.Warn("  hull clone lookup: " + e2.Message); }

            if (s.walk != null)
                foreach (Collider c in s.walk.GetComponentsInChildren<Collider>(true))
                    if (c != null && !c.isTrigger) s.walkParts.Add(c);

            // THE HULL IS THE BIGGEST MESH IN THE SET: the ship space first, then
            // the walk space if the ship space has none.
            s.hull = Biggest(s.shipParts, s.boat);
            s.hullSpace = s.boat;
            if (s.hull == null && s.walk != null)
            {
                s.hull = Biggest(s.walkParts, s.walk);
                s.hullSpace = s.walk;
            }
            // BOTH HAVE TO SAY NO.
            if (s.hull == null)
            {
                DWLog.Warn("  no mesh surface anywhere in this vessel's shell.");
                return s;
            }

            s.box = LocalBoxOf(s.hull, s.hullSpace);
            return s;
        }

        // The mesh collider with the largest scaled mesh volume, by geometry,
        // never by name.
        private static Collider Biggest(HashSet<Collider> set, Transform space)
        {
            Collider best = null;
            float bestVol = 0f;
            foreach (Collider c in set)
            {
                MeshCollider mc = c as MeshCollider;
                if (mc == null || mc.sharedMesh == null) continue;
                int L = c.gameObject.layer;
                // Meshes on these layers never count as the hull, whatever their size.
                if (L == 5 || L == 13 || L == 22 || L == 23 || L == 24) continue;
                Vector3 m = MeshSize(c);
                float v = m.x * m.y * m.z;
                if (v <= bestVol) continue;
                // Checked only for candidates that already beat the best volume. A far-off mesh is
                // skipped without lowering the bar for smaller ones nearer the pivot.
                if (LocalBoxOf(c, space).center.magnitude > 60f) continue; // too far from the pivot to be the hull
                bestVol = v; best = c;
            }
            return best;
        }

        // THE COLLIDER'S size, in its own local axes, scaled.
        private static Vector3 MeshSize(Collider c)
        {
            Vector3 scale = c.transform.lossyScale;
            MeshCollider mc = c as MeshCollider;
            if (mc != null && mc.sharedMesh != null)
            {
                Vector3 s = mc.sharedMesh.bounds.size;
                return new Vector3(s.x * Mathf.Abs(scale.x),
                                   s.y * Mathf.Abs(scale.y),
                                   s.z * Mathf.Abs(scale.z));
            }
            BoxCollider bx = c as BoxCollider;
            if (bx != null)
            {
                Vector3 s = bx.size;
                return new Vector3(s.x * Mathf.Abs(scale.x),
                                   s.y * Mathf.Abs(scale.y),
                                   s.z * Mathf.Abs(scale.z));
            }
            // Other collider shapes fall back to world bounds, and only while enabled. A disabled
            // one reports zero size.
            return c.enabled ? c.bounds.size : Vector3.zero;
        }

        // THE LOCAL-AXIS BOX OF A COLLIDER, where it actually lies relative to
        // `space`. bounds IS WORLD.
        private static Bounds LocalBoxOf(Collider c, Transform space)
        {
            Bounds result = new Bounds();
            bool any = false;
            Bounds mb;
            bool inSpace = false;

            MeshCollider mc = c as MeshCollider;
            BoxCollider bx = c as BoxCollider;
            if (mc != null && mc.sharedMesh != null) mb = mc.sharedMesh.bounds;
            else if (bx != null) mb = new Bounds(bx.center, bx.size);
            else if (c.enabled) { mb = c.bounds; inSpace = true; } // already world
            else return result;

            // ALL EIGHT corners.
            for (int k = 0; k < 8; k++)
            {
                Vector3 l = new Vector3(
                    (k & 1) == 0 ? mb.min.x : mb.max.x,
                    (k & 2) == 0 ? mb.min.y : mb.max.y,
                    (k & 4) == 0 ? mb.min.z : mb.max.z);
                Vector3 world = inSpace ? l : c.transform.TransformPoint(l);
                Vector3 local = space.InverseTransformPoint(world);
                // The first corner seeds the box. Starting from the default Bounds would pull the
                // origin into every result.
                if (!any) { result = new Bounds(local, Vector3.zero); any = true; }
                else result.Encapsulate(local);
            }
            return result;
        }

        // ---- anatomy: what the hull collision is made of ----------------

        private static void Anatomy(Shell shell)
        {
            DWLog.Info("--- hull collision -------------------------------------");
            DWLog.Info("paired spaces: ship = " + shell.boat.name + "   walk = " +
                       (shell.walk != null ? shell.walk.name : "NONE"));
            // The hull's longest side, whichever axis it lies on.
            float hullLen = Mathf.Max(shell.box.size.x, Mathf.Max(shell.box.size.y, shell.box.size.z));

            Report("ship space", shell.shipParts, hullLen);
            if (shell.walk != null) Report("walk space", shell.walkParts, hullLen);

            DWLog.Info("hull surface: " + Describe(shell.hull) +
                       "   [" + (shell.hullSpace == shell.walk ? "walk space" : "ship space") + "]");
        }

        // COUNTS EVERY COLLIDER IN THE SET BY LAYER, AND NAMES THE HULL-SIZED
        // CONVEX OR SWITCHED-OFF ONES.
        private static void Report(string label, HashSet<Collider> set, float hullLen)
        {
            Dictionary<int, int> byLayer = new Dictionary<int, int>();
            List<string> convex = new List<string>();
            List<string> disabledBig = new List<string>();
            foreach (Collider c in set)
            {
                if (c == null) continue;
                int L = c.gameObject.layer;
                // TryGetValue leaves n at 0 for a new layer.
                int n; byLayer.TryGetValue(L, out n); byLayer[L] = n + 1;

                MeshCollider mc = c as MeshCollider;
                bool isConvex = mc != null && mc.convex;
                float size = MeshSize(c).magnitude;
                // Size is the diagonal of the scaled box. Any collider whose diagonal passes half
                // the hull's longest side counts as hull-sized.
                if (isConvex && c.enabled && size > hullLen * 0.5f)
                    convex.Add(Describe(c) + "   <== CONVEX, SEALS EVERY PORT");
                if (!c.enabled && size > hullLen * 0.5f)
                    disabledBig.Add(Describe(c) + "   (switched off by the game)");
            }

            StringBuilder sb = new StringBuilder(label + ": " + set.Count + " collider(s).  by layer: ");
            foreach (var kv in byLayer) sb.Append(kv.Value + " on " + kv.Key + " " + LayerName(kv.Key) + "   ");
            DWLog.Info(sb.ToString());

            if (convex.Count == 0)
                DWLog.Info("  " + label + ": no enabled hull-sized convex collider");
            foreach (string s in convex) DWLog.Info("  " + s);
            foreach (string s in disabledBig) DWLog.Info("  " + s);
        }

        private static string Describe(Collider c)
        {
            MeshCollider mc = c as MeshCollider;
            string mesh = mc != null && mc.sharedMesh != null
                ? mc.sharedMesh.name + " " + mc.sharedMesh.vertexCount + "v"
                : "-";
            return c.name + "  layer " + c.gameObject.layer + " " + LayerName(c.gameObject.layer) +
                   "  " + c.GetType().Name + (mc != null ? (mc.convex ? " convex" : " concave") : "") +
                   (c.enabled ? "" : " OFF") +
                   "  mesh " + mesh + "  size " + MeshSize(c).ToString("F2");
        }

        private static string LayerName(int layer)
        {
            try { string n = LayerMask.LayerToName(layer); return string.IsNullOrEmpty(n) ? "" : "(" + n + ")"; }
            catch { return ""; }
        }

        // ---- the sweep -------------------------------------------------

        private struct Frame
        {
            public int   len, up, beam;    // local axes
            public float upSign;
            public Vector3 Point(float beamOff, float height, float along)
            {
                Vector3 p = Vector3.zero;
                p[beam] = beamOff;
                // Heights are passed in up-positive units and multiplied by upSign here. A caller
                // holding a raw box coordinate must multiply by upSign first, as Calibrate and
                // Sweep do.
                p[up]   = height * upSign;
                p[len]  = along;
                return p;
            }
        }

        private static Frame FrameOf(Transform space, Bounds box)
        {
            Frame f = new Frame();
            f.len = 0;  if (box.size.y > box.size[f.len]) f.len = 1;
                        if (box.size.z > box.size[f.len]) f.len = 2;
            // The two axes other than the keel compete for height. The one whose world direction
            // lines up best with world up wins, and the other becomes the beam.
            int a = (f.len + 1) % 3, b = (f.len + 2) % 3;
            float da = Vector3.Dot(space.TransformDirection(Unit(a)), Vector3.up);
            float db = Vector3.Dot(space.TransformDirection(Unit(b)), Vector3.up);
            if (Mathf.Abs(da) >= Mathf.Abs(db)) { f.up = a; f.beam = b; f.upSign = Mathf.Sign(da); }
            else                                { f.up = b; f.beam = a; f.upSign = Mathf.Sign(db); }
            if (f.upSign == 0f) f.upSign = 1f;
            return f;
        }

        private static Vector3 Unit(int axis)
        {
            Vector3 v = Vector3.zero; v[axis] = 1f; return v;
        }

        private static string AxisName(int axis)
        {
            return axis == 0 ? "X" : (axis == 1 ? "Y" : "Z");
        }

        // Shoot a probe: from `localFrom`, along local direction `localDir`,
        // in `space`, over `dist`. Returns the nearest hit among the shell's
        // colliders - and logs them, because "what does it hit" is
        // the whole question.
        private static float Nearest(Shell shell, Vector3 localFrom, Vector3 localDir,
                                     float dist, List<string> log)
        {
            Collider unused;
            return Nearest(shell, localFrom, localDir, dist, log, out unused);
        }

        private static float Nearest(Shell shell, Vector3 localFrom, Vector3 localDir,
                                     float dist, List<string> log, out Collider who)
        {
            Collider a1;
            // The same local point and direction are read in each space's own transform, so the
            // ship and walk spaces can sit apart and still be probed at one spot. A missing walk
            // space returns float.MaxValue, which reads as no hit.
            float d1 = CastIn(shell.boat,   shell.shipParts, localFrom, localDir, dist, log, "ship", out a1);
            Collider a2 = null; float d2 = float.MaxValue;
            if (shell.walk != null)
                d2 = CastIn(shell.walk, shell.walkParts, localFrom, localDir, dist, log, "walk", out a2);
            // On equal distance the ship-space collider wins.
            who = d1 <= d2 ? a1 : a2;
            return Mathf.Min(d1, d2);
        }

        private static float CastIn(Transform space, HashSet<Collider> parts,
                                    Vector3 localFrom, Vector3 localDir,
                                    float dist, List<string> log, string tag)
        {
            Collider who;
            return CastIn(space, parts, localFrom, localDir, dist, log, tag, out who);
        }

        private static float CastIn(Transform space, HashSet<Collider> parts,
                                    Vector3 localFrom, Vector3 localDir,
                                    float dist, List<string> log, string tag, out Collider who)
        {
            who = null;
            if (space == null) return float.MaxValue;
            Vector3 from = space.TransformPoint(localFrom);
            Vector3 dir  = space.TransformDirection(localDir);

            // NON-ALLOC, because this is called thousands of times.
            int n = Physics.RaycastNonAlloc(from, dir, _hits, dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = _hits[i].collider;
                if (c == null || !parts.Contains(c)) continue;
                if (_hits[i].distance < best) { best = _hits[i].distance; who = c; }
                if (log != null)
                    log.Add(c.name + " " + LayerName(c.gameObject.layer) + " [" + tag + "] at " +
                            (dist * 0.5f - _hits[i].distance).ToString("F2"));
            }
            return best; // measured FROM the cast point; the caller knows its own dist
        }

        // Three shots across the hull box's centre at 30%, 50% and 70% of its
        // height, logging everything each one hits.
        private static void Calibrate(Shell shell)
        {
            Frame f = FrameOf(shell.hullSpace, shell.box);
            float half = shell.box.size[f.beam] * 0.5f;
            // Example: half-beam 4 m puts the ray origin 6.4 m out from the centre line. The beam
            // offset is not shifted by the box centre.
            float start = half * 1.35f + 1f; // BEYOND THE SHELL'S RADIUS
            float keel = shell.box.center[f.len];

            DWLog.Info("hull box centre (boat-local): " + shell.box.center.ToString("F2") +
                       "   half-beam " + half.ToString("F2") + "   rays start " + start.ToString("F2") + " m out");

            // The box coordinate is multiplied by upSign here and again by Point, which puts the
            // shot back at that box height.
            float[] calHeights = new float[] {
                Mathf.Lerp(shell.box.min[f.up], shell.box.max[f.up], 0.30f) * f.upSign,
                Mathf.Lerp(shell.box.min[f.up], shell.box.max[f.up], 0.50f) * f.upSign,
                Mathf.Lerp(shell.box.min[f.up], shell.box.max[f.up], 0.70f) * f.upSign
            };
            for (int k = 0; k < calHeights.Length; k++)
            {
                List<string> log = new List<string>();
                Nearest(shell, f.Point(start, calHeights[k], keel), Unit(f.beam) * -1f,
                        start * 2f, log);
                DWLog.Info("calibration shot at height " + calHeights[k].ToString("F2") + " (" + log.Count +
                           " hit(s)): " + (log.Count == 0 ? "NOTHING" : string.Join(", ", log.ToArray())));
            }
        }

        private static void Sweep(Shell shell)
        {
            Bounds box = shell.box;
            Frame f = FrameOf(shell.hullSpace, box);
            DWLog.Info("--- hull frame -----------------------------------------");
            DWLog.Info("local axes: keel = " + AxisName(f.len) + "   height = " +
                       AxisName(f.up) + (f.upSign < 0f ? " (inverted)" : "") + "   beam = " + AxisName(f.beam));
            DWLog.Info("hull box: length " + box.size[f.len].ToString("F2") + " m,  height " +
                       box.size[f.up].ToString("F2") + " m,  beam " + box.size[f.beam].ToString("F2") + " m");

            float half  = box.size[f.beam] * 0.5f;
            float start = half * 1.35f + 1f;   // just outside the shell's radius

            float z0 = box.min[f.len],  z1 = box.max[f.len];
            // With an inverted up axis, box heights change sign and order. Example: box up from -2
            // to 5 with upSign -1 gives 2 and -5, swapped below to -5..2.
            float yLo = box.min[f.up] * f.upSign, yHi = box.max[f.up] * f.upSign;
            if (yLo > yHi) { float t = yLo; yLo = yHi; yHi = t; }

            // ---------------------------------------------------------------
            // FIND THE HULL'S SOLID BAND FIRST, rather than gridding the full
            // box.
            // ---------------------------------------------------------------
            float bandLo, bandHi;
            if (!HullBand(shell, f, z0, z1, yLo, yHi, start, out bandLo, out bandHi))
            {
                DWLog.Warn("Could not find a solid hull band - the rays are not reaching this hull. " +
                           "See the calibration shots above.");
                return;
            }
            DWLog.Info("hull band: height " + bandLo.ToString("F2") + " to " + bandHi.ToString("F2") + " in boat-local metres");

            // ---------------------------------------------------------------
            // THE HULL AS SEEN FROM THE SIDE (boat-local): keel on the
            // horizontal, height down the vertical.
            // ---------------------------------------------------------------
            Map(shell, f, z0, z1, bandLo, bandHi, start);

            // The grid must stay within the cell budget: a big hull relaxes the
            // coarse step.
            float step = Coarse;
            while ((z1 - z0) / step * ((bandHi - bandLo) / step) > MaxCells) step *= 1.5f;
            if (step > Coarse) DWLog.Info("large hull - coarse step relaxed to " + step.ToString("F2") + " m");
            // At least two cells each way, so Enclosed always has a distinct bottom row and top
            // row.
            int w = Mathf.Max(2, Mathf.CeilToInt((z1 - z0) / step));
            int rows = Mathf.Max(2, Mathf.CeilToInt((bandHi - bandLo) / step));
            int count = 0;

            for (int sideIdx = 0; sideIdx < 2; sideIdx++)
            {
                float sgn   = sideIdx == 0 ? 1f : -1f;
                string side = sideIdx == 0 ? "STARBOARD" : "PORT";

                // Grid of solidity over the band.
                bool[,] open = new bool[rows, w];
                for (int hr = 0; hr < rows; hr++)
                {
                    // Row 0 is the bottom of the band. Enclosed treats it as the sea side and the
                    // last row as the rail.
                    float y = bandLo + hr * step;
                    for (int cz = 0; cz < w; cz++)
                        open[hr, cz] = !Solid(shell, f, sgn, y, z0 + cz * step, start);
                }

                // Every enclosed opening, measured across the wall to its own
                // extent (internal divisions merge into one).
                List<int[]> found = Enclosed(open, step);
                DWLog.Info("--- " + side + ": " + found.Count + " candidate opening" +
                           (found.Count == 1 ? "" : "s"));

                foreach (int[] hit in found)
                {
                    // The cell box is widened by one step all round, so the seed search in Refine
                    // also covers the cell edges.
                    float sy0 = bandLo + hit[0] * step - step, sy1 = bandLo + hit[1] * step + step;
                    float sz0 = z0     + hit[2] * step - step, sz1 = z0     + hit[3] * step + step;

                    float sill, head, aft, fore;
                    if (!Refine(shell, f, sgn, start, bandLo, bandHi, sy0, sy1, sz0, sz1,
                                out sill, out head, out aft, out fore)) continue;

                    float openW = fore - aft, openH = head - sill;
                    // Openings thinner than MinPort either way are treated as gaps between planks,
                    // not ports.
                    if (openW < MinPort || openH < MinPort) continue;

                    // The skin depth is measured at the refined centre of the opening, not at the
                    // grid cell.
                    float y = (sill + head) * 0.5f, z = (aft + fore) * 0.5f;
                    float skin = SkinAt(shell, f, sgn, y, z, start);

                    DWLog.Info("  port at keel " + z.ToString("F3") + "   sill " + sill.ToString("F3") +
                               "   head " + head.ToString("F3") + "   opening " + openW.ToString("F2") + " x " +
                               openH.ToString("F2") + " m   skin at beam " +
                               (skin == float.MaxValue ? "none" : (sgn * skin).ToString("F3")) +
                               (hit[4] != 0 ? "   [notch open to the rail - a lid needs a lintel]" : "") +
                               (openW > BigPort || openH > BigPort ? "   [large - may be a gangway]" : ""));

                    // The path across, so a door spawn point is
                    // computable NOW and not guessed at later.
                    Across(shell, f, sgn, y, z, start);
                    count++;
                }
            }

            DWLog.Info("--------------------------------------------------------");
            if (count == 0)
                DWLog.Info("No openings in the hull band. On this vessel a barrel has nowhere to go, " +
                           "and a door would have nothing to close.");
            else
                DWLog.Info(count + " opening(s) found. Coordinates are boat-local metres: keel runs " +
                           "fore-and-aft, sill and head are heights, beam is across.");
        }

        private static float SkinAt(Shell shell, Frame f, float sgn, float y, float z, float xOut)
        {
            float d = Nearest(shell, f.Point(sgn * xOut, y, z),
                              Unit(f.beam) * -sgn, xOut, null);
            // The cast runs from beam offset xOut toward the centre line, so xOut - d is the
            // unsigned beam position of the skin. Example: xOut 6.4 with a hit 2.1 m in gives 4.3.
            // A side's cast stops at the centre line, so it never sees the far side.
            return d == float.MaxValue ? float.MaxValue : xOut - d;
        }

        // ---- side view of the hull ------------------------------------

        // Keel runs left to right, height runs down the page from the top of
        // the band. One letter per distinct collider hit from starboard, ' '
        // where nothing is hit. Printed to a bounded height and width.
        private static void Map(Shell shell, Frame f, float z0, float z1, float bandLo, float bandHi, float xOut)
        {
            float zStep = 0.25f;
            while ((z1 - z0) / zStep > 150f) zStep *= 1.5f;
            float yStep = 0.1f;
            while ((bandHi - bandLo) / yStep > 60f) yStep *= 1.5f;

            int w = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / zStep));
            int rows = Mathf.Max(1, Mathf.CeilToInt((bandHi - bandLo) / yStep));

            DWLog.Info("--- side elevation, starboard --------------------------");
            DWLog.Info("  '#' planking   ' ' open.   keel " + z0.ToString("F1") + " to " + z1.ToString("F1") +
                       " left to right, step " + zStep.ToString("F2") + " m.  A gun port is a square bite out of the planking.");

            Collider[,] hit = new Collider[rows, w];
            for (int r = 0; r < rows; r++)
            {
                float h = bandLo + r * yStep;
                for (int c = 0; c < w; c++)
                {
                    Collider who;
                    // The side view is always cast from starboard toward the centre line.
                    Nearest(shell, f.Point(xOut, h, z0 + c * zStep),
                            Unit(f.beam) * -1f, xOut, null, out who);
                    hit[r, c] = who;
                }
            }

            Dictionary<Collider, char> letter = new Dictionary<Collider, char>();
            List<Collider> order = new List<Collider>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < w; c++)
                {
                    Collider who = hit[r, c];
                    if (who == null || letter.ContainsKey(who)) continue;
                    // Letters are given in the order colliders are first met, scanning from the
                    // bottom row up. After 52 colliders every further one shares '#'.
                    letter[who] = order.Count < 52 ? "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"[order.Count] : '#';
                    order.Add(who);
                }

            char[] line = new char[w];
            // Rows are printed from the highest down, so the top of the band is at the top of the
            // page.
            for (int r = rows - 1; r >= 0; r--)
            {
                for (int c = 0; c < w; c++)
                {
                    Collider who = hit[r, c];
                    line[c] = who == null ? ' ' : letter[who];
                }
                DWLog.Info("  h=" + (bandLo + r * yStep).ToString("F2").PadLeft(6) + " |" + new string(line) + "|");
            }

            DWLog.Info("  legend:");
            for (int i = 0; i < order.Count; i++)
            {
                Collider col = order[i];
                bool walk = shell.walkParts.Contains(col);
                DWLog.Info("    " + (i < 52 ? "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz"[i] : '#') +
                           " = " + col.name + " " + LayerName(col.gameObject.layer) + " [" +
                           (walk ? "walk" : "ship") + "]" +
                           ((col as MeshCollider) != null && ((MeshCollider)col).sharedMesh != null
                            ? "  mesh " + ((MeshCollider)col).sharedMesh.name + " " + ((MeshCollider)col).sharedMesh.vertexCount + "v"
                            : ""));
            }
        }

        // The band of heights where the starboard side is mostly planking.
        // Solid counts any hit, which can be a prop or a mast, as hull.
        private static bool HullBand(Shell shell, Frame f, float z0, float z1, float yLo, float yHi,
                                     float xOut, out float bandLo, out float bandHi)
        {
            bandLo = yLo; bandHi = yHi;

            const float step = 0.2f;
            // At least 4 samples each way, so a tiny hull still gives a density profile. At most
            // 400 rows and 200 columns, to cap the cast count.
            int rows = Mathf.Clamp(Mathf.CeilToInt((yHi - yLo) / step), 4, 400);
            int span = Mathf.Clamp(Mathf.CeilToInt((z1 - z0) / 1f), 4, 200);

            float[] density = new float[rows];
            for (int row = 0; row < rows; row++)
            {
                float y = yLo + (yHi - yLo) * row / (rows - 1f);
                int hits = 0;
                for (int i = 0; i < span; i++)
                {
                    float z = z0 + (z1 - z0) * i / (span - 1f);
                    // The band comes from the starboard side alone and is reused for the port
                    // side.
                    if (Solid(shell, f, 1f, y, z, xOut)) hits++;
                }
                density[row] = (float)hits / span;
            }

            // The LONGEST run that is at least 35% hull. A run rather than a
            // min/max, because a mast or a boom is also solid and also high:
            // it is a few cells wide and must not be able to say "this is the
            // top of the hull".
            int bestLo = -1, bestHi = -1, runLo = -1;
            // Ties keep the earlier, lower run, because only a strictly longer run replaces it. A
            // run still open at the top row closes on that row.
            for (int row = 0; row < rows; row++)
            {
                bool solid = density[row] >= 0.35f;
                if (solid && runLo < 0) runLo = row;
                if ((!solid || row == rows - 1) && runLo >= 0)
                {
                    int end = solid ? row : row - 1;
                    if (bestLo < 0 || end - runLo > bestHi - bestLo) { bestLo = runLo; bestHi = end; }
                    runLo = -1;
                }
            }
            if (bestLo < 0) return false;

            // One cell out below, three above, clamped to the box.
            float cell = (yHi - yLo) / (rows - 1f);
            bandLo = Mathf.Max(yLo, yLo + bestLo * cell - cell);
            bandHi = Mathf.Min(yHi, yLo + bestHi * cell + cell * 3f);

            // A band of 0.2 m or less counts as not found.
            return bandHi > bandLo + 0.2f;
        }

        private static bool Solid(Shell shell, Frame f, float sgn, float y, float z, float xOut)
        {
            return SkinAt(shell, f, sgn, y, z, xOut) < float.MaxValue;
        }

        // ---- the openings, closed off ----------------------------------

        // Flood-fills every region of open cells and keeps the enclosed ones.
        private static List<int[]> Enclosed(bool[,] open, float step)
        {
            int rows = open.GetLength(0), cols = open.GetLength(1);
            int[,] mark = new int[rows, cols];
            List<int[]> found = new List<int[]>();
            int next = 0;

            // Every enclosed opening is found, not just the best, so several ports
            // on one deck cannot hide behind one another.
            Stack<int> stack = new Stack<int>();
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    if (!open[row, col] || mark[row, col] != 0) continue;

                    next++;
                    bool touchesRail = false, touchesSea = false;
                    int r0 = row, r1 = row, c0 = col, c1 = col;
                    stack.Clear();
                    // Cells go on an explicit stack, encoded as row * cols + col. A large opening
                    // cannot exhaust the call stack as a recursive fill could.
                    stack.Push(row * cols + col);
                    // Cells are marked as they are pushed, not as they are popped, so none is
                    // pushed twice.
                    mark[row, col] = next;

                    while (stack.Count > 0)
                    {
                        int v = stack.Pop();
                        int r = v / cols, c = v % cols;
                        if (r == rows - 1) touchesRail = true;
                        // A region reaching the bottom row or either end column is open water or
                        // past the hull's ends, and is dropped.
                        if (r == 0 || c == 0 || c == cols - 1) touchesSea = true;
                        if (r < r0) r0 = r;  if (r > r1) r1 = r;
                        if (c < c0) c0 = c;  if (c > c1) c1 = c;
                        Push(open, mark, stack, r - 1, c, next, rows, cols);
                        Push(open, mark, stack, r + 1, c, next, rows, cols);
                        Push(open, mark, stack, r, c - 1, next, rows, cols);
                        Push(open, mark, stack, r, c + 1, next, rows, cols);
                    }

                    if (touchesSea) continue; // reaches open water
                    // A notch open to the rail and wider than a port is a gap
                    // in the bulwark, not a port.
                    if (touchesRail && (c1 - c0 + 1) * step > BigPort) continue;
                    found.Add(new int[] { r0, r1, c0, c1, touchesRail ? 1 : 0 });
                }
            return found;
        }

        private static void Push(bool[,] open, int[,] mark, Stack<int> stack,
                                int i, int j, int id, int ny, int nz)
        {
            // Only the four straight neighbours join a region. Two openings that touch only at a
            // corner stay separate.
            if (i < 0 || j < 0 || i >= ny || j >= nz) return;
            if (!open[i, j]        || mark[i, j] != 0) return;
            mark[i, j] = id; stack.Push(i * nz + j);
        }

        // Walk all four sides from an interior point until the planking stops
        // it: gives the true extent of the OPENING, not of the grid cell.
        // Returns false when the seed is not actually interior to this wall.
        private static bool Refine(Shell shell, Frame f, float sgn, float xOut,
                                   float bandLo, float bandHi,
                                   float y0, float y1, float z0, float z1,
                                   out float sill, out float head, out float aft, out float fore)
        {
            sill = head = aft = fore = 0f;
            float y = (y0 + y1) * 0.5f, z = (z0 + z1) * 0.5f;

            // The centre of a thin cell can itself be planking or a rail: seed
            // from the first open point in the cell instead.
            if (Solid(shell, f, sgn, y, z, xOut))
            {
                bool seeded = false;
                // Seeds on a 0.04 m lattice across the widened box. If every point is planking,
                // the candidate is dropped.
                for (float hh = y0; hh <= y1 && !seeded; hh += 0.04f)
                    for (float zz = z0; zz <= z1 && !seeded; zz += 0.04f)
                        if (!Solid(shell, f, sgn, hh, zz, xOut)) { y = hh; z = zz; seeded = true; }
                if (!seeded) return false;
            }

            sill = Walk(shell, f, sgn, xOut, y, z, true,  -1f, bandLo, bandHi);
            head = Walk(shell, f, sgn, xOut, y, z, true,   1f, bandLo, bandHi);
            aft  = Walk(shell, f, sgn, xOut, y, z, false, -1f, bandLo, bandHi);
            fore = Walk(shell, f, sgn, xOut, y, z, false,  1f, bandLo, bandHi);
            // Each walk must advance at least one Fine step in both directions of a pair, or the
            // opening is rejected.
            return head > sill && fore > aft;
        }

        private static float Walk(Shell shell, Frame f, float sgn, float xOut,
                                  float y, float z, bool vertical, float dir,
                                  float bandLo, float bandHi)
        {
            float at = vertical ? y : z;
            // At most 400 steps of 0.02 m, so a walk stops 8 m from its seed. Only vertical walks
            // are held to the band. Horizontal walks rely on this guard.
            for (int guard = 0; guard < 400; guard++)
            {
                float next = at + dir * Fine;
                if (vertical && (next < bandLo || next > bandHi)) break;
                bool solid = vertical ? Solid(shell, f, sgn, next, z, xOut)
                                      : Solid(shell, f, sgn, y, next, xOut);
                if (solid) break;
                at = next;
            }
            // Returns the last open point, so each edge is accurate to within one Fine step.
            return at;
        }

        // Everything in the way of a cast across the whole beam through the
        // opening.
        private static void Across(Shell shell, Frame f, float sgn, float y, float z, float xOut)
        {
            List<string> log = new List<string>();
            // Crosses the whole beam, 2 * xOut, from the opening's own side. Unlike SkinAt it logs
            // the far side too.
            Nearest(shell, f.Point(sgn * xOut, y, z), Unit(f.beam) * -sgn, xOut * 2f, log);
            if (log.Count == 0)
                DWLog.Info("      path across: CLEAR - nothing at all in the way");
            else
                DWLog.Info("      path across: " + log.Count + " hit(s) - " + string.Join(", ", log.ToArray()));
        }
    }
}
