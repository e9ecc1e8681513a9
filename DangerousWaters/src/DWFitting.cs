using System;
using UnityEngine;

namespace DangerousWaters
{
    // The fit of a boat - her mass, centre of mass, inertia, keel and colliders - written down
    // before and after something is fitted to her or spawned beside her, so the log shows whether
    // it changed how she sits. Reads only.
    internal static class DWFitting
    {
        /// <summary>
        /// A trim report, written only while the diagnostic instruments are on.
        /// </summary>
        internal static void Report(Transform boat, string label)
        {
            if (DWConfig.Diagnostics == null || !DWConfig.Diagnostics.Value) return;
            ReportAlways(boat, label);
        }

        internal static void ReportAlways(Transform boat, string label)
        {
            try
            {
                Transform root = DWGunSaves.BoatRootOf(boat);
                if (root == null) return;
                Rigidbody rb = root.GetComponent<Rigidbody>();
                BoatKeel keel = root.GetComponent<BoatKeel>();
                int colliders = 0, solid = 0;
                foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null) continue;
                    colliders++;
                    if (!c.isTrigger) solid++;
                }
                DWLog.Info("FITTING [" + label + "] '" + root.name + "': "
                    + (rb != null
                        ? "mass " + rb.mass.ToString("F0") + ", CoM " + rb.centerOfMass.ToString("F3")
                          + ", inertia " + rb.inertiaTensor.ToString("F0") + ", kinematic " + rb.isKinematic
                        : "no rigidbody")
                    + ", colliders " + colliders + " (" + solid + " solid)"
                    + ", keel CoM " + (keel != null ? keel.centerOfMass.ToString("F3") : "?") + ".");
            }
            catch (Exception e) { DWLog.Warn("Fitting report [" + label + "]: " + e.Message); }
        }
    }
}
