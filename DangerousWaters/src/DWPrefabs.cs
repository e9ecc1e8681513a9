using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    // Guns, cannon balls, kegs and crates, available to the game as ITEMS it can save.
    //
    // The game's save records a prefab by its index into PrefabsDirectory's
    // directory, so each of our kinds has a reserved index (31,001-31,016) and
    // a template parked in that slot.
    //
    // Our templates are built once and parked under a permanently inactive
    // dormitory object we own and never destroy.
    internal static class DWPrefabs
    {
        static bool _patched;
        static bool _built;
        static int _injectedCount;
        static bool _moaned;
        static float _nextTry;

        /// <summary>
        /// These numbers are written into saves, so an item saved under a changed number no longer
        /// finds its template there. The highest, 31016, sets the directory size of 31017.
        /// </summary>
        static readonly Dictionary<ItemKind, int> Index = new Dictionary<ItemKind, int>
        {
            { ItemKind.Shot4, 31001 },
            { ItemKind.Shot12, 31002 },
            { ItemKind.Shot18, 31003 },
            { ItemKind.Canister, 31004 },
            { ItemKind.KegSmall, 31005 },
            { ItemKind.KegLarge, 31006 },
            { ItemKind.GunFalcon, 31007 },
            { ItemKind.GunChaser, 31008 },
            { ItemKind.GunGreat, 31009 },
            { ItemKind.GunSmasher, 31010 },
            { ItemKind.SwivelGun, 31011 },
            { ItemKind.CrateShot4, 31012 },
            { ItemKind.CrateShot12, 31013 },
            { ItemKind.CrateShot18, 31014 },
            { ItemKind.CrateCanister, 31015 },
            { ItemKind.SwivelGunRail, 31016 },
        };

        static readonly Dictionary<ItemKind, GameObject> _templates = new Dictionary<ItemKind, GameObject>();

        internal static int IndexOf(ItemKind kind)
        {
            int i;
            // This returns 0 for a kind without a reserved index, and Inject skips any index of 0
            // or less.
            return Index.TryGetValue(kind, out i) ? i : 0;
        }

        internal static bool KnownIndex(int idx)
        {
            foreach (var kv in Index) if (kv.Value == idx) return true;
            return false;
        }

        internal static ItemKind KindOfIndex(int idx)
        {
            foreach (var kv in Index) if (kv.Value == idx) return kv.Key;
            // This falls back to Shot4 for an index outside the block, so test with KnownIndex
            // first.
            return ItemKind.Shot4;
        }

        internal static void Apply()
        {
            if (_patched) return;
            try
            {
                var h = new Harmony("com.orlan.dangerouswaters.prefabs");
                var start = AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems");
                if (start == null)
                {
                    DWLog.Warn("Prefabs: PrefabsDirectory.PopulateShipItems not found - our items will NOT be in the game's save.");
                    return;
                }
                // Before: grow the directory to cover our block. After: build
                // our templates and slot them in.
                h.Patch(start,
                    prefix: new HarmonyMethod(typeof(DWPrefabs), nameof(BeforePopulate)),
                    postfix: new HarmonyMethod(typeof(DWPrefabs), nameof(AfterDirectoryStart)));
                // _patched is set only once the patch is in, so a missing method or a failed patch
                // leaves Apply free to try again.
                _patched = true;
                DWLog.Info("Prefabs: directory injection armed.");
            }
            catch (System.Exception e) { DWLog.Warn("Prefabs: could not arm injection - " + e.Message); }
        }

        // A prefix on PrefabsDirectory.PopulateShipItems: the directory must
        // already cover our block when the game walks it.
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                if (__instance == null || __instance.directory == null) return;
                int need = 0;
                // need ends at the highest reserved index, 31016, and resizing to need + 1 = 31017
                // makes that slot addressable. Array.Resize keeps existing entries and fills new
                // slots with null.
                foreach (var kv in Index) if (kv.Value > need) need = kv.Value;
                // The directory only ever grows; one that is already longer is left as is.
                if (__instance.directory.Length <= need)
                    System.Array.Resize(ref __instance.directory, need + 1);
            }
            catch (System.Exception e) { DWLog.Warn("Prefabs (resize): " + e.Message); }
        }
        public static void AfterDirectoryStart()
        {
            try
            {
                // Templates are built first because Inject only slots in templates that already
                // exist.
                BuildTemplates();
                Inject();
            }
            catch (System.Exception e) { DWLog.Warn("Prefabs: " + e); }
        }

        // Re-checked each time only until every item is slotted in.
        internal static void EnsureRegistered()
        {
            // _injectedCount is how many templates went in last time. Once all 16 are in, this
            // returns at once.
            if (_injectedCount >= Index.Count) return;
            if (Time.time < _nextTry) return;   // don't thrash every frame
            // Time.time stops while the time scale is 0, so retries also wait while the game is
            // paused that way.
            _nextTry = Time.time + 1f;
            try { BuildTemplates(); Inject(); } catch { /* tried again in a second */ }
        }

        static void BuildTemplates()
        {
            // After every kind has a template, this is a no-op for the rest of the run.
            if (_built) return;
            int built = 0;
            foreach (var kv in Index)
            {
                // A template that isn't ready yet is tried again next time.
                try
                {
                    if (_templates.ContainsKey(kv.Key)) continue;
                    // A kind whose visual source isn't ready is skipped without error and picked
                    // up on a later call.
                    if (!DWItem.VisualSourceReady(kv.Key)) continue;

                    if (DWItem.IsCrate(kv.Key))
                    {
                        // a copy of the finished crate, shot or canister inside
                        var crate = DWCrates.BuildTemplate(kv.Key, Template(DWCrates.Of(kv.Key).holds));
                        if (crate == null) continue;
                        crate.transform.SetParent(Dormitory(), false);
                        crate.SetActive(true);   // a copy of an inactive object stays inactive
                        var spc = crate.GetComponent<SaveablePrefab>();
                        if (spc == null) spc = crate.AddComponent<SaveablePrefab>();
                        if (spc == null) { Object.Destroy(crate); continue; }
                        // The reserved index is what the save stores for this object.
                        spc.prefabIndex = kv.Value;
                        var crateItem = crate.GetComponent<DWItem>(); if (crateItem == null) crateItem = crate.AddComponent<DWItem>();
                        crateItem.kind = kv.Key; crateItem.count = 1; crateItem.salePrice = 0;
                        _templates[kv.Key] = crate; built++;
                        continue;
                    }

                    // A plain shot, the keg, or a gun.
                    var t = DWItem.BuildBareVisual(kv.Key, "DW_PREFAB_" + kv.Key);
                    if (t == null) continue;
                    t.transform.SetParent(Dormitory(), false);
                    t.SetActive(true);   // a copy of an inactive object stays inactive

                    // Dressed as the game's own object; dropped if that fails.
                    if (!DWNativeItem.Dress(t, kv.Key)) { Object.Destroy(t); continue; }
                    var sp = t.GetComponent<SaveablePrefab>();
                    if (sp == null) sp = t.AddComponent<SaveablePrefab>();
                    if (sp == null) { Object.Destroy(t); continue; }
                    sp.prefabIndex = kv.Value;
                    var item = t.GetComponent<DWItem>(); if (item == null) item = t.AddComponent<DWItem>();
                    // Kegs carry their charge count; every other kind carries a count of 1.
                    item.kind = kv.Key; item.count = DWItem.IsKeg(kv.Key) ? DWItem.KegCharges(kv.Key) : 1; item.salePrice = 0;
                    _templates[kv.Key] = t; built++;
                }
                catch (System.Exception e) { if (!_moaned) { _moaned = true; DWLog.Warn("Prefabs: template for " + kv.Key + " not ready yet - will keep trying. " + e); } }
            }
            if (built > 0) DWLog.Info("Prefabs: built " + built + " item template(s).");
            // _built waits for every kind, so a partial set keeps being retried.
            if (_templates.Count >= Index.Count) _built = true;
        }

        // THE ONLY WRITE INTO THE GAME'S DIRECTORY.
        //
        //  - Only grows it, indexed BY ID - the directory is read as
        //    directory[prefabIndex] with no lookup.
        //  - Never overwrites a slot something else already holds: would mean the
        //    reserved block is NOT ours, and stomping it mis-restores whatever was
        //    there.
        //  - Re-runs PopulateShipItems() afterwards, whenever the count changes.
        static void Inject()
        {
            var dir = PrefabsDirectory.instance;
            if (dir == null || dir.directory == null) return;

            // This is the length before any growth, kept only for the log line.
            int wasLength = dir.directory.Length;
            int slotted = 0, clash = 0;
            foreach (var kv in _templates)
            {
                int idx = IndexOf(kv.Key);
                if (idx <= 0 || kv.Value == null) continue;

                if (dir.directory.Length <= idx) System.Array.Resize(ref dir.directory, idx + 1);

                var existing = dir.directory[idx];
                // A slot that already holds this same template counts as slotted, so slotted is the
                // total in place, not just the new ones.
                if (existing != null && existing != kv.Value)
                {
                    DWLog.Warn("Prefabs: index " + idx + " is already held by '" + existing.name + "' - NOT overwriting it. " + kv.Key + " will not survive in the game's save. Tell Orlan: the reserved block needs moving.");
                    clash++; continue;
                }
                dir.directory[idx] = kv.Value;
                slotted++;
            }
            // The directory is repopulated only when the total in place has changed since last
            // time; a clash with no change in that total does not trigger it.
            if ((slotted > 0 || clash > 0) && slotted != _injectedCount)
            {
                // This is set before PopulateShipItems is invoked. That call runs the postfix
                // again, which reaches Inject, sees the same count and stops instead of recursing.
                _injectedCount = slotted;
                DWLog.Info("Prefabs: rack was " + wasLength + " long, now " + dir.directory.Length + "; " + slotted + " DW item(s) slotted in" + (clash > 0 ? ", " + clash + " CLASHED" : "") + ".");

                try
                {
                    var pop = AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems");
                    // Calling the patched method means BeforePopulate and the postfix run for this
                    // call too.
                    if (pop != null) pop.Invoke(dir, null);
                }
                catch (System.Exception e) { DWLog.Warn("Prefabs: PopulateShipItems failed - " + e.Message); }
            }
        }

        static Transform _dormitory;

        // Permanently inactive, and never destroyed: it holds the only live
        // copies of our templates. Kept under DontDestroyOnLoad so a scene load
        // can't take them.
        static Transform Dormitory()
        {
            if (_dormitory != null) return _dormitory;
            var go = new GameObject("DW_PREFAB_DORMITORY");
            Object.DontDestroyOnLoad(go);
            // Children keep their own active flag but stay inactive in the hierarchy, so the
            // templates never run in the scene.
            go.SetActive(false);
            _dormitory = go.transform;
            return _dormitory;
        }
        internal static GameObject Make(ItemKind kind, Vector3 at)
        {
            GameObject t; if (!_templates.TryGetValue(kind, out t) || t == null) return null;
            // With no parent given, the copy is created at the scene root outside the dormitory,
            // placed at 'at' with no rotation.
            var g = Object.Instantiate(t, at, Quaternion.identity);
            g.name = "DW_" + kind;
            g.SetActive(true);
            return g;
        }

        // Reports which of our items are in the prefab list the game is about to save.
        internal static void ReportSaveList(string when)
        {
            try
            {
                if (SaveLoadManager.instance == null) { DWLog.Warn("SaveList[" + when + "]: no SaveLoadManager."); return; }
                var l = SaveLoadManager.instance.GetCurrentPrefabs();
                if (l == null) { DWLog.Warn("SaveList[" + when + "]: prefab list is null."); return; }
                int mine = 0; string report = "";
                foreach (var p in l)
                {
                    if (p == null) continue;
                    // Only items in our reserved block are listed, while the total in the log
                    // still counts every queued prefab.
                    if (!KnownIndex(p.prefabIndex)) continue;
                    mine++;
                    var item = p.GetComponent<ShipItem>();
                    report += "\n      idx=" + p.prefabIndex + " '" + p.name + "'  saveable.item=" + (item != null) + "  sold=" + (item != null ? item.sold.ToString() : "?") + "  parentObj=" + p.GetParentObject();
                }
                DWLog.Info("SaveList[" + when + "]: " + l.Count + " prefab(s) queued, " + mine + " of them ours." + (mine == 0 ? "  <-- NOTHING OF OURS WILL BE SAVED" : report));
            }
            catch (System.Exception e) { DWLog.Warn("SaveList[" + when + "]: " + e.Message); }
        }
        internal static GameObject Template(ItemKind kind)
        {
            GameObject t; if (_templates.TryGetValue(kind, out t)) return t;
            return null;
        }
        /// <summary>
        /// Unlike Template, this also checks the stored object with Unity's null test, so a
        /// destroyed template reads as absent.
        /// </summary>
        internal static bool HasTemplate(ItemKind kind) { GameObject t; return _templates.TryGetValue(kind, out t) && t != null; }
    }
}
