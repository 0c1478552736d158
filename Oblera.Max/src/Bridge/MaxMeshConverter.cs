/*
 * Merges one or more OBLERA meshes into a single Max mesh. It sizes the Max mesh from the summed
 * counts, then copies each mesh's vertices and faces at running offsets. Each distinct OBLERA
 * material gets a Max material id in the order it is first met. The returned mapping is what
 * MaxMaterialConverter.GetMaxMaterial turns into a plain material or a multi-material.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Max.MaxPlus;
using Oblera.Format.Geometry;

namespace Oblera.Max.Bridge
{
    /// <summary>
    /// Copies OBLERA meshes into a Max mesh. The returned mapping gives, for each Max material id
    /// (the list index), the OBLERA material index it stands for (-1 for no material).
    /// </summary>
    public static class MaxMeshConverter
    {
        public static IReadOnlyList<int> CopyToMaxMesh(IMesh mesh, Mesh maxMesh)
            => CopyToMaxMesh(new[] { mesh }, maxMesh);

        public static IReadOnlyList<int> CopyToMaxMesh(
            IReadOnlyList<IMesh> meshes,
            Mesh maxMesh,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default)
        {
            var onProgress = MaxObleraLoader.CreateProgressOrCancelAction(
                "Copying Meshes",
                meshes.Count,
                progress,
                token);

            var numVerts = 0;
            var numFaces = 0;
            foreach (var mesh in meshes)
            {
                numVerts += mesh.Vertices.Count;
                numFaces += mesh.NumFaces;
            }
            // Both sizes are set once, before copying, from the totals, so every offset index
            // written below stays inside them.
            maxMesh.SetNumVerts(numVerts);
            maxMesh.SetNumFaces(numFaces);

            var mapping = new List<int>();
            var maxIdByMaterial = new Dictionary<int, int>();
            var vertOffset = 0;
            var faceOffset = 0;
            for (var m = 0; m < meshes.Count; m++)
            {
                var mesh = meshes[m];
                for (var v = 0; v < mesh.Vertices.Count; v++)
                {
                    maxMesh.SetVert(vertOffset + v, mesh.Vertices[v].ToPoint3());
                }

                for (var f = 0; f < mesh.NumFaces; f++)
                {
                    var material = mesh.FaceMaterials[f];
                    // Ids are handed out on first use. For example, face materials 7, 7, -1, 7
                    // give the mapping [7, -1] and the Max ids 0, 0, 1, 0.
                    if (!maxIdByMaterial.TryGetValue(material, out var maxId))
                    {
                        maxIdByMaterial.Add(material, maxId = mapping.Count);
                        mapping.Add(material);
                    }
                    // Each face takes three indices, which are local to their mesh. They are
                    // shifted by vertOffset: after a first mesh of 4 vertices, index 0 of the
                    // second mesh becomes 4.
                    maxMesh.SetFace(
                        faceOffset + f,
                        vertOffset + mesh.Indices[f * 3],
                        vertOffset + mesh.Indices[f * 3 + 1],
                        vertOffset + mesh.Indices[f * 3 + 2],
                        maxId);
                }

                vertOffset += mesh.Vertices.Count;
                faceOffset += mesh.NumFaces;
                onProgress(m);
            }
            // A final report at the full value follows the per-mesh calls.
            progress?.Report(("Copying Meshes", BridgeUI.Constants.ProgressBarMaxValue));
            return mapping;
        }
    }
}
