// Stand-in for UnityEngine's physics (Collider kinds, Rigidbody, Physics queries, RaycastHit,
// LayerMask): queries are answered from the colliders in the scene, honouring enabled, layer
// masks, triggers and QueryTriggerInteraction. Nothing is simulated: bodies move only when code
// moves them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The one fixed layer table of this stand-in.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PlayerOnlyCollision", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge",
            "Enemy", "Other", "Triggers", "RoomVolume", "CollisionCheck", "PlayerVisionTarget", "StaticGrabObject",
        };
        private int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new() { mask = i };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            foreach (string n in layerNames) { int layer = NameToLayer(n); if (layer >= 0) result |= 1 << layer; }
            return result;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        /// <summary>
        /// Velocities are only stored here: nothing moves the body or applies gravity, unlike
        /// Unity, which integrates them every physics step.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool enabledValue = true;
        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    result.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? 1 : -1, (i & 2) == 0 ? 1 : -1, (i & 4) == 0 ? 1 : -1))));
                return result;
            }
        }
        /// <summary>
        /// Capsule and mesh colliders are queried as this local bounding box, unlike Unity, which
        /// tests the true capsule or mesh shape, so a capsule can be hit at the corners of its box
        /// where Unity would miss.
        /// </summary>
        internal abstract Bounds LocalBounds();
        internal bool Live => this && enabledValue && gameObject.activeInHierarchy;

        // The ray in this collider's space meets its local box; a sphere cast widens the box by the
        // radius. Distances are measured in world space.
        internal virtual bool Raycast(Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 origin = toLocal.MultiplyPoint3x4(ray.origin), direction = toLocal.MultiplyVector(ray.direction);
            Vector3 scale = transform.lossyScale;
            Bounds box = LocalBounds();
            Vector3 widen = new(radius / Math.Max(1e-6f, Math.Abs(scale.x)), radius / Math.Max(1e-6f, Math.Abs(scale.y)), radius / Math.Max(1e-6f, Math.Abs(scale.z)));
            Vector3 lo = box.min - widen, hi = box.max + widen;
            float enter = 0f, exit = float.MaxValue; int axis = -1; float sign = 0f;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                if (origin[i] < lo[i] || origin[i] > hi[i]) inside = false;
                if (Math.Abs(direction[i]) < 1e-9f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / direction[i], t2 = (hi[i] - origin[i]) / direction[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; sign = direction[i] > 0 ? -1f : 1f; }
                exit = Math.Min(exit, far);
                if (enter > exit) return false;
            }
            // A ray whose origin lies inside the widened box hits at distance 0 with the normal
            // facing back along the ray, unlike a Unity raycast, which does not detect a collider
            // it starts inside.
            if (inside) { hit.point = ray.origin; hit.distance = 0f; hit.normal = -ray.direction; hit.collider = this; return true; }
            if (axis < 0) return false;
            Vector3 localPoint = origin + direction * enter;
            Vector3 worldPoint = transform.localToWorldMatrix.MultiplyPoint3x4(localPoint);
            float distance = Vector3.Dot(worldPoint - ray.origin, ray.direction);
            if (distance < 0f || distance > maxDistance) return false;
            Vector3 normal = Vector3.zero; normal[axis] = sign;
            hit.normal = transform.TransformDirection(normal).normalized;
            hit.point = worldPoint - (radius > 0f ? hit.normal * radius : Vector3.zero);
            hit.distance = distance; hit.collider = this;
            return true;
        }

        internal virtual Vector3 ClosestPoint(Vector3 world)
        {
            Bounds box = LocalBounds();
            Vector3 local = transform.InverseTransformPoint(world);
            Vector3 clamped = new(Mathf.Clamp(local.x, box.min.x, box.max.x), Mathf.Clamp(local.y, box.min.y, box.max.y), Mathf.Clamp(local.z, box.min.z, box.max.z));
            return transform.TransformPoint(clamped);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBounds() => new(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds() => new(center, Vector3.one * radius * 2f);
        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
        internal override bool Raycast(Ray ray, float castRadius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius + castRadius;
            Vector3 m = ray.origin - c;
            float b = Vector3.Dot(m, ray.direction), q = m.sqrMagnitude - r * r;
            if (q > 0f && b > 0f) return false;
            float disc = b * b - q;
            if (disc < 0f) return false;
            // Clamping t to 0 gives a hit at distance 0 when the ray starts inside the sphere,
            // again unlike a Unity raycast, which misses such a collider.
            float t = Math.Max(0f, -b - MathF.Sqrt(disc));
            if (t > maxDistance) return false;
            Vector3 p = ray.GetPoint(t);
            hit.normal = (p - c).normalized; hit.point = p - hit.normal * castRadius; hit.distance = t; hit.collider = this;
            return true;
        }
        internal override Vector3 ClosestPoint(Vector3 world)
        {
            Vector3 c = transform.TransformPoint(center), d = world - c;
            return d.magnitude <= WorldRadius ? world : c + d.normalized * WorldRadius;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * radius * 2f; size[direction] = Math.Max(height, radius * 2f);
            return new(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        // Taken by its mesh's bounds.
        internal override Bounds LocalBounds() => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.InstanceID).Where(c => c.Live
                && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        private static RaycastHit[] Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, query))
                if (c.Raycast(ray, radius, maxDistance, out RaycastHit hit)) hits.Add(hit);
            // Hits are sorted nearest first, so RaycastAll and the NonAlloc forms return them in
            // distance order, whereas Unity promises no order for these results.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction), results);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(ray, radius, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Cast(ray, radius, maxDistance, layerMask, queryTriggerInteraction), results);
        private static int Fill(RaycastHit[] hits, RaycastHit[] results)
        {
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return d.sqrMagnitude > 0f && Raycast(new Ray(start, d), out _, d.magnitude, layerMask, queryTriggerInteraction);
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The capsule is taken as spheres along its segment, a quarter radius apart at most.
            int steps = Math.Max(1, (int)Math.Ceiling((end - start).magnitude / (radius * 0.25f)));
            for (int i = 0; i <= steps; i++)
                if (CheckSphere(Vector3.Lerp(start, end, i / (float)steps), radius, layerMask, queryTriggerInteraction)) return true;
            return false;
        }
        // A rotated box is taken by its world bounds.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? 1 : -1, (i & 2) == 0 ? 1 : -1, (i & 4) == 0 ? 1 : -1)));
            // Each collider is likewise compared by its world bounds, not its shape, so overlaps
            // can be reported that Unity's exact test would reject.
            return Candidates(layerMask, queryTriggerInteraction).Where(c =>
            {
                Bounds b = c.bounds;
                return b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y && b.max.y >= box.min.y && b.min.z <= box.max.z && b.max.z >= box.min.z;
            }).ToArray();
        }
        /// <summary>
        /// Empty in this stub because queries read transforms directly, whereas Unity copies
        /// pending transform changes into its physics scene here.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
