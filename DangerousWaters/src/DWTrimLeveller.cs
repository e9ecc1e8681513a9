using System;
using UnityEngine;

namespace DangerousWaters {

// Keeps a boat's trim. Either a fixed shift of her keel's centre of mass
// toward her stern, or a slow loop that reads her pitch and rides her
// centre of mass along her own bow axis until she sits level.
//
// Pitch is measured against the horizontal, so her pitch does not feed
// back into itself, and the shift is capped for good measure.

internal class DWTrimLeveller : MonoBehaviour {
    private Rigidbody _rb;
    private Vector3 _baseCom;        // her designed centre of mass, local
    private bool _ready;
    private float _comShift;         // total metres applied so far
    private float _smPitch;          // smoothed pitch, positive = bow up
    private float _logT;
    private bool _measureSaid;
    // Her bow, local; given by the caller.
    private Vector3 _bowDir = Vector3.forward;
    // Latch. Once she has settled inside the deadband, stop: hold the shift
    // with nothing dragging it, until she leaves level again.
    private const float Gain = 0.02f;             // m of shift per deg of pitch; slow
    private const float DeadbandDeg = 0.6f;
    private const float ClampM = 0.75f;
    private const float TargetDeg = 0f;
    private int _tick;
    private float _sum;
    private int _n;                  // pitch readings since the last decision
    private int _settled;            // consecutive decisions inside the deadband
    private const int SettledHits = 6;
    private bool _latched;
    private bool _offSaid;

    /// <summary>
    /// Only a bow direction longer than 0.1 replaces the default forward axis; a shorter one is
    /// ignored rather than normalized into noise.
    /// </summary>
    internal void Init(Rigidbody rb, Vector3 bowDirLocal) {
        _rb = rb;
        if (bowDirLocal.sqrMagnitude > 0.01f) _bowDir = bowDirLocal.normalized;
        // Every later shift is laid on this captured value, never on the current one, so repeated
        // writes do not add up.
        _baseCom = rb.centerOfMass;
        _ready = true;
    }

    // Her fit: the keel's centre of mass is moved toward her stern, and the
    // rigidbody's centre of mass is moved with it by the same amount.
    internal void InitFixed(Rigidbody rb, BoatKeel keel, Vector3 bowDirLocal,
                            float shiftAftM, string how) {
        _rb = rb;
        _keel = keel;
        _fixedAft = shiftAftM;
        if (bowDirLocal.sqrMagnitude > 0.01f) _bowDir = bowDirLocal.normalized;
        _fixedMode = true;
        _keelBase = keel.centerOfMass;
        ApplyFixed();
        _ready = true;
        DWLog.Info("Trim leveller [fixed] on '" + name + "': keel centre of mass moved "
            + shiftAftM.ToString("F2") + " m toward her stern, "
            + _keelBase.ToString("F2") + " -> " + _keelApplied.ToString("F2")
            + " (bow found " + how + ", bow axis " + _bowDir.ToString("F2") + "). "
            + "With Diagnostic instruments on, her pitch is logged every 30 s; "
            + "positive = bow up.");
    }

    private void ApplyFixed() {
        // Positive _fixedAft moves it against the bow axis, toward her stern, and negative moves
        // it toward her bow. With base (0,0,1), bow +Z and 0.5 m, the result is (0,0,0.5).
        _keelApplied = _keelBase - _bowDir * _fixedAft;
        // This difference must be taken before the keel is overwritten.
        Vector3 d = _keelApplied - _keel.centerOfMass;
        _keel.centerOfMass = _keelApplied;
        // The rigidbody gets only the difference, not the keel's value, so whatever else sits in
        // her centre of mass is kept and a re-apply moves it only by the change.
        _rb.centerOfMass = _rb.centerOfMass + d;
    }

