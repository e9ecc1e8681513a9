/*
 * Logs a periodic census of stretched ropes in the scene. Every 6 seconds Tick scans all enabled
 * LineRenderers and measures their longest segment in world space. Any with a segment of 25 m or
 * more is logged, with its hierarchy path, end distances and components, and with which ship each
 * end is near. SimpleRope and HangingRope components on the same object also have their two
 * endpoint fields read by reflection and logged. Each renderer is reported at most once every 30
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    internal static class DWRopeProbe
    {
        /// <summary>
        /// Minimum single-segment length, in metres, for a line to count as a stretched rope.
        /// </summary>
        private const float LongSection = 25f;
        private const float Every = 6f;
        static float _next;

        internal static void Tick(Transform pirate)
        {
            if (Time.time < _next) return;
            _next = Time.time + Every;
            try { Census(pirate); }
            catch (Exception ex) { DWLog.Warn("Rope census: " + ex.Message); }
        }

        /// <summary>
        /// Last report time per LineRenderer instance ID, used for the 30-second repeat limit.
        /// </summary>
        static readonly Dictionary<int, float> _reported = new Dictionary<int, float>();

        private static void Census(Transform pirate)
        {
            LineRenderer[] lrs = UnityEngine.Object.FindObjectsOfType<LineRenderer>();
            if (lrs == null) return;

            // Shared point buffer of 64 entries, replaced by a larger one only when a line has
            // more points.
            Vector3[] pts = new Vector3[64];
            int found = 0;
            for (int li = 0; li < lrs.Length; li++)
            {
                LineRenderer lr = lrs[li];
                if (lr == null || !lr.enabled) continue;
                int n = lr.positionCount;
                if (n < 2) continue;
                if (pts.Length < n) pts = new Vector3[n];
                lr.GetPositions(pts);

                float longSeg = 0f; int longSegAt = 0;
                for (int i = 1; i < n; i++)
                {
                    // Local-space points are moved into world space so that distances and owner
                    // checks match transform positions.
                    Vector3 a = lr.useWorldSpace ? pts[i - 1] : lr.transform.TransformPoint(pts[i - 1]);
                    Vector3 b = lr.useWorldSpace ? pts[i] : lr.transform.TransformPoint(pts[i]);
                    float d = Vector3.Distance(a, b);
                    if (d > longSeg) { longSeg = d; longSegAt = i; }
                }
                // Lines below the threshold are neither counted nor logged. found counts stretched
                // lines, including ones skipped by the repeat limit.
                if (longSeg < LongSection) continue;
                found++;

                int id = lr.GetInstanceID();
                float last;
                if (_reported.TryGetValue(id, out last) && Time.time - last < 30f) continue;
                _reported[id] = Time.time;

                Vector3 first = lr.useWorldSpace ? pts[0] : lr.transform.TransformPoint(pts[0]);
                Vector3 lastP = lr.useWorldSpace ? pts[n - 1] : lr.transform.TransformPoint(pts[n - 1]);

                string comps = "";
                Component[] all = lr.GetComponents<Component>();
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i];
                    if (c == null || c is Transform || c is LineRenderer) continue;
                    comps += c.GetType().Name + " ";
                }

                DWLog.Info("ROPE CENSUS: '" + Path(lr.transform) + "' - " + n + " points, longest section "
                    + longSeg.ToString("F0") + "m (segment " + longSegAt + "), ends "
                    + Vector3.Distance(first, lastP).ToString("F0") + "m apart; first end "
                    + Whose(first, pirate) + ", last end " + Whose(lastP, pirate)
                    + "; components [" + comps.Trim() + "].");

                Component[] comp = lr.GetComponents<Component>();
                for (int i = 0; i < comp.Length; i++)
                {
                    Component c = comp[i];
                    if (c == null) continue;
                    string t = c.GetType().Name;
                    // Matched by type name as a string, so these rope components need no
                    // compile-time reference.
                    if (t != "SimpleRope" && t != "HangingRope") continue;
                    Transform tied = Field(c, "whatTheRopeIsConnectedTo");
                    Transform hung = Field(c, "whatIsHangingFromTheRope");
                    DWLog.Info("ROPE CENSUS:   " + t + " tied between '"
                        + (tied != null ? Path(tied) : "null") + "' (" + (tied != null ? Whose(tied.position, pirate) : "-")
                        + ") and '" + (hung != null ? Path(hung) : "null") + "' (" + (hung != null ? Whose(hung.position, pirate) : "-")
                        + "), " + (tied != null && hung != null ? Vector3.Distance(tied.position, hung.position).ToString("F0") + "m apart" : "an end is missing") + ".");
                }
            }
            if (found > 0)
                DWLog.Info("ROPE CENSUS: " + found + " stretched rope(s) of " + lrs.Length + " line renderer(s) in the scene.");
        }

        /// <summary>
        /// Reads an instance field of any visibility by name. It accepts a Transform, a GameObject
        /// or any Component, and returns its transform. For a missing field, another type or an
        /// exception, it returns null.
        /// </summary>
        private static Transform Field(Component c, string name)
        {
            try
            {
                FieldInfo f = c.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null) return null;
                object v = f.GetValue(c);
                Transform t = v as Transform;
                if (t != null) return t;
                GameObject go = v as GameObject;
                if (go != null) return go.transform;
                Component cc = v as Component;
                return cc != null ? cc.transform : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Describes a point by its distance from the pirate's origin and from the root of the
        /// player's boat. A missing side counts as 9999 m. The pirate is tested first, so a point
        /// within 40 m of both is reported as the pirate's.
        /// </summary>
        private static string Whose(Vector3 p, Transform pirate)
        {
            Transform mine = GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
            float dP = pirate != null ? Vector3.Distance(p, pirate.position) : 9999f;
            float dM = mine != null ? Vector3.Distance(p, mine.position) : 9999f;
            if (dP < 40f) return "on/near the PIRATE (" + dP.ToString("F0") + "m from her origin)";
            if (dM < 40f) return "on/near YOUR ship (" + dM.ToString("F0") + "m from its origin)";
            return dP.ToString("F0") + "m from the pirate, " + dM.ToString("F0") + "m from you, at " + p.ToString("F0");
        }

        private static string Path(Transform t)
        {
            string s = t.name;
            int guard = 0;
            // At most 12 ancestors are prefixed, which bounds the string on deep hierarchies.
            while (t.parent != null && guard++ < 12)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }
    }
}
