// Stand-in for the game's own classes: the drawn rope between two points of a boat's rigging or
// mooring.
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
