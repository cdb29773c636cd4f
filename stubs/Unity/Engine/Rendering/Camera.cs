// Stand-in for UnityEngine.Camera (Unity engine): lens settings and real world-to-screen projection; Render draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_cameras = new();

        float m_aspect = -1f;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var camera in s_cameras)
                {
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height of the target (texture or screen) unless set.</summary>
        public float aspect
        {
            get => m_aspect > 0f ? m_aspect : (float)PixelWidth / Math.Max(1, PixelHeight);
            set => m_aspect = value;
        }

        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Draws nothing: there is no GPU behind this stand-in.</summary>
        public void Render() { }

        /// <summary>Pixels from the target's bottom-left corner; z is the distance along the camera's forward axis.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var v = Quaternion.Inverse(t.rotation) * (position - t.position);
            float halfHeight, halfWidth;
            if (orthographic)
            {
                halfHeight = orthographicSize;
            }
            else
            {
                float z = MathF.Abs(v.z) < 1e-7f ? 1e-7f : v.z;
                halfHeight = z * MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);
            }
            halfWidth = halfHeight * aspect;
            // Maps onto the whole target or screen, whereas Unity maps onto the camera's pixel
            // rect, so the two agree only while the viewport rect covers the full target.
            return new Vector3((v.x / halfWidth + 1f) * 0.5f * PixelWidth, (v.y / halfHeight + 1f) * 0.5f * PixelHeight, v.z);
        }

        internal override void OnAttached()
        {
            base.OnAttached();
            if (!s_cameras.Contains(this))
            {
                s_cameras.Add(this);
            }
        }

        internal override void OnDestroyedInternal()
        {
            base.OnDestroyedInternal();
            s_cameras.Remove(this);
        }
    }
}
