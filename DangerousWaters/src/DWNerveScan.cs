/*
 * Judges a target ship the way a pirate would, and turns that judgement into a starting nerve and
 * an attack-or-run verdict. Scan is the core. It reads the target's cargo by reflection on
 * BoatMass, then the guns aboard from the deck-gun registry and the swivel cannons in the scene,
 * then both hull lengths measured along the bow. It combines these into fear, desire and nerve.
 * Report calls Scan and writes every number to the log, and ReportHere runs Report for the boat
 * the player is standing on. Config entries are read on each call, with built-in defaults used
 * when an entry is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    internal static class DWNerveScan
    {
        // Threat of a deck gun by type, in nerve points.
        private const int ThreatFalcon  = 4;
        /// <summary>
        /// ThreatOf returns this value for GunType.Chaser.
        /// </summary>
        private const int ThreatLong    = 12;
        private const int ThreatGreat   = 18;
        /// <summary>
        /// ThreatOf also returns this value for any gun type that is not Falcon, Chaser or Royal.
        /// </summary>
        private const int ThreatSmasher = 18;

        /// <summary>
        /// Size points are added to fear, so a smaller target lowers fear and raises nerve: a TINY
        /// target adds 20 to starting nerve.
        /// </summary>
        private const int SizeTiny   = -20;
        private const int SizeSmall  = -10;
        private const int SizeMedium =   0;
        private const int SizeLarge  =  10;
        private const int SizeHuge   =  20;

        // Cargo points at the half-laden and fully-laden marks.
        private const float CargoHalf = 16f;
        /// <summary>
        /// CargoPoints interpolates from 0 to CargoHalf below the half mark, then from CargoHalf to
        /// CargoFull up to the full mark, and caps at CargoFull.
        /// </summary>
        private const float CargoFull = 30f;

        /// <summary>
        /// Read from config on every access; when the config entry is null, each swivel counts 1
        /// point.
        /// </summary>
        private static int ThreatSwivel => DWConfig.NerveThreatSwivel != null
            ? DWConfig.NerveThreatSwivel.Value : 1;

        /// <summary>
        /// The attack test is inclusive: a starting nerve exactly equal to this value still
        /// attacks.
        /// </summary>
        private static float AttackAtOrAbove => DWPirateNerve.AttackAt;

        /// <summary>
        /// On demand: read the ship you are standing on, against the pirate if she is
        /// afloat, and write the reading to the log - the same reading a raid on
        /// that ship would be judged by.
        /// </summary>
        internal static void ReportHere()
        {
            // Every failure is caught and logged as a warning, so an on-demand scan never throws
            // to its caller.
            try
            {
                Transform here = GameState.currentBoat;
                // A null current boat means the player is not aboard anything, so there is no
                // target to scan.
                if (here == null)
                {
                    DWLog.Info("Pirate nerve: NERVE SCAN (on demand) - you are not on a boat.");
                    DWNotify.Show("Nerve scan: stand on a ship first.", 4f);
                    return;
                }
                // Takes whichever active PirateShip Unity finds first, or null when none is
                // afloat.
                PirateShip pirate = UnityEngine.Object.FindObjectOfType<PirateShip>();
                DWLog.Info("Pirate nerve: NERVE SCAN (on demand) of the ship you are standing on" +
                    (pirate == null ? " - no pirate afloat, so no size ratio; read the absolute length."
                                    : " - a pirate is afloat, so the size ratio is against her."));
                // A null pirate is allowed; Scan then falls back to a size ratio of 1.
                Result r = Report(pirate != null ? pirate.transform : null, here);
                // r is null only when Scan itself threw, and in that case Report has already
                // logged the warning.
                if (r != null)
                    DWNotify.Show("Nerve scan written to the log.\nlength " + r.targetLength.ToString("F1") +
                        " m, laden " + r.ladenRatio.ToString("F2"), 5f);
            }
            catch (Exception ex)
            {
                DWLog.Warn("Pirate nerve: NERVE SCAN (on demand) failed - " + ex.Message);
            }
        }

        /// <summary>
        /// Scan the target against the pirate and write every number of the
        /// judgement to the log. With no pirate the size ratio falls back to 1.
        /// </summary>
        internal static Result Report(Transform pirateAny, Transform targetAny)
        {
            // Declared outside the try so that a failure in the logging lines still returns the
            // result Scan produced.
            Result r = null;
            try
            {
                r = Scan(pirateAny, targetAny);
                // This root is used only to name the ship in the log; Scan resolves its own roots.
                Transform root = DWGunSaves.BoatRootOf(targetAny);
                string sailing = root != null ? root.name : "(no target)";

                DWLog.Info("Pirate nerve: NERVE SCAN of '" + sailing + "'.");
                DWLog.Info("Pirate nerve:   deadweight " + r.deadweightLbs.ToString("F0") +
                    " lb aboard against a " + r.hullSelfMass.ToString("F0") + " lb hull = " +
                    r.ladenRatio.ToString("F2") + " laden -> cargo " + r.cargoPoints.ToString("F1") +
                    " pts. " + r.itemsCounted.ToString() + " item(s) counted; " +
                    r.itemsExcluded.ToString() + " DW ordnance item(s) weighing " +
                    r.ordnanceLbs.ToString("F0") + " lb EXCLUDED; the player excluded. [" +
                    r.deadweightHow + "]");
                // Only the heavier broadside enters weight of metal, so the log shows both sides
                // beside the maximum that was used.
                DWLog.Info("Pirate nerve:   weight of metal " + r.weightOfMetal.ToString() +
                    " = largest broadside " + Mathf.Max(r.metalStarboard, r.metalLarboard).ToString() +
                    " (stbd " + r.metalStarboard.ToString() + " / larb " + r.metalLarboard.ToString() +
                    ") + chasers " + r.metalChasers.ToString() +
                    " + swivels " + r.metalSwivels.ToString() +
                    "   [" + r.gunsStarboard.ToString() + " gun(s) stbd, " + r.gunsLarboard.ToString() +
                    " larb, " + r.gunsChaser.ToString() + " chaser, " + r.swivels.ToString() + " swivel]");
                DWLog.Info("Pirate nerve:   size: target " + r.targetLength.ToString("F1") +
                    " m vs her " + r.pirateLength.ToString("F1") + " m = " +
                    r.sizeRatio.ToString("F2") + " -> " + r.tier + " (" +
                    (r.sizePoints >= 0 ? "+" : "") + r.sizePoints.ToString() + " pts)   [target hull by " +
                    r.targetHullHow + "; her hull by " + r.pirateHullHow + "]");
                DWLog.Info("Pirate nerve:   fear " + r.fear.ToString("F0") + " = metal " +
                    r.weightOfMetal.ToString() + " + size " + r.sizePoints.ToString() +
                    ";  desire " + r.cargoPoints.ToString("F1"));
                DWLog.Info("Pirate nerve:   STARTING NERVE = 100 - " + r.fear.ToString("F0") +
                    " + " + r.cargoPoints.ToString("F1") + " = " + r.startingNerve.ToString("F1") +
                    " -> " + (r.wouldAttack ? "ATTACK" : "RUN") + " (attack at or above " +
                    AttackAtOrAbove.ToString("F0") + ").");
                // The remainder after the first broadside is logged even when the broadside check
                // was skipped, so read it together with breaksAtFirst.
                DWLog.Info("Pirate nerve:   his first broadside: shock " +
                    DWPirateNerve.ShockCost.ToString("F0") + " + every gun of his heavier side hitting " +
                    Mathf.Max(r.hitStarboard, r.hitLarboard).ToString("F0") + " = " +
                    r.firstBroadside.ToString("F0") + " -> it would leave her " +
                    (r.startingNerve - r.firstBroadside).ToString("F0") +
                    (r.breaksAtFirst ? " - AT OR BELOW HER STRIKING POINT, SO SHE DECLINES." : "."));
            }
            catch (Exception e)
            {
                // The exception type is included because a reflection or Unity failure often has a
                // terse message.
                DWLog.Warn("Pirate nerve: NERVE SCAN failed - " + e.GetType().Name + ": " + e.Message);
            }
            return r;
        }

        /// <summary>
        /// Every input to the nerve judgement, measured.
        ///
        /// laden      = deadweight of items aboard (ordnance excluded) / hull self mass
        ///            up to the half mark -> 0..16 cargo points, up to the full mark -> 16..30
        /// metal      = heavier broadside + chasers + swivels
        /// size       = target length / her length
        ///            <0.50 tiny -20   <0.80 small -10   <1.25 medium 0
        ///            <1.80 large +10  >=1.80 huge +20
        /// nerve      = 100 - (metal + size) + cargo
        /// </summary>
        internal static Result Scan(Transform pirateAny, Transform targetAny)
        {
            // A fresh Result starts every counter at zero, and WeightOfMetal depends on that
            // because it only adds.
            Result r = new Result();

            // Either root can be null; every helper below treats a null root as no boat and leaves
            // its values at zero.
            Transform root = DWGunSaves.BoatRootOf(targetAny);
            Transform pirateRoot = DWGunSaves.BoatRootOf(pirateAny);

            // The out arguments write straight into the result, so the log can explain a zero
            // deadweight through deadweightHow.
            r.deadweightLbs = Deadweight(root, out r.ordnanceLbs, out r.hullSelfMass,
                out r.itemsCounted, out r.itemsExcluded, out r.deadweightHow);
            // The guard against self mass of 1 or less avoids dividing by zero when BoatMass is
            // missing. Example: 800 of deadweight on a 4000 hull gives a ratio of 0.20, which
            // becomes 19.5 cargo points with the default marks.
            r.ladenRatio = r.hullSelfMass > 1f ? r.deadweightLbs / r.hullSelfMass : 0f;
            r.cargoPoints = CargoPoints(r.ladenRatio);

            WeightOfMetal(root, r);
            // Example: starboard 24, larboard 12, chasers 12 and swivels 2 give a weight of metal
            // of 24 + 12 + 2 = 38.
            r.weightOfMetal = Mathf.Max(r.metalStarboard, r.metalLarboard)
                + r.metalChasers + r.metalSwivels;

            float tLen, pLen;
            string tHow, pHow;
            VisibleHullLength(root, out tLen, out tHow);
            VisibleHullLength(pirateRoot, out pLen, out pHow);
            r.targetLength = tLen;
            r.pirateLength = pLen;
            r.targetHullHow = tHow;
            r.pirateHullHow = pHow;

            // The ratio falls back to 1, which is MEDIUM and 0 points with the default tiers, when
            // her length is 0.5 or less or the target length is 0. Example: 12 m against 20 m
            // gives 0.60, which is SMALL and -10.
            r.sizeRatio = (pLen > 0.5f && tLen > 0f) ? tLen / pLen : 1f;
            r.sizePoints = SizeTier(r.sizeRatio, out r.tier);

            r.fear = r.weightOfMetal + r.sizePoints;
            // Worked example: metal 38 and size -10 give a fear of 28; with 19.5 cargo the nerve
            // is 100 - 28 + 19.5 = 91.5.
            r.startingNerve = 100f - r.fear + r.cargoPoints;
            r.wouldAttack = r.startingNerve >= AttackAtOrAbove;

            // Her first broadside taken: the shock plus every gun of the heavier
            // side hitting. If that leaves her at or below her striking point,
            // she declines.
            r.firstBroadside = DWPirateNerve.ShockCost + Mathf.Max(r.hitStarboard, r.hitLarboard);
            // When the config entry is null, the first-broadside check is on.
            bool breaks = DWConfig.NerveCountsFirstBroadside == null
                || DWConfig.NerveCountsFirstBroadside.Value;
            // Only broadside guns add hit cost, so a target armed with nothing but chasers and
            // swivels never triggers the check. The test is inclusive: landing exactly on StrikeAt
            // counts as breaking.
            if (breaks && r.wouldAttack && Mathf.Max(r.hitStarboard, r.hitLarboard) > 0f
                && r.startingNerve - r.firstBroadside <= DWPirateNerve.StrikeAt)
            {
                r.breaksAtFirst = true;
                // Clearing wouldAttack makes a ship that breaks at the first broadside read as RUN
                // everywhere the result is used.
                r.wouldAttack = false;
            }
            return r;
        }

        /// <summary>
        /// Sums the Rigidbody mass of items aboard, keeping ordnance in a separate total. Every
        /// early exit returns 0 deadweight and leaves a reason in how.
        /// </summary>
        private static float Deadweight(Transform root, out float ordnanceLbs, out float selfMass,
            out int counted, out int excluded, out string how)
        {
            ordnanceLbs = 0f;
            selfMass = 0f;
            counted = 0;
            excluded = 0;
            how = "no boat";
            if (root == null) return 0f;

            // Inactive children are searched as well, so a disabled BoatMass is still found.
            BoatMass boatMass = root.GetComponentInChildren<BoatMass>(true);
            if (boatMass == null)
            {
                how = "no BoatMass on this hull";
                return 0f;
            }
            // The FieldInfo values are resolved once, when the type initialises, and are null if
            // BoatMass has no field of that name.
            if (ItemsOnBoatField == null || SelfMassField == null)
            {
                how = "BoatMass fields not found by reflection - game version changed?";
                return 0f;
            }

            object self = SelfMassField.GetValue(boatMass);
            // If selfMass does not hold a float, it stays 0, and the laden ratio in Scan then
            // becomes 0.
            if (self is float) selfMass = (float)self;

            float total = 0f;
            // The as-cast yields null both for a null field and for a value that cannot be
            // enumerated.
            IEnumerable items = ItemsOnBoatField.GetValue(boatMass) as IEnumerable;
            if (items == null)
            {
                how = "BoatMass.itemsOnBoat empty";
                return 0f;
            }
            foreach (object entry in items)
            {
                ItemRigidbody item = entry as ItemRigidbody;
                // Entries that are not ItemRigidbody, or that have no body, are skipped and
                // counted in neither tally.
                if (item == null) continue;
                Rigidbody body = item.GetBody();
                if (body == null) continue;
                float mass = body.mass;
                if (IsOrdnance(item))
                {
                    excluded++;
                    ordnanceLbs += mass;
                }
                else
                {
                    counted++;
                    total += mass;
                }
            }
            how = "BoatMass.itemsOnBoat";
            return total;
        }

        private static bool IsOrdnance(ItemRigidbody ir)
        {
            // An item counts as ordnance if a DWItem sits anywhere on it or its parents, or if its
            // ShipItem carries a DWItem, a deck gun or a swivel cannon.
            if (ir.GetComponentInParent<DWItem>() != null) return true;
            ShipItem shipItem = null;
            try
            {
                // An exception from GetShipItem is swallowed and handled as no ship item, which
                // makes the item plain cargo.
                shipItem = ir.GetShipItem();
            }
            catch
            {
            }
            if (shipItem == null) return false;
            if (shipItem.GetComponent<DWItem>() != null) return true;
            if (shipItem.GetComponentInChildren<DWDeckGun>(true) != null) return true;
            if (shipItem.GetComponentInChildren<DWCannon>(true) != null) return true;
            return false;
        }

        private static float CargoPoints(float ladenRatio)
        {
            float half = DWConfig.NerveLadenHalf != null ? DWConfig.NerveLadenHalf.Value : 0.15f;
            float full = DWConfig.NerveLadenFull != null ? DWConfig.NerveLadenFull.Value : 0.35f;
            // The full mark is forced above the half mark; otherwise the second interpolation
            // would divide by zero or by a negative span.
            if (full <= half) full = half + 0.01f;

            if (ladenRatio <= 0f) return 0f;
            // Example with the default half mark of 0.15: a ratio of 0.075 gives Lerp(0, 16, 0.5)
            // = 8.
            if (ladenRatio < half) return Mathf.Lerp(0f, CargoHalf, ladenRatio / half);
            // Example with the default marks of 0.15 and 0.35: a ratio of 0.25 gives Lerp(16, 30,
            // 0.5) = 23.
            if (ladenRatio < full) return Mathf.Lerp(CargoHalf, CargoFull, (ladenRatio - half) / (full - half));
            return CargoFull;
        }

        private static void WeightOfMetal(Transform root, Result r)
        {
            if (root == null) return;
            // The registry holds guns from every boat, so each gun is kept only when its boat root
            // matches the target root.
            foreach (DWDeckGun gun in DWDeckGun.All)
            {
                if (gun == null) continue;
                if (DWGunSaves.BoatRootOf(gun.transform) != root) continue;

                int threat = ThreatOf(gun.type);
                // Hit cost is tallied only for the two broadsides; chasers add threat but nothing
                // to the first-broadside damage.
                float hit = DWPirateNerve.HitCost(gun.type);
                switch (gun.side)
                {
                    case DWDeckGun.Side.Starboard:
                        r.gunsStarboard++;
                        r.metalStarboard += threat;
                        r.hitStarboard += hit;
                        break;
                    case DWDeckGun.Side.Larboard:
                        r.gunsLarboard++;
                        r.metalLarboard += threat;
                        r.hitLarboard += hit;
                        break;
                    // Any side other than Starboard or Larboard is counted as a chaser.
                    default:
                        r.gunsChaser++;
                        r.metalChasers += threat;
                        break;
                }
            }
            // Every active DWCannon in the scene is scanned on each call. Each one on this boat
            // counts as one swivel worth ThreatSwivel, whatever its kind.
            foreach (DWCannon swivel in UnityEngine.Object.FindObjectsOfType<DWCannon>())
            {
                if (swivel == null) continue;
                if (DWGunSaves.BoatRootOf(swivel.transform) != root) continue;
                r.swivels++;
                r.metalSwivels += ThreatSwivel;
            }
        }

        private static int ThreatOf(GunType type)
        {
            switch (type)
            {
                case GunType.Falcon: return ThreatFalcon;
                case GunType.Chaser: return ThreatLong;
                case GunType.Royal:  return ThreatGreat;
                default:             return ThreatSmasher;
            }
        }

        internal static bool VisibleHullLength(Transform root, out float length, out string how)
        {
            float lo, hi;
            bool found = VisibleHullSpan(root, out lo, out hi, out how);
            // On failure the length is 0, and Scan then falls back to a size ratio of 1.
            length = found ? hi - lo : 0f;
            return found;
        }

        /// <summary>
        /// The hull's extent along the bow direction, in the root's local space,
        /// from the cleanable hull meshes, else meshes named hull/deck, else every
        /// mesh that is not rigging.
        /// </summary>
        internal static bool VisibleHullSpan(Transform root, out float lo, out float hi, out string how)
        {
            // The outputs are zeroed first so that every false return leaves a zero span.
            lo = hi = 0f;
            how = "no boat";
            if (root == null) return false;

            string bowHow;
            Vector3 bow = DWRig.BowDirLocal(root, out bowHow);
            // A bow direction that is near zero falls back to local forward. It is normalised so
            // that the dot product below gives a distance along the length.
            if (bow.sqrMagnitude < 0.5f) bow = Vector3.forward;
            bow.Normalize();

            List<MeshFilter> meshes = new List<MeshFilter>();
            // First choice is meshes on CleanableObject components, including inactive ones, minus
            // anything IsForeign rejects.
            foreach (CleanableObject cleanable in root.GetComponentsInChildren<CleanableObject>(true))
            {
                if (cleanable == null) continue;
                MeshFilter mf = cleanable.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null && !IsForeign(mf.transform)) meshes.Add(mf);
            }
            if (meshes.Count > 0) how = "CleanableObject (" + meshes.Count.ToString() + ")";

            if (meshes.Count == 0)
            {
                // Second choice, used only if the first found nothing, is active meshes whose
                // names contain hull or deck.
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    string name = mf.gameObject.name.ToLowerInvariant();
                    if (!name.Contains("hull") && !name.Contains("deck")) continue;
                    if (IsForeign(mf.transform)) continue;
                    meshes.Add(mf);
                }
                if (meshes.Count > 0) how = "name hull/deck (" + meshes.Count.ToString() + ")";
            }

            if (meshes.Count == 0)
            {
                // Last resort is every active mesh that is neither foreign nor named like rigging.
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    if (IsForeign(mf.transform) || IsRigging(mf.gameObject.name)) continue;
                    meshes.Add(mf);
                }
                if (meshes.Count > 0) how = "all meshes less rigging (" + meshes.Count.ToString() + ")";
            }

            if (meshes.Count == 0)
            {
                how = "no hull mesh found";
                return false;
            }

            bool any = false;
            foreach (MeshFilter mf in meshes)
            {
                Renderer renderer = mf.GetComponent<Renderer>();
                // Meshes without a Renderer, or with a disabled one, add nothing, so a non-empty
                // list can still produce no span.
                if (renderer == null || !renderer.enabled) continue;
                Bounds bounds = mf.sharedMesh.bounds;
                Vector3 center = bounds.center;
                Vector3 ext = bounds.extents;
                // The three low bits of corner choose the sign on x, y and z, giving all 8 box
                // corners; corner 5 (binary 101) is +x, -y, +z.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = center + new Vector3(
                        (corner & 1) == 0 ? -ext.x : ext.x,
                        (corner & 2) == 0 ? -ext.y : ext.y,
                        (corner & 4) == 0 ? -ext.z : ext.z);
                    // Each corner is carried through the mesh's world transform back into root
                    // space, so rotated or scaled child meshes measure on the same axes.
                    Vector3 inRoot = root.InverseTransformPoint(mf.transform.TransformPoint(local));
                    float along = Vector3.Dot(inRoot, bow);
                    // The first corner seeds both ends; later corners only widen the span.
                    if (!any)
                    {
                        lo = hi = along;
                        any = true;
                    }
                    else
                    {
                        if (along < lo) lo = along;
                        if (along > hi) hi = along;
                    }
                }
            }
            if (!any)
            {
                // Keeps the reason for which meshes were chosen and adds that none of them
                // rendered.
                how = how + " - none enabled";
                return false;
            }
            return true;
        }

        private static bool IsForeign(Transform t)
        {
            // Loose items, guns, cannons, NPC guns, dw_-prefixed objects and the damage overlay
            // are excluded from the hull measurement.
            if (t.GetComponentInParent<ShipItem>() != null) return true;
            if (t.GetComponentInParent<DWItem>() != null) return true;
            if (t.GetComponentInParent<DWDeckGun>() != null) return true;
            if (t.GetComponentInParent<DWCannon>() != null) return true;
            if (t.GetComponentInParent<DWNpcGun>() != null) return true;
            string name = t.name.ToLowerInvariant();
            if (name.StartsWith("dw_")) return true;
            if (name.Contains("hull_damage_overlay")) return true;
            return false;
        }

        internal static bool IsRiggingPart(Transform part, Transform boatRoot)
        {
            return part != null && IsRigging(part.name);
        }

        internal static bool IsRigging(string name)
        {
            // Matching is by case-insensitive substring, so a name such as Mainsail_01 matches on
            // sail.
            string n = name.ToLowerInvariant();
            return n.Contains("sail") || n.Contains("mast") || n.Contains("yard") || n.Contains("boom")
                || n.Contains("gaff") || n.Contains("rope") || n.Contains("rigging") || n.Contains("flag")
                || n.Contains("pennant") || n.Contains("shroud") || n.Contains("stay") || n.Contains("ratline")
                || n.Contains("bowsprit") || n.Contains("halyard") || n.Contains("sheet_") || n.Contains("spar")
                || n.Contains("vang") || n.Contains("climb");
        }

        private static int SizeTier(float ratio, out string tier)
        {
            float tinyBelow = DWConfig.NerveTierTinyBelow != null ? DWConfig.NerveTierTinyBelow.Value : 0.50f;
            float smallBelow = DWConfig.NerveTierSmallBelow != null ? DWConfig.NerveTierSmallBelow.Value : 0.80f;
            float mediumBelow = DWConfig.NerveTierMediumBelow != null ? DWConfig.NerveTierMediumBelow.Value : 1.25f;
            float largeBelow = DWConfig.NerveTierLargeBelow != null ? DWConfig.NerveTierLargeBelow.Value : 1.80f;

            // Each upper bound is exclusive: a ratio of exactly 0.80 falls into MEDIUM with the
            // defaults.
            if (ratio < tinyBelow)   { tier = "TINY";   return SizeTiny; }
            if (ratio < smallBelow)  { tier = "SMALL";  return SizeSmall; }
            if (ratio < mediumBelow) { tier = "MEDIUM"; return SizeMedium; }
            if (ratio < largeBelow)  { tier = "LARGE";  return SizeLarge; }
            tier = "HUGE";
            return SizeHuge;
        }

        /// <summary>
        /// Both fields are looked up as instance fields, public or not, once for the whole type.
        /// </summary>
        private static readonly FieldInfo ItemsOnBoatField =
            typeof(BoatMass).GetField("itemsOnBoat", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo SelfMassField =
            typeof(BoatMass).GetField("selfMass", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// The measured inputs to a nerve decision and every number of the
        /// comparison drawn from them.
        /// </summary>
        internal sealed class Result
        {
            /// <summary>
            /// Mass fields keep whatever units Rigidbody.mass uses; the log labels them as pounds.
            /// </summary>
            public float deadweightLbs, ordnanceLbs, hullSelfMass, ladenRatio, cargoPoints;
            public int itemsCounted, itemsExcluded;
            public int metalStarboard, metalLarboard, metalChasers, metalSwivels, weightOfMetal;
            public int gunsStarboard, gunsLarboard, gunsChaser, swivels;
            public float targetLength, pirateLength, sizeRatio;
            public int sizePoints;
            public float fear, startingNerve;
            public bool wouldAttack;
            public float hitStarboard, hitLarboard, firstBroadside;
            public bool breaksAtFirst;
            /// <summary>
            /// Stays "?" only until SizeTier assigns a tier, which every Scan does.
            /// </summary>
            public string tier = "?";
            public string deadweightHow = "", targetHullHow = "", pirateHullHow = "";
        }
    }
}
