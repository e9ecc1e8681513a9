/*
 * Turns mod-built GameObjects into the game's own ShipItem items through reflection, and wraps the
 * reflective reads and writes the rest of the mod needs on them: sold state, current boat, save
 * registration, whether something is held, letting go and disposal. Create names and places an
 * object, then Dress gives it a root collider, reshapes gun and swivel colliders, adds a kinematic
 * Rigidbody and a ShipItem-derived component, copies handling values from a donor item and fills
 * in mass, value, name and category. ApplyShipItemGuards installs Harmony prefixes on ShipItem
 * that act mostly on items Ours recognises. Shared static state holds the cached pointer and its
 * held-item field, a frame throttle for finding that pointer, the patched flag and the embark
 * collider names already warned about.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DangerousWaters
{
    internal static class DWNativeItem
    {
        /// <summary>
        /// Includes non-public instance members so that private game fields such as heldItem, held
        /// and currentActualBoat can be reached.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// The first GoPointer found by Pointer. A destroyed one compares equal to null under
        /// Unity's overloaded ==, which triggers a fresh search.
        /// </summary>
        private static Component _pointer;
        /// <summary>
        /// The GoPointer heldItem field, looked up once and reused by HandsFull.
        /// </summary>
        private static FieldInfo _heldField;
        /// <summary>
        /// Frame number before which Pointer will not search the scene again.
        /// </summary>
        private static int _pointerHunt;
        /// <summary>
        /// Set only after the required patches succeed, so a failed attempt is retried on the next
        /// call and a successful one is never repeated.
        /// </summary>
        private static bool _guardsPatched;
        /// <summary>
        /// Names of embark colliders already warned about, so each name is logged once, however
        /// often items touch it.
        /// </summary>
        private static readonly HashSet<string> _moanedCols = new HashSet<string>();

        /// <summary>
        /// Reuses the given visual as the item root when there is one. When Dress fails, the caller
        /// gets null, but the object is not destroyed and stays in the scene.
        /// </summary>
        internal static GameObject Create(ItemKind kind, Vector3 at, GameObject visual)
        {
            var go = visual != null ? visual : new GameObject();
            go.name = "DW_" + kind;
            go.transform.position = at;
            return Dress(go, kind) ? go : null;
        }

        /// <summary>
        /// Splits the single root box of a carriage gun into a solid box under the barrel and a
        /// trigger box around the barrel. Any failed measurement or check returns early and leaves
        /// the original box untouched. Swivels take their own path.
        /// </summary>
        private static void ShapeGunPrefab(GameObject go, ItemKind kind)
        {
            if (DWItem.IsSwivel(kind)) { ShapeSwivelPrefab(go, kind); return; }
            try
            {
                if (!(go.GetComponent<BoxCollider>() is var box) || box == null) return;

                Transform barrel = null;
                // Takes the first transform in hierarchy order, inactive ones included, whose name
                // contains "barrel" or "tube".
                foreach (var tf in go.GetComponentsInChildren<Transform>(true))
                {
                    var n = tf.name.ToLowerInvariant();
                    if (n.Contains("barrel") || n.Contains("tube")) { barrel = tf; break; }
                }
                if (barrel == null) { DWLog.Warn($"  gun prefab {kind}: no barrel child found - collider left as one box."); return; }

                // The barrel in the gun's own frame. A barrel whose MEASURED dimensions are not barrel-shaped is rejected.
                var built = default(Bounds); bool any = false;
                foreach (var mf in barrel.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    var lb = mf.sharedMesh.bounds;
                    // Maps all eight corners of each mesh's local bounds into the gun root's
                    // frame, so rotated or scaled child meshes still produce an axis-aligned box
                    // in root space.
                    for (int i = 0; i < 8; i++)
                    {
                        var c = new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z);
                        var l = go.transform.InverseTransformPoint(mf.transform.TransformPoint(c));
                        if (!any) { built = new Bounds(l, Vector3.zero); any = true; } else built.Encapsulate(l);
                    }
                }
                if (!any) { DWLog.Warn($"  gun prefab {kind}: barrel has no mesh - collider left as one box."); return; }
                var bs = built.size;
                float barrelLength = Mathf.Max(bs.x, Mathf.Max(bs.y, bs.z));
                // Treats the longest axis as the bore length and the larger of the other two as
                // the width across the bore. For example, size (0.20, 0.25, 1.60) gives a length
                // of 1.60 and a width of 0.25. That passes because 0.25 is at most 0.75 and at
                // most 0.88. A width of 0.90 would be rejected.
                float acrossBore = barrelLength == bs.x ? Mathf.Max(bs.y, bs.z) : barrelLength == bs.y ? Mathf.Max(bs.x, bs.z) : Mathf.Max(bs.x, bs.y);
                if (acrossBore > 0.75f || acrossBore > barrelLength * 0.55f)
                {
                    DWLog.Warn($"  gun prefab {kind}: measured barrel {bs.ToString("F2")} is not barrel-shaped - collider left as one box.");
                    return;
                }

                // The carriage's own footprint: every mesh that is not the barrel.
                var carriage = default(Bounds); bool anyC = false;
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    if (mf.transform == barrel || mf.transform.IsChildOf(barrel)) continue;
                    var lb = mf.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        var c = new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z);
                        var l = go.transform.InverseTransformPoint(mf.transform.TransformPoint(c));
                        if (!anyC) { carriage = new Bounds(l, Vector3.zero); anyC = true; } else carriage.Encapsulate(l);
                    }
                }

                // Keeps the box floor and raises its top to 1 cm under the barrel, with at least
                // 0.15 m of clearance needed. For example, a box with centre y 0.40 and height
                // 0.80 has its floor at 0. With the barrel min y at 0.50, the top becomes 0.49 and
                // the new box is 0.49 high, centred at 0.245.
                float carriageBottom = box.center.y - box.size.y * 0.5f;
                float barrelBottom = built.min.y - 0.01f;
                if (barrelBottom - carriageBottom < 0.15f)
                {
                    DWLog.Warn($"  gun prefab {kind}: barrel sits too low over the box bottom - collider left as one box.");
                    return;
                }
                float width = box.size.x;
                float length = box.size.z;
                float centreX = box.center.x;
                float centreZ = box.center.z;
                // Takes the carriage depth only when it is over 0.4 m and at least 5 cm shorter
                // than the box. Its width is taken only in that case and only when over 0.3 m.
                // Otherwise the box's own x and z footprint stays.
                if (anyC && carriage.size.z > 0.4f && carriage.size.z < box.size.z - 0.05f)
                {
                    length = carriage.size.z; centreZ = carriage.center.z;
                    if (carriage.size.x > 0.3f) { width = carriage.size.x; centreX = carriage.center.x; }
                }
                else DWLog.Warn($"  gun prefab {kind}: carriage measure {(anyC ? carriage.size.ToString("F2") : "(none)")} not credible - old footprint kept.");

                box.center = new Vector3(centreX, (carriageBottom + barrelBottom) * 0.5f, centreZ);
                box.size = new Vector3(width, barrelBottom - carriageBottom, length);

                // The child keeps a zero local position, because of SetParent(..., false), so the
                // barrel bounds, already in the root's frame, can be used as its centre and size
                // directly.
                var tip = new GameObject("DW_BARREL_COL");
                tip.transform.SetParent(go.transform, false);
                tip.layer = go.layer;
                var bc = tip.AddComponent<BoxCollider>();
                bc.center = built.center;
                bc.size = built.size;
                bc.isTrigger = true;
                DWLog.Info($"  gun prefab {kind}: carriage {box.size.ToString("F2")} at {box.center.ToString("F2")}, barrel {built.size.ToString("F2")} at {built.center.ToString("F2")} - barrel is {acrossBore:F2} m across.");
            }
            catch (Exception e) { DWLog.Warn($"  gun prefab {kind}: reshape failed, one box kept - {e.Message}"); }
        }

        // A swivel has no barrel to exclude: its post and yoke make the column.
        private static void ShapeSwivelPrefab(GameObject go, ItemKind kind)
        {
            // Builds the box from the two meshes whose GameObjects are named exactly
            // "swivel_mount" and "swivel_yoke", compared in lower case. The result counts only
            // when it is at least 0.2 m tall and no more than 0.8 m wide or deep.
            try
            {
                var box = go.GetComponent<BoxCollider>();
                if (box == null) return;
                var built = default(Bounds); bool any = false;
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    var n = mf.name.ToLowerInvariant();
                    if (n != "swivel_mount" && n != "swivel_yoke") continue;   // the post and the yoke only
                    var lb = mf.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        var c = new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z);
                        var l = go.transform.InverseTransformPoint(mf.transform.TransformPoint(c));
                        if (!any) { built = new Bounds(l, Vector3.zero); any = true; } else built.Encapsulate(l);
                    }
                }
                bool credible = any && built.size.y >= 0.2f && built.size.x <= 0.8f && built.size.z <= 0.8f;
                if (!credible)
                {
                    DWLog.Warn($"  gun prefab {kind}: post and yoke measure {(any ? built.size.ToString("F2") : "(nothing)")} - not credible, her provisional box kept.");
                    return;
                }
                // Bottom is fixed at the root's local y of 0, so a yoke top at 1.10 gives a box
                // 1.10 high centred at 0.55. The measured mesh bottom is ignored.
                float top = built.max.y;                       // from the model's own floor up to its own yoke
                box.center = new Vector3(built.center.x, top * 0.5f, built.center.z);
                box.size = new Vector3(built.size.x, top, built.size.z);
                DWLog.Info($"  gun prefab {kind}: post-and-yoke column {box.size.ToString("F2")} at {box.center.ToString("F2")} - the barrel is left out of her box, like a carriage gun's.");
            }
            catch (Exception e) { DWLog.Warn($"  gun prefab {kind}: reshape failed, provisional box kept - {e.Message}"); }
        }

        /// <summary>
        /// Returns true at once for an object that already carries ShipItem. The root collider is
        /// settled first because ShapeGunPrefab resizes that box. Renderer and Rigidbody are added
        /// before the item component, and the failure log reports all three. Any exception returns
        /// false with whatever components were already added left in place.
        /// </summary>
        internal static bool Dress(GameObject go, ItemKind kind)
        {
            try
            {
                var shipType = typeof(Shopkeeper).Assembly.GetType("ShipItem");
                if (shipType == null) { DWLog.Warn("ShipItem type not found - falling back to our own item."); return false; }
                if (go.GetComponent(shipType) != null) return true;

                // If the model gave the root nothing to collide with, the root gets a box from the model's own bounds,
                // and every other model collider yields to it.
                var anyCol = go.GetComponent<Collider>();
                if (anyCol == null)
                {
                    var root = go.AddComponent<BoxCollider>();
                    var renderers = go.GetComponentsInChildren<Renderer>();
                    if (renderers.Length > 0)
                    {
                        var b = renderers[0].bounds;
                        foreach (var r in renderers) b.Encapsulate(r.bounds);
                        var sc = go.transform.lossyScale;
                        // Renderer bounds are in world space, so dividing by lossyScale turns them
                        // into the root's local size. The 1e-4 floor avoids dividing by a zero
                        // scale, and each axis is raised to at least 0.22 m. For example, a world
                        // size of (0.1, 0.5, 1.0) at scale 0.5 becomes (0.22, 1.0, 2.0).
                        var size = new Vector3(b.size.x / Mathf.Max(Mathf.Abs(sc.x), 1e-4f), b.size.y / Mathf.Max(Mathf.Abs(sc.y), 1e-4f), b.size.z / Mathf.Max(Mathf.Abs(sc.z), 1e-4f));
                        size.x = Mathf.Max(size.x, 0.22f); size.y = Mathf.Max(size.y, 0.22f); size.z = Mathf.Max(size.z, 0.22f);
                        root.center = go.transform.InverseTransformPoint(b.center);
                        root.size = size;
                        DWLog.Info($"  pointer box for {kind}: {size.ToString("F2")} (renderer bounds {b.size.ToString("F2")}).");
                    }
                    else
                    {   // Nothing rendered: a model that will not load must still be a solid, findable thing.
                        root.size = Vector3.one * 0.4f;
                        DWLog.Warn($"  pointer box for {kind}: nothing rendered to measure - a 0.40m box stands in.");
                    }
                    anyCol = root;
                }
                if (DWItem.IsGunItem(kind) || DWItem.IsSwivel(kind)) ShapeGunPrefab(go, kind);
                int switched = 0;
                // Counts inactive children too. The one collider kept, anyCol, becomes a trigger,
                // and every other collider under the root is disabled. When the model already had
                // a root collider, anyCol is the first one GetComponent returned.
                foreach (var c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null) continue;
                    if (c == anyCol) { c.isTrigger = true; continue; }   // the root box must answer the pointer
                    c.enabled = false;
                    switched++;
                }
                if (switched > 0) DWLog.Info($"  {switched} model collider(s) switched off on {kind} - the root box alone answers the pointer.");
                // Gives the root an empty MeshFilter and a MeshRenderer with no materials, so a
                // Renderer exists on the root without drawing anything.
                if (go.GetComponent<Renderer>() == null)
                {
                    if (go.GetComponent<MeshFilter>() == null) go.AddComponent<MeshFilter>();
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = new Material[0];
                }

                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb == null) rb = go.AddComponent<Rigidbody>();
                rb.isKinematic = true; rb.useGravity = false;

                // Guns and swivels get DWGunItem, kegs get DWKegItem and everything else gets
                // plain ShipItem. Fields are then set through shipType's FieldInfos on whichever
                // component was added.
                Type compType = DWItem.IsGunItem(kind) || DWItem.IsSwivel(kind) ? typeof(DWGunItem) : DWItem.IsKeg(kind) ? typeof(DWKegItem) : shipType;
                var ship = go.AddComponent(compType);
                if (ship == null) { DWLog.Warn($"Could not add ShipItem to '{go.name}' - root has collider={go.GetComponent<Collider>() != null} renderer={go.GetComponent<Renderer>() != null} rigidbody={go.GetComponent<Rigidbody>() != null}."); return false; }
                bool furniture = DWItem.IsGunItem(kind) || DWItem.IsSwivel(kind);
                bool big = furniture;
                // Handling is copied from a donor first. The identity fields set next come from
                // DWItem's tables and are not among the copied keys.
                CopyHandling(ship, shipType, big);
                Set(ship, shipType, "mass", DWItem.MassKgOf(kind));
                Set(ship, shipType, "value", DWItem.PriceOf(kind));
                Set(ship, shipType, "name", DWItem.NameOf(kind));
                Set(ship, shipType, "big", big);
                bool massy = DWItem.IsGunItem(kind) || DWItem.IsSwivel(kind);
                Set(ship, shipType, "allowPlacingItems", !furniture || massy);
                Set(ship, shipType, "amount", 1f);
                SetCategory(ship, shipType, furniture ? "furniture" : "toolsAndSupplies");

                // Looked up by name across all loaded assemblies, and added only when that type
                // exists and the root lacks it.
                var embarkType = FindType("EmbarkTracker");   // NANDFixes - optional
                if (embarkType != null && go.GetComponent(embarkType) == null)
                {
                    go.AddComponent(embarkType);
                    DWLog.Info("  EmbarkTracker found (NANDFixes) - added as a bonus.");
                }
                DWLog.Info($"Built '{go.name}' as a real ShipItem (big={big}, mass={DWItem.MassKgOf(kind):F0}kg, value={DWItem.PriceOf(kind)}, colliders now triggers, {(big ? "carried as furniture" : "carried like a cup")}).");
                return true;
            }
            catch (Exception e)
            {
                DWLog.Warn($"ShipItem gun build failed ({e.Message}) - falling back.");
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the type or the component is missing, and swallows any error.
        /// </summary>
        internal static void SetSold(GameObject go, bool sold)
        {
            try
            {
                var shipType = typeof(Shopkeeper).Assembly.GetType("ShipItem");
                if (shipType == null) return;
                var ship = go.GetComponent(shipType);
                if (ship != null) Set(ship, shipType, "sold", sold);
            }
            catch { }
        }

        /// <summary>
        /// Reads the private currentActualBoat field and accepts a Transform or any Component. The
        /// Unity null check on uv turns a destroyed boat into null.
        /// </summary>
        internal static Transform BoatOfNative(GameObject go)
        {
            try
            {
                var shipType = typeof(Shopkeeper).Assembly.GetType("ShipItem");
                if (shipType == null || go == null) return null;
                var ship = go.GetComponent(shipType);
                if (ship == null) return null;
                var f = shipType.GetField("currentActualBoat", Any);
                if (f == null) return null;
                var v = f.GetValue(ship);
                if (!(v is UnityEngine.Object uv) || uv == null) return null;
                if (v is Transform tv) return tv;
                return (v is Component c && c != null) ? c.transform : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only registers an existing SaveablePrefab and never adds one, so EnsureSaveable has to
        /// run first for new items.
        /// </summary>
        internal static bool RegisterForSave(GameObject go)
        {
            try
            {
                if (go == null) return false;
                var sp = go.GetComponent<SaveablePrefab>();
                if (sp == null) return false;
                sp.RegisterToSave();
                return true;
            }
            catch (Exception e) { DWLog.Warn($"Could not register '{(go != null ? go.name : "?")}' for the save: {e.Message}"); return false; }
        }

        /// <summary>
        /// The save index comes from DWPrefabs.IndexOf, and a value of 0 or less counts as having
        /// none. A matching index is left alone, and a different one is overwritten and logged.
        /// Ours later recognises loaded items by this index.
        /// </summary>
        internal static bool EnsureSaveable(GameObject go, ItemKind kind)
        {
            try
            {
                if (go == null) return false;
                int idx = DWPrefabs.IndexOf(kind);
                if (idx <= 0) { DWLog.Warn($"No reserved save index for {kind} - she cannot be written into the save."); return false; }
                var sp = go.GetComponent<SaveablePrefab>();
                if (sp == null) sp = go.AddComponent<SaveablePrefab>();
                if (sp == null) { DWLog.Warn($"Could not add SaveablePrefab to '{go.name}'."); return false; }
                if (sp.prefabIndex != idx) { sp.prefabIndex = idx; DWLog.Info($"'{go.name}' given her save number ({idx})."); }
                return true;
            }
            catch (Exception e) { DWLog.Warn($"Could not make '{(go != null ? go.name : "?")}' saveable: {e.Message}"); return false; }
        }

        internal static bool IsNative(GameObject go)
        {
            try
            {
                // True only when the root itself carries a ShipItem or a subclass of it.
                var shipType = typeof(Shopkeeper).Assembly.GetType("ShipItem");
                return shipType != null && go != null && go.GetComponent(shipType) != null;
            }
            catch { return false; }
        }

        internal static bool IsSold(GameObject go)
        {
            try
            {
                // A missing type, object, component or field all count as not sold.
                var shipType = typeof(Shopkeeper).Assembly.GetType("ShipItem");
                if (shipType == null || go == null) return false;
                var ship = go.GetComponent(shipType);
                if (ship == null) return false;
                var f = shipType.GetField("sold", Any);
                return f != null && (bool)f.GetValue(ship);
            }
            catch { return false; }
        }

        internal static bool IsHeld(GameObject go)
        {
            try
            {
                // Reads PickupableItem.held. A destroyed holder counts as not held, because the
                // comparison uses Unity's overloaded operator.
                var pickType = typeof(Shopkeeper).Assembly.GetType("PickupableItem");
                if (pickType == null || go == null) return false;
                var pick = go.GetComponent(pickType);
                if (pick == null) return false;
                var f = pickType.GetField("held", Any);
                if (f == null) return false;
                return f.GetValue(pick) as UnityEngine.Object != null;
            }
            catch { return false; }
        }

        // Releases the item through the holding pointer's own DropItem.
        internal static void LetGo(GameObject go)
        {
            // Checks every GoPointer in the scene. The first whose heldItem belongs to this
            // GameObject has DropItem invoked with no arguments, and the search stops there.
            // Nothing happens if no pointer holds it.
            try
            {
                var ptrType = typeof(Shopkeeper).Assembly.GetType("GoPointer");
                if (ptrType == null || go == null) return;
                var heldField = ptrType.GetField("heldItem", Any);
                var dropMeth = ptrType.GetMethod("DropItem", Any);
                if (heldField == null || dropMeth == null) return;
                foreach (var o in UnityEngine.Object.FindObjectsOfType(ptrType))
                {
                    if (!(o is Component c) || c == null) continue;
                    var held = heldField.GetValue(c) as Component;
                    if (held == null || held.gameObject != go) continue;
                    dropMeth.Invoke(c, null);
                    return;
                }
            }
            catch (Exception e) { DWLog.Warn($"Could not let go of '{(go != null ? go.name : "?")}': {e.Message}"); }
        }

        /// <summary>
        /// Returns the cached pointer when it is alive. When it is missing, the scene is searched
        /// at most once every 60 frames, and calls in between return null.
        /// </summary>
        private static Component Pointer()
        {
            if (_pointer != null) return _pointer;
            if (Time.frameCount < _pointerHunt) return null;
            _pointerHunt = Time.frameCount + 60;
            try
            {
                var t = typeof(Shopkeeper).Assembly.GetType("GoPointer");
                if (t == null) return null;
                if (_heldField == null) _heldField = t.GetField("heldItem", Any);
                _pointer = UnityEngine.Object.FindObjectOfType(t) as Component;
            }
            catch { }
            return _pointer;
        }

        internal static bool HandsFull()
        {
            try
            {
                // Reports empty hands when no pointer has been found yet or the heldItem field is
                // missing.
                var p = Pointer();
                if (p == null || _heldField == null) return false;
                return _heldField.GetValue(p) as UnityEngine.Object != null;
            }
            catch { return false; }
        }

        // Items with a SaveablePrefab go through ShipItem.DestroyItem; anything else is destroyed plainly.
        internal static void Discard(GameObject go)
        {
            // Runs ShipItem.DestroyItem only when the object has a ShipItem, the method exists and
            // a SaveablePrefab is present. In every other case, including an exception from
            // DestroyItem, Object.Destroy runs after the try.
            if (go == null) return;
            try
            {
                var shipType = typeof(Shopkeeper).Assembly.GetType("ShipItem");
                var ship = shipType != null ? go.GetComponent(shipType) : null;
                var destroyItem = shipType != null ? shipType.GetMethod("DestroyItem", Any) : null;
                if (ship != null && destroyItem != null && go.GetComponent<SaveablePrefab>() != null)
                {
                    destroyItem.Invoke(ship, null);
                    DWLog.Info($"Discard '{go.name}': DestroyItem called.");
                    return;
                }
                DWLog.Info($"Discard '{go.name}': no ShipItem/SaveablePrefab - plain destroy.");
            }
            catch (Exception e) { DWLog.Warn($"DestroyItem refused on '{go.name}' ({e.Message}) - falling back to a plain destroy."); }
            UnityEngine.Object.Destroy(go);
        }

        internal static void ApplyShipItemGuards()
        {
            // EnterBoat and ExtraFixedUpdate are both required before anything is patched. OnDrop
            // is patched only if found. The flag is set only after the required patches are in.
            if (_guardsPatched) return;
            try
            {
                var h = new Harmony("com.author.dangerouswaters.shipitemguards");
                var enter = AccessTools.Method(typeof(ShipItem), "EnterBoat");
                var extra = AccessTools.Method(typeof(ShipItem), "ExtraFixedUpdate");
                if (enter == null || extra == null)
                {
                    DWLog.Warn("ShipItem guards: EnterBoat/ExtraFixedUpdate not found - the NRE storm will continue for DW items aboard.");
                    return;
                }
                h.Patch(enter, prefix: new HarmonyMethod(typeof(DWNativeItem), nameof(BeforeEnterBoat)));
                h.Patch(extra, prefix: new HarmonyMethod(typeof(DWNativeItem), nameof(BeforeExtraFixedUpdate)));
                var onDrop = AccessTools.Method(typeof(ShipItem), "OnDrop");
                if (onDrop != null) h.Patch(onDrop, prefix: new HarmonyMethod(typeof(DWNativeItem), nameof(BeforeOnDrop)));
                _guardsPatched = true;
                DWLog.Info("ShipItem guards armed: DW items keep the ship's books without the rigidbody proxy the game assumes - the boarding NRE storm ends here.");
            }
            catch (Exception e) { DWLog.Warn($"ShipItem guards: {e}"); }
        }

        /// <summary>
        /// Harmony fills ___shopArea and ___world from ShipItem's private fields. The method
        /// returns void, so the original OnDrop always runs afterwards.
        /// </summary>
        private static void BeforeOnDrop(ShipItem __instance, ref ShopArea ___shopArea, ref Transform ___world)
        {
            if (!Ours(__instance)) return;
            try
            {
                // A dropped item left without a parent is re-homed under the world first.
                if (__instance.transform.parent == null && ___world != null) __instance.transform.SetParent(___world, true);
                var dw = __instance.GetComponent<DWItem>();
                // Marks the item sold only when it is unsold, has no shop area and has no DWItem
                // stall. A DW item with a stall, or an item in a shop area, keeps its unsold
                // state.
                bool wouldAdopt = !__instance.sold && ___shopArea == null
                    && (dw == null || dw.stall == null);
                if (wouldAdopt) { __instance.sold = true; DWLog.Warn($"DROP '{__instance.gameObject.name}': was marked UNSOLD with no shop to return to - claimed as owned so the game does not fly her to a phantom stall."); }
                DWLog.Info($"DROP '{__instance.gameObject.name}': sold={__instance.sold} shopArea={___shopArea != null} stall={dw != null && dw.stall != null} boat={(__instance.currentActualBoat != null ? __instance.currentActualBoat.name : "none")} parent={(__instance.transform.parent != null ? __instance.transform.parent.name : "NONE")} at {__instance.transform.position.ToString("F1")}");
            }
            catch (Exception e) { DWLog.Warn($"Drop witness: {e.Message}"); }
        }
        /// <summary>
        /// An item counts as the mod's own if it carries a DWItem. It also counts if its
        /// SaveablePrefab index is one DWPrefabs knows, which covers items rebuilt from a save
        /// without a DWItem.
        /// </summary>
        private static bool Ours(ShipItem it)
        {
            if (it == null) return false;
            if (it.GetComponent<DWItem>() != null) return true;
            var sp = it.GetComponent<SaveablePrefab>();
            return sp != null && DWPrefabs.KnownIndex(sp.prefabIndex);   // versions loaded off a save carry our number
        }

        /// <summary>
        /// Applies to every ShipItem, not only the mod's own. When the embark collider, or a null
        /// one, has no BoatEmbarkCollider, the collider is stored in currentBoatCollider and the
        /// original EnterBoat is skipped by returning false.
        /// </summary>
        private static bool BeforeEnterBoat(ShipItem __instance, Collider embarkCol, ref Collider ___currentBoatCollider)
        {
            var bec = embarkCol != null ? embarkCol.GetComponent<BoatEmbarkCollider>() : null;
            if (bec == null)
            {
                ___currentBoatCollider = embarkCol;
                var name = embarkCol != null ? embarkCol.name : "null";
                if (_moanedCols.Add(name)) DWLog.Warn($"'{__instance.gameObject.name}' met a trigger tagged EmbarkCol with no BoatEmbarkCollider behind it ('{name}') - refused politely. Vanilla would have thrown here, forever.");
                return false;
            }
            return true;
        }

        private static bool BeforeExtraFixedUpdate(ShipItem __instance)
        {
            // The original runs for any item that has its rigidbody proxy. It is skipped only for
            // the mod's own items that lack it.
            if (__instance == null || __instance.itemRigidbodyC != null) return true;
            return !Ours(__instance);
        }

        private static Type FindType(string name)
        {
            try
            {
                // Returns the first match in the domain's assembly order. An exception ends the
                // search with null.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = a.GetType(name);
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }

        private static void SetCategory(object inst, Type t, string want)
        {
            try
            {
                // Matches the wanted name against the enum's names, ignoring case, and parses the
                // exact spelling found. A missing field, a non-enum field or no match leaves the
                // category unchanged.
                var fld = t.GetField("category", Any);
                if (fld == null || !fld.FieldType.IsEnum) return;
                foreach (var n in Enum.GetNames(fld.FieldType))
                    if (string.Equals(n, want, StringComparison.OrdinalIgnoreCase)) { fld.SetValue(inst, Enum.Parse(fld.FieldType, n)); return; }
                DWLog.Warn($"  no TransactionCategory called '{want}' - left as it was.");
            }
            catch (Exception e) { DWLog.Warn($"  category: {e.Message}"); }
        }

        // Handling values copied from a game item of the same category.
        private static void CopyHandling(object inst, Type t, bool furniture)
        {
            // Each key that exists on ShipItem is copied from the donor. A single failed copy is
            // skipped without a log, and only successful ones are counted.
            string[] keys = { "holdDistance", "holdHeight", "furniturePlaceHeight", "itemClickDistance",
                              "heldRotationOffset", "inventoryScale", "inventoryRotation", "inventoryRotationX", "floaterHeight",
                              "delayLook", "wallAttachment" };
            try
            {
                var donor = FindDonor(t, furniture);
                if (donor == null)
                {   // No donor in the directory yet: safe defaults keep the pieces findable.
                    // Without a donor, only these six fields are set. Furniture is held 2.2 m away
                    // and 0.3 m lower, and other items 1.1 m away at eye level.
                    Set(inst, t, "holdDistance", furniture ? 2.2f : 1.1f);
                    Set(inst, t, "holdHeight", furniture ? -0.3f : 0f);
                    Set(inst, t, "furniturePlaceHeight", furniture ? 0f : 0.1f);
                    Set(inst, t, "itemClickDistance", 3f);
                    Set(inst, t, "floaterHeight", 1.6f);
                    Set(inst, t, "inventoryScale", 1f);
                    DWLog.Warn($"  no donor item in the directory yet - handling set from a safe default instead of copied.");
                    return;
                }
                int copied = 0;
                foreach (var k in keys)
                {
                    var f = t.GetField(k, Any);
                    if (f == null) continue;
                    try { f.SetValue(inst, f.GetValue(donor)); copied++; } catch { }
                }
                DWLog.Info($"  handling copied from the game's own '{GetName(donor, t)}' ({copied} values).");
            }
            catch (Exception e) { DWLog.Warn($"  handling copy: {e.Message}"); }
        }

        private static Component FindDonor(Type shipItem, bool furniture)
        {
            // Returns null when the prefab directory is not yet built or ShipItem has no category
            // field.
            var dir = PrefabsDirectory.instance;
            if (dir == null || dir.directory == null) return null;
            var catF = shipItem.GetField("category", Any);
            var bigF = shipItem.GetField("big", Any);
            if (catF == null) return null;
            string want = furniture ? "furniture" : "toolsAndSupplies";
            Component first = null;
            // Scans the directory in order, skipping null entries, "DW_" prefabs, subclass
            // components and other categories. The first entry whose big flag equals the wanted
            // value wins. Failing that, the first category match is used, and if there is none,
            // the result is null.
            foreach (var go in dir.directory)
            {
                if (go == null) continue;
                if (go.name.StartsWith("DW_")) continue;        // never copy our own handling
                var c = go.GetComponent(shipItem);
                if (c == null) continue;
                // GetComponent(Type) honours inheritance: skip our own DWGunItem/DWKegItem.
                if (c.GetType() != shipItem) continue;
                var cat = catF.GetValue(c);
                if (cat == null || !string.Equals(cat.ToString(), want, StringComparison.OrdinalIgnoreCase)) continue;
                if (first == null) first = c;
                if (bigF != null && bigF.GetValue(c) is bool b && b == furniture) return c;   // prefer 'big' to agree
            }
            return first;
        }

        private static string GetName(Component c, Type shipItem)
        {
            // Prefers ShipItem's own non-empty name field and falls back to the GameObject's name.
            try { var f = shipItem.GetField("name", Any); var v = f != null ? f.GetValue(c) : null; if (v is string s && s.Length > 0) return s; } catch { }
            return c != null ? c.gameObject.name : "?";
        }

        private static void Set(object inst, Type t, string field, object value)
        {
            try
            {
                var f = t.GetField(field, Any);
                if (f == null) { DWLog.Warn($"  ShipItem has no field '{field}'."); return; }
                // A value whose type differs from the field's is passed through Convert.ChangeType
                // before it is set. A failed conversion or set is logged and the field keeps its
                // old value.
                if (value != null && !f.FieldType.IsInstanceOfType(value)) value = Convert.ChangeType(value, f.FieldType);
                f.SetValue(inst, value);
            }
            catch (Exception e) { DWLog.Warn($"  could not set ShipItem.{field}: {e.Message}"); }
        }
    }
}
