// Stand-in for UnityEngine.Sprite (Unity engine): a rectangle of a texture with its border and pixels per unit.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Left, bottom, right, top in pixels (9-slicing).</summary>
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                border = border,
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }
}
