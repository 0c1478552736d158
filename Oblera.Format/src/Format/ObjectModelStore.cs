using System.Collections.Generic;
using System.Linq;
using Oblera.Format.ObjectModel;

namespace Oblera.Format
{
    /// <summary>
    /// What an exporter collects before writing: the entity tables and the geometry.
    /// </summary>
    public class ObjectModelStore
    {
        public ObjectModelBuilder ObjectModelBuilder { get; } = new ObjectModelBuilder();
        public List<DocumentBuilder.Mesh> Meshes { get; private set; } = new List<DocumentBuilder.Mesh>();
        public List<DocumentBuilder.Instance> Instances { get; } = new List<DocumentBuilder.Instance>();
        public List<DocumentBuilder.Shape> Shapes { get; } = new List<DocumentBuilder.Shape>();

        /// <summary>
        /// Drops the meshes that no instance uses and re-points the instances' mesh indices to
        /// the kept meshes, which keep their order. Instances are never dropped.
        /// </summary>
        public ObjectModelStore TrimOrphanMeshes()
        {
            var instancesWithMesh = Instances.Where(instance => instance.MeshIndex >= 0).ToList();
            var used = new bool[Meshes.Count];
            foreach (var instance in instancesWithMesh)
                used[instance.MeshIndex] = true;

            var remap = new int[Meshes.Count];
            var kept = new List<DocumentBuilder.Mesh>();
            for (var i = 0; i < Meshes.Count; i++)
            {
                remap[i] = kept.Count;
                if (used[i])
                    kept.Add(Meshes[i]);
            }

            foreach (var instance in instancesWithMesh)
                instance.MeshIndex = remap[instance.MeshIndex];

            Meshes = kept;
            return this;
        }

        /// <summary>
        /// A document with this store's tables and geometry (shared, not copied) and no assets yet.
        /// </summary>
        public DocumentBuilder ToDocumentBuilder(string generator, string versionString)
            => new DocumentBuilder(generator, versionString, ObjectModelBuilder, Meshes, Instances, Shapes);
    }
}
