using System;
using System.Collections.Generic;
using System.Linq;
using Oblera.Format;
using Oblera.Math3d;
using Oblera.Util.Logging;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// Turns the exporter nodes gathered during the walk into placed nodes, parents before
    /// children. Each node's mesh is stored once; a node that reuses an earlier instance points at
    /// that instance's stored mesh, and the rest of the earlier instance's subtree is placed again
    /// under it, moved by the difference of the two placements.
    /// </summary>
    internal static class ExporterNodeExpander
    {
        internal static IEnumerable<ExporterNode> ExpandExporterNodes(
            List<ExporterNode> nodes, Func<DocumentBuilder.Mesh, int> storeMesh, IndentLogger trace)
        {
            var children = nodes.Where(n => n.ParentIndex != ExporterNode.NoIndexRelation)
                .ToLookup(n => n.ParentIndex);
            var storedMeshIndices = new Dictionary<int, int>();
            var result = new List<ExporterNode>();

            int MeshOf(ExporterNode n)
            {
                if (!storedMeshIndices.TryGetValue(n.Index, out var meshIndex))
                    storedMeshIndices[n.Index] = meshIndex = storeMesh(n.Mesh);
                return meshIndex;
            }

            // delta is null for a node placed where it was walked; for a node of a copied subtree it
            // moves the node from the first instance's placement to the reusing one's. Copies take
            // the reusing node's element.
            void Place(ExporterNode node, int parent, Matrix4x4? delta, int? copyElementEntityIndex, bool parentHidden)
            {
                var source = node.IsInstance ? nodes[node.InstanceIndex] : node;
                var isHidden = parentHidden || node.IsHidden;
                var elementEntityIndex = copyElementEntityIndex ?? node.ElementEntityIndex;
                var placed = new ExporterNode
                {
                    Index = result.Count,
                    ParentIndex = parent,
                    // The caller stores this as the instance's parent.
                    InstanceIndex = parent,
                    WorldTransform = delta.HasValue ? node.WorldTransform * delta.Value : node.WorldTransform,
                    ElementEntityIndex = elementEntityIndex,
                    StoredMeshIndex = MeshOf(source),
                    IsHidden = isHidden,
                    Mesh = null,
                };
                result.Add(placed);
                trace?.Log($"Node {node.Index} placed as {placed.Index}, parent {parent}, mesh {placed.StoredMeshIndex}");

                if (source != node)
                {
                    // source.World * sourceDelta = placed.World, for every node under the source.
                    var sourceDelta = Invert(source.WorldTransform) * placed.WorldTransform;
                    foreach (var child in children[source.Index])
                        Place(child, placed.Index, sourceDelta, elementEntityIndex, isHidden);
                }

                foreach (var child in children[node.Index])
                    Place(child, placed.Index, delta, copyElementEntityIndex, isHidden);
            }

            foreach (var root in nodes.Where(n => n.ParentIndex == ExporterNode.NoIndexRelation))
                Place(root, ExporterNode.NoIndexRelation, null, null, false);

            trace?.Log($"Expanded {nodes.Count} exporter nodes into {result.Count} placed nodes");
            return result;
        }

        private static System.Numerics.Matrix4x4 ToNumerics(Matrix4x4 m)
            => new System.Numerics.Matrix4x4(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

        private static Matrix4x4 FromNumerics(System.Numerics.Matrix4x4 m)
            => new Matrix4x4(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

        private static Matrix4x4 Invert(Matrix4x4 m)
            => System.Numerics.Matrix4x4.Invert(ToNumerics(m), out var inverse) ? FromNumerics(inverse) : Matrix4x4.Identity;
    }
}
