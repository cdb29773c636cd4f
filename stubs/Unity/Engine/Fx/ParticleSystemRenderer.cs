// Stand-in for UnityEngine.ParticleSystemRenderer (Unity engine): the particle drawing settings, kept and never drawn.
namespace UnityEngine
{
    /// <summary>
    /// Unity also has VerticalBillboard and Mesh render modes; only these three exist here.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard }
    public enum ParticleSystemRenderSpace { View }
    public enum ParticleSystemSortMode { None, Distance }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
    }
}
