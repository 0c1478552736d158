/*
 * Appends Revit geometry to a document-builder mesh, shifting each new face's vertex indices by
 * the mesh's current vertex count so geometry already stored keeps valid indices. StoreGeometry
 * tries a face first and falls back to the polymesh topology; TryStoreQuadrifiedFace tries quad
 * conversion when enabled, then Revit's own face triangulation, and turns any exception into a
 * logged false. RevitGeometryOptions carries the quadrify flag and level-of-detail settings, built
 * either directly or from ExportOptions.
 */
using System.Linq;

using Autodesk.Revit.DB;

using Oblera.Format;
using Oblera.Math3d;
using Oblera.Util.Logging.Serilog;

using Mesh = Oblera.Format.DocumentBuilder.Mesh;

namespace Oblera.Revit.Core
{
    internal static class RevitGeometryExtensions
    {
        internal static void StoreGeometry(this Mesh documentBuilderMesh, Face face, PolymeshTopology polyMeshTopology, int materialIndex, RevitGeometryOptions options)
        {
            // A null face or a false result from the face path both lead to the polymesh topology
            // being stored instead.
            if (face != null 
                && documentBuilderMesh.TryStoreQuadrifiedFace(face, materialIndex, options))
            {
                return;
            }
            documentBuilderMesh.StorePolymeshTopology(polyMeshTopology, materialIndex);
        }

        internal static bool TryStoreQuadrifiedFace(this Mesh documentBuilderMesh, Face face, int materialIndex, RevitGeometryOptions options)
        {
            try
            {
                // When Quadrify is off or conversion reports no success, control falls through to
                // plain triangulation.
                if (options.Quadrify)
                {
                    var result = MeshConverter.ConvertToQuadMesh(face);
                    if (result.Success)
                    {
                        foreach (var meshPart in result.Meshes)
                        {
                            documentBuilderMesh.StoreObleraMesh(meshPart, materialIndex);
                        }
                        return true;
                    }
                }
                return documentBuilderMesh.TryStoreFace(face, materialIndex, options.ForceFaceTriangulationLevelOfDetail, options.FaceTriangulationLevelOfDetail);
            }
            catch (System.Exception ex)
            {
                Log.Error("Exception when storing geometry");
                Log.Error(ex);
            }
            return false;
        }

        internal static bool TryStoreFace(this Mesh documentBuilderMesh, Face face, int materialIndex, bool forceFaceTriangulationLevelOfDetail, double faceTriangulationLevelOfDetail)
        {
            // With forcing on, the detail level is clamped to 0..1 first, so 1.5 becomes 1 and
            // -0.2 becomes 0; otherwise Revit's default triangulation is used.
            var revitMesh = forceFaceTriangulationLevelOfDetail ? face.Triangulate(MathOps.Clamp(faceTriangulationLevelOfDetail, 0d, 1d)) : face.Triangulate();
            if (revitMesh == null)
                return false;
            // Read before anything is appended; with 10 vertices already stored, triangle (0,1,2)
            // is written as (10,11,12).
            var offset = documentBuilderMesh.Vertices.Count;

            for (var i = 0; i < revitMesh.NumTriangles; i++)
            {
                var tri = revitMesh.get_Triangle(i);
                // Revit returns unsigned indices, cast to int before the offset is added.
                documentBuilderMesh.AppendFace((int)tri.get_Index(0) + offset, (int)tri.get_Index(1) + offset, (int)tri.get_Index(2) + offset, materialIndex);
            }

            documentBuilderMesh.AppendVertices(revitMesh.Vertices.Select((p) => p.ToVector3()));
            return true;
        }

        internal static Mesh StoreObleraMesh(this Mesh documentBuilderMesh, IObleraMesh mesh, int materialIndex)
        {
            var vtxOffset = documentBuilderMesh.Vertices.Count;
            // Every index of the incoming mesh is shifted by the existing vertex count, and one
            // material index is repeated for each of its faces.
            var indices = mesh.Indices.Select(v => v + vtxOffset).ToArray();
            documentBuilderMesh.AppendFaces(indices, Enumerable.Repeat(materialIndex, mesh.NumFaces).ToArray());
            documentBuilderMesh.AppendVertices(mesh.Vertices);
            return documentBuilderMesh;
        }

        internal static Mesh StorePolymeshTopology(this Mesh documentBuilderMesh, PolymeshTopology mesh, int materialIndex)
        {
            var offset = documentBuilderMesh.Vertices.Count;
            // Same offset scheme as TryStoreFace: facet corners are shifted, then the points are
            // appended after the faces.
            foreach (var face in mesh.GetFacets())
                documentBuilderMesh.AppendFace(face.V1 + offset, face.V2 + offset, face.V3 + offset, materialIndex);
            documentBuilderMesh.AppendVertices(mesh.GetPoints().Select((p) => p.ToVector3()));
            return documentBuilderMesh;
        }

        internal static Mesh StoreSolid(this Mesh documentBuilderMesh, Solid solid, int materialIndex, RevitGeometryOptions options)
        {
            foreach (var face in solid.Faces)
            {
               // The bool result is not checked, so a face that fails simply contributes no
               // triangles.
               documentBuilderMesh.TryStoreQuadrifiedFace((Face)face, materialIndex, options);
            }
            return documentBuilderMesh;
        }
    }

    internal class RevitGeometryOptions
    {
        internal bool Quadrify { get; }
        internal bool ForceFaceTriangulationLevelOfDetail { get; }
        internal double FaceTriangulationLevelOfDetail { get; }

        internal RevitGeometryOptions(bool quadrify, bool forceFaceTriangulationLevelOfDetail, double faceTriangulationLevelOfDetail)
        {
            Quadrify = quadrify;
            ForceFaceTriangulationLevelOfDetail = forceFaceTriangulationLevelOfDetail;
            FaceTriangulationLevelOfDetail = faceTriangulationLevelOfDetail;
        }

        /// <summary>
        /// Quadrify defaults to true when OptimizeMeshes is unset, while forcing the detail level
        /// defaults to false.
        /// </summary>
        internal RevitGeometryOptions(ExportOptions o)
            : this(o.OptimizeMeshes.GetValueOrDefault(true), o.ForceFaceTriangulationLevelOfDetail.GetValueOrDefault(), o.FaceTriangulationLevelOfDetail) { }
    }
}
