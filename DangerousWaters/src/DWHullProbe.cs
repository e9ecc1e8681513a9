using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Logs why pirate shots may miss the player's hull. It runs at most every 15 seconds while a
    /// pirate is firing. The first time it sees a hull root, it logs a census of the colliders
    /// under that root and of the hull clones in the scene. Then, for up to eight rounds per
    /// pirate, it casts rays across the hull from each side and from the pirate's position. It
    /// logs what each ray meets, both forward and reversed.
    /// </summary>
    internal static class DWHullProbe
    {
        private const float Every = 15f;
        private static float _next;
        private static Transform _censused;
        private const float Standoff = 40f;
        private const int RoundsPerPirate = 8;
        private static Transform _pirate;
        private static int _rounds;
        private static readonly RaycastHit[] _buf = new RaycastHit[32];

        internal static void Tick(Transform pirate)
        {
            // _next is set before Run, so a Run that throws still waits the full 15 seconds before
            // the next try.
            if (Time.time < _next) return;
            _next = Time.time + Every;
            try { Run(pirate); }
            catch (Exception e) { DWLog.Warn("Hull probe: " + e.Message); }
        }

        private static void Run(Transform pirate)
        {
            Transform target = DWPirateBattery.LastTarget;
            if (target == null) target = GameState.currentBoat;
            if (target == null) return;
            Transform root = DWGunSaves.BoatRootOf(target);
            if (root == null) return;
            // The round count starts again only when a different pirate fires. A new hull root
            // alone does not reset it.
            if (_pirate != pirate) { _pirate = pirate; _rounds = 0; }

            Vector3 mark = DWPirateBattery.AimPoint(target);
            // The y parts are zeroed so the probe rays stay level at the mark's height, whatever
            // the hull's pitch and roll.
            Vector3 fwd = root.forward; fwd.y = 0; fwd.Normalize();
            Vector3 right = root.right; right.y = 0; right.Normalize();

            // The census runs once per distinct root and comes before the round limit. A new root
            // is still censused after a pirate's eight rounds are spent.
            if (_censused != root) { _censused = root; Census(root, mark, right); }
            // Post-increment: the calls that log are numbered 1 to 8, and every later call for the
            // same pirate returns here.
            if (_rounds++ >= RoundsPerPirate) return;
            DWLog.Info("HULL PROBE round " + _rounds + ": your mark at " + mark.ToString("F1")
                + " (root '" + root.name + "' at " + root.position.ToString("F1") + ", "
                + Vector3.Distance(pirate.position, mark).ToString("F0") + "m from the pirate).");

            // Across the mark from each side, along both level axes of the hull.
            Line("from 40m to STARBOARD", mark + right * Standoff, mark - right * Standoff, root);
            // Each side ray is an 80 m segment centred on the mark, 40 m on either side.
            Line("from 40m to LARBOARD", mark - right * Standoff, mark + right * Standoff, root);
            Line("from 40m AHEAD",     mark + fwd * Standoff,   mark - fwd * Standoff,   root);
            Line("from 40m ASTERN",    mark - fwd * Standoff,   mark + fwd * Standoff,   root);
            // From the pirate's position at the mark's height, through the mark to 20 m beyond it.
            Vector3 muzzle = pirate.position; muzzle.y = mark.y;
            Vector3 aim = mark - muzzle; aim.y = 0;
            // Skipped when the pirate is within 1 m of the mark on the level, because the
            // direction could not be normalized reliably.
            if (aim.sqrMagnitude > 1f)
            {
                aim.Normalize();
                // The segment starts 3 m from the pirate and ends 20 m past the mark. At 100 m it
                // runs from 3 m to 120 m, 117 m long.
                Line("from the PIRATE herself (" + Vector3.Distance(muzzle, mark).ToString("F0") + "m)",
                    muzzle + aim * 3f, mark + aim * 20f, root);
            }
        }

        /// <summary>Casts the segment forward and reversed against the NPC shot mask, ignoring
        /// triggers. It also counts the triggers that lie on the segment.</summary>
        private static void Line(string label, Vector3 from, Vector3 to, Transform root)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // A segment under 1 cm is dropped before d is divided by its length.
            if (len < 0.01f) return;
            d /= len;
            string meshHit = Hits(from, d, len, DWShotPath.NpcShotMask, QueryTriggerInteraction.Ignore, root, 0f, false);
            // The reversed ray starts at the far end. Passing len as flipFrom turns its distances
            // back into distances from the start: a hit 30 m back along an 80 m segment reads 50
            // m.
            string backHit = Hits(to, -d, len, DWShotPath.NpcShotMask, QueryTriggerInteraction.Ignore, root, len, true);
            // Both casts overwrite _buf and only their counts are used. Each count is capped at
            // the 32 slots, so a full buffer can hide triggers. Max keeps the difference from
            // going negative.
            int all = Physics.RaycastNonAlloc(from, d, _buf, len, DWShotPath.NpcShotMask, QueryTriggerInteraction.Collide);
            int solid = Physics.RaycastNonAlloc(from, d, _buf, len, DWShotPath.NpcShotMask, QueryTriggerInteraction.Ignore);
            DWLog.Info("HULL PROBE " + label + ": forward ray meets " + meshHit
                + "; reversed ray (back faces) meets " + backHit
                + "; triggers on the line " + Mathf.Max(0, all - solid) + ".");
        }

        /// <summary>Lists up to five of the ray's hits, nearest first (farthest first when
        /// reversed). Each entry gives the hit's name, layer and owner, and how far along the
        /// segment it lies. When reversed, the distance is measured from the start of the segment.</summary>
        private static string Hits(Vector3 origin, Vector3 dir, float len,
            int mask, QueryTriggerInteraction q, Transform root, float flipFrom, bool reversed)
        {
            // Hits beyond the 32-slot buffer are dropped without notice, and "+N more" counts only
            // the ones kept.
            int n = Physics.RaycastNonAlloc(origin, dir, _buf, len, mask, q);
            if (n <= 0) return "NOTHING";
            var hits = new List<RaycastHit>(n);
            for (int i = 0; i < n; i++) if (_buf[i].collider != null) hits.Add(_buf[i]);
            // Nearest first; the hits come back unsorted.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            // After the reverse, entries run nearest to the segment's start first, which matches
            // the forward list.
            if (reversed) hits.Reverse();
            var s = new StringBuilder("[");
            int shown = 0;
            // shown advances with i, so it always equals the number of entries appended.
            for (int i = 0; i < hits.Count && shown < 5; i++, shown++)
            {
                RaycastHit h = hits[i];
                float along = reversed ? flipFrom - h.distance : h.distance;
                if (shown > 0) s.Append(", ");
                s.Append('\'').Append(h.collider.gameObject.name).Append("' L").Append(h.collider.gameObject.layer)
                 .Append(' ').Append(Whose(h.collider.transform, root)).Append(' ').Append(along.ToString("F1")).Append('m');
            }
            if (hits.Count > shown) s.Append(", +" + (hits.Count - shown) + " more");
            return s.Append(']').ToString();
        }

        private static string Whose(Transform t, Transform root)
        {
            // Layer 12 is tested before ownership, so a clone parented under the root reads as a
            // clone rather than as yours.
            if (t.gameObject.layer == 12) return "(YOUR hull clone)";
            if (root != null && t.IsChildOf(root)) return "(YOURS)";
            if (t.GetComponentInParent<PirateShip>() != null) return "(pirate)";
            return "(other)";
        }

        /// <summary>Logs the root's rigidbody and counts the colliders under the root by state and
        /// by layer. It then describes the parts that look like hull parts, and the fourteen
        /// largest solid colliders. Last, it describes every mesh collider in the scene that is
        /// named as a hull player collider or sits on layer 12.</summary>
        private static void Census(Transform root, Vector3 mark, Vector3 right)
        {
            var body = root.GetComponent<Rigidbody>();
            DWLog.Info("HULL CENSUS of '" + root.name + "' at " + root.position.ToString("F1")
                + (body != null ? " (rigidbody: " + (body.isKinematic ? "kinematic" : "dynamic")
                + ", interpolation " + body.interpolation + ")" : " (no rigidbody on the root)") + ".");
            // true includes colliders on inactive objects, so they appear in the counts as off.
            var cols = root.GetComponentsInChildren<Collider>(true);
            int solidOn = 0, triggers = 0, off = 0;
            var byLayer = new Dictionary<int, int>();
            var solids = new List<Collider>();
            foreach (var c in cols)
            {
                if (c == null) continue;
                int layer = c.gameObject.layer;
                // The layer tally counts every collider, including off ones and triggers.
                byLayer.TryGetValue(layer, out int n); byLayer[layer] = n + 1;
                if (!c.enabled || !c.gameObject.activeInHierarchy) { off++; continue; }
                if (c.isTrigger) { triggers++; continue; }
                solidOn++;
                solids.Add(c);
            }
            var sb = new StringBuilder();
            foreach (var kv in byLayer) sb.Append("L" + kv.Key + ":" + kv.Value + " ");
            DWLog.Info("HULL CENSUS: " + cols.Length + " colliders under the root - " + solidOn
                + " solid and on, " + triggers + " triggers, " + off + " off or inactive. By layer: " + sb.ToString().Trim() + ".");

            // The hull colliders first: those named as hull parts or carrying HullPlayerCollider.
            foreach (var c in cols)
            {
                if (c == null) continue;
                string nm = c.gameObject.name.ToLowerInvariant();
                if (nm.Contains("hull") || c.GetComponent<HullPlayerCollider>() != null)
                    Describe("  hull part", c, root, mark, right);
            }
            // Then the largest solid ones, by bounds volume.
            solids.Sort((a, b) => Volume(b).CompareTo(Volume(a)));
            int shown = 0;
            foreach (var c in solids)
            {
                if (shown++ >= 14) break;
                Describe("  solid", c, root, mark, right);
            }

            // Hull clones anywhere in the scene: named as a hull player collider, or on layer 12.
            int clones = 0;
            // FindObjectsOfType returns only active objects, so inactive clones are never listed.
            foreach (var hw in UnityEngine.Object.FindObjectsOfType<MeshCollider>())
            {
                if (hw == null) continue;
                bool named = hw.gameObject.name.IndexOf("hull player collider", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (!named && hw.gameObject.layer != 12) continue;
                clones++;
                Describe("  CLONE", hw, root, mark, right);
                DWLog.Info("    clone parent: " + (hw.transform.parent != null ? Path(hw.transform.parent) : "NONE (parentless)")
                    + "; " + Vector3.Distance(hw.transform.position, root.position).ToString("F1") + "m from your root; mesh '"
                    + (hw.sharedMesh != null ? hw.sharedMesh.name + "' " + hw.sharedMesh.vertexCount + " verts" : "none'")
                    + "; rigidbody " + (hw.attachedRigidbody != null ? hw.attachedRigidbody.name : "none") + ".");
            }
            if (clones == 0) DWLog.Info("HULL CENSUS: no 'hull player collider' clone and nothing on layer " + 12 + " found in the scene.");
        }

        private static float Volume(Collider c)
        {
            Vector3 s = c.bounds.size;
            return s.x * s.y * s.z;
        }

        /// <summary>Writes one line per collider: its kind, state, size and centre relative to the
        /// root. For an active collider, the line also gives the result of two rays through its
        /// centre at the mark's height, one inward from the standoff and one outward to the side.</summary>
        private static void Describe(string tag, Collider c, Transform root, Vector3 mark, Vector3 right)
        {
            var mc = c as MeshCollider;
            Bounds b = c.bounds;
            // Centre in the root's local space, so the log holds steady while the boat moves.
            Vector3 local = root.InverseTransformPoint(b.center);
            string mesh = c.GetType().Name.Replace("Collider", "");
            if (mc != null) mesh += mc.convex ? "(convex)" : "(mesh)";
            string aimLine = "";
            if (c.enabled && c.gameObject.activeInHierarchy)
            {
                // Inward from 40 m to the side, then outward from the centre.
                Vector3 levelMark = new Vector3(b.center.x, mark.y, b.center.z);
                Vector3 from = levelMark + right * Standoff;
                // Collider.Raycast tests only this collider. The 80 m reach carries the ray from
                // 40 m out, through the centre, to 40 m beyond.
                bool ini = c.Raycast(new Ray(from, (levelMark - from).normalized), out RaycastHit rh, 80f);
                bool outt = c.Raycast(new Ray(levelMark, right), out RaycastHit rh2, Standoff);
                aimLine = " - " + (ini ? "IN: struck at " + rh.distance.ToString("F1") + "m" : "IN: missed")
                               + "; " + (outt ? "OUT: struck at " + rh2.distance.ToString("F1") + "m" : "OUT: missed");
            }
            DWLog.Info(tag + " '" + c.gameObject.name + "' L" + c.gameObject.layer + " " + mesh
                + (c.enabled ? "" : " OFF") + (c.gameObject.activeInHierarchy ? "" : " INACTIVE")
                + (c.isTrigger ? " TRIGGER" : "") + " size " + b.size.ToString("F1")
                + " centre " + local.ToString("F1") + " off your root" + aimLine + ".");
        }

        private static string Path(Transform t)
        {
            string s = t.name; int depth = 0;
            // At most 12 ancestors are added. A deeper path loses its topmost names.
            while (t.parent != null && depth++ < 12) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

    }
}
