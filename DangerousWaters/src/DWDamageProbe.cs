/*
 * Logs the player boat's damage state for debugging, at each hit and on a 10 s beat while any
 * pirate is alive; the shown code only reads BoatDamage. Hit and Tick both find the boat root and
 * its BoatDamage through HisRoot and sample the sea through the one shared OceanSampler. Hit
 * counts strikes in _hits, and Tick clears that count and the beat timer whenever no pirate is
 * alive, so each fight starts again from hit 1.
 */
using System;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Debug probe for the damage question - READ ONLY, never writes BoatDamage. At each hit and on a
    /// 10 s beat while a pirate is alive, the log carries the player boat's BoatDamage state and where
    /// the strike sits against the sea surface at his root (positions in his local frame: +x starboard,
    /// +y up, +z bow).
    /// </summary>
    internal static class DWDamageProbe
    {
        /// <summary>
        /// Time at which Tick may log next; 0 lets the next Tick with a live pirate log at once.
        /// </summary>
        private static float _nextBeat;
        /// <summary>
        /// Hits probed since the last moment with no pirate alive.
        /// </summary>
        private static int _hits;

        private static bool On
        {
            get { return DWConfig.DamageProbe == null || DWConfig.DamageProbe.Value; }
        }

        /// <summary>
        /// The root falls back to the boat itself; BoatDamage is searched on the root, then its
        /// children, then the boat's parents, so dmg can still be null with a root returned.
        /// </summary>
        private static Transform HisRoot(out BoatDamage dmg)
        {
            dmg = null;
            try
            {
                Transform boat = GameState.currentBoat;
                if (boat == null) return null;
                Transform root = DWGunSaves.BoatRootOf(boat);
                if (root == null) root = boat;
                dmg = root.GetComponent<BoatDamage>();
                if (dmg == null) dmg = root.GetComponentInChildren<BoatDamage>();
                if (dmg == null) dmg = boat.GetComponentInParent<BoatDamage>();
                return root;
            }
            catch { return null; }
        }

        /// <summary>
        /// Damage and bilge are fractions scaled by 100 for the log, e.g. hullDamage 0.125 prints
        /// as 12.50%.
        /// </summary>
        private static string Numbers(BoatDamage d)
        {
            if (d == null) return "NO BoatDamage on his boat";
            return "hull damage " + (d.hullDamage * 100f).ToString("0.00") + "%, bilge " + (d.waterLevel * 100f).ToString("0.00")
                + "%, capacity " + d.waterUnitsCapacity.ToString("0") + " units, intake " + d.waterIntakeRate.ToString("0.0000")
                + ", drain " + d.waterDrainRate.ToString("0.0000") + ", oakum " + d.oakum.ToString("0.0")
                + ", chunk " + d.waterIntakeChunk.ToString("0.00") + (d.sunk ? ", SUNK" : "");
        }

        public static void Hit(Vector3 point, Collider col, float shotKg, float rangeFromMuzzle)
        {
            if (!On) return;
            try
            {
                BoatDamage dmg;
                Transform root = HisRoot(out dmg);
                _hits++;
                float sh;
                // Height over the sea measured at the strike point itself, e.g. a hit at y 1.20
                // over a sea at 0.50 reads +0.70.
                string sea = _ocean.TryGetHeight(point, out sh)
                    ? (point.y - sh).ToString("+0.00;-0.00") + " m over the sea surface there" : "sea height unknown";
                string frame = "no root"; string seaAt = "";
                if (root != null)
                {
                    Vector3 local = root.InverseTransformPoint(point);
                    frame = "in his frame x " + local.x.ToString("+0.00;-0.00") + " (beam, + starboard), y " + local.y.ToString("+0.00;-0.00")
                        + " (height), z " + local.z.ToString("+0.00;-0.00") + " (keel, + forward)";
                    float roh;
                    if (_ocean.TryGetHeight(root.position, out roh))
                    {
                        // The sea point straight under the root is moved into the root's frame, so
                        // heel, pitch and scale apply to the waterline the same way as to the
                        // strike; with local y +0.30 and waterline -0.20 the strike is +0.50
                        // ABOVE.
                        float waterlineLocal = root.InverseTransformPoint(new Vector3(root.position.x, roh, root.position.z)).y;
                        seaAt = "; waterline at his root is local y " + waterlineLocal.ToString("+0.00;-0.00") + ", so the strike is "
                            + (local.y - waterlineLocal).ToString("+0.00;-0.00") + " m " + (local.y >= waterlineLocal ? "ABOVE" : "BELOW") + " the waterline";
                    }
                }
                DWLog.Info("DAMAGE PROBE hit " + _hits + ": " + shotKg.ToString("0.0") + " kg ball at " + rangeFromMuzzle.ToString("0")
                    + " m struck '" + (col != null ? col.gameObject.name : "?") + "' L" + (col != null ? col.gameObject.layer.ToString() : "?")
                    + " - " + sea + "; " + frame + seaAt + ". Before/at the hit: " + Numbers(dmg) + ".");
            }
            catch (Exception e) { DWLog.Warn("DamageProbe.Hit: " + e.Message); }
        }

        public static void Tick()
        {
            if (!On) return;
            try
            {
                // With no pirate alive the beat and count reset, so the next pirate gets an
                // immediate log line and hits numbered from 1.
                if (DWSaveGuard.LivePirates.Count == 0) { _nextBeat = 0f; _hits = 0; return; }
                if (Time.time < _nextBeat) return;
                _nextBeat = Time.time + 10f;
                BoatDamage dmg;
                Transform root = HisRoot(out dmg);
                string lean = "";
                if (root != null)
                {
                    float roh;
                    if (_ocean.TryGetHeight(root.position, out roh))
                        lean = "; root y " + root.position.y.ToString("0.00") + ", sea at root " + roh.ToString("0.00")
                            + " -> waterline local y " + root.InverseTransformPoint(new Vector3(root.position.x, roh, root.position.z)).y.ToString("+0.00;-0.00");
                    Vector3 e = root.eulerAngles;
                    // eulerAngles run 0 to 360; values over 180 are shifted to negatives, so 350
                    // reads as -10 deg.
                    float heel = e.z > 180f ? e.z - 360f : e.z;
                    float pitch = e.x > 180f ? e.x - 360f : e.x;
                    lean += "; heel " + heel.ToString("0.0") + " deg, pitch " + pitch.ToString("0.0") + " deg";
                }
                string mine = "";
                try
                {
                    // Only the first live pirate is reported; this inner try keeps the player's
                    // numbers in the line if reading hers throws.
                    Transform p = DWSaveGuard.LivePirates[0];
                    BoatDamage md = p != null ? p.GetComponent<BoatDamage>() : null;
                    mine = md != null ? "; HER hull damage " + (md.hullDamage * 100f).ToString("0.0") + "%, bilge " + (md.waterLevel * 100f).ToString("0.0") + "%" : "; she has no BoatDamage";
                }
                catch { }
                DWLog.Info("DAMAGE PROBE: " + Numbers(dmg) + lean + mine + " (hits so far " + _hits + ").");
            }
            catch (Exception e) { DWLog.Warn("DamageProbe.Tick: " + e.Message); }
        }
        /// <summary>
        /// One sampler serves both Hit and Tick.
        /// </summary>
        private static readonly OceanSampler _ocean = new OceanSampler();
    }
}
