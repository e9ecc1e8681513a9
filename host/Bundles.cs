// The plug-ins' own art as their install lays it beside the main plug-in's DLL: the `dwpirates` bundle (the
// pirate's sloop, the swivel guns, the port lids, the carriage gun and the carronade) and the `lerequin`
// bundle. The art is not to be had, so each asset is a blank placeholder: plain primitives carrying the
// parts the plug-in looks up in it, by their names, and nothing more. Each bundle file lists its assets'
// paths and the engine stand-in makes each from what is provided here.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Host
{
    public static class Bundles
    {
        private static readonly Dictionary<string, Dictionary<string, Func<GameObject>>> Placeholders = new Dictionary<string, Dictionary<string, Func<GameObject>>>
        {
            ["dwpirates"] = new Dictionary<string, Func<GameObject>>
            {
                ["assets/ships/oldchronian/boat dw_pirate_sloop.prefab"] = Sloop,
                ["assets/guns/dw_swivel_deck.prefab"] = () => Swivel("DW_SWIVEL_DECK", 0.6f),
                ["assets/guns/dw_swivel_rail.prefab"] = () => Swivel("DW_SWIVEL_RAIL", 0.25f),
                ["assets/lids/dw_port_lid_sloop.prefab"] = () => Lid("dw_port_lid_sloop", 0.49f, 0.55f),
                ["assets/lids/dw_port_lid_frigate.prefab"] = () => Lid("dw_port_lid_frigate", 0.78f, 0.78f),
                ["assets/guns/dw_cannon_base.prefab"] = () => Gun("dw_cannon_base", "carriage"),
                ["assets/guns/dw_cannon_smasher.fbx"] = () => Gun("DW_CANNON_SMASHER", "slide"),
            },
            ["lerequin"] = new Dictionary<string, Func<GameObject>>
            {
                ["assets/lerequin/boat le requin.prefab"] = () => Part(null, "BOAT LE REQUIN", PrimitiveType.Cube, Vector3.zero, new Vector3(4f, 2f, 14f)),
                ["assets/lerequin/cannon.prefab"] = () => Part(null, "cannon", PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.3f, 0.8f, 0.3f)),
            },
        };

        /// <summary>Lays both bundles in the main plug-in's folder, or, with <paramref name="on"/> false,
        /// takes away any left there: an install without them.</summary>
        public static void Install(string dir, bool on)
        {
            foreach (string bundle in Placeholders.Keys)
                if (on) Install(dir, bundle);
                else File.Delete(Path.Combine(dir, bundle));
        }

        public static void Install(string dir, string bundle)
        {
            File.WriteAllLines(Path.Combine(dir, bundle), Placeholders[bundle].Keys);
            foreach (var asset in Placeholders[bundle]) AssetBundle.Provide(asset.Key, asset.Value);
        }

        /// <summary>The Norvotec's hull under her own name, floated by nothing of her own: her body with its
        /// ballast, the hull, a mast, a cannon a side and the rudder her bow is found from.</summary>
        private static GameObject Sloop()
        {
            var sloop = new GameObject("BOAT DW_PIRATE_SLOOP");
            sloop.AddComponent<Rigidbody>().mass = 4000f;
            Part(sloop, "hull", PrimitiveType.Cube, new Vector3(0f, 0.2f, 0f), new Vector3(3f, 1.6f, 9f));
            UnityEngine.Object.DestroyImmediate(Part(sloop, "mast", PrimitiveType.Cylinder, new Vector3(0f, 5.5f, 0.5f), new Vector3(0.25f, 4.5f, 0.25f)).GetComponent<Collider>());
            foreach (float side in new[] { -1f, 1f })
            {
                GameObject cannon = Part(sloop, "cannon", PrimitiveType.Cylinder, new Vector3(side * 1.3f, 1.2f, 0f), new Vector3(0.25f, 0.6f, 0.25f));
                cannon.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                UnityEngine.Object.DestroyImmediate(cannon.GetComponent<Collider>());
            }
            World.Child(sloop, "rudder").AddComponent<Rudder>().transform.localPosition = new Vector3(0f, -0.5f, -4.5f);
            return sloop;
        }

        /// <summary>A swivel: her post, the yoke that trains and the barrel that elevates, with its Muzzle.</summary>
        private static GameObject Swivel(string name, float post)
        {
            var swivel = new GameObject(name);
            Part(swivel, "swivel_mount", PrimitiveType.Cylinder, new Vector3(0f, post / 2f, 0f), new Vector3(0.1f, post / 2f, 0.1f));
            Part(swivel, "swivel_yoke", PrimitiveType.Cube, new Vector3(0f, post + 0.1f, 0f), new Vector3(0.25f, 0.2f, 0.1f));
            Barrel(swivel, "swivel_barrel", new Vector3(0f, post + 0.2f, 0.2f), new Vector3(0.1f, 0.5f, 0.1f));
            return swivel;
        }

        /// <summary>A lid authored <paramref name="wide"/> across and <paramref name="tall"/> down from its
        /// hinge line, laid over as imported.</summary>
        private static GameObject Lid(string name, float wide, float tall)
        {
            var lid = new GameObject(name);
            lid.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            UnityEngine.Object.DestroyImmediate(Part(lid, "lid", PrimitiveType.Cube, new Vector3(0f, 0f, tall / 2f), new Vector3(wide, 0.05f, tall)).GetComponent<Collider>());
            return lid;
        }

        /// <summary>A gun: her carriage (a carronade's slide) and barrel, with its Muzzle.</summary>
        private static GameObject Gun(string name, string carriage)
        {
            var gun = new GameObject(name);
            Part(gun, carriage, PrimitiveType.Cube, new Vector3(0f, 0.2f, 0f), new Vector3(0.7f, 0.4f, 1.3f));
            Barrel(gun, "barrel", new Vector3(0f, 0.6f, 0.1f), new Vector3(0.3f, 0.8f, 0.3f));
            return gun;
        }

        // A cylinder laid along the forward axis, with the Muzzle at its mouth.
        private static void Barrel(GameObject parent, string name, Vector3 at, Vector3 scale)
        {
            GameObject barrel = Part(parent, name, PrimitiveType.Cylinder, at, scale);
            barrel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            GameObject muzzle = World.Child(barrel, "Muzzle");
            muzzle.transform.localPosition = new Vector3(0f, 1f, 0f);
            muzzle.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        }

        internal static GameObject Part(GameObject parent, string name, PrimitiveType shape, Vector3 at, Vector3 scale)
        {
            GameObject part = GameObject.CreatePrimitive(shape);
            part.name = name;
            if (parent != null) part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = at;
            part.transform.localScale = scale;
            return part;
        }
    }

    public partial class World
    {
        /// <summary>The force points of the player's Norvotec's probes, tuned as her four float points: the live
        /// Norvotec a bundled hull copies hers from. Held still, she is not lifted by them; the prefab's probes
        /// have none, or the pirates cloned from it would be lifted twice.</summary>
        private static void Probes(GameObject boat)
        {
            var points = new List<Crest.FloaterForcePoints>();
            foreach (var at in new[] { new Vector3(-1.2f, -1f, -3.5f), new Vector3(1.2f, -1f, -3.5f), new Vector3(-1.2f, -1f, 3.5f), new Vector3(1.2f, -1f, 3.5f) })
                points.Add(new Crest.FloaterForcePoints { _weight = 0.25f, _offsetPosition = at });
            boat.GetComponent<Crest.BoatProbes>()._forcePoints = points.ToArray();
        }
    }
}
