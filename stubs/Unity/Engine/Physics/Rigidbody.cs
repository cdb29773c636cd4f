// Stand-in for UnityEngine.Rigidbody and its enums (Unity physics): pose read and written through the transform;
// a non-kinematic body moves by its velocity (and gravity) each fixed step. No collision response.
using System.Collections.Generic;

namespace UnityEngine
{
    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64
    }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public enum CollisionDetectionMode { Discrete = 0 }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();

        static Rigidbody() => PlayerLoop.PhysicsStep += Step;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>
        /// Reads and writes the transform at once; in Unity, setting Rigidbody.position or rotation
        /// updates the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Unity applies MovePosition and MoveRotation during the next physics step; here they take
        /// effect immediately.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;

        internal override void OnAttached()
        {
            base.OnAttached();
            s_Bodies.Add(this);
        }

        internal override void OnDestroyedInternal()
        {
            s_Bodies.Remove(this);
            base.OnDestroyedInternal();
        }

        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = 0; i < s_Bodies.Count; i++)
            {
                Rigidbody b = s_Bodies[i];
                if (b.isKinematic || !b.gameObject.activeInHierarchy) continue;
                Vector3 v = b.velocity;
                if (b.useGravity) v += Physics.gravity * dt;
                RigidbodyConstraints c = b.constraints;
                if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                b.velocity = v;
                if (v.x != 0f || v.y != 0f || v.z != 0f) b.transform.position += v * dt;
            }
        }
    }
}
