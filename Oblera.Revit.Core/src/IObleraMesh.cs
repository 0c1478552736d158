/*
 * Exposes a mesh as vertex positions, an index array and a face count.
 */
using Oblera.Math3d;

internal interface IObleraMesh
{
    Vector3[] Vertices { get; }
    int[] Indices { get; }
    int NumFaces { get; }
}
