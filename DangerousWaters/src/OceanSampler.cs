/*
 * Reads sea surface heights by finding Crest's height-sampling helper through reflection, so the
 * mod builds without a direct reference to it. Resolve runs once and picks a path: the helper's
 * Init plus Sample pair if both exist, otherwise a static OceanHeight.GetHeight. Each instance
 * owns its own helper object and its last good reading. All instances share one per-frame query
 * budget, the resolution result and the success and failure counters.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DangerousWaters {
    internal class OceanSampler {
        /// <summary>
        /// Set together by Resolve; _available is also cleared by any exception in TryGetHeight,
        /// and since _resolved stays true, sampling then stays off for every instance.
        /// </summary>
        static bool _resolved, _available;
        static System.Type _helperType;
        static MethodInfo _getHeight;            // fallback: static OceanHeight.GetHeight(obj, pos, length)
        static MethodInfo _init, _sample;        // preferred: the game's own floating path

        /// <summary>
        /// The spatial length Crest integrates its waves over for ONE query.
        /// </summary>
        const float MinLength = 30f;
        /// <summary>
        /// Counts across all instances for the whole session and are never reset.
        /// </summary>
        static int _failed, _ok;
        static bool _cried;

        /// <summary>
        /// Per-instance state: the reused helper, the last position asked, and the last successful
        /// height with its time.
        /// </summary>
        object _helper; Vector3 _asked; float _last; bool _haveLast; float _lastAt; float _drift;

        static void Resolve() {
            if (_resolved) return;
            _resolved = true;
            try {
                // The namespaced name is tried first, then the bare name.
                _helperType = FindType("Crest.SampleHeightHelper") ?? FindType("SampleHeightHelper");
                if (_helperType == null) {
                    DWLog.Warn("Ocean sampling unavailable: Crest's SampleHeightHelper was not found.");
                    return;
                }
                // --- preferred: the two calls the game itself uses to float the ship ---
                _init   = _helperType.GetMethod("Init", BindingFlags.Public | BindingFlags.Instance,
                    null, new System.Type[] { typeof(Vector3), typeof(float), typeof(bool), typeof(Object) }, null);
                // Sample reports its height through a by-ref float and returns whether it
                // succeeded.
                _sample = _helperType.GetMethod("Sample", BindingFlags.Public | BindingFlags.Instance,
                    null, new System.Type[] { typeof(float).MakeByRefType() }, null);
                // Both methods are required; if either is missing, the fallback is tried.
                if (_init != null && _sample != null) {
                    _available = true;
                    DWLog.Info("Ocean sampling ready - asking Crest directly at a spatial length of " + MinLength.ToString("0") + " m, the length the game floats a boat with, and keeping its yes-or-no. The old path went through OceanHeight.GetHeight, which asks at 0.2 m, fails, and returns a flat 0 that reads exactly like a real calm - which is why every sea height DW logged was 0.00.");
                    return;
                }
                // --- fallback ---
                System.Type oh = FindType("OceanHeight");
                if (oh != null) {
                    // Prefers the overload that takes a length, then the one without it.
                    _getHeight = oh.GetMethod("GetHeight", BindingFlags.Public | BindingFlags.Static,
                        null, new System.Type[] { _helperType, typeof(Vector3), typeof(float) }, null)
                        ?? oh.GetMethod("GetHeight", BindingFlags.Public | BindingFlags.Static,
                        null, new System.Type[] { _helperType, typeof(Vector3) }, null);
                }
                if (_getHeight != null) {
                    _available = true;
                    DWLog.Warn("Ocean sampling: Crest's Init/Sample are not where they were, so DW is falling back to the game's GetHeight. A failed reading will look like a flat calm on that path - treat any sea height of exactly 0.00 with suspicion.");
                    return;
                }
                DWLog.Warn("Ocean sampling unavailable: neither Crest's Sample nor OceanHeight.GetHeight could be found.");
            } catch (System.Exception ex) {
                DWLog.Warn("Ocean sampling setup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Type.GetType with a bare name only searches the calling assembly and the core library,
        /// so every loaded assembly is then scanned; an assembly that throws is skipped.
        /// </summary>
        static System.Type FindType(string name) {
            System.Type t = System.Type.GetType(name);
            if (t != null) return t;
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies()) {
                try { t = assembly.GetType(name); if (t != null) return t; }
                catch (System.Exception) { }
            }
            return null;
        }

        public static bool Available { get { Resolve(); return _available; } }

        /// <summary>
        /// The budget is static, so twelve queries are shared by all samplers in one frame.
        /// </summary>
        private const int QueriesPerFrame = 12;
        static int _used;

        public bool TryGetHeight(Vector3 worldPos, out float height) {
            height = 0f;
            Resolve();
            if (!_available) return false;
            // With the budget spent, this instance's previous good reading is returned, however
            // old; Age tells how stale it is.
            if (!Spend()) {
                if (_haveLast) { height = _last; return true; }
                return false;
            }

            try {
                // Created on first use and then reused for every query from this sampler.
                if (_helper == null) _helper = System.Activator.CreateInstance(_helperType);
                if (_init != null && _sample != null) {
                    // Crest's own floating path - the game uses exactly this to float the boat.
                    object[] arg = { 0f };
                    // For example, asking at (0,0,0) and then at (3,0,4) gives a drift of 5 m.
                    _drift = (worldPos - _asked).magnitude;
                    _asked = worldPos;
                    // Init runs before Sample on each call, so a reading answers worldPos.
                    _init.Invoke(_helper, new object[] { worldPos, MinLength, false, null });
                    // Invoke writes the out value back into arg[0], which is why the array is kept
                    // and read afterwards.
                    bool ok = (bool)_sample.Invoke(_helper, arg);
                    if (ok) {
                        _last = (float)arg[0]; _haveLast = true; _lastAt = Time.time; _ok++;
                    } else {
                        _failed++;
                    }
                    // Fires at most once per process, and only while not a single query has ever
                    // succeeded.
                    if (_failed > 200 && _ok == 0 && !_cried) {
                        _cried = true;
                        DWLog.Warn("Ocean sampling: Crest has answered none of the last 200 queries. Every sea height this session is MISSING, not zero - do not read freeboard, draft or deck clearance out of this log.");
                    }
                    // A reading is returned only when this call's Sample succeeded.
                    if (!ok) return false;           // never one reading on which to condemn a boat
                    height = _last; return true;
                }
                // On this path, success can't be told apart from failure, so the returned value is
                // always treated as a reading.
                object r = _getHeight.Invoke(null,
                    _getHeight.GetParameters().Length == 3
                        ? new object[] { _helper, worldPos, MinLength }
                        : new object[] { _helper, worldPos });
                height = (float)r;
                return true;
            } catch (System.Exception ex) {
                DWLog.Warn("Ocean sample failed: " + ex.Message);
                _available = false;
                return false;
            }
        }

        static int _frame = -1;

        static bool Spend() {
            int f = Time.frameCount;
            // The first query in a frame resets the count; for example, the thirteenth query in
            // frame 500 fails, and the next one in frame 501 succeeds.
            if (f != _frame) { _frame = f; _used = 0; }    // new frame, fresh budget
            if (_used >= QueriesPerFrame) return false;
            _used++;
            return true;
        }

        /// <summary>Seconds since the last SUCCESSFUL reading. -1 if none yet.</summary>
        public float Age { get { return _haveLast ? Time.time - _lastAt : -1f; } }

        /// <summary>Metres the asked position moved on its last re-aim.</summary>
        public float Drift { get { return _drift; } }
    }
}
