using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The tank colours: one per tank in a full game, each with a name. Any index is clamped into range.
    /// </summary>
    public static class Palette
    {
        private static readonly int[] s_Rgb =
        {
            0xE53935, 0xFB8C00, 0xFDD835, 0x7CB342, 0x2E7D32,
            0x00897B, 0x1E88E5, 0x8E44AD, 0xEC407A, 0x37373F,
        };

        private static readonly string[] s_Names =
        {
            "Red", "Orange", "Yellow", "Lime", "Green",
            "Teal", "Blue", "Purple", "Pink", "Charcoal",
        };

        public static int Count => s_Rgb.Length;

        /// <summary>Any int (a wire byte included) to 0..Count-1.</summary>
        public static int Clamp(int index)
        {
            return Mathf.Clamp(index, 0, Count - 1);
        }

        public static Color Get(int index)
        {
            int rgb = s_Rgb[Clamp(index)];
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        /// <summary>The darker shade for tracks and trims.</summary>
        public static Color Dark(int index)
        {
            return Color.Lerp(Get(index), Color.black, 0.45f);
        }

        public static string Name(int index)
        {
            return s_Names[Clamp(index)];
        }

        /// <summary>"#RRGGBB", for rich text.</summary>
        public static string Hex(int index)
        {
            return "#" + ColorUtility.ToHtmlStringRGB(Get(index));
        }
    }
}
