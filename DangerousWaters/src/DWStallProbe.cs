/*
 * Logs what the market stall piece under the main camera's crosshair is built from, then every
 * stall piece near it. Run drives the steps: Aimed casts a ray and climbs parents to the first
 * transform whose mesh name contains the shelter's mark, Anatomy logs that piece's parts,
 * materials and colliders, and Row groups nearby stall meshes by name and sorts each group along
 * its longer world axis. Ranges and the roof threshold are DWStallShelter's own constants, so the
 * probe measures with the same numbers the shelter builds with.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Writes down what the market stall under the crosshair is made of, and how the port's row
    /// of stalls around it is spaced, so DWStallShelter can raise a matching one for the Cannon
    /// Merchant. Reads only - it builds and changes nothing.
    /// </summary>
    internal static class DWStallProbe
    {
        // The shelter's own mark, reach and roof height.
        private const string MeshMark = DWStallShelter.MeshMark;
        private const float LookRange = DWStallShelter.LookRange;
        private const float RowRange = DWStallShelter.SourceRange;
        /// <summary>
        /// LookRange caps the crosshair ray, RowRange is the radius around the aimed piece that Row
        /// searches, and RoofHeight is the cut between roof and counter in Height.
        /// </summary>
        private const float RoofHeight = DWStallShelter.RoofHeight;

        internal static void Run()
        {
            DWLog.Info("================ STALL PROBE ================");
            try
            {
                // Null covers three cases: no main camera, no solid hit, or a hit with no stall on
                // it or above it. All three get the same hint.
                Transform piece = Aimed();
                if (piece == null)
                    DWLog.Info("No market stall under the crosshair within " + LookRange + " m. Stand under a covered stall, look at a post or the roof, and press again.");
                else { Anatomy(piece); Row(piece); }
            }
            catch (Exception e) { DWLog.Warn("Stall probe: " + e); }
            // Sits outside the try, so the closing banner is written even after a caught
            // exception.
            DWLog.Info("============== END STALL PROBE ==============");
        }

        /// <summary>The stall piece looked at: the first solid thing hit, or its nearest ancestor, whose mesh is a market_stall.</summary>
        private static Transform Aimed()
        {
            Camera cam = Camera.main;
            if (cam == null) return null;
            RaycastHit hit;
            // Triggers are ignored, so the ray stops on solid geometry. A hit without a collider
            // counts as a miss.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, LookRange,
                Physics.AllLayers, QueryTriggerInteraction.Ignore) || hit.collider == null) return null;
            Transform t = hit.collider.transform;
            // Logged before the parent climb, so the hit object is named even when no stall is
            // found above it.
            DWLog.Info("Looking at '" + DWColliderProbe.Path(t) + "', " + hit.distance.ToString("F1") + " m away.");
            while (t != null && !IsStall(t)) t = t.parent;
            return t;
        }

        private static string MeshOf(Transform t)
        {
            MeshFilter f = t.GetComponent<MeshFilter>();
            // An empty name for a missing filter or mesh makes IsStall answer false instead of
            // throwing.
            return f != null && f.sharedMesh != null ? f.sharedMesh.name : "";
        }

        private static bool IsStall(Transform t)
        {
            // A case-insensitive substring match, so any mesh whose name contains the mark counts.
            return MeshOf(t).IndexOf(MeshMark, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Its own renderer's height; a roof stands at least RoofHeight, a counter lower.</summary>
        private static string Height(Transform t)
        {
            Renderer r = t.GetComponent<Renderer>();
            // This is the world-space bounds height. Without a renderer it reads 0 and is labelled
            // counter. A height exactly equal to RoofHeight counts as roof.
            float h = r != null ? r.bounds.size.y : 0f;
            return "drawn " + h.ToString("F2") + " m tall (" + (h >= RoofHeight ? "roof" : "counter") + ")";
        }

        private static void Anatomy(Transform piece)
        {
            DWLog.Info("STALL PIECE '" + DWColliderProbe.Path(piece) + "'" + (DWColliderProbe.Ours(piece) ? " [DW]" : "")
                + " at " + piece.position.ToString("F2") + ", facing " + piece.eulerAngles.y.ToString("F0") + " deg, " + Height(piece));
            // Passing true includes inactive children. The search also includes the piece itself.
            foreach (MeshFilter f in piece.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Renderer r = f.GetComponent<Renderer>();
                string mats = "";
                if (r != null)
                    foreach (Material m in r.sharedMaterials)
                        mats += (m != null ? "'" + m.name + "' (" + (m.shader != null ? m.shader.name : "no shader") + ")" : "null") + " ";
                // Position and turn are given relative to the piece, but scale is world (lossy)
                // scale.
                DWLog.Info("  part '" + f.name + "' mesh '" + f.sharedMesh.name + "' " + f.sharedMesh.vertexCount + " verts"
                    + ", at " + piece.InverseTransformPoint(f.transform.position).ToString("F2")
                    + " turned " + (Quaternion.Inverse(piece.rotation) * f.transform.rotation).eulerAngles.ToString("F0")
                    + " scale " + f.transform.lossyScale.ToString("F2")
                    + (r != null ? ", bounds " + r.bounds.size.ToString("F2") + (r.isPartOfStaticBatch ? ", STATIC-BATCHED" : "")
                                   + ", materials " + mats.Trim() : ", no renderer"));
            }
            // Triggers and inactive colliders are listed too, along with their layer.
            foreach (Collider c in piece.GetComponentsInChildren<Collider>(true))
                DWLog.Info("  collider " + c.GetType().Name + " on '" + c.name + "' size " + c.bounds.size.ToString("F2")
                    + (c.isTrigger ? " trigger" : "") + " layer " + c.gameObject.layer);
        }

        /// <summary>Every market_stall within RowRange, by mesh, in order along the row, with the gap to the one before.</summary>
        private static void Row(Transform piece)
        {
            Dictionary<string, List<Transform>> rows = new Dictionary<string, List<Transform>>();
            // FindObjectsOfType returns only active objects. A piece exactly RowRange away is left
            // out.
            foreach (MeshFilter f in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            {
                if (f == null || !IsStall(f.transform)) continue;
                if (Vector3.Distance(f.transform.position, piece.position) >= RowRange) continue;
                List<Transform> list;
                // Pieces are grouped by exact mesh name, so each differently named stall mesh
                // forms its own row.
                if (!rows.TryGetValue(f.sharedMesh.name, out list)) rows[f.sharedMesh.name] = list = new List<Transform>();
                list.Add(f.transform);
            }
            foreach (KeyValuePair<string, List<Transform>> kv in rows)
            {
                List<Transform> l = kv.Value;
                // The row runs along whichever world axis, x or z, its pieces spread further on.
                Bounds spread = new Bounds(l[0].position, Vector3.zero);
                foreach (Transform t in l) spread.Encapsulate(t.position);
                // Ties go to x. For example, pieces spread 12 m in x and 3 m in z are sorted by x.
                bool alongX = spread.size.x >= spread.size.z;
                l.Sort((a, b) => (alongX ? a.position.x : a.position.z).CompareTo(alongX ? b.position.x : b.position.z));
                DWLog.Info("ROW of '" + kv.Key + "': " + l.Count + " within " + RowRange + " m, along world " + (alongX ? "x" : "z") + ":");
                // Each gap is the straight 3D distance to the previous piece in sorted order. The
                // aimed piece is marked when it falls in this row.
                for (int i = 0; i < l.Count; i++)
                    DWLog.Info("  " + l[i].position.ToString("F2") + " facing " + l[i].eulerAngles.y.ToString("F0") + " deg, " + Height(l[i])
                        + (i > 0 ? ", " + Vector3.Distance(l[i - 1].position, l[i].position).ToString("F2") + " m from the last" : "")
                        + (DWColliderProbe.Ours(l[i]) ? " [DW]" : "") + (l[i] == piece ? "   <-- THIS ONE" : ""));
            }
        }
    }
}
