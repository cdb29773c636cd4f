// Stand-in for UnityEngine.ParticleSystem (Unity engine): particles only count. Emit adds live particles
// (capped by maxParticles) and each ends after its lifetime, aged by Time.deltaTime at the start of every frame.
// The modules are structs that write through to their system, as in Unity; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        static readonly List<ParticleSystem> s_Live = new List<ParticleSystem>();

        List<float> m_Left = new List<float>(); // seconds left for each live particle
        bool m_Playing;

        float m_Duration = 5f, m_Dampen;
        bool m_Loop = true, m_PlayOnAwake = true, m_EmissionOn = true, m_ShapeOn = true;
        bool m_LimitOn, m_DragBySize, m_DragByVelocity, m_ColorOn, m_SizeOn;
        ParticleSystemSimulationSpace m_Space;
        ParticleSystemScalingMode m_Scaling = ParticleSystemScalingMode.Local;
        ParticleSystemCullingMode m_Culling;
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation, m_Gravity;
        MinMaxCurve m_Limit = 1f, m_Drag, m_SizeCurve = 1f;
        MinMaxGradient m_StartColor = Color.white, m_ColorGradient = Color.white;
        int m_MaxParticles = 1000;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>
        /// Only marks the system as playing, so it emits nothing over time and ignores
        /// withChildren; Unity emits at the emission rate while playing and also plays child
        /// systems.
        /// </summary>
        public void Play(bool withChildren = true) => m_Playing = true;

        /// <summary>
        /// withChildren is ignored here; Unity also stops child systems when it is true.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            m_Playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                m_Left.Clear();
        }

        /// <summary>
        /// Only the lifetime from emitParams is used here. Position, velocity, size, colour and
        /// rotation are dropped, while Unity gives them to the new particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) =>
            Add(emitParams.m_HasLifetime ? emitParams.startLifetime : m_StartLifetime.Value, count);

        void Add(float lifetime, int count)
        {
            for (int i = 0; i < count && m_Left.Count < m_MaxParticles; i++)
                m_Left.Add(lifetime);
        }

        internal override void OnAttached()
        {
            base.OnAttached();
            m_Left = new List<float>(m_Left);
            if (s_Live.Count == 0)
                PlayerLoop.EarlyUpdate += Tick;
            s_Live.Add(this);
        }

        internal override void OnDestroyedInternal()
        {
            base.OnDestroyedInternal();
            s_Live.Remove(this);
            if (s_Live.Count == 0)
                PlayerLoop.EarlyUpdate -= Tick;
        }

        static void Tick()
        {
            float dt = Time.deltaTime;
            foreach (ParticleSystem ps in s_Live)
            {
                if (ps.m_Left.Count == 0 || !ps.gameObject.activeInHierarchy)
                    continue;
                List<float> left = ps.m_Left;
                int kept = 0;
                for (int i = 0; i < left.Count; i++)
                {
                    float t = left[i] - dt;
                    if (t > 0f)
                        left[kept++] = t;
                }
                left.RemoveRange(kept, left.Count - kept);
            }
        }

        public struct EmitParams
        {
            float m_Lifetime;
            internal bool m_HasLifetime;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
            public float startLifetime
            {
                get => m_Lifetime;
                set { m_Lifetime = value; m_HasLifetime = true; }
            }
        }

        public struct MinMaxCurve
        {
            readonly float m_Constant;
            readonly AnimationCurve m_Curve;

            public MinMaxCurve(float constant) { m_Constant = constant; m_Curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Constant = multiplier; m_Curve = curve; }

            /// <summary>
            /// A curve is read only at time 0 here; Unity evaluates a start-value curve at the
            /// system's current point in its duration.
            /// </summary>
            internal float Value => m_Curve != null ? m_Constant * m_Curve.Evaluate(0f) : m_Constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            readonly Color m_Color;
            readonly Gradient m_Gradient;

            public MinMaxGradient(Color color) { m_Color = color; m_Gradient = null; }
            public MinMaxGradient(Gradient gradient) { m_Color = Color.white; m_Gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;

            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_Scaling; set => s.m_Scaling = value; }
            public ParticleSystemCullingMode cullingMode { get => s.m_Culling; set => s.m_Culling = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve startRotation { get => s.m_StartRotation; set => s.m_StartRotation = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;

            /// <summary>
            /// Only stored here and changes nothing, since nothing emits by rate; in Unity, turning
            /// emission off stops rate-based emission.
            /// </summary>
            public bool enabled { get => s.m_EmissionOn; set => s.m_EmissionOn = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.m_ShapeOn; set => s.m_ShapeOn = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.m_LimitOn; set => s.m_LimitOn = value; }
            public MinMaxCurve limit { get => s.m_Limit; set => s.m_Limit = value; }
            public float dampen { get => s.m_Dampen; set => s.m_Dampen = value; }
            public MinMaxCurve drag { get => s.m_Drag; set => s.m_Drag = value; }
            public bool multiplyDragByParticleSize { get => s.m_DragBySize; set => s.m_DragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => s.m_DragByVelocity; set => s.m_DragByVelocity = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.m_ColorOn; set => s.m_ColorOn = value; }
            public MinMaxGradient color { get => s.m_ColorGradient; set => s.m_ColorGradient = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.m_SizeOn; set => s.m_SizeOn = value; }
            public MinMaxCurve size { get => s.m_SizeCurve; set => s.m_SizeCurve = value; }
        }
    }
}
