using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    // Saves the swivel guns built at run time per save slot, each against the boat it rides, and
    // remounts them once the world is up. Guns adopted from an item are game items, saved by the
    // game itself.
    internal static class DWGunSaves
    {
        /// <summary>
        /// Matches no real slot, so the first check always loads.
        /// </summary>
        private static int _lastSlot = -99;
        /// <summary>
        /// Set once the slot's guns have been remounted; cleared when the slot changes.
        /// </summary>
        private static bool _restored;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Lines not yet remounted: all of them until the world is up, then those whose boat was
        /// absent. They are written back on every save so they are not lost.
        /// </summary>
        private static readonly List<string> _pending = new List<string>();

        /// <summary>
        /// The boat's root: the topmost ancestor below the floating-origin root, or the scene root
        /// when there is none. The climb stops after 20 steps, the same cap as every other walk to
        /// the root, so all of them stop at the same level. Null for null.
        /// </summary>
        internal static Transform BoatRootOf(Transform t)
        {
            if (t == null) return null;
            Transform origin = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
            for (int g = 0; t.parent != null && t.parent != origin && g++ < 20; t = t.parent) { }
            return t;
        }

        private static string PathForSlot()
        {
            try { return Path.Combine(Application.persistentDataPath, "slot" + SaveSlots.currentSlot + "_dw_guns.txt"); }
            catch { return null; }
        }

        internal static void CheckSlotChanged()
        {
            // A save loaded again in the same slot (the game restarted, or back from the menu)
            // must read the slot's guns again too: the first call hooks the game's load for that.
            if (!_hooked)
            {
                _hooked = true;
                try { new Harmony("com.seafarer.dangerouswaters.gunsaves").Patch(AccessTools.Method(typeof(SaveLoadManager), "LoadGame"), postfix: new HarmonyMethod(typeof(DWGunSaves), nameof(AfterLoad))); }
                catch (Exception e) { DWLog.Warn("Gun saves: no load hook - " + e.Message); }
            }
            int slot;
            // An unreadable slot leaves _lastSlot as it is, so the next call tries again.
            try { slot = SaveSlots.currentSlot; } catch { return; }
            if (slot == _lastSlot) return;
            _lastSlot = slot;
            LoadForCurrentSlot();
        }

        private static bool _hooked;

        // The next check reads the slot's file again and remounts its guns once the load is done.
        private static void AfterLoad() { _lastSlot = -99; }

        internal static void SaveAll()
        {
            try
            {
                string path = PathForSlot();
                if (path == null) return;
                var lines = new List<string>();
                foreach (DWCannon gun in UnityEngine.Object.FindObjectsOfType<DWCannon>())
                {
                    // An adopted gun is a game item and is saved with the game's own items.
                    if (gun == null || !gun.CanCarry) continue;
                    Transform root = BoatRootOf(gun.transform);
                    if (root == null) continue;
                    // Pirate boats are not saved against.
                    if (DWSaveGuard.LivePirates.Contains(root) || root.name.Contains("DW_PIRATE") || root.name.Contains("DW_Pirate")) continue;
                    Vector3 p = root.InverseTransformPoint(gun.transform.position);
                    Quaternion q = Quaternion.Inverse(root.rotation) * gun.transform.rotation;
                    // Trimmed of "(Clone)" the same way FindBoat trims names before comparing.
                    lines.Add(root.name.Replace("(Clone)", "").Trim().Replace("|", "") + "|"
                        + p.x.ToString("F3", Inv) + "," + p.y.ToString("F3", Inv) + "," + p.z.ToString("F3", Inv) + "|"
                        + q.x.ToString("F5", Inv) + "," + q.y.ToString("F5", Inv) + "," + q.z.ToString("F5", Inv) + "," + q.w.ToString("F5", Inv));
                }
                // Carried lines stay here until their boat shows up.
                lines.AddRange(_pending);
                File.WriteAllLines(path, lines.ToArray());
                DWLog.Info("Guns saved: " + lines.Count + " (" + _pending.Count + " carried for absent ships).");
            }
            catch (Exception e) { DWLog.Warn("Gun save: " + e.Message); }
        }

        // Reads the slot's file into the pending list; nothing is mounted until RestoreOnce.
        private static void LoadForCurrentSlot()
        {
            _pending.Clear();
            _restored = false;
            try
            {
                string path = PathForSlot();
                if (path == null || !File.Exists(path)) return;
                _pending.AddRange(File.ReadAllLines(path));
            }
            catch (Exception e) { DWLog.Warn("Gun load: " + e.Message); }
        }

        /// <summary>
        /// Once the world is up, remounts the slot's guns through DWCannon.SpawnAt. Lines whose
        /// boat is absent stay pending.
        /// </summary>
        internal static void RestoreOnce()
        {
            if (_restored || _pending.Count == 0) return;
            try { if (!GameState.playing || GameState.currentlyLoading || GameState.loadingScenes) return; } catch { return; }
            _restored = true;
            try
            {
                // Guns already built are cleared first so a reload does not double them.
                foreach (DWCannon old in UnityEngine.Object.FindObjectsOfType<DWCannon>())
                    if (old != null && old.CanCarry) UnityEngine.Object.Destroy(old.gameObject);
                var lines = new List<string>(_pending);
                _pending.Clear();
                int mounted = 0;
                foreach (string line in lines)
                {
                    string[] f = line.Split('|');
                    if (f.Length < 3) continue;
                    string[] xyz = f[1].Split(',');
                    string[] xyzw = f[2].Split(',');
                    if (xyz.Length != 3 || xyzw.Length != 4) continue;
                    // A bad number throws, and the outer catch ends the whole restore there.
                    var pos = new Vector3(float.Parse(xyz[0], Inv), float.Parse(xyz[1], Inv), float.Parse(xyz[2], Inv));
                    var rot = new Quaternion(float.Parse(xyzw[0], Inv), float.Parse(xyzw[1], Inv), float.Parse(xyzw[2], Inv), float.Parse(xyzw[3], Inv));
                    Transform boat = DWItemSaves.FindBoat(f[0]);
                    if (boat == null) { _pending.Add(line); continue; }
                    // A runtime gun always stands on the default post, so the short overload
                    // rebuilds her as she was. One that cannot be built is kept, not lost.
                    if (DWCannon.SpawnAt(boat, pos, rot) != null) mounted++;
                    else _pending.Add(line);
                }
                DWLog.Info("Swivels restored: " + mounted + ", " + _pending.Count + " waiting for absent ships.");
            }
            catch (Exception e) { DWLog.Warn("Gun restore: " + e.Message); }
        }
    }
}
