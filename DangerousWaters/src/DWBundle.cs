using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    // DW's own asset bundle, "dwpirates" beside the DLL: its models, and the helpers for the
    // hull spawned out of it and the live ship whose tuning she borrows.
    internal static class DWBundle
    {
        /// <summary>
        /// The root of the live ship whose tuning was copied onto the last bundled hull. Null when
        /// no donor was used.
        /// </summary>
        internal static Transform LastDonorRoot;

        private static AssetBundle _bundle;
        /// <summary>
        /// The bundle is looked for once a session, found or not.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Every model asked for, with the asset or null, so a miss is not looked up again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _models = new Dictionary<string, GameObject>();
        private static readonly HashSet<string> _saidShaders = new HashSet<string>();

        private static AssetBundle Bundle()
        {
            if (_tried) return _bundle;
            _tried = true;
            try
            {
                string path = Path.Combine(DWPaths.PluginDir, "dwpirates");
                if (!File.Exists(path)) { DWLog.Warn("dwpirates bundle not found beside the DLL - DW's own models are missing and their stand-ins are used."); return null; }
                // Kept loaded for the whole session; its prefabs are instantiated from as needed.
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null) { DWLog.Warn("dwpirates bundle present but failed to load (already loaded?)."); return null; }
                DWLog.Info("dwpirates bundle loaded: " + _bundle.GetAllAssetNames().Length + " assets.");
            }
            catch (Exception e) { DWLog.Warn("dwpirates bundle: " + e.Message); _bundle = null; }
            return _bundle;
        }

        /// <summary>
        /// The named model out of the bundle, the asset itself for the caller to instantiate. Null
        /// when the bundle or the model is missing.
        /// </summary>
        internal static GameObject LoadGunModel(string name)
        {
            GameObject model;
            if (_models.TryGetValue(name, out model)) return model;
            model = null;
            try
            {
                AssetBundle b = Bundle();
                if (b != null) model = b.LoadAsset<GameObject>(name);
            }
            catch (Exception e) { DWLog.Warn("dwpirates model '" + name + "': " + e.Message); model = null; }
            _models[name] = model;
            return model;
        }

        /// <summary>
        /// Rebinds each material's shader to this build's shader of the same name, or to Standard
        /// when the build has none, so a bundled model is not drawn pink or not at all.
        /// </summary>
        internal static void RepairShadersOn(GameObject go)
        {
            if (go == null) return;
            try
            {
                int repaired = 0;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null || m.shader == null) continue;
                        Shader live = Shader.Find(m.shader.name);
                        if (live == null) live = Shader.Find("Standard");
                        if (live == null || live == m.shader) continue;
                        m.shader = live;
                        repaired++;
                    }
                }
                // Said once per model name; every lid is the same model.
                if (repaired > 0 && _saidShaders.Add(go.name))
                    DWLog.Info("dwpirates shaders: " + repaired + " material(s) on '" + go.name + "' rebound to this build's shaders.");
            }
            catch (Exception e) { DWLog.Warn("dwpirates shaders on '" + go.name + "': " + e.Message); }
        }

        /// <summary>
        /// Copies the instance fields that type and its own base classes declare from one
        /// component to another. Unity's own classes are not walked, so the engine's handle is
        /// never copied; references are copied as they are, for the caller to point at its own
        /// tree.
        /// </summary>
        internal static void CopySafeFields(Component from, Component to, Type type)
        {
            if (from == null || to == null || type == null) return;
            Assembly engine = typeof(MonoBehaviour).Assembly;
            for (Type t = type; t != null && t.Assembly != engine; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral || f.IsInitOnly) continue;
                    // One field that will not copy does not stop the rest.
                    try { f.SetValue(to, f.GetValue(from)); } catch { }
                }
            }
        }

        /// <summary>
        /// One line on a probes component's buoyancy grid: its points' spread, their total weight
        /// and the weighted centre. "grid ?" when the points cannot be read. Reads only.
        /// </summary>
        internal static string GridSpread(Component probes, Type probesType)
        {
            try
            {
                FieldInfo fp = probesType.GetField("_forcePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Array points = fp != null ? fp.GetValue(probes) as Array : null;
                if (points == null || points.Length == 0) return "grid ?";
                Type pt = points.GetType().GetElementType();
                FieldInfo fw = pt.GetField("_weight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo fo = pt.GetField("_offsetPosition", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fw == null || fo == null) return "grid ?";
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue, sum = Vector3.zero;
                float weight = 0f;
                foreach (object p in points)
                {
                    float w = (float)fw.GetValue(p);
                    Vector3 o = (Vector3)fo.GetValue(p);
                    min = new Vector3(Mathf.Min(min.x, o.x), Mathf.Min(min.y, o.y), Mathf.Min(min.z, o.z));
                    max = new Vector3(Mathf.Max(max.x, o.x), Mathf.Max(max.y, o.y), Mathf.Max(max.z, o.z));
                    sum += o * w;
                    weight += w;
                }
                // With no weight at all there is no weighted centre to give.
                string centre = weight != 0f ? (sum / weight).ToString("F2") : "?";
                return "grid " + points.Length + " points, x " + min.x.ToString("F2") + ".." + max.x.ToString("F2")
                    + ", y " + min.y.ToString("F2") + ".." + max.y.ToString("F2")
                    + ", z " + min.z.ToString("F2") + ".." + max.z.ToString("F2")
                    + ", weight " + weight.ToString("F1") + ", weighted centre " + centre;
            }
            catch { return "grid ?"; }
        }
    }
}
