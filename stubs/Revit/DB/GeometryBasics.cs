// Stand-in for the Revit API (host program): points, vectors, transforms, boxes and colours, with real math.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in model space (feet).</summary>
    public class XYZ
    {
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);

        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }

    /// <summary>A point in a face's parameter space.</summary>
    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public UV Add(UV o) => new UV(U + o.U, V + o.V);
        public UV Subtract(UV o) => new UV(U - o.U, V - o.V);
        public UV Multiply(double f) => new UV(U * f, V * f);
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV o) => Subtract(o).GetLength();

        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator *(UV a, double f) => a.Multiply(f);

        public override string ToString() => FormattableString.Invariant($"({U:0.000000000}, {V:0.000000000})");
    }

    /// <summary>An affine transform: three basis vectors and an origin.</summary>
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        internal Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ;
        }

        /// <summary>A new identity transform on every call, as callers may change it.</summary>
        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>Rotation by an angle (radians) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var a = axis.Normalize();
            XYZ Rotate(XYZ v) // Rodrigues
            {
                var c = Math.Cos(angle); var s = Math.Sin(angle);
                return v * c + a.CrossProduct(v) * s + a * (a.DotProduct(v) * (1 - c));
            }
            return new Transform(XYZ.Zero, Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ));
        }

        /// <summary>
        /// Origin can be set only inside the assembly, and the three basis vectors cannot be set at
        /// all; Revit's Transform has public setters for all four.
        /// </summary>
        public XYZ Origin { get; internal set; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }

        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        /// <summary>This transform applied after <paramref name="right"/>.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public override string ToString() => $"Origin {Origin} X {BasisX} Y {BasisY} Z {BasisZ}";
    }

    /// <summary>An axis-aligned box in the coordinates of its transform.</summary>
    public class BoundingBoxXYZ
    {
        /// <summary>
        /// The constructor is internal, and Min, Max and Transform are read-only. Revit's
        /// BoundingBoxXYZ has a public constructor, settable properties and an Enabled flag, which
        /// is not present here.
        /// </summary>
        internal BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }

        public XYZ Min { get; }
        public XYZ Max { get; }
        public Transform Transform { get; } = Transform.Identity;

        internal static BoundingBoxXYZ Union(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return new BoundingBoxXYZ(
                new XYZ(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                new XYZ(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
        }

        internal static BoundingBoxXYZ OfPoints(System.Collections.Generic.IEnumerable<XYZ> points)
        {
            BoundingBoxXYZ box = null;
            foreach (var p in points) box = Union(box, new BoundingBoxXYZ(p, p));
            return box;
        }
    }

    /// <summary>An RGB colour.</summary>
    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public override string ToString() => $"({Red}, {Green}, {Blue})";
    }
}
