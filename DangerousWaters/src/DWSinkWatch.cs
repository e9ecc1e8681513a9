/*
 * Once a second for its first 60 s, samples the sea height at the object's origin and logs the
 * gap, its change since the last sample and the rigidbody's speed, then destroys itself; one
 * warning fires the first time the origin is below -1.5 m.
 */
using UnityEngine;

namespace DangerousWaters
{
    // Logged ~1 Hz for the first minute of her sailing: her origin's height against the sea and
    // her speed. Removes itself after 60 s.
    internal class DWSinkWatch : MonoBehaviour
    {
        private float _next, _born;
        private readonly OceanSampler _ocean = new OceanSampler();
        /// <summary>
        /// _lastY keeps the previous gap so climb is a per-sample difference; _cried limits the
        /// warning to one.
        /// </summary>
        private float _lastY; private bool _haveLast, _cried;

        private void Start() { _born = Time.time; _next = Time.time + 1f; }

        private void Update()
        {
            if (Time.time < _next) return;
            // Advanced before sampling, so a failed height lookup just retries a second later.
            _next = Time.time + 1f;
            float age = Time.time - _born;
            // Destroy(this) removes only this component, not the ship.
            if (age > 60f) { Destroy(this); return; }
            try {
                float sea;
                if (!_ocean.TryGetHeight(transform.position, out sea)) return;
                float above = transform.position.y - sea;
                // The first sample reports 0; later ones are read as m/s because samples are about
                // 1 s apart, e.g. -1.8 then -2.0 gives -0.20.
                float climb = _haveLast ? (above - _lastY) : 0f;
                _lastY = above; _haveLast = true;
                bool down = above < -1.5f;
                string verdict = down ? ("  *** SHE IS GOING UNDER - her origin is " + (-above).ToString("0.00") +
                    " m BELOW the sea and " + (climb < -0.05f ? "still falling at " + (-climb).ToString("0.00") +
                    " m/s" : "no longer rising") + ". ***") : "";
                var rb = GetComponent<Rigidbody>();
                string spd = rb == null ? "" : ", making " + rb.velocity.magnitude.ToString("0.0") + " m/s";
                DWLog.Info("SINK WATCH [" + age.ToString("00") + "s]: her origin sits " +
                    above.ToString("+0.00;-0.00") + " m against the sea (" +
                    (climb >= 0 ? "rising " : "falling ") + Mathf.Abs(climb).ToString("0.00") + " m/s)" +
                    spd + verdict);
                if (down && !_cried) {
                    _cried = true;
                    DWLog.Warn("SINK WATCH: she went under at " + age.ToString("0") + " s old. Everything above " +
                        "this line is her last minute afloat - read it, not the flotation census, which only " +
                        "ever sees her first two seconds.");
                }
            } catch {}
        }
    }
}
