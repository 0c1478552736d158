/*
 * Value-type vectors for the geometry code: float Vector2, Vector3 and Vector4, and a double
 * precision DVector3, each with public mutable fields. Equality compares every component exactly
 * with ==, so a NaN component makes a vector unequal to itself, and GetHashCode feeds the
 * components' hashes in order to Hash.Combine. Vector3.Transform follows Matrix4x4's row-vector
 * layout. Vector2's subtraction, Cross, Min and Max serve Line2D's segment test and its bounding
 * box.
 */
using System;

namespace Oblera.Math3d
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Line2D's orientation test builds its edge vectors with this operator before taking
        /// Cross.
        /// </summary>
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);

        /// <summary>
        /// The z component of the 3D cross product of the two vectors.
        /// </summary>
        public float Cross(Vector2 other) => X * other.Y - Y * other.X;

        /// <summary>
        /// Component-wise, so the result can mix both inputs: Min((1, 5), (3, 2)) is (1, 2);
        /// Line2D.BoundingBox relies on this to order its corners.
        /// </summary>
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => Hash.Combine(X.GetHashCode(), Y.GetHashCode());
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// A fresh value on each access; AABox.CenterBottom returns it for an empty box.
        /// </summary>
        public static Vector3 Zero => new Vector3(0, 0, 0);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);

        /// <summary>
        /// AABox merges go through these; since Empty starts at +infinity and -infinity, the first
        /// merged point replaces both corners: Min(+infinity, 2) is 2.
        /// </summary>
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

        /// <summary>
        /// Transforms this point by the matrix (row-vector convention: p * m, translation included).
        /// </summary>
        public Vector3 Transform(Matrix4x4 m)
            => new Vector3(
                X * m.M11 + Y * m.M21 + Z * m.M31 + m.M41,
                X * m.M12 + Y * m.M22 + Z * m.M32 + m.M42,
                X * m.M13 + Y * m.M23 + Z * m.M33 + m.M43);

        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => Hash.Combine(X.GetHashCode(), Y.GetHashCode(), Z.GetHashCode());
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct Vector4 : IEquatable<Vector4>
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public bool Equals(Vector4 other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
        public override bool Equals(object obj) => obj is Vector4 v && Equals(v);
        public override int GetHashCode() => Hash.Combine(X.GetHashCode(), Y.GetHashCode(), Z.GetHashCode(), W.GetHashCode());
        public override string ToString() => $"({X}, {Y}, {Z}, {W})";
    }

    /// <summary>
    /// A double precision 3D vector, used for values that keep Revit's precision (directions, positions).
    /// </summary>
    public struct DVector3 : IEquatable<DVector3>
    {
        public double X;
        public double Y;
        public double Z;

        public DVector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Scalar multiply; Normalize and SafeNormalize divide by multiplying with 1.0 / length.
        /// </summary>
        public static DVector3 operator *(DVector3 a, double s) => new DVector3(a.X * s, a.Y * s, a.Z * s);

        public double Dot(DVector3 other) => X * other.X + Y * other.Y + Z * other.Z;

        /// <summary>
        /// Square root of the dot product with itself: (3, 4, 0) gives 5.
        /// </summary>
        public double Length() => Math.Sqrt(Dot(this));

        /// <summary>
        /// Divides by the length; a zero vector gives NaN components.
        /// </summary>
        public DVector3 Normalize() => this * (1.0 / Length());

        /// <summary>
        /// Like Normalize, but a zero-length vector is returned unchanged.
        /// </summary>
        public DVector3 SafeNormalize()
        {
            var length = Length();
            // A zero length fails the test, and so does a NaN length, since NaN > 0 is false; (3,
            // 4, 0) becomes (0.6, 0.8, 0).
            return length > 0 ? this * (1.0 / length) : this;
        }

        public bool Equals(DVector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is DVector3 v && Equals(v);
        public override int GetHashCode() => Hash.Combine(X.GetHashCode(), Y.GetHashCode(), Z.GetHashCode());
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
