// The example host's small world, as the game has it.
using UnityEngine;

namespace Host
{
    public class World
    {
        public GameObject ShiftingWorld;
        public GameObject Boat;
        public GameObject CabinHatch;

        public static World Build()
        {
            var w = new World();
            w.ShiftingWorld = new GameObject("_shifting world");
            w.Boat = Child(w.ShiftingWorld, "BOAT NORVOTEC (sloop)");
            // The walk collider stands before the hatch wakes, as in the loaded boat.
            var walk = Child(Child(w.Boat, "walk cols"), "cabin_hatch").AddComponent<BoxCollider>();
            walk.center = new Vector3(0f, -0.3f, 0f);
            walk.size = new Vector3(1.341f, 2.18f, 0.9f);
            w.CabinHatch = Child(w.Boat, "cabin_hatch");
            w.CabinHatch.AddComponent<GPButtonTrapdoor>();
            return w;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
