/*
 * Places a swivel gun on a boat in one of three ways: in front of the camera by hotkey (Spawn), at
 * a saved local pose (SpawnAt), or by rigging the model of a swivel item already aboard
 * (AdoptItem). BuildGeometry takes a mesh from the saved asset or from a fresh cut and has
 * GunParts split it. It hangs the yoke on the root and the barrel, handle and grip under an
 * elevating pivot, then adds a muzzle, a post and a clickable handle that FitButtons fits with
 * grab and fire buttons, retrying from Update. While carried, Update keeps the gun in front of the
 * camera and pitches the pivot; setting it down hands it to the body beneath and saves. Loading is
 * keg first, then canister, through TryFeed, either by hand or by auto-load from the boat's
 * stores, with charge kept in step with the base class's _loaded flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters {

    // Le Requin's swivel gun. It is built from a saved swivel model, or cut fresh from the boat, and
    // then split into yoke, barrel, handle and grip so the barrel can be laid while the yoke stays put.
    public class DWCannon : DWGunBase {

        // Everything that elevates hangs under one transform that is rotated to lay her.
        private Transform _pivot;
        /// <summary>
        /// The point that shots and blast effects start from; it is a child of the pivot, so it
        /// follows elevation.
        /// </summary>
        private Transform _muzzle;
        /// <summary>
        /// Kept so its description can change with carry state; it stays null until FitButtons
        /// succeeds.
        /// </summary>
        private DWCannonGrabButton _grab;
        /// <summary>
        /// True while the gun follows the camera. Busy reports it so laying is blocked, and TryFeed
        /// refuses to load.
        /// </summary>
        bool _carried;

        /// <summary>
        /// The loading sequence: a keg moves Empty to Powdered, then a canister moves Powdered to
        /// Loaded.
        /// </summary>
        internal enum Charge { Empty, Powdered, Loaded }
        internal Charge charge = Charge.Empty;

        /// <summary>
        /// Clamps elevation both up and down, both in Update while carried and, through
        /// MaxElevation, in LayToLook.
        /// </summary>
        const float MaxElevationDeg = 60f;

        // The gun stands on a post above the deck; this is the default height of the yoke over it.
        internal const float DeckMountHeight = 0.82f;
        /// <summary>
        /// How far the post reaches below the gun's origin; zero puts the foot plate at the origin.
        /// </summary>
        internal const float DeckPostSink = 0f;

        const float SwivelSize = 0.5f;
        /// <summary>
        /// Scale handed to GunBlast and the muzzle light for the dry-fire effects.
        /// </summary>
        const float SwivelBlast = 0.9f;

        /// <summary>
        /// Static and set only around the BuildGeometry call in Spawn, so the shift-to-cut choice
        /// never applies to SpawnAt remounts.
        /// </summary>
        static bool _byHotkey;

        /// <summary>
        /// The object that carries the pick collider and both buttons, normally the barrel.
        /// </summary>
        private GameObject _handle;
        /// <summary>
        /// Set by BuildHandles while the buttons still have to be fitted; cleared on success or
        /// after the last allowed try.
        /// </summary>
        private bool _needButtons;
        private float _nextFit;
        /// <summary>
        /// Counts failed fitting attempts toward the limit of 12 in FitButtons.
        /// </summary>
        private int _fitTries;

        // The barrel itself, found when the gun is built (and again for a gun adopted from an item).
        private GameObject _barrelObj;

        // Only one gun is carried at a time.
        public static DWCannon CurrentCarried;

        /// <summary>
        /// Returns the new gun, or null after destroying the half-built object when no model can be
        /// built. When there is a camera, the passed lookDir is replaced by the camera's flattened
        /// forward.
        /// </summary>
        public static DWCannon Spawn(Transform boat, Vector3 lookDir) {
            // Parent it to the boat's root body, not to whatever child was handed in.
            Transform floatingOrigin = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
            Transform boatRoot = boat;
            // Climbs parents until the next one is null or the floating origin, at most 20 steps,
            // so the gun joins the object just under the floating origin.
            for (int guard = 0; boatRoot.parent != null && boatRoot.parent != floatingOrigin && guard++ < 20; boatRoot = boatRoot.parent) { }

            var go = new GameObject("DW_Cannon");
            go.transform.SetParent(boatRoot, true);

            // Used only when there is no main camera; with a camera the position is replaced
            // below.
            Vector3 pos = GameState.currentBoat.position;
            Vector3 fwd;

            Camera cam = Camera.main;
            if (cam != null) {
                // In front of the camera and below eye level, facing the way the player looks.
                fwd = cam.transform.forward; fwd.y = 0f; fwd.Normalize();
                pos = cam.transform.position + fwd * 2.2f;
                pos.y = cam.transform.position.y - 1.2f;
                lookDir = fwd;
            }
            // The look direction is flattened. If almost nothing is left, the boat's forward is
            // used: (0, 1, 0.05) flattens to squared length 0.0025, which is under 0.01.
            go.transform.position = pos; lookDir.y = 0f;
            if (lookDir.sqrMagnitude < 0.01f) lookDir = boatRoot.forward;
            go.transform.rotation = Quaternion.LookRotation(lookDir.normalized, Vector3.up);

            var gun = go.AddComponent<DWCannon>();
            _byHotkey = true;
            bool built = gun.BuildGeometry();
            _byHotkey = false;

            if (!built) {
                // A gun that cannot be built is not placed.
                UnityEngine.Object.Destroy(go);
                DWLog.Warn("No carronade found - nothing spawned.");
                // The message differs by whether a saved swivel asset exists, since without one
                // there is nothing to build from unless a fresh cut succeeds.
                DWNotify.Show(SwivelGunAsset.Exists ? "Could not mount the swivel gun." : "No swivel gun saved yet.\nCarve one aboard Le Requin's\nbow guns first.", 6f);
                return null;
            }

            DWLog.Info("Swivel gun placed. Alt+F to carry, F to aim, click to load then fire.");
            DWNotify.Show("Swivel gun rigged.\nalt+F to move it.", 4f);
            // Records the new gun so it is remounted by SpawnAt later.
            DWGunSaves.SaveAll();
            return gun;
        }

        // Put one at an exact saved position on a boat.
        public static DWCannon SpawnAt(Transform boatRoot, Vector3 localPos, Quaternion localRot) {
            return SpawnAt(boatRoot, localPos, localRot, DeckMountHeight, DeckPostSink);
        }

        /// <summary>
        /// The position and rotation are local to boatRoot (worldPositionStays is false). Returns
        /// null for a null root or a failed build.
        /// </summary>
        public static DWCannon SpawnAt(Transform boatRoot, Vector3 localPos, Quaternion localRot, float mountHeight, float postSink) {
            if (boatRoot == null) return null;

            DWFitting.Report(boatRoot, "before swivel");

            var go = new GameObject("DW_Cannon");
            go.transform.SetParent(boatRoot, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;

            var gun = go.AddComponent<DWCannon>();
            // Must be set before BuildGeometry, which reads both to place the yoke and size the
            // post.
            gun._mountHeight = mountHeight;
            gun._postSink = postSink;
            if (!gun.BuildGeometry()) {
                UnityEngine.Object.Destroy(go);
                DWLog.Warn("Could not remount a saved swivel gun - no model available.");
                return null;
            }

            DWFitting.Report(boatRoot, "after swivel");
            return gun;
        }

        // ---------------------------------------------------------------- geometry

        bool BuildGeometry() {
            // Holding shift while spawning by hotkey cuts a fresh model instead of using the saved one.
            bool cut = _byHotkey && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            // The saved asset is tried first; a fresh cut happens only when shift is held on a
            // hotkey spawn or the asset yields nothing.
            var cloned = cut ? null : SwivelGunAsset.Build(transform);
            float barrel, girth;

            if (cloned != null) {
                barrel = SwivelGunAsset.BarrelLength;
                girth = SwivelGunAsset.Girth;
            } else {
                if (cut) DWLog.Info("SHIFT held - cutting a fresh swivel gun off Le Requin.");
                // Clears any earlier cut. LastValid then decides between the measured barrel
                // length and girth and the defaults of 1.4 and 0.4.
                SwivelGunModel.Reset();
                cloned = SwivelGunModel.CloneVisual(transform);
                if (cloned == null) {
                    DWLog.Warn("No swivel gun saved yet - stand at Le Requin's bow guns to cut one.");
                    return false;
                }
                barrel = SwivelGunModel.LastValid ? SwivelGunModel.LastBarrelLength : 1.4f;
                girth = SwivelGunModel.LastValid ? SwivelGunModel.LastGirth : 0.4f;

                // Cache for next time.
                var liveFilter = cloned.GetComponent<MeshFilter>();
                var liveRend = cloned.GetComponent<Renderer>();
                // Saves the mesh, material and measurements, so later builds, SpawnAt remounts
                // included, take the asset path instead of cutting again.
                if (liveFilter != null && liveFilter.sharedMesh != null)
                    SwivelGunAsset.Save(liveFilter.sharedMesh, liveRend != null ? liveRend.sharedMaterial : null, barrel, girth);
            }

            _barrelLength = barrel;
            var cMf = cloned.GetComponentInChildren<MeshFilter>();
            // The split point handed to GunParts.Split is 22% of the barrel length, with a floor
            // of 0.25. A 1.4 barrel gives 0.308; a 1.0 barrel gives 0.22, raised to 0.25.
            float junction = Mathf.Max(0.25f, barrel * 0.22f);
            // With no mesh the dictionary is empty, and the build fails at the count check below.
            Dictionary<GunParts.Part, Mesh> parts = cMf != null && cMf.sharedMesh != null
                ? GunParts.Split(cMf.sharedMesh, junction, barrel)
                : new Dictionary<GunParts.Part, Mesh>();

            // The parts carry their own meshes, so the source object is thrown away.
            UnityEngine.Object.Destroy(cloned);

            if (parts.Count == 0) {
                DWLog.Warn("Could not split the swivel gun into parts.");
                return false;
            }

            Vector3 mount = new Vector3(0f, _mountHeight, 0f);
            // Shifts the parts so GunParts.Foot lands at (0, mount height, 0) in the gun's root
            // frame.
            Vector3 underYoke = mount - GunParts.Foot;

            // The yoke stays put; it is never rotated.
            AddPart(parts, GunParts.Part.Yoke, transform, underYoke);

            var pivotGo = new GameObject("DW_CannonPivot");
            pivotGo.transform.SetParent(transform, false);
            // The pivot sits at the mesh's own pivot point, moved by the same offset as the yoke.
            pivotGo.transform.localPosition = GunParts.Pivot + underYoke;
            _pivot = pivotGo.transform;

            // These hang in the pivot's frame.
            Vector3 hang = -GunParts.Pivot;
            // Null when the split produced no barrel; BuildHandles then falls back to an empty
            // handle object.
            _barrelObj = AddPart(parts, GunParts.Part.Barrel, _pivot, hang);
            AddPart(parts, GunParts.Part.Handle, _pivot, hang);
            AddPart(parts, GunParts.Part.Grip, _pivot, hang);

            var muzzleGo = new GameObject("DW_Muzzle");
            muzzleGo.transform.SetParent(_pivot, false);
            // Puts the muzzle 5 cm past the barrel tip in the pivot's frame. A tip at z 1.5 with
            // the pivot at z 0.3 gives local z 1.25.
            muzzleGo.transform.localPosition = new Vector3(0f, 0f, GunParts.BarrelMaxZ - GunParts.Pivot.z + 0.05f);
            _muzzle = muzzleGo.transform;
            DWLog.Info("Muzzle placed: barrel tip z=" + GunParts.BarrelMaxZ.ToString("0.00") + ", pivot z=" + GunParts.Pivot.z.ToString("0.00") + ", muzzle local z=" + muzzleGo.transform.localPosition.z.ToString("0.00") + " (should sit just past the tip).");

            // The post runs from its foot up to the mount height, the underside of the yoke.
            BuildPost(girth, _mountHeight);
            BuildHandles(barrel, girth);
            return true;
        }

        /// <summary>
        /// The barrel gets polished brass, the grip matte rope colour, and every other part (yoke,
        /// handle) iron. Each call makes a new Material.
        /// </summary>
        static Material MetalFor(GunParts.Part which) {
            switch (which) {
                case GunParts.Part.Barrel: return Polished();
                case GunParts.Part.Grip: return FlatMetal(Rope, 0.06f, 0f);
                default: return FlatMetal(Iron, 0.35f, 0.85f);
            }
        }

        /// <summary>
        /// Returns null and adds nothing when the part is absent or its mesh is null.
        /// </summary>
        GameObject AddPart(Dictionary<GunParts.Part, Mesh> parts, GunParts.Part which, Transform parent, Vector3 offset) {
            Mesh mesh;
            if (!parts.TryGetValue(which, out mesh) || mesh == null) return null;
            var go = new GameObject("DW_Gun" + which.ToString());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = offset;
            go.AddComponent<MeshFilter>().mesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.material = MetalFor(which);
            return go;
        }

        // Polished brass for the barrel.
        static Material Polished() {
            var polished = FlatMetal(DWWood.Brass, 0.72f, 0.85f);
            polished.name = "DW_PolishedBrass";
            return polished;
        }

        // Standard where available, Diffuse otherwise.
        static Material FlatMetal(Color c, float smooth, float metal) {
            var shader = Shader.Find("Standard");
            // The Diffuse fallback takes only the colour; the glossiness and metallic values are
            // set only on Standard.
            var mat = shader != null ? new Material(shader) : new Material(Shader.Find("Diffuse"));
            mat.color = c;
            if (shader != null) { mat.SetFloat("_Glossiness", smooth); mat.SetFloat("_Metallic", metal); }
            return mat;
        }

        /// <summary>
        /// Turns on the button's useAltIcons when a bool field by that name exists on its type. Any
        /// failure is swallowed, leaving the button unchanged.
        /// </summary>
        static void ShowAltHint(GoPointerButton b) {
            if (b == null) return;
            try {
                var f = b.GetType().GetField("useAltIcons", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if (f != null && f.FieldType == typeof(bool)) f.SetValue(b, true);
            } catch { }
        }

        // Put our collider on the game's interactable layer, so the looking UI will agree there is something
        // to pick up.
        static void MatchGameInteractable(GameObject handle, Collider col) {
            // Stays at -1 when no suitable game button is found, which selects the fallback below.
            int matchLayer = -1;
            bool matchTrigger = true;
            // Copy the first game button with a collider; our own buttons are excluded by type.
            foreach (var game in UnityEngine.Object.FindObjectsOfType<GoPointerButton>()) {
                // Our own grab and fire buttons are skipped so the handle never copies itself. The
                // loop stops at the first game button that has a collider.
                if (game == null || game is DWCannonGrabButton || game is DWCannonFireButton) continue;
                var gc = game.GetComponent<Collider>();
                if (gc == null) continue;
                matchLayer = game.gameObject.layer;
                matchTrigger = gc.isTrigger;
                break;
            }
            if (matchLayer >= 0) {
                handle.layer = matchLayer;
                col.isTrigger = matchTrigger;
                DWLog.Info("Swivel gun handle matched to the game's interactables: layer " + matchLayer + " (" + LayerMask.LayerToName(matchLayer) + "), trigger=" + matchTrigger);
            } else {
                col.isTrigger = true;
                DWLog.Warn("No game interactable found to copy - handle left as a trigger.");
            }
        }

        /// <summary>
        /// Unity's cylinder primitive is 2 units tall and 1 unit wide. So the centre goes midway,
        /// the y scale is half the height, and x and z are the diameter. Foot 0 and top 0.82 give
        /// centre 0.41 and y scale 0.41; girth 0.4 gives a post 0.1 thick.
        /// </summary>
        void BuildPost(float girth, float topY) {
            float foot = -_postSink;
            // A top within 0.15 of the foot is replaced by the mount height less 0.25.
            if (topY <= foot + 0.15f) topY = _mountHeight - 0.25f;

            var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            post.name = "DW_CannonPost";
            // The primitive's collider is removed, so the handle's box is the only collider this
            // build adds.
            GameObject.Destroy(post.GetComponent<Collider>());
            post.transform.SetParent(transform, false);
            post.transform.localPosition = new Vector3(0f, (topY + foot) * 0.5f, 0f);
            post.transform.localScale = new Vector3(girth * 0.25f, (topY - foot) * 0.5f, girth * 0.25f);
            var postRend = post.GetComponent<MeshRenderer>();
            if (postRend != null) postRend.material = FlatMetal(Iron, 0.35f, 0.85f);

            // A thin foot plate at the bottom of the post.
            var pad = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pad.name = "DW_CannonFoot";
            GameObject.Destroy(pad.GetComponent<Collider>());
            pad.transform.SetParent(transform, false);
            // The cube primitive is 1 unit on a side, so this value is the plate's full width,
            // with a floor of 0.11; girth 0.4 gives 0.18.
            float padRadius = Mathf.Max(0.11f, girth * 0.45f);
            // Raised by half its 0.024 thickness so its underside sits at the foot.
            float padY = foot + 0.012f;
            pad.transform.localPosition = new Vector3(0f, padY, 0f);
            pad.transform.localScale = new Vector3(padRadius, 0.024f, padRadius);
            var padRend = pad.GetComponent<MeshRenderer>();
            if (padRend != null) padRend.material = FlatMetal(Iron, 0.35f, 0.85f);
            DWLog.Info("Gun post: deck to " + topY.ToString("0.00") + "m (underside of the yoke), sunk " + _postSink.ToString("0.00") + "m, " +
                       "on a " + padRadius.ToString("0.00") + "m foot plate at y " + padY.ToString("0.00") + ".");
        }

        // The handle is the barrel itself when there is one; its collider is sized off the barrel's bounds.
        void BuildHandles(float barrel, float girth) {
            var h = _barrelObj != null ? _barrelObj : new GameObject("DW_CannonHandle");
            if (_barrelObj == null) {
                h.transform.SetParent(transform, false);
                // With no barrel, an empty placeholder at 60% of the mount height carries the
                // collider and buttons.
                h.transform.localPosition = new Vector3(0f, _mountHeight * 0.6f, 0f);
                DWLog.Warn("No barrel to hang the prompt on - the gun will not highlight.");
            }
            var col = h.AddComponent<BoxCollider>();
            var cMf = h.GetComponent<MeshFilter>();
            if (cMf != null && cMf.sharedMesh != null) {
                var b = cMf.sharedMesh.bounds;
                // Padded around the barrel so the pick region is not one skin thick.
                Vector3 extra = new Vector3(Mathf.Max(0.3f, b.size.x * 0.6f), Mathf.Max(0.3f, b.size.y * 0.6f), Mathf.Max(0.12f, b.size.z * 0.1f));
                // The mesh bounds are in the handle's own local space, the same frame as the
                // collider, so the centre lines up.
                col.center = b.center; col.size = b.size + extra;
            } else {
                // No mesh: size the region from the gun's measurements, with a floor.
                float radius = Mathf.Max(0.7f, girth * 1.6f);
                col.size = new Vector3(radius, _mountHeight * 1.2f + girth, Mathf.Max(1f, barrel * 1.05f));
            }

            // Layer and trigger are matched after sizing, so the handle is picked the way the
            // game's own buttons are.
            MatchGameInteractable(h, col);

            _handle = h;
            _needButtons = true;
            // The first attempt is made at once; Update retries every half second while
            // _needButtons stays set.
            FitButtons();
        }

        // Adds the grab and fire buttons to the handle. If that fails (the boat may not have finished
        // loading) Update tries again, up to a limit.
        void FitButtons() {
            if (!_needButtons || _handle == null) return;
            try {
                var gb = _handle.AddComponent<DWCannonGrabButton>();
                // A null from AddComponent leaves _needButtons set, so Update tries again later.
                if (gb == null) return;
                var fb = _handle.AddComponent<DWCannonFireButton>();
                // The grab button is removed when the fire button fails, so a retry does not stack
                // a second grab button on the handle.
                if (fb == null) { UnityEngine.Object.Destroy(gb); return; }
                // Both buttons sit on the one handle and show the same hint.
                gb.cannon = this; gb.lookText = "swivel gun";
                gb.description = "alt+F  move\nE or right-click  aim";
                ShowAltHint(gb);
                fb.cannon = this; fb.lookText = "swivel gun";
                fb.description = "alt+F  move\nE or right-click  aim";
                ShowAltHint(fb);
                _grab = gb;
                _needButtons = false;
            } catch (Exception e) {
                DWLog.Warn("Fitting the swivel gun prompt: " + e.Message + " - will try again.");
            }
            // Twelve tries, the first at build time and the rest half a second apart, give up
            // after roughly six seconds.
            if (_needButtons && ++_fitTries >= 12) { _needButtons = false; DWLog.Warn("Gave up fitting the swivel gun prompt after " + _fitTries + " tries. The gun works; it simply will not highlight."); }
        }

        // The body the gun should join when set down: the boat the player is on if that is a body in the
        // world, otherwise whatever solid surface lies nearest below her. A root with no parent is refused.
        Transform BodyBeneath() {
            // The current boat's root wins when it has a parent; any exception falls through to
            // the raycast.
            try {
                if (GameState.currentBoat != null) {
                    Transform current = DWGunSaves.BoatRootOf(GameState.currentBoat);
                    if (current != null && current.parent != null) return current;
                }
            } catch { }
            try {
                // The ray starts 0.6 above the gun and runs 3 down, so it finds surfaces from 0.6
                // above to 2.4 below it.
                Vector3 from = transform.position + Vector3.up * 0.6f;
                // Inverting IgnoreRaycastLayer gives a mask of every other layer.
                RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, 3f, ~Physics.IgnoreRaycastLayer);
                float nearest = float.MaxValue;
                Transform hitTransform = null;
                foreach (RaycastHit hit in hits) {
                    // Triggers, the gun's own colliders (such as the handle box) and layer 12 are
                    // passed over; the nearest remaining hit decides.
                    if (hit.collider == null || hit.collider.isTrigger) continue;
                    if (hit.collider.GetComponentInParent<DWGunBase>() == this) continue;
                    if (hit.collider.gameObject.layer == 12) continue;
                    if (hit.distance < nearest) {
                        nearest = hit.distance;
                        hitTransform = hit.collider.transform;
                    }
                }
                if (hitTransform == null) return null;
                Transform body = DWGunSaves.BoatRootOf(hitTransform);
                if (body != null && body.parent == null) {
                    DWLog.Warn("Swivel set-down: the surface under her belongs to '" + body.name + "', which has no parent and so is not a body in the world. Refusing to hand her to it.");
                    return null;
                }
                return body;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Clears the aim and the base _loaded flag both on pick-up and on set-down. Update then
        /// turns a Loaded charge back to Empty, while a Powdered charge keeps its powder.
        /// </summary>
        internal override void ToggleCarry() {
            ClearAim();
            _loaded = false;
            _carried = !_carried;
            // A static field, so picking up any gun replaces the previous holder and setting one
            // down clears it.
            CurrentCarried = _carried ? this : null;
            if (_grab != null) {
                _grab.lookText = "swivel gun";
                _grab.description = _carried ? "alt+F  set down" : "alt+F  move";
            }
            if (_carried) {
                DWNotify.Show("Carrying the swivel gun.\nAlt+F to set it down.", 3f);
            } else {
                Transform home = DWGunSaves.BoatRootOf(transform);
                Transform body = BodyBeneath();
                // Reparents only when the body found differs from the root she already rides;
                // world pose is kept.
                if (body != null && body != home) {
                    transform.SetParent(body, true);
                    DWLog.Info("Swivel set down on '" + body.name + "' - she was still riding '" + (home != null ? home.name : "nothing") + "'.");
                } else if (body == null) {
                    DWLog.Warn("Swivel set down with no body to join - not aboard any vessel, and no ground under her either. She keeps '" + (home != null ? home.name : "no body") + "'. If she ghosts, this is why.");
                }
                // Saves on every set-down, whether or not she changed body.
                DWGunSaves.SaveAll();
            }
        }

        void Update() {
            // A loaded charge without the loaded flag is not a state that exists.
            if (!_loaded && charge == Charge.Loaded) charge = Charge.Empty;

            if (_needButtons && Time.time >= _nextFit) { _nextFit = Time.time + 0.5f; FitButtons(); if (!_needButtons) DWLog.Info("Swivel gun prompt fitted (the boat had not finished loading)."); }
            if (!_carried) return;
            Camera cam = Camera.main; if (cam == null) return;
            Vector3 fwd = cam.transform.forward; Vector3 flat = fwd; flat.y = 0f;
            // Looking almost straight up or down leaves too little horizontal direction, so the
            // gun holds still that frame.
            if (flat.sqrMagnitude < 0.01f) return;
            flat.Normalize();
            Vector3 p = cam.transform.position + flat * 2.2f; p.y = cam.transform.position.y - 1.2f;
            transform.position = p;
            transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
            // Elevation is the asin of the look's vertical part. fwd.y 0.5 gives 30°; fwd.y 0.9
            // gives about 64°, clamped to 60. The angle is negated because a positive x rotation
            // in Unity tips the nose down.
            float elev = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg, -MaxElevationDeg, MaxElevationDeg);
            if (_pivot != null) _pivot.localRotation = Quaternion.Euler(-elev, 0f, 0f);
        }

        static void Paint(GameObject go, Color c) {
            DWGunnery.Paint(go, c);
        }

        // -------------------------------------------------------------------- shot

        static readonly Color Iron = new Color(0.26f, 0.27f, 0.29f), Rope = new Color(0.62f, 0.51f, 0.33f);

        // Names of the dry-fire test steps, for the log.
        static readonly string[] LayerName = { "", "flame", "sparks", "powder grains", "jet smoke", "billow", "haze", "dribble", "splash", "muzzle LIGHT", "sound", "shot" };

        /// <summary>
        /// Tests one effect on the first DWCannon found. Any number outside 1 to 10, including 0
        /// and those past 11, falls to the last branch and throws pellets.
        /// </summary>
        public static void DryFire(int what) {
            DWCannon gun = null;
            foreach (var c in UnityEngine.Object.FindObjectsOfType<DWCannon>()) { gun = c; break; }
            if (gun == null || gun._muzzle == null) { DWNotify.Show("No swivel gun placed to test with.", 3f); return; }

            string name = (what >= 0 && what < LayerName.Length) ? LayerName[what] : "?";
            DWNotify.Show("TEST " + what + ": " + name, 3f);
            DWLog.Info("DRY FIRE " + what + ": " + name + " - ONLY this.");
            try {
                Vector3 mPos = gun._muzzle.position, fwd = gun._muzzle.forward;
                if (what >= 1 && what <= 8) {
                    GunBlast.FireLayer(what, mPos, fwd, SwivelBlast, gun.transform.parent, gun._muzzle);
                } else if (what == 9) {
                    GunBlast.LightOnly(mPos, fwd, SwivelBlast, gun._muzzle);
                } else if (what == 10) {
                    GunSound.Swivel(mPos);
                } else {
                    // The shot itself - grape, down the same path a real shot takes.
                    int n = DWConfig.GrapePellets != null ? DWConfig.GrapePellets.Value : 9;
                    // Only the first pellet is passed as the lead.
                    for (int i = 0; i < n; i++) gun.ThrowPellet(i == 0);
                }
                DWLog.Info("DRY FIRE " + what + ": " + name + " built and survived the call.");
                // WatchAfterShot comes from the base class and runs on this gun.
                gun.StartCoroutine(gun.WatchAfterShot());
            } catch (Exception e) { DWLog.Warn("Dry fire failed: " + e); }
        }

        void ThrowPellet(bool lead) {
            // One shared path with the other guns.
            DWGunnery.Throw(_muzzle.position, _muzzle.forward, OwnBoat, Kind, lead);
        }

        // Grapeshot is loaded like any gun: a charge of black powder first, then the canister.
        internal bool TryFeed(DWItem item, out bool consumeItem) {
            consumeItem = false;
            if (item == null) return false;

            if (_carried) { DWNotify.Show("Set her on her post before you load her.", 3f); return false; }

            if (DWItem.IsKeg(item.kind)) {
                // A keg is refused whenever any charge is in or the base says she is loaded.
                if (charge != Charge.Empty || _loaded) { DWNotify.Show("She already has her charge.", 3f); return false; }
                charge = Charge.Powdered;
                // A keg of 3 becomes 2 and reports 2 left; a keg of 1 reaches 0 and is marked for
                // removal.
                item.count--;
                GunSound.Work(GunSound.Chore.Powder, transform.position);
                if (item.count <= 0) { consumeItem = true; DWNotify.Show("Charge poured - the keg is spent.", 4f); }
                else DWNotify.Show("Charge poured. " + item.count + " left in the keg. Now the grape.", 4f);
                return true;
            }

            if (item.kind != ItemKind.Canister) {
                DWNotify.Show("A swivel is a grape gun - she takes a canister, not a round ball.", 4f);
                return false;
            }

            if (charge == Charge.Empty) { DWNotify.Show("Powder first - pour her charge from a keg, then the grape.", 4f); return false; }
            // Both flags are checked, so a gun shotted through either one refuses a second
            // canister.
            if (charge == Charge.Loaded || _loaded) { DWNotify.Show("She is already shotted.", 3f); return false; }

            charge = Charge.Loaded;
            _loaded = true;
            consumeItem = true;
            GunSound.Work(GunSound.Chore.Ram, transform.position);                  // the canister is rammed home
            DWNotify.Show("Swivel loaded with grape. E or right-click to lay her.", 4f);
            return true;
        }

        /// <summary>
        /// Does nothing while a reload runs. The stores are only checked here; TakeFromStores
        /// spends them when the Reload drill finishes.
        /// </summary>
        protected override void OnClickedEmpty() {
            if (_reloading) return;
            string short_ = ShortOfStores();
            if (short_ != null) {
                DWNotify.Show("Nothing to serve her with -\n" + short_ + " aboard.", 4f);
                DWLog.Info("Swivel '" + name + "': auto-load refused - " + short_ + " aboard.");
                return;
            }
            DWLog.Info("Swivel '" + name + "': auto-load begun - powder and canister are aboard; they are spent when the drill is done.");
            StartCoroutine(Reload(TakeFromStores));
        }

        // What is missing from the boat's stores, if anything. Powder is only needed while she has no charge.
        string ShortOfStores() {
            // A Powdered gun with a canister aboard and no keg returns null. An Empty gun with a
            // keg and no canister returns "no canister".
            bool needPowder = charge == Charge.Empty;
            bool haveKeg = false, haveCanister = false;
            foreach (DWItem it in DWServeGun.Stores(OwnBoat)) {
                if (it == null) continue;
                // Kegs count only with a positive count, canisters at any count; the else keeps a
                // keg from also counting as a canister.
                if (DWItem.IsKeg(it.kind) && it.count > 0) haveKeg = true;
                else if (it.kind == ItemKind.Canister) haveCanister = true;
            }
            if (needPowder && !haveKeg && !haveCanister) return "no powder and no canister";
            if (needPowder && !haveKeg) return "no powder";
            if (!haveCanister) return "no canister";
            return null;
        }

        // Spends powder (if needed) and one canister from the stores, through TryFeed.
        bool TakeFromStores() {
            string short_ = ShortOfStores();                                         // re-checked: the stores may have changed meanwhile
            if (short_ != null) {
                DWNotify.Show("The stores ran short before she was served -\n" + short_ + " aboard now.", 4f);
                DWLog.Info("Swivel '" + name + "': auto-load came up short at the end - " + short_ + ".");
                return false;
            }

            List<DWItem> stores = DWServeGun.Stores(OwnBoat);
            // Powder is spent first because TryFeed refuses a canister while the charge is Empty.
            if (charge == Charge.Empty && !SpendOne(stores, powder: true)) return false;
            if (!SpendOne(stores, powder: false)) return false;
            DWLog.Info("Swivel '" + name + "': auto-load done - one charge of powder and one canister spent from the stores.");
            return true;
        }

        /// <summary>
        /// Feeds the first matching item that TryFeed accepts, and removes it from the stores only
        /// when TryFeed marks it used up, so a keg with powder left stays.
        /// </summary>
        bool SpendOne(List<DWItem> stores, bool powder) {
            foreach (DWItem it in stores) {
                if (it == null) continue;
                if (powder ? !DWItem.IsKeg(it.kind) : it.kind != ItemKind.Canister) continue;
                bool ate;
                // A refusal moves on to the next matching item; if none accepts, the result is
                // false.
                if (!TryFeed(it, out ate)) continue;
                if (ate) DWServeGun.Spend(it);
                return true;
            }
            return false;
        }

        // -------------- a gun adopted from a swivel item already on a boat

        bool _onItem;            // set when the gun is an adopted item, not one built at run time
        Transform _train, _bore; // the adopted gun's train and bore transforms
        /// <summary>
        /// The bore's rest heading in degrees, measured from the item's forward; LayToLook
        /// subtracts it when training.
        /// </summary>
        float _boreYaw;

        // Finds the yoke, barrel and muzzle by name and builds the train / bore / elevate rig around them,
        // unless the rig is already there.
        internal bool AdoptItem(ItemKind kind, Transform boat) {
            // Set before anything can fail, so even an item that cannot be rigged reports CanCarry
            // false and lays through the item path.
            _onItem = true;
            try {
                Transform yoke = null, barrel = null, muz = null;
                Transform loneTrain = null, loneBore = null, loneElev = null, loneMuzzle = null;
                // Inactive children are included. If two share a name, the later one in the list
                // is kept.
                foreach (var t in GetComponentsInChildren<Transform>(true)) {
                    if (t == null || t == transform) continue;
                    switch (t.name) {
                        case "swivel_yoke": yoke = t; break;
                        case "swivel_barrel": barrel = t; break;
                        case "Muzzle": muz = t; break;
                        case "DW_SwivelTrain": loneTrain = t; break;
                        case "DW_SwivelBore": loneBore = t; break;
                        case "DW_SwivelElevate": loneElev = t; break;
                        case "DW_SwivelMuzzle": loneMuzzle = t; break;
                    }
                }
                // A full set of rig transforms, left by an earlier adoption, is reused as it
                // stands; otherwise the rig is built again.
                if (loneTrain == null || loneBore == null || loneElev == null || loneMuzzle == null) {
                    if (barrel == null || muz == null) { DWLog.Warn("Swivel item '" + name + "': her model has no swivel_barrel or Muzzle - she cannot be laid. Is the dwpirates bundle the 21 Sep one (DW_SWIVEL_DECK / DW_SWIVEL_RAIL)?"); return false; }
                    Vector3 up = transform.up;
                    // The barrel-to-muzzle direction flattened onto the plate's plane gives the
                    // resting bore heading; the item's forward is used when that is nearly zero.
                    Vector3 def = Vector3.ProjectOnPlane(muz.position - barrel.position, up);
                    if (def.sqrMagnitude < 1e-6f) def = transform.forward;
                    var trainGo = new GameObject("DW_SwivelTrain");
                    trainGo.transform.SetParent(transform, false);
                    // The train sits on the root's vertical axis at the barrel's height, so it
                    // turns the yoke about that axis.
                    trainGo.transform.position = transform.position + up * Vector3.Dot(barrel.position - transform.position, up);
                    trainGo.transform.localRotation = Quaternion.identity;
                    loneTrain = trainGo.transform;
                    var boreGo = new GameObject("DW_SwivelBore"); boreGo.transform.SetParent(loneTrain, false);
                    boreGo.transform.rotation = Quaternion.LookRotation(def.normalized, up);
                    loneBore = boreGo.transform;
                    var elevGo = new GameObject("DW_SwivelElevate"); elevGo.transform.SetParent(loneBore, false);
                    // The elevate transform sits at the barrel's origin, so the barrel pitches
                    // about that point.
                    elevGo.transform.position = barrel.position;
                    loneElev = elevGo.transform;
                    // Reparenting keeps world poses, so the model does not move while the rig is
                    // fitted.
                    if (yoke != null) yoke.SetParent(loneTrain, true);
                    barrel.SetParent(loneElev, true);
                    var muzGo = new GameObject("DW_SwivelMuzzle"); muzGo.transform.SetParent(loneElev, false);
                    muzGo.transform.position = muz.position;
                    loneMuzzle = muzGo.transform;
                }
                _train = loneTrain; _bore = loneBore; _pivot = loneElev; _muzzle = loneMuzzle;
                _barrelObj = barrel != null ? barrel.gameObject : null;
                Vector3 boreFwd = _bore.localRotation * Vector3.forward;
                // The bore's heading in degrees: a local forward of (1, 0, 0) gives 90.
                _boreYaw = Mathf.Atan2(boreFwd.x, boreFwd.z) * Mathf.Rad2Deg;
                Rest();
                // The mount height is read back as the train's height in the root frame, which
                // reflects any rig that already existed.
                _mountHeight = transform.InverseTransformPoint(_train.position).y;
                _barrelLength = MeasureBarrel(barrel);
                DWLog.Info("Swivel item '" + name + "' laid up as a gun (" + kind + "): trunnions " + _mountHeight.ToString("F2") + " m over her plate, barrel " + _barrelLength.ToString("F2") + " m, bore rests at " + _boreYaw.ToString("F1") + " deg off her item's forward. Yoke trains, barrel elevates, plate stays put" +
                           (yoke != null ? "." : " (no swivel_yoke found - the fork will not turn)."));
                return true;
            } catch (Exception e) { DWLog.Warn("Swivel item '" + name + "': could not lay her up - " + e.Message); return false; }
        }

        /// <summary>
        /// Ends any aim when the gun is disabled.
        /// </summary>
        void OnDisable() {
            if (IsAiming) ClearAim();
        }

        /// <summary>
        /// Zeroes the train and elevation rotations, so the bore points back along its rigged rest
        /// heading.
        /// </summary>
        internal void Rest() {
            if (_train != null) _train.localRotation = Quaternion.identity;
            if (_pivot != null) _pivot.localRotation = Quaternion.identity;
        }

        // The barrel's extent along the bore axis, from its mesh bounds; 1.37 m if that is missing or not sane.
        float MeasureBarrel(Transform barrel) {
            if (barrel == null || _bore == null) return 1.37f;
            float fore = float.MaxValue, aft = float.MinValue;
            foreach (var mf in barrel.GetComponentsInChildren<MeshFilter>(true)) {
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                // The three bits of i pick min or max on each axis, walking all eight corners of
                // the bounds.
                for (int i = 0; i < 8; i++) {
                    Vector3 c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                    // Each corner goes to world space and then into the bore's frame, where z runs
                    // along the bore.
                    float z = _bore.InverseTransformPoint(mf.transform.TransformPoint(c)).z;
                    if (z < fore) fore = z; if (z > aft) aft = z;
                }
            }
            float len = aft - fore;
            // A length of 1.5 is kept; 0.1, 5, or no mesh at all (which leaves the result
            // negative) fall back to 1.37.
            return (len > 0.2f && len < 4.0f) ? len : 1.37f;
        }

        /// <summary>
        /// Built guns use the base class's laying. Adopted items first train the yoke and then
        /// elevate the barrel within the bore's frame.
        /// </summary>
        internal override void LayToLook(Camera cam) {
            if (!_onItem) { base.LayToLook(cam); return; }
            if (_train == null || _bore == null || _pivot == null) return;
            if (cam == null || Busy) return;
            Vector3 wantWorld = cam.transform.forward;
            Vector3 wantLocal = transform.InverseTransformDirection(wantWorld);
            // A look along the item's own up axis has no heading to train toward, so nothing
            // changes.
            if (wantLocal.x * wantLocal.x + wantLocal.z * wantLocal.z < 1e-4f) return;
            float trainWorld = Mathf.Atan2(wantLocal.x, wantLocal.z) * Mathf.Rad2Deg;
            // Subtracting the rest heading makes the child bore, not the train, face the look. A
            // look at 90° with _boreYaw 90 leaves the train at 0.
            _train.localRotation = Quaternion.Euler(0f, trainWorld - _boreYaw, 0f);
            // Read after the train has turned, so the elevation is measured in the bore's new
            // frame.
            Vector3 wantBore = _bore.InverseTransformDirection(wantWorld);
            float elev = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(wantBore.y, -1f, 1f)) * Mathf.Rad2Deg, -MaxElevation, MaxElevation);
            _pivot.localRotation = Quaternion.Euler(-elev, 0f, 0f);
        }

        protected override DWGunKind Kind { get { return DWGunKind.Swivel(); } }
        protected override Transform Muzzle { get { return _muzzle; } }
        /// <summary>
        /// The boat the game has her aboard (a bought swivel's item rides it, not under it), as for every gun.
        /// </summary>
        protected override Transform OwnBoat { get { return BoatAboard(); } }
        protected override float BarrelLength { get { return _barrelLength; } }
        protected override bool Busy { get { return _carried; } }   // no laying while she is being carried
        protected override Transform Pivot { get { return _pivot; } }
        protected override float MaxElevation { get { return MaxElevationDeg; } }
        protected override float LookHeight { get { return _mountHeight; } }
        protected override float MaxTraverse { get { return 180f; } }
        /// <summary>
        /// Resets the grab hint to "move" whether aiming starts or ends.
        /// </summary>
        protected override void OnAimChanged(bool aiming) { if (_grab != null) _grab.description = "alt+F  move"; }
        internal override bool CanCarry { get { return !_onItem; } }   // an adopted gun stays where it is
        internal override bool Carried { get { return _carried; } }
        /// <summary>
        /// The default mount height; SpawnAt overwrites it before building, and AdoptItem measures
        /// it from the rig.
        /// </summary>
        private float _mountHeight = DeckMountHeight;
        private float _postSink = DeckPostSink;
        /// <summary>
        /// Replaced by the measured or saved barrel length during a build or adoption.
        /// </summary>
        private float _barrelLength = 1.4f;
    }
}
