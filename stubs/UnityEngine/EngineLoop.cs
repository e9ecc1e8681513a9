// Stand-in for the engine (UnityEngine): the frame loop that the host drives (Awake/OnEnable on
// AddComponent, Start before the first Update, FixedUpdate, Update, coroutines, LateUpdate,
// end-of-frame destroys), coroutines and Instantiate's tree clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The engine's loop, driven by the host: Frame() runs one frame.</summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> _pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> _messages = new Dictionary<string, MethodInfo>();
        private static float _fixedAccumulator;

        /// <summary>Physics steps run inside each frame, after FixedUpdate (Rigidbody integration).</summary>
        public static event Action PhysicsStep;

        internal static void Register(GameObject go) => _objects.Add(go);
        internal static IEnumerable<GameObject> AllGameObjects() => _objects.Where(g => !g.destroyed).ToList();
        internal static IEnumerable<GameObject> Roots() => AllGameObjects().Where(g => g.transform.parent == null);
        internal static IEnumerable<GameObject> SceneRoots() => Roots().Where(g => !g.asset && !g.dontDestroy);

        /// <summary>Marks a tree as an asset (a prefab): it runs no messages and only FindObjectsOfTypeAll sees it.</summary>
        public static void MarkAsset(GameObject go) => go.asset = true;

        internal static IEnumerable<Object> Find(Type type, bool includeAssetsAndInactive)
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (!includeAssetsAndInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.components.ToList())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (Object o in Resources.Loose)
                if (!o.destroyed && type.IsInstanceOfType(o) && includeAssetsAndInactive) yield return o;
        }

        internal static MethodInfo Message(Type type, string name)
        {
            string key = type.FullName + "::" + name;
            if (_messages.TryGetValue(key, out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            _messages[key] = m;
            return m;
        }

        internal static void Send(Component c, string name)
        {
            MethodInfo m = Message(c.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb) || !c.gameObject.activeInHierarchy) return;
            Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
            }
            if (mb.isActiveAndEnabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        internal static List<MonoBehaviour> ActiveBehaviours(GameObject go) =>
            go.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled).ToList();

        internal static void ActivationChanged(GameObject go, List<MonoBehaviour> before)
        {
            var now = go.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour b in now)
            {
                bool was = before.Contains(b);
                if (!was && b.gameObject.activeInHierarchy && (!b.awoken || b.enabled_)) Wake(b);
                else if (was && !b.isActiveAndEnabled)
                {
                    Send(b, "OnDisable");
                    if (!b.gameObject.activeInHierarchy) b.StopAllCoroutines();
                }
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool nowEnabled)
        {
            if (nowEnabled) Wake(mb); else Send(mb, "OnDisable");
        }

        internal static void QueueDestroy(Object obj, float when) => _pendingDestroy.Add(new KeyValuePair<Object, float>(obj, when));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToList()) if (!(c is Transform)) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                go.transform.destroyed = true;
                go.destroyed = true;
                _objects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
                    if (mb.awoken) Send(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            _fixedAccumulator += dt;
            // Catch-up fixed steps run with no cap here, unlike Unity, whose Time.maximumDeltaTime
            // limits how many run in one frame: a long dt runs every step it holds, e.g. dt 1 at a
            // step of 0.02 runs FixedUpdate 50 times.
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Time.inFixedTimeStep = true;
                // Behaviours that have not had Start yet get FixedUpdate too, so in this stub a
                // new behaviour can see FixedUpdate before its Start, unlike Unity, which calls
                // Start first.
                foreach (MonoBehaviour b in Behaviours()) Send(b, "FixedUpdate");
                PhysicsStep?.Invoke();
                Time.inFixedTimeStep = false;
            }
            Time.time = Time.fixedTime + _fixedAccumulator;
            Time.unscaledTime = Time.time;
            // realtimeSinceStartup simply follows game time in this stub, unlike Unity, where it
            // is wall-clock time since startup.
            Time.realtimeSinceStartup = Time.time;
            foreach (MonoBehaviour b in Behaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Behaviours()) if (b.started) Send(b, "Update");
            Resume(c => !c.waitEnd);
            foreach (MonoBehaviour b in Behaviours()) if (b.started) Send(b, "LateUpdate");
            Resume(c => c.waitEnd);
            foreach (var pair in _pendingDestroy.ToList())
                if (pair.Value <= Time.time + 1e-6f) { _pendingDestroy.Remove(pair); DestroyNow(pair.Key); }
            Input.EndFrame();
        }

        private static List<MonoBehaviour> Behaviours() =>
            AllGameObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>())
                .Where(b => b.enabled_ && !b.destroyed).ToList();

        private static void Resume(Func<Coroutine, bool> which)
        {
            foreach (GameObject go in AllGameObjects())
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
                {
                    foreach (Coroutine co in mb.coroutines.ToList())
                        if (!co.done && which(co) && co.Ready()) co.Step();
                    mb.coroutines.RemoveAll(c => c.done);
                }
        }

        /// <summary>Unloads the scene: destroys every object not kept by DontDestroyOnLoad and every
        /// loose object, and lets go of held input.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Roots().Where(g => !g.dontDestroy).ToList()) DestroyNow(go);
            _pendingDestroy.RemoveAll(p => p.Key.destroyed);
            Resources.Loose.Clear();
            Input.Reset();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool done, waitEnd;
        private float _until;
        private Coroutine _waitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }
        internal bool Ready() => Time.time + 1e-5f >= _until && (_waitingOn == null || _waitingOn.done);

        internal void Step()
        {
            waitEnd = false;
            _until = 0f;
            _waitingOn = null;
            while (_stack.Count > 0 && !done)
            {
                if (_owner == null) { done = true; return; }
                bool more;
                try { more = _stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                object y = _stack.Peek().Current;
                switch (y)
                {
                    case WaitForSeconds w: _until = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: waitEnd = true; return;
                    case Coroutine c: _waitingOn = c; return;
                    case IEnumerator e: _stack.Push(e); continue;
                    default: return;
                }
            }
            done = true;
        }
    }

    /// <summary>Instantiate: clones an object, or a whole tree with its components' fields, pointing
    /// references inside the tree at the clones.</summary>
    internal static class Cloner
    {
        internal static Transform TransformOf(Object o) => (o as GameObject)?.transform ?? (o as Component)?.transform;

        internal static Object Clone(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(original.GetType());
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                Resources.Loose.Add(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source.transform, map);
            root.name = source.name + "(Clone)";
            // Parented and placed asleep: its behaviours wake once, below, with their fields copied.
            root.activeSelf_ = false;
            root.transform.SetParent(parent, false);
            if (place) { root.transform.position = position; root.transform.rotation = rotation; }
            root.activeSelf_ = source.activeSelf_;
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            if (root.activeInHierarchy)
                foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (b.gameObject.activeInHierarchy) { b.awoken = false; EngineLoop.Added(b); }
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneTree(Transform source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { tag = source.gameObject.tag, layer = source.gameObject.layer };
            go.activeSelf_ = source.gameObject.activeSelf_;
            map[source.gameObject] = go;
            map[source] = go.transform;
            go.transform.localPosition = source.localPosition;
            go.transform.localRotation = source.localRotation;
            go.transform.localScale = source.localScale;
            go.activeSelf_ = false; // components are attached before any wakes
            foreach (Component c in source.gameObject.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(c.GetType());
                map[c] = copy;
                InitFields(copy);
                copy.Attach(go);
            }
            foreach (Transform child in source.children) CloneTree(child, map).transform.SetParent(go.transform, false);
            go.activeSelf_ = source.gameObject.activeSelf_;
            return go;
        }

        // Field initialisers of the engine's own bases (lists) that GetUninitializedObject skips.
        private static void InitFields(Component c)
        {
            if (c is MonoBehaviour)
                typeof(MonoBehaviour).GetField("coroutines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, new List<Coroutine>());
        }

        private static readonly HashSet<string> EngineOwned = new HashSet<string> { "_id", "destroyed", "_gameObject", "coroutines", "awoken", "started" };

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included, and plain
        /// class instances other than lists and arrays stay shared with the original. Unity's
        /// Instantiate copies only serialized fields, deep-copies serializable classes, and leaves
        /// other fields at their initial values.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (EngineOwned.Contains(f.Name) && (t == typeof(Object) || t == typeof(Component) || t == typeof(MonoBehaviour))) continue;
                    if (f.IsInitOnly && t == typeof(Object)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map != null && map.TryGetValue(o, out Object clone) ? clone : o;
            if (value is Array a && !a.GetType().GetElementType().IsValueType)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is Array v) return v.Clone();
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }
}
