// Stand-in for the Unity engine (not a rebuild): Matrix4x4 value type
using System;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        float[] ToArray() { return new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 }; }
        static Matrix4x4 FromArray(float[] a)
        {
            return new Matrix4x4 { m00 = a[0], m01 = a[1], m02 = a[2], m03 = a[3], m10 = a[4], m11 = a[5], m12 = a[6], m13 = a[7],
                m20 = a[8], m21 = a[9], m22 = a[10], m23 = a[11], m30 = a[12], m31 = a[13], m32 = a[14], m33 = a[15] };
        }
        /// <summary>
        /// The index is row * 4 + col, so a column outside 0..3 can still land inside the 16
        /// values: [0, 5] reads m11 here, while Unity throws IndexOutOfRangeException for it.
        /// </summary>
        public float this[int row, int col] { get { return ToArray()[row * 4 + col]; } set { float[] a = ToArray(); a[row * 4 + col] = value; this = FromArray(a); } }
        public static Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 }; } }
        public static Matrix4x4 operator *(Matrix4x4 p, Matrix4x4 q)
        {
            float[] a = p.ToArray(), b = q.ToArray(), c = new float[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) c[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
            return FromArray(c);
        }
        public Vector3 MultiplyPoint3x4(Vector3 v) { return new Vector3(m00 * v.x + m01 * v.y + m02 * v.z + m03, m10 * v.x + m11 * v.y + m12 * v.z + m13, m20 * v.x + m21 * v.y + m22 * v.z + m23); }
        public Vector3 MultiplyPoint(Vector3 v) { return MultiplyPoint3x4(v) / (m30 * v.x + m31 * v.y + m32 * v.z + m33); }
        public Matrix4x4 inverse
        {
            get
            {
                double[,] m = new double[4, 8];
                float[] a = ToArray();
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) m[i, j] = a[i * 4 + j]; m[i, 4 + i] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++) if (Math.Abs(m[i, c]) > Math.Abs(m[p, c])) p = i;
                    if (m[p, c] == 0) return new Matrix4x4();
                    for (int j = 0; j < 8; j++) { double t = m[c, j]; m[c, j] = m[p, j]; m[p, j] = t; }
                    double d = m[c, c];
                    for (int j = 0; j < 8; j++) m[c, j] /= d;
                    for (int i = 0; i < 4; i++) if (i != c) { double f = m[i, c]; for (int j = 0; j < 8; j++) m[i, j] -= f * m[c, j]; }
                }
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) a[i * 4 + j] = (float)m[i, 4 + j];
                return FromArray(a);
            }
        }
        public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4 {
                m00 = (1 - 2 * (y * y + z * z)) * s.x, m01 = 2 * (x * y - w * z) * s.y, m02 = 2 * (x * z + w * y) * s.z, m03 = p.x,
                m10 = 2 * (x * y + w * z) * s.x, m11 = (1 - 2 * (x * x + z * z)) * s.y, m12 = 2 * (y * z - w * x) * s.z, m13 = p.y,
                m20 = 2 * (x * z - w * y) * s.x, m21 = 2 * (y * z + w * x) * s.y, m22 = (1 - 2 * (x * x + y * y)) * s.z, m23 = p.z, m33 = 1 };
        }
        public static Matrix4x4 Translate(Vector3 v) { return TRS(v, Quaternion.identity, Vector3.one); }
        public static Matrix4x4 Scale(Vector3 v) { return TRS(Vector3.zero, Quaternion.identity, v); }
    }
}