    // A changed setting is picked up without a restart, and if something has
    // set her keel's centre of mass again, the shift is laid back on it.
    private void FixedTrim() {
        // The 1 mm tolerance stops float noise from re-applying the shift every step. A missing
        // setting leaves the current shift alone.
        if (DWConfig.AelasylTrimAft != null
            && Mathf.Abs(DWConfig.AelasylTrimAft.Value - _fixedAft) > 1e-3f) {
            _fixedAft = DWConfig.AelasylTrimAft.Value;
            ApplyFixed();
            DWLog.Info("Trim leveller [fixed] '" + name + "': setting changed - "
                + "keel shift now " + _fixedAft.ToString("F2")
                + " m toward her stern (negative = toward her bow).");
        }
        // A keel value more than 1 mm off the last one applied means something else wrote it. That
        // value becomes the new base, and ApplyFixed then moves the rigidbody by the difference
        // from it.
        if ((_keel.centerOfMass - _keelApplied).sqrMagnitude > 1e-6f) {
            _keelBase = _keel.centerOfMass;
            ApplyFixed();
            DWLog.Info("Trim leveller [fixed]: her keel was set again ("
                + _keelBase.ToString("F2") + ") - the " + _fixedAft.ToString("F2")
                + " m shift toward her stern is laid back on it.");
        }
        Vector3 bow = transform.TransformDirection(_bowDir);
        // This is the angle between her bow and its horizontal projection, about bow × up, so bow
        // up reads positive whatever her heading.
        _fixSum += Vector3.SignedAngle(
            new Vector3(bow.x, 0, bow.z).normalized, bow,
            Vector3.Cross(bow, Vector3.up));
        _fixSpeed += _rb.velocity.magnitude;
        _fixN++;
        // It logs at most every 30 s and never on fewer than 100 samples, and the averages restart
        // after each log.
        if (Time.time >= _fixLogT && _fixN >= 100) {
            _fixLogT = Time.time + 30f;
            if (DWConfig.Diagnostics != null && DWConfig.Diagnostics.Value)
                DWLog.Info("Trim leveller [fixed] '" + name + "': pitch "
                    + (_fixSum / _fixN).ToString("F2")
                    + " deg (positive = bow up), speed "
                    + (_fixSpeed / _fixN).ToString("F1")
                    + " m/s, keel shift " + _fixedAft.ToString("F2")
                    + " m toward her stern.");
            _fixSum = 0f;
            _fixSpeed = 0f;
            _fixN = 0;
        }
    }

    // The bow is found from her rudder, which sits at her stern, and checked
    // against her hull mesh; without a rudder the hull mesh is used.
    private BoatKeel _keel;
    private float _fixedAft;
    private Vector3 _keelBase;
    private Vector3 _keelApplied;
    private bool _fixedMode;
    private float _fixSum;
    private float _fixLogT;
    private float _fixSpeed;
    private int _fixN;

    internal static void FitAelasyl(Transform boatRoot, Transform hullMesh, float shiftAftM) {
        try {
            if (boatRoot == null) return;
            // Only one leveller is fitted per boat.
            if (boatRoot.GetComponent<DWTrimLeveller>() != null) return;
            Rigidbody rb = boatRoot.GetComponent<Rigidbody>();
            BoatKeel keel = boatRoot.GetComponent<BoatKeel>();
            if (rb == null || keel == null) {
                DWLog.Warn("Trim leveller [fixed]: '" + boatRoot.name + "' has "
                    + (rb == null ? "no rigidbody" : "no keel") + " - not trimmed.");
                return;
            }
            Vector3 found = Vector3.zero;
            string how = "";
            Rudder rudder = boatRoot.GetComponentInChildren<Rudder>(true);
            if (rudder != null) {
                Vector3 o = boatRoot.InverseTransformPoint(
                    rudder.transform.position);
                // Height is dropped so the bow axis lies in her deck plane.
                o.y = 0f;
                // The bow is taken as opposite the rudder, and only when the rudder sits over 1 m
                // from her origin.
                if (o.sqrMagnitude > 1f) { found = -o.normalized; how = "from her rudder"; }
            }
            Vector3 meshAnswer = Vector3.zero;
            if (hullMesh != null) {
                // The hull mesh's local +X is read as her bow.
                meshAnswer = boatRoot.InverseTransformDirection(
                    hullMesh.TransformDirection(Vector3.right));
                meshAnswer.y = 0f;
                if (meshAnswer.sqrMagnitude > 0.01f)
                    meshAnswer.Normalize();
            }
            if (found == Vector3.zero) {
                if (meshAnswer == Vector3.zero) {
                    DWLog.Warn("Trim leveller [fixed]: '" + boatRoot.name
                        + "' - no rudder and no hull to find her bow by; not trimmed.");
                    return;
                }
                found = meshAnswer; how = "from her hull mesh";
            } else if (meshAnswer != Vector3.zero)
                how += Vector3.Dot(found, meshAnswer) > 0.9f
                    ? ", and her hull agrees"
                    : " (her hull mesh disagrees: " + meshAnswer.ToString("F2")
                        + " - the rudder wins)";
            boatRoot.gameObject.AddComponent<DWTrimLeveller>()
                .InitFixed(rb, keel, found, shiftAftM, how);
        } catch (Exception e) {
            DWLog.Warn("Trim leveller [fixed]: " + e.Message);
        }
    }

