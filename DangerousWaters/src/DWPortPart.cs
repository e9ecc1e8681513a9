using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    // Gun port lids, as the game's own part system sees the boat. An option,
    // "Gun Port Lids", appears in the shipyard and is unticked by default.
    //
    // Each of her boats gets, under the gun section, a "(No Gun Port Lids)"
    // option and the lids option, and a walk marker under the boat's walk
    // collider; both are offered as one more entry in availableParts.
    internal static class DWPortPart
    {
        static bool _patched;

        internal static void Apply()
        {
            // The patch is applied once per run. _patched is set only after a successful patch, so
            // a failed attempt may be retried.
            if (_patched) return;
            try
            {
                var awake = AccessTools.Method(typeof(BoatEmbarkCollider), "Awake");
                if (awake == null) { DWLog.Warn("Gun port lids: BoatEmbarkCollider.Awake not found - lids stay standard fit."); return; }
                // Priority 200: after higher-priority postfixes on the same method.
                var sfx = new HarmonyMethod(typeof(DWPortPart), nameof(AwakePostfix)) { priority = 200 };
                new Harmony("com.orlan.dangerouswaters.portpart").Patch(awake, postfix: sfx);
                _patched = true;
            }
            catch (Exception e) { DWLog.Warn("Gun port lids, shipyard part: " + e.Message); }
        }

        class Holders { public GameObject lids; public GameObject none; public GameObject walk; }
        static readonly Dictionary<Transform, Holders> _byRoot = new Dictionary<Transform, Holders>();

        // Every boat's BoatEmbarkCollider.Awake passes through here, so the root
        // is matched by name: her two keels.
        public static void AwakePostfix(BoatEmbarkCollider __instance)
        {
            try
            {
                if (__instance == null) return;
                var root = DWGunSaves.BoatRootOf(__instance.transform);
                if (root == null) return;
                // Only boats whose root name starts with one of these two prefixes get the part;
                // every other boat passes straight through.
                bool hers = root.name.StartsWith("BOAT NORVOTEC") || root.name.StartsWith("BOAT CHRONIAN");
                if (!hers) return;
                // Awake can run more than once for the same root, and the first call that builds
                // wins.
                if (_byRoot.ContainsKey(root)) return;

                var custom = root.GetComponent<BoatCustomParts>();
                var gunSection = __instance.transform.parent; // the GUN' part transform
                var walkCollider = __instance.walkCollider;
                // Any missing piece leaves the boat untouched and unrecorded, so Has stays false
                // for it.
                if (custom == null || custom.availableParts == null || gunSection == null || walkCollider == null) return;
                // Because this is keyed by the lids object's name, it also stops a second build on
                // a boat that already carries one but isn't in _byRoot.
                if (gunSection.Find("DW_GUNPORTS_OPTION") != null) return; // already built for this boat

                var h = new Holders();
                // option 0: no lids, so a boat that's never bought lids is untouched
                h.none = new GameObject("DW_GUNPORTS_none");
                h.none.transform.SetParent(gunSection, false);
                var none = h.none.AddComponent<BoatPartOption>();
                Init(none);
                none.optionName = "(No Gun Port Lids)";
                none.basePrice = 0;
                none.installCost = 0;
                none.mass = 0;
                // The none option's walk object is its own empty holder, so choosing it adds
                // nothing under the walk collider.
                none.walkColObject = h.none;

                h.lids = new GameObject("DW_GUNPORTS_OPTION");
                h.lids.transform.SetParent(gunSection, false);

                // The walk marker lives under the boat's walkCollider.
                h.walk = new GameObject("WALK DW_GUNPORTS");
                h.walk.transform.SetParent(walkCollider, false);
                // A new GameObject starts on layer 0; this puts the marker on the walk collider's
                // layer instead.
                h.walk.layer = walkCollider.gameObject.layer;

                var lids = h.lids.AddComponent<BoatPartOption>();
                Init(lids);
                lids.optionName = "Gun Port Lids";
                // Chronian boats pay 760 plus 220 to fit and carry 22 mass; Norvotec boats pay 320
                // plus 90 and carry 8.
                lids.basePrice = root.name.StartsWith("BOAT CHRONIAN") ? 760 : 320;
                lids.installCost = root.name.StartsWith("BOAT CHRONIAN") ? 220 : 90;
                lids.mass = root.name.StartsWith("BOAT CHRONIAN") ? 22 : 8;
                lids.walkColObject = h.walk;

                // The new part is appended, so its index is availableParts.Count - 1 after the
                // add, as logged below.
                custom.availableParts.Add(new BoatPart
                {
                    category = 1, // GUN'
                    activeOption = 0,
                    partOptions = new List<BoatPartOption> { none, lids },
                });

                h.lids.SetActive(false); // a template
                h.walk.SetActive(false);
                // The boat is recorded only once every object is built, so Has, LidsParent and
                // WalkParent see the part only when it is complete.
                _byRoot[root] = h;
                DWLog.Info("Gun port lids: '" + root.name + "' offers '" + lids.optionName + "' in the shipyard (part " + (custom.availableParts.Count - 1) + "); none fitted until bought.");
            }
            catch (Exception e) { DWLog.Warn("Gun port lids, shipyard part: " + e.Message); }
        }

        static void Init(BoatPartOption o)
        {
            // Rebuild() iterates these without checking them for null
            o.requires = new List<BoatPartOption>();
            o.requiresDisabled = new List<BoatPartOption>();
            o.childOptions = new GameObject[0];
        }

        // Whether this boat has been given the part.
        internal static bool Has(Transform boatRoot) { return boatRoot != null && _byRoot.ContainsKey(boatRoot); }

        // The lids option's object whenever this boat has the part, else the boat.
        internal static Transform LidsParent(Transform boatRoot, Transform boat)
        {
            Holders h;
            // A boat without the part gets itself back, so callers can parent under the result
            // either way.
            return boatRoot != null && _byRoot.TryGetValue(boatRoot, out h) && h.lids != null ? h.lids.transform : boat;
        }

        // The walk marker whenever this boat has the part, null for every other boat.
        internal static Transform WalkParent(Transform boatRoot)
        {
            Holders h;
            return boatRoot != null && _byRoot.TryGetValue(boatRoot, out h) && h.walk != null ? h.walk.transform : null;
        }
    }

}
