// Stand-in for Unity's physics (UnityEngine.dll), not Unity itself: bodies, colliders and the
// queries the plug-in makes, worked out from axis-aligned bounds (rotations ignored). There is
// no simulation step: gravity and velocity move nothing, and only AddForce changes a velocity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Impulse = 1 }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8 }

    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 normal { get; set; }
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }

        /// <summary>An impulse changes the velocity by force / mass.</summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force * (1f / mass);

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity;

        /// <summary>Moves each of the body's colliders along direction up to maxDistance and reports what it enters.</summary>
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction query)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider part in GetComponentsInChildren<Collider>())
            {
                if (!part.enabled || part.isTrigger || part.attachedRigidbody != this) continue;
                foreach (Collider other in Physics.Live(query))
                    if (other.attachedRigidbody != this && Physics.Enters(part.bounds, direction, other.bounds, out float distance, out Vector3 normal) && distance <= maxDistance)
                        hits.Add(new RaycastHit { collider = other, normal = normal });
            }
            return hits.ToArray();
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>World bounds; empty at the object's position unless a shape gives a size.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position, size);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => new Bounds(transform.position, Vector3.one * (2f * radius));
    }

    public sealed class CapsuleCollider : Collider { }

    public sealed class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>Colliders in the layer mask whose bounds meet the box.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            Bounds box = new Bounds(center, halfExtents * 2f);
            return Live(query).Where(c => (layerMask & 1 << c.gameObject.layer) != 0 &&
                Enumerable.Range(0, 3).All(i => Math.Abs(Axis(box.center - c.bounds.center, i)) <= Axis(box.extents + c.bounds.extents, i))).ToArray();
        }

        /// <summary>
        /// With both bounds moved to the given positions and overlapping on every axis: the unit
        /// axis of least overlap, pointing from B toward A, and that overlap.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Vector3 a = colliderA.bounds.center + positionA - colliderA.transform.position;
            Vector3 b = colliderB.bounds.center + positionB - colliderB.transform.position;
            Vector3 reach = colliderA.bounds.extents + colliderB.bounds.extents;
            direction = Vector3.zero;
            distance = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float overlap = Axis(reach, i) - Math.Abs(Axis(a - b, i));
                if (overlap <= 0f) { direction = Vector3.zero; distance = 0f; return false; }
                if (overlap < distance) { distance = overlap; direction = Unit(i, Axis(a - b, i) >= 0f ? 1f : -1f); }
            }
            return true;
        }

        // Nothing here sets a pair of colliders or layers to ignore each other.
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => false;
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        internal static IEnumerable<Collider> Live(QueryTriggerInteraction query) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// Where bounds moving along direction first enter other, and the axis they enter
        /// through, against the motion. Bounds that overlap or touch at the start never enter.
        /// </summary>
        internal static bool Enters(Bounds moving, Vector3 direction, Bounds other, out float distance, out Vector3 normal)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float step = Axis(direction, i), gap = Axis(other.center - moving.center, i), reach = Axis(moving.extents + other.extents, i);
                if (step == 0f) { if (Math.Abs(gap) < reach) continue; distance = 0f; return false; }
                float near = (gap - Math.Sign(step) * reach) / step, far = (gap + Math.Sign(step) * reach) / step;
                if (near > enter) { enter = near; normal = Unit(i, -Math.Sign(step)); }
                exit = Math.Min(exit, far);
            }
            distance = enter;
            return enter > 0f && enter < exit;
        }

        private static float Axis(Vector3 vector, int i) => i == 0 ? vector.x : i == 1 ? vector.y : vector.z;
        private static Vector3 Unit(int i, float sign) => new Vector3(i == 0 ? sign : 0f, i == 1 ? sign : 0f, i == 2 ? sign : 0f);
    }
}
