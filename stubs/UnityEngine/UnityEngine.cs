// Stand-in for the Unity engine, which cannot run here: objects with names, GameObjects holding
// components in a transform hierarchy, and a frame step that sends the Unity messages Awake,
// Update and OnDestroy to live components. Only what the mods and their examples use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public virtual string name { get; set; }

        protected Object()
        {
            lock (Live) Live.Add(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            lock (Live) return Live.OfType<T>().ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            lock (Live) return Live.Where(type.IsInstanceOfType).ToArray();
        }

        /// <summary>
        /// Destruction happens at once here: OnDestroy is sent and the object compares equal to
        /// null immediately. Unity delays the actual destruction until after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
            lock (Live) Live.Remove(this);
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            _components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and sends it Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            _components.Add(component);
            Frames.Send(component, "Awake");
            return component;
        }

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        internal override void OnDestroyed()
        {
            foreach (var component in _components.ToArray()) Destroy(component);
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.parent = null;
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject?.name;
            set => gameObject.name = value;
        }

        internal void Attach(GameObject owner) => gameObject = owner;

        internal override void OnDestroyed()
        {
            Frames.Send(this, "OnDestroy");
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }

        public void SetParent(Transform newParent) => parent = newParent;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Not a Unity API: the stand-in's frame. Step sends Update to every live MonoBehaviour, the
    /// way the engine's player loop does once a frame, on the caller's (main) thread.
    /// </summary>
    public static class Frames
    {
        public static void Step()
        {
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                // Update goes to every live MonoBehaviour here. Unity sends it only to enabled
                // behaviours on active GameObjects, and this stub has no enabled state.
                if (behaviour != null) Send(behaviour, "Update");
            }
        }

        internal static void Send(Component component, string message)
        {
            MethodInfo method = null;
            for (var type = component.GetType(); type != null && method == null; type = type.BaseType)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// This stub always gives a scene named "Main", whereas Unity returns the scene that is
        /// actually active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "Main" };
    }
}
