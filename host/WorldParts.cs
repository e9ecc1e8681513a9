// The parts of the host's world the fitters, probes and crates look for, as the game has them: the boats'
// shipyard parts, mooring ropes, cleats and probes, a Chronian brig, the game's firewood crate and the crate
// window, the port's quay and market stall; and the player's actions on them (fit, open, read).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class World
    {
        /// <summary>A boat's fittings: Crest's probes; the shipyard's parts, one of them a mizzen mast not fitted
        /// (its mast, inactive, is left bare by the game); two mooring ropes, each drawn from where it is made fast
        /// aboard, and a cleat at either end.</summary>
        private static void BuildFittings(GameObject boat, Rigidbody body, GameObject sailPrefab)
        {
            boat.AddComponent<Crest.BoatProbes>();
            var none = Child(boat, "mizzen none").AddComponent<BoatPartOption>();
            none.optionName = "(No Mizzen)";
            var fitted = Child(boat, "mizzen option").AddComponent<BoatPartOption>();
            fitted.optionName = "Mizzen Mast";
            fitted.basePrice = 400;
            fitted.installCost = 120;
            fitted.mass = 150f;
            fitted.gameObject.SetActive(false);
            var mizzen = Child(fitted.gameObject, "mizzen").AddComponent<Mast>();
            mizzen.transform.localPosition = new Vector3(0f, 1f, -3f);
            mizzen.shipRigidbody = body;
            mizzen.startSailPrefab = sailPrefab;
            boat.AddComponent<BoatCustomParts>().availableParts.Add(new BoatPart { partOptions = { none, fitted } });

            var ropes = new List<PickupableBoatMooringRope>();
            foreach (float z in new[] { 4.3f, -4.3f })
            {
                string end = z > 0f ? "bow" : "stern";
                var rope = Child(boat, "mooring rope " + end);
                rope.transform.localPosition = new Vector3(0f, 1f, z);
                var grip = rope.AddComponent<BoxCollider>();
                grip.isTrigger = true;
                grip.size = Vector3.one * 0.3f;
                rope.AddComponent<SaveableObject>().sceneIndex = 2 + ropes.Count;
                ropes.Add(rope.AddComponent<PickupableBoatMooringRope>());
                var line = Child(boat, "mooring line " + end);
                line.transform.localPosition = rope.transform.localPosition;
                line.AddComponent<LineRenderer>();
                var drawn = line.AddComponent<SimpleRope>();
                drawn.whatTheRopeIsConnectedTo = line.transform;
                drawn.whatIsHangingFromTheRope = rope.transform;
                var cleat = Child(boat, "cleat " + end);
                cleat.transform.localPosition = new Vector3(1.3f, 1f, z * 0.8f);
                var horn = cleat.AddComponent<BoxCollider>();
                horn.isTrigger = true;
                horn.size = Vector3.one * 0.2f;
                cleat.AddComponent<GPButtonDockMooring>();
            }
            boat.AddComponent<BoatMooringRopes>().ropes = ropes.ToArray();
        }

        /// <summary>A Chronian brig 60 m off the sloop, afloat at y 0 on her float points: her hull measured by its
        /// mesh collider (the mesh's +X her bow), keel, rudder, shipyard parts, and her embark trigger under her gun
        /// section, laid in her hull model's frame.</summary>
        private static void BuildChronian(World w)
        {
            var boat = Child(w.ShiftingWorld, "BOAT CHRONIAN (brig)");
            boat.SetActive(false);
            boat.transform.position = new Vector3(60f, 0f, 0f);
            var body = boat.AddComponent<Rigidbody>();
            body.mass = 20000f;
            body.drag = 0.2f;
            body.angularDrag = 1f;
            FloatPoints(boat, 3.5f, 12f);
            boat.AddComponent<BoatKeel>();
            boat.AddComponent<BoatCustomParts>();
            var hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.name = "hull";
            hull.layer = 12;
            UnityEngine.Object.DestroyImmediate(hull.GetComponent<Collider>());
            hull.AddComponent<MeshCollider>().sharedMesh = hull.GetComponent<MeshFilter>().sharedMesh;
            hull.transform.SetParent(boat.transform, false);
            hull.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            hull.transform.localScale = new Vector3(32f, 5f, 9f);
            var walk = Model(Child(boat, "walk cols"));
            Embark(Model(Child(boat, "GUN'")), new Vector3(0f, 2.5f, 0f), new Vector3(32.2f, 6f, 9.2f), walk.transform);
            Child(boat, "rudder").AddComponent<Rudder>().transform.localPosition = new Vector3(0f, -1f, -16f);
            boat.SetActive(true);
        }

        /// <summary>The game's firewood crate in the prefab directory, and the crate window, which knows its mesh.</summary>
        private static GameObject FirewoodCrate(GameObject game)
        {
            var crate = new GameObject("firewood crate");
            EngineLoop.MarkAsset(crate);
            var mesh = new Mesh { name = "crate" };
            crate.AddComponent<MeshFilter>().sharedMesh = mesh;
            crate.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.4f, 0.5f);
            crate.AddComponent<ShipItemCrate>().name = "firewood";
            crate.AddComponent<CrateInventory>();
            crate.AddComponent<SaveablePrefab>();
            crate.AddComponent<CrateValueSetter>();
            Child(game, "crate window").AddComponent<CrateInventoryUI>().containerMeshes = new[] { mesh };
            return crate;
        }

        /// <summary>The port's ground: a stone quay 1 m above the sea, 80 m square about the port (its berth
        /// too: the stand-in has no collisions), and on it a market stall; round it the sandy shallows, 3 m
        /// under the sea out to 200 m from the port, deep water beyond.</summary>
        private static void BuildQuay(GameObject scenery)
        {
            Bundles.Part(scenery, "shallows", PrimitiveType.Cube, new Vector3(0f, -3.5f, 0f), new Vector3(400f, 1f, 400f));
            Bundles.Part(scenery, "quay", PrimitiveType.Cube, new Vector3(0f, 0.5f, 0f), new Vector3(80f, 1f, 80f));
            Bundles.Part(scenery, "market stall", PrimitiveType.Cube, new Vector3(25f, 2.25f, 15f), new Vector3(3f, 2.5f, 3f))
                .GetComponent<MeshFilter>().sharedMesh.name = "market_stall_roof";
        }

        /// <summary>The shipyard fits the named option on the boat he is aboard (else his own).</summary>
        public void Fit(string option)
        {
            Transform boat = GameState.currentBoat != null ? GameState.currentBoat : Boat.transform;
            BoatCustomParts parts = boat.GetComponent<BoatCustomParts>();
            BoatPart part = parts != null ? parts.availableParts.FirstOrDefault(p => p.partOptions.Any(o => o != null && o.optionName == option)) : null;
            if (part == null) { Console.Out.WriteLine("[Host] The shipyard has no '" + option + "' for " + boat.name); return; }
            part.activeOption = part.partOptions.FindIndex(o => o != null && o.optionName == option);
            parts.Rebuild();
            Console.Out.WriteLine("[Host] Fitted '" + option + "' on " + boat.name);
        }

        /// <summary>Shuts the open crate window, or opens the crate he looks at within reach in it.</summary>
        public void OpenCrate()
        {
            CrateInventoryUI window = CrateInventoryUI.instance;
            if (window.showingUI)
            {
                CrateInventory shut = window.currentCrate;
                window.CloseCrate();
                GameHost.Frames(1);
                Console.Out.WriteLine("[Host] Crate shut; in it: " + Poses(shut.containedItems, shut.transform.up));
                return;
            }
            ShipItemCrate crate = null;
            foreach (RaycastHit hit in Physics.RaycastAll(Camera.transform.position, Camera.transform.forward, 4f).OrderBy(h => h.distance))
            {
                ItemRigidbody body = hit.collider.GetComponentInParent<ItemRigidbody>();
                crate = body != null ? body.GetShipItem() as ShipItemCrate : hit.collider.GetComponentInParent<ShipItemCrate>();
                break;
            }
            CrateInventory inside = crate != null ? crate.GetComponent<CrateInventory>() : null;
            if (inside == null) { Console.Out.WriteLine("[Host] No crate in reach"); return; }
            window.OpenCrate(inside);
            GameHost.Frames(1);
            int cells = (int)(window.grid.x * window.grid.y);
            Console.Out.WriteLine("[Host] Opened '" + crate.name + "': " + inside.containedItems.Count + " inside, a " + window.grid.x + " x " + window.grid.y
                + " grid; in the window: " + Poses(inside.containedItems.Take(cells), Vector3.up)
                + (inside.containedItems.Count > cells ? "; left in the crate: " + Poses(inside.containedItems.Skip(cells), crate.transform.up) : ""));
        }

        /// <summary>The items counted by name and pose: upright, or flat (tipped over 45 degrees off <paramref name="up"/>).</summary>
        private static string Poses(IEnumerable<ShipItem> items, Vector3 up)
        {
            string all = string.Join(", ", items.GroupBy(i => "'" + i.name + "' " + (Vector3.Angle(i.transform.up, up) < 45f ? "upright" : "flat"))
                .Select(g => g.Count() + " " + g.Key));
            return all == "" ? "nothing" : all;
        }

        /// <summary>"take": the open crate window hands him its first item.</summary>
        public void Take()
        {
            CrateInventory crate = CrateInventoryUI.instance.showingUI ? CrateInventoryUI.instance.currentCrate : null;
            GoPointer hand = Camera.GetComponent<GoPointer>();
            if (crate == null || crate.containedItems.Count == 0 || hand.heldItem != null) { Console.Out.WriteLine("[Host] Nothing to take"); return; }
            ShipItem item = crate.containedItems[0];
            crate.WithdrawItem(item);
            hand.PickUp(item);
            GameHost.Frames(1);
            Console.Out.WriteLine("[Host] Took '" + item.name + "': " + crate.containedItems.Count + " left");
        }

        /// <summary>The text drawn in the world nearest his line of sight (within 60 degrees and 20 m).</summary>
        public void Read()
        {
            Transform eye = Camera.transform;
            TextMesh text = UnityEngine.Object.FindObjectsOfType<TextMesh>()
                .Where(t => Vector3.Distance(t.transform.position, eye.position) < 20f && Vector3.Angle(eye.forward, t.transform.position - eye.position) < 60f)
                .OrderBy(t => Vector3.Angle(eye.forward, t.transform.position - eye.position)).FirstOrDefault();
            Console.Out.WriteLine(text != null ? "[Host] Reads: " + text.text.Replace("\n", " | ") : "[Host] Nothing to read there");
        }
    }
}
