/*
 * Keeps loose items in a text file per save slot, one pipe-separated line each, placed in the
 * local space of the rigid hull or boat carrying them or, when ashore, of a shopkeeper within 500
 * units. SaveSoon and Tick delay and group writes, and CheckSlotChanged reloads when the slot
 * changes. Loading destroys unpriced items and respawns each line whose boat or port exists. Lines
 * whose boat or port is absent wait in _pending, and every later SaveAll appends them back so they
 * survive until that anchor appears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace DangerousWaters
{
    // Saves loose mod items per save slot, each against the boat or the port it sits on.
    internal static class DWItemSaves
    {
        /// <summary>
        /// Time when a delayed save is due; any value at or below zero means no save is waiting.
        /// </summary>
        private static float _dirtyAt = -1f;
        /// <summary>
        /// Last slot loaded; starting at -99 makes the first CheckSlotChanged with any other slot
        /// number load.
        /// </summary>
        private static int _lastSlot = -99;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Raw file lines whose boat or port was absent at load; cleared at each load and written
        /// back unchanged by each save.
        /// </summary>
        private static readonly List<string> _pending = new List<string>();

        /// <summary>
        /// Returns null instead of throwing if the slot or data path can't be read, and both
        /// callers then do nothing.
        /// </summary>
        private static string PathForSlot()
        {
            try { return Path.Combine(Application.persistentDataPath, "slot" + SaveSlots.currentSlot + "_dw_items.txt"); }
            catch { return null; }
        }

        /// <summary>
        /// Each call pushes the deadline two seconds past now, so calls at t=10 and t=11 give one
        /// save at t=13.
        /// </summary>
        internal static void SaveSoon() { _dirtyAt = Time.time + 2f; }
        internal static void Tick()
        {
            // The deadline is cleared before saving, so each deadline runs the save only once.
            if (_dirtyAt > 0f && Time.time >= _dirtyAt) { _dirtyAt = -1f; SaveAll(); }
        }

        internal static void CheckSlotChanged()
        {
            int slot;
            // If the slot can't be read, the remembered slot is left alone, so a later call still
            // sees the change.
            try { slot = SaveSlots.currentSlot; } catch { return; }
            if (slot == _lastSlot) return;
            _lastSlot = slot;
            // Loading also wipes the previous slot's loose items before respawning this slot's.
            LoadForCurrentSlot();
        }

        internal static void SaveAll()
        {
            try
            {
                string path = PathForSlot();
                if (path == null) return;
                var lines = new List<string>();
                foreach (DWItem it in UnityEngine.Object.FindObjectsOfType<DWItem>())
                {
                    // Shop stock and mounted guns are not loose items.
                    if (it == null || it.salePrice > 0) continue;
                    if (it.GetComponent<DWDeckGun>() != null) continue;
                    if (it.GetComponent<DWCannon>() != null) continue;
                    // Native items are written only when FileKeeps is set.
                    if (it._native && !it.FileKeeps) continue;
                    // The anchor is the nearest ancestor with a Rigidbody, falling back to what
                    // BoatOf returns for the direct parent.
                    Transform parent = null;
                    for (Transform p = it.transform.parent; p != null; p = p.parent)
                        if (p.GetComponent<Rigidbody>() != null) { parent = p; break; }
                    if (parent == null) parent = DWItem.BoatOf(it.transform.parent);
                    if (parent == null)
                    {
                        // An item with no hull or boat is tied to a shopkeeper within 500 units;
                        // if there is none, the item is left out of the file.
                        Shopkeeper shop = DWMerchant.NearestKeeper(it.transform.position, 500f);
                        if (shop == null)
                        { DWLog.Warn("Item save: " + it.kind + " ashore with no port within 500m - she cannot be written down."); continue; }
                        // Port first, then x,y,z relative to that shop.
                        Vector3 pos = shop.transform.InverseTransformPoint(it.transform.position);
                        // Pipes are stripped from names because | separates fields, and invariant
                        // F3 always writes a dot decimal, so the comma-split of x,y,z on load
                        // holds in any locale.
                        lines.Add("SHORE:" + shop.name.Replace("|", "") + "|" + it.kind + "|"
                            + pos.x.ToString("F3", Inv) + "," + pos.y.ToString("F3", Inv) + "," + pos.z.ToString("F3", Inv) + "|" + it.count);
                        continue;
                    }
                    // Pirate boats are not saved against.
                    if (parent.name.Contains("DW_PIRATE") || parent.name.Contains("DW_Pirate")) continue;
                    Vector3 plocal = parent.InverseTransformPoint(it.transform.position);
                    // Example: an item on "Brig(Clone)" at local (1.5, 0.25, -3) with count 4
                    // becomes Brig|<kind>|1.500,0.250,-3.000|4, the cleaned name being what
                    // FindBoat compares against.
                    lines.Add(parent.name.Replace("(Clone)", "").Trim().Replace("|", "") + "|" + it.kind + "|"
                        + plocal.x.ToString("F3", Inv) + "," + plocal.y.ToString("F3", Inv) + "," + plocal.z.ToString("F3", Inv)
                        + "|" + it.count);
                }
                // Carried lines stay here until their boat or port shows up.
                lines.AddRange(_pending);
                // The whole file is rewritten, so an item that is neither in the scene nor in
                // _pending is gone from the slot.
                File.WriteAllLines(path, lines.ToArray());
                // The first count includes the carried lines.
                DWLog.Info("Items saved: " + lines.Count + " (" + _pending.Count + " carried for absent ships/ports).");
            }
            catch (Exception e) { DWLog.Warn("Item save: " + e.Message); }
        }

        internal static void LoadForCurrentSlot()
        {
            try
            {
                string path = PathForSlot();
                if (path == null) return;
                // Every unpriced item other than guns and cannons is destroyed, native ones
                // included, so a reload doesn't duplicate items; priced shop stock stays.
                foreach (DWItem old in UnityEngine.Object.FindObjectsOfType<DWItem>())
                {
                    if (old == null || old.GetComponent<DWDeckGun>() != null) continue;
                    if (old.GetComponent<DWCannon>() != null) continue;
                    if (old.salePrice == 0) UnityEngine.Object.Destroy(old.gameObject);
                }
                // Cleared before the file check, so a slot with no file carries over nothing from
                // the previous slot.
                _pending.Clear();
                if (!File.Exists(path)) return;
                int onBoat = 0, onQuay = 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Split('|');
                    // Lines with fewer than three fields, an unknown kind or not exactly three
                    // coordinates are skipped; a coordinate that isn't a number throws and ends
                    // the whole load in the catch below.
                    if (f.Length < 3) continue;
                    ItemKind kind;
                    try { kind = (ItemKind)Enum.Parse(typeof(ItemKind), f[1]); } catch { continue; }
                    string[] xyz = f[2].Split(',');
                    if (xyz.Length != 3) continue;
                    var pos = new Vector3(float.Parse(xyz[0], Inv), float.Parse(xyz[1], Inv), float.Parse(xyz[2], Inv));
                    if (f[0].StartsWith("SHORE:"))
                    {
                        // Six is the length of the "SHORE:" prefix.
                        string portName = f[0].Substring(6);
                        Shopkeeper port = null;
                        foreach (Shopkeeper k in UnityEngine.Object.FindObjectsOfType<Shopkeeper>())
                            if (k != null && k.name.Replace("|", "") == portName) { port = k; break; }
                        // The raw line is kept so the next save writes it back as it was.
                        if (port == null) { _pending.Add(line); continue; }
                        DWItem item = DWItem.Spawn(kind, port.transform.TransformPoint(pos));
                        // A missing or non-numeric count leaves whatever Spawn set.
                        if (f.Length > 3) { int c; if (int.TryParse(f[3], out c)) item.count = c; }
                        // Keep her with the world through origin shifts.
                        try { if (FloatingOriginManager.instance != null) item.transform.SetParent(FloatingOriginManager.instance.transform, true); } catch { }
                        onQuay++;
                        continue;
                    }
                    Transform parent = FindBoat(f[0]);
                    if (parent == null) { _pending.Add(line); continue; }
                    DWItem boatItem = DWItem.Spawn(kind, parent.TransformPoint(pos));
                    // A barrel carries its charges between saves.
                    if (f.Length > 3) { int c; if (int.TryParse(f[3], out c)) boatItem.count = c; }
                    // Parenting with worldPositionStays keeps the spawned position and from then
                    // on moves the item with the hull.
                    boatItem.transform.SetParent(parent, true);
                    onBoat++;
                }
                if (onBoat > 0 || onQuay > 0 || _pending.Count > 0)
                    DWLog.Info("Items restored: " + onBoat + " aboard, " + onQuay + " on the quay"
                        + (_pending.Count > 0 ? ", " + _pending.Count + " waiting for absent ships/ports" : "") + ".");
            }
            catch (Exception e) { DWLog.Warn("Item load: " + e.Message); }
        }

        // Prefers a rigid hull of that name directly under the shifting world.
        internal static Transform FindBoat(string cleanName)
        {
            Transform best = null;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null) continue;
                if (t.name.Replace("(Clone)", "").Trim() != cleanName) continue;
                if (t.GetComponent<Rigidbody>() == null) continue;
                // A match directly under the shifting world wins at once; otherwise the first
                // rigid match is kept, and null comes back when no Rigidbody carries that name.
                if (t.parent != null && t.parent.name == "_shifting world") return t;
                if (best == null) best = t;
            }
            return best;
        }
    }
}
