// Stands in for UnityEngine's object model: GameObjects holding components, MonoBehaviours whose
// Awake/Start/Update/LateUpdate the host drives, frame time and the log. No engine behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c) c.gameObject?.Remove(c);
        }

        public static void DontDestroyOnLoad(Object obj) { }

        // Components of type T on active objects.
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.All.ToArray().Where(g => g.activeSelf).SelectMany(g => g.Components).OfType<T>().ToArray();

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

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

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;
    }

    public class GameObject : Object
    {
        // Every live GameObject, so the host can drive their components' frames.
        public static readonly List<GameObject> All = new List<GameObject>();
        readonly List<Component> _components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            _components.Add(transform);
            All.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            _components.Add(c);
            if (c is MonoBehaviour mb) mb.Message("Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        public IEnumerable<Component> Components => _components.ToArray();

        internal void Remove(Component c)
        {
            if (!_components.Remove(c)) return;
            if (c is MonoBehaviour mb) { mb.Message("OnDisable"); mb.Message("OnDestroy"); }
            c.destroyed = true;
        }

        internal void DestroyAll()
        {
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
            var behaviours = All.ToArray().Where(g => g.activeSelf).SelectMany(g => g.Components).OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours) if (!b.started && b.enabled && b) { b.started = true; b.Message("Start"); }
            foreach (var b in behaviours) if (b.enabled && b) b.Message("Update");
            foreach (var b in behaviours) if (b.enabled && b) b.Message("LateUpdate");
        }
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime;
        public static int frameCount;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }
}
