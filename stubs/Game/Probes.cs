// Stand-in for the game's own classes: Crest's boat probes, the flotation a hull floats on. Each force
// point under the sea lifts its share (its weight) of the body's weight per metre it is under, times the
// multiplier, and is damped in its rise and fall. Written from the plug-ins' calls (they read its fields
// by name).
using UnityEngine;

namespace Crest
{
    public class FloaterForcePoints
    {
        public float _weight = 1f;
        public Vector3 _offsetPosition;
    }

    public class BoatProbes : MonoBehaviour
    {
        public FloaterForcePoints[] _forcePoints = new FloaterForcePoints[0];
        public float _forceMultiplier = 1f;
        public float _dragInWaterUp = 1.5f;
        private readonly SampleHeightHelper sea = new SampleHeightHelper();

        private void FixedUpdate()
        {
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb == null || rb.isKinematic) return;
            foreach (FloaterForcePoints point in _forcePoints)
            {
                Vector3 p = transform.TransformPoint(point._offsetPosition);
                sea.Init(p, 0f, false, this);
                if (!sea.Sample(out float level) || level <= p.y) continue;
                float up = _forceMultiplier * Physics.gravity.magnitude * (level - p.y) - _dragInWaterUp * BoatTree.PointVelocity(rb, p).y;
                rb.AddForceAtPosition(Vector3.up * up * point._weight * rb.mass, p);
            }
        }
    }
}
