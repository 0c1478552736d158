// Stand-in for 3ds Max (host program): a point, and a 4x3 transform whose last row is the translation (points are row vectors).
namespace Autodesk.Max.MaxPlus
{
    public struct Point3
    {
        public Point3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public class Matrix3
    {
        private readonly Point3[] _rows;

        public Matrix3(Point3 row0, Point3 row1, Point3 row2, Point3 row3) => _rows = new[] { row0, row1, row2, row3 };

        public static Matrix3 Identity => new Matrix3(new Point3(1, 0, 0), new Point3(0, 1, 0), new Point3(0, 0, 1), new Point3(0, 0, 0));

        public Point3 GetTrans() => _rows[3];

        /// <summary>
        /// A copy with the given translation.
        /// </summary>
        public Matrix3 SetTrans(Point3 p) => new Matrix3(_rows[0], _rows[1], _rows[2], p);
    }
}
