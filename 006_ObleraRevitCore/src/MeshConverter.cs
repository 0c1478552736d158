using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Oblera.Math3d;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// Outcome of a quad-mesh conversion; on failure Meshes is empty and the caller triangulates.
    /// </summary>
    internal sealed class QuadMeshResult
    {
        internal static readonly QuadMeshResult Failed = new QuadMeshResult(false, new IObleraMesh[0]);

        internal bool Success { get; }
        internal IEnumerable<IObleraMesh> Meshes { get; }

        internal QuadMeshResult(bool success, IEnumerable<IObleraMesh> meshes)
        {
            Success = success;
            Meshes = meshes;
        }
    }

    /// <summary>
    /// Turns a face bounded by one loop of four curves into a quad strip: the opposite curves 0 and
    /// 2 are the rows, 1 and 3 the columns, and the grid between them becomes quads.
    /// </summary>
    internal static class MeshConverter
    {
        internal static QuadMeshResult ConvertToQuadMesh(Face face)
        {
            var loops = face.GetEdgesAsCurveLoops();
            if (loops == null || loops.Count != 1)
                return QuadMeshResult.Failed;

            var curveInfos = loops[0].GetOrderedCurves().Select((c, i) => new CurveInfo(i, c)).ToList();
            if (!curveInfos.TryGetCurvesByRowsAndColumns(out var rowCurves, out var columnCurves))
                return QuadMeshResult.Failed;

            // In an ordered loop the opposite curve runs the other way, so the second row is reversed.
            var rows = Tessellation.TessellateCurves(face, rowCurves[0].Curve, rowCurves[1].Curve, true, true);
            var columns = Tessellation.TessellateCurves(face, columnCurves[0].Curve, columnCurves[1].Curve, true, true);
            if (!rows.HasAlignedUvRows(2) || !columns.HasAlignedUvRows(2))
                return QuadMeshResult.Failed;

            Tessellation.CurveTessellation strip;
            if (face is PlanarFace)
            {
                if (!Tessellation.TryGetPlanarQuadStripTessellation(rows, columns, out strip))
                    return QuadMeshResult.Failed;
            }
            else
            {
                strip = Tessellation.GetQuadStripTessellationFromUvRows(face, rows.UvRows[0], rows.UvRows[1], columns.PointRows[0].Count - 2);
            }

            if (strip.PointRows.Count < 2 || !Tessellation.TryGetQuadStripNumRowsAndNumColumns(strip.PointRows, out var numRows, out var numColumns) || numColumns < 2)
                return QuadMeshResult.Failed;

            var vertices = strip.PointRows.SelectMany(r => r).Select(p => p.ToVector3()).ToArray();
            var quads = new List<int>();
            for (var j = 0; j < numRows - 1; j++)
            {
                for (var k = 0; k < numColumns - 1; k++)
                {
                    var a = j * numColumns + k;
                    var b = (j + 1) * numColumns + k;
                    quads.AddRange(new[] { a, b, b + 1, a + 1 });
                }
            }

            // The quads follow the loop's order; they are flipped when that faces away from the face.
            if (Dot(QuadNormalSum(vertices, quads), FaceNormal(face)) < 0)
            {
                for (var q = 0; q < quads.Count; q += 4)
                    (quads[q + 1], quads[q + 3]) = (quads[q + 3], quads[q + 1]);
            }

            return new QuadMeshResult(true, new IObleraMesh[] { ObleraMesh.CreateFromQuadMeshStructure(vertices, quads) });
        }

        private static double[] QuadNormalSum(Vector3[] v, List<int> quads)
        {
            var n = new double[3];
            for (var q = 0; q < quads.Count; q += 4)
            {
                var (a, b, c) = (v[quads[q]], v[quads[q + 1]], v[quads[q + 2]]);
                Accumulate(n, a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z);
                var d = v[quads[q + 3]];
                Accumulate(n, a.X, a.Y, a.Z, c.X, c.Y, c.Z, d.X, d.Y, d.Z);
            }
            return n;
        }

        private static double[] FaceNormal(Face face)
        {
            if (face is PlanarFace planarFace)
                return new[] { planarFace.FaceNormal.X, planarFace.FaceNormal.Y, planarFace.FaceNormal.Z };

            var n = new double[3];
            var mesh = face.Triangulate();
            for (var i = 0; mesh != null && i < mesh.NumTriangles; i++)
            {
                var t = mesh.get_Triangle(i);
                var (a, b, c) = (mesh.Vertices[(int)t.get_Index(0)], mesh.Vertices[(int)t.get_Index(1)], mesh.Vertices[(int)t.get_Index(2)]);
                Accumulate(n, a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z);
            }
            return n;
        }

        private static void Accumulate(double[] n, double ax, double ay, double az, double bx, double by, double bz, double cx, double cy, double cz)
        {
            double ux = bx - ax, uy = by - ay, uz = bz - az, vx = cx - ax, vy = cy - ay, vz = cz - az;
            n[0] += uy * vz - uz * vy;
            n[1] += uz * vx - ux * vz;
            n[2] += ux * vy - uy * vx;
        }

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    }
}
