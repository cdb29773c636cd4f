/*
 * Carries one tank's pose over the network. On the authoritative side, FixedUpdate sends position,
 * yaw, speed and turn rate at 30 Hz, except for menu bots. On other sides, OnRemoteState filters
 * states by sequence and teleport counter, estimates clock offset and jitter from arrival times,
 * and buffers snapshots. Update then renders the tank slightly in the past, interpolating between
 * the snapshots around that time or extrapolating briefly past the newest. ResetBuffer and Snap
 * restart this state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    [DisallowMultipleComponent]
    public sealed class TankSync : MonoBehaviour
    {
        public void ResetBuffer()
        {
            // m_LastSeq is left as is; clearing m_HaveSeq makes the next state accepted whatever
            // its number, and the offset window starts over.
            m_Buffer.Clear();
            m_HaveSeq = false;
            m_HaveOffset = false;
            m_OffsetCount = 0;
            m_OffsetHead = 0;
            m_SendTimer = 0f;
            m_RenderDelay = 0.1f;
            m_TargetDelay = 0.1f;
        }

        /// <summary>
        /// Once the buffer exceeds this count, the oldest snapshot is dropped.
        /// </summary>
        private const int MaxSnapshots = 48;

        // Bounds of the jitter-adaptive render delay.
        private const float RenderDelayMin = 0.08f;
        private const float RenderDelayMax = 0.2f;
        /// <summary>
        /// Size of the ring buffer of arrival offsets.
        /// </summary>
        private const int OffsetWindow = 64;

        /// <summary>
        /// Time is in the sender's clock.
        /// </summary>
        private struct Snapshot
        {
            public double Time;
            public Vector3 Position;
            public float Yaw;
            public float Speed;
            public float TurnRate;
        }

        private readonly List<Snapshot> m_Buffer = new List<Snapshot>(MaxSnapshots);

        // Recent (arrival - send time) samples. Their minimum is the clock offset;
        // the spread up to the 90th percentile sets the render delay.
        private readonly double[] m_Offsets = new double[OffsetWindow];
        private readonly double[] m_Sorted = new double[OffsetWindow];
        private int m_OffsetCount;
        private int m_OffsetHead;

        // Ordering: a stale or repeated sequence number is dropped.
        private ushort m_LastSeq;
        private bool m_HaveSeq;

        /// <summary>
        /// Current and target render delay; Update moves the current value toward the target.
        /// </summary>
        private float m_RenderDelay = 0.1f;
        private float m_TargetDelay = 0.1f;
        /// <summary>
        /// The offset used for rendering and the target it walks toward.
        /// </summary>
        private double m_ClockOffset;
        private double m_TargetOffset;
        private double m_LastArrival;
        private bool m_HaveOffset;

        public float RenderDelay { get { return m_RenderDelay; } }
        /// <summary>
        /// Infinite until the first state has been accepted.
        /// </summary>
        public float SecondsSinceLastSnapshot { get { return m_HaveSeq ? (float)(Time.timeAsDouble - m_LastArrival) : float.PositiveInfinity; } }

        private TankActor m_Actor;
        private float m_SendTimer;
        private ushort m_SendSeq;

        public void Snap(Vector3 position, float yaw)
        {
            // Emptying the buffer stops older snapshots from pulling the tank back; the pose goes
            // to both body and transform.
            m_Buffer.Clear();
            var rot = Quaternion.Euler(0f, yaw, 0f);
            var body = m_Actor.Body;
            if (body != null) { body.position = position; body.rotation = rot; }
            transform.SetPositionAndRotation(position, rot);
        }

        private void Awake()
        {
            m_Actor = GetComponent<TankActor>();
        }

        private void FixedUpdate()
        {
            // Send at 30 Hz. The timer keeps the remainder but never banks more
            // than one interval, so a late step never sends a burst.
            if (!m_Actor.IsBound || !m_Actor.HasAuthority || m_Actor.Kind == TankKind.MenuBot || !GameFlow.InSession) return;
            m_SendTimer += Time.fixedDeltaTime;
            const float interval = 1f / 30f;
            // The 0.0001 tolerance absorbs float rounding. Example with a 0.02 s fixed step: the
            // timer reaches 0.04, sends, and keeps 0.0067. A stalled timer of 0.1 keeps only
            // 0.0333, so just one extra send follows.
            if (m_SendTimer + 0.0001f < interval) return;
            m_SendTimer = Mathf.Min(m_SendTimer - interval, interval); // never bank a burst

            var motor = m_Actor.Motor;
            var state = new TankState
            {
                ActorId  = m_Actor.ActorId,
                Seq      = ++m_SendSeq,
                Time     = Time.timeAsDouble,
                Position = m_Actor.Body.position,
                Yaw      = motor.Yaw,
                Speed    = motor.Speed,
                TurnRate = motor.TurnRate,
                Alive    = m_Actor.IsAlive,
                Teleport = m_Actor.TeleportCounter,
            };
            MatchClient.SendState(state);
        }

        internal void OnRemoteState(in TankState state)
        {
            if (m_Actor.HasAuthority) return;

            // Ordering
            if (m_HaveSeq && (short)(state.Seq - m_LastSeq) <= 0) return;

            // The sequence check above is wrap-aware through the short cast. After 65535, a state
            // numbered 2 counts as newer (difference 3), while a repeat gives 0 and is dropped.
            bool firstState = !m_HaveSeq;
            m_HaveSeq = true;
            m_LastSeq = state.Seq;

            double wall = Time.timeAsDouble;
            // Recorded before the teleport check, so a state dropped below still counts as an
            // arrival and its sequence as seen.
            m_LastArrival = wall;

            // A newer teleport counter is adopted and the buffer restarts; an older
            // one (a backwards step) drops the state.
            byte delta = (byte)(state.Teleport - m_Actor.TeleportCounter);
            // A byte difference of 1..127 means newer. Example: local 250 and state 3 give 9,
            // which is adopted; local 5 and state 3 give 254, which is dropped. The first state is
            // adopted regardless.
            if (delta != 0)
            {
                if (firstState || delta < 128)
                {
                    m_Actor.AdoptTeleportCounter(state.Teleport);
                    m_Buffer.Clear();
                }
                else return;
            }

            // The sender-to-local clock difference plus transit time; the smallest value in the
            // window is taken as the offset with the least delay.
            double offset = wall - state.Time;
            m_Offsets[m_OffsetHead] = offset;
            m_OffsetHead = (m_OffsetHead + 1) % OffsetWindow;
            m_OffsetCount = Mathf.Min(m_OffsetCount + 1, OffsetWindow);

            System.Array.Copy(m_Offsets, m_Sorted, m_OffsetCount);
            System.Array.Sort(m_Sorted, 0, m_OffsetCount);
            double min = m_Sorted[0];
            // Example: with 64 samples the index is (int)57.6 = 57.
            double p90 = m_Sorted[Mathf.Min(m_OffsetCount - 1, (int)(m_OffsetCount * 0.9f))];
            m_TargetOffset = min;
            // The jitter spread plus 0.05, clamped; a spread of 0.02 gives 0.07, which is raised
            // to 0.08.
            m_TargetDelay = Mathf.Clamp(0.05f + (float)(p90 - min), RenderDelayMin, RenderDelayMax);
            // The first sample is adopted at once; later changes are eased in by Update.
            if (!m_HaveOffset) { m_ClockOffset = min; m_RenderDelay = m_TargetDelay; m_HaveOffset = true; }

            var snapshot = new Snapshot
            {
                Time     = state.Time,
                Position = new Vector3(state.Position.x, SceneRefs.TankRootY, state.Position.z),
                Yaw      = state.Yaw,
                Speed    = state.Speed,
                TurnRate = state.TurnRate,
            };
            // When the buffer is empty, either at the start or after a teleport clears it, the
            // tank is placed directly at this state.
            if (m_Buffer.Count == 0) Snap(snapshot.Position, snapshot.Yaw);
            m_Buffer.Add(snapshot);
            if (m_Buffer.Count > MaxSnapshots) m_Buffer.RemoveAt(0);
        }

        private void Update()
        {
            if (m_Actor == null || m_Actor.HasAuthority || m_Buffer.Count == 0) return;
            // Capping dt limits how far the offset and delay move after a long frame.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);

            // The clock offset walks toward its target; a large error jumps.
            double clockError = m_TargetOffset - m_ClockOffset;
            // The offset slews by at most 0.08 s per second of frame time; an error above 0.3 s
            // jumps at once.
            if (System.Math.Abs(clockError) > 0.3) m_ClockOffset = m_TargetOffset;
            else { double maxStep = 0.08 * dt; m_ClockOffset += System.Math.Max(-maxStep, System.Math.Min(maxStep, clockError)); }
            // The render delay eases at 0.08 s per second, reusing the lower bound as a rate.
            m_RenderDelay = Mathf.MoveTowards(m_RenderDelay, m_TargetDelay, RenderDelayMin * dt);

            // Render time in the sender's clock, set back by the render delay.
            double t = Time.timeAsDouble - m_ClockOffset - m_RenderDelay;
            // Drops snapshots whose successor is at or before t, so index 0 is the last one not
            // after t, or the oldest if t precedes all of them.
            while (m_Buffer.Count >= 2 && m_Buffer[1].Time <= t)
                m_Buffer.RemoveAt(0);
            Vector3 pos;
            float yaw;
            Snapshot prev = m_Buffer[0];
            if (t <= prev.Time || m_Buffer.Count == 1)
            {
                if (t <= prev.Time) { pos = prev.Position; yaw = prev.Yaw; }
                else
                {
                    // Dead reckoning past the newest state, at most a quarter second.
                    float ahead = Mathf.Min((float)(t - prev.Time), 0.25f);
                    yaw = prev.Yaw + prev.TurnRate * ahead;
                    // Uses the yaw at the midpoint of the interval to approximate the arc.
                    // Example: yaw 0, turn rate 90, speed 10 and ahead 0.2 move the tank 2 units
                    // along yaw 9 and end at yaw 18.
                    pos = prev.Position + Quaternion.Euler(0f, prev.Yaw + prev.TurnRate * ahead * 0.5f, 0f) * Vector3.forward * (prev.Speed * ahead);
                    pos = ClampToArena(pos);
                }
            }
            else
            {
                Snapshot next = m_Buffer[1];
                // The guarded divisor keeps equal timestamps from dividing by zero.
                float frac = (float)((t - prev.Time) / System.Math.Max(0.0001, next.Time - prev.Time));
                pos = Vector3.Lerp(prev.Position, next.Position, frac);
                yaw = Mathf.LerpAngle(prev.Yaw, next.Yaw, frac);
            }

            var rot = Quaternion.Euler(0f, yaw, 0f);
            transform.SetPositionAndRotation(pos, rot);
            var body = m_Actor.Body;
            // Pose is written straight to body and transform every frame, not through
            // MovePosition.
            if (body != null) { body.position = pos; body.rotation = rot; }
        }

        private static Vector3 ClampToArena(Vector3 p)
        {
            // Uses the same 1-unit inset from the play-area edges as TankMotor.
            var b = SceneRefs.PlayArea;
            p.x = Mathf.Clamp(p.x, b.xMin + 1f, b.xMax - 1f);
            p.z = Mathf.Clamp(p.z, b.yMin + 1f, b.yMax - 1f);
            return p;
        }
    }
}
