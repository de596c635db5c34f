// Stands in for UnityEngine's object model: GameObjects holding components in a parent/child
// hierarchy, MonoBehaviours whose Awake/Start/Update/LateUpdate the host drives, frame time and the
// log. No engine behind it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike the engine, everything here happens at once on the caller's thread: components wake
    /// as soon as they are added or copied, objects go the moment they are destroyed, and time
    /// moves only when RunFrame is called.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        string _name;
        // A component's name is its object's.
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : _name;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else _name = value; }
        }
        internal bool destroyed;
        static int _lastId;
        int _id = ++_lastId;

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destruction is immediate here, with OnDestroy run inside the call; Unity waits until the
        /// end of the current frame, and refuses to destroy a Transform, which this stub removes
        /// like any other component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c) c.gameObject?.Remove(c);
            else if (obj != null) obj.destroyed = true;
        }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        // Components of type T on active objects.
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.All.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        /// <summary>
        /// The sort mode is ignored; Unity with InstanceID returns the components ordered by
        /// instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Component => FindObjectsOfType<T>();

        // A copy of the object and its children: each component copied field by field.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = original.Copy(parent, position);
            copy.transform.rotation = rotation;
            return copy;
        }

        // As Unity copies an object: the fields it saves (public, writable, not dictionaries, sets or
        // delegates) are copied; every other field starts as in a new object.
        internal Object Clone()
        {
            // The fields that are kept are copied shallowly, so the copy shares the original's
            // lists and arrays, while Unity gives a clone its own copies; private fields marked
            // for serialization, which Unity copies, start fresh here.
            var copy = (Object)MemberwiseClone();
            var fresh = Activator.CreateInstance(GetType(), true);
            for (var type = GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsPublic || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType)
                        || field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() != typeof(List<>))
                        field.SetValue(copy, field.GetValue(fresh));
            copy._id = ++_lastId;
            return copy;
        }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        // A destroyed object compares equal to null, as the engine's objects do.
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;
        public T GetComponentInParent<T>() where T : class => gameObject?.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject?.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject?.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            if (c.Step()) routines.Add(c);
            return c;
        }

        // Calls a message method such as Awake or Update, as Unity does, when the class declares one.
        internal void Message(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    // Position and scale compose down the hierarchy; rotation is kept and turns directions only.
    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        internal List<Transform> children = new List<Transform>();
        Vector3 _localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Transform parent { get => _parent; set => SetParent(value); }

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
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        public Vector3 TransformPoint(Vector3 p) => position + TransformVector(p);
        public Vector3 TransformVector(Vector3 v) => Vector3.Scale(lossyScale, v);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position, s = lossyScale;
            return new Vector3(s.x == 0f ? 0f : d.x / s.x, s.y == 0f ? 0f : d.y / s.y, s.z == 0f ? 0f : d.z / s.z);
        }

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            // Only the world position is kept; Unity also keeps the world rotation and scale.
            if (worldPositionStays) position = world;
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Clamp(index, 0, _parent.children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // A child by name, or by a path of names split by '/'.
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (var part in path.Split('/'))
                if ((at = at.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return at;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class GameObject : Object
    {
        // Every live GameObject, so the host can drive their components' frames.
        public static readonly List<GameObject> All = new List<GameObject>();
        readonly List<Component> _components = new List<Component>();

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer;

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            _components.Add(transform);
            All.Add(this);
            foreach (var type in components) if (GetComponent(type) == null) AddComponent(type);
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity also runs OnEnable or OnDisable, and Awake on
        /// the first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // A UI component needs a RectTransform, which takes the plain Transform's place.
            if ((type == typeof(RectTransform) || typeof(EventSystems.UIBehaviour).IsAssignableFrom(type)) && transform is not RectTransform)
                SwapTransform(new RectTransform());
            if (type == typeof(RectTransform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            _components.Add(c);
            // Awake runs here even when the object is inactive; Unity waits until the object is
            // first active.
            if (c is MonoBehaviour mb) mb.Message("Awake");
            return c;
        }

        void SwapTransform(Transform next)
        {
            var old = transform;
            next.gameObject = this;
            next.name = name;
            next.localScale = old.localScale;
            next.localRotation = old.localRotation;
            next.SetParent(old.parent, false);
            next.SetSiblingIndex(old.GetSiblingIndex());
            old.SetParent(null, false);
            foreach (var child in old.children.ToArray()) child.SetParent(next, false);
            _components[_components.IndexOf(old)] = next;
            transform = next;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Components of this object and its descendants, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeSelf) return;
                found.AddRange(go._components.OfType<T>());
                foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject);
            }
            if (includeInactive || activeInHierarchy) Walk(this);
            return found.ToArray();
        }

        public IEnumerable<Component> Components => _components.ToArray();

        // A copy with copied components and children, placed under parent (and at position) before it wakes.
        internal GameObject Copy(Transform parent, Vector3? position = null)
        {
            var copy = new GameObject(name + "(Clone)") { activeSelf = activeSelf, layer = layer };
            copy._components.Clear();
            foreach (var c in _components)
            {
                var cc = (Component)c.Clone();
                cc.gameObject = copy;
                if (cc is Transform t) { t.children = new List<Transform>(); copy.transform = t; }
                copy._components.Add(cc);
            }
            var tr = copy.transform;
            tr.parent = null;
            tr.SetParent(parent, false);
            tr.localPosition = transform.localPosition;
            if (position != null) tr.position = position.Value;
            foreach (var child in transform.children.ToArray()) child.gameObject.Copy(tr).transform.localPosition = child.localPosition;
            // As in AddComponent, every copied behaviour wakes here even when the copy is
            // inactive, which Unity would not do.
            foreach (var mb in copy._components.OfType<MonoBehaviour>()) { mb.started = false; mb.Message("Awake"); }
            return copy;
        }

        internal void Remove(Component c)
        {
            if (!_components.Remove(c)) return;
            // OnDisable runs here even for a behaviour that was disabled or on an inactive object;
            // Unity calls it only for one that was enabled and active.
            if (c is MonoBehaviour mb) { mb.Message("OnDisable"); mb.Message("OnDestroy"); }
            c.destroyed = true;
        }

        internal void DestroyAll()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyAll();
            transform.SetParent(null, false);
            foreach (var c in _components.ToArray()) Remove(c);
            destroyed = true;
            All.Remove(this);
        }

        // One frame: Start for components new since the last frame, then Update and LateUpdate.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            var behaviours = All.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours) if (!b.started && b.enabled && b) { b.started = true; b.Message("Start"); }
            foreach (var b in behaviours) if (b.enabled && b) b.Message("Update");
            foreach (var b in behaviours) if (b.enabled && b) b.Message("LateUpdate");
            foreach (var b in behaviours) if (b) b.routines.RemoveAll(c => !c.Step());
            Canvas.Render();
        }
    }

    // A routine run a step a frame: a null yield waits a frame, a WaitForSecondsRealtime waits its time.
    public sealed class Coroutine
    {
        readonly IEnumerator _routine;
        internal Coroutine(IEnumerator routine) => _routine = routine;

        // False once the routine has ended.
        internal bool Step() => _routine.Current is WaitForSecondsRealtime w && Time.unscaledTime < w.until || _routine.MoveNext();
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float time) => until = Time.unscaledTime + time;
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime;
        public static int frameCount;
        public static double timeAsDouble => time;
        public static double unscaledTimeAsDouble => unscaledTime;
        /// <summary>
        /// This advances only when RunFrame adds the frame time, unlike Unity, where it follows the
        /// real clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
    }
}
