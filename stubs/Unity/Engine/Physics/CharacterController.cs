// Stand-in for UnityEngine.CharacterController and CollisionFlags (Unity physics): an upright capsule collider
// whose Move sweeps it against the other solid colliders and slides along what it meets.
namespace UnityEngine
{
    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        const float Skin = 0.01f;

        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;

        /// Whether the last Move ended on something below it.
        public bool isGrounded { get; private set; }

        internal override PxShape Build(Vector3 position, Quaternion rotation, Vector3 scale)
            => CapsuleCollider.Capsule(position, rotation, scale, m_Center, m_Radius, m_Height, 1);

        /// Moves by motion, stopping at solids and sliding along them (up to three times); colliders it starts in are passed through.
        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            Quaternion rot = transform.rotation;
            PxVec p = new PxVec(transform.position), delta = new PxVec(motion);
            // Unlike Unity's controller, this one never steps up ledges and checks no slope limit;
            // every hit only slides.
            for (int i = 0; i < 3; i++)
            {
                double len = delta.Mag;
                if (len < 1e-7) break;
                PxVec dir = delta / len;
                var found = Physics.Sweep(ShapeAt(p.ToVector3(), rot), dir.ToVector3(), len + Skin, Physics.AllLayers,
                    QueryTriggerInteraction.Ignore, false, this);
                if (found.Count == 0) { p += delta; break; }
                Physics.Hit hit = found[0];
                for (int k = 1; k < found.Count; k++)
                    if (found[k].Distance < hit.Distance) hit = found[k];
                double advance = System.Math.Max(0.0, hit.Distance - Skin);
                p += dir * advance;
                PxVec n = hit.Normal;
                flags |= n.y > 0.7 ? CollisionFlags.Below : n.y < -0.7 ? CollisionFlags.Above : CollisionFlags.Sides;
                PxVec rest = delta - dir * advance;
                delta = rest - n * PxVec.Dot(rest, n);
            }
            transform.position = p.ToVector3();
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }
}
