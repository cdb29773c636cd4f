// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider, CapsuleCollider and MeshCollider (Unity physics):
// shapes kept in a registry that the Physics queries test against. A MeshCollider is the box of its mesh's bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();

        // The world shape, kept while the transform's world pose and scale and the shape's own values stay the same.
        PxShape m_Shape;
        Vector3 m_Position, m_Scale;
        Quaternion m_Rotation;
        bool m_ShapeValid;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// World-space bounding box.
        public Bounds bounds
        {
            get
            {
                // Computed even when the collider is disabled or its object inactive; Unity
                // returns an empty box in those cases.
                PxShape s = WorldShape;
                return new Bounds(s.C.ToVector3(), (s.E * 2).ToVector3());
            }
        }

        /// The world shape if the transform were at position/rotation (its scale kept).
        internal PxShape ShapeAt(Vector3 position, Quaternion rotation) => Build(position, rotation, transform.lossyScale);
        internal abstract PxShape Build(Vector3 position, Quaternion rotation, Vector3 scale);
        internal virtual bool HasShape => true;

        internal PxShape WorldShape
        {
            get
            {
                Transform t = transform;
                Vector3 p = t.position, s = t.lossyScale;
                Quaternion r = t.rotation;
                if (!m_ShapeValid || !Same(p, m_Position) || !Same(s, m_Scale)
                    || r.x != m_Rotation.x || r.y != m_Rotation.y || r.z != m_Rotation.z || r.w != m_Rotation.w)
                {
                    m_Shape = Build(p, r, s);
                    m_Position = p;
                    m_Rotation = r;
                    m_Scale = s;
                    m_ShapeValid = true;
                }
                return m_Shape;
            }
        }

        /// Call from a shape setter.
        protected void ShapeChanged() => m_ShapeValid = false;

        static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
        internal static Vector3 Scaled(Vector3 v, Vector3 s) => new Vector3(v.x * s.x, v.y * s.y, v.z * s.z);

        internal override void OnAttached()
        {
            base.OnAttached();
            s_All.Add(this);
        }

        internal override void OnDestroyedInternal()
        {
            s_All.Remove(this);
            base.OnDestroyedInternal();
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = new Vector3(1f, 1f, 1f);

        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; ShapeChanged(); } }

        internal override PxShape Build(Vector3 position, Quaternion rotation, Vector3 scale)
            => PxShape.Make(position, rotation, Scaled(m_Center, scale), Scaled(m_Size, scale) * 0.5f, 0);
    }

    public class SphereCollider : Collider
    {
        /// <summary>
        /// With no center or radius setters, every sphere here keeps a zero center and radius 0.5;
        /// Unity lets both be changed.
        /// </summary>
        Vector3 m_Center;
        float m_Radius = 0.5f;

        internal override PxShape Build(Vector3 position, Quaternion rotation, Vector3 scale)
            => PxShape.Make(position, rotation, Scaled(m_Center, scale), default, m_Radius * MaxAbs(MaxAbs(scale.x, scale.y), scale.z));
    }

    public class CapsuleCollider : Collider
    {
        /// <summary>
        /// Center, radius, height and direction have no setters in this stub, so each capsule keeps
        /// these defaults; Unity exposes all four.
        /// </summary>
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;
        int m_Direction = 1;

        internal override PxShape Build(Vector3 position, Quaternion rotation, Vector3 scale)
            => Capsule(position, rotation, scale, m_Center, m_Radius, m_Height, m_Direction);

        internal static PxShape Capsule(Vector3 position, Quaternion rotation, Vector3 s, Vector3 center, float radius, float height, int d)
        {
            float along = Mathf.Abs(d == 0 ? s.x : d == 1 ? s.y : s.z);
            float r = radius * (d == 0 ? MaxAbs(s.y, s.z) : d == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y));
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            var h = new Vector3(d == 0 ? half : 0f, d == 1 ? half : 0f, d == 2 ? half : 0f);
            return PxShape.Make(position, rotation, Scaled(center, s), h, r);
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// Nothing assigns m_Mesh, as there is no sharedMesh property, so the shape always follows
        /// the MeshFilter's current mesh.
        /// </summary>
        Mesh m_Mesh;

        // Without a mesh of its own it takes the MeshFilter's, as Unity does when the collider is added.
        Mesh ShapeMesh
        {
            get
            {
                if (m_Mesh != null) return m_Mesh;
                var filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }

        internal override bool HasShape => ShapeMesh != null;

        internal override PxShape Build(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Mesh mesh = ShapeMesh;
            Bounds b = mesh != null ? mesh.bounds : default;
            return PxShape.Make(position, rotation, Scaled(b.center, scale), Scaled(b.extents, scale), 0);
        }
    }
}
