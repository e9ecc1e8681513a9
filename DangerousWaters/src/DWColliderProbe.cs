using System;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// "What is blocking me": lists every collider within two metres of the player's head, nearest
    /// first, with its name, layer, trigger flag, size and full path, and marks the ones Dangerous
    /// Waters built. Reads only.
    /// </summary>
    internal static class DWColliderProbe
    {
        private const float Reach = 2f;

        internal static void Run()
        {
            DWLog.Info("=============== COLLIDER PROBE ===============");
            try
            {
                Camera cam = Camera.main;
                if (cam == null) DWLog.Info("No camera - nothing to measure from.");
                else Near(cam.transform.position);
            }
            catch (Exception e) { DWLog.Warn("Collider probe: " + e); }
            DWLog.Info("============= END COLLIDER PROBE =============");
        }

        private static void Near(Vector3 head)
        {
            // Measured to the bounds, not the collider itself: a concave mesh collider cannot
            // answer ClosestPoint. A disabled collider blocks nothing and is left out.
            List<KeyValuePair<float, Collider>> near = new List<KeyValuePair<float, Collider>>();
            foreach (Collider c in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.enabled) continue;
                float d = Vector3.Distance(c.bounds.ClosestPoint(head), head);
                if (d <= Reach) near.Add(new KeyValuePair<float, Collider>(d, c));
            }
            near.Sort((a, b) => a.Key.CompareTo(b.Key));
            DWLog.Info(near.Count + " collider(s) within " + Reach + " m of your head at " + head.ToString("F2")
                + ", nearest first ([DW] = built by Dangerous Waters):");
            foreach (KeyValuePair<float, Collider> kv in near)
            {
                Collider c = kv.Value;
                MeshCollider mc = c as MeshCollider;
                int layer = c.gameObject.layer;
                DWLog.Info("  " + kv.Key.ToString("F2") + " m  " + (Ours(c.transform) ? "[DW] " : "") + "'" + c.name + "'  "
                    + c.GetType().Name + (mc != null ? (mc.convex ? " convex" : " concave") : "")
                    + (c.isTrigger ? "  TRIGGER" : "") + "  layer " + layer + " " + LayerMask.LayerToName(layer)
                    + "  size " + c.bounds.size.ToString("F2")
                    + "  body " + (c.attachedRigidbody != null ? "'" + c.attachedRigidbody.name + "'" : "none")
                    + "\n      " + Path(c.transform));
            }
        }

        /// <summary>The full path from the scene root down to t.</summary>
        internal static string Path(Transform t)
        {
            string s = t.name;
            for (t = t.parent; t != null; t = t.parent) s = t.name + "/" + s;
            return s;
        }

        /// <summary>
        /// Built by the plug-in: under an object whose name carries our "DW_" mark or begins
        /// "DW " (the hull clones), or carrying one of our own components itself.
        /// </summary>
        internal static bool Ours(Transform t)
        {
            foreach (Component c in t.GetComponents<Component>())
                if (c != null && c.GetType().Namespace == typeof(DWColliderProbe).Namespace) return true;
            for (; t != null; t = t.parent)
                if (t.name.Contains("DW_") || t.name.StartsWith("DW ")) return true;
            return false;
        }
    }
}
