/*
 * Holds one tank's identity, life state and cached component references, and runs its per-tick
 * simulation only where it has authority. Initialize caches the Rigidbody, hull and sibling
 * components. Bind then assigns the id and role, resets the motor and sync buffer and registers
 * the tank in ActorRegistry; Unbind and OnDestroy remove it again. On the authority, FixedUpdate
 * reads a command from the pluggable input and steps the motor, gun and optional bomber. Other
 * copies learn life state through Respawn and ApplyAliveFromSnapshot. SetDead and Respawn switch
 * renderers and colliders together and raise Died or Respawned.
 */
using Unity.Netcode;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// One tank's identity and state, for a network player or a bot. Replication is handled by
    /// TankSync; the actor itself is plain Transform/Rigidbody state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TankActor : MonoBehaviour
    {
        public int ActorId { get; private set; } = -1;

        public TankKind Kind { get; private set; }
        public bool HasAuthority { get; private set; }
        public bool IsLocalHuman { get; private set; }

        /// <summary>Pluggable brain. Only the authority's is ever polled.</summary>
        public ITankInput InputSource;

        /// <summary>False until an actor id has been bound to this tank.</summary>
        public bool IsBound => ActorId >= 0;

        public bool IsAlive { get; private set; } = true;
        /// <summary>
        /// Local time until which ReadCommand returns an empty command. Zero clears the window,
        /// because Time.time is never negative.
        /// </summary>
        float m_AwaitingDeathUntil;
        public bool AwaitingDeath => Time.time < m_AwaitingDeathUntil;
        public bool IsProtected => Time.time < ProtectedUntil;
        /// <summary>Local time when spawn protection ends.</summary>
        public float ProtectedUntil { get; private set; }

        public string DisplayName { get; private set; } = "Tank";
        public int ColorIndex { get; private set; } = -1;

        /// <summary>Teleport sequence number, so stale respawns are not applied.</summary>
        public byte TeleportCounter { get; private set; }

        public Rigidbody Body { get; private set; }
        public BoxCollider Hull { get; private set; }
        public Collider[] Colliders { get; private set; }
        public Renderer[] Renderers { get; private set; }
        public TankMotor Motor { get; private set; }
        public TankGun Gun { get; private set; }
        public TankBomber Bomber { get; private set; }
        public TankSync Sync { get; private set; }
        public TankColor Paint { get; private set; }

        public event System.Action<TankActor> Died;
        public event System.Action<TankActor> Respawned;

        public Vector3 Position => Body != null ? Body.position : transform.position;
        public float Yaw => (Body != null ? Body.rotation : transform.rotation).eulerAngles.y;
        public Vector3 Forward => (Body != null ? Body.rotation : transform.rotation) * Vector3.forward;
        /// <summary>
        /// Only yaw rotates the muzzle offset, so any pitch or roll of the body does not tilt the
        /// muzzle point.
        /// </summary>
        public Vector3 MuzzleWorld => Position + Quaternion.Euler(0f, Yaw, 0f) * SceneRefs.Shape.Muzzle;

        /// <summary>
        /// Must run before Bind, which calls Motor and Sync without null checks. The true argument
        /// also collects colliders and renderers on inactive children.
        /// </summary>
        internal void Initialize(Rigidbody body, BoxCollider hull)
        {
            Body = body;
            Hull = hull;
            Colliders = GetComponentsInChildren<Collider>(true);
            Renderers = GetComponentsInChildren<Renderer>(true);
            Motor = GetComponent<TankMotor>();
            Gun = GetComponent<TankGun>();
            Bomber = GetComponent<TankBomber>();
            Sync = GetComponent<TankSync>();
            Paint = GetComponent<TankColor>();
        }

        public void Bind(int actorId, TankKind kind, bool authority, bool localHuman)
        {
            // When rebinding an already bound tank, its old id is unregistered first so the
            // registry holds no entry under the previous id.
            if (IsBound) ActorRegistry.Unregister(this);

            ActorId = actorId;
            Kind = kind;
            HasAuthority = authority;
            IsLocalHuman = localHuman;

            // Only a local human gets an input assigned here. Otherwise InputSource keeps whatever
            // was assigned before, so a bot brain must be set separately.
            if (localHuman) InputSource = new HumanTankInput();

            if (Body != null)
            {
                // Kinematic and gravity-free, so the body moves only where Motor or Sync places
                // it. Only the authority interpolates; other copies take positions from Sync.
                Body.isKinematic = true;
                Body.useGravity = false;
                Body.collisionDetectionMode = CollisionDetectionMode.Discrete;
                Body.interpolation = authority ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
            }

            Motor.ResetFromTransform();
            Sync.ResetBuffer();
            gameObject.name = $"{kind} {actorId}";
            ActorRegistry.Register(this);
        }

        public void Unbind()
        {
            if (IsBound) ActorRegistry.Unregister(this);
            ActorId = -1;
        }

        void OnDestroy() => Unbind();

        // ---------------------------------------------------------------- identity

        public void SetProfile(string displayName, int colorIndex)
        {
            if (!string.IsNullOrEmpty(displayName)) DisplayName = displayName;
            // The comparison uses the raw index, while the stored value is clamped by
            // Palette.Clamp. Paint may be absent, so recolouring is skipped then.
            if (colorIndex != ColorIndex)
            {
                ColorIndex = Palette.Clamp(colorIndex);
                if (Paint != null) Paint.Apply(ColorIndex);
            }
        }

        // ---------------------------------------------------------------- per-tick work

        public TankCommand ReadCommand()
        {
            // An empty command is returned while dead, during the post-lethal-hit window, or while
            // GameFlow disables controls for this tank.
            if (InputSource == null || !IsAlive || AwaitingDeath || !GameFlow.ControlsEnabledFor(this))
                return default;
            return InputSource.ReadCommand(this);
        }

        /// <summary>
        /// Owner locally registered a hit it believes was lethal: input is ignored for a short window
        /// while the kill is awaited.
        /// </summary>
        public void MarkAwaitingDeath()
        {
            m_AwaitingDeathUntil = Time.time + 0.6f;
        }

        public void SetDead()
        {
            // The guard means Died fires once per life, even if several kill reports arrive.
            if (!IsAlive) return;
            IsAlive = false;
            m_AwaitingDeathUntil = 0f;
            Motor.Stop();
            SetVisuals(false);
            SetColliders(false);
            Died?.Invoke(this);
        }

        public void Respawn(Vector3 position, float yaw, float protectionSeconds)
        {
            // A locally started respawn advances the counter by one; the byte cast wraps 255 to 0.
            Respawn(position, yaw, protectionSeconds, (byte)(TeleportCounter + 1));
        }

        /// <param name="teleport">
        /// Teleport sequence for this respawn. The authority always adopts it; others adopt it unless it
        /// is behind the current counter (compared modulo 256).
        /// </param>
        public void Respawn(Vector3 position, float yaw, float protectionSeconds, byte teleport)
        {
            // Height is always forced to the scene's tank root height, whatever Y the caller
            // passed.
            position.y = SceneRefs.TankRootY;

            // Counters are compared across the wrap. For example, counter 250 and teleport 3 give
            // (byte)(3-250) = 9, which is below 128, so it is adopted. Counter 3 and teleport 250
            // give 247, so it is rejected as stale. An equal counter gives 0 and is applied again.
            if (HasAuthority || (byte)(teleport - TeleportCounter) < 128)
                TeleportCounter = teleport;
            else return;

            // The authority moves through its motor. Other copies snap their sync buffer so they
            // do not interpolate across the teleport.
            if (HasAuthority) Motor.Teleport(position, yaw);
            else Sync.Snap(position, yaw);

            IsAlive = true;
            m_AwaitingDeathUntil = 0f;
            ProtectedUntil = Time.time + protectionSeconds;
            SetColliders(true);
            SetVisuals(true);
            Respawned?.Invoke(this);
        }

        /// <summary>Takes over the given teleport counter without moving the tank.</summary>
        internal void AdoptTeleportCounter(byte counter) => TeleportCounter = counter;

        /// <summary>Applies the alive flag from a replicated snapshot; the authority ignores it.</summary>
        internal void ApplyAliveFromSnapshot(bool alive)
        {
            if (HasAuthority) return;
            if (alive == IsAlive) return;
            // A revival from a snapshot turns colliders and visuals on but, unlike Respawn, leaves
            // protection and the teleport counter alone and does not raise Respawned.
            if (alive)
            {
                IsAlive = true;
                SetColliders(true);
                SetVisuals(true);
            }
            else
            {
                SetDead();
            }
        }

        // ---------------------------------------------------------------- authority simulation

        public TankCommand LastCommand { get; private set; }

        void FixedUpdate()
        {
            // Copies without authority are positioned by TankSync instead of simulated here.
            if (!IsBound || !HasAuthority) return;

            var command = ReadCommand();
            // Recorded even while dead, when it is the empty command.
            LastCommand = command;

            if (IsAlive)
            {
                Motor.Step(command, Time.fixedDeltaTime);
                Gun.Step(command);
                if (Bomber != null) Bomber.Step(command);
            }
        }

        // ---------------------------------------------------------------- visuals

        bool m_VisualsShown = true;

        void Update()
        {
            // Flash while spawn-protected.
            bool on = IsAlive && (!IsProtected || Mathf.Repeat(Time.time * 8f, 1f) > 0.35f);
            // Mathf.Repeat(Time.time * 8, 1) cycles eight times a second, and the tank is hidden
            // for the first 35% of each cycle while protected. The IsAlive check keeps a dead tank
            // hidden, and m_VisualsShown avoids toggling renderers every frame.
            if (on != m_VisualsShown && IsAlive) SetVisuals(on);
        }

        void SetVisuals(bool on)
        {
            // Recorded before the null check, so Update's flashing logic sees the intended state
            // even before Initialize has cached renderers.
            m_VisualsShown = on;
            if (Renderers == null) return;
            foreach (var r in Renderers)
                if (r != null && !(r is TrailRenderer)) r.enabled = on;   // trails are left alone
        }

        void SetColliders(bool on)
        {
            if (Colliders == null) return;
            foreach (var c in Colliders)
                if (c != null) c.enabled = on;
        }

        /// <summary>
        /// The tank is looked up on the collider's attached Rigidbody if it has one, otherwise
        /// among its parents. Returns null for a null collider or one that is not part of a tank.
        /// </summary>
        public static TankActor FromCollider(Collider c)
        {
            if (c == null) return null;
            var body = c.attachedRigidbody;
            return body != null ? body.GetComponent<TankActor>() : c.GetComponentInParent<TankActor>();
        }
    }
}
