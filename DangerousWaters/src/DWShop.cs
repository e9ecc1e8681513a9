using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DangerousWaters
{
    /// <summary>
    /// A booth's stock on a real shelf in a real shop.
    ///
    /// The booth gets its own <see cref="ShopArea"/> and a real
    /// <see cref="Shopkeeper"/> standing in it. That keeper is given the
    /// island's economy and port region, so prices, buying and selling are
    /// the game's. While a booth is thawed, wares set down near it are laid
    /// flat where they land instead of snapping back to the shelf.
    /// </summary>
    internal static class DWShop
    {
        /// <summary>The trigger volume on the booth.</summary>
        internal const string AreaName = "DW_SHOP_AREA";

        private const string KeeperName = "DW_SHOPKEEPER";

        /// <summary>
        /// Instance and NON-public both. Most of the interesting members of
        /// <see cref="Shopkeeper"/> are not public: <c>economy</c>,
        /// <c>parentRegion</c>, <c>shopLocalPos</c>, <c>shopRotation</c>,
        /// <c>homeLocalPos</c>. A <c>Public</c>-only read hands back
        /// <c>null</c> for all of them.
        /// </summary>
        private static readonly BindingFlags Any =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// This caches every Region in the scene, filled on first lookup.
        /// </summary>
        private static Region[] _regions;

        /// <summary>
        /// This is set once the patches are in, after which Apply does nothing.
        /// </summary>
        private static bool _patched;

        /// <summary>The keepers built here, by instance id.</summary>
        private static readonly HashSet<int> Ours = new HashSet<int>();

        /// <summary>Stall items already reported to the log, by instance id.</summary>
        private static readonly HashSet<int> _reported = new HashSet<int>();

        /// <summary>
        /// Null comes back for a null instance or an unknown field, so callers can cast the result
        /// with `as` directly.
        /// </summary>
        private static object Read(object inst, string field)
        {
            if (inst == null) return null;
            FieldInfo f = inst.GetType().GetField(field, Any);
            return f != null ? f.GetValue(inst) : null;
        }

        /// <summary>
        /// This returns false on a null instance, a missing field or a rejected value, and warns on
        /// the last two.
        /// </summary>
        private static bool Write(object inst, string field, object value)
        {
            if (inst == null) return false;
            FieldInfo f = inst.GetType().GetField(field, Any);
            if (f == null) { DWLog.Warn("Booth shop: no field '" + field + "'."); return false; }
            try { f.SetValue(inst, value); return true; }
            catch (Exception e) { DWLog.Warn("Booth shop: could not set " + field + " - " + e.Message); return false; }
        }

        /// <summary>
        /// The value is copied as is, so a reference-type field ends up shared by both keepers. If
        /// the field will not take it, the failure is swallowed.
        /// </summary>
        private static void Carry(Shopkeeper from, Shopkeeper to, string field)
        {
            FieldInfo f = from != null ? from.GetType().GetField(field, Any) : null;
            if (f == null) return;
            try { f.SetValue(to, f.GetValue(from)); }
            catch { /* the field is gone or cannot be set - leave it be */ }
        }

        /// <summary>
        /// True for a keeper that was built here for a booth.
        /// </summary>
        internal static bool IsOurs(Shopkeeper k)
        {
            // This works by id only, so the set holds no reference to the keeper object.
            return k != null && Ours.Contains(k.GetInstanceID());
        }

        /// <summary>
        /// Builds the booth's <see cref="ShopArea"/> the first time and hands
        /// it to a real <see cref="Shopkeeper"/> standing in it, which is what
        /// actually sells. Idempotent.
        /// </summary>
        internal static void Ensure(DWMerchant booth)
        {
            if (booth == null) return;
            try
            {
                // The anchor keeper may not have been found yet - try once
                // more before giving up for now.
                if (booth.anchor == null) booth.Reanchor();
                if (booth.anchor == null) return;

                // Inactive children are searched as well, so an existing area is reused rather
                // than built a second time.
                ShopArea area = FindArea(booth.transform);
                if (area == null) area = BuildArea(booth);
                if (area == null) return;

                // The trigger volume belongs on the counter, not on the
                // booth's origin.
                KeepAreaOnStall(booth, area);

                Shopkeeper keeper = Read(area, "keeper") as Shopkeeper;
                if (keeper == null)
                {
                    keeper = BuildKeeper(booth);
                    // With no keeper built the area stays keeperless, and the next Ensure tries
                    // again.
                    if (keeper == null) return;
                    // The area gets its keeper before the keeper registers the area, so each
                    // refers to the other.
                    Write(area, "keeper", keeper);
                    keeper.RegisterShop(area);
                    DWLog.Info("Booth: shopkeeper registered to the shop area - prices, buying and selling are the game's now.");
                }

                // ── What she says is closed is what is in front of her ──
                //
                // The area judges closing time by the keeper's renderer; the
                // merchant model on the booth is that renderer. Without one,
                // the stall stays open at night.
                if (Read(area, "keeperRenderer") as Renderer == null)
                {
                    Transform man = FindPiece(booth.transform, "DW_MERCHANT_MAN");
                    Renderer taken = man != null ? man.GetComponentInChildren<Renderer>() : null;
                    // Only the first renderer found under the model is used.
                    if (taken != null) Write(area, "keeperRenderer", taken);
                    else { area.openAtNight = true; DWLog.Warn("Booth: no merchant model to judge closing time by - the stall will stay open at night."); }
                }

                // This runs on every Ensure, so wares spawned since the last call are picked up
                // too.
                Adopt(booth, area);
            }
            catch (Exception e)
            {
                DWLog.Warn("Booth shop: " + e.Message);
            }
        }

        /// <summary>
        /// Keeps the shop volume centred on the stall rather than on the
        /// booth's origin; it is only moved once it has drifted 0.75 m.
        /// </summary>
        private static void KeepAreaOnStall(DWMerchant booth, ShopArea area)
        {
            try
            {
                Vector3 on = booth.StallCentre();
                // Closer than 0.75 m the area is left alone, so small shifts of the stall centre
                // do not move it each call. For example, a stall centre 0.5 m away leaves it put.
                if (Vector3.Distance(area.transform.position, on) < 0.75f) return;
                area.transform.position = on;
                DWLog.Info("Booth: shop volume moved onto the stall at " + on.ToString("F1") + " (it belongs on the counter, never on the booth's origin).");
            }
            catch (Exception e) { DWLog.Warn("Booth: seating the shop area: " + e.Message); }
        }

        private static ShopArea FindArea(Transform booth)
        {
            foreach (ShopArea a in booth.GetComponentsInChildren<ShopArea>(true))
                if (a != null && a.name == AreaName) return a;
            return null;
        }

        private static ShopArea BuildArea(DWMerchant booth)
        {
            GameObject go = new GameObject(AreaName);
            go.transform.SetParent(booth.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // A kinematic body and a trigger box: the volume the game asks
            // whether the player is by the shop.
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // In booth space the box spans x -7..7, y -0.5..4.5 and z -5..5, with its centre
            // raised 2 m.
            box.center = new Vector3(0f, 2f, 0f);
            box.size = new Vector3(14f, 5f, 10f);

            ShopArea area = go.AddComponent<ShopArea>();
            // A booth keeps standard stall hours.
            area.openAtNight = false;

            // The leash finds its ShopArea with GetComponent, so it must sit on this same object.
            go.AddComponent<DWShopLeash>();
            // Left null, asking the area what it is selling would throw.
            FieldInfo itemsF = typeof(ShopArea).GetField("itemsForSale", Any);
            // The list is built through the field type's parameterless constructor, and only when
            // the field is still null.
            if (itemsF != null && itemsF.GetValue(area) == null)
                itemsF.SetValue(area, Activator.CreateInstance(itemsF.FieldType));
            DWLog.Info("Booth: shop area built (" + box.size.x + "x" + box.size.z + "m, closed at night) - stock inside it is now real stock.");
            return area;
        }

        private static Shopkeeper BuildKeeper(DWMerchant booth)
        {
            Shopkeeper anchor = booth.anchor;
            if (anchor == null) { DWLog.Warn("Booth: no anchor shopkeeper - cannot open the shop."); return null; }

            // Under the same parent as the port's own keeper: the keeper's
            // start-up looks for the island scenery on its parent.
            Transform keeperParent = anchor.transform.parent;
            if (keeperParent == null) { DWLog.Warn("Booth: the port's keeper has no parent - cannot open the shop."); return null; }

            // Where the booth puts its merchant model, or just behind the
            // counter when it has none. The port's own man is not touched.
            Transform man = FindPiece(booth.transform, "DW_MERCHANT_MAN");
            // Without a merchant model he stands 1.3 m behind the booth's origin along its local
            // -z.
            Vector3 manPos = man != null ? man.position : booth.transform.TransformPoint(new Vector3(0f, 0f, -1.3f));
            Quaternion manRot = man != null ? man.rotation : booth.transform.rotation;

            GameObject go = new GameObject(KeeperName);
            // The parent is set with local values kept, and the world pose is applied afterwards.
            // The keeper therefore lands at manPos whatever the parent's own transform is.
            go.transform.SetParent(keeperParent, false);
            go.transform.position = manPos;
            go.transform.rotation = manRot;

            SphereCollider sc = go.AddComponent<SphereCollider>();
            sc.isTrigger = true;
            // This is a 2.5 m trigger sphere around the keeper.
            sc.radius = 2.5f;

            Shopkeeper k = go.AddComponent<Shopkeeper>();
            // The id is recorded right after AddComponent and before Unity calls Start on a later
            // frame, so BeforeKeeperStart already recognises this keeper.
            Ours.Add(k.GetInstanceID());

            // His patrol home is the port keeper's.
            Carry(anchor, k, "homePos");

            WireKeeper(k, booth);

            // Held by a behaviour: the post keeps him at his spot on the
            // booth, and finishes wiring him if the island was not ready.
            DWKeeperPost post = go.AddComponent<DWKeeperPost>();
            post.booth = booth.transform;
            post.stall = booth;
            post.keeper = k;
            // The pose is stored relative to the booth, so the post can follow the booth when it
            // moves.
            post.localPos = booth.transform.InverseTransformPoint(manPos);
            post.localRot = Quaternion.Inverse(booth.transform.rotation) * manRot;
            DWLog.Info("Booth: a real Shopkeeper stood up at the stall, hung beside the port's own '" + anchor.name + "' so the island can be asked about him," +
                " and taking that keeper's economy, region and hours.");
            return k;
        }

        /// <summary>
        /// Hands the booth's keeper the island's own <see cref="IslandEconomy"/>
        /// and port <see cref="Region"/> - from the anchor keeper where it has
        /// them, otherwise found afresh. Called again by
        /// <see cref="DWKeeperPost"/> until both are set.
        /// </summary>
        private static void WireKeeper(Shopkeeper k, DWMerchant booth)
        {
            if (k == null) return;
            try
            {
                Shopkeeper anchor = booth != null ? booth.anchor : null;
                // Only missing values are filled, and a value already on the keeper is never
                // overwritten. This makes repeat calls from DWKeeperPost harmless.
                if (Read(k, "economy") as IslandEconomy == null)
                {
                    IslandEconomy econ = Read(anchor, "economy") as IslandEconomy;
                    if (econ == null) econ = EconomyFromIsland(k.transform);
                    if (econ != null) Write(k, "economy", econ);
                }
                if (Read(k, "parentRegion") as Region == null)
                {
                    Region region = Read(anchor, "parentRegion") as Region;
                    // This reads k's economy after the write above, so an economy found a moment
                    // ago can already yield the region.
                    if (region == null) region = RegionOfPort(Read(k, "economy") as IslandEconomy);
                    if (region != null && Write(k, "parentRegion", region))
                        DWLog.Info("Booth: the keeper knows his port region now (" + region.portRegion + ") - names, prices and the pick-up line are back on every item at the stall.");
                }
            }
            catch (Exception e) { DWLog.Warn("Booth: could not hand the keeper his papers - " + e.Message); }
        }

        /// <summary>
        /// The island's own <see cref="IslandEconomy"/>, reached through the
        /// island scenery the keeper is parented under and
        /// <c>Refs.islands</c>. Null when any link is missing.
        /// </summary>
        private static IslandEconomy EconomyFromIsland(Transform who)
        {
            try
            {
                // The scenery must be the direct parent, the same test BeforeKeeperStart uses.
                if (who == null || who.parent == null) return null;
                IslandSceneryScene scenery = who.parent.GetComponent<IslandSceneryScene>();
                if (scenery == null) return null;
                Transform[] arr = Refs.islands;
                int i = scenery.parentIslandIndex;
                if (arr == null || i < 0 || i >= arr.Length || arr[i] == null) return null;
                IslandHorizon h = arr[i].GetComponent<IslandHorizon>();
                return h != null ? h.economy : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The region of the port whose island is <paramref name="economy"/>,
        /// matched by the port's own region. Null when no port of that island
        /// is known.
        /// </summary>
        private static Region RegionOfPort(IslandEconomy economy)
        {
            try
            {
                if (economy == null) return null;
                Port[] ports = Port.ports;
                if (ports == null) return null;
                // The flag is needed because default(PortRegion) may itself be a real region, so a
                // matching port cannot be told apart by the value alone.
                bool found = false;
                PortRegion which = default(PortRegion);
                foreach (Port p in ports)
                {
                    // The first port whose island matches wins.
                    if (p == null || p.island != economy) continue;
                    which = p.region;
                    found = true;
                    break;
                }
                if (!found) return null;

                if (_regions == null || _regions.Length == 0)
                    _regions = UnityEngine.Object.FindObjectsOfType<Region>();
                foreach (Region r in _regions)
                    if (r != null && r.portRegion.Equals(which)) return r;

                // A fresh region may have appeared since - worth exactly one
                // rescan per call.
                _regions = UnityEngine.Object.FindObjectsOfType<Region>();
                foreach (Region r in _regions)
                    if (r != null && r.portRegion.Equals(which)) return r;
            }
            catch { /* a null region beats a thrown one */ }
            return null;
        }

        internal static void Apply()
        {
            if (_patched) return;
            try
            {
                // If Start is missing, nothing is patched and _patched stays false.
                MethodInfo start = AccessTools.Method(typeof(Shopkeeper), "Start");
                if (start == null) { DWLog.Warn("Shop: Shopkeeper.Start not found - the booth keeper may log one error when he is created."); return; }
                var harmony = new Harmony("com.example.dangerouswaters.shop");
                harmony.Patch(start, prefix: new HarmonyMethod(typeof(DWShop), "BeforeKeeperStart"));
                MethodInfo walk = AccessTools.Method(typeof(ShipItem), "ReturnToShopPos");
                // The other two patches are independent: either may be missing without affecting
                // the rest.
                if (walk != null) harmony.Patch(walk, prefix: new HarmonyMethod(typeof(DWShop), "BeforeReturnToShopPos"));
                else DWLog.Warn("Shop: ShipItem.ReturnToShopPos not found - stock will still snatch back while the booth is being arranged.");
                MethodInfo drop = AccessTools.Method(typeof(ShipItem), "OnDrop");
                if (drop != null) harmony.Patch(drop, postfix: new HarmonyMethod(typeof(DWShop), "AfterItemDrop"));
                else DWLog.Warn("Shop: ShipItem.OnDrop not found - wares will hang where they are let go of while the booth is being arranged.");
                _patched = true;
                DWLog.Info("Shop: keeper start-up gate armed, and stock is free to be arranged - and laid flat - while a booth is thawed.");
            }
            catch (Exception e) { DWLog.Warn("Shop: patching failed - " + e.Message); }
        }

        /// <summary>
        /// Unsold booth stock stays where it is put while a thawed booth is
        /// within 60 m, instead of going back to its shop position.
        /// </summary>
        private static bool BeforeReturnToShopPos(ShipItem __instance)
        {
            try
            {
                // Returning true lets the game send the ware back, and false keeps it where it is.
                // Only unsold booth prefabs within 60 m of a thawed booth are held.
                if (__instance == null) return true;
                SaveablePrefab sp = __instance.GetComponent<SaveablePrefab>();
                if (sp == null || !DWPrefabs.KnownIndex(sp.prefabIndex))
                    return true;
                if (__instance.sold) return true;
                DWMerchant booth = DWMerchant.NearestThawed(__instance.transform.position, 60f);
                return booth == null;
            }
            catch { return true; }
        }

        /// <summary>
        /// After a ware is let go of, lay it flat on whatever is beneath it.
        /// </summary>
        public static void AfterItemDrop(ShipItem __instance)
        {
            Seat(__instance);
        }

        /// <summary>
        /// Lays a booth ware flat near a thawed booth - now, and once more a
        /// frame later. Sold wares are left alone, except shot and canisters.
        /// </summary>
        internal static void Seat(ShipItem it)
        {
            try
            {
                if (it == null) return;
                SaveablePrefab sp = it.GetComponent<SaveablePrefab>();
                if (sp == null || !DWPrefabs.KnownIndex(sp.prefabIndex)) return;
                ItemKind kind = DWPrefabs.KindOfIndex(sp.prefabIndex);
                string who = DWItem.NameOf(kind);
                bool crate = DWCrates.IsOurs(kind);
                // Shot and canisters are laid flat even after they are sold, while other wares are
                // not.
                bool evenSold = kind == ItemKind.Shot4 || kind == ItemKind.Shot12 || kind == ItemKind.Shot18 || kind == ItemKind.Canister;
                if (it.sold && !evenSold) return;
                DWMerchant booth = DWMerchant.NearestThawed(it.transform.position, 60f);
                if (booth == null)
                {
                    DWLog.Info("Booth: '" + who + "' set down, but no thawed booth within 60 m - left exactly where it was put.");
                    return;
                }
                Lay(it.transform, who, crate);
                // The coroutine runs on the booth, so it stops if the booth is disabled or
                // destroyed before the next frame.
                booth.StartCoroutine(Again(it, who, crate));
            }
            catch (Exception e) { DWLog.Warn("Booth: could not lay a ware flat - " + e.Message); }
        }

        private static IEnumerator Again(ShipItem it, string who, bool sides)
        {
            yield return null;
            // Unlike Seat, this second pass skips every sold ware, shot and canisters included.
            if (it != null && !it.sold) Lay(it.transform, who, sides);
        }

        /// <summary>
        /// Stands <paramref name="root"/> upright - or, for a box, on its
        /// most downward face - and lowers it onto the ground under it,
        /// unless that would put it on top of the player.
        /// </summary>
        private static void Lay(Transform root, string who, bool sides)
        {
            if (!sides)
            {
                // Only the heading is kept, and pitch and roll go to zero. For example, (20, 135,
                // 10) becomes (0, 135, 0).
                Vector3 euler = root.eulerAngles;
                root.rotation = Quaternion.Euler(0f, euler.y, 0f);
            }
            else
            {
                // Whichever face points most upward becomes the top.
                Vector3[] faces = { root.up, -root.up, root.right, -root.right, root.forward, -root.forward };
                Vector3 top = faces[0];
                // The search starts at -2, below any possible dot product (-1..1), so one face
                // always wins. For example, with a box tipped 30°, its up face scores 0.87 and is
                // turned straight up by the smallest rotation.
                float best = -2f;
                foreach (Vector3 face in faces)
                {
                    float dot = Vector3.Dot(face, Vector3.up);
                    if (dot > best) { best = dot; top = face; }
                }
                root.rotation = Quaternion.FromToRotation(top, Vector3.up) * root.rotation;
            }

            bool found = false;
            Bounds bounds = default(Bounds);
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                // Renderers under about 1 mm across (squared size below 1e-6) would only drag the
                // bounds toward their position, so they are skipped.
                if (r == null || r.bounds.size.sqrMagnitude < 1e-06f) continue;
                if (!found) { bounds = r.bounds; found = true; }
                else bounds.Encapsulate(r.bounds);
            }
            if (!found)
            {
                DWLog.Info("Booth: '" + who + "' has nothing drawn to measure - left be.");
                return;
            }

            // Its own colliders are off while the ground beneath is looked for.
            List<Collider> colliders = new List<Collider>(root.GetComponentsInChildren<Collider>(true));
            bool[] wasEnabled = new bool[colliders.Count];
            for (int i = 0; i < colliders.Count; i++)
            {
                if (colliders[i] == null) continue;
                wasEnabled[i] = colliders[i].enabled;
                colliders[i].enabled = false;
            }
            try
            {
                RaycastHit hit;
                // The ray starts 5 cm above the top of the drawn bounds, at their centre in x and
                // z.
                Vector3 from = new Vector3(bounds.center.x, bounds.max.y + 0.05f, bounds.center.z);
                if (!DWGround.Under(from, 20f, root, out hit))
                {
                    DWLog.Info("Booth: nothing beneath '" + who + "' within 20 m - left be.");
                    return;
                }
                // A positive drop lowers the ware and a negative one lifts it onto the ground.
                // Moves under 2 mm are skipped.
                float drop = bounds.min.y - hit.point.y;
                if (Mathf.Abs(drop) < 0.002f) return;
                Bounds landed = bounds;
                landed.center -= Vector3.up * drop;
                // Expand adds to the size, so 0.35 m gives 0.175 m of margin on each side around
                // the camera check.
                landed.Expand(0.35f);
                Camera cam = Camera.main;
                if (cam != null && landed.Contains(cam.transform.position))
                {
                    DWLog.Info("Booth: '" + who + "' would have landed on top of you - left where it was. Step back and set it down again.");
                    return;
                }
                root.position -= Vector3.up * drop;
                DWLog.Info("Booth: '" + who + "' laid flat on '" + hit.collider.name + "', moved " + drop.ToString("F2") + " m.");
            }
            finally
            {
                for (int i = 0; i < colliders.Count; i++)
                    if (colliders[i] != null) colliders[i].enabled = wasEnabled[i];
            }
        }

        /// <summary>
        /// A keeper of ours that is not under island scenery would throw in
        /// <c>Shopkeeper.Start</c>; stand in for the parts that matter.
        /// </summary>
        public static bool BeforeKeeperStart(Shopkeeper __instance)
        {
            try
            {
                // Returning true runs the game's Start; returning false skips it. Only keepers
                // built here, and only those not under island scenery, are ever skipped.
                if (!IsOurs(__instance)) return true;
                Transform parent = __instance.transform.parent;
                if (parent != null && parent.GetComponent<IslandSceneryScene>() != null) return true;
                DWLog.Warn("Booth keeper is not under island scenery - standing in for his start-up so the game does not throw.");
                Transform t = __instance.transform;
                // These values stand in for what the skipped Start would set: the shop pose from
                // where he stands now, and his home relative to his parent.
                Write(__instance, "shopLocalPos", t.localPosition);
                Write(__instance, "shopRotation", t.rotation);
                Transform home = Read(__instance, "homePos") as Transform;
                if (home != null && t.parent != null) Write(__instance, "homeLocalPos", t.parent.InverseTransformPoint(home.position));
                if (Read(__instance, "economy") == null) DWLog.Warn("Booth keeper has no island economy - prices will be flat.");
                return false;
            }
            catch (Exception e)
            {
                DWLog.Warn("Booth keeper start: " + e.Message);
                return false;
            }
        }

        private static Transform FindPiece(Transform booth, string name)
        {
            // The booth itself and inactive children are included, and the first match by name
            // wins.
            foreach (Transform t in booth.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == name) return t;
            return null;
        }

        /// <summary>
        /// Unsold stall items sitting on a spawner but not yet in any shop
        /// join <paramref name="area"/>.
        /// </summary>
        private static void Adopt(DWMerchant booth, ShopArea area)
        {
            int joined = 0;
            foreach (ShipItem item in booth.GetComponentsInChildren<ShipItem>(true))
            {
                if (item == null || item.sold) continue;
                Transform parent = item.transform.parent;
                if (parent == null || parent.GetComponent<ShopItemSpawner>() == null) continue;
                // `is` is false for null, so a ware with no shop yet joins. So does one whose type
                // lacks the field.
                if (Read(item, "shopArea") is ShopArea) continue;
                item.AddToShop(area);
                // The count and the report cover each ware once. AddToShop is still called
                // whenever a ware is outside a shop.
                if (_reported.Add(item.GetInstanceID()))
                {
                    joined++;
                    Report(item);
                }
            }
            if (joined > 0) DWLog.Info("Booth: " + joined + " item(s) on the stall joined the shop - they now show a name and a price and can be bought.");
        }

        private static void Report(ShipItem it)
        {
            try
            {
                Transform parent = it.transform.parent;
                ShopItemSpawner spawner = parent != null ? parent.GetComponent<ShopItemSpawner>() : null;
                SaveablePrefab sp = it.GetComponent<SaveablePrefab>();
                string price;
                // A price that throws is written into the log line instead of aborting the report.
                try { price = it.GetSellPriceString(); }
                catch (Exception e) { price = "THREW: " + e.GetType().Name + " " + e.Message; }
                DWLog.Info("  stall item '" + it.name + "' (" + it.gameObject.name + ")  value=" + it.value + "  sold=" + it.sold +
                           "  idx=" + (sp != null ? sp.prefabIndex.ToString() : "none") +
                           "  under=" + (parent != null ? parent.name : "nothing") +
                           "  spawner=" + (spawner != null) + "  price=" + price);
            }
            catch (Exception e) { DWLog.Warn("  stall item report failed: " + e.Message); }
        }

        /// <summary>
        /// While the booth is frozen, an unsold ware being held more than
        /// <see cref="Tether"/> metres from the stall goes back to its shop
        /// position.
        /// </summary>
        internal class DWShopLeash : MonoBehaviour
        {
            private const float Tether = 7f;
            private float _next;

            private void Update()
            {
                // The check runs at most every 0.25 s.
                if (Time.time < _next) return;
                _next = Time.time + 0.25f;
                ShopArea area = GetComponent<ShopArea>();
                if (area == null) return;
                DWMerchant booth = GetComponentInParent<DWMerchant>();
                // Wares are only pulled back while the booth is frozen.
                if (booth == null || !booth.frozen) return;
                IEnumerable items = DWShop.Read(area, "itemsForSale") as IEnumerable;
                if (items == null) return;
                foreach (object o in items)
                {
                    ShipItem item = o as ShipItem;
                    if (item == null || item.sold) continue;
                    // A non-null held field is taken as the ware being in hand. Wares lying away
                    // from the stall are not pulled back.
                    if (DWShop.Read(item, "held") == null) continue;
                    // The distance is measured from the area object, which KeepAreaOnStall keeps
                    // on the counter. A ware 7 m or more away is taken back.
                    if (Vector3.Distance(item.transform.position, transform.position) < Tether) continue;
                    DWLog.Info("'" + DWShop.Read(item, "name")?.ToString() + "' left the stall unpaid - the dealer takes it back.");
                    // This goes through the BeforeReturnToShopPos prefix, which lets it through
                    // unless a thawed booth lies within 60 m of the ware.
                    item.ReturnToShopPos();
                }
            }
        }

        /// <summary>
        /// Keeps the booth's keeper at his spot on the booth, and wires him
        /// again, once a second, until he has both economy and region.
        /// </summary>
        internal class DWKeeperPost : MonoBehaviour
        {
            internal Transform booth;
            internal DWMerchant stall;
            internal Shopkeeper keeper;
            internal Vector3 localPos;
            internal Quaternion localRot;
            private float _nextWire;

            private void LateUpdate()
            {
                // Once the booth is gone, the keeper object goes with it.
                if (booth == null)
                {
                    Destroy(gameObject);
                    return;
                }
                // The pose is reapplied every LateUpdate, so any movement made during Update is
                // overridden.
                transform.position = booth.TransformPoint(localPos);
                transform.rotation = booth.rotation * localRot;
                if (keeper == null) return;
                // Wiring stops once both economy and region are set.
                if (DWShop.Read(keeper, "parentRegion") as Region != null && DWShop.Read(keeper, "economy") as IslandEconomy != null) return;
                if (Time.time < _nextWire) return;
                // Wiring is retried at most once a second.
                _nextWire = Time.time + 1f;
                DWShop.WireKeeper(keeper, stall);
            }
        }
    }

}
