// UnityEngine stand-in (engine: plain stand-in). Rigidbodies hold their state without simulation;
// queries test the world boxes of BoxColliders (axis-aligned) by layer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// This Rigidbody only stores its values and nothing ever moves it, unlike Unity, where the
    /// physics step applies velocity and gravity.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    box.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return box;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>The project's layers: Unity's built-in ones and the game's.</summary>
    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "PhysGrabObject", "RoomVolume" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var layerName in layerNames)
                if (NameToLayer(layerName) is var layer && layer >= 0) mask |= 1 << layer;
            return mask;
        }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            foreach (var gameObject in EngineLoop.Objects.ToArray())
                if (gameObject.activeInHierarchy && (layerMask & (1 << gameObject.layer)) != 0)
                    foreach (var component in gameObject.components)
                        if (component is Collider { enabled: true } collider && !(collider.isTrigger && query == QueryTriggerInteraction.Ignore))
                            yield return collider;
        }

        /// <summary>
        /// The query and the colliders are compared as axis-aligned world boxes, so rotated shapes
        /// can overlap here where Unity, which tests the oriented shapes, reports nothing.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var query = new Bounds(center, Vector3.zero);
            for (var i = 0; i < 8; i++)
                query.Encapsulate(center + orientation * Vector3.Scale(halfExtents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
            var found = new List<Collider>();
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
                if (collider.bounds.Intersects(query)) found.Add(collider);
            return found.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var ray = direction.normalized;
            var best = maxDistance;
            var hit = false;
            // Because near starts at 0, a box that contains the origin is hit at distance 0 here,
            // unlike Unity, whose raycasts do not detect colliders containing the origin.
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                var box = collider.bounds;
                float near = 0f, far = best;
                for (var axis = 0; axis < 3 && near <= far; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float d = axis == 0 ? ray.x : axis == 1 ? ray.y : ray.z;
                    float low = axis == 0 ? box.min.x : axis == 1 ? box.min.y : box.min.z;
                    float high = axis == 0 ? box.max.x : axis == 1 ? box.max.y : box.max.z;
                    if (Math.Abs(d) < 1e-9f)
                    {
                        if (o < low || o > high) near = float.MaxValue;
                        continue;
                    }
                    float t1 = (low - o) / d, t2 = (high - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near > far || near > best) continue;
                best = near;
                hit = true;
                hitInfo = new RaycastHit { point = origin + ray * near, distance = near, collider = collider };
            }
            return hit;
        }
    }
}
