// Stand-in for UnityEngine.Light, QualitySettings and RenderSettings (Unity engine): lighting and quality values kept, nothing lit.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    /// <summary>
    /// Unity also defines Hard = 1, which this enum does not.
    /// </summary>
    public enum LightShadows { None, Soft = 2 }
    public enum LightRenderMode { Auto, ForcePixel }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }
}
