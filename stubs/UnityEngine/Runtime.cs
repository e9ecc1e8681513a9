// Stand-in for the engine (UnityEngine): time, keyboard and mouse input fed by the host, the debug
// log, the application's paths, resources and scenes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    /// <summary>Keys and buttons as the host presses them: a key pressed for one frame is down that frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _releaseAtEnd = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();

        /// <summary>Host: the key goes down now; with <paramref name="oneFrame"/> it comes up after this frame.</summary>
        public static void Press(KeyCode key, bool oneFrame)
        {
            if (_held.Add(key)) _down.Add(key);
            if (oneFrame) _releaseAtEnd.Add(key);
        }
        public static void Release(KeyCode key) { _held.Remove(key); }
        public static void SetAxis(string name, float value) => _axes[name] = value;

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis nobody has set reads 0 here, unlike Unity, which throws for an axis it does not
        /// know.
        /// </summary>
        public static float GetAxis(string axisName) => _axes.TryGetValue(axisName, out float v) ? v : 0f;

        internal static void EndFrame()
        {
            _down.Clear();
            foreach (KeyCode k in _releaseAtEnd) Release(k);
            _releaseAtEnd.Clear();
            _axes.Clear();
        }

        internal static void Reset()
        {
            _held.Clear(); _down.Clear(); _releaseAtEnd.Clear(); _axes.Clear();
        }
    }

    public static class Debug
    {
        /// <summary>
        /// These write to standard output with a prefix, unlike Unity, which sends messages to its
        /// console and log.
        /// </summary>
        public static void Log(object message) => Console.Out.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Unity:Warning] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Unity:Error] " + message);
        public static void LogException(Exception exception) => Console.Out.WriteLine("[Unity:Exception] " + exception);
    }

    public static class Application
    {
        /// <summary>Set by the host to its save folder.</summary>
        public static string persistentDataPath { get; set; } = Path.GetFullPath("save");
    }

    public static class Resources
    {
        /// <summary>Objects that are not game objects or components (materials, meshes, clips...).</summary>
        internal static readonly List<Object> Loose = new List<Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.Find(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => EngineLoop.Find(type, true).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => name != null;
        public int rootCount => IsValid() ? GetRootGameObjects().Length : 0;
        public GameObject[] GetRootGameObjects() => EngineLoop.SceneRoots().ToArray();
    }

    public static class SceneManager
    {
        private static Scene _active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Host: the scene is loaded; sceneLoaded fires.</summary>
        public static void LoadScene(string name, int buildIndex = 0)
        {
            // The scene becomes active and sceneLoaded fires at once, always as Single, unlike
            // Unity, where loading completes on the next frame.
            _active = new Scene { name = name, buildIndex = buildIndex };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
