using System;
using System.Collections.Generic;

namespace Oblera.Math3d
{
    /// <summary>
    /// An axis-aligned box. Empty has Min at +infinity and Max at -infinity, so merging with it
    /// gives the other box.
    /// </summary>
    public struct AABox
    {
        public Vector3 Min;
        public Vector3 Max;

        public AABox(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        public static AABox Empty => new AABox(
            new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
            new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity));

        public bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;

        public static AABox Create(IEnumerable<Vector3> points)
        {
            var box = Empty;
            foreach (var p in points)
                box = box.Merge(p);
            return box;
        }

        public AABox Merge(AABox other) => new AABox(Vector3.Min(Min, other.Min), Vector3.Max(Max, other.Max));

        public AABox Merge(Vector3 p) => new AABox(Vector3.Min(Min, p), Vector3.Max(Max, p));

        /// <summary>
        /// The center of the bottom face (Z is up). An empty box gives the origin.
        /// </summary>
        public Vector3 CenterBottom => IsEmpty ? Vector3.Zero : new Vector3((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, Min.Z);

        public override string ToString() => $"[{Min}, {Max}]";
    }

    /// <summary>
    /// A double precision axis-aligned box (for example level extents in a view).
    /// </summary>
    public struct DAABox
    {
        public DVector3 Min;
        public DVector3 Max;

        public DAABox(DVector3 min, DVector3 max)
        {
            Min = min;
            Max = max;
        }

        public override string ToString() => $"[{Min}, {Max}]";
    }

    public struct AABox2D
    {
        public Vector2 Min;
        public Vector2 Max;

        public AABox2D(Vector2 min, Vector2 max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// True when the boxes overlap or touch.
        /// </summary>
        public bool Intersects(AABox2D other)
            => Min.X <= other.Max.X && other.Min.X <= Max.X && Min.Y <= other.Max.Y && other.Min.Y <= Max.Y;
    }

    /// <summary>
    /// A 2D line segment from A to B.
    /// </summary>
    public struct Line2D
    {
        public Vector2 A;
        public Vector2 B;

        public Line2D(Vector2 a, Vector2 b)
        {
            A = a;
            B = b;
        }

        public AABox2D BoundingBox() => new AABox2D(Vector2.Min(A, B), Vector2.Max(A, B));

        /// <summary>
        /// True when the two segments cross or touch (collinear overlaps included).
        /// </summary>
        public bool Intersects(Line2D other)
        {
            var d1 = Orientation(other.A, other.B, A);
            var d2 = Orientation(other.A, other.B, B);
            var d3 = Orientation(A, B, other.A);
            var d4 = Orientation(A, B, other.B);

            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            return (d1 == 0 && OnSegment(other.A, other.B, A))
                || (d2 == 0 && OnSegment(other.A, other.B, B))
                || (d3 == 0 && OnSegment(A, B, other.A))
                || (d4 == 0 && OnSegment(A, B, other.B));
        }

        private static float Orientation(Vector2 p, Vector2 q, Vector2 r) => (q - p).Cross(r - p);

        private static bool OnSegment(Vector2 p, Vector2 q, Vector2 r)
            => r.X >= Math.Min(p.X, q.X) && r.X <= Math.Max(p.X, q.X) && r.Y >= Math.Min(p.Y, q.Y) && r.Y <= Math.Max(p.Y, q.Y);
    }
}
