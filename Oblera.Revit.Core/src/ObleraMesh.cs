using System.Collections.Generic;
using Oblera.Math3d;

/// A class to encapsulate a mesh
/// Used to calculate the mesh from a QuadMesh structure, where each quad becomes 2 triangles
internal class ObleraMesh : IObleraMesh
{
    public Vector3[] Vertices { get; }
    public int[] Indices { get; }

    // Returns the faces count, zero if no mesh data
    public int NumFaces => this.Indices != null ? this.Indices.Length / 3 : 0;
    
    
    public ObleraMesh(Vector3[] vertices, int[] indices)
    {
        this.Vertices = vertices;
        this.Indices = indices;
    }

    public static ObleraMesh CreateFromQuadMeshStructure(Vector3[] vertices, IList<int> quadMeshIndices)
    {
        // Trailing indices past a multiple of four are ignored; 10 indices give 2 quads and 12
        // triangle indices.
        int numQuads = quadMeshIndices.Count / 4;
        var indices = new int[numQuads * 6];
        int f = 0;
        for (var i = 0; i < numQuads; i++)
        {
            // Quad (a,b,c,d) splits along the a-c diagonal into (a,b,c) and (a,c,d), keeping the
            // quad's winding in both triangles.
            indices[f++] = quadMeshIndices[i * 4];
            indices[f++] = quadMeshIndices[i * 4 + 1];
            indices[f++] = quadMeshIndices[i * 4 + 2];
            indices[f++] = quadMeshIndices[i * 4];
            indices[f++] = quadMeshIndices[i * 4 + 2];
            indices[f++] = quadMeshIndices[i * 4 + 3];
        }

        return new ObleraMesh(vertices, indices);
    }
}
