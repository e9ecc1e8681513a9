// Stand-in for the engine (UnityEngine): objects, game objects, components, behaviours and the
// null rule (a destroyed object compares equal to null). Plain, written from the plug-ins' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        // A clone is made without its initialisers, so it takes its id on first asking.
        public int GetInstanceID() => _id != 0 ? _id : (_id = ++_nextId);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) EngineLoop.DestroyNow(obj); }
        /// <summary>
        /// The flag is ignored here, so any object is destroyed; Unity refuses to destroy an asset
        /// unless allowDestroyingAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        /// <summary>
        /// This stub marks the root of whatever hierarchy the target sits in. Unity applies
        /// DontDestroyOnLoad only to root objects, or to components on them, and warns for a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var clone = (T)Cloner.Clone(original, null, false, Vector3.zero, Quaternion.identity);
            Cloner.TransformOf(clone)?.SetParent(parent, worldPositionStays);
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Instantiate<Object>(original);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => EngineLoop.Find(type, false).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;
        internal bool asset;
        internal bool dontDestroy;
        private int _layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineLoop.Register(this);
            var t = new Transform();
            t.Attach(this);
            foreach (Type c in components) AddComponent(c);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any number is accepted here; Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get => _layer; set => _layer = value; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelf_ || t.gameObject.asset) return false;
                return !destroyed;
            }
        }
        public bool isStatic { get; set; }
        /// <summary>
        /// Every object that is not an asset reports the active scene here. Unity gives the scene
        /// the object actually belongs to, which can be another loaded scene or the one kept across
        /// loads.
        /// </summary>
        public Scene scene => asset ? default(Scene) : SceneManager.GetActiveScene();
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            var before = EngineLoop.ActiveBehaviours(this);
            activeSelf_ = value;
            EngineLoop.ActivationChanged(this, before);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public Component[] GetComponents(Type type) => transform.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => transform.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.Trim('/').Split('/');
                foreach (var root in EngineLoop.Roots().Where(g => g.name == parts[0] && g.activeInHierarchy))
                {
                    Transform t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return EngineLoop.AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject CreatePrimitive(PrimitiveType type) => Mesh.CreatePrimitive(type);
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;

        internal virtual void Attach(GameObject go)
        {
            _gameObject = go;
            go.components.Add(this);
            EngineLoop.Added(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => gameObject.components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => gameObject.components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(transform, type, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect(Transform t, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.GetComponents(type));
            foreach (Transform child in t.children.ToArray()) Collect(child, type, includeInactive, found);
        }

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                Component c = t.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        internal bool enabled_ = true;

        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                bool was = isActiveAndEnabled;
                enabled_ = value;
                if (this is MonoBehaviour mb && was != isActiveAndEnabled) EngineLoop.EnabledChanged(mb, !was);
            }
        }
        public bool isActiveAndEnabled => enabled_ && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awoken, started;

        /// <summary>
        /// The routine is started even on an inactive game object; Unity logs an error and does not
        /// start it.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; }
        /// <summary>
        /// The delayed call runs as a coroutine here, so StopAllCoroutines also drops a pending
        /// Invoke. In Unity, StopAllCoroutines leaves Invoke calls running.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));
        private System.Collections.IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            EngineLoop.Send(this, methodName);
        }
    }
}
