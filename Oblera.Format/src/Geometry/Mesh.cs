using System.Collections.Generic;
using System.Linq;
using Oblera.Math3d;

namespace Oblera.Format.Geometry
{
    /// <summary>
    /// A read-only triangle mesh: three indices per face and one material index per face (the
    /// index of a Material row, or -1 for none). Meshes are shared by reference between nodes.
    /// </summary>
    public interface IMesh
    {
        IReadOnlyList<Vector3> Vertices { get; }
        IReadOnlyList<int> Indices { get; }
        IReadOnlyList<int> FaceMaterials { get; }
        int NumFaces { get; }
    }

    public sealed class TriangleMesh : IMesh
    {
        public IReadOnlyList<Vector3> Vertices { get; }
        public IReadOnlyList<int> Indices { get; }
        public IReadOnlyList<int> FaceMaterials { get; }
        public int NumFaces => Indices.Count / 3;

        public TriangleMesh(IReadOnlyList<Vector3> vertices, IReadOnlyList<int> indices, IReadOnlyList<int> faceMaterials)
        {
            Vertices = vertices;
            Indices = indices;
            FaceMaterials = faceMaterials;
        }
    }

    public static class MeshExtensions
    {
        public static IMesh ToIMesh(this DocumentBuilder.Mesh mesh)
            => new TriangleMesh(mesh.Vertices.ToArray(), mesh.Indices.ToArray(), mesh.FaceMaterials.ToArray());

        public static AABox BoundingBox(this IMesh mesh)
            => AABox.Create(mesh.Vertices);

        public static IMesh Translate(this IMesh mesh, Vector3 offset)
            => new TriangleMesh(mesh.Vertices.Select(v => v + offset).ToArray(), mesh.Indices, mesh.FaceMaterials);

        public static IMesh Transform(this IMesh mesh, Matrix4x4 matrix)
            => new TriangleMesh(mesh.Vertices.Select(v => v.Transform(matrix)).ToArray(), mesh.Indices, mesh.FaceMaterials);

        /// <summary>
        /// One sub-mesh per material index, in the order the materials first occur; each sub-mesh
        /// keeps only the vertices its faces use.
        /// </summary>
        public static IEnumerable<(int id, IMesh mesh)> SplitByMaterial(this IMesh mesh)
        {
            var facesByMaterial = new Dictionary<int, List<int>>();
            var order = new List<int>();
            for (var f = 0; f < mesh.NumFaces; f++)
            {
                var material = mesh.FaceMaterials[f];
                if (!facesByMaterial.TryGetValue(material, out var faces))
                {
                    facesByMaterial.Add(material, faces = new List<int>());
                    order.Add(material);
                }
                faces.Add(f);
            }

            foreach (var material in order)
            {
                var vertexMap = new Dictionary<int, int>();
                var vertices = new List<Vector3>();
                var indices = new List<int>();
                foreach (var f in facesByMaterial[material])
                {
                    for (var k = 0; k < 3; k++)
                    {
                        var old = mesh.Indices[f * 3 + k];
                        if (!vertexMap.TryGetValue(old, out var index))
                        {
                            vertexMap.Add(old, index = vertices.Count);
                            vertices.Add(mesh.Vertices[old]);
                        }
                        indices.Add(index);
                    }
                }
                yield return (material, new TriangleMesh(vertices, indices, Enumerable.Repeat(material, indices.Count / 3).ToArray()));
            }
        }

        /// <summary>
        /// One mesh holding the faces of all the meshes, materials kept.
        /// </summary>
        public static IMesh Merge(this IEnumerable<IMesh> meshes)
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            var faceMaterials = new List<int>();
            foreach (var mesh in meshes)
            {
                var offset = vertices.Count;
                vertices.AddRange(mesh.Vertices);
                indices.AddRange(mesh.Indices.Select(i => i + offset));
                faceMaterials.AddRange(mesh.FaceMaterials);
            }
            return new TriangleMesh(vertices, indices, faceMaterials);
        }
    }
}
