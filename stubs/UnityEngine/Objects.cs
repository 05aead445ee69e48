// Stand-in for the Unity engine, which can't be had here: objects, components, behaviours, the
// scene and its frame loop, input and resources. Only what TruckArmory, its example and its tests
// call, each member doing its work; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }

    public enum KeyCode
    {
        None,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        LeftShift,
        RightShift,
        LeftControl,
        RightControl
    }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null, as in the engine.
    /// </summary>
    public class Object
    {
        private bool _destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => base.GetHashCode();
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

        /// <summary>
        /// Destroys at once rather than at the end of the frame; what it owns goes with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj._destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        // Nothing unloads scenes here, so every object already outlives a scene load.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Scene.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        /// <summary>
        /// Copies a GameObject, its children and their components into the scene, then wakes them.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = ((GameObject)(Object)original).Copy(null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Awaken();
            return (T)(Object)copy;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Scene.Objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IEnumerable<Component> Components => _components;

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        internal void Detach(Component component) => _components.Remove(component);

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name) { _active = _active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var component in _components.Where(c => !(c is Transform))) copy.Attach(component.Clone());
            foreach (var child in transform.Children) child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal void Awaken()
        {
            foreach (var behaviour in _components.OfType<MonoBehaviour>()) behaviour.Call("Awake");
            foreach (var child in transform.Children) child.gameObject.Awaken();
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var component in _components.ToArray()) Destroy(component);
            transform.SetParent(null, false);
            Scene.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// Looks at this object first, then down its children, depth first.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => Find<T>(gameObject, includeInactive);

        private static T Find<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return default;
            var own = go.GetComponent<T>();
            if (own != null) return own;
            foreach (var child in go.transform.Children)
            {
                var found = Find<T>(child.gameObject, includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal Component Clone() => (Component)MemberwiseClone();
        internal override void OnDestroyed() => gameObject.Detach(this);
    }

    public class ScriptableObject : Object { }

    /// <summary>
    /// Awake, Update and OnDestroy are found by name, private or not, and called as the engine does.
    /// </summary>
    public class MonoBehaviour : Component
    {
        internal void Call(string method)
        {
            var found = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A delegate, unlike Invoke, lets an exception out as it is.
            if (found != null) ((Action)Delegate.CreateDelegate(typeof(Action), this, found))();
        }

        /// <summary>
        /// Runs the routine up to its first yield now, and on from there in later frames.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step(0f)) Scene.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => Scene.Coroutines.RemoveAll(c => ReferenceEquals(c.Owner, this));

        internal override void OnDestroyed()
        {
            Call("OnDestroy");
            StopAllCoroutines();
            base.OnDestroyed();
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        private readonly IEnumerator _routine;
        private float _wait;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _routine = routine;
        }

        /// <summary>
        /// Moves the routine on once its wait is over; false when it has finished.
        /// </summary>
        internal bool Step(float deltaTime)
        {
            _wait -= deltaTime;
            if (_wait > 0f) return true;
            if (!_routine.MoveNext()) return false;
            _wait = (_routine.Current as WaitForSeconds)?.Seconds ?? 0f;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>
        /// Stand-in only: the host presses a key. It is down in the next frame alone and held
        /// until released.
        /// </summary>
        public static void Press(KeyCode key)
        {
            Held.Add(key);
            Down.Add(key);
        }

        public static void Release(KeyCode key) => Held.Remove(key);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var asset) ? asset as T : null;

        /// <summary>
        /// Stand-in only: the host registers a prefab under a path. It leaves the scene and is an
        /// asset from then on; only its copies are in the scene.
        /// </summary>
        public static void Register(string path, GameObject prefab)
        {
            Assets[path] = prefab;
            Leave(prefab.transform);
        }

        private static void Leave(Transform t)
        {
            Scene.Objects.Remove(t.gameObject);
            foreach (var child in t.Children) Leave(child);
        }

        internal static void Clear() => Assets.Clear();
    }

    /// <summary>
    /// Stand-in only: the host's side of the engine, the scene and its frame loop.
    /// </summary>
    public static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>
        /// Destroys every object, so that the next run starts from an empty scene.
        /// </summary>
        public static void Clear()
        {
            foreach (var go in Objects.ToArray()) Object.Destroy(go);
            Coroutines.Clear();
            Resources.Clear();
            Input.Held.Clear();
            Input.Down.Clear();
        }

        /// <summary>
        /// One frame: Update on every active behaviour, then the coroutines. A key pressed before
        /// it is down in this frame only.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour != null) behaviour.Call("Update");
            }
            foreach (var coroutine in Coroutines.ToArray())
            {
                if (Coroutines.Contains(coroutine) && !coroutine.Step(deltaTime)) Coroutines.Remove(coroutine);
            }
            Input.Down.Clear();
        }
    }
}
