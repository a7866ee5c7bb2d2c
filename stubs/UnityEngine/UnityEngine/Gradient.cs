// Stand-in for Unity (UnityEngine): Gradient with colour and alpha keys; Evaluate blends them as Unity does.
using System;

namespace UnityEngine
{
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set { var k = (GradientColorKey[])(value ?? new GradientColorKey[0]).Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); m_ColorKeys = k; }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set { var k = (GradientAlphaKey[])(value ?? new GradientAlphaKey[0]).Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); m_AlphaKeys = k; }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                if (time <= m_ColorKeys[0].time) c = m_ColorKeys[0].color;
                else if (time >= m_ColorKeys[n - 1].time) c = m_ColorKeys[n - 1].color;
                else
                    for (int i = 0; i < n - 1; i++)
                        if (time <= m_ColorKeys[i + 1].time)
                        {
                            var k0 = m_ColorKeys[i]; var k1 = m_ColorKeys[i + 1];
                            // PerceptualBlend is not handled separately and falls through to the
                            // plain linear blend below, whereas Unity blends such keys in a
                            // perceptual colour space.
                            if (mode == GradientMode.Fixed) { c = k1.color; break; }
                            float span = k1.time - k0.time;
                            c = span <= 0f ? k1.color : Color.LerpUnclamped(k0.color, k1.color, (time - k0.time) / span);
                            break;
                        }
            }
            float alpha = 1f;
            int m = m_AlphaKeys.Length;
            if (m > 0)
            {
                if (time <= m_AlphaKeys[0].time) alpha = m_AlphaKeys[0].alpha;
                else if (time >= m_AlphaKeys[m - 1].time) alpha = m_AlphaKeys[m - 1].alpha;
                else
                    for (int i = 0; i < m - 1; i++)
                        if (time <= m_AlphaKeys[i + 1].time)
                        {
                            var k0 = m_AlphaKeys[i]; var k1 = m_AlphaKeys[i + 1];
                            if (mode == GradientMode.Fixed) { alpha = k1.alpha; break; }
                            float span = k1.time - k0.time;
                            alpha = span <= 0f ? k1.alpha : k0.alpha + (k1.alpha - k0.alpha) * (time - k0.time) / span;
                            break;
                        }
            }
            c.a = alpha;
            return c;
        }

        public bool Equals(Gradient other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (mode != other.mode || m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length) return false;
            for (int i = 0; i < m_ColorKeys.Length; i++) if (!m_ColorKeys[i].Equals(other.m_ColorKeys[i])) return false;
            for (int i = 0; i < m_AlphaKeys.Length; i++) if (!m_AlphaKeys[i].Equals(other.m_AlphaKeys[i])) return false;
            return true;
        }
        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => m_ColorKeys.Length ^ (m_AlphaKeys.Length << 4);
    }
}
