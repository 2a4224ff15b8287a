/*
 * Stand-in for the Unity engine, which can't be had here. A plain object tree of GameObjects and
 * components, behaviour messages (Awake on AddComponent, OnDestroy on Destroy, Update each frame),
 * a frame loop that the host steps, and the value types, Light and sphere-cast physics that the mod
 * and the game stand-in use. Positions are world positions: moving a parent doesn't move its
 * children. Nothing is rendered or simulated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        internal bool _destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>Destroys at once, not at the end of the frame as the engine does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                go.DestroyTree();
            else if (obj is Component component && !(component is Transform))
                component.gameObject.RemoveComponent(component);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            GameObject[] live = GameObject.Live.ToArray();
            return live.Cast<Object>().Concat(live.SelectMany(go => go.Components)).OfType<T>().ToArray();
        }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            (component as MonoBehaviour)?.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>This object first, then its children depth first.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            return Components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        /// <summary>This object first, then each parent up to the root.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null)
                    return component;
            }
            return default;
        }

        internal void DestroyTree()
        {
            if (_destroyed)
                return;
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyTree();
            foreach (Component component in Components.ToArray())
                RemoveComponent(component);
            transform.SetParent(null);
            _destroyed = true;
            Live.Remove(this);
        }

        internal void RemoveComponent(Component component)
        {
            (component as MonoBehaviour)?.SendMessage("OnDestroy");
            component._destroyed = true;
            Components.Remove(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Calls the most derived method of that name, public or not, as the engine does.</summary>
        internal void SendMessage(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    /// <summary>The host's side of the engine: runs one frame.</summary>
    public static class EngineLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour != null)
                    behaviour.SendMessage("Update");
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 0f ? this * (1f / magnitude) : this;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotates the vector: v + 2w(u x v) + 2u x (u x v), with u the vector part.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Component
    {
        public LightType type = LightType.Point;
        public LightShadows shadows;
        public float intensity = 1f;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>From 0 inclusive to 1 exclusive.</summary>
        public static float value => (float)Source.NextDouble();
    }

    public class Collider : Component
    {
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>Every sphere collider that a sphere of the radius touches on its way, unsorted.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (SphereCollider collider in Object.FindObjectsOfType<SphereCollider>())
            {
                Vector3 center = collider.transform.position;
                // The cast touches the collider where the ray meets a sphere of both radii.
                float reach = collider.radius + radius;
                Vector3 m = origin - center;
                float b = Vector3.Dot(m, dir);
                float disc = b * b - (m.sqrMagnitude - reach * reach);
                if (disc < 0f)
                    continue;
                float distance = Math.Max(0f, -b - (float)Math.Sqrt(disc));
                if (-b + Math.Sqrt(disc) < 0f || distance > maxDistance)
                    continue;
                Vector3 point = center + (origin + dir * distance - center).normalized * collider.radius;
                hits.Add(new RaycastHit { collider = collider, point = point, distance = distance });
            }
            return hits.ToArray();
        }
    }
}
