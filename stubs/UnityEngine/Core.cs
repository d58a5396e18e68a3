// Stand-in for the Unity engine's object model and frame loop: objects and their components, messages
// called by name, coroutines and delayed Destroy. No renderer and no physics solver. Engine.Frame is the
// host's control that runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = string.Empty;

        /// <summary>Destroys at once, or after the given seconds of game time.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null) return;
            if (t > 0f) Engine.delayed.Add((obj, Time.time + t));
            else obj.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>The stand-in has a single scene, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Objects and components on objects active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.Cast<Object>().Prepend(o)).OfType<T>().ToArray();

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) =>
            a is null || b is null ? (a is null || a.destroyed) && (b is null || b.destroyed) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        /// <summary>Calls the named method on every component that has one, as the physics calls OnCollisionEnter2D.</summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (var component in components.ToList()) Engine.Send(component, methodName, value);
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (var component in components) component.destroyed = true;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            transform.parent?.children.Remove(transform);
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    /// <summary>Position is kept in world space and is not carried along by the parent.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public void StartCoroutine(IEnumerator routine) { Engine.Run(routine, this); }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float until;
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>The engine's frame loop, driven by the host.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object target, float at)> delayed = new List<(Object, float)>();
        private static readonly List<(IEnumerator routine, MonoBehaviour owner)> routines = new List<(IEnumerator, MonoBehaviour)>();

        /// <summary>Runs a coroutine up to its first yield, then resumes it from the frame loop.</summary>
        internal static void Run(IEnumerator routine, MonoBehaviour owner = null)
        {
            if (routine.MoveNext()) routines.Add((routine, owner));
        }

        /// <summary>One frame: time advances, Start once and Update on each behaviour, coroutines, OnGUI, delayed Destroy.</summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.time += seconds;
            Input.BeginFrame();
            var resuming = routines.ToList();
            foreach (var behaviour in Behaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start", null);
            }
            foreach (var behaviour in Behaviours()) Send(behaviour, "Update", null);
            foreach (var entry in resuming)
            {
                if (entry.owner is object && entry.owner.destroyed) routines.Remove(entry);
                else if (!(entry.routine.Current is WaitForSeconds wait && Time.time < wait.until) && !entry.routine.MoveNext()) routines.Remove(entry);
            }
            GUI.BeginPass();
            foreach (var behaviour in Behaviours()) Send(behaviour, "OnGUI", null);
            GUI.EndPass();
            foreach (var entry in delayed.Where(d => Time.time >= d.at).ToList())
            {
                delayed.Remove(entry);
                entry.target.DestroyNow();
            }
        }

        private static List<MonoBehaviour> Behaviours() =>
            objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => !b.destroyed).ToList();

        /// <summary>Calls a message by name, private ones too, as the engine does.</summary>
        internal static void Send(object target, string message, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null) continue;
                try { method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { value }); }
                catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
                return;
            }
        }
    }
}
