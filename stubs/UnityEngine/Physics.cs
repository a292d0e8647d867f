// Stand-in for the Unity engine, not the engine itself: physics with axis-aligned box colliders,
// raycasts, triggers, rigidbodies moved by their velocity and a character controller on the floor y = 0.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Bounds ignore the transform's rotation and scale, unlike Unity, where a collider's box turns
    /// and scales with its transform.
    /// </summary>
    public abstract class Collider : Component
    {
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal abstract (Vector3 min, Vector3 max) bounds { get; }

        protected (Vector3, Vector3) Box(Vector3 center, Vector3 size)
        {
            Vector3 middle = transform.position + center, half = size / 2;
            return (middle - half, middle + half);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
        internal override (Vector3 min, Vector3 max) bounds => Box(center, size);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;
    }

    public class ControllerColliderHit
    {
        public Collider collider;
        public Vector3 moveDirection;
    }

    public class CharacterController : Collider
    {
        public float radius = 0.5f, height = 2, skinWidth = 0.08f;
        public Vector3 center;
        public bool detectCollisions = true;
        public bool isGrounded { get; private set; }
        internal override (Vector3 min, Vector3 max) bounds => Box(center, new Vector3(2 * radius, height, 2 * radius));

        // A side pass then a down pass; each reports the solid colliders it ends in.
        public void Move(Vector3 motion)
        {
            Pass(new Vector3(motion.x, 0, motion.z));
            Pass(new Vector3(0, motion.y, 0));
        }

        /// <summary>
        /// The full motion is applied even into solid colliders, which are only reported. Unity's
        /// controller stops and slides along them instead.
        /// </summary>
        void Pass(Vector3 motion)
        {
            if (motion.magnitude == 0) return;
            transform.position += motion;
            if (motion.y != 0)
            {
                float bottom = bounds.min.y;
                isGrounded = bottom <= 0;
                if (isGrounded) transform.position -= new Vector3(0, bottom, 0);
            }
            foreach (Collider other in Object.FindObjectsOfType<Collider>())
                if (!other.isTrigger && other.transform.root != transform.root && Physics.Overlap(this, other))
                    Engine.SendMessage(gameObject, "OnControllerColliderHit", new ControllerColliderHit { collider = other, moveDirection = motion.normalized });
        }
    }

    public static class Physics
    {
        internal static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // The nearest hit ahead of the origin within the distance; a box that holds the origin is not hit.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = default;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                var (min, max) = collider.bounds;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int axis = 0;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float origin = ray.origin[i], direction = ray.direction[i];
                    if (direction == 0)
                    {
                        if (origin < min[i] || origin > max[i]) far = float.NegativeInfinity;
                        continue;
                    }
                    float t1 = (min[i] - origin) / direction, t2 = (max[i] - origin) / direction;
                    if (Math.Min(t1, t2) > near) { near = Math.Min(t1, t2); axis = i; }
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near > far || near < 0 || near > maxDistance || (hitInfo.collider && near >= hitInfo.distance)) continue;
                var normal = Vector3.zero;
                normal[axis] = ray.direction[axis] > 0 ? -1 : 1;
                hitInfo = new RaycastHit { point = ray.origin + ray.direction * near, normal = normal, distance = near, collider = collider };
            }
            return hitInfo.collider;
        }

        internal static bool Overlap(Collider a, Collider b)
        {
            var (aMin, aMax) = a.bounds;
            var (bMin, bMax) = b.bounds;
            for (int i = 0; i < 3; i++)
                if (aMin[i] >= bMax[i] || aMax[i] <= bMin[i]) return false;
            return true;
        }

        // The physics step: bodies move by their velocity; a trigger sends OnTriggerEnter the first step it overlaps.
        internal static void Step()
        {
            // Bodies get no gravity and no collision response here, unlike a Unity Rigidbody,
            // which uses gravity by default.
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
                if (!body.isKinematic) body.transform.position += body.velocity * Time.fixedDeltaTime;
            Collider[] colliders = Object.FindObjectsOfType<Collider>();
            var now = new HashSet<(Collider, Collider)>();
            // Trigger messages go out even when neither collider has a Rigidbody. Unity needs a
            // Rigidbody or CharacterController on one side.
            foreach (Collider trigger in colliders.Where(c => c.isTrigger))
                foreach (Collider other in colliders)
                    if (other != trigger && Overlap(trigger, other) && now.Add((trigger, other)) && !touching.Contains((trigger, other)))
                    {
                        Engine.SendMessage(trigger.gameObject, "OnTriggerEnter", other);
                        Engine.SendMessage(other.gameObject, "OnTriggerEnter", trigger);
                    }
            touching = now;
        }
    }
}
