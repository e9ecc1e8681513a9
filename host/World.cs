// The example host's small world, as the game has it: the floating origin, the game's managers,
// the sun and the wind, a port with its shopkeeper and shop, the prefab directory with a boat prefab, the player with
// camera, pointer and gold, and the player's Norvotec sloop.
using UnityEngine;

namespace Host
{
    public partial class World
    {
        public GameObject ShiftingWorld;
        public GameObject Boat;
        public GameObject CabinHatch;
        public GameObject Player;
        public GameObject Camera;

        /// <summary>Fort Aestrin, in the game's real coordinates.</summary>
        public static readonly Vector3 PortAt = new Vector3(5760f, 0f, 38900f);

        public static World Build()
        {
            var w = new World();
            w.ShiftingWorld = new GameObject("_shifting world");
            w.ShiftingWorld.AddComponent<FloatingOriginManager>();
            var game = new GameObject("Game");
            game.AddComponent<SaveLoadManager>();
            game.AddComponent<Sun>().localTime = 12f;
            BuildWeather(game);
            game.AddComponent<NotificationUi>();
            game.AddComponent<CurrencyMarket>();
            game.AddComponent<UISoundPlayer>();
            game.AddComponent<MoneyNotification>();

            // A port in its region on its island, with its shopkeeper and shop.
            var island = Child(w.ShiftingWorld, "Fort Aestrin island");
            island.transform.position = PortAt;
            island.AddComponent<IslandHorizon>().economy = island.AddComponent<IslandEconomy>();
            island.AddComponent<Region>().portRegion = PortRegion.Medi;
            Refs.islands = new[] { island.transform };
            var port = Child(island, "port").AddComponent<Port>();
            port.portName = "Fort Aestrin";
            port.region = PortRegion.Medi;
            port.island = island.GetComponent<IslandEconomy>();
            var scenery = Child(island, "scenery");
            scenery.AddComponent<IslandSceneryScene>().parentIslandIndex = 0;
            var keeper = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            keeper.name = "shopkeeper";
            keeper.transform.SetParent(scenery.transform, false);
            keeper.transform.localPosition = new Vector3(0f, 1f, 10f);
            keeper.AddComponent<Shopkeeper>();
            var shop = Child(scenery, "shop area");
            shop.layer = 2;
            var shopBox = shop.AddComponent<BoxCollider>();
            shopBox.isTrigger = true;
            shopBox.center = new Vector3(0f, 1f, 8f);
            shopBox.size = new Vector3(8f, 3f, 6f);
            var area = shop.AddComponent<ShopArea>();
            area.keeperRenderer = keeper.GetComponent<Renderer>();
            keeper.GetComponent<Shopkeeper>().RegisterShop(area);
            BuildQuay(scenery);

            // The directory the game makes boats, sails and items from: a Norvotec prefab and a gaff sail.
            var prefabs = new GameObject("prefab directory");
            prefabs.SetActive(false);
            var directory = prefabs.AddComponent<PrefabsDirectory>();
            var sailPrefab = BuildSail();
            directory.sails = new[] { sailPrefab };
            var boatPrefab = new GameObject("BOAT NORVOTEC (prefab)");
            EngineLoop.MarkAsset(boatPrefab);
            BuildBoat(boatPrefab, 0, sailPrefab, true);
            directory.directory = new[] { boatPrefab, FirewoodCrate(game) };
            prefabs.SetActive(true);

            // The player's boat, built before it wakes so its parts see their fields.
            w.Boat = Child(w.ShiftingWorld, "BOAT NORVOTEC (sloop)");
            w.Boat.SetActive(false);
            BuildBoat(w.Boat, 1, sailPrefab, false);
            Probes(w.Boat);
            w.CabinHatch = w.Boat.transform.Find("cabin_hatch").gameObject;
            w.Boat.SetActive(true);
            BuildChronian(w);

            // The player, his camera and pointer, and his purse.
            w.Player = new GameObject("Player");
            w.Player.AddComponent<PlayerControllerMirror>();
            w.Player.AddComponent<SaveableObject>().sceneIndex = 0;
            w.Camera = Child(w.Player, "Main Camera");
            w.Camera.tag = "MainCamera";
            w.Camera.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            w.Camera.AddComponent<Camera>();
            w.Camera.AddComponent<GoPointer>();
            PlayerGold.currency = new[] { 5000, 5000, 5000, 5000 };
            GameState.playing = true;
            GameState.justStarted = GameState.sleeping = false;
            GameState.currentBoat = null;
            return w;
        }

