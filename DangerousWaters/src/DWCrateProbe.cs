/*
 * Writes a one-shot diagnostic report on the game's crates to the mod log. Run first reads the
 * crate UI's containerMeshes array by reflection into a shared field, then walks the prefab
 * directory for objects carrying ShipItemCrate, then lists crates near the main camera with the
 * items their CrateInventory holds. The last two steps both go through Describe, which maps each
 * crate's shared mesh back to an index in that array, so Meshes must run first or every mesh index
 * reads -1. Each section catches its own failures, so one unreadable field does not end the
 * report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Logs the crate UI's container meshes, the crate prefabs in the prefab directory and the
    /// crates near the camera, with what each of them holds.
    /// </summary>
    internal static class DWCrateProbe
    {
        /// <summary>
        /// Reaches public and private, instance and static members, inherited statics included, so
        /// game fields can be read whatever their access level.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
                                 | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        // The crate UI's container meshes, read by Meshes().
        private static Mesh[] _container;

        /// <summary>
        /// Order matters: Meshes fills _container, which MeshIndexOf reads for every crate that
        /// Directory and InTheWorld describe. The outer catch logs anything that escapes a section,
        /// so the closing banner is still written.
        /// </summary>
        internal static void Run()
        {
            DWLog.Info("================ CRATE PROBE ================");
            try { Meshes(); Directory(); InTheWorld(); }
            catch (Exception e) { DWLog.Warn("Crate probe: " + e); }
            DWLog.Info("============== END CRATE PROBE ==============");
        }

        private static void Meshes()
        {
            // Cleared first so a failed read leaves no array from an earlier run; MeshIndexOf then
            // returns -1 and GridText prints its unlisted text.
            _container = null;
            try
            {
                CrateInventoryUI instance = CrateInventoryUI.instance;
                // The static instance stays null until the UI object has woken; returning here
                // leaves _container null.
                if (instance == null) { DWLog.Warn("  CrateInventoryUI.instance is null - the crate UI has not woken yet. Open any crate once, then press again."); return; }
                FieldInfo fi = typeof(CrateInventoryUI).GetField("containerMeshes", Any);
                // A missing field and a value that is not a Mesh[] both end as null.
                _container = fi != null ? fi.GetValue(instance) as Mesh[] : null;
                if (_container == null) { DWLog.Warn("  containerMeshes not readable."); return; }
                DWLog.Info("  CONTAINER MESHES (index -> grid -> slots):");
                for (int i = 0; i < _container.Length; i++)
                    DWLog.Info("    [" + i + "] '" + (_container[i] != null ? _container[i].name : "null") + "'  " + GridText(i));
            }
            catch (Exception e) { DWLog.Warn("  container meshes: " + e.Message); }
        }

        /// <summary>
        /// Fixed table of grid sizes by mesh index. The -1 that MeshIndexOf returns for no match,
        /// and any index above 3, fall to the default text.
        /// </summary>
        private static string GridText(int meshIndex)
        {
            switch (meshIndex)
            {
                case 0:  return "4x3 = 12 slots";
                case 1:  return "5x4 = 20 slots";
                case 2:  return "6x5 = 30 slots";
                case 3:  return "4x2 = 8 slots";
                default: return "unlisted - the game would treat it as 6x5 = 30";
            }
        }

        /// <summary>Which container mesh a crate object uses, as an index into containerMeshes.</summary>
        private static int MeshIndexOf(GameObject go)
        {
            // -1 means no match: the mesh array was not read, the object is null, or it has no
            // MeshFilter or shared mesh.
            if (_container == null || go == null) return -1;
            MeshFilter mf = go.GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            if (m == null) return -1;
            // Matches by Unity object identity, not by name, so only the very mesh asset held in
            // the array counts.
            for (int i = 0; i < _container.Length; i++) if (_container[i] == m) return i;
            return -1;
        }

        /// <summary>
        /// Prints each crate's position in the directory array as idx, so the log can be searched
        /// by that position.
        /// </summary>
        private static void Directory()
        {
            PrefabsDirectory directory = PrefabsDirectory.instance;
            if (directory == null || directory.directory == null) { DWLog.Warn("  PrefabsDirectory not available."); return; }
            DWLog.Info("  CRATES IN THE PREFAB DIRECTORY (" + directory.directory.Length + " entries):");
            int n = 0;
            for (int i = 0; i < directory.directory.Length; i++)
            {
                GameObject prefab = directory.directory[i];
                // Null slots and prefabs without ShipItemCrate are skipped and are not counted in
                // n.
                if (prefab == null) continue;
                ShipItemCrate crate = prefab.GetComponent<ShipItemCrate>();
                if (crate == null) continue;
                n++;
                DWLog.Info("    idx=" + i + "  " + Describe(prefab, crate));
            }
            if (n == 0) DWLog.Warn("    none found - the directory may not be populated yet.");
            else DWLog.Info("    " + n + " crate prefab(s) in the directory.");
        }

        /// <summary>
        /// The crates within 40 m of the camera, and what each of them holds.
        /// </summary>
        private static void InTheWorld()
        {
            // With no main camera the 40 m filter is switched off and every crate is listed, each
            // at distance 0.0.
            Camera cam = Camera.main;
            Vector3 here = cam != null ? cam.transform.position : Vector3.zero;
            List<ShipItemCrate> near = new List<ShipItemCrate>();
            // FindObjectsOfType returns only active objects, so crates on inactive objects are not
            // listed.
            foreach (ShipItemCrate c in UnityEngine.Object.FindObjectsOfType<ShipItemCrate>())
            {
                if (c == null) continue;
                if (cam != null && Vector3.Distance(c.transform.position, here) > 40f) continue;
                near.Add(c);
            }
            DWLog.Info("  CRATES IN THE WORLD WITHIN 40m: " + near.Count);
            foreach (ShipItemCrate c in near)
            {
                float d = cam != null ? Vector3.Distance(c.transform.position, here) : 0f;
                DWLog.Info("    " + d.ToString("F1") + "m  " + Describe(c.gameObject, c));
                try
                {
                    CrateInventory inv = c.GetComponent<CrateInventory>();
                    // continue here moves on to the next crate, since the try sits inside the
                    // foreach.
                    if (inv == null) { DWLog.Info("        (no CrateInventory)"); continue; }
                    FieldInfo fi = typeof(CrateInventory).GetField("containedItems", Any);
                    // Read as a plain IEnumerable, so any list type works; entries that are not
                    // ShipItem are skipped.
                    IEnumerable list = fi != null ? fi.GetValue(inv) as IEnumerable : null;
                    if (list == null) { DWLog.Info("        (contents unreadable)"); continue; }
                    // Every item is counted, but only the first eight names are joined. E.g. 11
                    // items print 'holding 11 item(s): ' with eight names, then ' ...'.
                    int held = 0; string names = "";
                    foreach (object o in list)
                    {
                        ShipItem it = o as ShipItem;
                        if (it == null) continue;
                        held++;
                        if (held <= 8) names += (names.Length > 0 ? ", " : "") + it.gameObject.name;
                    }
                    DWLog.Info("        holding " + held + " item(s)" + (names.Length > 0 ? ": " + names : "") + (held > 8 ? " ..." : ""));
                }
                catch (Exception e) { DWLog.Warn("        contents: " + e.Message); }
            }
        }

        /// <summary>
        /// Builds a multi-line text for one crate: mesh and grid, ShipItem fields, what
        /// containedPrefab holds, and which components are present. An exception part way keeps
        /// what was built so far and appends the failure message.
        /// </summary>
        private static string Describe(GameObject go, ShipItemCrate crate)
        {
            string s = "'" + go.name + "'";
            try
            {
                MeshFilter mf = go.GetComponent<MeshFilter>();
                string meshName = (mf != null && mf.sharedMesh != null) ? mf.sharedMesh.name : "none";
                int meshIndex = MeshIndexOf(go);
                s += "  mesh='" + meshName + "' -> " + GridText(meshIndex);

                // F prints '?' for a missing or null field, so one absent field does not stop the
                // line.
                s += "  amount=" + F(crate, typeof(ShipItem), "amount");
                s += "  value=" + F(crate, typeof(ShipItem), "value");
                s += "  mass=" + F(crate, typeof(ShipItem), "mass");
                s += "  big=" + F(crate, typeof(ShipItem), "big");
                s += "  category=" + F(crate, typeof(ShipItem), "category");
                s += "  name='" + F(crate, typeof(ShipItem), "name") + "'";

                // A null or non-GameObject value both read as holding nothing.
                GameObject contained = Read(crate, typeof(ShipItemCrate), "containedPrefab") as GameObject;
                if (contained != null)
                {
                    s += "\n        contains '" + contained.name + "'";
                    ShipItem ci = contained.GetComponent<ShipItem>();
                    if (ci != null) s += " (name='" + F(ci, typeof(ShipItem), "name") + "' value=" + F(ci, typeof(ShipItem), "value") + " mass=" + F(ci, typeof(ShipItem), "mass") + ")";
                    SaveablePrefab csp = contained.GetComponent<SaveablePrefab>();
                    if (csp != null) s += " idx=" + csp.prefabIndex;
                }
                else s += "\n        contains NOTHING (containedPrefab is null)";

                SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
                // Passing true makes GetComponentInChildren also search inactive children.
                s += "\n        SaveablePrefab=" + (sp != null ? sp.prefabIndex.ToString() : "none")
                   + "  CrateInventory=" + (go.GetComponent<CrateInventory>() != null)
                   + "  CrateValueSetter=" + (go.GetComponentInChildren<CrateValueSetter>(true) != null)
                   + "  crateInventoryField=" + (Read(crate, typeof(ShipItemCrate), "crateInventory") != null)
                   + "  goodC=" + Name(Read(crate, typeof(ShipItemCrate), "goodC"));
            }
            catch (Exception e) { s += "  [read failed: " + e.Message + "]"; }
            return s;
        }

        /// <summary>
        /// Every reflection failure becomes null, so callers need only a null check.
        /// </summary>
        private static object Read(object inst, Type t, string field)
        {
            try { FieldInfo fi = t.GetField(field, Any); return fi != null ? fi.GetValue(inst) : null; }
            catch { return null; }
        }
        private static string F(object inst, Type t, string field)
        { object v = Read(inst, t, field); return v == null ? "?" : v.ToString(); }
        /// <summary>
        /// Unity objects print by name; any other value falls back to ToString.
        /// </summary>
        private static string Name(object o)
        { if (o == null) return "none"; UnityEngine.Object u = o as UnityEngine.Object; return u != null ? u.name : o.ToString(); }
    }
}
