using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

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

            var points = strip.PointRows.SelectMany(r => r).ToArray();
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
            if (QuadNormalSum(points, quads).DotProduct(FaceNormal(face)) < 0)
            {
                for (var q = 0; q < quads.Count; q += 4)
                    (quads[q + 1], quads[q + 3]) = (quads[q + 3], quads[q + 1]);
            }

            var vertices = points.Select(p => p.ToVector3()).ToArray();
            return new QuadMeshResult(true, new IObleraMesh[] { ObleraMesh.CreateFromQuadMeshStructure(vertices, quads) });
        }

        private static XYZ Normal(XYZ a, XYZ b, XYZ c) => (b - a).CrossProduct(c - a);

        private static XYZ QuadNormalSum(XYZ[] p, List<int> quads)
        {
            var n = XYZ.Zero;
            for (var q = 0; q < quads.Count; q += 4)
                n += Normal(p[quads[q]], p[quads[q + 1]], p[quads[q + 2]]) + Normal(p[quads[q]], p[quads[q + 2]], p[quads[q + 3]]);
            return n;
        }

        private static XYZ FaceNormal(Face face)
        {
            if (face is PlanarFace planarFace)
                return planarFace.FaceNormal;

            var n = XYZ.Zero;
            var mesh = face.Triangulate();
            for (var i = 0; mesh != null && i < mesh.NumTriangles; i++)
            {
                var t = mesh.get_Triangle(i);
                n += Normal(mesh.Vertices[(int)t.get_Index(0)], mesh.Vertices[(int)t.get_Index(1)], mesh.Vertices[(int)t.get_Index(2)]);
            }
            return n;
        }
    }
}
