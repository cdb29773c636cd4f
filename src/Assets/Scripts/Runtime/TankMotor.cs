using UnityEngine;

namespace WeTank
{
    [DisallowMultipleComponent]
    public sealed class TankMotor : MonoBehaviour
    {
        public float Speed { get; private set; }
        public float TurnRate { get; private set; }
        public float Yaw { get; private set; }

        // Walls are whatever sits on the solid layer mask.
        private TankActor m_Actor;
        private Rigidbody m_Body;

        // Gap kept between the swept box and a wall it runs into.
        private const float Skin = 0.04f;

        // A turn that has to be pushed out of solids by more than this is refused.
        private const float MaxRotationPush = 0.6f;
        private Vector3 m_CastCenter;
        private Vector3 m_CastHalfExtents;
        private Vector3 m_HullLocalPos;
        private Quaternion m_HullLocalRot = Quaternion.identity;
        /// <summary>
        /// Shared by every motor. A cast or overlap reads at most 24 results.
        /// </summary>
        private static readonly RaycastHit[] s_Hits = new RaycastHit[24];
        private static readonly Collider[] s_Overlaps = new Collider[24];

        private void Awake()
        {
            m_Actor = GetComponent<TankActor>();
            m_Body = GetComponent<Rigidbody>();
        }

        internal void Configure(BoxCollider hull)
        {
            var s = SceneRefs.Shape;
            // The footprint shrinks slightly on X/Z; the height is cut to 60 %.
            m_CastHalfExtents = new Vector3(s.BoxHalfExtents.x - 0.02f, s.BoxHalfExtents.y * 0.6f, s.BoxHalfExtents.z - 0.02f);
            // Raised a fifth of the height, clear of the floor.
            m_CastCenter = s.BoxCenter + Vector3.up * (s.BoxHalfExtents.y * 0.2f);
            if (hull != null)
            {
                // The hull pose is stored relative to the root, so Depenetrate can place the hull
                // at a trial pose without moving the transform.
                m_HullLocalPos = transform.InverseTransformPoint(hull.transform.position);
                m_HullLocalRot = Quaternion.Inverse(transform.rotation) * hull.transform.rotation;
            }
        }

        public void ResetFromTransform()
        {
            // The body rotation is preferred when a body exists.
            Yaw = (m_Body != null ? m_Body.rotation : transform.rotation).eulerAngles.y;
            Stop();
        }

        public void Stop()
        {
            Speed = 0f;
            TurnRate = 0f;
        }

        public void Teleport(Vector3 position, float yaw)
        {
            Yaw   = yaw;
            Stop();
            var rot = Quaternion.Euler(0f, yaw, 0f);
            if (m_Body != null) { m_Body.position = position; m_Body.rotation = rot; }
            transform.SetPositionAndRotation(position, rot);
        }

        internal void Step(TankCommand cmd, float dt)
        {
            // Pose is grounded every step: no vertical motion input or state.
            Vector3 basePos = m_Body.position;
            basePos.y = SceneRefs.TankRootY;

            // A full turn input is 115 degrees per second.
            TurnRate = Mathf.Clamp(cmd.Turn, -1f, 1f) * 115f;
            float proposedYaw = Yaw + TurnRate * dt;
            var rot = Quaternion.Euler(0f, proposedYaw, 0f);

            // A turn that needs a large push out of solids is refused and the old yaw kept.
            Vector3 pos = Depenetrate(basePos, rot, out float turnPush);
            // For example, a turn needing a total push of 0.7 is refused, while one needing 0.5 is
            // kept along with that push.
            if (turnPush > MaxRotationPush)
            {
                TurnRate = 0f;
                rot  = Quaternion.Euler(0f, Yaw, 0f);
                pos  = Depenetrate(basePos, rot, out _);
            }
            else { Yaw = Mathf.Repeat(proposedYaw, 360f); }

            float throttle = Mathf.Clamp(cmd.Throttle, -1f, 1f);
            // Top speed is 10 forward and 7 in reverse. At 45 per second, going from 0 to 10 takes
            // about 0.22 s.
            float target = throttle >= 0f ? throttle * 10f : throttle * 7f;
            Speed = Mathf.MoveTowards(Speed, target, 45f * dt);

            Vector3 delta = rot * Vector3.forward * (Speed * dt);
            pos = SweepMove(pos, rot, delta, out bool blocked);
            // Speed is zeroed only when blocked with no throttle; with throttle held against a
            // wall it stays at the target.
            if (blocked && Mathf.Abs(target) < 0.01f) Speed = 0f;

            var b = SceneRefs.PlayArea;
            // The clamp keeps the tank 1 inside the play area; the Rect's y range is world z.
            pos.x = Mathf.Clamp(pos.x, b.xMin + 1f, b.xMax - 1f);
            pos.z = Mathf.Clamp(pos.z, b.yMin + 1f, b.yMax - 1f);

            m_Body.MovePosition(pos);
            m_Body.MoveRotation(rot);
        }

