// Stands in for the engine's physics (UnityEngine): Collider, BoxCollider, SphereCollider,
// Rigidbody, Joint, RaycastHit, QueryTriggerInteraction and the Physics queries.
// Colliders take part while enabled and active in the hierarchy, in world space through their
// transform (position, rotation and scale). Queries hit triggers unless told to ignore them, as
// with the engine's default setting. A Rigidbody only holds its velocity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    /// <summary>
    /// Holds only point, normal and distance. The engine's RaycastHit also carries the collider,
    /// rigidbody and transform that were hit, so a caller here cannot learn which collider a ray
    /// struck.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                Vector3 half = HalfExtents();
                return new Bounds(Center(), half * 2f);
            }
        }

        internal override void OnAttach() => Physics.colliders.Add(this);
        internal override void OnDetach() => Physics.colliders.Remove(this);

        internal abstract Vector3 Center();
        // Half size of the world-axis box around the shape.
        internal abstract Vector3 HalfExtents();
        // Distance along a unit direction to the surface, for rays that start outside.
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal);
        internal abstract bool Overlaps(Vector3 center, float radius);
        internal abstract bool Overlaps(Box box);
    }

    // An oriented box in world space.
    internal readonly struct Box
    {
        internal readonly Vector3 center, half;
        internal readonly Quaternion rotation;
        internal Box(Vector3 center, Vector3 half, Quaternion rotation) { this.center = center; this.half = half; this.rotation = rotation; }
        internal Vector3 Axis(int i) => rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        internal Vector3 Local(Vector3 point) => Quaternion.Inverse(rotation) * (point - center);
        internal Vector3 Closest(Vector3 point)
        {
            Vector3 local = Local(point);
            local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return center + rotation * local;
        }
        // Separating axis test between two boxes.
        internal bool Overlaps(Box other)
        {
            var axes = new List<Vector3>();
            for (int i = 0; i < 3; i++) { axes.Add(Axis(i)); axes.Add(other.Axis(i)); }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes.Add(Vector3.Cross(Axis(i), other.Axis(j)));
            Vector3 between = other.center - center;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                Vector3 n = axis.normalized;
                if (Math.Abs(Vector3.Dot(between, n)) > Reach(n) + other.Reach(n)) return false;
            }
            return true;
        }
        float Reach(Vector3 n) => half.x * Math.Abs(Vector3.Dot(Axis(0), n)) + half.y * Math.Abs(Vector3.Dot(Axis(1), n)) + half.z * Math.Abs(Vector3.Dot(Axis(2), n));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Box World()
        {
            Vector3 scale = transform.lossyScale;
            Vector3 half = new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f;
            return new Box(transform.TransformPoint(center), half, transform.rotation);
        }
        internal override Vector3 Center() => transform.TransformPoint(center);
        internal override Vector3 HalfExtents()
        {
            Box box = World();
            Vector3 result = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = box.Axis(i) * box.half[i];
                result += new Vector3(Math.Abs(axis.x), Math.Abs(axis.y), Math.Abs(axis.z));
            }
            return result;
        }
        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Box box = World();
            Vector3 o = box.Local(origin), d = Quaternion.Inverse(box.rotation) * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > box.half[i]) return false;
                    continue;
                }
                float t1 = (-box.half[i] - o[i]) / d[i], t2 = (box.half[i] - o[i]) / d[i];
                float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (enter > near) { near = enter; axis = i; sign = d[i] > 0f ? -1f : 1f; }
                far = Math.Min(far, exit);
            }
            // No hit when the ray misses, points away, or starts inside.
            if (axis < 0 || near > far || near < 0f || near > maxDistance) return false;
            distance = near;
            Vector3 local = Vector3.zero;
            local[axis] = sign;
            normal = box.rotation * local;
            return true;
        }
        internal override bool Overlaps(Vector3 point, float radius) => (World().Closest(point) - point).sqrMagnitude <= radius * radius;
        internal override bool Overlaps(Box other) => World().Overlaps(other);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius()
        {
            Vector3 scale = transform.lossyScale;
            return radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
        }
        internal override Vector3 Center() => transform.TransformPoint(center);
        internal override Vector3 HalfExtents() => Vector3.one * WorldRadius();
        internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 c = Center();
            bool hit = Physics.CastSphere(origin, direction, c, WorldRadius(), out distance) && distance <= maxDistance;
            normal = hit ? (origin + direction * distance - c).normalized : Vector3.zero;
            return hit;
        }
        internal override bool Overlaps(Vector3 point, float r) => (Center() - point).magnitude <= WorldRadius() + r;
        internal override bool Overlaps(Box box) => (box.Closest(Center()) - Center()).magnitude <= WorldRadius();
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 connectedAnchor { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        internal static readonly List<Collider> colliders = new List<Collider>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// UseGlobal is handled here exactly like Collide, and no Physics.queriesHitTriggers
        /// setting is read. In the engine, UseGlobal follows that setting, so turning it off drops
        /// triggers from queries there but not here.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            colliders.Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToList();

        static RaycastHit[] Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            if (direction.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (Collider collider in Candidates(layerMask, triggers))
                if (collider.Cast(origin, direction, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance });
            return hits.ToArray();
        }

        // The nearest hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(hit => hit.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.Overlaps(position, radius)).ToArray();
        // Fills results with at most its length of colliders and says how many.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Box(center, halfExtents, orientation);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.Overlaps(box)).ToArray();
        }

        // Entry distance of a unit-direction ray into a sphere it starts outside of.
        internal static bool CastSphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float distance)
        {
            Vector3 offset = origin - center;
            float b = Vector3.Dot(offset, direction), c = offset.sqrMagnitude - radius * radius;
            distance = 0f;
            if (c <= 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            distance = -b - (float)Math.Sqrt(disc);
            return distance >= 0f;
        }
    }
}
