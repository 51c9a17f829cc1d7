// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour, coroutines): plain C#, written from what the mod calls. Engine.cs drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// GameObjects sit in a live list, components wake by reflection on AddComponent or
    /// Instantiate, and destruction happens at once and makes the object compare equal to null;
    /// Engine drives Update, OnGUI and coroutine steps from these lists.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool _destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>Destroys at once; a destroyed object compares equal to null afterwards.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the frame; here OnDestroy runs and the object
            // is gone before Destroy returns.
            if (obj == null)
                return;
            if (obj is GameObject go)
                go.DestroyNow();
            else if (obj is Component c)
                c.gameObject.RemoveComponent(c);
            obj._destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // A component is ignored here, unlike Unity, which keeps the component's GameObject.
            if (target is GameObject go)
                go.KeepOnLoad = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.Live.ToArray())
                found.AddRange(go.GetComponents<T>());
            return found.ToArray();
        }

        /// <summary>
        /// Copies the original's components (serializable nested data deep, object references
        /// shared) into a new live object named "(Clone)", then wakes each component.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Children are not cloned, and references to the original's own components keep
            // pointing at the original, unlike Unity, which clones the whole hierarchy and remaps
            // those references to the copies.
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = position;
            var copies = new List<Component>();
            foreach (var component in original.Components)
            {
                var copy = (Component)CopyValue(component, true);
                copy._id = ++_nextId;
                copy.gameObject = clone;
                clone.Components.Add(copy);
                copies.Add(copy);
            }

            foreach (var component in copies)
                (component as MonoBehaviour)?.Call("Awake");
            return clone;
        }

        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object CopyValue(object value, bool root = false)
        {
            if (value == null || value is string || value.GetType().IsValueType || (value is Object && !root))
                return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (var i = 0; i < copy.Length; i++)
                    copy.SetValue(CopyValue(copy.GetValue(i)), i);
                return copy;
            }

            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                    copy.Add(CopyValue(item));
                return copy;
            }

            if (!root && !value.GetType().IsSerializable)
                return value;

            var result = Clone.Invoke(value, null);
            for (var type = value.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(result, CopyValue(field.GetValue(value)));
            }

            return result;
        }

        public static bool operator ==(Object a, Object b)
        {
            var aNull = ReferenceEquals(a, null) || a._destroyed;
            var bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        /// <summary>Every object in the scene (not prefabs), in creation order.</summary>
        internal static readonly List<GameObject> Live = new();

        internal readonly List<Component> Components = new();
        internal bool KeepOnLoad;
        internal readonly bool IsPrefab;

        public Transform transform { get; }

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            IsPrefab = prefab;
            transform = new Transform { gameObject = this };
            if (!prefab)
                Live.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and, on a scene object, runs its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            if (!IsPrefab)
                (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in Components)
            {
                if (component is T match && !component._destroyed)
                    return match;
            }

            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var component in Components)
            {
                if (component is T match && !component._destroyed)
                    found.Add(match);
            }

            return found.ToArray();
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }

            return null;
        }

        internal void RemoveComponent(Component component)
        {
            (component as MonoBehaviour)?.Call("OnDestroy");
            component._destroyed = true;
            Components.Remove(component);
        }

        internal void DestroyNow()
        {
            if (_destroyed)
                return;
            _destroyed = true;
            Live.Remove(this);
            foreach (var component in Components.ToArray())
                RemoveComponent(component);
            foreach (var child in Live.ToArray())
            {
                if (child.transform.parent == transform)
                    Destroy(child);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Transform parent { get; set; }
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal float ResumeAt;
        internal int SteppedFrame;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    /// <summary>
    /// Awake, Update, OnGUI and OnDestroy are found by name and called by the engine loop; a
    /// coroutine runs to its first yield at once and resumes in later frames.
    /// </summary>
    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal readonly List<Coroutine> Coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { Routine = routine };
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal void Step(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext())
            {
                Coroutines.Remove(coroutine);
                return;
            }

            // Any yielded value other than WaitForSeconds, such as a nested IEnumerator, only
            // resumes in a later frame, unlike Unity, which waits for the nested routine to
            // finish.
            var wait = coroutine.Routine.Current as WaitForSeconds;
            coroutine.SteppedFrame = Engine.FrameCount;
            coroutine.ResumeAt = Time.time + (wait?.Seconds ?? 0f);
        }

        internal void Call(string message)
        {
            if (_destroyed)
                return;
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }

            if (method == null)
                return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
