/*
 * Builds minimap icon sprites on demand by sampling a signed distance function for each shape.
 * Each public property caches its sprite in a static field and calls Bake on first access, or
 * again once Unity reports the cached sprite destroyed, because its overloaded null check is used.
 * Bake maps each pixel centre into a -1 to 1 square and scales the distance to pixels. It then
 * writes white fill, an ink outline and alpha coverage. The shape functions share SegmentDistance
 * and PolygonDistance.
 */
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// UI icons for the tank minimap, baked from signed distance functions into mipmapped
    /// sprites on first use.
    /// </summary>
    internal static class MinimapIcons
    {
        // Chevron up-arrow, clockwise from the apex; a negative distance is inside.
        private static readonly Vector2[] s_ArrowShape =
        {
            new(0f, 0.8f), new(0.62f, -0.7f), new(0f, -0.3f), new(-0.62f, -0.7f),
        };

        private static Sprite s_Arrow, s_Ring, s_Cross, s_Dot, s_Bomb;

        /// <summary>
        /// The last argument is the outline width as a fraction of half the texture size, so 0.16
        /// at 64 pixels gives 0.16 × 32 = 5.12 pixels of outline.
        /// </summary>
        public static Sprite Arrow => s_Arrow != null ? s_Arrow : s_Arrow = Bake("Minimap Arrow", 64, ArrowDistance, 0.16f);
        public static Sprite Ring => s_Ring != null ? s_Ring : s_Ring = Bake("Minimap Ring", 64, RingDistance, 0.07f);
        public static Sprite Cross => s_Cross != null ? s_Cross : s_Cross = Bake("Minimap Cross", 64, CrossDistance, 0.16f);
        public static Sprite Dot => s_Dot != null ? s_Dot : s_Dot = Bake("Minimap Dot", 32, DotDistance, 0.30f);
        public static Sprite Bomb => s_Bomb != null ? s_Bomb : s_Bomb = Bake("Minimap Bomb", 64, BombDistance, 0.12f);
        private static float ArrowDistance(Vector2 p) => PolygonDistance(s_ArrowShape, p);

        /// <summary>
        /// Gives a band of half-width 0.07 around radius 0.7, so points with magnitude 0.63 to 0.77
        /// are inside.
        /// </summary>
        private static float RingDistance(Vector2 p) => Mathf.Abs(p.magnitude - 0.7f) - 0.07f;

        private static float CrossDistance(Vector2 p)
        {
            // Folding into the first quadrant mirrors the one diagonal capsule into all four arms
            // of an X.
            p = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y));
            return SegmentDistance(p, Vector2.zero, new Vector2(0.46f, 0.46f)) - 0.15f;
        }

        private static float DotDistance(Vector2 p) => p.magnitude - 0.5f;

        // A disc joined by eight spikes pointing outwards.
        private static float BombDistance(Vector2 p)
        {
            var disc = p.magnitude - 0.5f;
            const float sector = Mathf.PI * 0.25f;
            // Folds the angle into the range -π/8 to π/8 around the nearest multiple of π/4, so a
            // point at π/4 + 0.1 gets a = 0.1.
            var a = Mathf.Repeat(Mathf.Atan2(p.y, p.x) + sector * 0.5f, sector) - sector * 0.5f;
            // Rotates the point onto the local x axis so one spike segment stands for all eight.
            var local = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * p.magnitude;
            // The spike starts at 0.4, inside the 0.5 disc, so Min joins the two into one shape.
            var spike = SegmentDistance(local, new Vector2(0.4f, 0f), new Vector2(0.7f, 0f)) - 0.09f;
            return Mathf.Min(disc, spike);
        }

        static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var pa = p - a;
            var ba = b - a;
            var h = Mathf.Clamp01(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba));
            return (pa - ba * h).magnitude;
        }

        // Signed distance to a polygon; positive outside.
        static float PolygonDistance(Vector2[] v, Vector2 p)
        {
            // d holds the smallest squared distance so far and takes one square root at the end. s
            // flips once per edge that passes the crossing test, so an odd count leaves it
            // negative for inside.
            float d = Vector2.Dot(p - v[0], p - v[0]), s = 1f;
            for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
            {
                var e = v[j] - v[i];
                var w = p - v[i];
                var b = w - e * Mathf.Clamp01(Vector2.Dot(w, e) / Vector2.Dot(e, e));
                d = Mathf.Min(d, Vector2.Dot(b, b));
                // c0 and c1 test whether the edge spans p.y, and c2 tests which side of the edge p
                // lies on.
                bool c0 = p.y >= v[i].y, c1 = p.y < v[j].y, c2 = e.x * w.y > e.y * w.x;
                if ((c0 && c1 && c2) || (!c0 && !c1 && !c2)) s = -s;
            }
            return s * Mathf.Sqrt(d);
        }

        // Renders the white shape with an ink-coloured outline into a mipmapped sprite.
        static Sprite Bake(string name, int size, System.Func<Vector2, float> distance, float outline)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 0;

            var pixels = new Color32[size * size];
            var radius = size * 0.5f;
            var outlineWidth = outline * radius;
            var ink = UIKit.Ink;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Samples pixel centres, so at size 64 column 0 maps to (0.5 / 64) × 2 − 1 ≈
                    // -0.984.
                    var uv = new Vector2(((x + 0.5f) / size) * 2f - 1f, ((y + 0.5f) / size) * 2f - 1f);
                    float d = distance(uv) * radius;
                    // Coverage ramps across one pixel at the edge instead of rounding to 0 or 1.
                    var shape = Mathf.Clamp01(0.5f - d);
                    // Coverage reaches outlineWidth pixels further out. Where shape is 0 the
                    // colour stays ink, which draws the outline band.
                    var edge = Mathf.Clamp01(0.5f - (d - outlineWidth));
                    pixels[y * size + x] = new Color32(
                        ToByte(Mathf.Lerp(ink.r, 1f, shape)),
                        ToByte(Mathf.Lerp(ink.g, 1f, shape)),
                        ToByte(Mathf.Lerp(ink.b, 1f, shape)),
                        ToByte(Mathf.Max(edge, shape)));
                }
            }
            texture.SetPixels32(pixels);
            // Mipmaps are built from the written level, and the CPU copy is released, so the
            // pixels cannot be read back afterwards.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Clamping first keeps the rounded value within 0 to 255 before the byte cast.
        /// </summary>
        static byte ToByte(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
    }
}
