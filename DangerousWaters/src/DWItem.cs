using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DangerousWaters
{
    /// <summary>
    /// The mark on every item of ours - gun, swivel, shot, canister, keg or crate - and the
    /// catalogue behind them: names, prices, masses and models, and what is done with them.
    /// </summary>
    internal class DWItem : MonoBehaviour
    {
        // kind, count, salePrice, slotId and stall are public so Unity copies them onto every
        // copy of a template (the game's own spawner and save loader make those).
        public ItemKind kind;
        /// <summary>Charges left in a keg; 1 for everything else.</summary>
        public int count = 1;
        /// <summary>The price while she is stock on a frozen booth; 0 once she is owned or loose.</summary>
        public int salePrice;
        /// <summary>Her berth on the booth, "Kind#seq".</summary>
        public string slotId;
        public DWMerchant stall;
        /// <summary>Saved by the game's own SaveablePrefab save, so our item file leaves her out (FileKeeps aside).</summary>
        internal bool _native;

        // Made by Spawn rather than by the game (the shop spawner or the save loader).
        private bool _spawned;
        private bool _registered;
        // Registered, and a game save has been taken since: the game's save holds her now.
        private bool _gameSaved;
        private bool _wasHeld;
        private bool _adoptTried;
        private float _nextLook;
        private ShipItem _ship;

        private static readonly List<DWItem> _live = new List<DWItem>();
        private static DWItem _carried;
        private static int _carriedFrame = -1;

        // ---------------------------------------------------------------- the kinds

        internal static bool IsKeg(ItemKind k) { return k == ItemKind.KegSmall || k == ItemKind.KegLarge; }
        /// <summary>Round shot of every calibre, and the swivel's canister.</summary>
        internal static bool IsShot(ItemKind k) { return k == ItemKind.Shot4 || k == ItemKind.Shot12 || k == ItemKind.Shot18 || k == ItemKind.Canister; }
        internal static bool IsSwivel(ItemKind k) { return k == ItemKind.SwivelGun || k == ItemKind.SwivelGunRail; }
        /// <summary>The carriage guns; swivels are not among them.</summary>
        internal static bool IsGunItem(ItemKind k) { return k == ItemKind.GunFalcon || k == ItemKind.GunChaser || k == ItemKind.GunGreat || k == ItemKind.GunSmasher; }
        internal static bool IsCrate(ItemKind k) { return DWCrates.IsOurs(k); }

        /// <summary>A small keg holds 25 charges, a large one 100.</summary>
        internal static int KegCharges(ItemKind k)
        {
            return k == ItemKind.KegLarge ? 100 : (k == ItemKind.KegSmall ? 25 : 0);
        }

        // The calibre of a gun item; Royal is listed as GunGreat.
        internal static GunType GunOf(ItemKind k)
        {
            switch (k)
            {
                case ItemKind.GunFalcon: return GunType.Falcon;
                case ItemKind.GunChaser: return GunType.Chaser;
                case ItemKind.GunGreat: return GunType.Royal;
                default: return GunType.Smasher;
            }
        }

        // The gun whose ball a round shot is: 4 lb the Falcon's, 12 lb the Chaser's, 18 lb the Royal's.
        private static GunType BallOf(ItemKind k)
        {
            return k == ItemKind.Shot4 ? GunType.Falcon : (k == ItemKind.Shot12 ? GunType.Chaser : GunType.Royal);
        }

        private static int Pounds(ItemKind k)
        {
            return k == ItemKind.Shot4 ? 4 : (k == ItemKind.Shot12 ? 12 : 18);
        }

        private static string SwivelModel(ItemKind k)
        {
            return k == ItemKind.SwivelGunRail ? "DW_SWIVEL_RAIL" : "DW_SWIVEL_DECK";
        }

        internal static string NameOf(ItemKind k)
        {
            if (IsGunItem(k)) return GunSpecs.Of(GunOf(k)).display;
            if (IsCrate(k)) return DWCrates.Of(k).display;
            switch (k)
            {
                case ItemKind.Canister: return "canister";
                case ItemKind.KegSmall: return "small powder keg";
                case ItemKind.KegLarge: return "large powder keg";
                case ItemKind.SwivelGun: return "swivel gun";
                case ItemKind.SwivelGunRail: return "rail swivel gun";
                default: return Pounds(k) + " lb shot";
            }
        }

        /// <summary>What she costs in gold, before GoldToValue turns it into item value.</summary>
        internal static float GoldOf(ItemKind k)
        {
            if (IsGunItem(k)) return GunSpecs.GoldOf(GunOf(k));
            if (IsCrate(k)) return DWCrates.ValueOf(k);
            switch (k)
            {
                case ItemKind.Canister: return DWConfig.PriceCanister != null ? DWConfig.PriceCanister.Value : 0.08f;
                case ItemKind.KegSmall: return DWConfig.PriceKegSmall != null ? DWConfig.PriceKegSmall.Value : 3;
                case ItemKind.KegLarge: return DWConfig.PriceKegLarge != null ? DWConfig.PriceKegLarge.Value : 8;
                case ItemKind.SwivelGun:
                case ItemKind.SwivelGunRail: return DWConfig.PriceSwivel != null ? DWConfig.PriceSwivel.Value : 7;
                default:
                    // A ball is priced by her weight of iron: a 4 lb ball at 0.01 is 0.04 gold.
                    return Pounds(k) * (DWConfig.ShotGoldPerPound != null ? DWConfig.ShotGoldPerPound.Value : 0.01f);
            }
        }

        /// <summary>The price in the game's item value: gold x GoldToValue, so the Falcon's 11 is 2761 at 251.</summary>
        internal static int PriceOf(ItemKind k)
        {
            int perGold = DWConfig.GoldToValue != null ? DWConfig.GoldToValue.Value : 251;
            return Mathf.RoundToInt(GoldOf(k) * perGold);
        }

        internal static float MassKgOf(ItemKind k)
        {
            const float Lb = 0.4536f;
            if (IsCrate(k))
            {
                DWCrates.Spec s = DWCrates.Of(k);
                return DWCrates.EmptyMassKg(k) + s.rounds * MassKgOf(s.holds);
            }
            switch (k)
            {
                // The weights on the old hand's cards.
                case ItemKind.GunGreat: return 3000 * Lb;
                case ItemKind.GunSmasher: return 1000 * Lb;
                case ItemKind.GunChaser: return 1500 * Lb;
                case ItemKind.GunFalcon: return 800 * Lb;
                case ItemKind.SwivelGun:
                case ItemKind.SwivelGunRail: return 100 * Lb;
                // "2 lbs Grape".
                case ItemKind.Canister: return 2 * Lb;
                // A pound of powder a charge.
                case ItemKind.KegSmall:
                case ItemKind.KegLarge: return KegCharges(k) * Lb;
                default: return GunSpecs.Of(BallOf(k)).shotKg;
            }
        }

        // ---------------------------------------------------------------- models

        /// <summary>True when the swivel's model is in the dwpirates bundle.</summary>
        internal static bool SwivelAvailable()
        {
            return DWBundle.LoadGunModel(SwivelModel(ItemKind.SwivelGun)) != null;
        }

        /// <summary>
        /// A crate waits for the game's crate and for the template of what it holds; a swivel for
        /// her bundle model. Guns, shot and kegs can always be built.
        /// </summary>
        internal static bool VisualSourceReady(ItemKind k)
        {
            if (IsCrate(k)) return DWCrates.DonorReady(k) && DWPrefabs.HasTemplate(DWCrates.Of(k).holds);
            if (IsSwivel(k)) return DWBundle.LoadGunModel(SwivelModel(k)) != null;
            return true;
        }

        /// <summary>
        /// The bare model of a kind, named <paramref name="name"/>, with no ShipItem on it. Null for a
        /// crate, or when the model is not to be had.
        /// </summary>
        internal static GameObject BuildBareVisual(ItemKind k, string name)
        {
            GameObject go = null;
            try
            {
                if (IsGunItem(k)) go = BuildGun(GunOf(k), name);
                else if (IsSwivel(k)) go = BuildSwivel(k);
                else if (IsShot(k) || IsKeg(k)) go = BuildStore(k);
                if (go != null) go.name = name;
                return go;
            }
            catch (Exception e) { DWLog.Warn("Model for " + k + ": " + e.Message); return null; }
        }

        // The bundle's gun to the spec's recipe, or a plain stand-in when the bundle lacks her.
        private static GameObject BuildGun(GunType t, string name)
        {
            GunSpecs.Spec s = GunSpecs.Of(t);
            GameObject model = DWBundle.LoadGunModel(s.modelKey);
            GameObject go;
            if (model != null)
            {
                go = Object.Instantiate(model);
                DWBundle.RepairShadersOn(go);
            }
            else
            {
                go = StandInGun();
                DWLog.Info("Gun model '" + s.modelKey + "' is not in the dwpirates bundle - " + s.display + " built as a plain stand-in.");
            }
            go.name = name;
            go.transform.localScale = go.transform.localScale * s.uniformScale;

            Transform barrel = Part(go, "barrel", "tube");
            if (barrel != null)
            {
                // Her length runs along the barrel mesh's longest axis, her girth across it.
                MeshFilter mf = barrel.GetComponentInChildren<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    Vector3 size = mf.sharedMesh.bounds.size;
                    int axis = (size.x >= size.y && size.x >= size.z) ? 0 : (size.y >= size.z ? 1 : 2);
                    Vector3 sc = barrel.localScale;
                    for (int i = 0; i < 3; i++) sc[i] *= i == axis ? s.lengthScale : s.girthScale;
                    barrel.localScale = sc;
                }
                GunSpecs.UnsquashBarrel(go.transform, barrel, s.vSquash);
            }
            DWMuzzleBore.Apply(go, t);
            if (t == GunType.Smasher) DWWood.DressCarronade(go);
            else DWWood.DressCarriage(go);
            // The Falcon wears bronze.
            if (t == GunType.Falcon) Bronze(barrel);
            return go;
        }

        // A carriage and a barrel, with a Muzzle at the barrel's mouth, for a gun with no model.
        private static GameObject StandInGun()
        {
            GameObject go = new GameObject();
            GameObject carriage = GameObject.CreatePrimitive(PrimitiveType.Cube);
            carriage.name = "carriage";
            carriage.transform.SetParent(go.transform, false);
            carriage.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            carriage.transform.localScale = new Vector3(0.7f, 0.4f, 1.3f);
            // A cylinder stands on its y axis; laid over, that axis runs forward. It is 2 long,
            // so 0.8 makes a 1.6 m barrel.
            GameObject barrel = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            barrel.name = "barrel";
            barrel.transform.SetParent(go.transform, false);
            barrel.transform.localPosition = new Vector3(0f, 0.6f, 0.1f);
            barrel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            barrel.transform.localScale = new Vector3(0.3f, 0.8f, 0.3f);
            GameObject muzzle = new GameObject("Muzzle");
            muzzle.transform.SetParent(barrel.transform, false);
            // The barrel's tip, facing the gun's forward.
            muzzle.transform.localPosition = new Vector3(0f, 1f, 0f);
            muzzle.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            return go;
        }

        private static GameObject BuildSwivel(ItemKind k)
        {
            GameObject model = DWBundle.LoadGunModel(SwivelModel(k));
            if (model == null) return null;
            GameObject go = Object.Instantiate(model);
            DWBundle.RepairShadersOn(go);
            // The swivel wears bronze.
            Bronze(Part(go, "swivel_barrel", null));
            return go;
        }

        // Shot is an iron ball of her calibre, a canister a tin, a keg a wooden cask.
        private static GameObject BuildStore(ItemKind k)
        {
            GameObject go;
            Material mat;
            if (IsKeg(k))
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                float big = k == ItemKind.KegLarge ? 1.5f : 1f;
                go.transform.localScale = new Vector3(0.34f * big, 0.22f * big, 0.34f * big);
                mat = DWWood.Wood();
            }
            else if (k == ItemKind.Canister)
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                go.transform.localScale = new Vector3(0.1f, 0.07f, 0.1f);
                mat = DWWood.Metal();
            }
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.transform.localScale = Vector3.one * GunSpecs.Of(BallOf(k)).shotDia;
                mat = DWWood.CastIron();
            }
            Renderer r = go.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = mat;
            return go;
        }

        // The first part whose name holds either word, the root left out.
        private static Transform Part(GameObject root, string a, string b)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == root.transform) continue;
                string n = t.name.ToLowerInvariant();
                if (n.Contains(a) || (b != null && n.Contains(b))) return t;
            }
            return null;
        }

        // Brass tint and metal on every renderer of a barrel.
        private static void Bronze(Transform barrel)
        {
            if (barrel == null) return;
            float metal = DWConfig.BrassMetallic != null ? Mathf.Clamp01(DWConfig.BrassMetallic.Value) : 0.85f;
            foreach (Renderer r in barrel.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color")) m.color = DWWood.Brass;
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
                }
                r.materials = mats;
            }
        }

        // ---------------------------------------------------------------- making and finding items

        /// <summary>
        /// A live item at <paramref name="worldPos"/>, loose and unpriced; the caller parents it.
        /// A copy of her saveable template when there is one, else built here as the game's own
        /// kind of item, else our hand-rolled one.
        /// </summary>
        internal static DWItem Spawn(ItemKind k, Vector3 worldPos)
        {
            GameObject go = DWPrefabs.Make(k, worldPos);
            if (go == null)
            {
                GameObject visual = BuildBareVisual(k, "DW_" + k);
                if (visual == null) visual = new GameObject();
                go = DWNativeItem.Create(k, worldPos, visual);
                // Create leaves the visual named and placed when it cannot dress it.
                if (go == null) go = visual;
            }
            DWItem it = go.GetComponent<DWItem>();
            if (it == null)
            {
                it = go.AddComponent<DWItem>();
                it.kind = k;
                it.count = IsKeg(k) ? KegCharges(k) : 1;
            }
            it.salePrice = 0;
            it._spawned = true;
            // She carries her save number now; she joins the game's save once she is known to be loose.
            it._native = DWNativeItem.IsNative(go) && DWNativeItem.EnsureSaveable(go, k);
            return it;
        }

        /// <summary>One we made loose that no game save holds yet: our item file keeps her line.</summary>
        internal bool FileKeeps { get { return _spawned && !_gameSaved && !Stock; } }

        /// <summary>
        /// The game is saving: the loose items registered with it are in its save from now on, so
        /// their lines leave our item file at once (a quit after the save must not make them twice).
        /// </summary>
        internal static void GameSaving()
        {
            bool taken = false;
            foreach (DWItem it in _live)
                if (it != null && it._registered && !it._gameSaved) { it._gameSaved = true; taken = true; }
            if (taken) DWItemSaves.SaveAll();
        }

        /// <summary>Our item on the object or a parent of it; null when it is not ours.</summary>
        internal static DWItem Recognise(GameObject go)
        {
            return go != null ? go.GetComponentInParent<DWItem>() : null;
        }

        /// <summary>
        /// Hands an item to a gun. True when she took it; <paramref name="ate"/> when the item is
        /// used up.
        /// </summary>
        internal static bool FeedGun(DWGunBase gun, DWItem item, out bool ate)
        {
            ate = false;
            DWDeckGun deck = gun as DWDeckGun;
            if (deck != null) return deck.TryFeed(item, out ate);
            DWCannon swivel = gun as DWCannon;
            if (swivel != null) return swivel.TryFeed(item, out ate);
            return false;
        }

        /// <summary>
        /// The hull an item rides: the boat a ShipItem says she is in, else the root she hangs
        /// under. Null for null, and for anything that is not a rigid hull (ashore).
        /// </summary>
        internal static Transform BoatOf(Transform t)
        {
            if (t == null) return null;
            Transform boat = DWNativeItem.BoatOfNative(t.gameObject);
            boat = DWGunSaves.BoatRootOf(boat != null ? boat : t);
            return boat != null && boat.GetComponent<Rigidbody>() != null ? boat : null;
        }

        /// <summary>
        /// Ctrl+Alt+X: every deck gun and carronade the player owns goes, from the world and from
        /// the saves. Booth stock, swivels, shot and crates stay.
        /// </summary>
        internal static void PurgeOwnedGuns()
        {
            int gone = 0;
            foreach (DWItem it in _live.ToArray())
            {
                if (it == null || !IsGunItem(it.kind) || !it.Owned) continue;
                DWNativeItem.Discard(it.gameObject);
                gone++;
            }
            DWItemSaves.SaveSoon();
            DWLog.Info("PURGE: " + gone + " owned gun(s) removed from the world and the saves.");
            DWNotify.Show(gone > 0 ? "Removed " + gone + " gun(s) you owned." : "You own no deck guns to remove.", 4f);
        }

        /// <summary>LeftControl or RightControl is held, so a plain F does not fire under a Ctrl chord.</summary>
        internal static bool CtrlHeld
        {
            get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); }
        }

        /// <summary>The item of ours in the game pointer's hand, or null. Looked up once a frame.</summary>
        internal static DWItem Carried
        {
            get
            {
                if (_carriedFrame == Time.frameCount) return _carried;
                _carriedFrame = Time.frameCount;
                _carried = null;
                if (!DWNativeItem.HandsFull()) return null;
                foreach (DWItem it in _live)
                    if (it != null && DWNativeItem.IsHeld(it.gameObject)) { _carried = it; break; }
                return _carried;
            }
        }

        internal static bool Carrying { get { return Carried != null; } }

        // Priced, tied to a stall, or standing on a booth.
        private bool Stock
        {
            get { return salePrice > 0 || stall != null || GetComponentInParent<DWMerchant>() != null; }
        }

        // The player's: unpriced, tied to no stall, and bought (the game's own kind of item) or
        // off the booths (our hand-rolled one).
        private bool Owned
        {
            get { return salePrice == 0 && stall == null && (_native ? DWNativeItem.IsSold(gameObject) : GetComponentInParent<DWMerchant>() == null); }
        }

        // ---------------------------------------------------------------- the item herself

        private void Awake()
        {
            _live.Add(this);
            _native = DWNativeItem.IsNative(gameObject);
            _ship = GetComponent<ShipItem>();
        }

        // A keg's charges ride in the game's save as the part of her still full; one the game made reads hers back.
        private void Start()
        {
            if (!_spawned && _ship != null && IsKeg(kind)) count = Mathf.RoundToInt(_ship.amount * KegCharges(kind));
        }

        private void LateUpdate()
        {
            if (_ship != null && IsKeg(kind)) _ship.amount = (float)count / KegCharges(kind);
        }

        private void OnDestroy()
        {
            _live.Remove(this);
        }

        private void Update()
        {
            // Four looks a second are enough for sales, drops and mounting.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 0.25f;

            if (_spawned)
            {
                // One we made loose (a restored item) is the player's and goes into the game's save;
                // booth stock stays unsold and out of it, since the booth lays it out again.
                if (_native && !_registered && !Stock)
                {
                    _registered = true;
                    // Her line stays in our item file until a game save takes her (GameSaving).
                    DWNativeItem.RegisterForSave(gameObject);
                    if (!DWNativeItem.IsSold(gameObject)) DWNativeItem.SetSold(gameObject, true);
                }
                if (salePrice > 0 && stall != null)
                {
                    // Stock the game's shop does not know: an unpaid ware set down walks back to her berth.
                    bool held = DWNativeItem.IsHeld(gameObject);
                    if (_wasHeld && !held)
                    {
                        DWLog.Info("'" + NameOf(kind) + "' set down unpaid - back to her berth " + slotId + ".");
                        stall.ReturnItem(this);
                    }
                    _wasHeld = held;
                }
            }
            else if (salePrice > 0 && _native && DWNativeItem.IsSold(gameObject))
            {
                // Bought through the game's shop: she is the player's now, and the spawner restocks the berth.
                DWLog.Info("Booth: the " + NameOf(kind) + " (" + slotId + ") was bought.");
                salePrice = 0;
                stall = null;
            }

            // A bought swivel set on a boat becomes a gun that is laid and loaded where she stands.
            if (IsSwivel(kind) && !_adoptTried && Owned && !DWNativeItem.IsHeld(gameObject))
            {
                Transform boat = BoatOf(transform);
                if (boat == null) return;
                _adoptTried = true;
                DWCannon gun = GetComponent<DWCannon>();
                if (gun != null) return;
                gun = gameObject.AddComponent<DWCannon>();
                if (!gun.AdoptItem(kind, boat)) Destroy(gun);
            }
        }
    }
}
