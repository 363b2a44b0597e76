// Stand-in for Unity's physics queries (UnityEngine): box colliders in world space, raycasts, bodies and
// joints. No solver: the host sets what the solver would (velocities, a joint's currentTorque).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// A plain Collider here has a zero-size box at its transform position, while Unity derives
        /// bounds from the collider's shape.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        /// <summary>
        /// This returns the transform position whatever point is given, unlike Unity, which gives
        /// the nearest point on the collider.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
        /// <summary>
        /// This never hits in this stub, while Unity's Collider.Raycast tests the collider's own
        /// shape.
        /// </summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        Vector3 Min => center - size * 0.5f;
        Vector3 Max => center + size * 0.5f;
        public override Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix;
                Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    var c = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? Min.x : Max.x, (i & 2) == 0 ? Min.y : Max.y, (i & 4) == 0 ? Min.z : Max.z));
                    lo = new Vector3(Math.Min(lo.x, c.x), Math.Min(lo.y, c.y), Math.Min(lo.z, c.z));
                    hi = new Vector3(Math.Max(hi.x, c.x), Math.Max(hi.y, c.y), Math.Max(hi.z, c.z));
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var p = transform.InverseTransformPoint(position);
            var clamped = new Vector3(Math.Clamp(p.x, Min.x, Max.x), Math.Clamp(p.y, Min.y, Max.y), Math.Clamp(p.z, Min.z, Max.z));
            return transform.TransformPoint(clamped);
        }
        // Slab test in the box's own space; the ray parameter is the same in both spaces.
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var w2l = transform.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
            float enter = 0f, exit = maxDistance; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < Min[i] || o[i] > Max[i]) return false;
                    continue;
                }
                float t1 = (Min[i] - o[i]) / d[i], t2 = (Max[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; sign = d[i] > 0 ? -1f : 1f; }
                exit = Math.Min(exit, far);
                if (enter > exit) return false;
            }
            if (axis < 0) return false; // starts inside: Unity reports no hit
            var local = Vector3.zero; local[axis] = sign;
            hitInfo = new RaycastHit
            {
                point = ray.GetPoint(enter), distance = enter, collider = this,
                normal = w2l.transpose.MultiplyVector(local).normalized
            };
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// This is taken as the transform position here, while Unity computes the centre of mass
        /// from the attached colliders unless it is set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 currentTorque { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Length, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            }
            // Hits come back sorted nearest first here, while Unity returns RaycastAll and
            // RaycastNonAlloc results in no set order.
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }
}
