// Stand-in for the engine (UnityEngine): asset bundles. A bundle loads from a file only where the file is
// and the host has said what it holds (the stand-in reads no bundle format); otherwise LoadFromFile
// returns null, as the engine does for a missing or unreadable file. Written from the plug-ins' calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly Dictionary<string, Dictionary<string, Object>> _provided = new Dictionary<string, Dictionary<string, Object>>();
        private static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        private string _path;
        private Dictionary<string, Object> _assets;

        /// <summary>Host: the bundle file at <paramref name="path"/> holds these assets, by asset path
        /// (e.g. "assets/guns/falcon.prefab"). Objects given should be marked as assets.</summary>
        public static void Provide(string path, IDictionary<string, Object> assets) =>
            _provided[Path.GetFullPath(path)] = assets.ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value);

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            if (!_provided.TryGetValue(full, out var assets)) { Debug.LogError("Failed to read data for the AssetBundle '" + Path.GetFileName(path) + "'."); return null; }
            if (_loaded.Any(b => b._path == full))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(full), _path = full, _assets = assets };
            _loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => _loaded.ToList();

        public string[] GetAllAssetNames() => _assets.Keys.ToArray();

        /// <summary>The asset by its full path or its file name without extension, ignoring case.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            string n = name.ToLowerInvariant();
            foreach (var pair in _assets)
                if ((pair.Key == n || Path.GetFileNameWithoutExtension(pair.Key) == n) && pair.Value is T t && t != null) return t;
            return null;
        }
    }
}
