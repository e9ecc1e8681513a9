// Stand-in for the engine (UnityEngine): asset bundles. The stand-in reads no bundle format: a bundle file
// lists its assets' paths, one a line, and each asset is made, on its first load, by what the host has
// provided for that path. LoadFromFile returns null, as the engine does, where no file is or where the
// file lists an asset nobody provides. Written from the plug-ins' calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly Dictionary<string, Func<Object>> _provided = new Dictionary<string, Func<Object>>();
        private static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        private string _path;
        private string[] _names;
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        /// <summary>Host: how the asset at <paramref name="assetPath"/> (e.g. "assets/guns/falcon.prefab")
        /// is made when a bundle listing it is loaded from. A game object made is kept as an asset.</summary>
        public static void Provide(string assetPath, Func<Object> make) => _provided[assetPath.ToLowerInvariant()] = make;

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            string[] names = File.ReadAllLines(full).Select(l => l.Trim().ToLowerInvariant()).Where(l => l.Length > 0).ToArray();
            if (names.Length == 0 || !names.All(_provided.ContainsKey)) { Debug.LogError("Failed to read data for the AssetBundle '" + Path.GetFileName(path) + "'."); return null; }
            if (_loaded.Any(b => b._path == full))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(full), _path = full, _names = names };
            _loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => _loaded.ToList();

        public string[] GetAllAssetNames() => _names.ToArray();

        /// <summary>The asset by its full path or its file name without extension, ignoring case; made
        /// once a bundle.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            string n = name.ToLowerInvariant();
            foreach (string path in _names)
            {
                if (path != n && Path.GetFileNameWithoutExtension(path) != n) continue;
                if (!_assets.TryGetValue(path, out Object asset))
                {
                    _assets[path] = asset = _provided[path]();
                    if (asset is GameObject go) EngineLoop.MarkAsset(go);
                }
                if (asset is T t && t != null) return t;
            }
            return null;
        }
    }
}
