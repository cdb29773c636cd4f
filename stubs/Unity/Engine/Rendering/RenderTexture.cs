// Stand-in for UnityEngine.RenderTexture (Unity engine): a size and settings with no GPU surface; reads from it are blank.
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default }

    public sealed class RenderTexture : Texture
    {
        bool m_created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            // Depth and format are dropped here, while a Unity RenderTexture keeps them in its
            // depth and format properties.
            this.width = width;
            this.height = height;
        }

        /// <summary>The target that ReadPixels reads from (null: the screen).</summary>
        public static RenderTexture active { get; set; }

        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public bool Create() => m_created = true;
        public bool IsCreated() => m_created;
        public void Release() => m_created = false;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var texture = new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                temp.Release();
            }
        }
    }
}
