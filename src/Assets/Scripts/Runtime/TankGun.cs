using UnityEngine;

namespace WeTank
{
    [DisallowMultipleComponent]
    public sealed class TankGun : MonoBehaviour
    {
        public float CooldownRemaining { get { return Mathf.Max(0f, m_NextFireTime - Time.time); } }
        public int LiveBullets { get { return BulletSystem.CountFor(m_Actor.ActorId); } }
        /// <summary>
        /// The same 5-shell cap and 0.5 s cooldown that Step enforces.
        /// </summary>
        public bool CanFire { get { return CooldownRemaining <= 0f && LiveBullets < 5; } }

        private TankActor m_Actor;
        private float m_NextFireTime;
        private ushort m_ShotSeq;

        private void Awake()
        {
            m_Actor = GetComponent<TankActor>();
        }

        internal void Step(TankCommand cmd)
        {
            if (!cmd.Fire || Time.time < m_NextFireTime || BulletSystem.Instance == null) return;
            if (LiveBullets >= 5) return;
            // Cooldown runs from the accepted shot.
            m_NextFireTime = Time.time + 0.5f;
            // Fire can still refuse when a wall blocks the muzzle; the cooldown is spent either
            // way.
            Fire();
        }

        private void Fire()
        {
            float yaw = m_Actor.Motor.Yaw;
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 forward = rot * Vector3.forward;
            Vector3 pos = m_Actor.Body.position;

            // The muzzle position comes from the scene's tank shape.
            var shape = SceneRefs.Shape;
            Vector3 muzzle = pos + rot * shape.Muzzle;

            // Probe from the hull's centre along the shot axis out to the muzzle,
            // at barrel height.
            Vector3 gunBarrel = pos + rot * new Vector3(shape.Muzzle.x, shape.Muzzle.y, shape.BoxCenter.z);
            float probeLength = Vector3.Distance(gunBarrel, muzzle);

            // A wall between hull and muzzle: no shot. A tank there: spawn just short of it.
            RaycastHit hit;
            TankActor victim;
            if (BulletSystem.Instance.Probe(gunBarrel, forward, probeLength, m_Actor, out hit, out victim))
            {
                if (victim == null)
                {
                    Sfx.Play(SfxId.Blocked, muzzle, 0.6f);
                    return;
                }
                // 0.4 is the shell radius, so the shell appears just clear of the tank, but never
                // behind the barrel probe's start.
                muzzle = gunBarrel + forward * Mathf.Max(0f, hit.distance - 0.4f);
            }

            // One shot id per shot, stamped here.
            m_ShotSeq++;
            // Ids run 1..32767 and then wrap back to 1; 0 is never sent.
            if (m_ShotSeq == 0 || m_ShotSeq >= 32768) m_ShotSeq = 1; // sequence, not identity

            var shot = new FireEvent
            {
                ShooterId = m_Actor.ActorId,
                ShotId    = m_ShotSeq,
                Origin    = muzzle,
                Yaw       = yaw,
                Age       = 0f,
            };
            BulletSystem.Instance.Spawn(shot, MatchClient.Bounces);
            // Menu-bot shots stay local and are never sent.
            if (m_Actor.Kind != TankKind.MenuBot) MatchClient.SendFire(shot);

            Effects.MuzzleFlash(muzzle, forward, m_Actor.ColorIndex);
            Sfx.Play(SfxId.Fire, muzzle, 1f);
        }
    }
}
