using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The shells in flight, simulated on every copy from the shot events. A shell flies at 30 m/s
    /// from its muzzle, bounces off walls the lobby's number of times and then ends in a puff; two
    /// shells that meet clash; a shell on a tank is reported by that tank's controller; a shell on
    /// a bomb sets it off through whoever decides the bomb.
    /// </summary>
    public sealed class BulletSystem : MonoBehaviour
    {
        /// <summary>One shell in flight.</summary>
        public sealed class LiveBullet
        {
            /// <summary>
            /// Dead shells stay in s_Live until the end of the next FixedUpdate, so every reader
            /// checks Dead. MenuWorld keeps menu-bot shells apart from match tanks, shells and
            /// bombs.
            /// </summary>
            public bool Dead, MenuWorld;
            public int ShooterId, ColorIndex, Bounces;
            public ushort ShotId;
            public Vector3 Position, PreviousPosition, Direction;
            internal GameObject Body;
        }

        const float Speed = 30f;        // what TankBrain leads and dodges with
        const float Radius = 0.4f;      // TankGun spawns a shell this far short of a tank
        const float BombContact = 1.5f; // a shell passing this close to a bomb sets it off

        static readonly List<LiveBullet> s_Live = new List<LiveBullet>();
        /// <summary>
        /// One result buffer shared by every cast. Hits past the sixteenth are not returned, and
        /// Nearest reads only the first n hits of the latest cast.
        /// </summary>
        static readonly RaycastHit[] s_Hits = new RaycastHit[16];
        static readonly Dictionary<int, Material> s_Paint = new Dictionary<int, Material>();

        public static BulletSystem Instance { get; private set; }
        public static IReadOnlyList<LiveBullet> Live => s_Live;

        /// <summary>
        /// Counts shells that are still live, so a shell ended this step no longer counts even
        /// though it is still in the list.
        /// </summary>
        public static int CountFor(int shooterId)
        {
            int count = 0;
            foreach (LiveBullet b in s_Live)
                if (!b.Dead && b.ShooterId == shooterId) count++;
            return count;
        }

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Spawn(FireEvent shot, int bounces)
        {
            TankActor shooter = ActorRegistry.Get(shot.ShooterId);
            var b = new LiveBullet
            {
                ShooterId = shot.ShooterId,
                ShotId = shot.ShotId,
                ColorIndex = MatchClient.ColorOf(shot.ShooterId),
                MenuWorld = shooter != null && shooter.Kind == TankKind.MenuBot,
                Bounces = Mathf.Max(0, bounces),
                Position = shot.Origin,
                Direction = Quaternion.Euler(0f, shot.Yaw, 0f) * Vector3.forward,
            };
            b.Body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            b.Body.name = "Shell " + shot.ShooterId + ":" + shot.ShotId;
            b.Body.transform.SetParent(transform, false);
            b.Body.transform.localScale = Vector3.one * (Radius * 2f);
            // The body is only for show. The casts ignore triggers, so a shell never stops on
            // another shell's body; Clash finds meeting shells instead.
            b.Body.GetComponent<Collider>().isTrigger = true;
            b.Body.GetComponent<Renderer>().sharedMaterial = Paint(b.ColorIndex);
            b.Body.AddComponent<TankShooter.Bullet>();
            s_Live.Add(b);

            // A relayed shot is already this old: it starts where it has got to by now.
            Move(b, Mathf.Max(0f, shot.Age) * Speed);
            // This is set after the catch-up, so the first clash and bomb sweep starts where the
            // shell appears, not at the muzzle.
            b.PreviousPosition = b.Position;
        }

        /// <summary>The first wall or live tank of the same world along a ray, skipping <paramref name="ignore"/>.</summary>
        public bool Probe(Vector3 origin, Vector3 dir, float maxDist, TankActor ignore, out RaycastHit hit, out TankActor victim)
        {
            int n = Physics.RaycastNonAlloc(origin, dir, s_Hits, maxDist, SceneRefs.SolidMask, QueryTriggerInteraction.Ignore);
            // With no shooter to ignore, the ray checks tanks of the match world.
            return Nearest(n, ignore, ignore != null && ignore.Kind == TankKind.MenuBot, out hit, out victim);
        }

        public void Remove(int shooterId, ushort shotId, bool effect)
        {
            // End only marks the shell dead, so the list is not changed while this loop walks it.
            foreach (LiveBullet b in s_Live)
                if (!b.Dead && b.ShooterId == shooterId && b.ShotId == shotId) End(b, effect);
        }

        public void Clear()
        {
            foreach (LiveBullet b in s_Live) End(b, false);
            s_Live.Clear();
        }

        void FixedUpdate()
        {
            // At a 0.02 s fixed step this is 0.6 m per step.
            float step = Speed * Time.fixedDeltaTime;
            // Every shell moves before any pair is tested, so Clash compares paths over the same
            // step.
            for (int i = 0; i < s_Live.Count; i++)
            {
                LiveBullet b = s_Live[i];
                if (b.Dead) continue;
                b.PreviousPosition = b.Position;
                Move(b, step);
            }
            for (int i = 0; i < s_Live.Count; i++)
            {
                LiveBullet b = s_Live[i];
                // Each pair is tested once (j > i). The test stops as soon as b dies, so a dead
                // shell clashes with nothing else.
                for (int j = i + 1; j < s_Live.Count && !b.Dead; j++)
                    if (!s_Live[j].Dead && s_Live[j].MenuWorld == b.MenuWorld) Clash(b, s_Live[j]);
                if (!b.Dead) TouchBombs(b);
            }
            // This is the only place dead shells leave s_Live.
            s_Live.RemoveAll(b => b.Dead);
        }

        // Carries a shell the given distance: it bounces off walls while it has bounces left and
        // ends on a tank, on a wall with none left, or far outside the arena.
        void Move(LiveBullet b, float distance)
        {
            // At most 8 wall contacts per move, so a shell caught between walls cannot loop
            // forever. Any distance left after the eighth contact is dropped.
            for (int guard = 0; guard < 8 && distance > 0f && !b.Dead; guard++)
            {
                int n = Physics.SphereCastNonAlloc(b.Position, Radius, b.Direction, s_Hits, distance,
                                                   SceneRefs.SolidMask, QueryTriggerInteraction.Ignore);
                // No tank is ignored here, so a shell can hit its own shooter.
                if (!Nearest(n, null, b.MenuWorld, out RaycastHit hit, out TankActor victim))
                {
                    b.Position += b.Direction * distance;
                    break;
                }
                b.Position += b.Direction * hit.distance;
                distance -= hit.distance;
                if (victim != null)
                {
                    HitTank(b, victim);
                    break;
                }

                // Only the horizontal part of the normal is used, so shells stay level. A surface
                // facing almost straight up or down (horizontal length under 0.01) ends the shell
                // instead.
                Vector3 normal = hit.normal;
                normal.y = 0f;
                if (b.Bounces <= 0 || normal.sqrMagnitude < 1e-4f)
                {
                    End(b, true);
                    break;
                }
                normal.Normalize();
                b.Bounces--;
                b.Direction = Vector3.Reflect(b.Direction, normal).normalized;
                // The shell is nudged 0.01 m off the wall so the next cast does not start inside
                // it.
                b.Position += normal * 0.01f;
                Effects.BulletBounce(hit.point, b.ColorIndex);
                Sfx.Play(SfxId.Bounce, hit.point, 0.5f);
            }
            // A shell that leaves the play area ends without a puff.
            if (!b.Dead && !SceneRefs.InsidePlayArea(b.Position, -5f)) End(b, false);
            if (!b.Dead) b.Body.transform.position = b.Position;
        }

        // The nearest of the first n hits in s_Hits that stops a shell: a wall it does not start
        // in, or a live tank of the given world other than the one ignored.
        static bool Nearest(int n, TankActor ignore, bool menuWorld, out RaycastHit hit, out TankActor victim)
        {
            hit = default;
            victim = null;
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = s_Hits[i].collider;
                // The floor, disabled colliders and hits no nearer than the best found so far are
                // skipped.
                if (c == null || !c.enabled || c == SceneRefs.Floor || s_Hits[i].distance >= best) continue;
                TankActor tank = TankActor.FromCollider(c);
                // A wall hit at distance 0 is one the cast began inside, so it is skipped and a
                // shell can move away from a wall it touches. A tank stops the shell only if it is
                // alive, not ignored and of the same world.
                bool stops = tank == null
                    ? s_Hits[i].distance > 0f
                    : tank != ignore && tank.IsAlive && (tank.Kind == TankKind.MenuBot) == menuWorld;
                if (!stops) continue;
                best = s_Hits[i].distance;
                hit = s_Hits[i];
                victim = tank;
            }
            return best < float.MaxValue;
        }

        // A shell on a tank ends there.
        static void HitTank(LiveBullet b, TankActor victim)
        {
            Strike(victim, b.ShooterId, b.ShotId, b.MenuWorld, b.Position);
            End(b, false);
        }

        // A shell or a blast on a tank: spawn protection absorbs it; otherwise the tank's controller
        // reports the hit (a menu tank simply dies) and waits for the kill.
        internal static void Strike(TankActor victim, int shooterId, ushort shotId, bool menuWorld, Vector3 at)
        {
            // Protection is checked first, so it absorbs shells in the menu world too.
            if (victim.IsProtected)
            {
                Effects.ShieldHit(at, victim.ColorIndex);
            }
            else if (menuWorld)
            {
                MenuBots.Kill(victim);
            }
            else if (victim.HasAuthority && !victim.AwaitingDeath)
            {
                MatchClient.ReportHit(new HitReport
                {
                    VictimId = victim.ActorId,
                    ShooterId = shooterId,
                    ShotId = shotId,
                    Position = victim.Position,
                });
                victim.MarkAwaitingDeath();
            }
        }

        // Two shells whose paths over the last step came within two radii of each other.
        static void Clash(LiveBullet a, LiveBullet b)
        {
            // This is the closest approach of the two paths in relative motion, with t held to
            // this step. Example: starting 2 m apart and closing at 1.2 m per step, t clamps to 1
            // and the gap is 0.8 m. That is exactly two radii (0.64 squared), so it still counts
            // as a clash.
            Vector3 apart = a.PreviousPosition - b.PreviousPosition;
            Vector3 closing = (a.Position - a.PreviousPosition) - (b.Position - b.PreviousPosition);
            float t = closing.sqrMagnitude > 1e-6f ? Mathf.Clamp01(-Vector3.Dot(apart, closing) / closing.sqrMagnitude) : 0f;
            if ((apart + closing * t).sqrMagnitude > 4f * Radius * Radius) return;
            Sfx.Play(SfxId.BulletClash, a.Position, 0.8f);
            End(a, true);
            End(b, true);
        }

        // A shell passing over a live bomb of its world sets it off, with the shell as its cause.
        static void TouchBombs(LiveBullet b)
        {
            if (BombSystem.Instance == null) return;
            IReadOnlyList<BombSystem.LiveBomb> bombs = BombSystem.Live;
            for (int i = 0; i < bombs.Count && !b.Dead; i++)
            {
                BombSystem.LiveBomb bomb = bombs[i];
                if (bomb.Dead || bomb.MenuWorld != b.MenuWorld) continue;
                // Only horizontal distance counts. A path passing within 1.5 m of the bomb's
                // centre sets it off, whatever the heights.
                Vector3 from = b.PreviousPosition - bomb.Position, path = b.Position - b.PreviousPosition;
                from.y = path.y = 0f;
                float t = path.sqrMagnitude > 1e-6f ? Mathf.Clamp01(-Vector3.Dot(from, path) / path.sqrMagnitude) : 0f;
                if ((from + path * t).magnitude <= BombContact) BombSystem.Instance.Blow(bomb, b.ShooterId, b.ShotId);
            }
        }

        static void End(LiveBullet b, bool puff)
        {
            // Ending twice does nothing, so Clash, Remove and Clear can reach a shell that has
            // already ended.
            if (b.Dead) return;
            b.Dead = true;
            if (puff) Effects.BulletPuff(b.Position, b.ColorIndex);
            if (b.Body != null) Destroy(b.Body);
        }

        /// <summary>One shared material per tank colour, for shells and bombs.</summary>
        internal static Material Paint(int colorIndex)
        {
            // A cached material that has been destroyed compares equal to null in Unity and is
            // rebuilt.
            if (!s_Paint.TryGetValue(colorIndex, out Material paint) || paint == null)
            {
                paint = new Material(Shader.Find("Standard")) { color = Palette.Get(colorIndex) };
                s_Paint[colorIndex] = paint;
            }
            return paint;
        }
    }

    /// <summary>What the game keeps of the tank shooter: the marker on a shell's collider.</summary>
    public static class TankShooter
    {
        /// <summary>Marks a shell's collider, so overlap queries can tell it from a solid.</summary>
        public sealed class Bullet : MonoBehaviour
        {
        }
    }
}
