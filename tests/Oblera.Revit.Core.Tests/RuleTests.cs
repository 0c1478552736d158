/*
 * Tests the lower-level rules the exporter depends on, mostly by calling them directly. The rules
 * are turning a planar face into a quad mesh, building a planar quad strip from row and column
 * tessellations, expanding exporter nodes that reuse an instance, and parsing pipe-separated name
 * lists. The face tests open a small JSON model through the Revit API types to get real faces. The
 * instance-key test exports the shared TestModel twice.
 */
using Autodesk.Revit.DB;
using Oblera.Format;
using Oblera.Math3d;
using Xunit;

namespace Oblera.Revit.Core.Tests;

/// <summary>
/// The rules the export jobs rest on: quad meshes and strips, instance keys, node expansion and name lists.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Element 1 is a 4 × 2 × 1 box whose top is a rectangle. Element 2 is a triangular prism whose
    /// top is a triangle.
    /// </summary>
    private const string ShapesJson = """
    { "title": "Shapes", "elements": [
        { "id": 1, "name": "Box", "boxes": [ { "min": [0, 0, 0], "max": [4, 2, 1] } ] },
        { "id": 2, "name": "Prism", "extrusions": [ { "profile": [[0, 0], [4, 0], [0, 3]], "bottom": 0, "top": 1 } ] } ] }
    """;

    /// <summary>
    /// Writes the shapes to a fresh temporary folder and opens them. Returns the faces of the
    /// element's solid whose normal points mostly up, with z above 0.5.
    /// </summary>
    private static List<PlanarFace> TopFaces(long elementId)
    {
        var path = Path.Combine(System.IO.Directory.CreateTempSubdirectory("oblera-shapes-").FullName, "shapes.json");
        File.WriteAllText(path, ShapesJson);
        var document = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path);
        // The folder is removed straight after opening. The element and its geometry are then read
        // from the opened document.
        System.IO.Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        var solid = document.GetElement(new ElementId(elementId)).get_Geometry(new Options()).OfType<Solid>().Single();
        return solid.Faces.Cast<Face>().OfType<PlanarFace>().Where(f => f.FaceNormal.Z > 0.5).ToList();
    }

    [Fact]
    public void QuadMesh_ARectangleBecomesOneQuadFacingLikeTheFace_ATriangleFails()
    {
        var rectangle = TopFaces(1).Single();
        var result = MeshConverter.ConvertToQuadMesh(rectangle);

        Assert.True(result.Success);
        var mesh = Assert.Single(result.Meshes);
        Assert.Equal(2, mesh.NumFaces);
        Assert.Equal(new[] { 0f, 4f }, mesh.Vertices.Select(v => v.X).Distinct().OrderBy(x => x));
        Assert.All(mesh.Vertices, v => Assert.Equal(1f, v.Z));
        for (var f = 0; f < mesh.NumFaces; f++)
        {
            var (a, b, c) = (mesh.Vertices[mesh.Indices[3 * f]], mesh.Vertices[mesh.Indices[3 * f + 1]], mesh.Vertices[mesh.Indices[3 * f + 2]]);
            // The top face's normal is +Z, so seen from above each triangle must turn
            // counter-clockwise: the z part of (b − a) × (c − a) must be positive. For a = (0,0),
            // b = (4,0), c = (4,2) it is 4 × 2 − 0 × 4 = 8.
            Assert.True((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) > 0, "triangle winds against the face normal");
        }

        // A triangular top cannot become one quad, so the conversion reports failure.
        Assert.False(MeshConverter.ConvertToQuadMesh(TopFaces(2).Single()).Success);
    }

    [Fact]
    public void PlanarQuadStrip_InterpolatesTheInnerColumnsBetweenTheRows_TheCurveColumnsAtTheEnds()
    {
        // Builds a curve tessellation from point rows. Each point's x and y are used both for its
        // XYZ at z = 0 and for its UV.
        static Tessellation.CurveTessellation Rows(params (double X, double Y)[][] rows) => new(
            rows.Select(r => (IList<XYZ>)r.Select(p => new XYZ(p.X, p.Y, 0)).ToList()).ToList(), true,
            rows.Select(r => (IList<UV>)r.Select(p => new UV(p.X, p.Y)).ToList()).ToList());
        // Rows y = 0 and y = 2 of three points; the column curves x = 0 and x = 4 hold one point between them.
        var rows = Rows(new[] { (0.0, 0.0), (2.0, 0.0), (4.0, 0.0) }, new[] { (0.0, 2.0), (2.0, 2.0), (4.0, 2.0) });
        var columns = Rows(new[] { (0.0, 0.0), (0.0, 1.0), (0.0, 2.0) }, new[] { (4.0, 0.0), (4.0, 1.0), (4.0, 2.0) });

        // The strip comes back column by column. The x = 0 and x = 4 rows are the column curves'
        // points. The x = 2 row is interpolated from the rows, its middle point (2,1) lying
        // halfway between (2,0) and (2,2).
        Assert.True(Tessellation.TryGetPlanarQuadStripTessellation(rows, columns, out var strip));
        Assert.Equal(new[] { "0,0 0,1 0,2", "2,0 2,1 2,2", "4,0 4,1 4,2" },
            strip.PointRows.Select(r => string.Join(" ", r.Select(p => $"{p.X},{p.Y}"))));
    }

    [Fact]
    public void InstanceKeys_OnlyPlacementsOfOneSymbolShareAMesh_AndNoneWithoutOptimizeInstances()
    {
        using var model = new TestModel();
        // Exports the shared model with OptimizeInstances set as given, then returns the mesh
        // index of each column placement's meshed node.
        int[] MeshesOf(bool optimize)
        {
            var scene = model.Export(model.Options(o => o.OptimizeInstances = optimize));
            return new long[] { 110, 111, 112 }.Select(id => scene.ObleraNodes.Single(n => n.ElementId == id && n.HasMesh).MeshIndex).ToArray();
        }

        var optimized = MeshesOf(true);
        Assert.Equal(optimized[0], optimized[1]);
        // Element 112 uses type 42, a different symbol with the same box, so it gets its own mesh
        // even with optimizing on.
        Assert.NotEqual(optimized[0], optimized[2]);
        Assert.Equal(3, MeshesOf(false).Distinct().Count());
    }

    [Fact]
    public void ExpandExporterNodes_PlacesTheFirstInstancesSubtreeAgainUnderAReusingNode()
    {
        // Each test node gets a one-triangle mesh and a world transform that only moves it along
        // x.
        ExporterNode Node(int index, int parent, float x, int element, int instance = -1)
        {
            var node = new ExporterNode { Index = index, ParentIndex = parent, ElementEntityIndex = element, InstanceIndex = instance };
            node.WorldTransform = Matrix4x4.CreateTranslation(new Vector3(x, 0, 0));
            node.Mesh.AppendVertices(new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) });
            node.Mesh.AppendFace(0, 1, 2, -1);
            return node;
        }
        // root 0; element 7 places instance 1 (x = 10) holding nested 2 (x = 11); element 8 places 3 (x = 50) reusing 1.
        var nodes = new List<ExporterNode> { Node(0, -1, 0, -1), Node(1, 0, 10, 7), Node(2, 1, 11, 7), Node(3, 0, 50, 8, instance: 1) };
        // The root's mesh is replaced with an empty one, so the store callback returns -1 for it.
        nodes[0].Mesh = new DocumentBuilder.Mesh();
        var stored = new List<DocumentBuilder.Mesh>();

        // The callback stores each non-empty mesh and returns its index. An empty mesh gets -1.
        var placed = ExporterNodeExpander.ExpandExporterNodes(nodes, m => { if (m.Indices.Count == 0) return -1; stored.Add(m); return stored.Count - 1; }, null).ToList();

        // Node 3 reuses instance 1, so its own mesh is never stored, and only nodes 1 and 2 add
        // meshes. The expansion appends a copy of node 2 under node 3, with parent 3 and element
        // 8. The copy is shifted by node 2's offset from node 1: 50 + (11 − 10) = 51.
        Assert.Equal(2, stored.Count);
        Assert.Equal(new[] { -1, 0, 1, 0, 1 }, placed.Select(p => p.StoredMeshIndex));
        Assert.Equal(new[] { -1, 0, 1, 0, 3 }, placed.Select(p => p.ParentIndex));
        Assert.Equal(new[] { -1, 7, 7, 8, 8 }, placed.Select(p => p.ElementEntityIndex));
        Assert.Equal(new[] { 0f, 10f, 11f, 50f, 51f }, placed.Select(p => p.WorldTransform.M41));
    }

    [Theory]
    [InlineData("A| B||C ", new[] { "A", "B", "C" })]
    [InlineData("Single", new[] { "Single" })]
    [InlineData(" | ", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void PipeSeparatedNames_AreTrimmedAndEmptyListsGiveFalse(string names, string[] expected)
    {
        // Names are split on |, trimmed, and empty entries are dropped. A null, empty or
        // blank-only list returns false. The result is sorted before comparing, so its order is
        // not relied on.
        Assert.Equal(expected != null, RevitUtil.TryParsePipeSeparatedNames(names, out var set));
        if (expected != null)
            Assert.Equal(expected, set.OrderBy(n => n));
    }
}
