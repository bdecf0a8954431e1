// Stand-in for Unity's physics, animation, camera and navigation modules (UnityEngine.PhysicsModule,
// AnimationModule, AIModule); not the real engine. Rays are cast against box colliders only.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Colliders, ray queries, and empty camera, animation and navigation types; RaycastAll scans
    /// every BoxCollider, and Enter clips the ray against its box one axis at a time.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The world box: the transform's scale applies, its rotation is ignored.
        internal Bounds WorldBounds()
        {
            var s = Vector3.Scale(size, transform.lossyScale);
            return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 velocity;
        /// <summary>
        /// Here this is a settable field that starts true, whereas in Unity it is read-only and set
        /// by the last Move.
        /// </summary>
        public bool isGrounded = true;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        // Every enabled box collider on an active object in the mask that the ray enters within
        // maxDistance; a box the ray starts inside is not hit.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude == 0f) return hits.ToArray();
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                float? d = Enter(box.WorldBounds(), origin, dir);
                if (d is float dist && dist <= maxDistance)
                    hits.Add(new RaycastHit { collider = box, distance = dist, point = origin + dir * dist });
            }
            return hits.ToArray();
        }

        static float? Enter(Bounds b, Vector3 o, Vector3 d)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 lo = b.min, hi = b.max;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, los = { lo.x, lo.y, lo.z }, his = { hi.x, hi.y, hi.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-12f)
                {
                    if (os[i] < los[i] || os[i] > his[i]) return null;
                    continue;
                }
                float t1 = (los[i] - os[i]) / ds[i], t2 = (his[i] - os[i]) / ds[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            if (tMax < tMin || tMin < 0f) return null;
            return tMin;
        }
    }

    public class Camera : Behaviour { }

    // Nothing is animated in the stand-in.
    public class Animator : Behaviour
    {
        public void SetBool(string name, bool value) { }
        public void SetTrigger(string name) { }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public Vector3 destination;
        public bool isOnNavMesh = true;
        /// <summary>
        /// Always stores the target and returns true, whereas Unity's agent plans a path and can
        /// fail.
        /// </summary>
        public bool SetDestination(Vector3 target) { destination = target; return true; }
    }
}
