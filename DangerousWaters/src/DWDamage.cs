using System;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// A ball that strikes the player's boat is scored against the sea under the strike: at or below
    /// the waterline it writes bilge and hull damage, above it (planking) only a share of the hull
    /// damage, and in the rigging nothing. Raking shots along her keel are scored higher.
    /// </summary>
    internal static class DWDamage
    {
        /// <summary>
        /// A missing config entry leaves damage scoring on.
        /// </summary>
        private static bool On
        {
            get { return DWConfig.DamageOn == null || DWConfig.DamageOn.Value; }
        }

        /// <summary>
        /// One flag serves both the missing-BoatDamage warning and the zero-capacity warning, so
        /// whichever fires first silences the other for the session.
        /// </summary>
        private static bool _noDamageLogged;

        // A strike at or below WaterlineTop writes bilge; above it only the hull is hurt,
        // and above RiggingLine (or on a rigging part) nothing is written.

        //   rigging   anywhere above this line - no water, no hull damage
        private const float RiggingLine = 3.5f;

        /// <summary>A hit at or below this height over the sea counts as under the water and writes bilge.</summary>
        private static float WaterlineTop
        {
            // A missing config entry falls back to 0.5 m; this and the tunables below are read
            // afresh on every hit.
            get { return DWConfig.DamageWaterlineTop == null ? 0.5f : DWConfig.DamageWaterlineTop.Value; }
        }
        /// <summary>Bilge written per kg of ball, in percent.</summary>
        private static float BilgePerKg
        {
            // Percent per kg, turned into a 0..1 fraction by the 0.01 in Hit: a 6 kg ball writes 6
            // * 2.3 * 0.01 = 0.138, which is 13.8% bilge.
            get { return DWConfig.DamageBilgePerKg == null ? 2.3f : DWConfig.DamageBilgePerKg.Value; }
        }
        private static float HullPerKg
        {
            // Percent per kg like BilgePerKg: a 6 kg ball writes 7.2% hull damage.
            get { return DWConfig.DamageHullPerKg == null ? 1.2f : DWConfig.DamageHullPerKg.Value; }
        }
        private static float PlankingShare
        {
            // Factor on hull damage for hits above WaterlineTop: the 6 kg ball's 7.2% becomes
            // 4.32%.
            get { return DWConfig.DamagePlankingShare == null ? 0.6f : DWConfig.DamagePlankingShare.Value; }
        }
        private static float RakeMult
        {
            // Applied to both bilge and hull: a raking 6 kg ball under water writes 20.7% bilge
            // and 10.8% hull.
            get { return DWConfig.DamageRake == null ? 1.5f : DWConfig.DamageRake.Value; }
        }

        // The sea she floats on.
        private static readonly OceanSampler _sea = new OceanSampler();
        /// <summary>
        /// Last answered sample from Tick, valid only while _haveSea is set and _seaRoot matches
        /// the asking root.
        /// </summary>
        private static float _seaHeight;
        private static bool _haveSea;
        private static float _seaAt = -999f;
        private static Transform _seaRoot;
        private static bool _noSeaSaid;

        /// <summary>
        /// The sea height last sampled by Tick for this boat root, if it is no older than 15 s.
        /// </summary>
        internal static bool TrySeaAtPlayer(Transform root, out float sea)
        {
            sea = 0f;
            // A sample taken for another root is never handed out, so moving to a new boat needs a
            // fresh Tick.
            if (!_haveSea || root == null || _seaRoot != root) return false;
            if (Time.time - _seaAt > 15f) return false;  // stale local-sea sample
            sea = _seaHeight;
            return true;
        }

        /// <summary>
        /// Below zero means no Tick has reached the sea query yet; once set it is never reset.
        /// </summary>
        private static float _firstAsk = -1f;

        internal static void Tick()
        {
            if (!On) return;
            try
            {
                Transform boat = GameState.currentBoat;
                if (boat == null) return;
                Transform root = DWGunSaves.BoatRootOf(boat);
                if (root == null) root = boat;
                // Neither Tick nor Hit scores or samples while the current root is in LivePirates.
                if (DWSaveGuard.LivePirates.Contains(root)) return;
                // The sea is queried under the main camera when there is one, otherwise under the
                // root.
                Vector3 p = Camera.main != null ? Camera.main.transform.position : root.position;
                if (_firstAsk < 0f) _firstAsk = Time.time;
                float h;
                if (!_sea.TryGetHeight(p, out h))
                {
                    // Once, after the first 15 s unanswered, say which point was asked and
                    // the boat root it was derived from.
                    if (!_unansweredSaid && Time.time - _firstAsk > 15f)
                    {
                        _unansweredSaid = true;
                        DWLog.Warn("Damage: the sea has not answered a query in 15 s (asked at " + p.ToString("F0")
                            + ", root '" + root.name + "' at " + root.position.ToString("F0") + ") - hits and her aim fall back to the boat origin.");
                    }
                    return;
                }
                if (_seaRoot != root || !_haveSea)
                    DWLog.Info("Damage: the sea at '" + root.name + "' is at y " + h.ToString("0.00")
                        + "; her boat origin is " + (root.position.y - h).ToString("+0.00;-0.00") + " m over it. "
                        + "Hits are scored against the sea, not the origin.");  // once per ship / re-bind
                // These four fields are what TrySeaAtPlayer and the fallback in Hit read.
                _seaRoot = root;
                _seaHeight = h;
                _haveSea = true;
                _seaAt = Time.time;
            }
            catch { }
        }
        /// <summary>
        /// Set once and never cleared, so the unanswered-sea warning appears at most once per
        /// session.
        /// </summary>
        private static bool _unansweredSaid;

        /// <param name="point">Where the ball struck in world space.</param>
        /// <param name="col">The collider that took the hit (names the part in the log).</param>
        /// <param name="shotKg">Ball mass; scales the damage.</param>
        /// <param name="travel">The ball's velocity: a ball travelling within 30 degrees of her
        /// keel (raking fire) is scored RakeMult times the damage.</param>
        public static void Hit(Vector3 point, Collider col, float shotKg, Vector3 travel)
        {
            if (!On) return;
            try
            {
                Transform boat = GameState.currentBoat;
                if (boat == null) return;
                Transform root = DWGunSaves.BoatRootOf(boat);
                if (root == null) root = boat;
                if (DWSaveGuard.LivePirates.Contains(root)) return;
                BoatDamage dmg = root.GetComponent<BoatDamage>();
                // BoatDamage may sit on the root or any child of it.
                if (dmg == null) dmg = root.GetComponentInChildren<BoatDamage>();
                if (dmg == null)
                {
                    if (!_noDamageLogged)
                    {
                        _noDamageLogged = true;
                        DWLog.Warn("Damage: your boat has no BoatDamage - her hits cannot hurt it.");
                    }
                    return;
                }

                // A water capacity above 0 says she floods; with capacity 0 no bilge is written.
                bool floods = dmg.waterUnitsCapacity > 0f;
                if (!floods && !_noDamageLogged)
                {
                    _noDamageLogged = true;
                    DWLog.Warn("Damage: your boat's water capacity is 0 (the game does not flood this hull) - her hits wound the hull but write no bilge.");
                }

                // The waterline is the sea, not the boat origin: score the strike against the ocean
                // height under the hit. The origin height stays in the log as-found.
                Vector3 local = root.InverseTransformPoint(point);
                // With no collider the part name is empty, which IsRigging never treats as
                // rigging.
                string part = col != null ? col.gameObject.name : "";
                float seaAtHit;
                bool seaKnown = _sea.TryGetHeight(point, out seaAtHit);
                // Strictly under 15 s here, while TrySeaAtPlayer still accepts a sample exactly 15
                // s old.
                if (!seaKnown && _haveSea && _seaRoot == root && Time.time - _seaAt < 15f)
                {
                    seaAtHit = _seaHeight;       // the last good reading, closer than the origin
                    seaKnown = true;
                }
                float above;   // how high the strike is over the sea (m)
                if (seaKnown) above = point.y - seaAtHit;
                else
                {
                    // The origin height is in the root's local units, so a scaled root shifts this
                    // against world metres.
                    above = local.y;             // sea interface unknown: fall back to the origin
                    if (!_noSeaSaid)
                    {
                        _noSeaSaid = true;
                        DWLog.Warn("Damage: no sea height yet - scoring this hit against the boat origin as if it were the waterline.");
                    }
                }

                string zone; bool bilge; bool hull;
                // Rigging is tested first, so a rigging part scores nothing even at or below the
                // waterline. A hit exactly at WaterlineTop still writes bilge.
                if (above > RiggingLine || IsRigging(part, col))
                {
                    zone = "rigging"; bilge = false; hull = false;     // no water, no hull damage
                }
                else if (above <= WaterlineTop)
                {
                    // Both labels score the same; the -0.6 m split only names the zone in the log
                    // and notice.
                    zone = above < -0.6f ? "under water" : "between wind and water"; bilge = true; hull = true;
                }
                else
                {
                    zone = "planking"; bilge = false; hull = true;     // above the water but still hull
                }

                // Rake: the ball's travel against her keel line (root forward, horizontal).
                Vector3 travelXZ = travel; travelXZ.y = 0f;
                Vector3 fwdXZ = root.forward; fwdXZ.y = 0f;
                // 0.866 is cos 30 deg, and Abs counts shots from ahead or astern alike. Horizontal
                // speed under 0.1 m/s, or a near-vertical forward, never rakes.
                bool raking = travelXZ.sqrMagnitude > 0.01f && fwdXZ.sqrMagnitude > 0.01f
                    && Mathf.Abs(Vector3.Dot(travelXZ.normalized, fwdXZ.normalized)) > 0.866f;  // within 30 deg of her keel
                float rake = raking ? RakeMult : 1f;
                float waterPct = bilge && floods ? shotKg * BilgePerKg * 0.01f * rake : 0f;
                // A hit above the water scores only a share of the hull damage (PlankingShare).
                float hullPct = hull ? shotKg * HullPerKg * 0.01f * rake * (bilge ? 1f : PlankingShare) : 0f;
                // Both values are 0..1 fractions. The logged increases are taken after clamping,
                // so a full bilge reports +0.0.
                float oldW = dmg.waterLevel, oldH = dmg.hullDamage;
                if (waterPct > 0f) dmg.waterLevel = Mathf.Clamp01(dmg.waterLevel + waterPct);
                if (hullPct > 0f) dmg.hullDamage = Mathf.Clamp01(dmg.hullDamage + hullPct);

                DWLog.Info("DAMAGE: " + shotKg.ToString("0.0") + " kg ball " + zone + " (" + above.ToString("+0.00;-0.00")
                    + " m over the sea" + (seaKnown ? "" : ", origin assumed") + ", origin y " + local.y.ToString("+0.00;-0.00")
                    + ", z " + local.z.ToString("+0.0;-0.0") + (raking ? ", RAKING" : "") + ") on '" + part + "' - bilge "
                    + (dmg.waterLevel * 100f).ToString("0.0") + "% (+" + ((dmg.waterLevel - oldW) * 100f).ToString("0.0")
                    + "), hull damage " + (dmg.hullDamage * 100f).ToString("0.0") + "% (+" + ((dmg.hullDamage - oldH) * 100f).ToString("0.0")
                    + ")" + (dmg.waterLevel >= 1f ? " - SHE IS SINKING YOU" : "")
                    + ". [root '" + root.name + "' at " + root.position.ToString("F1") + ", scale " + root.lossyScale.ToString("F3")
                    + ", hit at " + point.ToString("F1") + "]");

                // Hits in a salvo batch into one notice carrying the count.
                if (bilge || hull)
                {
                    // Hits inside the 2 s window only add to the count. The next hit after the
                    // window shows them all with its own zone, and the count resets only then.
                    _noticeHits++;
                    // The notice shows the latest state, not a sum over the batch.
                    _noticeBilge = dmg.waterLevel;
                    _noticeHull = dmg.hullDamage;
                    if (Time.time >= _nextNotice)
                    {
                        _nextNotice = Time.time + 2f;
                        // Hull is shown as strength left: 0.25 damage reads "Hull 75%".
                        DWNotify.Show((_noticeHits > 1 ? _noticeHits.ToString() + " HITS" : "HIT") + " - " + zone.ToUpperInvariant()
                            + "\nBilge " + (_noticeBilge * 100f).ToString("0") + "%   Hull " + ((1f - _noticeHull) * 100f).ToString("0") + "%",
                            4f);
                        _noticeHits = 0;
                    }
                }
            }
            catch (Exception e) { DWLog.Warn("Damage: " + e.Message); }
        }

        private static float _nextNotice;
        private static float _noticeBilge, _noticeHull;
        private static int _noticeHits;

        private static bool IsRigging(string n, Collider col)
        {
            // Rigging is decided by the part name alone.
            return !string.IsNullOrEmpty(n) && DWNerveScan.IsRigging(n);
        }
    }
}
