// Stand-in for the engine (UnityEngine): the camera; Camera.main is the first enabled camera, on an
// active object, tagged "MainCamera". It looks along its transform's forward.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main =>
            EngineLoop.Find(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }
}
