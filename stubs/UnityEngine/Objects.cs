// Stand-in for Unity's object model: objects, game objects with components, transforms, and the
// frame loop. AddComponent calls Awake, a frame tick calls Update on live behaviours and Destroy
// calls OnDestroy, each found by name as Unity finds them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// Destruction happens at once here and OnDisable is never called; Unity delays Destroy
        /// until after the current frame's Update and calls OnDisable before OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
                foreach (var component in go.components.ToList()) Destroy(component);
            if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour behaviour) MonoBehaviour.Live.Remove(behaviour);
                c.Call("OnDestroy");
            }
        }

        /// <summary>Like Unity's, false for null and for a destroyed object.</summary>
        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        internal void Call(string method)
        {
            for (var type = GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null) { info.Invoke(this, null); return; }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.Live.Add(behaviour);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public bool hasChanged { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>One frame: Update on every live, enabled behaviour (the host's part drives it).</summary>
        public static void TickFrame()
        {
            // This stub never calls Start, whereas Unity calls it once before a behaviour's first
            // Update.
            foreach (var behaviour in Live.ToList())
                if (behaviour && behaviour.enabled) behaviour.Call("Update");
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Counts from the first use of this Time class, whereas Unity counts from application
        /// start.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    /// <summary>Named by a using alias of the plug-in; nothing of it is called.</summary>
    public static class Debug
    {
    }
}
