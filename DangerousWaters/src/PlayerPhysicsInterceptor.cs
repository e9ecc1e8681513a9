using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Diagnostic monitor: logs any change the plugin did NOT make, and any sudden sideways
    /// velocity, on the player's body. Enable with the Diagnostics setting.
    /// </summary>
    public class PlayerPhysicsInterceptor : MonoBehaviour
    {
        private Rigidbody _rb;
        private Vector3 _lastVel;
        private Vector3 _lastPos;
        private bool _hasLast;
        private float _nextLog;
        private bool _kinematic0;
        private RigidbodyConstraints _constraints0;
        private bool _stateCaptured;

        private void Start()
        {
            _rb = GetComponent<Rigidbody>();
            // Falls back to a parent body when this component sits on a child of it.
            if (_rb == null) _rb = GetComponentInParent<Rigidbody>();
            if (_rb != null)
            {
                // The baseline is taken only when a body was found; without one the state checks
                // below never run.
                _kinematic0 = _rb.isKinematic;
                _constraints0 = _rb.constraints;
                _stateCaptured = true;
            }
            DWLog.Info("PhysicsInterceptor: watching player body '" + (_rb != null ? _rb.name : "NONE")
                + "' (kinematic=" + (_rb != null ? _rb.isKinematic.ToString() : "?") + ", constraints="
                + (_rb != null ? _rb.constraints.ToString() : "?") + ").");
        }

        private void FixedUpdate()
        {
            // The setting may not be bound yet when the first physics step runs, so a null entry
            // counts as off.
            if (DWConfig.Diagnostics == null || !DWConfig.Diagnostics.Value) return;
            if (_rb == null) return;

            Vector3 v = _rb.velocity;
            Vector3 p = _rb.position;
            Vector3 lv = transform.InverseTransformDirection(v); // local: x=side z=forward y=up

            // State this plugin never touches - catch anything else changing it.
            if (_stateCaptured)
            {
                if (_rb.isKinematic != _kinematic0)
                {
                    DWLog.Warn("PhysicsInterceptor: player isKinematic flipped " + _kinematic0 + " -> " + _rb.isKinematic + " by an outside source!");
                    // Re-baselined after each warning, so one flip is logged once and not on every
                    // physics step.
                    _kinematic0 = _rb.isKinematic;
                }
                if (_rb.constraints != _constraints0)
                {
                    DWLog.Warn("PhysicsInterceptor: player constraints changed " + _constraints0 + " -> " + _rb.constraints + " by an outside source!");
                    _constraints0 = _rb.constraints;
                }
            }

            // A velocity change: delta-v * mass / dt = the implied force.
            // Also catch a sudden POSITION change, which is a teleport and produces no force at all.
            if (_hasLast)
            {
                Vector3 dv = v - _lastVel;
                // Example: a 2 m/s change on an 80 kg body over a 0.02 s step implies 2*80/0.02 =
                // 8000 N.
                Vector3 impliedForce = dv * _rb.mass / Time.fixedDeltaTime;
                Vector3 localForce = transform.InverseTransformDirection(impliedForce);
                Vector3 posJump = p - _lastPos;
                float posJumpMag = posJump.magnitude;
                float sideOnly = Mathf.Abs(lv.x);

                // A jump notably beyond what the current speed explains is a teleport;
                // any clear side component is the sideways kick.
                float straightPushLimit = v.magnitude * Time.fixedDeltaTime * 3f + 2f;
                bool sidewaysKick = sideOnly > 0.5f;
                // The limit is three steps of travel at the current speed plus 2 m. At 10 m/s with
                // a 0.02 s step that is 10*0.02*3+2 = 2.6 m.
                bool teleport = posJumpMag > straightPushLimit;

                // At most one warning per 0.25 s of game time, however many steps trip a check.
                if ((sidewaysKick || teleport) && Time.time >= _nextLog)
                {
                    _nextLog = Time.time + 0.25f;
                    DWLog.Warn("SLIDE/JUMP: localVel(side_x=" + lv.x.ToString("0.00") + " fwd_z=" + lv.z.ToString("0.00")
                        + " up_y=" + lv.y.ToString("0.00") + ")  impliedForce=" + impliedForce.magnitude.ToString("0")
                        + "N localDir(side_x=" + localForce.x.ToString("0") + " fwd_z=" + localForce.z.ToString("0")
                        + " up_y=" + localForce.y.ToString("0") + ")  posJump=" + posJumpMag.ToString("0.0") + "m"
                        + (teleport ? " *** POSITION TELEPORT (not a force) ***" : "")
                        + "  kinematic=" + _rb.isKinematic + " speed=" + v.magnitude.ToString("0.0"));
                }
            }

            // The first step only records, because _hasLast keeps it from comparing against zeroed
            // values.
            _lastVel = v;
            _lastPos = p;
            _hasLast = true;
        }
    }
}
