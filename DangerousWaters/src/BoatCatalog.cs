using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Knows every boat in the world - current boat, last boat, and a direct index
    /// lookup for MOVEBOAT.
    /// </summary>
    internal static class BoatCatalog
    {
        /// <summary>
        /// TRUE if this object is the player's own ship (or part of it).
        /// </summary>
        public static bool IsPlayerVessel(Transform candidate, Transform playerBoat)
        {
            // Null on either side means no match, so a missing current or last boat never counts
            // as the player's.
            if (candidate == null || playerBoat == null) return false;
            if (candidate == playerBoat) return true;
            // Either object can be an ancestor of the other, so check both ways.
            return playerBoat.IsChildOf(candidate) || candidate.IsChildOf(playerBoat);
        }

        /// <summary>
        /// True if the object belongs to any of the three boats the player has had, so a boat just
        /// stepped off is still refused.
        /// </summary>
        public static bool IsPlayersOwnBoat(GameObject go)
        {
            if (go == null) return false;
            if (IsPlayerVessel(go.transform, GameState.currentBoat)) return true;
            if (IsPlayerVessel(go.transform, GameState.lastBoat)) return true;
            if (IsPlayerVessel(go.transform, GameState.lastOwnedBoat)) return true;
            return false;
        }

        /// <summary>
        /// Look up a boat GameObject by its boat INDEX via SaveLoadManager.GetObject(index).
        /// </summary>
        public static GameObject FindByIndex(int index)
        {
            // Negative indexes are rejected before SaveLoadManager is touched; -1 is the "no
            // index" value in Entry.
            if (index < 0) return null;
            try
            {
                if (SaveLoadManager.instance == null)
                {
                    DWLog.Warn("SaveLoadManager not available yet.");
                    return null;
                }
                SaveableObject saveable = SaveLoadManager.instance.GetObject(index);
                if (saveable == null)
                {
                    DWLog.Warn("No object registered at boat index " + index + ".");
                    return null;
                }

                // THE GUARD: refuse to pass off the player's own ship.
                if (IsPlayersOwnBoat(saveable.gameObject))
                {
                    DWLog.Warn("Boat index " + index + " (" + saveable.gameObject.name +
                        ") is YOUR OWN SHIP - refusing to use it as a pirate.");
                    return null;
                }

                // Sanity: a spawnable boat should have BoatRefs somewhere.
                BoatRefs refs = saveable.gameObject.GetComponentInChildren<BoatRefs>(true);
                // A missing BoatRefs only warns; the object is still returned.
                if (refs == null)
                    DWLog.Warn("Index " + index + " (" + saveable.gameObject.name +
                        ") has no BoatRefs - it may not be a boat.");

                DWLog.Info("Boat index " + index + " resolved to '" +
                    saveable.gameObject.name + "'");
                return saveable.gameObject;
            }
            catch (Exception e)
            {
                // Any exception during lookup is logged and turned into null, so callers need only
                // a null check.
                DWLog.Warn("Lookup of boat index " + index + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>One entry per boat object in memory.</summary>
        public class Entry
        {
            public GameObject go;
            public string name;
            public bool active;
            public int mastCount;
            public float distance;
            public bool isPlayerBoat;
            /// <summary>THE value MOVEBOAT wants. -1 when no SaveableObject was found.</summary>
            public int sceneIndex = -1;
        }

        /// <summary>
        /// Find every boat object that lives in a scene (prefabs and assets are skipped).
        /// </summary>
        public static List<Entry> FindAll()
        {
            List<Entry> list = new List<Entry>();
            Transform playerBoat = GameState.currentBoat;

            // This also returns inactive objects and loaded assets, hence the scene check below.
            BoatRefs[] all = Resources.FindObjectsOfTypeAll<BoatRefs>();
            if (all == null) return list;

            foreach (BoatRefs refs in all)
            {
                if (refs == null || refs.gameObject == null) continue;

                // Skip project assets / prefabs (not scene objects in the world hierarchy).
                if (!refs.gameObject.scene.IsValid()) continue;

                Entry entry = new Entry();
                entry.go = refs.gameObject;
                entry.name = refs.gameObject.name;
                entry.active = refs.gameObject.activeInHierarchy;
                entry.mastCount = refs.masts == null ? 0 : refs.masts.Length;
                // Distance is -1 without a current boat; DescribeAll then sorts these first.
                entry.distance = playerBoat == null
                    ? -1f
                    : Vector3.Distance(refs.transform.position, playerBoat.position);
                // The current boat, lastBoat and lastOwnedBoat are all flagged here via
                // IsPlayersOwnBoat.
                entry.isPlayerBoat = IsPlayersOwnBoat(refs.gameObject);

                SaveableObject so = refs.GetComponent<SaveableObject>();
                // The SaveableObject may sit on the hull itself or on a parent; with neither,
                // sceneIndex stays -1.
                if (so == null) so = refs.GetComponentInParent<SaveableObject>();
                if (so != null) entry.sceneIndex = so.sceneIndex;

                list.Add(entry);
            }

            return list;
        }

        /// <summary>
        /// Try to pick a hull by name, matching the user's preference in order.
        /// Returns null if nothing matches (caller falls back to index).
        /// </summary>
        public static Entry FindPreferred(string preferredCsv)
        {
            if (string.IsNullOrEmpty(preferredCsv)) return null;

            List<Entry> all = FindAll();
            if (all.Count == 0) return null;

            // Preferences are tried in order and the first one with any match wins, even if a
            // later one matches a farther boat. Example: "brig, sloop" returns a brig whenever one
            // exists.
            string[] preferences = preferredCsv.Split(',');
            foreach (string pref in preferences)
            {
                string needle = pref.Trim().ToLowerInvariant();
                if (needle.Length == 0) continue;

                // The strict comparison keeps the first of equally distant matches, such as all at
                // -1 when the player is not aboard.
                Entry best = null;
                foreach (Entry e in all)
                {
                    if (e.isPlayerBoat) continue; // never pick your own boat
                    // Case-insensitive substring match, so "sloop" also matches a name like "Big
                    // Sloop".
                    if (e.name.ToLowerInvariant().IndexOf(needle) < 0) continue;

                    // Keep the farthest match.
                    if (best == null || e.distance > best.distance)
                        best = e;
                }

                if (best != null)
                {
                    DWLog.Info("Preferred hull matched '" + needle + "' -> " + best.name);
                    return best;
                }
            }

            DWLog.Info("No hull matched the preferred list: " + preferredCsv);
            return null;
        }

        public static string DescribeAll()
        {
            List<Entry> all = FindAll();
            if (all.Count == 0) return "No boats found in memory at all.";

            all.Sort((a, b) => a.distance.CompareTo(b.distance));

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Found " + all.Count + " boat object(s) in memory.");
            sb.AppendLine("The 'index' column is the boat number used by MOVEBOAT.");
            sb.AppendLine("  index | distance | active | name");
            int shown = 0;
            foreach (Entry e in all)
            {
                // Distance is rounded to whole units; "-" marks a boat with no scene index.
                sb.AppendLine(string.Format("  {0,5} | {1,8:0} | {2,-6} | {3}{4}",
                    e.sceneIndex >= 0 ? e.sceneIndex.ToString() : "-",
                    e.distance, e.active ? "yes" : "no", e.name,
                    e.isPlayerBoat ? "   <-- YOUR BOAT" : ""));
                shown++;
                // Output stops after 80 rows.
                if (shown >= 80) { sb.AppendLine("  ...(truncated)"); break; }
            }
            return sb.ToString();
        }
    }
}
