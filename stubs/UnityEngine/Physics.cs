// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: layers, colliders and the physics queries. Every collider is
// tested as one box in the world: a box collider as itself, a capsule as the box around it (save that
// a ray meets its round surface), a mesh collider as the box of its mesh's bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The one fixed table of layer names; index 2 is the layer that DefaultRaycastLayers leaves out.
        private static readonly string[] names =
        {
            "Default", "", "Ignore Raycast", "", "", "", "", "",
            "piece", "piece_nonsolid", "terrain", "character", "character_net", "vehicle", "static_solid", "Default_small",
            "ghost", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
        };

        /// <summary>
        /// The built-in layer names TransparentFX, Water and UI are blank in this table, so this
        /// gives -1 for them here. Unity has them on layers 1, 4 and 5.
        /// </summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        internal Collider hitCollider;

        public Collider collider => hitCollider;
        public Rigidbody rigidbody => hitCollider ? hitCollider.attachedRigidbody : null;
        public Transform transform => hitCollider ? hitCollider.transform : null;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    // One touching pair of colliders, as the body that touches sees it: the other collider, the body's
    // velocity relative to it, and the contact with the normal pointing from the other towards the body.
    public class Collision
    {
        private readonly ContactPoint[] contacts;

        internal Collision(Collider other, Vector3 relativeVelocity, ContactPoint contact)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
            contacts = new[] { contact };
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        /// <summary>
        /// This is always 1 in this stub, because each Collision is built with a single contact.
        /// Unity reports every contact point of the touching pair.
        /// </summary>
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public enum PhysicsMaterialCombine
    {
        Average,
        Minimum,
        Multiply,
        Maximum,
    }

    public sealed class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) => this.name = name;

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        // The nearest rigidbody on this object or above it.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform node = transform; node != null; node = node.parent)
                    if (node.gameObject.GetComponent<Rigidbody>() is Rigidbody body) return body;
                return null;
            }
        }

        /// <summary>
        /// This box is computed even when the collider is disabled or its object is inactive. Unity
        /// gives an empty box in those cases.
        /// </summary>
        public Bounds bounds => WorldBox().Bounds();
        /// <summary>
        /// This gives the nearest point on the collider's box. For a capsule near its rounded ends,
        /// that point can lie outside the capsule. Unity gives a point on the capsule's own
        /// surface.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => WorldBox().Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Physics.Usable(this) || !Ray(ray.origin, ray.direction.normalized, maxDistance, out float distance, out Vector3 normal)) return false;
            hitInfo = new RaycastHit { hitCollider = this, distance = distance, normal = normal, point = ray.origin + ray.direction * distance };
            return true;
        }

        // Where a ray from outside meets the collider.
        internal virtual bool Ray(Vector3 origin, Vector3 way, float maxDistance, out float distance, out Vector3 normal) =>
            WorldBox().Ray(origin, way, maxDistance, out distance, out normal);

        // The collider's box in its own transform's space, before scale.
        internal virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }

        internal Box WorldBox()
        {
            transform.World(out Vector3 position, out Quaternion rotation, out Vector3 scale);
            return BoxAt(position, rotation, scale);
        }

        // The world box as it would be with the transform at the given pose.
        internal Box BoxAt(Vector3 position, Quaternion rotation) => BoxAt(position, rotation, transform.lossyScale);

        private Box BoxAt(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            LocalBox(out Vector3 center, out Vector3 size);
            Vector3 half = Vector3.Scale(size, scale) * 0.5f;
            return new Box(position + rotation * Vector3.Scale(center, scale), rotation, new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = this.size;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = Vector3.one * (radius * 2f);
            size[direction] = Math.Max(height, radius * 2f);
        }

        // In the capsule's own space: its side, a cylinder about the axis, then the sphere at each end.
        internal override bool Ray(Vector3 origin, Vector3 way, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 from = transform.InverseTransformPoint(origin) - center, along = transform.InverseTransformVector(way), axis = Vector3.zero, local = Vector3.zero;
            axis[direction] = 1f;
            float half = Math.Max(0f, height / 2f - radius);
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if ((from - axis * Mathf.Clamp(from[direction], -half, half)).sqrMagnitude <= radius * radius) return false;
            Vector3 fromSide = from - axis * from[direction], alongSide = along - axis * along[direction];
            if (Enter(fromSide, alongSide, out float t) && Math.Abs(from[direction] + along[direction] * t) <= half)
            {
                distance = t;
                local = fromSide + alongSide * t;
            }
            foreach (float end in new[] { -half, half })
                if (Enter(from - axis * end, along, out t) && t < distance)
                {
                    distance = t;
                    local = from - axis * end + along * t;
                }
            normal = transform.TransformDirection(local).normalized;
            return distance <= maxDistance;
        }

        // Where a ray from outside enters the sphere of this radius about the origin.
        private bool Enter(Vector3 from, Vector3 along, out float t)
        {
            float a = along.sqrMagnitude, b = Vector3.Dot(from, along), c = from.sqrMagnitude - radius * radius, root = b * b - a * c;
            t = a > 1e-12f && root >= 0f ? (-b - Mathf.Sqrt(root)) / a : -1f;
            return c > 0f && t >= 0f;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            Bounds box = sharedMesh ? sharedMesh.bounds : default;
            center = box.center;
            size = box.size;
        }
    }

    // An oriented box in the world: center, rotation and half sizes along its own axes.
    internal struct Box
    {
        internal readonly Vector3 center, half;
        internal readonly Quaternion rotation;

        internal Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            this.center = center;
            this.rotation = rotation;
            this.half = half;
        }

        internal Vector3 Axis(int index)
        {
            Vector3 unit = Vector3.zero;
            unit[index] = 1f;
            return rotation * unit;
        }

        internal Vector3 Local(Vector3 world) => Quaternion.Inverse(rotation) * (world - center);

        internal Bounds Bounds()
        {
            Vector3 extents = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = Axis(i) * half[i];
                extents += new Vector3(Math.Abs(axis.x), Math.Abs(axis.y), Math.Abs(axis.z));
            }
            return new Bounds(center, extents * 2f);
        }

        // A point inside the box is its own closest point.
        internal Vector3 Closest(Vector3 point)
        {
            Vector3 local = Local(point);
            for (int i = 0; i < 3; i++) local[i] = Mathf.Clamp(local[i], -half[i], half[i]);
            return center + rotation * local;
        }

        internal Box Grown(Vector3 by) => new Box(center, rotation, half + by);
        internal Box Moved(Vector3 by) => new Box(center + by, rotation, half);

        internal IEnumerable<Vector3> Corners()
        {
            for (int i = 0; i < 8; i++)
                yield return center + rotation * new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
        }

        // Where a ray from outside enters the box. A ray that starts inside does not hit it.
        internal bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 from = Local(origin), way = Quaternion.Inverse(rotation) * direction.normalized;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int face = -1;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(way[i]) < 1e-9f)
                {
                    if (Math.Abs(from[i]) > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - from[i]) / way[i], t2 = (half[i] - from[i]) / way[i];
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    face = i;
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            if (face < 0 || enter < 0f || enter > exit || enter > maxDistance) return false;
            distance = enter;
            Vector3 outward = Vector3.zero;
            outward[face] = way[face] > 0f ? -1f : 1f;
            normal = rotation * outward;
            return true;
        }

        // Separating axes: the least overlap of the two boxes along the axes that can part them, and
        // that axis, pointing from b towards a. A negative depth is the gap along the parting axis.
        internal static float Overlap(Box a, Box b, out Vector3 axis)
        {
            float depth = float.PositiveInfinity;
            axis = Vector3.up;
            Vector3 between = a.center - b.center;
            for (int k = 0; k < 15; k++)
            {
                Vector3 candidate = k < 3 ? a.Axis(k) : k < 6 ? b.Axis(k - 3) : Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
                float length = candidate.magnitude;
                if (length < 1e-4f) continue;
                candidate /= length;
                float overlap = a.Reach(candidate) + b.Reach(candidate) - Math.Abs(Vector3.Dot(between, candidate));
                // Edge axes are taken only when clearly better, so resting faces keep face normals.
                if (k >= 6 && overlap > depth - 1e-3f) continue;
                if (overlap < depth)
                {
                    depth = overlap;
                    axis = Vector3.Dot(between, candidate) < 0f ? -candidate : candidate;
                }
                // The least overlap only falls, so a clear gap settles it.
                if (depth < -Physics.ContactOffset) break;
            }
            return depth;
        }

        private float Reach(Vector3 direction)
        {
            float reach = 0f;
            for (int i = 0; i < 3; i++) reach += half[i] * Math.Abs(Vector3.Dot(Axis(i), direction));
            return reach;
        }

        // How far a swept shape of the given half sizes and rotation reaches along this box's axes.
        internal Vector3 Spread(Quaternion shapeRotation, Vector3 shapeHalf)
        {
            var shape = new Box(Vector3.zero, shapeRotation, shapeHalf);
            var spread = new Vector3();
            for (int i = 0; i < 3; i++) spread[i] = shape.Reach(Axis(i));
            return spread;
        }
    }

    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange,
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousSpeculative,
    }

    public class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        internal static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        internal const float ContactOffset = 0.01f;

        // Fixed steps simulated so far.
        internal static int steps;

        internal static bool Usable(Collider collider) => collider && collider.enabled && collider.gameObject.activeInHierarchy;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            Scene.colliders.Where(collider => Usable(collider) && (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                                              !(collider.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToArray();

        // Sweeps a shape from origin along direction: each box is grown by the shape's reach along
        // its axes and a ray tested against it. A shape that starts inside a collider does not hit it.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, Func<Box, Vector3> reach, int layerMask,
            QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            Vector3 way = direction.normalized;
            foreach (Collider collider in Candidates(layerMask, triggers))
            {
                Box box = collider.WorldBox();
                Box grown = box.Grown(reach(box));
                // A sweep that already overlaps a collider where it starts gets no hit on that
                // collider here. Unity's SphereCastAll, CapsuleCastAll and BoxCastAll list such
                // colliders with a distance of zero.
                if (!grown.Ray(origin, way, maxDistance, out float distance, out Vector3 normal)) continue;
                if (reach(box).sqrMagnitude == 0f && !collider.Ray(origin, way, maxDistance, out distance, out normal)) continue;
                Vector3 at = origin + way * distance;
                hits.Add(new RaycastHit { hitCollider = collider, distance = distance, normal = normal, point = reach(box).sqrMagnitude == 0f ? at : box.Closest(at) });
            }
            return hits;
        }

        private static Func<Box, Vector3> Ray => box => Vector3.zero;
        private static Func<Box, Vector3> Sphere(float radius) => box => Vector3.one * radius;
        private static Func<Box, Vector3> Shape(Quaternion rotation, Vector3 half) => box => box.Spread(rotation, half);

        // A capsule as the box around it: along its segment, and its radius across.
        private static Box CapsuleBox(Vector3 point0, Vector3 point1, float radius)
        {
            Vector3 segment = point1 - point0;
            Quaternion rotation = segment.sqrMagnitude < 1e-12f ? Quaternion.identity : Quaternion.LookRotation(segment, Math.Abs(segment.normalized.y) < 0.9f ? Vector3.up : Vector3.right);
            return new Box((point0 + point1) * 0.5f, rotation, new Vector3(radius, radius, segment.magnitude * 0.5f + radius));
        }

        private static RaycastHit[] Nearest(List<RaycastHit> hits, out bool found)
        {
            found = hits.Count > 0;
            return hits.OrderBy(hit => hit.distance).Take(1).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] nearest = Nearest(Cast(origin, direction, maxDistance, Ray, layerMask, queryTriggerInteraction), out bool found);
            hitInfo = found ? nearest[0] : default;
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, maxDistance, Ray, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, direction, maxDistance, Ray, layerMask, queryTriggerInteraction), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] nearest = Nearest(Cast(origin, direction, maxDistance, Sphere(radius), layerMask, queryTriggerInteraction), out bool found);
            hitInfo = found ? nearest[0] : default;
            return found;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, maxDistance, Sphere(radius), layerMask, queryTriggerInteraction).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, direction, maxDistance, Sphere(radius), layerMask, queryTriggerInteraction), results);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Box capsule = CapsuleBox(point1, point2, radius);
            return Cast(capsule.center, direction, maxDistance, Shape(capsule.rotation, capsule.half), layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(center, direction, maxDistance, Shape(orientation, halfExtents), layerMask, queryTriggerInteraction).ToArray();

        private static int Fill<T>(IList<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        private static Collider[] Overlapping(Box shape, int layerMask, QueryTriggerInteraction triggers) =>
            Candidates(layerMask, triggers).Where(collider => Box.Overlap(shape, collider.WorldBox(), out _) > 0f).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlapping(new Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) =>
            OverlapBox(center, halfExtents, orientation, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation) =>
            Fill(OverlapBox(center, halfExtents, orientation), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlapping(CapsuleBox(point0, point1, radius), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Candidates(layerMask, QueryTriggerInteraction.UseGlobal)
                .Where(collider => (collider.WorldBox().Closest(position) - position).sqrMagnitude < radius * radius).ToArray();

        // How far and along which direction collider A must move to leave collider B, each taken at
        // the given pose.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB,
            Quaternion rotationB, out Vector3 direction, out float distance)
        {
            float depth = Box.Overlap(colliderA.BoxAt(positionA, rotationA), colliderB.BoxAt(positionB, rotationB), out Vector3 axis);
            bool apart = depth <= 0f;
            direction = apart ? Vector3.zero : axis;
            distance = apart ? 0f : depth;
            return !apart;
        }

        // The layer collision matrix: the placement ghosts' layer meets nothing, and characters pass
        // through the non-solid pieces (what the mod puts there must not block walking); every other
        // pair of layers collides.
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) =>
            layer1 == ghostLayer || layer2 == ghostLayer || Pair(layer1, layer2, characterLayer, nonSolidLayer) || Pair(layer1, layer2, characterNetLayer, nonSolidLayer);

        private static bool Pair(int layer1, int layer2, int a, int b) => layer1 == a && layer2 == b || layer1 == b && layer2 == a;

        private static readonly int ghostLayer = LayerMask.NameToLayer("ghost"), characterLayer = LayerMask.NameToLayer("character"),
            characterNetLayer = LayerMask.NameToLayer("character_net"), nonSolidLayer = LayerMask.NameToLayer("piece_nonsolid");

        // Queries read the transforms as they are, so there is nothing to sync.
        public static void SyncTransforms()
        {
        }
    }
}
