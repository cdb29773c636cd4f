/*
 * Turns a tank's drop-bomb command into a bomb placed behind its hull and sent to the match. Step
 * buffers a press and, on a later step, checks cooldown, the two-bomb cap and a clear spot.
 * TryFindDropPoint walks fixed gaps behind the stern, and IsClear tests each spot against the play
 * area, nearby bombs and solid colliders. Drop stamps a wrapping id, spawns the bomb locally and
 * sends it unless the tank is a menu bot.
 */
using UnityEngine;

namespace WeTank
{
    [DisallowMultipleComponent]
    public sealed class TankBomber : MonoBehaviour
    {
        public float CooldownRemaining { get { return Mathf.Max(0f, m_NextDropTime - Time.time); } }
        public int LiveBombs { get { return BombSystem.CountFor(m_Actor.ActorId); } }
        /// <summary>
        /// Applies the same two-bomb cap and cooldown that Step enforces; it ignores the buffered
        /// press and whether a drop point exists.
        /// </summary>
        public bool CanDrop { get { return CooldownRemaining <= 0f && LiveBombs < 2; } }

        // A bomb press is remembered for this long; the drop fires on the first
        // step that can take it. Cooldown, the live-bomb cap and a missing drop
        // point are checked only at that moment.
        private const float PressBuffer = 0.3f;

        private TankActor m_Actor;
        private float m_NextDropTime;
        private ushort m_BombSeq;

        private void Awake()
        {
            m_Actor = GetComponent<TankActor>();
            // The id sequence starts at a random value below 4000; Drop increments before use, so
            // the first id is one above it.
            m_BombSeq = (ushort)Random.Range(0, 4000);
        }

        internal void Step(TankCommand cmd)
        {
            float now = Time.time;

            // A tank awaiting death, or one with controls disabled, discards any buffered press,
            // so the press cannot fire once control returns.
            if (m_Actor.AwaitingDeath || !GameFlow.ControlsEnabledFor(m_Actor))
            {
                m_WantDropUntil = -1f;
                return;
            }
            if (cmd.DropBomb) m_WantDropUntil = now + PressBuffer;
            // Example: a press at 5.0 keeps the window open until 5.3. If the cooldown ends at
            // 5.2, the drop happens on the first step at or after 5.2; if it ends at 5.4, the
            // press expires unused.
            if (now > m_WantDropUntil || now < m_NextDropTime || BombSystem.Instance == null) return;
            // The press is consumed before the checks below, so a refused drop needs a new press.
            m_WantDropUntil = -1f;

            bool capped = LiveBombs >= 2;
            Vector3 point;

            if (capped || !TryFindDropPoint(out point))
            {
                if (m_Actor.IsLocalHuman) Sfx.Play(SfxId.Blocked, m_Actor.Position, 0.5f);
                if (CommandLine.Trace && m_Actor.Kind != TankKind.MenuBot)
                {
                    Debug.Log("[WeTank:Auto] BOMB refused actor=" + m_Actor.ActorId +
                              " reason=" + (capped ? "limit" : "no room"));
                }
                return;
            }

            // The one-second cooldown starts only from a successful drop; refusals leave it
            // untouched.
            m_NextDropTime = now + 1f;
            Drop(point);
            if (CommandLine.Trace && m_Actor.Kind != TankKind.MenuBot)
            {
                // m_BombSeq already holds the id that Drop just assigned.
                Debug.Log("[WeTank:Auto] BOMB drop actor=" + m_Actor.ActorId + " id=" + m_BombSeq +
                          " at=(" + point.x.ToString("F1") + "," + point.z.ToString("F1") + ")");
            }
        }

        private void Drop(Vector3 point)
        {
            m_BombSeq++;
            // Keeps ids in 1..32767 and never uses 0; for example, 32767 steps to 32768, which
            // resets to 1.
            if (m_BombSeq == 0 || m_BombSeq >= 32768) m_BombSeq = 1; // sequence, not identity

            var bomb = new BombDrop
            {
                OwnerId  = m_Actor.ActorId,
                BombId   = m_BombSeq,
                Position = point,
                Age      = 0f,
                ColorIndex = Mathf.Max(0, m_Actor.ColorIndex),
            };

            BombSystem.Instance.Spawn(bomb, true);
            if (m_Actor.Kind != TankKind.MenuBot) MatchClient.SendDropBomb(bomb);
        }

        // Gaps behind the stern, tried in order: farthest first, then closer.
        private static readonly float[] s_Gaps = { 2.0f, 0.75f, 0.0f };
        private static readonly Collider[] s_Overlaps = new Collider[16];

        private bool TryFindDropPoint(out Vector3 point)
        {
            var sceneShape = SceneRefs.Shape;
            Quaternion rot = Quaternion.Euler(0f, m_Actor.Motor.Yaw, 0f);
            Vector3 pos = m_Actor.Body != null ? m_Actor.Body.position : transform.position;
            // Local z of the hull box's rear face. Example: a centre z of 0 and a half-extent of
            // 1.5 give -1.5, so the three gaps try local z -3.5, -2.25, then -1.5.
            float sternZ = sceneShape.BoxCenter.z - sceneShape.BoxHalfExtents.z;

            for (int g = 0; g < s_Gaps.Length; g++)
            {
                var candidate = pos + rot * new Vector3(sceneShape.BoxCenter.x, 0f, sternZ - s_Gaps[g]);
                // Candidates sit on the floor top whatever the tank's height.
                candidate.y = SceneRefs.FloorTopY;
                if (IsClear(candidate)) { point = candidate; return true; }
            }

            point = default;
            return false;
        }

        private bool IsClear(Vector3 p)
        {
            if (!SceneRefs.InsidePlayArea(p, 1.5f)) return false;
            if (BombSystem.AnyBombNear(p, 2.25f, m_Actor.Kind == TankKind.MenuBot)) return false;

            // Any solid is a refusal, except the floor, tanks and bullets.
            int n = Physics.OverlapSphereNonAlloc(p + Vector3.up * 1.5f, 1.35f, s_Overlaps,
                                                  SceneRefs.SolidMask,
                                                  QueryTriggerInteraction.Ignore);
            // The shared buffer holds 16 colliders, so at most 16 overlaps are examined. Any
            // enabled one that is not the floor, a tank or a bullet refuses the spot.
            for (int i = 0; i < n; i++)
            {
                var c = s_Overlaps[i];
                if (c == null || !c.enabled || c == SceneRefs.Floor) continue;
                if (TankActor.FromCollider(c) != null) continue;
                if (c.GetComponentInParent<TankShooter.Bullet>() != null) continue;
                if (CommandLine.Trace && m_Actor.Kind != TankKind.MenuBot)
                {
                    Debug.Log("[WeTank:Auto] BOMB blocked by '" + c.name + "' layer=" + c.gameObject.layer +
                              " at=(" + p.x.ToString("F1") + "," + p.z.ToString("F1") + ")");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Time until which a press stays pending; -1 means none.
        /// </summary>
        private float m_WantDropUntil = -1f;
    }
}
