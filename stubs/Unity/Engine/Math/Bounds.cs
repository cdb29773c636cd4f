// Stand-in for UnityEngine.Bounds (Unity engine): an axis-aligned box by centre and extents.
namespace UnityEngine
{
    /// <summary>
    /// Unity's Bounds also has Contains, Intersects, Expand and ==; this stub has none of them.
    /// </summary>
    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public override string ToString() => "Center: " + center + ", Extents: " + extents;
    }
}
