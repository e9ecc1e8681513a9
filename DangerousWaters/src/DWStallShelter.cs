using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Raises a merchant stall's shelter at whatever port the player is standing
    /// at - from THIS port's own copy of it.
    ///
    /// The shelter is built from the meshes of the nearest market_stall piece
    /// that stands tall enough to be a roof, copied with their materials and a
    /// MeshCollider each. A shelter raised near a booth becomes part of that
    /// booth; otherwise it stays loose until a booth adopts it.
    /// </summary>
    internal static class DWStallShelter
    {
        internal const string Name = "DW_ARMS_SHELTER";
        internal const string MeshMark = "market_stall";
        internal const float LookRange = 40f;
        internal const float SourceRange = 120f;
        /// <summary>
        /// A shelter piece stands at least this tall; anything lower is taken
        /// for a counter and only used when nothing taller is found.
        /// </summary>
        internal const float RoofHeight = 1.8f;

        /// <summary>
        /// Looking at one of our shelters, take it down; otherwise raise one
        /// where the player is looking, replacing the booth's or the loose one.
        /// </summary>
        internal static void Toggle()
        {
            // Without a main camera there is no position or view ray to work from, so nothing
            // happens.
            Camera c = Camera.main;
            if (c == null) return;
            try
            {
                // The booth, if any, that the shelter under the cursor is checked against, and
                // that a new shelter joins.
                DWMerchant b = DWMerchant.NearestThawed(c.transform.position, 60f);

                RaycastHit hit = default(RaycastHit);
                bool found = false;
                RaycastHit[] all = Physics.RaycastAll(
                    c.transform.position, c.transform.forward, LookRange,
                    Physics.AllLayers, QueryTriggerInteraction.Ignore);
                if (all != null && all.Length > 0)
                {
                    // RaycastAll returns hits in no set order, so they are sorted nearest first.
                    // The loop below then takes the first solid hit.
                    Array.Sort(all, delegate(RaycastHit x, RaycastHit y) { return x.distance.CompareTo(y.distance); });
                    foreach (RaycastHit h in all)
                    {
                        if (h.collider == null || h.collider.isTrigger) continue;
                        hit = h; found = true; break;
                    }
                }

                /* Something stands under the cursor: if it is one of our
                 * shelters, take it away. */
                if (found && hit.collider != null)
                {
                    Transform hp = hit.collider.transform;
                    while (hp != null && hp.name != Name) hp = hp.parent;
                    // Only a loose shelter or the nearby booth's own is taken down. Another
                    // booth's shelter falls through, and a new one is raised at the hit point.
                    if (hp != null && (b == null || hp.IsChildOf(b.transform) || _loose.Contains(hp)))
                    {
                        _loose.Remove(hp);
                        UnityEngine.Object.Destroy(hp.gameObject);
                        DWNotify.Show("Shelter taken down.", 3f);
                        DWLog.Info("Shelter: taken down.");
                        return;
                    }
                }

                if (!found)
                {
                    DWNotify.Show("Look at the ground where the shelter should stand, then press again.", 4f);
                    return;
                }

                string carried = "";
                // A booth holds at most one shelter, so its current one is replaced, and the new
                // one copies the same stall mesh.
                Transform shelter = b != null ? b.transform.Find(Name) : null;
                if (shelter != null)
                {
                    /* Keep the mesh the booth's shelter was built from. */
                    DWShelterTag tag = shelter.GetComponent<DWShelterTag>();
                    if (tag != null) carried = tag.meshName;
                    // Destroy would wait until the end of the frame, so FindSource's scan in Raise
                    // would still meet the old copy's meshes.
                    UnityEngine.Object.DestroyImmediate(shelter.gameObject);
                }
                else
                {
                    /* Clear the loose shelters so only one ever stands until a
                     * booth takes it. */
                    int removed = 0;
                    // Walks backwards so RemoveAt does not skip entries. Entries already destroyed
                    // compare equal to null and are only dropped.
                    for (int i = _loose.Count - 1; i >= 0; i--)
                    {
                        Transform lt = _loose[i]; _loose.RemoveAt(i);
                        if (lt == null) continue;
                        DWShelterTag lst = lt.GetComponent<DWShelterTag>();
                        // The mesh comes from the first tagged entry met, which is the most
                        // recently added one, since the walk runs backwards.
                        if (lst != null && carried == "") carried = lst.meshName;
                        UnityEngine.Object.DestroyImmediate(lt.gameObject);
                        removed++;
                    }
                    if (removed > 1) DWLog.Info("Shelter: cleared " + removed + " loose tents - there is only ever one until a booth takes it.");
                }

                // A null rotation makes the shelter face the way its source stall faces.
                if (Raise(b, hit.point, carried, null) == null)
                    DWNotify.Show("No market stall within " + SourceRange + " m to copy. This port may have no covered stalls at all.", 5f);
            }
            catch (Exception e) { DWLog.Warn("Shelter: " + e.Message); }
        }

        /// <summary>Each copy stands as the stall it came from; loose until a booth holds it.</summary>
        internal static GameObject Raise(DWMerchant booth, Vector3 at, string meshWanted, Quaternion? rotation, bool quiet = false)
        {
            Transform src = FindSource(at, meshWanted);
            if (src == null) return null;
            Renderer sr = src.GetComponent<Renderer>();
            /* Whether the source is statically batched is logged, so a port whose
             * stalls never render here is diagnosable. */
            bool batched = sr != null && sr.isPartOfStaticBatch;

            GameObject shelter = new GameObject(Name);
            shelter.transform.position = at;
            // The root is placed at the chosen point, and the source's own pivot maps onto that
            // point.
            shelter.transform.rotation = rotation ?? src.rotation;
            int drawn = 0;
            string meshName = "";
            foreach (MeshFilter f in src.GetComponentsInChildren<MeshFilter>())
            {
                if (f == null || f.sharedMesh == null) continue;
                GameObject part = new GameObject(f.name);
                part.transform.SetParent(shelter.transform, false);
                // Each part keeps its offset and turn relative to the source, so the copy
                // reproduces the stall's layout around the new root.
                part.transform.localPosition = Quaternion.Inverse(src.rotation) * (f.transform.position - src.position);
                part.transform.localRotation = Quaternion.Inverse(src.rotation) * f.transform.rotation;
                // The root has unit scale, so the world scale is given as local. A skewed
                // hierarchy would not carry over exactly.
                part.transform.localScale = f.transform.lossyScale;
                MeshFilter mf = part.AddComponent<MeshFilter>();
                mf.sharedMesh = f.sharedMesh;
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                Renderer fr = f.GetComponent<Renderer>();
                if (fr != null) mr.sharedMaterials = fr.sharedMaterials;
                MeshCollider col = part.AddComponent<MeshCollider>();
                // The collider shares the render mesh, so the copy can be struck by the raycast in
                // Toggle and taken down.
                col.sharedMesh = f.sharedMesh;
                // The recorded name is what FindSource later matches against meshWanted when
                // rebuilding from a save or a replacement.
                if (meshName == "") meshName = f.sharedMesh.name;
                drawn++;
            }
            // A source with no usable meshes leaves nothing behind and is never added to the loose
            // list.
            if (drawn == 0)
            {
                UnityEngine.Object.Destroy(shelter);
                DWLog.Warn("Shelter: '" + src.name + "' has nothing drawn to copy.");
                return null;
            }

            // World position stays true, so joining the booth does not move the shelter.
            if (booth != null) shelter.transform.SetParent(booth.transform, true);
            else _loose.Add(shelter.transform);

            DWShelterTag tag = shelter.AddComponent<DWShelterTag>();
            tag.meshName = meshName;
            shelter.AddComponent<DWArrangeable>();
            DWLog.Info("Shelter: built from the port's own '" + src.name + "' - " + drawn + " part(s), mesh '"
                + tag.meshName + "', source batched=" + batched + " - at " + at.ToString("F2")
                + ". Alt+F to carry it, R and the wheel to turn it, Ctrl+Alt+F to lock it in.");
            if (!quiet) DWNotify.Show(booth != null
                ? "Shelter raised. Alt+F to move it, R to turn it, Ctrl+Alt+F to lock it in."
                : "Shelter raised. Move it into line, then stand under it and press Ctrl+Alt+M to found the merchant beneath it.", 7f);
            return shelter;
        }

        static Transform Nearest(Vector3 to)
        {
            Transform best = null; float bd = float.MaxValue;
            // Walks backwards so destroyed entries can be removed during the search. Returns null
            // when none remain.
            for (int i = _loose.Count - 1; i >= 0; i--)
            {
                if (_loose[i] == null) { _loose.RemoveAt(i); continue; }
                float d = Vector3.Distance(_loose[i].position, to);
                if (d < bd) { bd = d; best = _loose[i]; }
            }
            return best;
        }

        /// <summary>
        /// A shelter raised before its booth was founded is loose. Once a booth
        /// stands near the camera and has no shelter of its own, it takes the
        /// nearest loose one.
        /// </summary>
        internal static void AdoptLoose(Camera cam)
        {
            try
            {
                if (cam == null || _loose.Count == 0) return;
                DWMerchant b = DWMerchant.NearestThawed(cam.transform.position, 60f);
                if (b == null) return;
                // A booth that already has a shelter leaves the loose ones alone.
                if (b.transform.Find(Name) != null) return;
                Transform lt = Nearest(cam.transform.position);
                if (lt == null) return;
                _loose.Remove(lt);
                lt.SetParent(b.transform, true);
                DWLog.Info("Shelter: the new booth has taken the roof already standing over it - it will be saved with the stall.");
                DWNotify.Show("The booth has taken the shelter above it.", 5f);
            }
            catch (Exception e) { DWLog.Warn("Shelter adopt: " + e.Message); }
        }

        /// <summary>
        /// The height of everything drawn under a stall part, taken from the
        /// combined bounds of its renderers.
        /// </summary>
        static float DrawnHeight(Transform t)
        {
            Renderer[] rs = t.GetComponentsInChildren<Renderer>();
            // Nothing drawn reads as zero height, so such a piece only ever serves as the
            // fallback.
            if (rs == null || rs.Length == 0) return 0f;
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b.size.y;
        }

        static Transform FindSource(Vector3 near, string meshWanted)
        {
            Transform best = null;
            /* Tallest market_stall found at all, whatever its height - the fallback
             * when nothing reaches RoofHeight. */
            Transform tallest = null;
            // Starting at SourceRange means only pieces closer than SourceRange can become best.
            float takenDist = SourceRange;
            float bestHeight = 0f;
            Dictionary<string, float> seen = new Dictionary<string, float>();
            foreach (MeshFilter f in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            {
                if (f == null || f.sharedMesh == null) continue;
                string mn = f.sharedMesh.name;
                if (mn.IndexOf(MeshMark, StringComparison.OrdinalIgnoreCase) < 0) continue;
                /* A previous attempt's own copy is a market_stall too. */
                if (f.transform.name == Name) continue;
                // Pieces under a booth, including shelters already adopted, are never copied.
                if (f.GetComponentInParent<DWMerchant>() != null) continue;
                float d = Vector3.Distance(f.transform.position, near);
                if (d >= SourceRange) continue;
                float h = DrawnHeight(f.transform);
                float prev;
                // The tallest height per mesh name is kept only for the warning below.
                if (!seen.TryGetValue(mn, out prev) || h > prev) seen[mn] = h;
                // Tracked before the height and mesh filters, so the fallback can be a counter or
                // a different mesh.
                if (h > bestHeight) { bestHeight = h; tallest = f.transform; }
                if (h < RoofHeight) continue; /* a counter, not the shelter */
                /* When a mesh is asked for, only that mesh counts. */
                if (!string.IsNullOrEmpty(meshWanted) && mn != meshWanted) continue;
                /* Among stalls within reach, the nearest. */
                if (d < takenDist) { takenDist = d; best = f.transform; }
            }
            // A wanted mesh that is not loaded here falls back to any stall. Passing "" means the
            // retry never recurses further.
            if (best == null && !string.IsNullOrEmpty(meshWanted)) return FindSource(near, "");
            if (best == null && tallest != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, float> kv in seen) sb.Append(kv.Key).Append(' ').Append(kv.Value.ToString("F2")).Append("m; ");
                DWLog.Warn("Shelter: no market_stall within " + SourceRange + " m stands "
                    + RoofHeight + " m tall - taking the tallest (" + bestHeight.ToString("F2")
                    + " m) and it may be a counter. Seen: " + sb);
                best = tallest;
            }
            return best;
        }

        internal static void Restore(DWMerchant booth, string mesh, Vector3 localPos, Quaternion localRot)
        {
            try
            {
                if (booth == null) return;
                Transform existing = booth.transform.Find(Name);
                // Restoring twice onto the same booth never stacks two shelters.
                if (existing != null) return; /* the booth already has one */
                // The saved pose is relative to the booth, so the shelter follows the booth
                // wherever it now stands.
                Vector3 at = booth.transform.TransformPoint(localPos);
                Quaternion rot = booth.transform.rotation * localRot;
                if (Raise(booth, at, mesh, rot, true) == null)
                    DWLog.Warn("Shelter: '" + mesh + "' is not loaded at this port - the booth stands uncovered until one is.");
            }
            catch (Exception e) { DWLog.Warn("Shelter restore: " + e.Message); }
        }

        /// <summary>
        /// May hold destroyed transforms. Nearest and Toggle prune them as they go.
        /// </summary>
        static readonly List<Transform> _loose = new List<Transform>();
    }
}
