// Stand-in for UnityEngine.Mesh and UnityEngine.MeshFilter (Unity engine): vertex data kept, bounds computed from the vertices.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new();

        Vector3[] m_vertices = Array.Empty<Vector3>();
        Vector3[] m_normals = Array.Empty<Vector3>();
        Vector2[] m_uv = Array.Empty<Vector2>();
        Color32[] m_colors32 = Array.Empty<Color32>();
        List<int[]> m_subMeshes = new() { Array.Empty<int>() };

        public Bounds bounds { get; private set; }

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = Copy(value); }
        public Color32[] colors32 { get => (Color32[])m_colors32.Clone(); set => m_colors32 = Copy(value); }

        /// <summary>All submeshes' indices; setting makes one submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_subMeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set
            {
                // No index is checked against the vertex count here, whereas Unity reports an
                // error for triangles that reference vertices the mesh does not have.
                m_subMeshes.Clear();
                m_subMeshes.Add(Copy(value));
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity accepts UV channels 0 to 7; this stub throws for every channel except 0.
            if (channel != 0)
            {
                throw new NotSupportedException("Only UV channel 0 is kept by this stand-in.");
            }
            m_uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            // A submesh index past the last submesh grows the list with empty submeshes here;
            // Unity reports an error unless subMeshCount was raised first.
            while (m_subMeshes.Count <= submesh)
            {
                m_subMeshes.Add(Array.Empty<int>());
            }
            m_subMeshes[submesh] = inTriangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (var v in m_vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        /// <summary>Tangents only matter to shading, which this stand-in does not do.</summary>
        public void RecalculateTangents() { }

        /// <summary>
        /// The shared built-in mesh of a primitive (for GameObject.CreatePrimitive): a box with Unity's
        /// primitive extents (cube 1, sphere 1, cylinder and capsule 1x2x1, plane 10x10, quad 1x1 facing -z).
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_primitives.TryGetValue(type, out var mesh))
            {
                return mesh;
            }
            var size = type switch
            {
                PrimitiveType.Cylinder or PrimitiveType.Capsule => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            var h = size * 0.5f;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                corners[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            }
            mesh = new Mesh { name = type.ToString(), vertices = corners };
            mesh.triangles = new[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
            };
            s_primitives[type] = mesh;
            return mesh;
        }

        internal override void ResetClone()
        {
            base.ResetClone();
            m_subMeshes = new List<int[]>(m_subMeshes);
        }

        static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
