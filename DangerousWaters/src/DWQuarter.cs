using System;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// DWQuarter - the offer of quarter. When his boat is beaten, she hails once ("Heave to and avast firing to yield!")
    /// and the offer stands until he refuses it by firing; a refusal stands until the next Reset. A hail fires when his
    /// bilge reaches the configured line, and each further configured step above it becomes a fresh hail. His visible
    /// hull integrity also hails once, when it falls to its configured floor, whatever the bilge. Disable: QuarterOn=false.
    /// </summary>
    internal static class DWQuarter
    {
        /// <summary>
        /// The same text is shown to the player on every hail, so log lines and notices can refer
        /// to it by this name.
        /// </summary>
        public const string Hail = "Heave to and avast firing to yield!";

        /// <summary>
        /// Offered stays true after a refusal; a hail is live only while Offered is true and
        /// Refused is false.
        /// </summary>
        public static bool Offered   { get; private set; }    // a hail is out, not yet refused
        public static bool Refused   { get; private set; }    // declined by firing
        /// <summary>
        /// Counts every hail since the last Reset, whether bilge or hull raised it.
        /// </summary>
        public static int  Hails     { get; private set; }    // hails offered this life

        private static int   _shotsAtOffer;
        private static float _nextCheck;
        /// <summary>
        /// The first bilge line is seeded from config once per life, so a changed QuarterBilge
        /// takes effect only after Reset.
        /// </summary>
        private static float _nextLine = -1f;                  // -1 = read the config on first use
        private static float _nextWarn;
        private static bool  _hullHailed;                      // the hull-integrity hail has fired this life

        public static void Reset()
        {
            Offered = false; Refused = false; Hails = 0;
            _shotsAtOffer = 0; _nextCheck = 0f; _nextLine = -1f; _hullHailed = false;
        }

        /// <summary>
        /// A missing config entry counts as on.
        /// </summary>
        private static bool On { get { return DWConfig.QuarterOn == null || DWConfig.QuarterOn.Value; } }

        public static void Tick(Transform target)
        {
            // Switching off clears the offer but keeps Hails and the next line, so switching back
            // on does not replay hails already made.
            if (!On) { Offered = false; Refused = false; return; }
            if (target == null) return;
            try
            {
                // Refusal is simply him firing while the hail is out: no waiting timer, because a waiting timer is the
                // loophole - wait it out, then fire with no consequence.
                if (Offered && !Refused && DWPirateBattery.PlayerShots > _shotsAtOffer)
                {
                    Refused = true;
                    DWLog.Info("QUARTER: refused (hail " + Hails + ") - he fired after the hail; she fights to sink him.");
                    DWNotify.Show("Quarter refused - she fights to sink you.", 5f, true, 2);
                    DWPirateBattery.HoldFire("he refused quarter");
                    return;
                }
                if (Time.time < _nextCheck) return;
                _nextCheck = Time.time + 0.5f;

                // The boat root of any deck object of hers.
                var b = DWGunSaves.BoatRootOf(target);
                if (b == null) b = target;
                var dmg = b.GetComponent<BoatDamage>();
                if (dmg == null) dmg = b.GetComponentInChildren<BoatDamage>();
                // A hold with no capacity has no meaningful bilge percentage, so that boat is
                // ignored.
                if (dmg == null || dmg.waterUnitsCapacity <= 0f) return;
                // Worked example: waterLevel 0.42 gives 42%, and hullDamage 0.65 gives a hull
                // integrity of 35%.
                float bilge = dmg.waterLevel * 100f;                 // % of hold capacity
                float hullPct = (1f - dmg.hullDamage) * 100f;        // his visible integrity %, as the crew read it
                float line = DWConfig.QuarterBilge != null ? DWConfig.QuarterBilge.Value : 40f;
                float step = DWConfig.QuarterStep != null ? DWConfig.QuarterStep.Value : 20f;
                float hullLine = DWConfig.QuarterHull != null ? DWConfig.QuarterHull.Value : 40f;
                if (_nextLine < 0f) _nextLine = line;

                bool hailOut = Offered && !Refused;
                string cause = null;
                // The line still advances while a hail is out, so a crossing made during a
                // standing hail is spent without raising a second one.
                if (bilge >= _nextLine)
                {
                    if (!hailOut) cause = "bilge " + bilge.ToString("0") + "% at or above the " + _nextLine.ToString("0") + "% line";
                    if (step > 0f) { do { _nextLine += step; } while (bilge >= _nextLine && _nextLine < 100f); }
                    else _nextLine = float.PositiveInfinity;              // step 0: one hail per life
                    if (_nextLine >= 100f) _nextLine = float.PositiveInfinity;
                }
                else if (!_hullHailed && hullPct <= hullLine)
                {
                    // His visible hull-integrity number has fallen to its floor: hail once, whatever the bilge says.
                    _hullHailed = true;
                    if (!hailOut) cause = "hull integrity " + hullPct.ToString("0") + "% at or below " + hullLine.ToString("0") + "%";
                }
                if (cause == null || Refused) return;

                Hails++;
                Offered = true;
                // This is the refusal baseline: only shots counted after this point decline the
                // hail.
                _shotsAtOffer = DWPirateBattery.PlayerShots;
                DWLog.Info("QUARTER: hail " + Hails + " - " + cause
                    + " (bilge " + bilge.ToString("0.0") + "%, hull integrity " + hullPct.ToString("0.0") + "%). Her guns fall silent; she closes to board. His shots so far: " + _shotsAtOffer + "."
                    + (float.IsInfinity(_nextLine) ? "" : " Next line: bilge " + _nextLine.ToString("0") + "%."));
                DWNotify.Show(Hail, 6f, true, 2);
            }
            catch (Exception e) { if (Time.time >= _nextWarn) { _nextWarn = Time.time + 10f; DWLog.Warn("Quarter: " + e.Message); } }
        }
    }
}