    private static bool MeasureOnly {
        // With the setting absent, the leveller only measures.
        get { return DWConfig.PirateTrimLevellerMeasureOnly == null || DWConfig.PirateTrimLevellerMeasureOnly.Value; }
    }

    private void FixedUpdate() {
        if (!_ready || _rb == null || _rb.isKinematic) return;
        if (_fixedMode) {
            // Fixed mode ignores the Pirate on/off setting, and its failures are swallowed each
            // step.
            try { if (_keel != null) FixedTrim(); } catch { }
            return;
        }
        if (DWConfig.PirateTrimLeveller == null || !DWConfig.PirateTrimLeveller.Value) {
            if (!_offSaid) {
                _offSaid = true;
                DWLog.Info("Trim leveller: OFF - she keeps her static trim and nothing moves her centre of mass.");
            }
            return;
        }
        try {
            Vector3 bow = transform.TransformDirection(_bowDir);
            float pitch = Vector3.SignedAngle(new Vector3(bow.x, 0, bow.z).normalized,
                                              bow, Vector3.Cross(bow, Vector3.up)); // + = bow up
            _sum += pitch;
            _n++;
            // A decision is made every 100 physics steps on the mean pitch of those steps.
            if (++_tick >= 100) {
                _tick = 0;
                _smPitch = _n > 0 ? _sum / _n : pitch;
                _sum = 0f;
                _n = 0;
                float err = _smPitch - TargetDeg;     // + = bow up
                if (MeasureOnly) {
                    if (!_measureSaid) {
                        _measureSaid = true;
                        DWLog.Info("Trim leveller: MEASURE ONLY - watching her pitch and touching nothing. "
                            + "A POSITIVE pitch below should mean her BOW IS UP. Confirm that against "
                            + "what you can see, then set [Pirate] Trim leveller measures only = false.");
                    }
                    DWLog.Info("Trim leveller [measure]: pitch " + _smPitch.ToString("F2")
                        + " deg (positive = bow up). Would shift "
                        + Mathf.Clamp(_comShift + Mathf.Clamp(Gain * err, -0.05f, 0.05f), -ClampM, ClampM).ToString("F2")
                        + "m along her bow axis, but is not moving her.");
                    // The return means nothing is written to her centre of mass in this mode.
                    return;
                }
                if (Mathf.Abs(err) <= DeadbandDeg) {
                    // Six decisions in a row inside ±0.6° latch it. Once latched, the counter no
                    // longer climbs.
                    if (!_latched && ++_settled >= SettledHits) {
                        _latched = true;
                        DWLog.Info("Trim leveller: settled at " + _smPitch.ToString("F2")
                            + " deg with a shift of " + _comShift.ToString("F2")
                            + "m - latched, and it will not move her centre of mass again "
                            + "unless she is knocked out of trim.");
                    }
                } else {
                    _settled = 0;
                    // Only an error over 2.4° (4 × 0.6) unlatches. Between 0.6° and 2.4° a latched
                    // shift is held.
                    if (_latched && Mathf.Abs(err) > DeadbandDeg * 4f) {
                        // Far off, not just wobbling: something real has changed.
                        _latched = false;
                        DWLog.Info("Trim leveller: she is " + _smPitch.ToString("F2")
                            + " deg out - unlatching to correct her.");
                    }
                    if (!_latched) {
                        // The step is 0.02 m per degree, capped at 0.05 m per decision: 1.5° gives
                        // 0.03 m, and 5° gives 0.05 m. Bow up moves her centre of mass toward the
                        // bow.
                        float step = Mathf.Clamp(Gain * err, -0.05f, 0.05f);
                        _comShift += step;
                        _comShift = Mathf.Clamp(_comShift, -ClampM, ClampM);
                    }
                }
            }
            if (MeasureOnly) return;
            // Her centre of mass is written every step from the captured base, so anything else
            // writing it is overwritten.
            Vector3 com = _baseCom + _bowDir * Mathf.Clamp(_comShift, -ClampM, ClampM);
            _rb.centerOfMass = com;
            if (Time.time >= _logT) {
                _logT = Time.time + 10f;
                DWLog.Info("Trim leveller: pitch " + _smPitch.ToString("F2")
                    + " deg, shift " + _comShift.ToString("F2") + "m along bow axis.");
            }
        } catch { }
    }
}
}
