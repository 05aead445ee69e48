// Stand-in for the Unity engine, which can't be had here: box colliders, raycasts and cameras.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        /// <summary>
        /// How far along a ray (unit direction) it enters this collider, or null when it misses.
        /// </summary>
        internal virtual float? Cast(Vector3 origin, Vector3 direction) => null;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override float? Cast(Vector3 origin, Vector3 direction)
        {
            // In the box's own space it is axis-aligned, and distances along the ray stay those of
            // the world.
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + direction) - transform.InverseTransformPoint(origin);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] / 2f;
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (Math.Abs(o[i]) > half) return null;
                    continue;
                }
                float t1 = (-half - o[i]) / d[i], t2 = (half - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            // A ray that starts inside the box doesn't hit it, as in the engine.
            return near <= far && near >= 0f ? near : (float?)null;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Every collider that the ray crosses within maxDistance. There are no layers here, so
        /// layerMask selects all.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                float? distance = collider.Cast(origin, direction);
                if (distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, point = origin + direction * distance.Value, distance = distance.Value });
            }
            return hits.ToArray();
        }
    }

    public class Camera : Component
    {
        /// <summary>
        /// The first camera in the scene stands for the one tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }
}
