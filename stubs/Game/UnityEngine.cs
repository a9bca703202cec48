// STAND-IN for the Unity engine, which cannot be had here. Only what the plug-in, its patches and the
// host use: game objects with components, the MonoBehaviour life cycle as the engine runs it (Awake on
// AddComponent, Start before the first Update, Update every frame), a transform, vectors and this
// process's clock. Engine is not Unity's: it is the frame loop the host drives.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool m_destroyed;

        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
                go.m_destroyed = true;
                return;
            }
            obj.m_destroyed = true;
            if (obj is Component comp) comp.gameObject.m_components.Remove(comp);
            if (obj is MonoBehaviour mb) Engine.Behaviours.Remove(mb);
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            m_components.Add(transform);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            m_components.Add(c);
            // Awake runs at once on an active object; on an inactive one it waits, and the stand-in
            // never activates a deactivated object again.
            if (c is MonoBehaviour mb && activeSelf)
            {
                Engine.Call(mb, "Awake");
                Engine.Behaviours.Add(mb);
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject go)
        {
            gameObject = go;
            name = go.name;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => new Vector3(0f, 0f, 1f);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public sealed class Sprite : Object { }

    public static class Time
    {
        /// <summary>This process's clock, in seconds since start, plus whatever Engine.Skip added.</summary>
        public static float unscaledTime => (float)(Engine.Clock.Elapsed.TotalSeconds + Engine.Skipped);
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Application.isBatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }

    /// <summary>Not Unity's: the frame loop the host drives, as the engine would.</summary>
    public static class Engine
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static double Skipped;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        /// <summary>Moves this process's clock forward.</summary>
        public static void Skip(double seconds) => Skipped += seconds;

        /// <summary>One frame: Start for every behaviour not yet started, then Update for all.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.m_destroyed || mb.m_started) continue;
                mb.m_started = true;
                Call(mb, "Start");
            }
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (!mb.m_destroyed) Call(mb, "Update");
        }

        /// <summary>Destroys every object the frame loop runs: the world is gone.</summary>
        public static void Clear()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray()) Object.Destroy(mb.gameObject);
            Behaviours.Clear();
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Engine] " + mb.GetType().Name + "." + method + " threw: " + e.InnerException); }
                return;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