        // Up to three sweeps. Each blocked sweep advances to the skin gap, then
        // removes the motion into the surface's normal and slides along it.
        private Vector3 SweepMove(Vector3 p, Quaternion rot, Vector3 delta, out bool blocked)
        {
            blocked = false;
            for (int i = 0; i < 3; i++)
            {
                float dist = delta.magnitude;
                if (dist < 0.00001f) break;
                Vector3 dir = delta / dist;
                // The cast reaches Skin further so that a wall already within the gap still counts
                // as a hit.
                if (!CastBox(p, rot, dir, dist + Skin, out RaycastHit hit)) { p += delta; break; }
                blocked = true;
                // Already touching (distance at the skin) advances nothing and still slides.
                float advance = Mathf.Max(0f, hit.distance - Skin);
                p += dir * advance;
                Vector3 n = hit.normal;
                n.y = 0f;                       // the floor is not a wall to slide along
                // A purely vertical normal leaves nothing to slide along, so the move ends there.
                if (n.sqrMagnitude < 0.0001f) break;
                n.Normalize();
                Vector3 rest = delta - dir * advance;
                // For example, delta (1,0,1) into a wall with normal (0,0,-1) and no advance
                // leaves (1,0,0), which slides along the wall.
                delta = rest - n * Vector3.Dot(rest, n);
            }
            return p;
        }

        private bool CastBox(Vector3 p, Quaternion rot, Vector3 dir, float maxDistance, out RaycastHit best)
        {
            best = default(RaycastHit);
            int n = Physics.BoxCastNonAlloc(p + rot * m_CastCenter, m_CastHalfExtents, dir, s_Hits, rot, maxDistance, SceneRefs.SolidMask, QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_Hits[i];
                if (h.distance <= 0f || Ignore(h.collider)) continue; // started embedded: left to Depenetrate
                if (h.distance < bestDist) { bestDist = h.distance; best = h; any = true; }
            }
            return any;
        }

        // Pushes the hull out of overlapping solids, horizontally only, in up to
        // three passes; reports the total push.
        private Vector3 Depenetrate(Vector3 p, Quaternion rot, out float totalPush)
        {
            totalPush = 0f;
            // Without a hull no push is reported, so turns are never refused.
            if (m_Actor.Hull == null) return p;
            for (int i = 0; i < 3; i++)
            {
                int n = Physics.OverlapBoxNonAlloc(p + rot * m_CastCenter, m_CastHalfExtents, s_Overlaps, rot, SceneRefs.SolidMask, QueryTriggerInteraction.Ignore);
                bool resolved = false;
                Vector3 origin    = p + rot * m_HullLocalPos;
                Quaternion hullRot = rot * m_HullLocalRot;
                for (int k = 0; k < n; k++)
                {
                    var c = s_Overlaps[k];
                    if (Ignore(c)) continue;
                    // Penetration is measured with the hull placed at the trial pose, not at its
                    // current transform.
                    if (!Physics.ComputePenetration(m_Actor.Hull, origin, hullRot, c, c.transform.position, c.transform.rotation, out var dir, out var dist)) continue;
                    dir.y = 0f;
                    if (dir.sqrMagnitude < 0.000001f) continue;
                    // The extra 0.001 leaves the hull just clear of contact rather than touching.
                    Vector3 push = dir.normalized * (dist + 0.001f);
                    p      += push;
                    origin += push;
                    totalPush += push.magnitude;
                    resolved = true;
                }
                // A pass that pushes nothing ends the loop; there are at most three passes.
                if (!resolved) break;
            }
            return p;
        }

        // Ignored: nothing, triggers, disabled colliders, the floor, this tank,
        // dead tanks and tanks of the other kind (menu bot versus player).
        private bool Ignore(Collider c)
        {
            if (c == null || c.isTrigger || !c.enabled) return true;
            if (c == SceneRefs.Floor) return true;

            var other = TankActor.FromCollider(c);
            if (other == m_Actor) return true;
            // Colliders that are not tanks count as solid. Live tanks of the same kind block;
            // tanks of the other kind never do.
            return other != null && (!other.IsAlive || (other.Kind == TankKind.MenuBot) != (m_Actor.Kind == TankKind.MenuBot));
        }
    }
}
