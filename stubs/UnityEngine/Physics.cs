// Stand-in for Unity's physics queries and collider and body components. Box colliders are the
// only geometry: each is its world box (center and size scaled by lossyScale, rotation ignored).
// The other collider types and Rigidbody hold their fields; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Ignore is declared, with the value it has in Unity, which also has UseGlobal and
    /// Collide; the queries here take this argument but do not read it, and always skip triggers.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore = 1 }

    /// <summary>
    /// Unity's RaycastHit also carries normal, transform, rigidbody and more; this one has only
    /// point, distance and collider, so code that reads the other members cannot build against it.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Bounds WorldBox
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Vector3 s = Vector3.Scale(size, scale);
                return new Bounds(transform.position + Vector3.Scale(center, scale),
                    new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, maxDistance, layerMask).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (BoxCollider box in Boxes(layerMask))
            {
                Bounds b = box.WorldBox;
                Vector3 lo = b.min, hi = b.max;
                var closest = new Vector3(Math.Clamp(position.x, lo.x, hi.x), Math.Clamp(position.y, lo.y, hi.y), Math.Clamp(position.z, lo.z, hi.z));
                if ((closest - position).sqrMagnitude <= radius * radius && count < results.Length)
                    results[count++] = box;
            }
            return count;
        }

        /// <summary>Slab test against each box; a ray that starts inside a box does not hit it, as in Unity.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            foreach (BoxCollider box in Boxes(layerMask))
            {
                Bounds b = box.WorldBox;
                float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1e-8f)
                    {
                        if (o[i] < lo[i] || o[i] > hi[i])
                            near = float.PositiveInfinity;
                        continue;
                    }
                    float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far && near >= 0f && near <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * near, distance = near, collider = box });
            }
            return hits;
        }

        /// <summary>Enabled, non-trigger boxes on active scene objects in the mask.</summary>
        private static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            foreach (GameObject go in Engine.Objects)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                    continue;
                foreach (BoxCollider box in go.Components<BoxCollider>())
                {
                    if (box.enabled && !box.isTrigger)
                        yield return box;
                }
            }
        }
    }
}
