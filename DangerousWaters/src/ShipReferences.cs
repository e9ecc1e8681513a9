using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DangerousWaters
{
    // Per-ship reference parts, remembered on disk so a ship is recognised
    // every time it comes back afterwards. Kept in its own file
    // (ship_references.txt) so the config file the player edits stays readable.
    // Format: one ship per line -  "SHIP NAME|part-key,part-key,..."
    internal static class ShipReferences
    {
        /// <summary>
        /// Null until the first Load. After a successful read the file is not read again this session.
        /// </summary>
        private static Dictionary<string, HashSet<string>> _cache;
        private static bool _cacheLoaded;

        /// <summary>
        /// Reading the path creates the plugin folder if it is missing.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string dir = DWPaths.PluginDir;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return Path.Combine(dir, "ship_references.txt");
            }
        }

        // Strips any Unity "(Clone)" suffix so a spawned instance and its fresh twin
        // share one record.
        public static string CleanKey(string rootName)
        {
            if (string.IsNullOrEmpty(rootName)) return "";
            // Removes every "(Clone)", so "BOAT X(Clone)(Clone)" becomes "BOAT X".
            string k = rootName.Replace("(Clone)", "").Trim();
            // A Dangerous Waters ship keeps its donor's name plus a suffix, so the
            // suffix is dropped; the pirate sloop is stored under its hull donor's key.
            if (k.EndsWith(" DW_PIRATE")) k = k.Substring(0, k.Length - " DW_PIRATE".Length).Trim();
            // Contains, not EndsWith: any name holding the marker maps to the donor key. If the
            // configured donor is empty, the cleaned name is kept.
            if (k.Contains("DW_PIRATE_SLOOP"))
            {
                string donor = DWConfig.BundleHullDonorKey != null ? DWConfig.BundleHullDonorKey.Value : "BOAT NORVOTEC (192)";
                if (!string.IsNullOrEmpty(donor)) return donor.Trim();
            }
            return k;
        }

        private static void Load()
        {
            if (_cacheLoaded) return;
            if (_cache == null) _cache = new Dictionary<string, HashSet<string>>();
            try
            {
                // A missing file counts as read: the empty cache stands and Load does not try again.
                if (!File.Exists(FilePath)) { _cacheLoaded = true; return; }
                var read = new Dictionary<string, HashSet<string>>();
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int bar = line.IndexOf('|');
                    // Skips lines with no '|' and lines whose name part is empty.
                    if (bar <= 0) continue;
                    string name = line.Substring(0, bar).Trim();
                    string keys = line.Substring(bar + 1);
                    // A later line with the same name replaces the earlier one. Nothing after the
                    // bar gives a set holding one empty string.
                    read[name] = new HashSet<string>(keys.Split(','));
                }
                // Entries stored before the file could be read are newer and are kept.
                foreach (var kv in read) if (!_cache.ContainsKey(kv.Key)) _cache[kv.Key] = kv.Value;
                _cacheLoaded = true;
                DWLog.Info("Ship references loaded: " + _cache.Count + " ship(s) on file.");
            }
            catch (Exception e) { DWLog.Warn("Ship references load: " + e.Message); }
        }

        /// <summary>
        /// Replaces this ship's set, then rewrites the whole file from the cache. If the write
        /// fails, the in-memory copy still holds.
        /// </summary>
        public static void Store(string rootName, IEnumerable<string> parts)
        {
            Load();
            string name = CleanKey(rootName);
            // Names that clean to empty are never stored.
            if (name.Length == 0) return;
            _cache[name] = new HashSet<string>(parts);
            // The file is only rewritten once it has been read.
            if (!_cacheLoaded) return;
            try
            {
                List<string> lines = new List<string>();
                foreach (var kv in _cache)
                {
                    string[] arr = new string[kv.Value.Count];
                    kv.Value.CopyTo(arr);
                    lines.Add(kv.Key + "|" + string.Join(",", arr));
                }
                File.WriteAllLines(FilePath, lines.ToArray());
                DWLog.Info("Ship reference stored for '" + name + "' (" + _cache[name].Count + " parts). "
                           + _cache.Count + " ship(s) on file.");
            }
            catch (Exception e) { DWLog.Warn("Ship references save: " + e.Message); }
        }

        // Returns the stored keys for this ship, or the configured global list as an
        // explicit fallback (per-ship always wins).
        public static HashSet<string> For(string rootName)
        {
            Load();
            string name = CleanKey(rootName);
            HashSet<string> mine;
            // Returns the cached set itself, so a caller's changes to it go into the next file
            // write.
            if (_cache.TryGetValue(name, out mine)) return mine;
            // A partial name match is as good as an exact one: prefer the longest stored
            // key that the name starts with, or that starts with the name.
            string best = null;
            // An empty name matches every key through key.StartsWith, so it gets the longest
            // stored key. On equal lengths, the first key enumerated wins.
            foreach (var key in _cache.Keys)
                if ((name.StartsWith(key) || key.StartsWith(name))
                    && (best == null || key.Length > best.Length)) best = key;
            if (best != null) return _cache[best];
            string g = DWConfig.ReferenceParts != null ? DWConfig.ReferenceParts.Value : "";
            if (!string.IsNullOrEmpty(g))
            {
                DWLog.Info("No per-ship reference for '" + name + "' - using the legacy global scan (may not match this hull).");
                // A fresh set from the config on every call; it is never cached.
                return new HashSet<string>(g.Split(','));
            }
            // Null, not an empty set, when there is nothing per-ship and no global list.
            return null;
        }

        // ================================================================ sail references

        // What each sail is, remembered the same way as the part references: one ship
        // per line, sails separated by ';', each sail as mast~prefabIndex~height~scaleY~scaleZ.
        public struct SailSpec
        {
            public string mast;        // which mast it hangs from
            public int prefabIndex;    // which sail design
            /// <summary>
            /// Height and scales are written with at most three decimals, so 1.23456 comes back as
            /// 1.235.
            /// </summary>
            public float height;
            public float scaleY;
            public float scaleZ;
        }

        private static Dictionary<string, List<SailSpec>> _sailCache;
        private static bool _sailsLoaded;

        private static string SailFilePath
        {
            get
            {
                string dir = DWPaths.PluginDir;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return Path.Combine(dir, "ship_sails.txt");
            }
        }

        private static void LoadSails()
        {
            if (_sailsLoaded) return;
            if (_sailCache == null) _sailCache = new Dictionary<string, List<SailSpec>>();
            try
            {
                if (!File.Exists(SailFilePath)) { _sailsLoaded = true; return; }
                var read = new Dictionary<string, List<SailSpec>>();
                foreach (string line in File.ReadAllLines(SailFilePath))
                {
                    int bar = line.IndexOf('|');
                    if (bar <= 0) continue;
                    string name = line.Substring(0, bar).Trim();
                    var list = new List<SailSpec>();
                    foreach (string one in line.Substring(bar + 1).Split(';'))
                    {
                        string[] p = one.Split('~');
                        // Entries with fewer than five fields are dropped and extra fields are
                        // ignored. A number that fails to parse is read as 0.
                        if (p.Length < 5) continue;
                        SailSpec s = new SailSpec();
                        s.mast = p[0];
                        int.TryParse(p[1], out s.prefabIndex);
                        float.TryParse(p[2], out s.height);
                        float.TryParse(p[3], out s.scaleY);
                        float.TryParse(p[4], out s.scaleZ);
                        list.Add(s);
                    }
                    // A ship with no usable sails gets no entry, so SailsFor returns null for it.
                    if (list.Count > 0) read[name] = list;
                }
                // Plans stored before the file could be read are newer and are kept.
                foreach (var kv in read) if (!_sailCache.ContainsKey(kv.Key)) _sailCache[kv.Key] = kv.Value;
                _sailsLoaded = true;
                DWLog.Info("Sail plans loaded: " + _sailCache.Count + " ship(s).");
            }
            catch (Exception e) { DWLog.Warn("Sail plans load: " + e.Message); }
        }

        public static void StoreSails(string rootName, List<SailSpec> specs)
        {
            LoadSails();
            string name = CleanKey(rootName);
            if (name.Length == 0 || specs == null) return;
            // Keeps the caller's list itself, not a copy.
            _sailCache[name] = specs;
            // The file is only rewritten once it has been read.
            if (!_sailsLoaded) return;
            try
            {
                List<string> lines = new List<string>();
                foreach (var kv in _sailCache)
                {
                    List<string> sails = new List<string>();
                    foreach (var s in kv.Value)
                        sails.Add(s.mast + "~" + s.prefabIndex + "~" + s.height.ToString("0.###")
                                  + "~" + s.scaleY.ToString("0.###") + "~" + s.scaleZ.ToString("0.###"));
                    lines.Add(kv.Key + "|" + string.Join(";", sails.ToArray()));
                }
                File.WriteAllLines(SailFilePath, lines.ToArray());
                DWLog.Info("Sail plan stored for '" + name + "': " + specs.Count + " sail(s).");
            }
            catch (Exception e) { DWLog.Warn("Sail plans save: " + e.Message); }
        }

        // Null when nothing has been recorded for this ship.
        public static List<SailSpec> SailsFor(string rootName)
        {
            LoadSails();
            string name = CleanKey(rootName);
            List<SailSpec> l;
            if (_sailCache.TryGetValue(name, out l)) return l;
            // Same partial name match as For().
            foreach (var kv in _sailCache)
                if (name.StartsWith(kv.Key) || kv.Key.StartsWith(name)) return kv.Value;
            return null;
        }

        /// <summary>
        /// Checks part references only; sail plans are not consulted.
        /// </summary>
        public static bool Has(string rootName)
        {
            Load();
            string name = CleanKey(rootName);
            if (_cache.ContainsKey(name)) return true;
            foreach (var key in _cache.Keys)
                if (name.StartsWith(key) || key.StartsWith(name)) return true;
            return false;
        }
    }
}
