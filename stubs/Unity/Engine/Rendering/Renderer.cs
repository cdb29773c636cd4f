// Stand-in for UnityEngine.Renderer, MeshRenderer, TrailRenderer and the UnityEngine.Rendering enums they use (Unity engine): settings kept, nothing drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>Static batching is a build step of Unity's; nothing is batched here.</summary>
        public bool isPartOfStaticBatch => false;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                var copy = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
                copy[0] = value;
                m_materials = copy;
            }
        }

        /// <summary>Per-renderer overrides only change how Unity draws; nothing here reads them back.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
    }

    public class MeshRenderer : Renderer { }

    public sealed class TrailRenderer : Renderer { }
}
