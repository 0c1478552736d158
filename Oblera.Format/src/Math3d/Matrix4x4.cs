using System;
using System.Linq;

namespace Oblera.Math3d
{
    /// <summary>
    /// A 4x4 float matrix in the row-vector convention: a point p maps to p * M, so the rows 1-3
    /// hold the X, Y and Z basis vectors and row 4 (M41, M42, M43) holds the translation.
    /// </summary>
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public Matrix4x4(
            float m11, float m12, float m13, float m14,
            float m21, float m22, float m23, float m24,
            float m31, float m32, float m33, float m34,
            float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        public static Matrix4x4 Identity => new Matrix4x4(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1);

        public static Matrix4x4 CreateScale(float scale) => new Matrix4x4(
            scale, 0, 0, 0,
            0, scale, 0, 0,
            0, 0, scale, 0,
            0, 0, 0, 1);

        public static Matrix4x4 CreateTranslation(Vector3 t) => Identity.SetTranslation(t);

        /// <summary>
        /// The translation part (row 4).
        /// </summary>
        public Vector3 Translation => new Vector3(M41, M42, M43);

        /// <summary>
        /// Returns a copy with the translation replaced; this matrix is not changed.
        /// </summary>
        public Matrix4x4 SetTranslation(Vector3 t)
        {
            var m = this;
            m.M41 = t.X;
            m.M42 = t.Y;
            m.M43 = t.Z;
            return m;
        }

        /// <summary>
        /// Row-vector product: (a * b) applies a first, then b.
        /// </summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var x = a.ToArray();
            var y = b.ToArray();
            var r = new float[16];
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    r[i * 4 + j] = x[i * 4] * y[j] + x[i * 4 + 1] * y[4 + j] + x[i * 4 + 2] * y[8 + j] + x[i * 4 + 3] * y[12 + j];
            return FromArray(r);
        }

        /// <summary>
        /// Row by row: M11, M12, ..., M44.
        /// </summary>
        public float[] ToArray() => new[]
        {
            M11, M12, M13, M14,
            M21, M22, M23, M24,
            M31, M32, M33, M34,
            M41, M42, M43, M44,
        };

        public static Matrix4x4 FromArray(float[] a) => new Matrix4x4(
            a[0], a[1], a[2], a[3],
            a[4], a[5], a[6], a[7],
            a[8], a[9], a[10], a[11],
            a[12], a[13], a[14], a[15]);

        public bool Equals(Matrix4x4 other)
        {
            var a = ToArray();
            var b = other.ToArray();
            for (var i = 0; i < 16; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => Hash.Combine(ToArray().Select(f => f.GetHashCode()));
        public override string ToString() => string.Join(" ", ToArray());
    }
}
