// Stand-in for the Unity engine (not a rebuild): Color value type
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color black { get { return new Color(0, 0, 0); } }
        public static Color blue { get { return new Color(0, 0, 1); } }
        public static Color cyan { get { return new Color(0, 1, 1); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f); } }
        public static Color grey { get { return gray; } }
        public static Color green { get { return new Color(0, 1, 0); } }
        public static Color magenta { get { return new Color(1, 0, 1); } }
        public static Color red { get { return new Color(1, 0, 0); } }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color yellow { get { return new Color(1, 0.92156863f, 0.015686275f); } }
        public static Color clear { get { return new Color(0, 0, 0, 0); } }
        public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }
        public static Color operator *(float d, Color c) { return c * d; }
        public static bool operator ==(Color p, Color q) { float dr = p.r - q.r, dg = p.g - q.g, db = p.b - q.b, da = p.a - q.a; return dr * dr + dg * dg + db * db + da * da < 1e-10f; }
        public static bool operator !=(Color p, Color q) { return !(p == q); }
        /// <summary>
        /// Equals here reuses the approximate test of ==, so colours that differ by a tiny amount
        /// count as equal; Unity's Color.Equals compares each channel exactly.
        /// </summary>
        public override bool Equals(object o) { return o is Color && this == (Color)o; }
        public override int GetHashCode() { return r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a); }
    }
}
