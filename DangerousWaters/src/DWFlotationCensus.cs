/*
 * READINGS TAKEN AT SPAWN ARE HANDED IN THROUGH INIT, AND THE COMPONENT WAITS ON FIXED UPDATES
 * UNTIL ITS DUE TIME, THEN RUNS REPORT ONCE AND DESTROYS ITSELF WHETHER OR NOT THE REPORT THREW.
 * REPORT READS HER RIGIDBODY DIRECTLY AND HER PROBES COMPONENT BY REFLECTION THROUGH F AND V,
 * WHICH USE THE PROBES TYPE GIVEN TO INIT, SO ONE TYPE SERVES BOTH BOATS. THE PLAYER'S BOAT IS
 * FOUND BY LOOKING FOR A COMPONENT OF THAT SAME TYPE UNDER THE CURRENT BOAT'S ROOT.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    // A ONE-OFF REPORT ON HOW A SPAWNED BOAT FLOATS.
    //
    // TWO SECONDS AFTER INIT IT LOGS HER CENTRE OF MASS BEFORE AND AFTER, THE HEIGHT HER BUOYANCY GRID IS PLACED AT
    // AGAINST THE HEIGHT HER WEIGHT ACTS AT, HER RIGIDBODY AND PROBE SETTINGS, HER HULL BOX, AND THE SAME READINGS FOR
    // THE PLAYER'S BOAT IF THERE IS ONE. THEN IT REMOVES ITSELF.
    //
    // ALL READ-ONLY. NOTHING IS MOVED.
    internal class DWFlotationCensus : MonoBehaviour
    {
        /// <summary>
        /// ALL SET ONCE BY INIT. UNTIL THEN _rb IS NULL, SO FIXEDUPDATE DOES NOTHING.
        /// </summary>
        private Rigidbody _rb;
        private Component _probes;
        private Type _probesType;
        private Vector3 _comBefore;
        private Vector3 _hullCentre;
        private Vector3 _hullSize;
        private float _due;
        private bool _done;

        internal void Init(Rigidbody rb, Component probes, Type probesType,
                           Vector3 comBefore, Vector3 hullCentre, Vector3 hullSize)
        {
            _rb = rb; _probes = probes; _probesType = probesType;
            _comBefore = comBefore; _hullCentre = hullCentre; _hullSize = hullSize;
            // DUE TIME IS MEASURED FROM THE INIT CALL, NOT FROM WHEN THE COMPONENT WAS ADDED.
            _due = Time.time + 2f;
        }

        private void FixedUpdate()
        {
            if (_done || _rb == null || Time.time < _due) return;
            // SET BEFORE REPORT, SO A REPORT THAT THROWS IS NOT TRIED AGAIN ON THE NEXT STEP.
            _done = true;
            try { Report(); }
            catch (Exception e) { DWLog.Warn("Flotation census: " + e.Message); }
            // DESTROYS ONLY THIS COMPONENT, NOT THE BOAT IT SITS ON.
            UnityEngine.Object.Destroy(this);
        }

        private void Report()
        {
            DWLog.Info("=== FLOTATION CENSUS =======================================");

            Vector3 comAfter = _rb.centerOfMass;
            // E.G. BEFORE (0, 0.5, 0) AND AFTER (0, 0.3, 0.4) GIVE MOVED 0.447 AND VERT 0.2, WHICH
            // IS OVER 0.05 AND TAKES THE WARNING BRANCH.
            float moved = (comAfter - _comBefore).magnitude;
            float vert = Mathf.Abs(comAfter.y - _comBefore.y);
            DWLog.Info("CENSUS 1/5  HER CENTRE OF MASS - before Crest's Start " + _comBefore.ToString("F3")
                     + ", two seconds after " + comAfter.ToString("F3") + " (moved " + moved.ToString("F3")
                     + "m in all, " + vert.ToString("F3") + "m of it VERTICAL - and only Crest can move her vertically). "
                     + (vert > 0.05f
                        ? "*** CREST OVERWROTE OUR TRIM. Every trim knob set before Start is being thrown away, and the "
                          + "'trim applied' line above is reporting a number this ship never floated on. ***"
                        : "Her height survived Start - the clobber theory is DEAD, and the trim knobs mean what they say."));

            // IF THE FIELD IS MISSING OR NOT A VECTOR3, V GIVES ZERO, SO THE GAP BELOW BECOMES THE
            // WHOLE RIGIDBODY CoM HEIGHT.
            Vector3 gridCoM = V("_centerOfMass", _probes);
            DWLog.Info("CENSUS 2/5  HER GRID vs HER GRAVITY - the probes place the buoyancy grid using _centerOfMass.y = "
                     + gridCoM.y.ToString("F3") + ", while her weight acts at y = " + comAfter.y.ToString("F3")
                     + " (gap " + Mathf.Abs(gridCoM.y - comAfter.y).ToString("F3") + "m). "
                     + (Mathf.Abs(gridCoM.y - comAfter.y) > 0.15f
                        ? "*** They disagree. Buoyancy is being applied about a different height than her weight, "
                          + "which is a pitching couple she should not have. ***"
                        : "They agree, as they do on an untouched game hull."));

            DWLog.Info("CENSUS 3/5  HER FLOTATION - " + Settings(_probes, _rb));
            DWLog.Info("CENSUS 4/5  HER HULL - local centre " + _hullCentre.ToString("F2") + ", size "
                     + _hullSize.ToString("F1") + "m.  " + Grid(_probes));

            // WHAT THE UNMODIFIED GAME SHIP IS TUNED TO - SAME READING, HIS HULL, IF HE IS IN THE WORLD.
            Component his = PlayersProbes();
            if (his == null) DWLog.Info("CENSUS 5/5  No live player boat found to compare against.");
            else
            {
                // THE RIGIDBODY IS LOOKED FOR ON THE PROBES' OWN OBJECT ONLY. IF IT IS NOT THERE,
                // SETTINGS PRINTS '?' FOR EVERY RIGIDBODY VALUE AND THE GRID-VS-GRAVITY LINE IS
                // SKIPPED.
                Rigidbody hisRb = his.GetComponent<Rigidbody>();
                Vector3 hisGridCoM = V("_centerOfMass", his);
                // BOAT CAN RETURN NULL, WHICH PRINTS AS AN EMPTY NAME BETWEEN THE QUOTES.
                DWLog.Info("CENSUS 5/5  HIS '" + Boat(his.transform) + "' - " + Settings(his, hisRb) + "  " + Grid(his));
                if (hisRb != null)
                    DWLog.Info("CENSUS 5/5  HIS grid vs gravity - probes _centerOfMass.y " + hisGridCoM.y.ToString("F3")
                             + " vs rigidbody CoM.y " + hisRb.centerOfMass.y.ToString("F3") + " (gap "
                             + Mathf.Abs(hisGridCoM.y - hisRb.centerOfMass.y).ToString("F3")
                             + "m). THIS is the ship Dale says rides correctly - hers should match this RELATIONSHIP, not these numbers.");
            }
            DWLog.Info("=== END CENSUS =============================================");
        }

        /// <summary>
        /// A MISSING FLOAT FIELD PRINTS AS NaN AND A MISSING VECTOR AS ZEROS, SO ONE ABSENT FIELD
        /// DOES NOT STOP THE REST OF THE LINE.
        /// </summary>
        private string Settings(Component p, Rigidbody rb)
        {
            return "mass " + (rb != null ? rb.mass.ToString("F0") : "?")
                 + ", CoM " + (rb != null ? rb.centerOfMass.ToString("F3") : "?")
                 + ", inertia " + (rb != null ? rb.inertiaTensor.ToString("F0") : "?")
                 + ", drag " + (rb != null ? rb.drag.ToString("F3") : "?") + "/" + (rb != null ? rb.angularDrag.ToString("F2") : "?")
                 + " | probes: customScale " + V("customScale", p).ToString("F3")
                 + ", minSpatialLength " + F("_minSpatialLength", p).ToString("F1")
                 + ", forceHeightOffset " + F("_forceHeightOffset", p).ToString("F2") + " (this is the DRAG lever arm, not a ride height)"
                 + ", forceMultiplier " + F("_forceMultiplier", p).ToString("F2")
                 + ", turningHeel " + F("_turningHeel", p).ToString("F2")
                 + ", dragUp/Right/Fwd " + F("_dragInWaterUp", p).ToString("F2") + "/" + F("_dragInWaterRight", p).ToString("F2") + "/" + F("_dragInWaterForward", p).ToString("F2")
                 + ", addedHullDrag " + F("addedHullDrag", p).ToString("F2");
        }

        private string Grid(Component p) { return DWBundle.GridSpread(p, _probesType); }

        // THE SAME PROBES TYPE ON THE PLAYER'S BOAT, AS LONG AS IT IS NOT THIS ONE.
        private Component PlayersProbes()
        {
            try
            {
                Transform hull = GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
                if (hull == null) return null;
                // THE TRUE ARGUMENT INCLUDES INACTIVE CHILDREN IN THE SEARCH.
                Component c = hull.GetComponentInChildren(_probesType, true);
                // A MATCH ON THIS COMPONENT'S OWN OBJECT OR BELOW IT IS REFUSED, SO HER PROBES ARE
                // NEVER COMPARED WITH THEMSELVES.
                if (c != null && c.transform != transform && !c.transform.IsChildOf(transform)) return c;
            }
            catch { }
            return null;
        }

        private static string Boat(Transform t)
        {
            // WALKS UP FROM THE PROBES' OBJECT AND RETURNS THE NEAREST ANCESTOR, OR ITSELF, WHOSE
            // NAME STARTS WITH 'BOAT' IN ANY CASE.
            for (Transform x = t; x != null; x = x.parent)
                if (x.name.StartsWith("BOAT", StringComparison.OrdinalIgnoreCase)) return x.name;
            return null;
        }

        /// <summary>
        /// NaN STANDS FOR ANY FAILURE, WHETHER THE FIELD IS MISSING, HAS ANOTHER TYPE, OR THE READ
        /// THROWS. IT PRINTS AS 'NaN' RATHER THAN PASSING FOR A REAL ZERO.
        /// </summary>
        private float F(string name, Component p)
        {
            try
            {
                FieldInfo fi = _probesType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // THE FIELD TYPE IS CHECKED FIRST, SO THE UNBOXING CAST BELOW CANNOT FAIL ON A
                // FIELD OF ANOTHER TYPE.
                if (fi == null || fi.FieldType != typeof(float)) return float.NaN;
                return (float)fi.GetValue(p);
            }
            catch { return float.NaN; }
        }

        private Vector3 V(string name, Component p)
        {
            try
            {
                FieldInfo fi = _probesType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (fi == null || fi.FieldType != typeof(Vector3)) return Vector3.zero;
                return (Vector3)fi.GetValue(p);
            }
            catch { return Vector3.zero; }
        }
    }
}
