using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The behaviour of a computer tank. The brain is just another `ITankInput`: every tick it
    /// looks at the world (the registry, the feelers, the bullet probe), fills a `TankCommand`,
    /// and the tank's own code carries it out exactly as it does for a player.
    ///
    /// Every tick does at most one bounded job, rotating between them: one feeler fan (three
    /// sphere casts, cached for the following ticks), one visibility probe of the current
    /// target, one visibility probe of another enemy, or one bank-shot evaluation.
    /// The target is remembered for a second after the last sighting. Any exception is caught
    /// and logged once, and the tank then simply brakes.
    /// </summary>
    public sealed class TankBrain : ITankInput
    {
        // ---- skill tables — all the difficulty setting is, per level
        //                     0 Recruit, 1 Regular, 2 Veteran ---------------

        readonly static float[] s_FireTolerance = { 10f, 6f, 3.5f };  // degrees; sloppier = fires early
        readonly static float[] s_MinFireInterval = { 1.4f, 0.9f, 0.5f }; // seconds between own shots
        readonly static float[] s_DodgeChance = { 0.30f, 0.6f, 0.9f };  // chance to react to a shell or bomb
        readonly static float[] s_ReactionDelay = { 0.45f, 0.25f, 0.1f };  // seen -> acts
        /// <summary>
        /// Index into every s_ skill table; the constructor clamps it to 0..2, so the tables need
        /// exactly three entries.
        /// </summary>
        public readonly int Skill;
        readonly static float[] s_AimNoise = { 7f, 3.5f, 1.2f }; // degrees, refreshed often so the aim wanders
        readonly static float[] s_LeadFactor = { 0.35f, 0.8f, 1f }; // how much of [v*t] it aims at
        readonly static float[] s_StrafeMin = { 0.8f, 0.5f, 0.3f };  // pause after a shot, seconds
        readonly static float[] s_StrafeMax = { 1.5f, 1.1f, 0.8f };  // ... and upper bound
        readonly static float[] s_BombChance = { 0.2f, 0.4f, 0.65f }; // roll when a bomb is worth planting

        /// <summary>
        /// One hit buffer shared by every brain and by both the sphere and box casts. Read it
        /// straight after the cast that filled it. At most 16 hits per cast are seen.
        /// </summary>
        static readonly RaycastHit[] s_Hits = new RaycastHit[16];

        /// <summary>
        /// Created on the first Think, before any call to Range, and seeded from the actor id, so a
        /// given tank always draws the same sequence.
        /// </summary>
        System.Random m_Random;
        bool m_LoggedError;
        int m_PhaseOffset;   // staggers the four per-frame jobs across different ticks
        int m_Step;          // which of the four jobs runs this frame
        float m_LastCallTime;// detects a gap between two calls
        /// <summary>
        /// Stored at the width of TeleportCounter. Any change, including wrap-around, counts as a
        /// teleport.
        /// </summary>
        byte  m_LastTeleport;// a teleport means the tank's picture is gone
        TankActor m_LastTank; // a new tank means this brain is starting fresh

        // the authored command of the previous tick, i.e. what the hull is doing right now
        float m_LastThrottle;
        float m_LastTurn;

        // ---- thinking: which tank to want, and what it was seen doing ---------
        readonly List<TankActor> m_Enemies
            = new List<TankActor>(CacheSize);
        int m_ScanIndex;            // step 2 looks at one other tank per frame, round-robin
        TankActor m_Target;         // the enemy this tank is currently fighting
        float m_NextRetargetTime;
        float m_TargetLastSeen;          // last time its line of sight was clear
        bool m_HasTargetSample;
        Vector3 m_TargetLastPos;
        float m_TargetLastTime;
        Vector3 m_TargetVelocity;        // from successive samples, clamped
        float m_AimNoise;
        float m_NextNoiseTime;

        // a small cache of recent line-of-sight results for the other tanks; it also tells
        // when a tank has just come into view
        const int CacheSize = 8;
        /// <summary>
        /// Parallel arrays indexed by slot. A slot belongs to one tank until AcquireSlot hands it
        /// to another.
        /// </summary>
        readonly TankActor[] m_SeenTank = new TankActor[CacheSize];
        readonly bool[] m_SeenVisible = new bool[CacheSize];
        readonly float[] m_SeenTime = new float[CacheSize];
        readonly float[] m_SeenSince = new float[CacheSize]; // when this run of sightings began

        float m_LastShotTime;
        float m_NextFireProbeTime;

        // the best bank shot found so far, one wall evaluated per think step
        bool m_BankValid;
        int m_BankWall;
        Vector3 m_BankMirror;
        float m_BankTotal;
        float m_BankTime;
        int m_BankScanWall;

        bool m_Aiming;                  // currently standing and aiming
        float m_TacticUntil;
        float m_StrafeSign = 1f;
        float m_NextStrafeFlip;

        // the free reach of the fan last thrown, along the direction the hull was heading
        // at the time; valid for FeelerMaxAge after that moment
        float m_FreeLeft = FeelerSideLength;
        float m_FreeCenter = FeelerLength;
        float m_FreeRight = FeelerSideLength;
        float m_FeelerTime;
        float m_FeelerSign = 1f;

        // obstacle state with hysteresis — set on the block, honoured until AvoidUntil so the
        // command can't chatter frame to frame between steering off it and ramming it
        float m_AvoidUntil;
        float m_AvoidSign = 1f;
        float m_DetourUntil;           // keep steering off it a while
        float m_NoReverseUntil;
        float m_DodgeStart;            // reaction delay: the act window opens here…
        float m_DodgeUntil;
        Vector3 m_DodgeDir;
        /// <summary>
        /// Ring buffer of shells already rolled for. The bounce count is kept alongside, so a shell
        /// that bounces gets rolled again.
        /// </summary>
        readonly BulletSystem.LiveBullet[] m_Judged = new BulletSystem.LiveBullet[JudgedSize];
        readonly int[] m_JudgedBounces = new int[JudgedSize];
        int m_JudgedNext;

        // bombs already decided on, so the decision isn't rolled again every tick
        readonly BombSystem.LiveBomb[] m_JudgedBombs = new BombSystem.LiveBomb[JudgedBombSize];
        int m_JudgedBombNext;

        float m_NextBombCheck;         // how often it considers dropping a bomb
        float m_BombBackoffUntil;      // backing away from a bomb beside the hull
        float m_BombBackoffThrottle;
        float m_BombBackoffStart;
        Vector3 m_BombBackoffFrom;     // where the backoff started, for the stall test
        float m_BombBackoffBlockedUntil;

        // unstick
        Vector3 m_StuckPos;
        float m_StuckCheckTime;
        float m_ThrottleSum;
        float m_ThrottleSigned;
        int   m_ThrottleSamples;
        float m_TurnBlockedTime;       // hull wants to turn and isn't turning
        float m_UnstickUntil;
        float m_UnstickThrottle;
        float m_UnstickTurn;

        // wander
        bool m_HasWaypoint;
        Vector3 m_Waypoint;
        float m_WaypointUntil;

        // random range from the bot's own seeded stream
        float Range(float min, float max)
        {
            return min + (float)m_Random.NextDouble() * (max - min);
        }

        public TankBrain(int skill)
        {
            // Out-of-range skills fall back to Recruit or Veteran instead of indexing past the
            // tables.
            Skill = Mathf.Clamp(skill, 0, 2);
        }

        const float PreferredMin = 18f;
        const float PreferredMax = 35f;
        const float AreaMargin = 6f;
        const float WaypointMargin = 10f;
        const float WaypointReached = 5f;

        const float TurnGain = 25f;   // deg of heading error per unit authored turn
        const float TurnDeadzone = 0.6f; // ignore heading error below this — no dithering when aimed
        const float ReverseAbove = 100f; // past this heading error the hull backs instead of turning
        /// <summary>
        /// Larger than any DeltaAngle result (at most 180), so Steer never chooses to reverse with
        /// this gate.
        /// </summary>
        const float NeverReverse = 181f;
        const float FeelerLength = 12f;
        const float FeelerSideLength = 9.5f;
        const float FeelerRadius = 1.2f;
        const float FeelerAngle = 35f;
        const float FeelerMaxAge = 0.15f;
        const float BlockedDistance = 7.5f;
        const float SideDistance = 5.5f;
        const float TightDistance = 3f;
        const float BoxedDistance = 4f;

        const float RetargetInterval = 0.5f;
        const float TargetSwitchMargin = 6f;
        const float TargetFresh = 0.3f;
        const float TargetMemory = 1f;
        const float VisibilityMaxAge = 1f;
        const float BankMaxAge = 0.5f;
        const float AimTimeout = 2f;
        const float DodgeHorizon = 1.2f;
        const float DodgeMiss = 5f;
        const float DodgeDuration = 0.6f;
        const int JudgedSize = 6;

        const float StuckWindow = 1.5f;
        const float StuckDistance = 0.5f;
        const float UnstickDuration = 0.8f;
        const float TurnBlockedLimit = 0.6f;
        const float ResetGap = 0.25f;
        const float BombCheckInterval = 0.4f;
        const float BombChaseRange = 16f;
        const float BombLookAhead = 11f;
        const float BombFleeFuse = 2f; 
        const float BombBackoff = 0.5f;
        const float TurnLookAhead = 0.25f; // seconds of the turn looked ahead
        const float TurnBombMargin = 0.5f;
        const int JudgedBombSize = 4;

        public TankCommand ReadCommand(TankActor tank)
        {
            // A throw here would stop the tank from moving for the rest of the match, so any
            // failure is logged once and the tank brakes.
            if (tank == null || tank.Motor == null)
            {
                // The default command is zero throttle, zero turn, no fire and no bomb.
                return default;
            }
            try
            {
                // Only the first exception is logged. Later ones still return the zero command but
                // stay silent.
                return Think(tank);
            }
            catch (System.Exception e)
            {
                if (!m_LoggedError)
                {
                    m_LoggedError = true;
                    Debug.LogWarning($"[WeTank] TankBrain failed for {tank.name}: {e}");
                }
                return default;
            }
        }

        // ------------------------------------------------------------ think

        TankCommand Think(TankActor tank)
        {
            float now = Time.time;
            if (m_Random == null)
            {
                // Seeding per actor keeps each bot's rolls independent of the others and
                // repeatable for the same tank.
                m_Random = new System.Random(tank.ActorId * 7919 + 104729);
                // ActorId & 3 is 0..3. Bots with different offsets run their feeler casts and
                // probes on different ticks.
                m_PhaseOffset = tank.ActorId & 3;
                m_StrafeSign = m_Random.NextDouble() < 0.5 ? -1f : 1f;
                ResetTransient(tank, now);
            }
            else if (now - m_LastCallTime > ResetGap
                  || tank.TeleportCounter != m_LastTeleport
                  || tank != m_LastTank)
            {
                ResetTransient(tank, now);
            }
            m_LastCallTime = now;
            m_LastTeleport = tank.TeleportCounter;
            m_LastTank = tank;

            Vector3 pos = Flat(tank.Position);
            float yaw = tank.Motor.Yaw;
            bool menuWorld = tank.Kind == TankKind.MenuBot;

            CollectEnemies(tank, menuWorld);
            UpdateTarget(pos, now);
            TrackTarget(now);
            UpdateNoise(now);

            // ---- the frame's work: one job per tick, rotating --------
            int step = (m_Step++ + m_PhaseOffset) & 3;
            switch (step)
            {
                case 0:
                    CastFeelers(tank, pos, yaw, menuWorld, now);
                    break;
                case 1:
                    if (m_Target != null)
                    {
                        RefreshVisibility(tank, m_Target, now);
                    }
                    break;
                case 2:
                    ScanNextEnemy(tank, now);
                    break;
                default:
                    // bank shots only for Veteran, and only when the target isn't in sight
                    if (Skill >= 2 && m_Target != null && !TargetVisible(now))
                    {
                        EvaluateBankShot(tank, pos, now);
                    }
                    break;
            }

            // Aim is computed before the driving, because Engage steers toward aimYaw and WantFire
            // checks the hull against it.
            bool hasShot = ComputeAim(pos, now, out float aimYaw, out float aimDistance, out bool bank);
            // UpdateDodge runs first. A shell dodge it starts sets m_DodgeUntil, and that makes
            // FleeBombs skip this tick.
            UpdateDodge(tank, pos, menuWorld, now);
            FleeBombs(tank, pos, menuWorld, now);

            float throttle, turn;
            // Priority order: unstick, then a dodge whose reaction delay has passed, then
            // fighting, then wandering.
            if (now < m_UnstickUntil)
            {
                throttle = m_UnstickThrottle;
                turn = m_UnstickTurn;
            }
            else if (now >= m_DodgeStart && now < m_DodgeUntil)
            {
                Steer(yaw, m_DodgeDir, 90f, now, out throttle, out turn);
                Avoid(pos, now, ref throttle, ref turn);
            }
            else if (m_Target != null)
            {
                Engage(tank, pos, yaw, now, hasShot, aimYaw, bank, out throttle, out turn);
            }
            else
            {
                Wander(pos, yaw, now, out throttle, out turn);
            }

            // the last word before the driving goes out: a bomb in the lane is avoided, and a hull pivoting into one is stopped.
            AvoidBombs(tank, pos, yaw, menuWorld, now, ref throttle, ref turn);
            GuardTurnNearBombs(tank, pos, yaw, menuWorld, ref turn);

            // DetectStuck sees the throttle before clamping. Its average only compares against
            // 0.4, and its sum only uses the sign.
            DetectStuck(tank, pos, now, throttle);

            bool firePlan = hasShot && WantFire(tank, pos, yaw, now, aimYaw, aimDistance, bank);
            bool dropPlan = WantBomb(tank, pos, yaw, now);

            // Stored after clamping. Next tick's feeler direction, reverse hysteresis, bomb rolls
            // and stuck test all read these values.
            throttle = Mathf.Clamp(throttle, -1f, 1f);
            turn = Mathf.Clamp(turn, -1f, 1f);
            m_LastThrottle = throttle;
            m_LastTurn = turn;
            return new TankCommand { Throttle = throttle, Turn = turn, Fire = firePlan, DropBomb = dropPlan };
        }

        void ResetTransient(TankActor tank, float now)
        {
            m_Aiming = false;
            m_TacticUntil = now + Range(0.2f, 0.6f);
            m_NextStrafeFlip = now + Range(1.5f, 3.5f);
            m_DodgeStart = 0f;
            m_DodgeUntil = 0f;
            m_UnstickUntil = 0f;
            m_TurnBlockedTime = 0f;
            // so the first frame's `Avoid` doesn't see state from a previous life and steer off something that isn't there.
            m_AvoidUntil = -99f;
            m_DetourUntil = 0f;
            m_NoReverseUntil = 0f;
            // Puts the feeler time far in the past so FeelersFresh is false until the first fan
            // after a reset.
            m_FeelerTime = -99f;
            m_LastThrottle = 0f;
            m_LastTurn = 0f;
            m_HasWaypoint = false;
            m_BankValid = false;
            m_HasTargetSample = false;
            m_TargetVelocity = Vector3.zero;
            // -99 makes the memory test (now - seen <= 1s) fail until the target is actually seen.
            m_TargetLastSeen = -99f;
            m_NextRetargetTime = 0f;
            m_NextFireProbeTime = 0f;
            m_NextNoiseTime = 0f;
            // stagger the very first shot so a newly added bot doesn't fire immediately.
            m_LastShotTime = now - s_MinFireInterval[Skill] + 0.4f;
            for (int i = 0; i < CacheSize; i++)
            {
                m_SeenTank[i] = null;
                m_SeenVisible[i] = false;
                m_SeenTime[i] = -99f;
            }
            for (int i = 0; i < JudgedSize; i++)
            {
                m_Judged[i] = null;
            }
            ForgetJudgedBombs();
            m_BombBackoffUntil = 0f;
            m_BombBackoffBlockedUntil = 0f;
            m_NextBombCheck = now + Range(0.5f, 1.5f);
            ResetStuckWindow(Flat(tank.Position), now);
        }

        void CollectEnemies(TankActor tank, bool menuWorld)
        {
            m_Enemies.Clear();
            IReadOnlyList<TankActor> all = ActorRegistry.All;
            for (int i = 0; i < all.Count; i++)
            {
                TankActor other = all[i];
                if (other == null || ReferenceEquals(other, tank) || !other.IsAlive || !other.IsBound)
                {
                    continue;
                }
                // menu tanks only fight menu tanks, match tanks only match tanks
                if ((other.Kind == TankKind.MenuBot) != menuWorld)
                {
                    continue;
                }
                // No team test: every other live, bound tank of the same world counts as an enemy.
                m_Enemies.Add(other);
            }
        }

        bool IsEnemy(TankActor t)
        {
            for (int i = 0; i < m_Enemies.Count; i++)
            {
                if (ReferenceEquals(m_Enemies[i], t))
                {
                    return true;
                }
            }
            return false;
        }

        // picks the nearest enemy, preferring visible and unprotected ones; the current target
        // gets a margin so it isn't dropped for a marginally closer one
        void UpdateTarget(Vector3 pos, float now)
        {
            // m_Target is kept only while it is still in this tick's enemy list. A dead, unbound,
            // destroyed or other-world tank fails IsEnemy.
            bool haveTarget = m_Target != null && IsEnemy(m_Target);
            // The reference check clears a target that compares equal to null but still holds a
            // reference, so no stale object is kept.
            if (!haveTarget && !ReferenceEquals(m_Target, null))
            {
                SetTarget(null, now);
            }
            if (haveTarget && now < m_NextRetargetTime)
            {
                return;
            }
            // The interval is jittered to 0.4–0.6s so bots re-pick at different moments.
            m_NextRetargetTime = now + RetargetInterval + Range(-0.1f, 0.1f);

            TankActor best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < m_Enemies.Count; i++)
            {
                TankActor enemy = m_Enemies[i];
                bool latched = haveTarget && ReferenceEquals(enemy, m_Target);
                bool visible = latched
                    ? (now - m_TargetLastSeen) <= TargetMemory
                    : CachedVisible(enemy, now, TargetMemory);
                float score = (Flat(enemy.Position) - pos).magnitude;
                if (!visible)
                {
                    // +1000 puts every unseen tank behind every seen one, as long as the seen ones
                    // are within 1000 units.
                    score += 1000f;
                }
                if (enemy.IsProtected)
                {
                    // A protected tank must be 25 units closer than an unprotected one to win.
                    score += 25f;
                }
                if (latched)
                {
                    // For example, if the current target is at 30 and a newcomer at 25, the scores
                    // are 24 and 25, so the current target stays.
                    score -= TargetSwitchMargin;
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = enemy;
                }
            }

            if (!ReferenceEquals(best, m_Target))
            {
                SetTarget(best, now);
            }
        }

        void SetTarget(TankActor target, float now)
        {
            m_Target = target;
            m_HasTargetSample = false;
            m_TargetVelocity = Vector3.zero;
            m_BankValid = false;
            m_Aiming = false;
            // The new target's last-seen time is seeded from the cache, so a tank already in view
            // doesn't start as forgotten.
            m_TargetLastSeen = target != null && CachedVisible(target, now, VisibilityMaxAge) ? now : -99f;
        }

        // estimates the target's velocity from successive positions
        void TrackTarget(float now)
        {
            if (m_Target == null)
            {
                m_HasTargetSample = false;
                return;
            }
            Vector3 p = Flat(m_Target.Position);
            if (m_HasTargetSample)
            {
                float dt = now - m_TargetLastTime;
                // A gap over 0.25s since the last sample makes the position difference useless as
                // a velocity.
                if (dt > 0.25f)
                {
                    m_TargetVelocity = Vector3.zero; // lost it for a while — nothing trustworthy to extrapolate from
                }
                else if (dt > 1e-4f)
                {
                    // dt must exceed 1e-4 so two calls at the same time can't divide by (almost)
                    // zero.
                    Vector3 raw = (p - m_TargetLastPos) / dt;
                    // A jump faster than 20 units/s is treated as a teleport or respawn, not
                    // movement, and resets the estimate.
                    if (raw.sqrMagnitude > 20f * 20f)
                    {
                        m_TargetVelocity = Vector3.zero;
                    }
                    else
                    {
                        // Each sample moves the estimate 20% toward the raw value, capped at 11
                        // units/s. A steady 10 units/s reaches about 8.9 after ten samples.
                        m_TargetVelocity = Vector3.ClampMagnitude(
                            Vector3.Lerp(m_TargetVelocity, raw, 0.2f), 11f);
                    }
                }
            }
            m_TargetLastPos = p;
            m_TargetLastTime = now;
            m_HasTargetSample = true;
        }

        void ScanNextEnemy(TankActor tank, float now)
        {
            int count = m_Enemies.Count;
            if (count == 0)
            {
                return;
            }
            // one round-robin step per frame, skipping the target, which step 1 already refreshes
            for (int tried = 0; tried < 2; tried++)
            {
                // % count also keeps the index valid when the enemy list has shrunk since the last
                // tick.
                m_ScanIndex = (m_ScanIndex + 1) % count;
                TankActor other = m_Enemies[m_ScanIndex];
                // With one enemy the target itself is scanned. With more, one extra step skips it,
                // so at most two indices are tried.
                if (count > 1 && ReferenceEquals(other, m_Target))
                {
                    continue; 
                }
                RefreshVisibility(tank, other, now);
                return;
            }
        }

        void RefreshVisibility(TankActor tank, TankActor enemy, float now)
        {
            bool visible = LineOfSight(tank, enemy);
            int slot = AcquireSlot(enemy);
            // A visible flag older than VisibilityMaxAge counts as not visible. A new sighting
            // then restarts SeenSince, and the reaction delay counts from there.
            bool wasVisible = m_SeenVisible[slot] && (now - m_SeenTime[slot]) <= VisibilityMaxAge;
            if (visible && !wasVisible)
            {
                m_SeenSince[slot] = now;
            }
            m_SeenVisible[slot] = visible;
            m_SeenTime[slot] = now;
            if (visible && ReferenceEquals(enemy, m_Target))
            {
                m_TargetLastSeen = now;
            }
        }

        // a straight probe from eye height to eye height; visible only if the first tank hit is the enemy
        static bool LineOfSight(TankActor tank, TankActor enemy)
        {
            BulletSystem bullets = BulletSystem.Instance;
            if (bullets == null)
            {
                return false;
            }
            Vector3 from = Eye(Flat(tank.Position));
            Vector3 toward = Eye(Flat(enemy.Position)) - from;
            float range = toward.magnitude;
            // Two tanks at the same spot count as visible, which also avoids dividing by zero.
            if (range < 0.01f)
            {
                return true;
            }
            // The probe reaches 3 units past the enemy's centre so the ray can enter its hull.
            return bullets.Probe(from, toward / range, range + 3f, tank, out _, out TankActor hitTank)
                && ReferenceEquals(hitTank, enemy);
        }

        bool TargetVisible(float now)
        {
            return m_Target != null && CachedVisible(m_Target, now, TargetFresh);
        }

        int FindSlot(TankActor e)
        {
            for (int i = 0; i < CacheSize; i++)
            {
                if (ReferenceEquals(m_SeenTank[i], e))
                {
                    return i;
                }
            }
            return -1;
        }

        // an empty slot if there is one, the oldest slot otherwise
        int AcquireSlot(TankActor e)
        {
            int found = FindSlot(e);
            if (found >= 0)
            {
                return found;
            }
            int victim = 0;
            for (int i = 0; i < CacheSize; i++)
            {
                // An empty slot is taken at once. Otherwise the loop ends on the slot with the
                // oldest probe time.
                if (m_SeenTank[i] == null)
                {
                    victim = i;
                    break;
                }
                if (m_SeenTime[i] < m_SeenTime[victim])
                {
                    victim = i;
                }
            }
            m_SeenTank[victim] = e;
            // A reused slot starts as unseen, so the previous tank's result can't leak to the new
            // one.
            m_SeenVisible[victim] = false;
            m_SeenTime[victim] = -99f;
            m_SeenSince[victim] = 0f;
            return victim;
        }

        bool CachedVisible(TankActor e, float now, float maxAge)
        {
            int slot = FindSlot(e);
            return slot >= 0 && m_SeenVisible[slot] && (now - m_SeenTime[slot]) <= maxAge;
        }

        float VisibleSince(TankActor e, float now)
        {
            int slot = FindSlot(e);
            // Returning now for an unseen tank makes now - VisibleSince zero, which is below every
            // reaction delay, so WantFire holds.
            return slot >= 0 && m_SeenVisible[slot] ? m_SeenSince[slot] : now;
        }

        // a changing error, re-rolled about once a second so the aim wanders
        // rather than sitting at one offset, scaled by skill
        void UpdateNoise(float now)
        {
            if (now < m_NextNoiseTime)
            {
                return;
            }
            m_NextNoiseTime = now + Range(0.6f, 1.2f);
            // Uniform in ±s_AimNoise. At Regular that is between -3.5° and +3.5°, held for
            // 0.6–1.2s.
            m_AimNoise = ((float)m_Random.NextDouble() * 2f - 1f) * s_AimNoise[Skill];
        }

        // true when there is a shot: a led shot at a visible target, or a fresh bank shot
        bool ComputeAim(Vector3 pos, float now, out float aimYaw, out float aimDistance, out bool bank)
        {
            bank = false;
            aimYaw = 0f;
            aimDistance = 0f;
            if (m_Target == null)
            {
                return false;
            }
            Vector3 target = Flat(m_Target.Position);

            if (TargetVisible(now))
            {
                // Distance and yaw go to the lead point, not the target's current position.
                Vector3 lead = LeadPoint(pos, target) - pos;
                aimDistance = lead.magnitude;
                aimYaw = YawOf(lead) + m_AimNoise;
                return true;
            }
            if (m_BankValid && now - m_BankTime <= BankMaxAge)
            {
                // The range to the wall along the mirror line doubles as a validity check. No
                // forward hit on the wall drops the bank shot.
                float range = DistanceToWall(pos, m_BankMirror - pos, m_BankWall);
                if (range > 0f)
                {
                    aimDistance = range;
                    // Only half the noise is applied to a bank shot, since the error grows over
                    // the longer path.
                    aimYaw = YawOf(m_BankMirror - pos) + m_AimNoise * 0.5f;
                    bank = true;
                    return true;
                }
                m_BankValid = false;
            }

            // No shot, but aimYaw still points at the target so callers get a usable bearing. The
            // false return keeps WantFire and aiming off.
            Vector3 toward = target - pos;
            aimDistance = toward.magnitude;
            aimYaw = YawOf(toward);
            return false;
        }

        // where to point the gun: the estimated velocity carried over the shell's flight time,
        // iterated because the flight time depends on the point being found
        Vector3 LeadPoint(Vector3 pos, Vector3 target)
        {
            // The lead is scaled by skill. Recruit aims at only 35% of the predicted movement.
            Vector3 move = m_TargetVelocity * s_LeadFactor[Skill];
            float muzzle = Mathf.Max(0f, SceneRefs.Shape.Muzzle.z);
            Vector3 point = target;
            for (int i = 0; i < 3; i++)
            {
                float range = Mathf.Max(0f, (point - pos).magnitude - muzzle);
                // The flight time assumes shells cover 30 units per second, as in the dodge and
                // protection tests.
                float travel = range / 30f;
                point = target + move * travel;
            }
            // Example: target 29 units away, muzzle 1 ahead, velocity 10, Regular (0.8). The
            // flight takes 28/30 ≈ 0.93s and the aim moves about 7.5 units ahead. Three rounds are
            // enough to settle.
            return ClampToArea(point, 3f);
        }

        // fires only when reloaded, aimed within tolerance, past the reaction delay, with no
        // bomb near the shell's path, and with nothing closer than the target blocking the shot
        bool WantFire(TankActor tank, Vector3 pos, float yaw, float now, float aimYaw, float aimDistance, bool bank)
        {
            TankGun gun = tank.Gun;
            // These are the cheap rejections. The probes below run only after they pass.
            if (m_Target == null || gun == null || now < m_NextFireProbeTime
                || now - m_LastShotTime < s_MinFireInterval[Skill])
            {
                return false;
            }
            if (Mathf.Abs(Mathf.DeltaAngle(yaw, aimYaw)) > s_FireTolerance[Skill] || !gun.CanFire)
            {
                return false;
            }
            // A bank shot skips the reaction delay, because its target isn't in sight and so has
            // no sighting time.
            if (!bank && now - VisibleSince(m_Target, now) < s_ReactionDelay[Skill])
            {
                return false;
            }
            BulletSystem bullets = BulletSystem.Instance;
            if (bullets == null)
            {
                return false;
            }

            // After the cheap checks pass, the probe runs at most once every 0.06s, even when it
            // rejects the shot.
            m_NextFireProbeTime = now + 0.06f;
            TankShape shape = SceneRefs.Shape;
            Quaternion rot  = Quaternion.Euler(0f, yaw, 0f);
            Vector3 dir = rot * Vector3.forward;
            Vector3 muzzle = new Vector3(pos.x, SceneRefs.TankRootY, pos.z)
                           + rot * new Vector3(shape.Muzzle.x, shape.Muzzle.y, shape.BoxCenter.z);
            // The probe starts at the hull-centre depth, so the range is corrected by BoxCenter.z
            // and given 2 units of slack past the aim point.
            float range = aimDistance - shape.BoxCenter.z + 2f;

            bool menuWorld = tank.Kind == TankKind.MenuBot;
            // The shot is held if it would pass a bomb close to this tank.
            if (ShotCrossesNearbyBomb(tank, muzzle, dir, range, menuWorld))
            {
                return false;
            }
            RaycastHit hit;
            // For a bank shot the reflected leg is checked for bombs as well.
            if (bank && m_BankValid)
            {
                Vector3 bouncePoint = pos + dir * aimDistance;
                Vector3 after = Vector3.Reflect(dir, WallNormal(m_BankWall));
                after.y = 0f;
                float afterRange = (Flat(m_Target.Position) - bouncePoint).magnitude + 2f;
                if (after.sqrMagnitude > 1e-4f && ShotCrossesNearbyBomb(tank, bouncePoint, after.normalized, afterRange, menuWorld))
                {
                    return false;
                }
            }
            // A hit on scenery within 3.5 of the aim distance is accepted. That covers the wall of
            // a bank shot and cover right at the target.
            if (bullets.Probe(muzzle, dir, range, tank, out hit, out TankActor hitTank))
            {
                if (hitTank == null)
                {
                    if (hit.distance < range - 3.5f)
                    {
                        return false;
                    }
                }
                else if (hitTank.IsProtected && hitTank.ProtectedUntil - now > hit.distance / 30f)
                {
                    // A shield that outlasts the flight (distance / 30) would absorb the shell.
                    // For example, a tank 15 away must still be protected after 0.5s.
                    return false;
                }
            }
            else if (!bank && m_Target.IsProtected
                     && m_Target.ProtectedUntil - now > aimDistance / 30f)
            {
                return false;
            }

            // Firing ends the aiming phase and starts a skill-based pause before the next one.
            m_LastShotTime = now;
            m_Aiming = false;
            m_TacticUntil = now + Range(s_StrafeMin[Skill], s_StrafeMax[Skill]);
            return true;
        }

        void EvaluateBankShot(TankActor tank, Vector3 pos, float now)
        {
            int wall = m_BankScanWall;
            // One wall per call, cycling 0..3. A full sweep takes four bank steps, which is
            // sixteen ticks.
            m_BankScanWall = (m_BankScanWall + 1) & 3;
            if (MatchClient.Bounces < 1 || !HasArea || BulletSystem.Instance == null)
            {
                m_BankValid = false;
                return;
            }
            if (TryBank(tank, pos, wall, out Vector3 mirror, out float total))
            {
                bool stale = now - m_BankTime > BankMaxAge;
                // The stored shot is replaced when there is none, when it is stale, when this is a
                // refresh of the same wall, or when the new path is more than 1 unit shorter.
                if (!m_BankValid || stale || wall == m_BankWall || total < m_BankTotal - 1f)
                {
                    m_BankValid = true;
                    m_BankWall = wall;
                    m_BankMirror = mirror;
                    m_BankTotal = total;
                    m_BankTime = now;
                }
            }
            else if (wall == m_BankWall)
            {
                // Only a failure on the stored wall invalidates it. A failure on another wall
                // leaves it alone.
                m_BankValid = false;
            }
        }

        bool TryBank(TankActor tank, Vector3 pos, int wall, out Vector3 mirror, out float total)
        {
            total = 0f;
            Vector3 target = Flat(m_Target.Position);
            // lead the target over the length of the mirrored path
            float muzzle = Mathf.Max(0f, SceneRefs.Shape.Muzzle.z);
            Vector3 aim = target;
            // Aiming at the target's reflection across the wall makes the straight line to the
            // mirror as long as the bounced path, so that length gives the flight time.
            for (int i = 0; i < 2; i++)
            {
                mirror = Mirror(aim, wall);
                float toGun = Mathf.Max(0f, (mirror - pos).magnitude - muzzle);
                aim = ClampToArea(target + m_TargetVelocity * (s_LeadFactor[Skill] * toGun / 30f), 3f);
            }
            mirror = Mirror(aim, wall);

            Vector3 outbound = mirror - pos;
            float outLength = outbound.magnitude;
            if (outLength < 1f)
            {
                return false;
            }
            Vector3 dir = outbound / outLength;
            Vector3 normal = WallNormal(wall);
            // reject grazing angles on the wall
            if (-Vector3.Dot(dir, normal) < 0.26f)
            {
                // The wall normal points into the area. -dot is the cosine to the normal, and 0.26
                // rejects paths more than about 75° off it.
                return false;
            }
            float toWall = DistanceToWall(pos, dir, wall);
            // The wall must be met in front of the tank and before the mirror point, or the path
            // doesn't bounce off this wall.
            if (toWall <= 0f || toWall >= outLength)
            {
                return false;
            }
            Vector3 at = pos + dir * toWall;
            Rect area = SceneRefs.PlayArea;
            bool alongX = wall < 2;
            float along = alongX ? at.z : at.x;
            // The bounce must land at least 2 units from the corners of the wall's span.
            float lo = (alongX ? area.yMin : area.xMin) + 2f;
            float hi = (alongX ? area.yMax : area.xMax) - 2f;
            if (along < lo || along > hi)
            {
                return false;
            }

            Vector3 inbound = Vector3.Reflect(dir, normal);
            inbound.y = 0f;
            float inLength = outLength - toWall;
            // a bounce point too close to the line from the tank to the target is no bank shot
            if (DistanceToSegment(at, pos, aim) < 4.5f)
            {
                return false;
            }
            BulletSystem bullets = BulletSystem.Instance;
            // The outgoing leg stops 1.5 short of the wall so the wall itself doesn't count as a
            // blocker.
            if (bullets.Probe(Eye(pos), dir, Mathf.Max(0.1f, toWall - 1.5f), tank, out _, out _))
            {
                return false;
            }
            // The return leg starts 0.3 off the wall on the inner side, so the probe doesn't begin
            // inside the wall.
            Vector3 origin = Eye(at + normal * 0.3f);
            if (!bullets.Probe(origin, inbound.normalized, inLength + 3f, tank, out _, out TankActor found)
                || !ReferenceEquals(found, m_Target))
            {
                return false;
            }
            // The mirror distance equals the full path length, so bank shots can be compared by
            // it.
            total = outLength;
            return true;
        }

        // mirrors the point across the wall's line
        static Vector3 Mirror(Vector3 p, int wall)
        {
            float line = WallLine(wall);
            if (wall >= 2)
            {
                // Walls 2 and 3 are the Rect's y edges, which are world z. Walls 0 and 1 are the x
                // edges.
                return new Vector3(p.x, 0f, 2f * line - p.z);
            }
            return new Vector3(2f * line - p.x, 0f, p.z);
        }

        static float WallLine(int wall)
        {
            Rect area = SceneRefs.PlayArea;
            switch (wall)
            {
                // Each wall line is 0.4 inside the area's edge.
                case 0: return area.xMin + 0.4f;
                case 1: return area.xMax - 0.4f;
                case 2: return area.yMin + 0.4f;
                default: return area.yMax - 0.4f;
            }
        }

        static Vector3 WallNormal(int wall)
        {
            switch (wall)
            {
                case 0: return Vector3.right;
                case 1: return Vector3.left;
                case 2: return Vector3.forward;
                default: return Vector3.back;
            }
        }

        // ground-level range along the ray to the wall's line, or -1
        static float DistanceToWall(Vector3 pos, Vector3 dir, int wall)
        {
            dir.y = 0f;
            float length = dir.magnitude;
            if (length < 1e-4f)
            {
                return -1f;
            }
            dir /= length;
            float component = wall < 2 ? dir.x : dir.z;
            if (Mathf.Abs(component) < 1e-4f)
            {
                return -1f;
            }
            // Distance along the unit ray. Zero or negative means the wall is behind, reported as
            // -1.
            float t = (WallLine(wall) - (wall < 2 ? pos.x : pos.z)) / component;
            return t > 0f ? t : -1f;
        }

        // an eye-level point at the tank's position, at muzzle height
        static Vector3 Eye(Vector3 flat)
        {
            return new Vector3(flat.x, SceneRefs.TankRootY + SceneRefs.Shape.Muzzle.y, flat.z);
        }

        // ------------------------------------------------------------- engage / wander

        void Engage(TankActor tank, Vector3 pos, float yaw, float now, bool hasShot, float aimYaw, bool bank,
            out float throttle, out float turn)
        {
            Vector3 toward = Flat(m_Target.Position) - pos;
            float distance = toward.magnitude;
            Vector3 forward = distance > 0.01f ? toward / distance : Heading(yaw);
            // Counted as reloaded 0.3s before the interval ends, so the tank is already turning
            // when the gun is ready.
            bool reloaded = tank.Gun != null && tank.Gun.CanFire
                         && now - m_LastShotTime >= s_MinFireInterval[Skill] - 0.3f;

            // the aiming phase starts when there is a shot and the gun is about ready
            if (m_Aiming)
            {
                if (!hasShot || now >= m_TacticUntil)
                {
                    m_Aiming = false;
                    // After aiming ends, 0.4–0.9s pass before the next aiming phase can start.
                    m_TacticUntil = now + Range(0.4f, 0.9f);
                }
            }
            else if (hasShot && reloaded && now >= m_TacticUntil)
            {
                m_Aiming = true;
                // Aiming lasts at most AimTimeout. A shot ends it earlier, and so does losing the
                // shot.
                m_TacticUntil = now + AimTimeout;
            }

            if (now >= m_NextStrafeFlip)
            {
                m_NextStrafeFlip = now + Range(1.8f, 4f);
                if (m_Random.NextDouble() < 0.5)
                {
                    m_StrafeSign = -m_StrafeSign;
                }
            }

            if (m_Aiming)
            {
                float err = Mathf.DeltaAngle(yaw, aimYaw);
                turn = TurnToward(err);
                if (bank)
                {
                    throttle = 0f;
                }
                else if (distance > PreferredMax)
                {
                    // Creeps closer only while roughly facing the aim. For example, an error of
                    // 30° gives 0.8 × 0.5 = 0.4.
                    throttle = 0.8f * Mathf.Clamp01(1f - Mathf.Abs(err) / 60f);
                }
                else if (distance < PreferredMin)
                {
                    // Too close, so it backs away while aiming.
                    throttle = -0.8f;
                }
                else
                {
                    // In preferred range it sways back and forth. The phase offset keeps bots from
                    // swaying in step.
                    throttle = 0.35f * Mathf.Sin(now * 2.3f + m_PhaseOffset * 1.7f);
                }
                GuardThrottle(pos, yaw, now, ref throttle);
                return;
            }

            Vector3 desired;
            float reverseAbove;
            if (hasShot && !bank)
            {
                // circle the target at an angle depending on range
                float seek = distance > PreferredMax ? 30f : distance < PreferredMin ? 135f : 80f;
                // 30° mostly closes in, 80° circles, and 135° opens the range. The sign picks the
                // side.
                desired = Rotate(forward, seek * m_StrafeSign);
                reverseAbove = ReverseAbove;
            }
            else
            {
                // no shot: close in, or veer off when too close
                desired = distance < PreferredMin
                    ? Rotate(forward, 70f * m_StrafeSign)
                    : forward;
                // Without a shot it never reverses, so it always drives toward the target nose
                // first.
                reverseAbove = NeverReverse;
            }
            if (now < m_DetourUntil)
            {
                // An obstacle detour still running bends every goal by 60° toward the chosen side.
                desired = Rotate(desired, 60f * m_AvoidSign);
            }
            desired = ApplyBounds(pos, desired);
            Steer(yaw, desired, reverseAbove, now, out throttle, out turn);
            Avoid(pos, now, ref throttle, ref turn);
        }

        void Wander(Vector3 pos, float yaw, float now, out float throttle, out float turn)
        {
            if (!m_HasWaypoint || now >= m_WaypointUntil || (m_Waypoint - pos).sqrMagnitude < WaypointReached * WaypointReached)
            {
                PickWaypoint(pos, now);
            }
            Vector3 to = m_Waypoint - pos;
            if (now < m_DetourUntil)
            {
                to = Rotate(to, 60f * m_AvoidSign);
            }
            to = ApplyBounds(pos, to);
            Steer(yaw, to, NeverReverse, now, out throttle, out turn);
            throttle *= 0.75f;
            Avoid(pos, now, ref throttle, ref turn);
        }

        void PickWaypoint(Vector3 pos, float now)
        {
            m_HasWaypoint = true;
            m_WaypointUntil = now + Range(6f, 10f);
            if (!HasArea)
            {
                m_Waypoint = pos + Rotate(Vector3.forward, Range(0f, 360f)) * 15f;
                return;
            }
            Rect area = SceneRefs.PlayArea;
            // The margin shrinks to a quarter of the shorter side in small areas. That keeps the
            // sampling range non-empty.
            float margin = Mathf.Min(WaypointMargin, Mathf.Min(area.width, area.height) * 0.25f);
            // Six tries. If all fail, the last candidate is kept anyway.
            for (int i = 0; i < 6; i++)
            {
                float x = Mathf.Lerp(area.xMin + margin, area.xMax - margin, (float)m_Random.NextDouble());
                float z = Mathf.Lerp(area.yMin + margin, area.yMax - margin, (float)m_Random.NextDouble());
                m_Waypoint = new Vector3(x, 0f, z);
                // A waypoint closer than 15 is rejected, so wandering covers ground.
                if ((m_Waypoint - pos).sqrMagnitude < 15f * 15f)
                {
                    continue; 
                }
                // The scenery test is a sphere of 2.2 at 2.8 above the floor, about hull height.
                if (Physics.CheckSphere(new Vector3(x, SceneRefs.FloorTopY + 2.8f, z),
                        2.2f, SceneRefs.SolidMask, QueryTriggerInteraction.Ignore))
                {
                    continue; // inside scenery
                }
                return;
            }
        }

        // reverseAbove — the angle past which the hull backs instead of turning
        void Steer(float yaw, Vector3 desired, float reverseAbove, float now, out float throttle, out float turn)
        {
            desired.y = 0f;
            if (desired.sqrMagnitude < 1e-4f)
            {
                throttle = 0f;
                turn = 0f;
                return;
            }
            float bearing = YawOf(desired);
            float err = Mathf.DeltaAngle(yaw, bearing);
            float gate = m_LastThrottle < -0.05f
                ? reverseAbove - 20f // hysteresis: don't snap back to forward at the same angle it reversed at
                : reverseAbove;
            // m_NoReverseUntil blocks reversing right after a forward unstick, so the hull doesn't
            // back into what it just escaped.
            bool reverse = Mathf.Abs(err) > gate && now >= m_NoReverseUntil;
            // in reverse the tail is what points at the bearing
            float turnErr = reverse ? Mathf.DeltaAngle(yaw + 180f, bearing) : err;
            turn = TurnToward(turnErr);
            // Full throttle up to 25° of error, falling to zero at 90°. At 57.5° it is 0.5.
            float forwardShare = Mathf.Clamp01(1f - (Mathf.Abs(turnErr) - TurnGain) / 65f);
            throttle = reverse ? -forwardShare : forwardShare;
        }

        static float TurnToward(float deltaDegrees)
        {
            // 25° of error already asks for a full turn. Errors under 0.6° ask for none.
            return Mathf.Abs(deltaDegrees) < TurnDeadzone ? 0f : Mathf.Clamp(deltaDegrees / TurnGain, -1f, 1f);
        }

        static Vector3 ApplyBounds(Vector3 pos, Vector3 desired)
        {
            if (!HasArea)
            {
                return desired;
            }
            Rect area = SceneRefs.PlayArea;
            float x = 0f, z = 0f;
            if (pos.x < area.xMin + AreaMargin)
            {
                // The push grows with depth into the margin. For example, 3 units inside a margin
                // of 6 gives 0.5, weighted to 0.75 below.
                x = (area.xMin + AreaMargin - pos.x) / AreaMargin;
            }
            else if (pos.x > area.xMax - AreaMargin)
            {
                x = -(pos.x - (area.xMax - AreaMargin)) / AreaMargin;
            }
            if (pos.z < area.yMin + AreaMargin)
            {
                z = (area.yMin + AreaMargin - pos.z) / AreaMargin;
            }
            else if (pos.z > area.yMax - AreaMargin)
            {
                z = -(pos.z - (area.yMax - AreaMargin)) / AreaMargin;
            }
            if (x == 0f && z == 0f)
            {
                return desired;
            }
            desired.y = 0f;
            float mag = desired.magnitude;
            Vector3 current = mag > 1e-4f ? desired / mag : Vector3.zero;
            if (x * current.x < 0f)
            {
                current.x = 0f; // don't keep heading further out along this axis
            }
            if (z * current.z < 0f)
            {
                current.z = 0f;
            }
            // The unit desired direction plus the inward push, which can outweigh it near an edge.
            return current + new Vector3(x, 0f, z) * 1.5f;
        }

        // stops the hull while aiming when something is close ahead or the edge of the area is near
        void GuardThrottle(Vector3 pos, float yaw, float now, ref float throttle)
        {
            if (Mathf.Abs(throttle) < 0.05f)
            {
                return;
            }
            float sign = throttle > 0f ? 1f : -1f;
            // Feelers count only when they were cast for this driving direction.
            if (FeelersFresh(now, sign) && m_FreeCenter < 6f)
            {
                throttle = 0f;
                return;
            }
            if (HasArea && !SceneRefs.InsidePlayArea(pos + Heading(yaw) * (sign * 6f), 2f))
            {
                throttle = 0f;
            }
        }

        // -------------------------------------------------------- obstacle handling

        // steers off what the left, centre and right feelers found
        void Avoid(Vector3 pos, float now, ref float throttle, ref float turn)
        {
            if (Mathf.Abs(throttle) < 0.05f)
            {
                return;
            }
            float sign = throttle > 0f ? 1f : -1f;
            if (!FeelersFresh(now, sign))
            {
                return;
            }

            // Boxed in on all three feelers: it stops steering and backs out against the driving
            // direction.
            if (m_FreeLeft < BoxedDistance && m_FreeCenter < BoxedDistance && m_FreeRight < BoxedDistance)
            {
                StartUnstick(pos, now, -sign);
                throttle = m_UnstickThrottle;
                turn = m_UnstickTurn;
                return;
            }

            if (m_FreeCenter < BlockedDistance)
            {
                // a new detour, not one inside the old hysteresis window: pick the side
                // with more room
                if (now >= m_AvoidUntil + 1.5f)
                {
                    m_AvoidSign = m_FreeRight >= m_FreeLeft ? 1f : -1f;
                }
                // Each blocked tick extends the window, so the side stays fixed while the obstacle
                // is in front.
                m_AvoidUntil = now + 0.5f;
                m_DetourUntil = now + 1f;
                turn = m_AvoidSign;
                // Closer than TightDistance it backs off slowly. Otherwise it keeps creeping while
                // it turns.
                throttle = m_FreeCenter < TightDistance ? -0.4f * sign : 0.35f * sign;
                return;
            }

            // a side feeler close to something: turn away from it
            bool leftTight = m_FreeLeft < SideDistance;
            bool rightTight = m_FreeRight < SideDistance;
            if (leftTight && !rightTight)
            {
                // The left feeler is the one at heading - FeelerAngle. Turning toward larger yaw
                // moves away from it.
                turn = Mathf.Max(turn, 0f) + 0.6f;
            }
            else if (rightTight && !leftTight)
            {
                turn = Mathf.Min(turn, 0f) - 0.6f;
            }
            else if (leftTight)
            {
                // both sides tight: slow down
                throttle *= 0.6f;
            }
            turn = Mathf.Clamp(turn, -1f, 1f);
        }

        bool FeelersFresh(float now, float sign)
        {
            // Exact float compare is fine here: signs are only ever set to 1 or -1.
            return now - m_FeelerTime <= FeelerMaxAge && sign == m_FeelerSign;
        }

        void CastFeelers(TankActor tank, Vector3 pos, float yaw, bool menuWorld, float now)
        {
            // The fan follows the previous command. After backing, it is cast behind the hull.
            float sign = m_LastThrottle < -0.05f ? -1f : 1f;
            float heading = sign > 0f ? yaw : yaw + 180f;
            // level with the hull's centre
            Vector3 origin = new Vector3(pos.x, SceneRefs.TankRootY + SceneRefs.Shape.BoxCenter.y, pos.z);
            m_FreeLeft = Feeler(tank, menuWorld, origin, heading - FeelerAngle, FeelerSideLength);
            m_FreeCenter = Feeler(tank, menuWorld, origin, heading, FeelerLength);
            m_FreeRight = Feeler(tank, menuWorld, origin, heading + FeelerAngle, FeelerSideLength);
            m_FeelerSign = sign;
            m_FeelerTime = now;
        }

        // the free distance down one feeler, ignoring the floor, the own hull, dead tanks and
        // tanks of the other world
        static float Feeler(TankActor tank, bool menuWorld, Vector3 origin, float yawDegrees, float length)
        {
            Vector3 dir = Quaternion.Euler(0f, yawDegrees, 0f) * Vector3.forward;
            int hitCount = Physics.SphereCastNonAlloc(origin, FeelerRadius, dir, s_Hits, length, SceneRefs.SolidMask,
                QueryTriggerInteraction.Ignore);
            float free = length;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = s_Hits[i];
                Collider col = hit.collider;
                if (col == null || !col.enabled)
                {
                    continue;
                }
                // Hits at distance 0 are colliders that already overlap the cast sphere at its
                // start. They and anything beyond the nearest hit so far are skipped.
                if (hit.distance <= 0f || hit.distance >= free)
                {
                    continue;
                }
                if (ReferenceEquals(col, SceneRefs.Floor))
                {
                    continue;
                }
                TankActor other = TankActor.FromCollider(col);
                // Other live tanks of the same world do block, as do colliders without a tank.
                if (other != null && (ReferenceEquals(other, tank) || !other.IsAlive || (other.Kind == TankKind.MenuBot) != menuWorld))
                {
                    continue;
                }
                free = hit.distance;
            }
            return free;
        }

        // finds the most urgent shell heading at the tank and, with a skill-based chance,
        // plans a sideways dodge after the reaction delay
        void UpdateDodge(TankActor tank, Vector3 pos, bool menuWorld, float now)
        {
            if (now < m_DodgeUntil)
            {
                return;
            }
            IReadOnlyList<BulletSystem.LiveBullet> live = BulletSystem.Live;
            BulletSystem.LiveBullet best = null;
            float bestTime = DodgeHorizon;
            Vector3 bestOffset = Vector3.zero;
            Vector3 bestDir = Vector3.zero;
            int ownerId = tank.ActorId;
            for (int i = 0; i < live.Count; i++)
            {
                BulletSystem.LiveBullet b = live[i];
                // The tank's own shell is ignored only until it bounces, because after a bounce it
                // can hit its shooter.
                if (b == null || b.Dead || b.MenuWorld != menuWorld || (b.ShooterId == ownerId && b.Bounces == 0))
                {
                    continue;
                }
                Vector3 dir = b.Direction;
                dir.y = 0f;
                float dirLength = dir.magnitude;
                if (dirLength < 1e-3f)
                {
                    continue;
                }
                dir /= dirLength;
                Vector3 toTank = pos - Flat(b.Position);
                float along = Vector3.Dot(toTank, dir);
                if (along <= 0f)
                {
                    continue;
                }
                // Within the 1.2s horizon at 30 units per second, that is shells up to 36 units
                // away along their path.
                float t = along / 30f;
                if (t >= bestTime)
                {
                    continue;
                }
                Vector3 off = toTank - dir * along;
                // A shell that passes more than DodgeMiss sideways is ignored.
                if (off.sqrMagnitude >= DodgeMiss * DodgeMiss)
                {
                    continue;
                }
                bestTime = t;
                best = b;
                bestOffset = off;
                bestDir = dir;
            }
            // Each shell (per bounce) is rolled for once. Otherwise a failed roll would be retried
            // every tick.
            if (best == null || WasJudged(best))
            {
                return;
            }
            Remember(best);
            if (m_Random.NextDouble() >= s_DodgeChance[Skill])
            {
                return;
            }

            Vector3 dodge;
            // Off centre by more than 0.5: move further out the side it is already on.
            if (bestOffset.sqrMagnitude > 0.25f)
            {
                dodge = bestOffset.normalized;
            }
            else
            {
                // A shell aimed dead on gets a perpendicular dodge toward the side with more room
                // to the area edge.
                dodge = new Vector3(-bestDir.z, 0f, bestDir.x);
                if (Clearance(pos - dodge * 6f) > Clearance(pos + dodge * 6f))
                {
                    dodge = -dodge;
                }
            }
            // Flipped only if the other way stays inside the area. If both sides leave it, the
            // choice stands.
            if (HasArea && !SceneRefs.InsidePlayArea(pos + dodge * 4f, 3f) && SceneRefs.InsidePlayArea(pos - dodge * 4f, 3f))
            {
                dodge = -dodge;
            }
            m_DodgeDir = dodge;
            // The dodge is planned now but driven only after the reaction delay. Think tests both
            // bounds.
            m_DodgeStart = now + s_ReactionDelay[Skill];
            m_DodgeUntil = m_DodgeStart + DodgeDuration;
        }

        bool WasJudged(BulletSystem.LiveBullet b)
        {
            for (int i = 0; i < JudgedSize; i++)
            {
                if (ReferenceEquals(m_Judged[i], b) && m_JudgedBounces[i] == b.Bounces)
                {
                    return true;
                }
            }
            return false;
        }

        void Remember(BulletSystem.LiveBullet b)
        {
            m_Judged[m_JudgedNext] = b;
            m_JudgedBounces[m_JudgedNext] = b.Bounces;
            m_JudgedNext = (m_JudgedNext + 1) % JudgedSize;
        }

        // ------------------------------------------------------------- bombs

        // drops a bomb, by a skill-based roll, when an enemy is close behind, more rarely when
        // the target is near and the tank is moving
        bool WantBomb(TankActor tank, Vector3 pos, float yaw, float now)
        {
            TankBomber bomber = tank.Bomber;
            if (bomber == null || now < m_NextBombCheck || !bomber.CanDrop)
            {
                return false;
            }
            // A bomb is considered every 0.4–0.6s, not every tick.
            m_NextBombCheck = now + BombCheckInterval + Range(0f, 0.2f);
            float roll = s_BombChance[Skill];

            // an enemy close behind
            Vector3 forward = Heading(yaw);
            for (int i = 0; i < m_Enemies.Count; i++)
            {
                Vector3 toward = Flat(m_Enemies[i].Position) - pos;
                // Behind means more than 2 units to the rear along the facing, within 16 units.
                if (toward.magnitude < BombChaseRange && Vector3.Dot(toward, forward) < -2f)
                {
                    return m_Random.NextDouble() < roll;
                }
            }

            if (m_Target != null && Mathf.Abs(m_LastThrottle) > 0.3f)
            {
                if ((Flat(m_Target.Position) - pos).magnitude < PreferredMax)
                {
                    // At Veteran this is 0.65 × 0.2 = 0.13 per check. Elsewhere with a target and
                    // throttle over 0.5 it is 0.65 × 0.08 = 0.052.
                    return m_Random.NextDouble() < roll * 0.2f;
                }
            }
            return m_Target != null && m_LastThrottle > 0.5f && m_Random.NextDouble() < roll * 0.08f;
        }

        // steers around a bomb in the lane, and backs away from one beside the hull
        void AvoidBombs(TankActor tank, Vector3 pos, float yaw, bool menuWorld, float now,
            ref float throttle, ref float turn)
        {
            if (now < m_BombBackoffUntil)
            {
                // the backoff ends when the hull stalls or a bomb is in the way it is backing
                float drive = m_BombBackoffThrottle > 0f ? 1f : -1f;
                bool stalled = now - m_BombBackoffStart > 0.25f
                    && (pos - m_BombBackoffFrom).sqrMagnitude < 0.09f;
                if (stalled || BombInLane(tank, pos, yaw, drive, menuWorld,
                        BackoffReach(drive), out _, out _) != null)
                {
                    m_BombBackoffUntil = 0f;
                    // After an aborted backoff, no new one starts for 1.5s, so the tank doesn't
                    // rock back and forth.
                    m_BombBackoffBlockedUntil = now + 1.5f;
                    throttle = 0f;
                    turn = 0f;
                    return;
                }
                throttle = m_BombBackoffThrottle;
                turn = 0f;
                return;
            }
            IReadOnlyList<BombSystem.LiveBomb> live = BombSystem.Live;
            if (live.Count == 0 || Mathf.Abs(throttle) < 0.05f)
            {
                return;
            }
            float sign = throttle > 0f ? 1f : -1f;
            BombSystem.LiveBomb threat = BombInLane(tank, pos, yaw, sign, menuWorld,
                BombLookAhead + SceneRefs.Shape.BoxHalfExtents.z, out float nearest, out float side);
            if (threat == null)
            {
                return;
            }
            // A bomb to the right (positive lateral) turns the hull left and the reverse. Within
            // 0.3 of centre the previous avoid side is kept.
            float detour = side > 0.3f ? -1f : side < -0.3f ? 1f : m_AvoidSign;
            m_AvoidSign = detour;
            m_AvoidUntil = now + 0.5f;
            m_DetourUntil = now + 0.8f;
            // Closer than 4.5 to the hull, it stops turning. It backs straight away if that is
            // clear, and otherwise stops.
            bool nearHull = BombSystem.HullDistance(tank, threat.Position) < 4.5f;
            if (nearHull)
            {
                // already close: back away if the way back is clear, otherwise stop
                turn = 0f;
                if (now >= m_BombBackoffBlockedUntil
                    && BombInLane(tank, pos, yaw, -sign, menuWorld,
                           BackoffReach(-sign), out _, out _) == null)
                {
                    // The sweep distance matches BackoffReach for the backing direction: 3.5 units
                    // when backing, 5 when driving forward.
                    if (!HullBlocked(tank, pos, yaw, -sign, BombBackoff * (sign > 0f ? 7f : 10f)))
                    {
                        m_BombBackoffThrottle = -sign;
                        m_BombBackoffUntil = now + BombBackoff;
                        m_BombBackoffStart = now;
                        m_BombBackoffFrom = pos;
                        throttle = -sign;
                        return;
                    }
                }
                throttle = 0f;
                return;
            }
            // An unstick in progress keeps its own driving unless a bomb is right at the hull.
            if (now < m_UnstickUntil)
            {
                return;
            }
            turn = detour;
            // It stops once the bomb is within 4.5 of the leading face, and slows to 60% before
            // that.
            throttle = nearest < HullFace(sign) + 2.5f + 2f ? 0f : throttle * 0.6f;
        }

        // distance from the tank's origin to the hull's face in the driving direction: the
        // forward face when driving forward, the back one when backing
        static float HullFace(float sign)
        {
            TankShape shape = SceneRefs.Shape;
            return sign > 0f ? shape.BoxCenter.z + shape.BoxHalfExtents.z
                             : shape.BoxHalfExtents.z - shape.BoxCenter.z;
        }

        // how far ahead of the hull's face a bomb blocks a backoff
        static float BackoffReach(float sign)
        {
            // With BombBackoff 0.5 that is 5 units past the face forward and 3.5 backward, plus
            // 2.5.
            return HullFace(sign) + BombBackoff * (sign > 0f ? 10f : 7f) + 2.5f;
        }

        // the nearest other tank's bomb in this tank's lane in the given driving direction, up
        // to maxAhead; nearest is its distance along the lane and side its lateral offset
        BombSystem.LiveBomb BombInLane(TankActor tank, Vector3 pos, float yaw, float sign,
            bool menuWorld, float maxAhead, out float nearest, out float side)
        {
            nearest = float.MaxValue;
            side = 0f;
            IReadOnlyList<BombSystem.LiveBomb> live = BombSystem.Live;
            Vector3 lane = Heading(yaw) * sign;
            // Bombs up to half a unit behind the leading face still count as in the lane.
            float back = HullFace(sign) - 0.5f;
            // The lane is the hull's half width plus 4 units on each side.
            float laneHalf = 2.5f + SceneRefs.Shape.BoxHalfExtents.x + 1.5f;
            BombSystem.LiveBomb threat = null;
            for (int i = 0; i < live.Count; i++)
            {
                BombSystem.LiveBomb b = live[i];
                if (b == null || b.Dead || b.MenuWorld != menuWorld || b.OwnerId == tank.ActorId)
                {
                    continue;
                }
                Vector3 off = Flat(b.Position) - pos;
                float dist = Vector3.Dot(off, lane);
                if (dist < back || dist > maxAhead)
                {
                    continue;
                }
                // Signed sideways offset: positive is to the right of the lane direction.
                float lateral = lane.z * off.x - lane.x * off.z;
                if (Mathf.Abs(lateral) > laneHalf || dist >= nearest)
                {
                    continue;
                }
                nearest = dist;
                side = lateral;
                threat = b;
            }
            return threat;
        }

        // sweeps the hull's box over the given distance; blocked by scenery and live tanks,
        // not by the floor, the own hull or shells
        static bool HullBlocked(TankActor tank, Vector3 pos, float yaw, float sign, float distance)
        {
            TankShape shape = SceneRefs.Shape;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            Vector3 origin = new Vector3(pos.x, SceneRefs.TankRootY, pos.z) + rotation * shape.BoxCenter;
            // a slightly slimmer box so touching contacts don't count
            Vector3 halfExtents = new Vector3(shape.BoxHalfExtents.x * 0.95f,
                shape.BoxHalfExtents.y * 0.9f, shape.BoxHalfExtents.z * 0.95f);
            int hitCount = Physics.BoxCastNonAlloc(origin, halfExtents, rotation * Vector3.forward * sign, s_Hits,
                rotation, distance, SceneRefs.SolidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                Collider col = s_Hits[i].collider;
                if (col == null || !col.enabled || ReferenceEquals(col, SceneRefs.Floor) || s_Hits[i].distance <= 0f)
                {
                    continue;
                }
                TankActor other = TankActor.FromCollider(col);
                // Shells are skipped so a passing shot doesn't block a backoff.
                if (ReferenceEquals(other, tank) || (other != null && !other.IsAlive) || col.GetComponentInParent<TankShooter.Bullet>() != null)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        // cancels a turn that would swing the hull closer to a bomb within a short look-ahead
        static void GuardTurnNearBombs(TankActor tank, Vector3 pos, float yaw, bool menuWorld, ref float turn)
        {
            if (Mathf.Abs(turn) < 0.01f || BombSystem.Live.Count == 0)
            {
                return;
            }
            // It looks 0.25s ahead: the position along the current heading at the current speed,
            // and the yaw after turning at 115° per second times the turn.
            Vector3 ahead = pos + Heading(yaw) * (tank.Motor.Speed * TurnLookAhead);
            float during = yaw + Mathf.Clamp(turn, -1f, 1f) * 115f * TurnLookAhead;
            float near = 3f;
            IReadOnlyList<BombSystem.LiveBomb> live = BombSystem.Live;
            for (int i = 0; i < live.Count; i++)
            {
                BombSystem.LiveBomb b = live[i];
                if (b == null || b.Dead || b.MenuWorld != menuWorld || b.OwnerId == tank.ActorId)
                {
                    continue;
                }
                float duringDistance = BombSystem.HullDistance(ahead, during, b.Position);
                // The turn is cancelled only if the bomb ends up within 3 of the hull and the turn
                // brings the hull measurably closer than holding the heading would.
                if (duringDistance < near && duringDistance < BombSystem.HullDistance(ahead, yaw, b.Position) - 0.05f)
                {
                    turn = 0f;
                    return;
                }
            }
        }

        // true when the shell's path passes close to another tank's bomb that is near this tank
        static bool ShotCrossesNearbyBomb(TankActor tank, Vector3 from, Vector3 dir, float range, bool menuWorld)
        {
            IReadOnlyList<BombSystem.LiveBomb> live = BombSystem.Live;
            // A bomb within 2.4 of the shell's ground track counts.
            float near = FeelerRadius * 2f;
            Vector3 start = Flat(from);
            Vector3 end = start + Flat(dir) * Mathf.Max(0f, range);
            for (int i = 0; i < live.Count; i++)
            {
                BombSystem.LiveBomb b = live[i];
                if (b == null || b.Dead || b.MenuWorld != menuWorld || b.OwnerId == tank.ActorId)
                {
                    continue;
                }
                if (DistanceToSegment(Flat(b.Position), start, end) <= near
                    && BombSystem.HullDistance(tank, b.Position) <= BlockedDistance)
                {
                    return true;
                }
            }
            return false;
        }

        // flees, with a skill-based chance, from a nearby bomb about to go off
        void FleeBombs(TankActor tank, Vector3 pos, bool menuWorld, float now)
        {
            if (now < m_DodgeUntil)
            {
                return;
            }
            IReadOnlyList<BombSystem.LiveBomb> live = BombSystem.Live;
            for (int i = 0; i < live.Count; i++)
            {
                BombSystem.LiveBomb b = live[i];
                if (b == null || b.Dead || b.MenuWorld != menuWorld || b.OwnerId == tank.ActorId
                    || b.FuseLeft > BombFleeFuse)
                {
                    continue;
                }
                // Only bombs with at most 2s of fuse and within 8.5 of the hull trigger a flight.
                if (BombSystem.HullDistance(tank, b.Position) > 8.5f)
                {
                    continue;
                }
                if (BombJudged(b))
                {
                    continue;
                }
                // Recorded before the roll, so a failed roll isn't retried for the same bomb.
                m_JudgedBombs[m_JudgedBombNext] = b;
                m_JudgedBombNext = (m_JudgedBombNext + 1) % JudgedBombSize;
                if (m_Random.NextDouble() >= s_DodgeChance[Skill])
                {
                    return;
                }
                Vector3 away = pos - Flat(b.Position);
                Vector3 facing = Heading(tank.Motor.Yaw);
                // It flees along the current facing, forward or backward, whichever points away,
                // so no turn is needed first.
                m_DodgeDir = Vector3.Dot(away, facing) >= 0f ? facing : -facing;
                m_DodgeStart = now + s_ReactionDelay[Skill];
                // The flight lasts past the remaining fuse plus 0.3s, counted from when the
                // reaction delay ends.
                m_DodgeUntil = m_DodgeStart + b.FuseLeft + 0.3f; // until it's long gone.
                return;
            }
        }

        bool BombJudged(BombSystem.LiveBomb b)
        {
            for (int i = 0; i < JudgedBombSize; i++)
            {
                if (ReferenceEquals(m_JudgedBombs[i], b))
                {
                    return true;
                }
            }
            return false;
        }

        void ForgetJudgedBombs()
        {
            for (int i = 0; i < JudgedBombSize; i++)
            {
                m_JudgedBombs[i] = null;
            }
        }

        // ------------------------------------------------------------- unstick

        // stuck when a turn is commanded but the hull doesn't turn, or when the tank barely
        // moved over a window despite throttle
        void DetectStuck(TankActor tank, Vector3 pos, float now, float throttle)
        {
            m_ThrottleSum += Mathf.Abs(throttle);
            m_ThrottleSigned += throttle;
            m_ThrottleSamples++;
            // m_LastTurn is the previous tick's command, compared with how fast the hull is
            // turning now.
            bool turnBlocked = now >= m_UnstickUntil && Mathf.Abs(m_LastTurn) > 0.3f
                && Mathf.Abs(tank.Motor.TurnRate) < 0.5f;
            if (turnBlocked)
            {
                // Counted in fixed steps, so this measures time only if the brain is asked once
                // per physics step.
                m_TurnBlockedTime += Time.fixedDeltaTime;
                if (m_TurnBlockedTime > TurnBlockedLimit)
                {
                    // If the way ahead is blocked it backs out, otherwise it drives forward.
                    bool noGoodWayOut = FeelersFresh(now, 1f) && m_FreeCenter < BlockedDistance;
                    StartUnstick(pos, now, noGoodWayOut ? -1f : 1f);
                    return;
                }
            }
            else
            {
                m_TurnBlockedTime = 0f;
            }

            if (now < m_StuckCheckTime)
            {
                return;
            }
            float moved = (pos - m_StuckPos).magnitude;
            float averageThrottle = m_ThrottleSamples > 0 ? m_ThrottleSum / m_ThrottleSamples : 0f;
            float signedThrottle = m_ThrottleSigned;
            // Stuck means an average |throttle| over 0.4 and less than 0.5 units moved in the 1.5s
            // window.
            bool stuck = averageThrottle > 0.4f && moved < StuckDistance && now >= m_UnstickUntil;
            ResetStuckWindow(pos, now);
            if (stuck)
            {
                // back out against the way it was last trying to go
                StartUnstick(pos, now, signedThrottle >= 0f ? -1f : 1f);
            }
        }

        // drives out for a while, turning toward the side with more room when backing
        void StartUnstick(Vector3 pos, float now, float throttleSign)
        {
            m_UnstickUntil = now + UnstickDuration;
            m_UnstickThrottle = 0.9f * throttleSign;
            // The side feelers describe the front only when cast forward, so only then do they
            // choose the side.
            if (throttleSign < 0f && m_FeelerSign > 0f
                && Mathf.Abs(m_FreeLeft - m_FreeRight) > 0.5f)
            {
                m_UnstickTurn = m_FreeLeft > m_FreeRight ? -1f : 1f;
            }
            else
            {
                m_UnstickTurn = m_Random.NextDouble() < 0.5 ? -1f : 1f;
            }
            // After driving forward out, reversing stays blocked for 1.5s. A backward unstick
            // clears the block.
            m_NoReverseUntil = throttleSign > 0f ? now + UnstickDuration + 0.7f : 0f;
            m_Aiming = false;
            m_TacticUntil = now + UnstickDuration;
            m_DodgeUntil = 0f;
            // Forgotten bombs can be judged again once the tank has moved away from where it was
            // stuck.
            ForgetJudgedBombs();
            m_TurnBlockedTime = 0f;
            m_HasWaypoint = false;
            ResetStuckWindow(pos, now);
        }

        void ResetStuckWindow(Vector3 pos, float now)
        {
            m_StuckPos = pos;
            m_StuckCheckTime = now + StuckWindow;
            m_ThrottleSum = 0f;
            m_ThrottleSigned = 0f;
            m_ThrottleSamples = 0;
        }

        // ------------------------------------------------------------- helpers

        static bool HasArea { get { return SceneRefs.PlayArea.width > FeelerLength && SceneRefs.PlayArea.height > FeelerLength; } }

        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        static Vector3 Heading(float yaw) { return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward; }
        /// <summary>
        /// 0° along +z and 90° along +x, the inverse of Heading.
        /// </summary>
        static float YawOf(Vector3 v) { return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg; }
        static Vector3 Rotate(Vector3 v, float degrees) { return Quaternion.Euler(0f, degrees, 0f) * v; }

        static Vector3 ClampToArea(Vector3 p, float margin)
        {
            // HasArea needs both sides longer than FeelerLength (12). Smaller areas, including an
            // empty Rect, leave the point unchanged.
            if (!HasArea)
            {
                return p;
            }
            Rect a = SceneRefs.PlayArea;
            p.x = Mathf.Clamp(p.x, a.xMin + margin, a.xMax - margin);
            p.z = Mathf.Clamp(p.z, a.yMin + margin, a.yMax - margin);
            return p;
        }

        // distance to the nearest play-area edge; bigger = better to be here
        static float Clearance(Vector3 p)
        {
            if (!HasArea)
            {
                // Without an area both sides score 0, so a dodge comparison keeps its first
                // choice.
                return 0f;
            }
            Rect a = SceneRefs.PlayArea;
            return Mathf.Min(Mathf.Min(p.x - a.xMin, a.xMax - p.x), Mathf.Min(p.z - a.yMin, a.yMax - p.z));
        }

        static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            float lenSq = d.sqrMagnitude;
            // A zero-length segment gives the distance to a.
            float t = lenSq > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / lenSq) : 0f;
            return (a + d * t - p).magnitude;
        }
    }
}