        /// <summary>A Norvotec sloop: hull, deck, keel, rudder, float points, mass, damage, a mast with its
        /// start sail, the embark trigger and its walk collider, and the cabin hatch with its walk collider.
        /// Afloat, her body is free and rides at y 0 on her float points; else it is held steady.</summary>
        private static void BuildBoat(GameObject boat, int sceneIndex, GameObject sailPrefab, bool afloat)
        {
            var body = boat.AddComponent<Rigidbody>();
            body.isKinematic = !afloat;
            body.useGravity = afloat;
            body.mass = 4000f;
            body.drag = 0.2f;
            body.angularDrag = 1f;
            boat.AddComponent<SaveableObject>().sceneIndex = sceneIndex;
            boat.AddComponent<BoatDamage>();
            boat.AddComponent<BoatMass>();
            boat.AddComponent<BoatKeel>();
            var hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.name = "hull";
            hull.layer = 12;
            hull.transform.SetParent(boat.transform, false);
            hull.transform.localPosition = new Vector3(0f, 0.2f, 2f);
            hull.transform.localScale = new Vector3(5.8f, 1.6f, 13f);
            Object.DestroyImmediate(hull.GetComponent<Collider>());
            hull.AddComponent<MeshCollider>().sharedMesh = hull.GetComponent<MeshFilter>().sharedMesh;
            hull.AddComponent<Crest.RegisterClipSurfaceInput>();
            var walkCols = Model(Child(boat, "walk cols"));
            var deck = Child(walkCols, "deck").AddComponent<BoxCollider>();
            deck.center = new Vector3(2f, 0.9f, 0f);
            deck.size = new Vector3(12.6f, 0.1f, 5.6f);
            var walk = Child(walkCols, "cabin_hatch").AddComponent<BoxCollider>();
            walk.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);   // laid back square to her own frame
            walk.center = new Vector3(0f, -0.3f, 0f);
            walk.size = new Vector3(1.341f, 2.18f, 0.9f);
            // Her embark trigger reaches down to her hull's bottom: in her cabin he is aboard.
            Embark(Model(Child(boat, "GUN'")), new Vector3(2f, 1.2f, 0f), new Vector3(13.2f, 3.6f, 6f), walkCols.transform);
            FloatPoints(boat, 1.2f, 3.5f);
            Child(boat, "rudder").AddComponent<Rudder>().transform.localPosition = new Vector3(0f, -0.5f, -4.5f);
            var mastNode = Child(boat, "mast");
            mastNode.transform.localPosition = new Vector3(0f, 1f, 0.5f);
            var spar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            spar.name = "mast spar";
            spar.transform.SetParent(mastNode.transform, false);
            spar.transform.localPosition = new Vector3(0f, 4.5f, 0f);
            spar.transform.localScale = new Vector3(0.25f, 4.5f, 0.25f);
            var mast = mastNode.AddComponent<Mast>();
            mast.shipRigidbody = body;
            mast.startSailPrefab = sailPrefab;
            mast.startSailHeightOffset = 0f;
            boat.AddComponent<BoatRefs>().masts = new[] { mast };
            var hatch = Child(boat, "cabin_hatch");
            hatch.transform.localPosition = new Vector3(0f, 1f, -1.5f);
            hatch.AddComponent<GPButtonTrapdoor>();
            BuildSounds(boat);
            BuildFittings(boat, body, sailPrefab);
        }

        /// <summary>Four float points 1 m under her origin, this far abeam and fore and aft, together lifting g at
        /// 1 m deep: she rides at y 0.</summary>
        private static void FloatPoints(GameObject boat, float abeam, float along)
        {
            foreach (var at in new[] { new Vector3(-abeam, -1f, -along), new Vector3(abeam, -1f, -along), new Vector3(-abeam, -1f, along), new Vector3(abeam, -1f, along) })
            {
                var point = Child(boat, "float point").AddComponent<Buoyancy>();
                point.transform.localPosition = at;
                point.magnitude = 9.81f / 4f;
                point.dampCoeff = 1.5f;
            }
        }

        /// <summary>The gaff sail prefab: its canvas, and the reefing rope that lets it out.</summary>
        private static GameObject BuildSail()
        {
            var sail = new GameObject("SAIL gaff (prefab)");
            EngineLoop.MarkAsset(sail);
            var s = sail.AddComponent<Sail>();
            s.sailName = "gaff";
            BuildWindCenter(s);
            var cloth = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cloth.name = "sail cloth";
            Object.DestroyImmediate(cloth.GetComponent<Collider>());
            cloth.transform.SetParent(sail.transform, false);
            cloth.transform.localPosition = new Vector3(0f, 4.5f, -2f);
            cloth.transform.localScale = new Vector3(0.05f, 7f, 4f);
            // The sheet a ball passes through (a canvas hit), where the cloth is: the cloth has no collider of its own.
            var shadow = Child(sail, "wind shadow").AddComponent<BoxCollider>();
            shadow.center = cloth.transform.localPosition;
            shadow.size = cloth.transform.localScale + Vector3.right * 0.15f;
            var reef = Child(sail, "reef rope").AddComponent<RopeControllerSailReef>();
            reef.sail = s;
            reef.currentLength = 1f;
            sail.AddComponent<SailConnections>().reefController = reef;
            return sail;
        }

        /// <summary>The trigger that tells the game the player is aboard, and the walk colliders it hands him (on the
        /// walk layer, 13, which the pointer does not see).</summary>
        private static void Embark(GameObject parent, Vector3 center, Vector3 size, Transform walk)
        {
            foreach (Transform t in walk.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 13;
            var embark = Child(parent, "embark");
            embark.layer = 2;
            embark.tag = "EmbarkCol";
            var trigger = embark.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = center;
            trigger.size = size;
            embark.AddComponent<BoatEmbarkCollider>().walkCollider = walk;
        }

        /// <summary>Lays a part in her hull model's frame, as the plug-in's baked poses have it: its +X her bow
        /// (her +Z), +Y up.</summary>
        private static GameObject Model(GameObject part)
        {
            part.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            return part;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
