// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: rigid bodies and the fixed physics step (integration, contacts
// and collision messages).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezePositionZ = 4,
        FreezeRotationX = 8,
        FreezeRotationY = 16,
        FreezeRotationZ = 32,
        FreezeRotation = 56,
        FreezeAll = 63,
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
    }

    public class Rigidbody : Component
    {
        private const float AngularDamping = 0.05f;
        private Vector3 velocity_, spin, center;
        private Vector3 pushAcceleration, pushVelocity, turnAcceleration, turnVelocity;
        /// <summary>
        /// Unlike Unity, where a slow body falls asleep by itself after a while, a body here sleeps
        /// only after Sleep() is called.
        /// </summary>
        private bool sleeping;

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }

        public Vector3 linearVelocity
        {
            get => velocity_;
            set
            {
                velocity_ = value;
                sleeping = false;
            }
        }

        public Vector3 angularVelocity
        {
            get => spin;
            set
            {
                spin = value;
                sleeping = false;
            }
        }

        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool automaticCenterOfMass { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        /// <summary>
        /// The solver iteration counts, interpolation and collisionDetectionMode are only stored
        /// and the step never reads them, unlike Unity: motion is not interpolated between steps
        /// and contacts are checked only where the bodies end up after each step.
        /// </summary>
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        // In the body's own (unscaled) space. Unless set, the middle of the body's colliders, each
        // weighed by its volume.
        public Vector3 centerOfMass
        {
            get
            {
                if (!automaticCenterOfMass) return center;
                Vector3 sum = Vector3.zero;
                float total = 0f;
                foreach (Box box in Colliders())
                {
                    float volume = box.half.x * box.half.y * box.half.z + 1e-9f;
                    sum += transform.InverseTransformDirection(box.center - transform.position) * volume;
                    total += volume;
                }
                return total > 0f ? sum / total : Vector3.zero;
            }
            set
            {
                center = value;
                automaticCenterOfMass = false;
            }
        }

        public void ResetCenterOfMass() => automaticCenterOfMass = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void Sleep()
        {
            velocity_ = spin = Vector3.zero;
            sleeping = true;
        }

        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            sleeping = false;
            if (mode == ForceMode.Force) pushAcceleration += force / mass;
            else if (mode == ForceMode.Acceleration) pushAcceleration += force;
            else if (mode == ForceMode.Impulse) pushVelocity += force / mass;
            else pushVelocity += force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            sleeping = false;
            if (mode == ForceMode.Force) turnAcceleration += PerInertia(torque);
            else if (mode == ForceMode.Acceleration) turnAcceleration += torque;
            else if (mode == ForceMode.Impulse) turnVelocity += PerInertia(torque);
            else turnVelocity += torque;
        }

        // Divides a torque by the inertia of a solid box the size of the body's colliders.
        private Vector3 PerInertia(Vector3 torque)
        {
            var bounds = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Box box in Colliders())
                foreach (Vector3 corner in box.Corners())
                    bounds.Encapsulate(transform.InverseTransformDirection(corner - transform.position));
            Vector3 size = bounds.size, local = transform.InverseTransformDirection(torque);
            var inertia = new Vector3(size.y * size.y + size.z * size.z, size.x * size.x + size.z * size.z, size.x * size.x + size.y * size.y) * (mass / 12f);
            if (inertia.sqrMagnitude < 1e-12f) inertia = Vector3.one * (mass / 6f);
            return transform.TransformDirection(Transform.Divide(local, inertia));
        }

        private IEnumerable<Box> Colliders() =>
            GetComponentsInChildren<Collider>().Where(collider => collider.enabled && !collider.isTrigger && collider.attachedRigidbody == this).Select(collider => collider.WorldBox());

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            velocity_ + Vector3.Cross(spin, worldPoint - (transform.position + transform.rotation * centerOfMass));

        // The physics of one fixed step: every body moves, then the contacts are resolved.
        internal static void Simulate(float step)
        {
            Physics.steps++;
            foreach (Rigidbody body in Scene.bodies.ToArray())
                if (body && body.gameObject.activeInHierarchy) body.Integrate(step);
            Contacts();
        }

        // Forces, gravity and damping change the velocities, which then move and turn the body about
        // its centre of mass.
        private void Integrate(float step)
        {
            Vector3 push = pushAcceleration * step + pushVelocity, turn = turnAcceleration * step + turnVelocity;
            pushAcceleration = pushVelocity = turnAcceleration = turnVelocity = Vector3.zero;
            if (isKinematic || sleeping) return;
            Vector3 velocity = velocity_ + push + (useGravity ? Physics.gravity * step : Vector3.zero);
            Vector3 angular = (spin + turn) * (1f / (1f + AngularDamping * step));
            for (int axis = 0; axis < 3; axis++)
            {
                if ((constraints & (RigidbodyConstraints)(1 << axis)) != 0) velocity[axis] = 0f;
                if ((constraints & (RigidbodyConstraints)(8 << axis)) != 0) angular[axis] = 0f;
            }
            angular = Vector3.ClampMagnitude(angular, maxAngularVelocity);
            velocity_ = velocity;
            spin = angular;
            Vector3 middle = centerOfMass;
            Quaternion turned = transform.rotation;
            Vector3 pivot = transform.position + turned * middle + velocity * step;
            float angle = angular.magnitude * step;
            if (angle > 0f) turned = Quaternion.Normalized(Quaternion.AngleAxis(angle * Mathf.Rad2Deg, angular) * turned);
            transform.SetPositionAndRotation(pivot - turned * middle, turned);
        }

        // Contacts: each moving body's solid colliders against the solid colliders of the static world,
        // of kinematic bodies and of heavier bodies, on layers that meet. A body found inside one is
        // pushed out along the parting axis, loses its velocity into it (and some sideways by friction),
        // and its scripts get OnCollisionEnter, then OnCollisionStay while the pair still touches.
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        private sealed class Solid
        {
            internal Collider collider;
            internal Rigidbody body;
            internal Box box;
            internal Bounds reach;

            internal void Move(Vector3 by)
            {
                box = box.Moved(by);
                reach.center += by;
            }
        }

        private static void Contacts()
        {
            var solids = Scene.colliders.Where(collider => Physics.Usable(collider) && !collider.isTrigger).Select(collider =>
            {
                var solid = new Solid { collider = collider, body = collider.attachedRigidbody, box = collider.WorldBox() };
                solid.reach = solid.box.Bounds();
                solid.reach.Expand(Physics.ContactOffset * 2f);
                return solid;
            }).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            var messages = new List<(Rigidbody body, string message, Collision collision)>();
            foreach (Rigidbody body in Scene.bodies.ToArray())
            {
                if (!body || body.isKinematic || !body.detectCollisions || !body.gameObject.activeInHierarchy) continue;
                Solid[] own = solids.Where(solid => solid.body == body).ToArray();
                if (own.Length == 0) continue;
                Bounds whole = own[0].reach;
                foreach (Solid part in own) whole.Encapsulate(part.reach);
                Solid[] others = solids.Where(solid => solid.body != body && solid.reach.Intersects(whole) && Obstacle(solid.body, body)).ToArray();
                foreach (Solid mine in own)
                    foreach (Solid other in others)
                    {
                        if (!mine.reach.Intersects(other.reach) || Physics.GetIgnoreLayerCollision(mine.collider.gameObject.layer, other.collider.gameObject.layer)) continue;
                        float depth = Box.Overlap(mine.box, other.box, out Vector3 normal);
                        if (depth <= -Physics.ContactOffset) continue;
                        if (depth > 0f)
                        {
                            body.transform.position += normal * depth;
                            foreach (Solid part in own) part.Move(normal * depth);
                        }
                        Vector3 point = Deepest(mine.box, normal);
                        Vector3 carried = other.body ? other.body.GetPointVelocity(point) : Vector3.zero;
                        Vector3 relative = body.velocity_ - carried;
                        float into = Vector3.Dot(relative, normal);
                        if (into < 0f)
                        {
                            Vector3 sideways = relative - normal * into;
                            float slip = sideways.magnitude, friction = -into * Friction(mine.collider, other.collider);
                            body.velocity_ = carried + (slip > friction ? sideways * (1f - friction / slip) : Vector3.zero);
                        }
                        now.Add((mine.collider, other.collider));
                        string message = touching.Contains((mine.collider, other.collider)) ? "OnCollisionStay" : "OnCollisionEnter";
                        messages.Add((body, message, new Collision(other.collider, relative, new ContactPoint(point, normal))));
                    }
            }
            touching = now;
            // Unlike Unity, the message goes only to the moving body's scripts and not to the
            // other collider's object, and no OnCollisionExit is sent when a pair stops touching.
            foreach (var (body, message, collision) in messages)
                foreach (MonoBehaviour behaviour in body.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    if (behaviour.live) Scene.Send(behaviour, message, collision);
        }

        /// <summary>
        /// Unlike Unity, only the lighter body is pushed out and slowed while the other keeps its
        /// velocity, and two dynamic bodies of equal mass pass through each other.
        /// </summary>
        private static bool Obstacle(Rigidbody other, Rigidbody body) => other == null || other.isKinematic || other.mass > body.mass;

        // The middle of the box's corners that reach furthest against the normal.
        private static Vector3 Deepest(Box box, Vector3 normal)
        {
            float deepest = box.Corners().Max(corner => -Vector3.Dot(corner, normal));
            Vector3[] corners = box.Corners().Where(corner => -Vector3.Dot(corner, normal) > deepest - 0.01f).ToArray();
            return corners.Aggregate(Vector3.zero, (sum, corner) => sum + corner) / corners.Length;
        }

        private static float Friction(Collider a, Collider b) =>
            ((a.sharedMaterial ? a.sharedMaterial.dynamicFriction : 0.6f) + (b.sharedMaterial ? b.sharedMaterial.dynamicFriction : 0.6f)) / 2f;
    }
}
