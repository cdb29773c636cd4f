// Stand-in for UnityEngine.Texture, Texture2D, ImageConversion and ScreenCapture (Unity engine): pixels kept, PNG/JPG through StbImageWriteSharp; the screen is a blank frame.
using System;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        readonly TextureFormat m_format;
        Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_format = textureFormat;
            m_pixels = new Color32[width * height];
        }

        /// <summary>Pixels row by row from the bottom row up, as in Unity.</summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length)
            {
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            }
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        /// <summary>Uploads to the GPU in Unity; the pixels here are already where they are read.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Reads from RenderTexture.active (or the screen), which is always a blank, transparent black frame here.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            int w = (int)source.width, h = (int)source.height;
            for (int y = Math.Max(0, destY); y < Math.Min(height, destY + h); y++)
            {
                for (int x = Math.Max(0, destX); x < Math.Min(width, destX + w); x++)
                {
                    m_pixels[y * width + x] = default;
                }
            }
        }

        /// <summary>Image bytes top row first (image files run top-down, Unity textures bottom-up).</summary>
        internal byte[] TopDownBytes(bool alpha)
        {
            int comps = alpha ? 4 : 3;
            var data = new byte[width * height * comps];
            int i = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    var c = m_pixels[y * width + x];
                    data[i++] = c.r;
                    data[i++] = c.g;
                    data[i++] = c.b;
                    if (alpha)
                    {
                        data[i++] = c.a;
                    }
                }
            }
            return data;
        }

        internal bool HasAlpha => m_format != TextureFormat.RGB24;
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.HasAlpha;
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(tex.TopDownBytes(alpha), tex.width, tex.height,
                alpha ? ColorComponents.RedGreenBlueAlpha : ColorComponents.RedGreenBlue, stream);
            return stream.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(tex.TopDownBytes(false), tex.width, tex.height,
                ColorComponents.RedGreenBlue, stream, Math.Clamp(quality, 1, 100));
            return stream.ToArray();
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes the screen, a blank black frame here, as a PNG of the screen size times superSize.</summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int scale = Math.Max(1, superSize);
            var frame = new Texture2D(Screen.width * scale, Screen.height * scale, TextureFormat.RGB24, false);
            try
            {
                File.WriteAllBytes(filename, frame.EncodeToPNG());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message);
            }
        }
    }
}
