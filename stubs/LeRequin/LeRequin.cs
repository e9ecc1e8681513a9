// Stand-in for another plug-in (the Requin ship plug-in) that the main plug-in looks up by
// reflection: it puts its ship in the world on scene load, a 14 m hull of 15 t with two cannon
// buttons a side, each with its carronade's mesh, and the boat parts the game's boats carry.
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LeRequin
{
    [BepInPlugin("Romance.LeRequin", "Le Requin", "1.0.0")]
    public class LeRequinPlugin : BaseUnityPlugin
    {
        private void Awake() => SceneManager.sceneLoaded += (scene, mode) => BuildShip();

        private static void BuildShip()
        {
            var ship = new GameObject("BOAT LE REQUIN");
            if (FloatingOriginManager.instance != null) ship.transform.SetParent(FloatingOriginManager.instance.transform, false);
            ship.transform.localPosition = new Vector3(40f, 0f, 0f);
            var body = ship.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.mass = 15000f;
            ship.AddComponent<BoatRefs>();
            ship.AddComponent<BoatMass>();
            var hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.name = "hull";
            hull.transform.SetParent(ship.transform, false);
            hull.transform.localScale = new Vector3(4f, 2f, 14f);
            var embark = new GameObject("embark") { layer = 2, tag = "EmbarkCol" };
            embark.transform.SetParent(ship.transform, false);
            var trigger = embark.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 1.5f, 0f);
            trigger.size = new Vector3(4.2f, 3f, 14.2f);
            embark.AddComponent<BoatEmbarkCollider>();
            for (int i = 0; i < 4; i++)
            {
                bool left = i < 2;
                var gun = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                gun.name = "cannon " + (left ? "L" : "R") + (i % 2);
                gun.transform.SetParent(ship.transform, false);
                gun.transform.localPosition = new Vector3(left ? -1.6f : 1.6f, 1.3f, i % 2 == 0 ? 2f : -2f);
                gun.transform.localRotation = Quaternion.LookRotation(left ? Vector3.left : Vector3.right);
                gun.transform.localScale = new Vector3(0.4f, 0.4f, 1.2f);
                if (left) gun.AddComponent<GPButtonCannonL>(); else gun.AddComponent<GPButtonCannonR>();
                var model = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                model.name = "carronade " + (left ? "L" : "R") + (i % 2);
                Object.DestroyImmediate(model.GetComponent<Collider>());
                model.transform.SetParent(gun.transform, false);
            }
        }
    }

    /// <summary>A larboard cannon: a click fires it.</summary>
    public class GPButtonCannonL : GoPointerButton
    {
        public override void OnActivate(GoPointer pointer) => Debug.Log("Le Requin: " + name + " fires.");
    }

    /// <summary>A starboard cannon: a click fires it.</summary>
    public class GPButtonCannonR : GoPointerButton
    {
        public override void OnActivate(GoPointer pointer) => Debug.Log("Le Requin: " + name + " fires.");
    }
}
