using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Rebuilds the pirate hull's rig after spawn: every rig part whose name is not on the reference scan is
    /// switched off, masts missing a Mast component get one copied from a donor Norvotec in memory, the donor's
    /// mast platforms are copied across, orphan rope renderers are hidden and the forward hatch is plated.
    /// Every step reports where it stopped.
    /// </summary>
    internal static class DWRig
    {
        /// <summary>
        /// Matching is case-insensitive. A name that matches none of these prefixes is never
        /// switched on or off by the cull.
        /// </summary>
        private static readonly string[] RigPrefixes = { "MAST_", "STAY_", "SHROUD_", "RATLINE_", "FIFE_", "mastplank", "mastclimbline", "topshroud", "CAE_REINFORCED" };

        // Mast-platform assemblies copied from a donor Norvotec; without a donor the pirate sails without fighting tops.
        private static readonly string[] PlatformPrefixes = { "mastplank", "mastclimbline", "topshroud" };

        // Rope renderers with no rope scripts behind them on a bundle hull.
        private static readonly string[] RopeStubPrefixes = { "sheet_", "halyard_", "vang_" };

        internal static void Apply(GameObject ship)
        {
            try
            {
                var reference = ShipReferences.For(ship.name);
                if (reference == null) { DWLog.Warn("RIG: no reference scan on file for '" + ship.name + "' - the mast soup stays. Board a rigged donor and press Ctrl+Alt+R."); return; }
                // The cull runs before everything else so that copied platforms, which are not on
                // the scan, survive it. One exception stops every step after it.
                CullRigOptions(ship, reference);
                BuildMasts(ship);
                CopyPlatforms(ship);
                HideOrphanRopeStubs(ship);
                PlateForwardHatch(ship);
            }
            catch (Exception e) { DWLog.Warn("RIG: " + e.Message); }
        }

        private static void CullRigOptions(GameObject ship, HashSet<string> reference)
        {
            int kept = 0, culled = 0;
            var culledNames = new List<string>();
            foreach (var t in ship.GetComponentsInChildren<Transform>(true))
            {
                // The hull root is never culled.
                if (t == null || t == ship.transform) continue;
                string tname = t.name;
                bool rigish = false;
                foreach (var p in RigPrefixes) if (tname.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { rigish = true; break; }
                if (!rigish) continue;
                // A collider child counts as its part when the name minus a collider suffix is on the reference scan.
                bool known = reference.Contains(tname);
                if (!known)
                {
                    string stripped = tname;
                    foreach (var sfx in new[] { "_collider", "collider", "_col", "Col" })
                        if (stripped.EndsWith(sfx, StringComparison.OrdinalIgnoreCase)) { stripped = stripped.Substring(0, stripped.Length - sfx.Length); break; }
                    // The length check makes sure a suffix was actually removed before the
                    // reference is consulted again.
                    if (stripped.Length != tname.Length && reference.Contains(stripped)) known = true;
                }
                if (known)
                {
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                    kept++;
                }
                else
                {
                    if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
                    culled++;
                    // The log lists at most 12 names and adds "..." when more were switched off.
                    if (culledNames.Count < 12) culledNames.Add(tname);
                }
            }
            DWLog.Info("RIG: cull complete - " + kept + " rig part(s) kept, " + culled + " switched off (" + string.Join(", ", culledNames.ToArray()) + (culled > culledNames.Count ? ", ..." : "") + ").");
        }

        private static void BuildMasts(GameObject ship)
        {
            var plan = ShipReferences.SailsFor(ship.name);
            if (plan == null || plan.Count == 0) { DWLog.Warn("RIG: no sail plan on file - masts not built."); return; }

            var ourBody = ship.GetComponent<Rigidbody>();
            if (ourBody == null) ourBody = ship.GetComponentInChildren<Rigidbody>(true);

            // Donors: other hulls' masts in memory with the same mast-transform name under a BOAT parent.
            string donorKey = DWConfig.BundleHullDonorKey != null ? DWConfig.BundleHullDonorKey.Value : "BOAT NORVOTEC (192)";
            var donors = new Dictionary<string, Mast>();
            Transform donorRoot = null;
            foreach (var m in Resources.FindObjectsOfTypeAll<Mast>())
            {
                if (m == null) continue;
                var br = BoatAncestor(m.transform);
                if (br == null) continue;
                // A hull counts as a donor when its cleaned name starts with the first 12
                // characters of the key, or when its name contains NORVOTEC. Min guards keys
                // shorter than 12 characters.
                if (!ShipReferences.CleanKey(br.name).StartsWith(donorKey.Substring(0, System.Math.Min(12, donorKey.Length))) && !br.name.ToUpperInvariant().Contains("NORVOTEC")) continue;
                // The pirate itself never donates.
                if (br == ship.transform) continue;
                // The first mast found for each name wins. Masts can come from different donor
                // hulls, so each build looks up its own donor's root, and donorRoot here only
                // feeds the log.
                if (!donors.ContainsKey(m.name)) { donors[m.name] = m; donorRoot = br; }
            }
            if (donors.Count == 0) { DWLog.Warn("RIG: no donor Norvotec masts in memory - masts not built. (Phase 2b bakes these to a file so no donor is ever needed.)"); return; }

            var needed = new HashSet<string>();
            // Several sails can share a mast, so the set builds each mast once.
            foreach (var pm in plan) needed.Add(pm.mast);
            int built = 0, had = 0, missing = 0;
            foreach (var mastName in needed)
            {
                var ours = FindDeep(ship.transform, mastName);
                if (ours == null) { missing++; DWLog.Warn("RIG: hull has no child named '" + mastName + "' - skipped."); continue; }
                // A mast that already has a Mast component is left untouched.
                if (ours.GetComponent<Mast>() != null) { had++; continue; }
                Mast donor;
                if (!donors.TryGetValue(mastName, out donor)) { missing++; DWLog.Warn("RIG: donor has no mast named '" + mastName + "' - skipped."); continue; }
                BuildOneMast(ship.transform, ours, donor, BoatAncestor(donor.transform), ourBody);
                built++;
            }
            DWLog.Info("RIG: masts built " + built + " (donor '" + (donorRoot != null ? donorRoot.name : "?") + "'), " + had + " already present, " + missing + " missing.");
        }

        private static void BuildOneMast(Transform ourRoot, Transform ours, Mast donor, Transform donorRoot, Rigidbody ourBody)
        {
            // Inactive while the component is added and its arrays rebound: Awake must see the rebound shipRigidbody.
            bool wasActive = ours.gameObject.activeSelf;
            // Unity defers Awake for a component added to an inactive object until that object is
            // activated, so shipRigidbody and the arrays are already ours when Awake runs.
            ours.gameObject.SetActive(false);
            try
            {
                var m = ours.gameObject.AddComponent<Mast>();
                // Any copied field that points into the donor's tree is overwritten below.
                DWBundle.CopySafeFields(donor, m, typeof(Mast));
                m.shipRigidbody = ourBody;
                m.sails = new List<GameObject>();
                // Empty winch arrays and an empty sail list keep the mast from driving the donor's
                // winches or sails.
                m.leftAngleWinch = new GPButtonRopeWinch[0]; m.rightAngleWinch = new GPButtonRopeWinch[0]; m.midAngleWinch = new GPButtonRopeWinch[0]; m.reefWinch = new GPButtonRopeWinch[0];
                // Remap the attachment lists onto our tree.
                m.midRopeAtt = RemapTransforms(donor.midRopeAtt, donorRoot, ourRoot);
                m.mastReefAtt = RemapTransforms(donor.mastReefAtt, donorRoot, ourRoot);
                m.mastReefAttExtension = RemapTransforms(donor.mastReefAttExtension, donorRoot, ourRoot);
                m.walkColMast = RemapOne(donor.walkColMast, donorRoot, ourRoot);
                m.mastCols = RemapCapsules(donor.mastCols, donorRoot, ourRoot);
                // No starting sails: the plan is hoisted in code.
                m.startSailPrefab = null;
                m.startSailPrefabs = new GameObject[0];
                m.startSailsHeightOffsets = new float[0];
            }
            finally { ours.gameObject.SetActive(wasActive ? true : true); }
        }

        private static string RelPath(Transform t, Transform root)
        {
            if (t == null || root == null) return null;
            var parts = new List<string>();
            // The root's own name is excluded. If the root is not an ancestor, the walk runs to
            // the scene root.
            for (var c = t; c != null && c != root; c = c.parent) parts.Insert(0, c.name);
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Remap one cross-reference from the donor tree onto ours: relative path under the donor root first,
        /// name search inside ours second, nothing last.
        /// </summary>
        private static Transform RemapOne(Transform donorT, Transform donorRoot, Transform ourRoot)
        {
            if (donorT == null) return null;
            string rel = RelPath(donorT, donorRoot);
            // An empty path means donorT is the donor root itself, which has no counterpart under
            // our root.
            if (string.IsNullOrEmpty(rel)) return null;
            var found = ourRoot.Find(rel);
            // The name fallback takes the first match, which may be a different part when names
            // repeat.
            if (found == null) found = FindDeep(ourRoot, donorT.name);
            return found;
        }

        /// <summary>
        /// A copied array of Transform references remapped entry for entry, dropping entries that have no
        /// counterpart. It never returns null.
        /// </summary>
        private static Transform[] RemapTransforms(Transform[] donorArr, Transform donorRoot, Transform ourRoot)
        {
            if (donorArr == null) return new Transform[0];
            var outList = new List<Transform>();
            foreach (var t in donorArr)
            {
                var found = RemapOne(t, donorRoot, ourRoot);
                // Dropped entries shorten the array, so indices no longer line up with the
                // donor's.
                if (found != null) outList.Add(found);
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Remap a capsule-collider array onto our tree by each capsule's transform, dropping entries with no
        /// counterpart capsule. It never returns null.
        /// </summary>
        private static CapsuleCollider[] RemapCapsules(CapsuleCollider[] donorArr, Transform donorRoot, Transform ourRoot)
        {
            if (donorArr == null) return new CapsuleCollider[0];
            var outList = new List<CapsuleCollider>();
            foreach (var c in donorArr)
            {
                if (c == null) continue;
                var host = RemapOne(c.transform, donorRoot, ourRoot);
                if (host == null) continue;
                // A counterpart transform that has no CapsuleCollider is dropped.
                var cap = host.GetComponent<CapsuleCollider>();
                if (cap != null) outList.Add(cap);
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Keyed by hull root. Destroyed roots are pruned once the cache grows past 64 entries.
        /// </summary>
        private static readonly Dictionary<Transform, KeyValuePair<Vector3, string>> _bowCache = new Dictionary<Transform, KeyValuePair<Vector3, string>>();
        private static readonly Dictionary<Transform, float> _bowRetryAt = new Dictionary<Transform, float>();

        /// <summary>
        /// Copy Norvotec mast-platform assemblies from a donor hull in memory into the pirate. Copies top-level
        /// assemblies only, with exact names from PlatformPrefixes, and strips their scripts.
        /// </summary>
        private static void CopyPlatforms(GameObject ship)
        {
            Transform donorRoot = null;
            var seen = new HashSet<Transform>();
            foreach (var m in Resources.FindObjectsOfTypeAll<Mast>())
            {
                if (m == null) continue;
                var root = BoatAncestor(m.transform);
                // Many masts share one hull, so each hull is inspected only once.
                if (root == null || root == ship.transform || seen.Contains(root)) continue;
                seen.Add(root);
                if (!root.name.ToUpperInvariant().Contains("NORVOTEC")) continue;
                bool anyPlat = false;
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    if (NameHasPrefix(t.name, PlatformPrefixes)) { anyPlat = true; break; }
                // The first Norvotec hull with any platform part becomes the only donor.
                if (anyPlat) { donorRoot = root; break; }
            }
            if (donorRoot == null) { DWLog.Info("RIG: no donor with mast platforms in memory - the pirate sails without fighting tops this spawn."); return; }
            int copied = 0, skipped = 0;
            foreach (var t in donorRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || !NameHasPrefix(t.name, PlatformPrefixes)) continue;
                // Nested parts come along with their top-level assembly when it is instantiated.
                if (t.parent != null && NameHasPrefix(t.parent.name, PlatformPrefixes)) continue; // copy top-level assemblies only
                // A name already on the pirate, even one switched off, blocks the copy, so running
                // this again does not duplicate assemblies.
                if (FindDeep(ship.transform, t.name) != null) { skipped++; continue; }            // already present
                var parent = t.parent == null ? ship.transform : RemapOne(t.parent, donorRoot, ship.transform);
                if (parent == null) { skipped++; continue; }
                // With worldPositionStays false, the local pose is then set to the donor's values
                // relative to the remapped parent.
                var copy = UnityEngine.Object.Instantiate(t.gameObject, parent, false);
                copy.name = t.name;
                copy.transform.localPosition = t.localPosition;
                copy.transform.localRotation = t.localRotation;
                copy.transform.localScale = t.localScale;
                foreach (var beh in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    if (beh != null) UnityEngine.Object.Destroy(beh);
                copied++;
            }
            DWLog.Info("RIG: platforms copied from '" + donorRoot.name + "' - " + copied + " assembly(ies), " + skipped + " skipped.");
        }

        /// <summary>
        /// Hide the renderers under RopeStubPrefixes and steering-rope children on the pirate, then every
        /// enabled world-space line renderer on her.
        /// </summary>
        private static void HideOrphanRopeStubs(GameObject ship)
        {
            int hidden = 0, steer = 0, world = 0;
            foreach (var t in ship.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                bool stub = NameHasPrefix(t.name, RopeStubPrefixes);
                bool rudder = IsSteeringRope(t.name);
                if (!stub && !rudder) continue;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                    if (r != null && r.enabled) { r.enabled = false; hidden++; if (rudder) steer++; }
            }
            // World-space lines do not follow the moving hull, so they are hidden as well.
            foreach (var line in ship.GetComponentsInChildren<LineRenderer>(true))
                if (line != null && line.enabled && line.useWorldSpace) { line.enabled = false; hidden++; world++; }
            if (hidden > 0) DWLog.Info("RIG: hid " + hidden + " orphan rope renderer(s) (sheets/halyards/vangs/steering have no rope scripts on a bundle hull; " + steer + " steering, " + world + " world-space line(s) among them).");
        }

        private static bool NameHasPrefix(string name, string[] prefixes)
        {
            foreach (var p in prefixes) if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// True for names like "steering", followed by digits, spaces, parentheses or underscores only.
        /// </summary>
        private static bool IsSteeringRope(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string s = name.Trim().ToLowerInvariant();
            // Bare "steering" is rejected; at least one suffix character is required. "steering
            // (2)" passes, "steering_wheel" fails.
            if (!s.StartsWith("steering") || s.Length == 8) return false;
            for (int i = 8; i < s.Length; i++)
                if (!char.IsDigit(s[i]) && s[i] != ' ' && s[i] != '(' && s[i] != ')' && s[i] != '_') return false;
            return true;
        }

        /// <summary>
        /// Lay a deck-material plate over the forward hatch, placed along her bow axis and facing the bow.
        /// </summary>
        private static void PlateForwardHatch(GameObject ship)
        {
            // Running this again does not stack plates.
            if (FindDeep(ship.transform, "DW_hatch_plate") != null) return;
            Material plank = null; string how;
            foreach (var rend in ship.GetComponentsInChildren<Renderer>(true))
                if (rend != null && rend.gameObject.name == "CAE_decks") { plank = rend.sharedMaterial; break; }
            var dir = BowDirLocal(ship.transform, out how);
            // CreatePrimitive also gives the plate a BoxCollider.
            var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plate.name = "DW_hatch_plate";
            plate.transform.SetParent(ship.transform, false);
            // With bow axis (0,0,1) the plate sits at local (0, 0.961, 5.157).
            plate.transform.localPosition = dir * 5.157f + Vector3.up * 0.961f;
            // The cube's z axis faces the bow, so its 1.78 length runs along the hull.
            plate.transform.localRotation = Quaternion.LookRotation(dir, Vector3.up);
            plate.transform.localScale = new Vector3(0.99f, 0.06f, 1.78f);
            var renderer = plate.GetComponent<Renderer>();
            if (renderer != null && plank != null) renderer.sharedMaterial = plank;
            DWLog.Info("RIG: forward hatch plated at local " + plate.transform.localPosition.ToString("F2") + " (bow axis " + dir.ToString("F2") + ").");
        }

        /// <summary>
        /// Hoist one plan sail onto a mast by plain instantiation. prefabIndex is the index in
        /// PrefabsDirectory.instance.sails; a bad index hoists nothing.
        /// </summary>
        internal static GameObject HoistPlanSail(Mast mast, ShipReferences.SailSpec spec)
        {
            if (mast == null || PrefabsDirectory.instance == null) return null;
            if (spec.prefabIndex < 0 || PrefabsDirectory.instance.sails == null || spec.prefabIndex >= PrefabsDirectory.instance.sails.Length) return null;
            var prefab = PrefabsDirectory.instance.sails[spec.prefabIndex];
            if (prefab == null) return null;
            var sailObj = UnityEngine.Object.Instantiate(prefab);
            // The sail starts at the mast's world position and rotation.
            sailObj.transform.position = mast.transform.position;
            sailObj.transform.rotation = mast.transform.rotation;
            var connections = sailObj.GetComponent<SailConnections>();
            if (connections != null)
            {
                // The sail's controllers are cleared, matching the empty winch arrays on built
                // masts.
                connections.reefController = null;
                connections.angleControllerMid = null;
                connections.angleControllerLeft = null;
                connections.angleControllerRight = null;
            }
            var sail = sailObj.GetComponent<Sail>();
            if (sail != null) sail.ChangeInstallHeight(mast.mastHeight);
            mast.AttachSailToMast(sailObj);
            if (sail != null) sail.ChangeSailColor(mast.startingSailColor);
            return sailObj;
        }

        /// <summary>
        /// The nearest ancestor (self included) whose name starts with BOAT.
        /// </summary>
        private static Transform BoatAncestor(Transform t)
        {
            for (var c = t; c != null; c = c.parent)
                if (c.name.StartsWith("BOAT", StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>
        /// Where her bow faces, hull-local (unit, y = 0): fore-vs-main masts first, then the nose renderer,
        /// then away from her rudder, else root +z. A fallback answer is retried after ten seconds.
        /// </summary>
        internal static Vector3 BowDirLocal(Transform shipRoot, out string how)
        {
            KeyValuePair<Vector3, string> hit;
            if (shipRoot != null && _bowCache.TryGetValue(shipRoot, out hit))
            {
                float retry;
                // A cached answer with no retry entry is served forever; a fallback answer is
                // served only until its retry time passes.
                if (!_bowRetryAt.TryGetValue(shipRoot, out retry) || Time.time < retry) { how = hit.Value; return hit.Key; }
            }
            var dir = BowDirLocalSearch(shipRoot, out how);
            if (shipRoot != null)
            {
                if (how.StartsWith("FALLBACK")) _bowRetryAt[shipRoot] = Time.time + 10f; else _bowRetryAt.Remove(shipRoot); // a fallback answer retries instead of cementing
                if (_bowCache.Count > 64)
                {
                    var dead = new List<Transform>();
                    // Unity's == null is true for destroyed transforms, so this picks out dead
                    // keys.
                    foreach (var k in _bowCache.Keys) if (k == null) dead.Add(k);
                    foreach (var k in dead) _bowCache.Remove(k);
                }
                _bowCache[shipRoot] = new KeyValuePair<Vector3, string>(dir, how);
            }
            return dir;
        }

        private static Vector3 BowDirLocalSearch(Transform shipRoot, out string how)
        {
            var mf = FindDeep(shipRoot, "MAST_fore_main"); var mm = FindDeep(shipRoot, "MAST_main_main");
            if (mf != null && mm != null)
            {
                // Fore minus main points from the main mast toward the bow.
                var v = shipRoot.InverseTransformPoint(mf.position) - shipRoot.InverseTransformPoint(mm.position);
                v.y = 0f;
                // A squared length of 0.25 means the two masts must lie at least 0.5 units apart
                // horizontally.
                if (v.sqrMagnitude > 0.25f) { how = "fore-vs-main masts"; return v.normalized; }
            }
            var nose = FindDeep(shipRoot, "CAE_nose");
            if (nose != null)
            {
                var rend = nose.GetComponentInChildren<Renderer>(true);
                if (rend != null)
                {
                    var v = shipRoot.InverseTransformPoint(rend.bounds.center);
                    v.y = 0f;
                    if (v.sqrMagnitude > 0.25f) { how = "nose renderer bounds"; return v.normalized; }
                }
            }
            if (shipRoot != null)
            {
                // The bow lies away from her rudder.
                var rudder = shipRoot.GetComponentInChildren<Rudder>(true);
                if (rudder != null)
                {
                    var v = shipRoot.InverseTransformPoint(rudder.transform.position);
                    v.y = 0f;
                    // The rudder must lie more than 1 unit from the root horizontally.
                    if (v.sqrMagnitude > 1f) { how = "away from her rudder"; return (-v).normalized; }
                }
            }
            how = "FALLBACK root +z (may be wrong)";
            return Vector3.forward;
        }

        /// <summary>Depth-first find by exact name, active or not, self included (the hull parts can be switched off).</summary>
        internal static Transform FindDeep(Transform root, string name)
        {
            // Root is not null-checked here; callers pass a live transform.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
