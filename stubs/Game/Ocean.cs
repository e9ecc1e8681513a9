// Stand-in for the game's own classes: the sea's height and the hulls' clip volumes. The stand-in sea's surface rises and
// falls about y = 0 with one swell running downwind; a sampler answers once it has been aimed at a place.
using UnityEngine;

namespace Crest
{
    /// <summary>Asks the sea its height at one place: Init aims it, Sample answers (false until
    /// aimed).</summary>
    public class SampleHeightHelper
    {
        private Vector3 _at;
        private float _minLength;
        private bool _aimed;

        public void Init(Vector3 position, float minSpatialLength = 0f, bool allowMultipleCallsPerFrame = false, Object context = null)
        {
            _at = position;
            _minLength = minSpatialLength;
            _aimed = true;
        }

        public bool Sample(out float height)
        {
            height = OceanHeight.SeaLevel(_at);
            return _aimed;
        }
    }

    /// <summary>A clip volume on a hull: while it is up the sea is not drawn inside the hull. With
    /// its optimisation on, it switches itself off whenever it strays more than a metre from the
    /// sea's surface.</summary>
    public class RegisterClipSurfaceInput : MonoBehaviour
    {
        private bool _disableClipSurfaceWhenTooFarFromSurface = true;
        internal bool clipping = true;

        private void Update() => clipping = !_disableClipSurfaceWhenTooFarFromSurface
            || Mathf.Abs(transform.position.y - OceanHeight.SeaLevel(transform.position)) < 1f;
    }
}

/// <summary>The game's way to the sea's height: the swell, swellHeight from trough to crest (0 is a flat calm) and
/// 30 m from crest to crest, runs at its deep-water speed the way the wind blows, over the world's real places.</summary>
public static class OceanHeight
{
    public static float swellHeight;
    private const float swellLength = 30f;

    internal static float SeaLevel(Vector3 at)
    {
        if (swellHeight <= 0f) return 0f;
        if (FloatingOriginManager.instance != null) at = FloatingOriginManager.instance.ShiftingPosToRealPos(at);
        Vector3 way = Wind.currentWind;
        way.y = 0f;
        way = way.sqrMagnitude > 0f ? way.normalized : Vector3.right;
        float k = 2f * Mathf.PI / swellLength;
        return swellHeight / 2f * Mathf.Sin(k * Vector3.Dot(at, way) - Mathf.Sqrt(9.81f * k) * Time.time);
    }

    public static float GetHeight(Crest.SampleHeightHelper helper, Vector3 position, float minLength)
    {
        helper.Init(position, minLength);
        return helper.Sample(out float h) ? h : 0f;
    }

    public static float GetHeight(Crest.SampleHeightHelper helper, Vector3 position) => GetHeight(helper, position, 0.2f);
}
