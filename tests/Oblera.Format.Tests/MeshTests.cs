/*
 * Tests mesh operations on one known box: splitting faces by material and merging the parts back,
 * translating and transforming with a matrix, and computing bounding boxes. Box builds the mesh
 * from corner bits, and Faces flattens any mesh to vertex triples with their material, so meshes
 * with renumbered vertices can still be compared.
 */
using Oblera.Format.Geometry;
using Oblera.Math3d;
using Xunit;

namespace Oblera.Format.Tests;

public class MeshTests
{
    /// <summary>
    /// The 2 x 4 x 6 box from (1,2,3), as 12 triangles; the faces alternate between material
    /// 7 and -1 pair by pair.
    /// </summary>
    private static IMesh Box()
    {
        var v = new List<Vector3>();
        // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z; corner 5 (binary 101) is (3, 2, 9).
        for (var i = 0; i < 8; i++)
            v.Add(new Vector3(1 + 2 * (i & 1), 2 + 4 * ((i >> 1) & 1), 3 + 6 * (i >> 2)));
        int[][] quads = { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } };
        // Each quad (a, b, c, d) becomes triangles (a, b, c) and (a, c, d), so faces 2f and 2f+1
        // come from quad f.
        var indices = quads.SelectMany(q => new[] { q[0], q[1], q[2], q[0], q[2], q[3] }).ToArray();
        // f / 2 % 2 gives 7 for quads 0, 2 and 4, and -1 for quads 1, 3 and 5.
        var materials = Enumerable.Range(0, 12).Select(f => f / 2 % 2 == 0 ? 7 : -1).ToArray();
        return new TriangleMesh(v, indices, materials);
    }

    private static IEnumerable<(Vector3, Vector3, Vector3, int)> Faces(IMesh m)
        => Enumerable.Range(0, m.NumFaces).Select(f => (m.Vertices[m.Indices[3 * f]], m.Vertices[m.Indices[3 * f + 1]], m.Vertices[m.Indices[3 * f + 2]], m.FaceMaterials[f]));

    [Fact]
    public void SplitByMaterialThenMergeKeepsTheFaces()
    {
        var box = Box();

        var parts = box.SplitByMaterial().ToList();

        // Face 0 has material 7, and the parts come out in the order their material first appears.
        Assert.Equal(new[] { 7, -1 }, parts.Select(p => p.id));
        Assert.Equal(new[] { 6, 6 }, parts.Select(p => p.mesh.NumFaces));
        Assert.All(parts, p => Assert.All(p.mesh.FaceMaterials, m => Assert.Equal(p.id, m)));
        // The 7 quads use corners 0 to 6 and the -1 quads use corners 1 to 7, so fewer than 8
        // vertices per part shows that a split keeps only the vertices its faces use.
        Assert.All(parts, p => Assert.True(p.mesh.Vertices.Count < 8));

        var merged = parts.Select(p => p.mesh).ToList().Merge();
        // Faces are compared by position, sorted as text, so neither vertex numbering nor face
        // order has to match after merging.
        Assert.Equal(Faces(box).OrderBy(f => f.ToString()), Faces(merged).OrderBy(f => f.ToString()));
    }

    [Fact]
    public void TranslateTransformAndBoundingBoxOnAKnownBox()
    {
        var box = Box();

        var bounds = box.BoundingBox();
        Assert.Equal((new Vector3(1, 2, 3), new Vector3(3, 6, 9)), (bounds.Min, bounds.Max));
        // CenterBottom is the middle of x and y at the lowest z: ((1+3)/2, (2+6)/2, 3).
        Assert.Equal(new Vector3(2, 4, 3), bounds.CenterBottom);

        var moved = box.Translate(-bounds.CenterBottom).BoundingBox();
        Assert.Equal((new Vector3(-1, -2, 0), new Vector3(1, 2, 6)), (moved.Min, moved.Max));

        // Scale by 2, then translate by (10, 0, 0) (row vectors: p * M).
        var m = Matrix4x4.CreateScale(2) * Matrix4x4.CreateTranslation(new Vector3(10, 0, 0));
        var transformed = box.Transform(m).BoundingBox();
        // Min (1,2,3) doubles to (2,4,6) and moves to (12,4,6); max (3,6,9) becomes (6,12,18) and
        // then (16,12,18).
        Assert.Equal((new Vector3(12, 4, 6), new Vector3(16, 12, 18)), (transformed.Min, transformed.Max));
        // Transform keeps the same index array and changes only the vertices.
        Assert.Same(box.Indices, box.Transform(m).Indices);

        // Empty adds nothing to a merge, and its CenterBottom is zero.
        Assert.Equal(bounds.Min, AABox.Empty.Merge(bounds).Min);
        Assert.Equal(Vector3.Zero, AABox.Empty.CenterBottom);
    }
}
