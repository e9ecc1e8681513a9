// A hull collider for the boat he is on, when the game did not build one:
// mesh colliders copied from her hull meshes, on layer 12, following her
// every tick. No joint, no Rigidbody, and a scene without her builds nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Keeps one set of mesh colliders following the hull of the boat that GameState.currentBoat
    /// points at, but only while no HullPlayerCollider exists under that boat's root. Tick resolves
    /// the root and tears the set down when the root changes, when the config turns it off, or when
    /// there is no boat. Otherwise it either tries a Build at most once every five seconds or
    /// copies each source mesh's world pose onto its part. Build fills _sources and _parts in step,
    /// so index i in one always pairs with index i in the other, and TearDown empties both lists as
    /// it destroys the clone.
    /// </summary>
    internal static class DWHullClone
    {
        /// <summary>
        /// The boat root that the current clone, or the current search, belongs to; null when there
        /// is no boat.
        /// </summary>
        private static Transform _for;
        private static GameObject _clone;
        private static readonly List<Transform> _sources = new List<Transform>();
        private static readonly List<Transform> _parts = new List<Transform>();
        /// <summary>
        /// Earliest Time.time for the next Build attempt; it is set to 0 on a root change so the
        /// first look happens at once.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// Keeps the no-mesh warning to once per root; it is reset whenever the root changes.
        /// </summary>
        private static bool _saidNone;

        private static bool On
        {
            // An unbound config entry counts as on.
            get { return DWConfig.HullCloneOn == null || DWConfig.HullCloneOn.Value; }
        }

        internal static void Tick()
        {
            try
            {
                Transform boat = GameState.currentBoat;
                Transform root = boat != null
                    ? DWGunSaves.BoatRootOf(boat) : null;
                // A live pirate ship keeps whatever root was bound before.
                if (root != null && DWSaveGuard.LivePirates.Contains(root))
                    root = _for;
                // Example: on boarding another boat, the old clone is destroyed and the search
                // starts over for the new root; for a live pirate ship, root was just set back to
                // _for, so nothing is torn down.
                if (root != _for)
                {
                    TearDown();
                    _for = root;
                    _saidNone = false;
                    _nextLook = 0f;
                }
                if (root == null || !On)
                {
                    if (_clone != null) TearDown();
                    return;
                }
                if (_clone == null)
                {
                    if (Time.time < _nextLook) return;
                    _nextLook = Time.time + 5f;
                    // An existing HullPlayerCollider is its own answer.
                    if (root.GetComponentInChildren<HullPlayerCollider>(true) != null)
                        return;
                    Build(root);
                    return;
                }
                // Follow the source meshes in world space, so a parent scale
                // or an anchor shift are both carried along.
                for (int i = 0; i < _parts.Count; i++)
                {
                    // Build fills the two lists in step, so the same index gives a source mesh and
                    // its collider copy.
                    Transform src = _sources[i];
                    Transform part = _parts[i];
                    if (src == null || part == null) continue;
                    part.position = src.position;
                    part.rotation = src.rotation;
                    // The clone root is never moved from the origin at unit scale, so a part's
                    // local scale equals its world scale.
                    part.localScale = src.lossyScale;
                }
            }
            catch (Exception e)
            {
                // Warns only on frames that are multiples of 600, so a fault that repeats every
                // tick is logged rarely.
                if (Time.frameCount % 600 == 0)
                    DWLog.Warn("Hull clone: " + e.Message);
            }
        }

        private static void Build(Transform root)
        {
            // The hull meshes are found first by the game's CleanableObject
            // components, and failing that by "hull" or "deck" in their names.
            List<MeshFilter> filters = new List<MeshFilter>();
            string how = "";
            foreach (CleanableObject c in
                     root.GetComponentsInChildren<CleanableObject>(true))
            {
                if (c == null) continue;
                MeshFilter f = c.GetComponent<MeshFilter>();
                if (f != null && f.sharedMesh != null && !Ours(f.transform))
                    filters.Add(f);
            }
            if (filters.Count > 0) how = "CleanableObject";
            if (filters.Count == 0)
            {
                // This fallback searches active MeshFilters only, unlike the CleanableObject pass,
                // which includes inactive ones.
                foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (f == null || f.sharedMesh == null || Ours(f.transform)) continue;
                    string n = f.gameObject.name.ToLowerInvariant();
                    if (n.Contains("hull") || n.Contains("deck"))
                        filters.Add(f);
                }
                if (filters.Count > 0) how = "name hull/deck";
            }
            if (filters.Count == 0)
            {
                // Say it once, so an unclonable hull does not go unremarked.
                if (!_saidNone)
                {
                    _saidNone = true;
                    DWLog.Warn("HULL CLONE: '" + root.name + "' has no hull clone of " +
                        "the game's own and no hull mesh DW can find - her balls will " +
                        "pass through this ship.");
                }
                // With no mesh found, _clone stays null, so Tick keeps retrying every five
                // seconds, silently after the first warning.
                return;
            }

            _clone = new GameObject("DW hull clone (" + root.name + ")");
            _clone.layer = 12;
            // As a scene root the clone is not carried by her motion; Tick copies each source pose
            // onto it instead.
            _clone.transform.parent = null;
            string names = "";
            foreach (MeshFilter f in filters)
            {
                GameObject part = new GameObject(f.gameObject.name);
                part.layer = 12;
                part.transform.SetParent(_clone.transform, false);
                part.transform.position = f.transform.position;
                part.transform.rotation = f.transform.rotation;
                part.transform.localScale = f.transform.lossyScale;
                MeshCollider mc = part.AddComponent<MeshCollider>();
                // The collider uses the same mesh object as the hull rather than a copy.
                mc.sharedMesh = f.sharedMesh;
                _sources.Add(f.transform);
                _parts.Add(part.transform);
                names += (names.Length > 0 ? ", " : "") + f.gameObject.name;
            }
            DWLog.Info("HULL CLONE: '" + root.name + "' has no hull clone of the " +
                "game's own - DW stood one up on layer " + 12 +
                " from " + filters.Count + " hull mesh(es) by " + how + ": " + names +
                ". Her balls can strike this ship now.");
        }

        private static bool Ours(Transform t)
        {
            // DW's own items and guns on the boat are left out of the hull colliders.
            return t.GetComponentInParent<DWItem>() != null ||
                   t.GetComponentInParent<DWGunBase>() != null;
        }

        private static void TearDown()
        {
            // Destroying the clone also removes its part children, and clearing both lists keeps
            // them paired for the next Build.
            if (_clone != null) UnityEngine.Object.Destroy(_clone);
            _clone = null;
            _sources.Clear();
            _parts.Clear();
        }
    }
}
