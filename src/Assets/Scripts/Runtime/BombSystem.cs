using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The live bombs, simulated on every copy. A bomb arms half a second after its drop; another
    /// tank driving near an armed bomb (reported by that tank's controller), a shell or the end of
    /// the fuse sets it off, and the blast kills the other tanks around it. In a session the server
    /// decides every detonation; menu bombs and bombs outside a session go off here.
    /// </summary>
    public sealed class BombSystem : MonoBehaviour
    {
        /// <summary>One bomb on the floor.</summary>
        public sealed class LiveBomb
        {
            public bool Dead, MenuWorld, Armed;
            public int OwnerId, ColorIndex;
            public ushort BombId;
            public Vector3 Position;
            public float Age, FuseLeft;
            internal GameObject Body;
            /// <summary>
            /// NextTrigger is measured on the Age clock. Starting at 0, it lets the first contact
            /// report straight away.
            /// </summary>
            internal float NextTrigger;
        }

        const float ArmDelay = 0.5f;     // MatchServer.OnBombTrigger takes bombs from this age
        const float Fuse = 10f;          // gone before BombSelfTest reports (13 s); TankBrain flees in the last 2 s
        const float TriggerRange = 2.5f; // TankBrain keeps 2.5 m (+ margin) off a bomb; the server allows 2.5 + 6 m slack
        const float BlastRadius = 6.5f;  // Effects.BombExplosion's radius; TankBrain flees within 8.5 m
        const float Size = 1.2f;

        /// <summary>
        /// The list is static: it is shared by all copies and outlives any one instance.
        /// </summary>
        static readonly List<LiveBomb> s_Live = new List<LiveBomb>();

        public static BombSystem Instance { get; private set; }
        public static IReadOnlyList<LiveBomb> Live => s_Live;

        public static int CountFor(int ownerId)
        {
            int count = 0;
            foreach (LiveBomb b in s_Live)
                if (!b.Dead && b.OwnerId == ownerId) count++;
            return count;
        }

        /// <summary>Whether a live bomb of the given world lies within the radius, horizontally.</summary>
        public static bool AnyBombNear(Vector3 point, float radius, bool menuWorld)
        {
            foreach (LiveBomb b in s_Live)
            {
                Vector3 apart = b.Position - point;
                // Height is ignored, so a bomb counts as near wherever it sits vertically.
                apart.y = 0f;
                if (!b.Dead && b.MenuWorld == menuWorld && apart.magnitude <= radius) return true;
            }
            return false;
        }

        public static float HullDistance(TankActor tank, Vector3 point)
        {
            return HullDistance(tank.Position, tank.Yaw, point);
        }

        /// <summary>The horizontal distance from a tank's hull box, standing at position and yaw, to a point.</summary>
        public static float HullDistance(Vector3 position, float yaw, Vector3 point)
        {
            TankShape shape = SceneRefs.Shape;
            // The point is turned into the tank's own frame and measured from the hull box's
            // footprint; anywhere inside gives 0. With a half-width of 1.5, a point 4 m straight
            // to the side is 2.5 m away, exactly TriggerRange.
            Vector3 local = Quaternion.Euler(0f, -yaw, 0f) * (point - position) - shape.BoxCenter;
            float dx = Mathf.Max(0f, Mathf.Abs(local.x) - shape.BoxHalfExtents.x);
            float dz = Mathf.Max(0f, Mathf.Abs(local.z) - shape.BoxHalfExtents.z);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <param name="local">True for the dropper's own bomb, which is heard at full volume.</param>
        public void Spawn(BombDrop drop, bool local)
        {
            // A drop for an owner and id that is still alive is ignored, so a repeated message
            // never spawns a second bomb.
            if (Find(drop.OwnerId, drop.BombId) != null) return;
            TankActor owner = ActorRegistry.Get(drop.OwnerId);
            var b = new LiveBomb
            {
                OwnerId = drop.OwnerId,
                BombId = drop.BombId,
                ColorIndex = drop.ColorIndex,
                MenuWorld = owner != null && owner.Kind == TankKind.MenuBot,
                Position = drop.Position,
                Age = drop.Age,
                FuseLeft = Mathf.Max(0f, Fuse - drop.Age),
                Armed = drop.Age >= ArmDelay,
            };
            b.Body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed at once so the bomb never takes part in physics, not even
            // for the rest of this frame.
            DestroyImmediate(b.Body.GetComponent<Collider>());
            b.Body.name = "Bomb " + drop.OwnerId + ":" + drop.BombId;
            b.Body.transform.SetParent(transform, false);
            b.Body.transform.position = b.Position + Vector3.up * (Size * 0.5f);
            b.Body.transform.localScale = Vector3.one * Size;
            b.Body.GetComponent<Renderer>().sharedMaterial = BulletSystem.Paint(b.ColorIndex);
            s_Live.Add(b);

            Effects.BombDrop(b.Position, b.ColorIndex);
            Sfx.Play(SfxId.BombDrop, b.Position, local ? 1f : 0.7f);
        }

        public LiveBomb Find(int ownerId, ushort bombId)
        {
            foreach (LiveBomb b in s_Live)
                if (!b.Dead && b.OwnerId == ownerId && b.BombId == bombId) return b;
            return null;
        }

        /// <summary>
        /// A blast or a fizzle. A blast kills the tanks in range other than the owner's, each
        /// reported by its controller as a hit by the owner with the bomb flag 0x8000 on the id.
        /// </summary>
        public void Detonate(BombDetonation det)
        {
            LiveBomb b = Find(det.OwnerId, det.BombId);
            // An unknown or already-ended bomb is ignored, so a repeated detonation does nothing.
            if (b == null) return;
            // End only marks the bomb dead; FixedUpdate takes it out of the list.
            End(b);
            if (det.CauseShooterId >= 0) BulletSystem.Instance?.Remove(det.CauseShooterId, det.CauseShotId, false);
            if (det.Fizzle)
            {
                Effects.BombDrop(b.Position, b.ColorIndex);
                return;
            }

            Effects.BombExplosion(b.Position, b.ColorIndex, b.MenuWorld ? 0.25f : 0.7f);
            Sfx.Play(SfxId.BombBlast, b.Position, 1f);
            IReadOnlyList<TankActor> tanks = ActorRegistry.All;
            for (int i = 0; i < tanks.Count; i++)
            {
                TankActor tank = tanks[i];
                // The owner is spared and only tanks of the bomb's world are hit. The test uses
                // hull distance, so a tank whose box edge is within 6.5 m is hit even when its
                // centre is farther.
                if (tank == null || !tank.IsAlive || tank.ActorId == b.OwnerId || (tank.Kind == TankKind.MenuBot) != b.MenuWorld
                    || HullDistance(tank, b.Position) > BlastRadius) continue;
                // The bomb flag takes the top bit of the 16-bit id, so the bomb's own number lives
                // in the lower 15 bits.
                BulletSystem.Strike(tank, b.OwnerId, (ushort)(b.BombId | 0x8000), b.MenuWorld, tank.Position);
            }
        }

        public void Clear()
        {
            foreach (LiveBomb b in s_Live) End(b);
            s_Live.Clear();
        }

        /// <summary>
        /// Sets a bomb off where this copy may decide it: here for the menu world and outside a
        /// session, through the server in a session (a client leaves it to the server).
        /// </summary>
        internal void Blow(LiveBomb b, int causeShooterId, ushort causeShotId)
        {
            if (b.MenuWorld || !Session.IsActive)
            {
                // In the menu world or outside a session, the detonation happens here. A client in
                // a session does nothing and waits for the server.
                Detonate(new BombDetonation
                {
                    OwnerId = b.OwnerId,
                    BombId = b.BombId,
                    Position = b.Position,
                    CauseShooterId = causeShooterId,
                    CauseShotId = causeShotId,
                });
            }
            else if (Session.IsServer)
            {
                MatchServer.DetonateBomb(b.OwnerId, b.BombId, causeShooterId, causeShotId, false);
            }
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = 0; i < s_Live.Count; i++)
            {
                LiveBomb b = s_Live[i];
                if (b.Dead) continue;
                b.Age += dt;
                b.FuseLeft = Mathf.Max(0f, Fuse - b.Age);
                if (!b.Armed && b.Age >= ArmDelay)
                {
                    b.Armed = true;
                    Sfx.Play(SfxId.BombArm, b.Position, 0.6f);
                }
                // A bomb whose fuse has run out but is not yet ended reaches Blow again on every
                // step until the detonation ends it.
                if (b.FuseLeft <= 0f) Blow(b, -1, 0);
                else if (b.Armed) Trigger(b);
            }
            // Dead bombs are removed only after the loop, so ending a bomb mid-loop never shifts
            // the indices being walked.
            s_Live.RemoveAll(b => b.Dead);
        }

        // Another live tank of the bomb's world within range, controlled here, sets it off: in a
        // session by telling the server (again every quarter second until it agrees).
        void Trigger(LiveBomb b)
        {
            IReadOnlyList<TankActor> tanks = ActorRegistry.All;
            for (int i = 0; i < tanks.Count; i++)
            {
                TankActor tank = tanks[i];
                // Only tanks controlled on this copy count, so each tank is checked by the copy
                // that drives it.
                if (tank == null || !tank.IsAlive || !tank.HasAuthority || tank.ActorId == b.OwnerId
                    || (tank.Kind == TankKind.MenuBot) != b.MenuWorld || HullDistance(tank, b.Position) > TriggerRange) continue;
                if (b.MenuWorld || !Session.IsActive)
                {
                    Blow(b, -1, 0);
                }
                else if (b.Age >= b.NextTrigger)
                {
                    // Repeats every 0.25 s of bomb age until the server acts on it.
                    b.NextTrigger = b.Age + 0.25f;
                    MatchClient.SendBombTrigger(new BombTrigger { OwnerId = b.OwnerId, BombId = b.BombId, TriggererId = tank.ActorId });
                }
                // Only the first tank in range reports, so a bomb is triggered at most once per
                // step.
                return;
            }
        }

        static void End(LiveBomb b)
        {
            b.Dead = true;
            if (b.Body != null) Destroy(b.Body);
        }
    }
}
