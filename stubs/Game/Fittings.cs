// Stand-in for the game's own classes: the drawn rope between two points of a boat's rigging or
// mooring, and Crest's boat probes, whose force multiplier scales the lift of the boat's float points.
using UnityEngine;

/// <summary>A rope drawn by the LineRenderer beside it, from whatTheRopeIsConnectedTo to
/// whatIsHangingFromTheRope; each end follows its object while that object lives.</summary>
public class SimpleRope : MonoBehaviour
{
    public Transform whatTheRopeIsConnectedTo;
    public Transform whatIsHangingFromTheRope;

    private void LateUpdate()
    {
        LineRenderer line = GetComponent<LineRenderer>();
        if (line == null) return;
        var ends = new Vector3[2];
        line.GetPositions(ends);
        if (whatTheRopeIsConnectedTo != null) ends[0] = whatTheRopeIsConnectedTo.position;
        if (whatIsHangingFromTheRope != null) ends[1] = whatIsHangingFromTheRope.position;
        line.SetPositions(ends);
    }
}

namespace Crest
{
    /// <summary>The boat's probes into the sea: _forceMultiplier scales the lift of her float points.</summary>
    public class BoatProbes : MonoBehaviour
    {
        [SerializeField] private float _forceMultiplier = 1f;

        internal float ForceMultiplier => _forceMultiplier;
    }
}
