// Stand-in for the Unity engine's object model and frame loop (UnityEngine core module); not the real engine.
// Engine.Frame is the host's call that runs frames: Start, Update, coroutines, LateUpdate, OnGUI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public enum Space { World, Self }

    public class Object
    {
        internal bool _destroyed;
        string _name = string.Empty;
        public HideFlags hideFlags;

        public string name
        {
            get => this is Component c && c._gameObject != null ? c._gameObject.name : _name;
            set { if (this is Component c && c._gameObject != null) c._gameObject.name = value; else _name = value; }
        }

        // Like Unity: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// This is plain reference equality here, while Unity's Equals treats a destroyed object as
        /// equal to null, as its == operator does.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy acts at once here, and no OnDisable or OnDestroy is sent; Unity defers the
        /// destruction to the end of the frame's update loop and sends those messages.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o._destroyed) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && c._gameObject != null)
            {
                // A Transform takes its whole GameObject tree with it here, while Unity refuses to
                // destroy a Transform component and logs an error.
                if (c is Transform) { c._gameObject.DestroyTree(); return; }
                c._gameObject._components.Remove(c);
                c._destroyed = true;
            }
            else o._destroyed = true;
        }

        // There are no scene loads in the stand-in, so every object already survives them.
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var src = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            var map = new Dictionary<Object, Object>();
            var clone = GameObject.CloneTree(src, map);
            clone.name = src.name + "(Clone)";
            bool active = clone._activeSelf;
            clone._activeSelf = false;
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) GameObject.CopyFields(from, (Component)pair.Value, map);
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            else
            {
                clone.transform.localPosition = src.transform.position;
                clone.transform.localRotation = src.transform.rotation;
            }
            clone.SetActive(active);
            return (T)map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g._components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here; Unity sends both to a ScriptableObject made by
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Live.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        void Attach(Component c)
        {
            c._gameObject = this;
            if (c is Transform t) transform = t;
            _components.Add(c);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (activeInHierarchy) Engine.Awaken(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Only Awake runs on an added component here; Unity also sends OnEnable straight after
            // it.
            if (activeInHierarchy) Engine.AwakeOne(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t) return t;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g._components.OfType<T>());
            foreach (var child in g.transform._children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform._children.ToArray()) child.gameObject.DestroyTree();
            transform.parent?._children.Remove(transform);
            foreach (var c in _components) c._destroyed = true;
            _destroyed = true;
            Live.Remove(this);
        }

        // A copy of the tree with new component instances; their fields are filled in by CopyFields.
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            // Kept inactive while it is built, so nothing wakes before the fields are copied.
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, _activeSelf = false };
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src._components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._enabled = c._enabled;
                g.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform._children.ToArray())
                CloneTree(child.gameObject, map).transform.SetParent(g.transform, false);
            g._activeSelf = src._activeSelf;
            return g;
        }

        // Public fields are copied, and references into the copied tree point at the copies.
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Only public, non-readonly fields are copied, and an instance of a plain class keeps
            // its reference. Unity copies serialized fields, including private [SerializeField]
            // ones and excluding public [NonSerialized] ones, and gives each [Serializable] class
            // instance its own copy.
            for (var t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in list) copy.Add(Remap(e, map));
                return copy;
            }
            return v;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _enabled = true;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            co.Step();
            if (!co.done) _coroutines.Add(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            _coroutines.Remove(routine);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            if (gameObject.activeInHierarchy) Engine.Awaken(gameObject);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _wait;
        float _until;
        internal bool done;

        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        /// <summary>
        /// Any other yielded value counts as ready at the next step here, while Unity's other yield
        /// instructions, such as WaitForEndOfFrame, wait for their own condition.
        /// </summary>
        internal bool Ready => _wait switch
        {
            WaitForSeconds _ => Time.time >= _until,
            Coroutine c => c.done,
            AsyncOperation op => op.isDone,
            _ => true,
        };

        // Runs to the next yield that waits.
        internal void Step()
        {
            _wait = null;
            while (_stack.Count > 0 && !done)
            {
                var top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                _wait = y;
                if (y is WaitForSeconds w) _until = Time.time + w.seconds;
                return;
            }
            done = true;
        }
    }

    // The host's frame loop.
    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        // Runs the given number of frames of deltaTime seconds each.
        public static void Frame(int count = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
                Time.time += deltaTime;
                Time.unscaledTime += deltaTime;
                // No FixedUpdate pass runs here, and OnEnable, OnDisable and OnDestroy are never
                // sent, unlike in Unity.
                foreach (var b in Running()) if (!b._started) { b._started = true; Call(b, "Start"); }
                foreach (var b in Running()) Call(b, "Update");
                // Coroutines of a disabled behaviour are paused here, and those of an inactive
                // object are kept, whereas Unity keeps stepping the first and stops the second. A
                // coroutine started in Start or Update that yielded null is stepped again in this
                // same frame, one frame sooner than Unity resumes it.
                foreach (var b in Running())
                    foreach (var co in b._coroutines.ToArray())
                    {
                        if (co.done || !co.Ready) continue;
                        try { co.Step(); }
                        catch (Exception e) { co.done = true; Console.Error.WriteLine("[Exception] " + e); }
                        if (co.done) b._coroutines.Remove(co);
                    }
                foreach (var b in Running()) Call(b, "LateUpdate");
                GUI.BeginFrame();
                Event.current = new Event { type = EventType.Repaint };
                // OnGUI runs once per frame with a Repaint event here; Unity calls it at least for
                // a Layout event and a Repaint event each frame, and again for each input event.
                foreach (var b in Running()) Call(b, "OnGUI");
                Event.current = null;
            }
        }

        static IEnumerable<MonoBehaviour> Running() =>
            GameObject.Live.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g._components.ToArray()).OfType<MonoBehaviour>()
                .Where(b => !b._destroyed && b.isActiveAndEnabled).ToArray();

        internal static void Awaken(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g._components.ToArray()) AwakeOne(c);
            foreach (var child in g.transform._children.ToArray()) Awaken(child.gameObject);
        }

        internal static void AwakeOne(Component c)
        {
            if (c is MonoBehaviour b && !b._awoken) { b._awoken = true; Call(b, "Awake"); }
        }

        static void Call(MonoBehaviour b, string method)
        {
            if (b._destroyed || (method != "Awake" && !b.isActiveAndEnabled)) return;
            var type = b.GetType();
            if (!Methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("[Exception] " + type.Name + "." + method + ": " + e.InnerException); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // Scenes are not loaded in the stand-in; the namespace is here for the plug-in's using directive.
    public static class SceneManager { }
}
