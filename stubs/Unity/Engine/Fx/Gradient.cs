// Stand-in for UnityEngine.Gradient (Unity engine): colour and alpha keys, evaluated by linear blending.
using System;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // No limit on key counts here, unlike Unity, whose gradients hold at most eight colour
            // keys and eight alpha keys.
            m_Colors = (GradientColorKey[])colorKeys.Clone();
            m_Alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_Colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_Alphas, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_Colors.Length > 0)
            {
                (int i, int j, float f) = Segment(m_Colors.Length, k => m_Colors[k].time, time);
                c = Color.Lerp(m_Colors[i].color, m_Colors[j].color, f);
            }
            c.a = 1f;
            if (m_Alphas.Length > 0)
            {
                (int i, int j, float f) = Segment(m_Alphas.Length, k => m_Alphas[k].time, time);
                c.a = Mathf.Lerp(m_Alphas[i].alpha, m_Alphas[j].alpha, f);
            }
            return c;
        }

        // The keys on either side of t and how far t lies between them.
        static (int, int, float) Segment(int count, Func<int, float> timeAt, float t)
        {
            if (t <= timeAt(0))
                return (0, 0, 0f);
            for (int k = 1; k < count; k++)
            {
                if (t <= timeAt(k))
                {
                    float t0 = timeAt(k - 1), t1 = timeAt(k);
                    return (k - 1, k, t1 > t0 ? (t - t0) / (t1 - t0) : 1f);
                }
            }
            return (count - 1, count - 1, 0f);
        }
    }
}
