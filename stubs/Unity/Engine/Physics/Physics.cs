// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction (Unity physics): queries computed
// against the enabled colliders of active objects, reading their transforms live.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        /// Queries read the transforms live, so there is nothing to sync.
        public static void SyncTransforms() { }

        // A ray never reports the colliders it starts in.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(Sphere(origin, 0f), direction, results, maxDistance, layerMask, queryTriggerInteraction, false);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(Sphere(origin, radius), direction, results, maxDistance, layerMask, queryTriggerInteraction, true);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(PxShape.Make(center, orientation, default, halfExtents, 0), direction, results, maxDistance, layerMask, queryTriggerInteraction, true);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Sphere(position, radius), null, layerMask, queryTriggerInteraction) > 0;

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Sphere(position, radius), results, layerMask, queryTriggerInteraction);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(PxShape.Make(center, orientation, default, halfExtents, 0), results, mask, queryTriggerInteraction);

        /// The direction and distance that move colliderA (posed at positionA/rotationA) out of colliderB; false when apart.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = default;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            if (!Px.Penetration(colliderA.ShapeAt(positionA, rotationA), colliderB.ShapeAt(positionB, rotationB), out PxVec dir, out double dist))
                return false;
            direction = dir.ToVector3();
            distance = (float)dist;
            return true;
        }

        // ---- internals

        internal struct Hit
        {
            public Collider Collider;
            public double Distance;
            public PxVec Normal, Point;
        }

        static readonly List<Hit> s_Found = new List<Hit>();
        static readonly Comparison<Hit> s_ByDistance = (a, b) => a.Distance.CompareTo(b.Distance);

        static PxShape Sphere(Vector3 center, float radius) => PxShape.Make(center, default, default, default, radius);

        internal static bool Counts(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.enabled || !c.HasShape) return false;
            var go = c.gameObject;
            if (go == null || !go.activeInHierarchy || (mask & (1 << go.layer)) == 0) return false;
            return !c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        /// Fills s_Found with every collider the cast meets (those it starts in only when keepStartInside).
        internal static List<Hit> Sweep(in PxShape a, Vector3 direction, double maxDistance, int mask, QueryTriggerInteraction q,
            bool keepStartInside, Collider ignore = null)
        {
            s_Found.Clear();
            PxVec dir = new PxVec(direction);
            double len = dir.Mag;
            if (len < 1e-12 || !(maxDistance >= 0)) return s_Found;
            dir /= len;
            var all = Collider.s_All;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (ReferenceEquals(c, ignore) || !Counts(c, mask, q)) continue;
                PxShape b = c.WorldShape;
                if (!Px.SweptAabb(a, dir, maxDistance, b, 1e-3)) continue;
                if (!Px.Sweep(a, dir, maxDistance, b, out double t, out PxVec n, out PxVec p, out bool inside)) continue;
                if (inside && !keepStartInside) continue;
                s_Found.Add(new Hit { Collider = c, Distance = t, Normal = n, Point = p });
            }
            return s_Found;
        }

        static RaycastHit ToHit(in Hit h) => new RaycastHit
        {
            m_Collider = h.Collider, point = h.Point.ToVector3(), normal = h.Normal.ToVector3(), distance = (float)h.Distance
        };

        static int CastAll(in PxShape a, Vector3 direction, RaycastHit[] results, float maxDistance, int mask, QueryTriggerInteraction q, bool keepStartInside)
        {
            if (results == null) return 0;
            var found = Sweep(a, direction, maxDistance, mask, q, keepStartInside);
            // Unity leaves the order of cast results undefined; sorting them here is this stub's
            // own behavior.
            found.Sort(s_ByDistance); // nearest first, so a short buffer keeps the nearest hits
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = ToHit(found[i]);
            return n;
        }

        // Counts the colliders overlapping a (stops at the first one when results is null).
        static int Overlap(in PxShape a, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            var all = Collider.s_All;
            for (int i = 0; i < all.Count; i++)
            {
                if (results != null && n >= results.Length) break;
                Collider c = all[i];
                if (!Counts(c, mask, q)) continue;
                PxShape b = c.WorldShape;
                if (!Px.AabbOverlap(a, b, 1e-4) || !Px.Overlaps(a, b)) continue;
                if (results == null) return 1;
                results[n++] = c;
            }
            return n;
        }
    }
}
