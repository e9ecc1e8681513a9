using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Makes the pirate's hull. In order: DW's own bundled hull, a fresh copy of a master ship
    /// prefab, a boat by number, a loaded boat by preferred name, and as a last resort a copy of
    /// the player's own boat. The save table is recorded first, so the save guard can put back any
    /// slot she takes, and she wakes with no saveable component on her.
    /// </summary>
    internal static class PirateSpawner
    {
        /// <summary>
        /// A copy of SaveLoadManager's table taken just before the last pirate was made. Null
        /// before the first spawn or when there was no table.
        /// </summary>
        internal static SaveableObject[] LastSlotSnapshot;

        /// <summary>
        /// Canvas and spar materials for FakeSails, taken from the game's own sails and her masts.
        /// </summary>
        internal static Material CapturedSailMaterial;
        internal static Material CapturedSparMaterial;

        // Name words of splash, foam and wake effects - the same words the splash census looks for.
        private static readonly string[] WaterWords = { "foam", "splash", "spray", "wake", "wash" };

        internal static GameObject CreatePirateHull(Vector3 pos, Transform playerBoat)
        {
            try
            {
                TakeSnapshot();
                // Set again only when a bundled hull borrows a donor's flotation.
                DWBundle.LastDonorRoot = null;

                // With the bundle or its donor missing, the old hull sources are used.
                GameObject hull = DWConfig.UseBundleHull.Value ? BundledHull(pos) : null;
                if (hull == null)
                {
                    GameObject source = ChooseSource(playerBoat);
                    if (source == null) return null;
                    hull = CloneAsleep(source);
                    // She keeps her source's name plus the suffix ShipReferences drops, so the
                    // source's scans and sail plan apply to her.
                    hull.name = source.name.Replace("(Clone)", "").Trim() + " DW_PIRATE";
                    StripSaveables(hull);
                    PurgeForeignScripts(hull, true);
                    Place(hull, pos);
                    hull.SetActive(true);
                    Rig(hull);
                    DWLog.Info("Pirate hull: '" + hull.name + "' cloned from '" + source.name + "'.");
                }

                // A hull left with no mast component cannot hoist a real sail, so she gets
                // painted lateens - unless she is meant to sail bare.
                if (DWConfig.HoistSails.Value && hull.GetComponentsInChildren<Mast>(true).Length == 0)
                {
                    CaptureMaterials(hull);
                    FakeSails.Create(hull);
                }
                DisableWaterEffects(hull);
                return hull;
            }
            catch (Exception e)
            {
                DWLog.Warn("Pirate spawner: " + e.Message);
                return null;
            }
        }

        private static void TakeSnapshot()
        {
            SaveableObject[] objects = SaveLoadManager.instance != null ? SaveLoadManager.instance.GetCurrentObjects() : null;
            // A copy, not the live table: the live one is what she may write into.
            LastSlotSnapshot = objects != null ? (SaveableObject[])objects.Clone() : null;
            DWLog.Info("Save table: " + (LastSlotSnapshot != null ? LastSlotSnapshot.Length + " slot(s)" : "no table")
                + " recorded before the pirate is made - the save guard gives back any slot she takes.");
        }

        // ================================================================ hull sources

        private static GameObject ChooseSource(Transform playerBoat)
        {
            GameObject src = null;
            if (DWConfig.UsePrefabSpawn.Value)
            {
                int rare = DWConfig.PirateRareChance.Value;
                if (rare > 0 && UnityEngine.Random.Range(0, 100) < rare)
                {
                    src = FirstFound(DWConfig.PirateRarePrefabs.Value, MasterPrefab);
                    if (src != null) DWLog.Info("Pirate hull: RARE draw (" + rare + "%) - master prefab '" + src.name + "'.");
                    else DWLog.Info("Pirate hull: rare draw, but no loaded prefab matches '" + DWConfig.PirateRarePrefabs.Value + "' - the common pool instead.");
                }
                if (src == null)
                {
                    src = FirstFound(DWConfig.PiratePrefabName.Value, MasterPrefab);
                    if (src != null) DWLog.Info("Pirate hull: master prefab '" + src.name + "'.");
                    else DWLog.Warn("Pirate hull: no loaded master prefab matches '" + DWConfig.PiratePrefabName.Value + "' - trying the boat numbers.");
                }
            }
            // BoatCatalog refuses the player's own boats and logs what each number resolved to.
            if (src == null)
                src = FirstFound(DWConfig.PirateHullIndices.Value, s => { int i; return int.TryParse(s, out i) ? BoatCatalog.FindByIndex(i) : null; });
            if (src == null)
            {
                BoatCatalog.Entry e = BoatCatalog.FindPreferred(DWConfig.PreferredHulls.Value);
                if (e != null && !BoatCatalog.IsPlayersOwnBoat(e.go)) src = e.go;
            }
            if (src == null && DWConfig.AllowPlayerBoatCopy.Value && playerBoat != null)
            {
                Transform his = DWGunSaves.BoatRootOf(playerBoat);
                if (his != null)
                {
                    src = his.gameObject;
                    DWLog.Warn("Pirate hull: LAST RESORT - copying your own boat '" + src.name + "' ([Pirate] Copy your own boat is ON).");
                }
            }
            if (src == null)
                DWLog.Warn("Pirate hull: nothing to build her from - no master prefab, boat number or preferred hull matched"
                    + (DWConfig.AllowPlayerBoatCopy.Value ? "." : ", and copying your own boat is OFF."));
            return src;
        }

        /// <summary>
        /// One entry of a comma-separated list, picked at random; if it finds nothing the others
        /// are tried in turn.
        /// </summary>
        private static GameObject FirstFound(string csv, Func<string, GameObject> find)
        {
            if (string.IsNullOrEmpty(csv)) return null;
            List<string> items = new List<string>();
            foreach (string s in csv.Split(','))
                if (s.Trim().Length > 0) items.Add(s.Trim());
            if (items.Count == 0) return null;
            int start = UnityEngine.Random.Range(0, items.Count);
            for (int k = 0; k < items.Count; k++)
            {
                GameObject go = find(items[(start + k) % items.Count]);
                if (go != null) return go;
            }
            return null;
        }

        /// <summary>
        /// The first master ship prefab whose name holds the needle, case-insensitively.
        /// </summary>
        private static GameObject MasterPrefab(string needle)
        {
            string want = needle.ToLowerInvariant();
            foreach (GameObject p in MasterPrefabs())
                if (p.name.ToLowerInvariant().Contains(want)) return p;
            return null;
        }

        /// <summary>
        /// The boats in the game's prefab directory, then every other ship prefab loaded in memory
        /// (modded ships too). Ships living in a scene are never master prefabs.
        /// </summary>
        private static List<GameObject> MasterPrefabs()
        {
            List<GameObject> list = new List<GameObject>();
            PrefabsDirectory dir = PrefabsDirectory.instance;
            if (dir != null && dir.directory != null)
                foreach (GameObject p in dir.directory)
                    if (p != null && p.GetComponentInChildren<BoatRefs>(true) != null) list.Add(p);
            foreach (BoatRefs refs in Resources.FindObjectsOfTypeAll<BoatRefs>())
            {
                if (refs == null || refs.gameObject.scene.IsValid()) continue;
                GameObject root = refs.transform.root.gameObject;
                if (!list.Contains(root)) list.Add(root);
            }
            return list;
        }

        /// <summary>
        /// A copy of the source that has not woken: the source is switched off for the instant
        /// of the copy and put back as it was.
        /// </summary>
        private static GameObject CloneAsleep(GameObject source)
        {
            bool wasActive = source.activeSelf;
            source.SetActive(false);
            GameObject clone;
            try { clone = UnityEngine.Object.Instantiate(source); }
            finally { source.SetActive(wasActive); }
            return clone;
        }

        /// <summary>
        /// Removed before she wakes, so no part of her ever registers in the save table.
        /// </summary>
        private static void StripSaveables(GameObject hull)
        {
            int removed = 0;
            foreach (Component c in hull.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string cn = c.GetType().Name;
                if (cn == "SaveableObject" || cn == "SaveablePrefab") { UnityEngine.Object.DestroyImmediate(c); removed++; }
            }
            DWLog.Info("Pirate hull: " + removed + " saveable component(s) taken off before she woke - she never enters the save table.");
        }

        private static void Place(GameObject hull, Vector3 pos)
        {
            // Under the floating origin she moves with the world when it shifts.
            if (FloatingOriginManager.instance != null) hull.transform.SetParent(FloatingOriginManager.instance.transform, true);
            hull.transform.position = pos;
            hull.transform.rotation = Quaternion.identity;
        }

        /// <summary>
        /// The reference whitelist and the rest of the rig rebuild; off shows the raw clone.
        /// </summary>
        private static void Rig(GameObject hull)
        {
            if (DWConfig.UseReferenceWhitelist.Value) DWRig.Apply(hull);
            else DWLog.Info("Pirate hull: reference whitelist OFF - she shows the raw clone.");
        }

        // ================================================================ the bundled hull

        private static GameObject BundledHull(Vector3 pos)
        {
            string want = DWConfig.BundleHullName.Value;
            GameObject prefab = BundlePrefab(want);
            if (prefab == null)
            {
                DWLog.Warn("Bundled hull '" + want + "' is not in the dwpirates bundle (or the bundle is missing) - the old hull sources are used.");
                return null;
            }
            bool still = DWConfig.BundleHullKinematic.Value;
            bool live = false;
            Component donor = still ? null : ProbesDonor(pos, out live);
            if (!still && donor == null)
            {
                DWLog.Warn("Bundled hull: no Norvotec in memory to copy her flotation from, so she would sink - the old hull sources are used.");
                return null;
            }

            GameObject hull = CloneAsleep(prefab);
            hull.name = prefab.name;
            DWBundle.RepairShadersOn(hull);
            PurgeForeignScripts(hull, true);
            hull.AddComponent<DWBundleHull>();
            Place(hull, pos);
            hull.SetActive(true);
            DWLog.Info("Pirate hull: '" + hull.name + "' out of the dwpirates bundle.");
            Rig(hull);

            Rigidbody rb = hull.GetComponent<Rigidbody>();
            if (rb == null) rb = hull.AddComponent<Rigidbody>();
            if (still)
            {
                rb.isKinematic = true;
                DWLog.Info("Bundled hull: held still ([Pirate hull (bundled)] Hold bundled hull still is ON) - no buoyancy; a testing aid, not an encounter.");
            }
            else Float(hull, rb, donor, live);
            return hull;
        }

        /// <summary>
        /// The bundled hull by its name, matched loosely against the bundle's asset paths.
        /// </summary>
        private static GameObject BundlePrefab(string want)
        {
            // Also loads the bundle, once a session.
            GameObject p = DWBundle.LoadGunModel(want);
            if (p != null) return p;
            string needle = want.ToLowerInvariant();
            foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (b == null || b.name != "dwpirates") continue;
                foreach (string path in b.GetAllAssetNames())
                    if (path.EndsWith(".prefab") && path.Contains(needle)) return DWBundle.LoadGunModel(path);
            }
            return null;
        }

        /// <summary>
        /// The flotation probes of the nearest live Norvotec, or of a Norvotec prefab when none is
        /// afloat. Pirates are never donors.
        /// </summary>
        private static Component ProbesDonor(Vector3 near, out bool live)
        {
            live = false;
            string key = DWConfig.BundleHullDonorKey.Value.Trim();
            Component best = null;
            float bestD = float.MaxValue;
            foreach (BoatRefs refs in Resources.FindObjectsOfTypeAll<BoatRefs>())
            {
                if (refs == null) continue;
                Transform root = DWGunSaves.BoatRootOf(refs.transform);
                string n = root.name.ToUpperInvariant();
                if (n.Contains("DW_PIRATE")) continue;
                if (!n.Contains("NORVOTEC") && ShipReferences.CleanKey(root.name) != key) continue;
                Component p = null;
                foreach (Component c in root.GetComponentsInChildren<Component>(true))
                    if (c != null && c.GetType().Name == "BoatProbes") { p = c; break; }
                if (p == null) continue;
                bool isLive = refs.gameObject.scene.IsValid();
                float d = isLive ? Vector3.Distance(root.position, near) : float.MaxValue;
                // A prefab is taken only while nothing live has been found.
                if (best == null || (isLive && (!live || d < bestD))) { best = p; live = isLive; bestD = d; }
            }
            return best;
        }

        /// <summary>
        /// Gives her the game's flotation with the donor's tuning, her ballast and trim, and joins
        /// the leveller, the flotation census and Better Drag. All before the probes' Start.
        /// </summary>
        private static void Float(GameObject hull, Rigidbody rb, Component donor, bool live)
        {
            Type pt = donor.GetType();
            Transform donorRoot = DWGunSaves.BoatRootOf(donor.transform);
            Rigidbody donorRb = donor.GetComponent<Rigidbody>();
            if (donorRb == null) donorRb = donorRoot.GetComponentInChildren<Rigidbody>(true);
            string donorName = donorRoot.name + (live ? " (live)" : " (prefab)");

            // Drag is hull shape rather than loading, so it always comes from the donor.
            if (donorRb != null) { rb.drag = donorRb.drag; rb.angularDrag = donorRb.angularDrag; }
            if (DWConfig.BundleOwnBallast.Value)
            {
                bool pinned = DWConfig.BundleOwnHullMass.Value > 0f;
                if (pinned) rb.mass = DWConfig.BundleOwnHullMass.Value;
                DWLog.Info("Bundled hull: her own ballast - mass " + rb.mass.ToString("F0") + " kg ("
                    + (pinned ? "pinned by the setting" : "as her prefab carries it") + "), CoM " + rb.centerOfMass.ToString("F3")
                    + ", inertia " + rb.inertiaTensor.ToString("F0") + ".");
            }
            else if (donorRb != null)
            {
                rb.mass = donorRb.mass;
                rb.centerOfMass = donorRb.centerOfMass;
                rb.inertiaTensor = donorRb.inertiaTensor;
                DWLog.Info("Bundled hull: ballast copied off '" + donorName + "' - mass " + rb.mass.ToString("F0")
                    + " kg, CoM " + rb.centerOfMass.ToString("F3") + ", inertia " + rb.inertiaTensor.ToString("F0") + ".");
            }

            Component probes = rb.gameObject.AddComponent(pt);
            DWBundle.CopySafeFields(donor, probes, pt);
            // A copied reference to the donor's body is pointed at her own.
            for (Type t = pt; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(Rigidbody)) f.SetValue(probes, rb);
            FieldInfo lever = pt.GetField("_forceHeightOffset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (lever != null && lever.FieldType == typeof(float)) lever.SetValue(probes, DWConfig.BundleRideHeight.Value);

            string how;
            Vector3 bow = DWRig.BowDirLocal(hull.transform, out how);
            Vector3 before = rb.centerOfMass;
            // Positive aft moves it against her bow axis; down lowers it.
            rb.centerOfMass = before - bow * DWConfig.BundleTrimAft.Value + Vector3.down * DWConfig.BundleTrimDown.Value;
            DWLog.Info("Bundled hull: trim applied - CoM " + before.ToString("F3") + " -> " + rb.centerOfMass.ToString("F3")
                + " (" + DWConfig.BundleTrimAft.Value.ToString("F2") + " m aft along her bow axis " + bow.ToString("F2") + ", found " + how
                + "; " + DWConfig.BundleTrimDown.Value.ToString("F2") + " m down); drag lever arm " + DWConfig.BundleRideHeight.Value.ToString("F2")
                + " m; flotation copied from '" + donorName + "'.");

            hull.AddComponent<DWTrimLeveller>().Init(rb, bow);
            Vector3 centre, size;
            HullBox(hull.transform, out centre, out size);
            hull.AddComponent<DWFlotationCensus>().Init(rb, probes, pt, rb.centerOfMass, centre, size);

            DWBundle.LastDonorRoot = donorRoot;
            DWBetterDrag.LastDonor = donorName;
            DWBetterDrag.Register(hull.transform);
            DWBetterDrag.ReportHullReadable(hull.transform);
            DWBetterDrag.KeepHerOut(hull.transform);
            DWBetterDrag.WatchHerFloat(hull.transform);
        }

        /// <summary>
        /// Her hull box, local centre and size, from her hull and deck renderers only: masts and
        /// sails would inflate it.
        /// </summary>
        private static void HullBox(Transform root, out Vector3 centre, out Vector3 size)
        {
            Bounds b = new Bounds(root.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                string n = r.gameObject.name.ToLowerInvariant();
                if (!n.Contains("hull") && !n.Contains("deck")) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            centre = root.InverseTransformPoint(b.center);
            size = b.size;
        }

        // ================================================================ dressing

        /// <summary>
        /// Canvas from the game's first sail prefab, spar from her first mast renderer. A miss
        /// keeps what was captured before.
        /// </summary>
        private static void CaptureMaterials(GameObject hull)
        {
            if (PrefabsDirectory.instance != null && PrefabsDirectory.instance.sails != null)
                foreach (GameObject p in PrefabsDirectory.instance.sails)
                {
                    if (p == null) continue;
                    Renderer cloth = null;
                    foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                        if (r != null && !(r is LineRenderer) && r.sharedMaterial != null) { cloth = r; break; }
                    if (cloth != null) { CapturedSailMaterial = cloth.sharedMaterial; break; }
                }
            foreach (Transform t in hull.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                // The same mast test FakeSails builds on.
                if (!(n.StartsWith("mast") || n.Contains("_mast"))) continue;
                Renderer r = t.GetComponentInChildren<Renderer>(true);
                if (r != null && r.sharedMaterial != null) { CapturedSparMaterial = r.sharedMaterial; break; }
            }
            DWLog.Info("Pirate hull: no mast component on her - painted sails instead (canvas "
                + (CapturedSailMaterial != null ? "'" + CapturedSailMaterial.name + "'" : "none") + ", spar "
                + (CapturedSparMaterial != null ? "'" + CapturedSparMaterial.name + "'" : "none") + ").");
        }

        /// <summary>
        /// Stops her splash, spray and foam: particle systems named for them (or under a parent
        /// so named) stop emitting, and renderers so named or so textured are hidden. Her sounds
        /// are left to the ship voice.
        /// </summary>
        internal static void DisableWaterEffects(GameObject go)
        {
            if (go == null) return;
            try
            {
                int stopped = 0, hidden = 0;
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    if (!Watery(ps.name) && !(ps.transform.parent != null && Watery(ps.transform.parent.name))) continue;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.enabled = false;
                    stopped++;
                }
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !r.enabled) continue;
                    string mn = r.sharedMaterial != null ? r.sharedMaterial.name : "";
                    if (!Watery(r.name) && !Watery(mn)) continue;
                    r.enabled = false;
                    hidden++;
                }
                DWLog.Info("Water effects on '" + go.name + "': " + stopped + " splash emitter(s) stopped, " + hidden + " foam/spray renderer(s) hidden.");
            }
            catch (Exception e) { DWLog.Warn("Water effects: " + e.Message); }
        }

        private static bool Watery(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            foreach (string w in WaterWords) if (n.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Removes the scripts on her that neither the game nor the engine own: other mods' scripts
        /// always, and ours too when ours is true - at spawn, before any of hers are added, so a
        /// copy of a boat carrying DW's parts does not bring them along.
        /// </summary>
        internal static void PurgeForeignScripts(GameObject go, bool ours)
        {
            if (go == null) return;
            Assembly game = typeof(GameState).Assembly;
            Assembly mine = typeof(PirateSpawner).Assembly;
            int removed = 0;
            HashSet<string> names = new HashSet<string>();
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                Type t = mb.GetType();
                if (t.Assembly == game) continue;
                if (t.Assembly == mine ? !ours : Native(t)) continue;
                names.Add(t.Name);
                // Asleep she loses them at once, so they never wake; awake, at the end of the frame.
                try
                {
                    if (go.activeInHierarchy) UnityEngine.Object.Destroy(mb);
                    else UnityEngine.Object.DestroyImmediate(mb);
                    removed++;
                }
                catch { }
            }
            if (removed > 0)
            {
                string[] list = new string[names.Count];
                names.CopyTo(list);
                DWLog.Info("Pirate: removed " + removed + " foreign script(s) from '" + go.name + "' (" + string.Join(", ", list) + ").");
            }
        }

        // The engine's own modules, and Crest wherever it is compiled.
        private static bool Native(Type t)
        {
            string a = t.Assembly.GetName().Name;
            return a.StartsWith("UnityEngine") || a.StartsWith("Unity.")
                || (t.Namespace != null && t.Namespace.StartsWith("Crest"));
        }
    }
}
