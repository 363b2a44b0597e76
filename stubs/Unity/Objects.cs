// Stand-in for Unity's object model (UnityEngine): object lifetime, game objects, components and the
// transform hierarchy, with Time kept by the host. Destroy is immediate; a destroyed object is falsy and == null.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string ownName = "";
        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => id;
        public override string ToString() => name;
        internal virtual void OnDestroyed() { }
        /// <summary>
        /// Unity delays the actual destruction until the end of the current frame; here the object
        /// is marked at once, and a game object takes its components and children with it straight
        /// away.
        /// </summary>
        public static void Destroy(Object o) { if (o) { o.destroyed = true; o.OnDestroyed(); } }
        /// <summary>
        /// Only components are searched, so asking for GameObject finds nothing, unlike Unity,
        /// which can return game objects themselves.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            all.Add(this);
        }
        public GameObject gameObject => this;
        public bool activeInHierarchy => this && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            components.Add(c);
            c.OnAdded();
            return c;
        }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentInChildren<T>(includeInactive);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every primitive gets a BoxCollider and a mesh that holds only a name, whereas Unity
            // gives most shapes other than the cube a different collider type and real geometry.
            go.AddComponent<BoxCollider>().size = type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : Vector3.one;
            return go;
        }
        internal override void OnDestroyed()
        {
            foreach (var c in components.ToArray()) Destroy(c);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null);
            all.Remove(this);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        internal virtual void OnAdded() { }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }
        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>().Where(c => (c as Object)));
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        internal override void OnDestroyed() => owner?.components.Remove(this);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        /// <summary>
        /// Only direct children are matched, by exact name; Unity's Find also follows paths
        /// separated by slashes.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }
}
