using Autodesk.Max.MaxPlus;
using System.Collections.Generic;
using Oblera.Format.Geometry;
using Oblera.Math3d;

namespace Oblera.Max.Bridge
{
    public static class MaxNodeConverter
    {
        public static INode CreateMaxNode(this IMesh mesh, MaxMaterialConverter maxMaterialConverter, bool localRecenterMesh)
        {
            var triObject = MaxHelpers.Validate(MaxHelpers.CreateTriObject());
            var recenterOffset = Vector3.Zero;
            if (localRecenterMesh)
            {
                recenterOffset = mesh.BoundingBox().CenterBottom;
                mesh = mesh.Translate(-recenterOffset);
            }
            var mappings = MaxMeshConverter.CopyToMaxMesh(mesh, triObject.GetMesh());
            var node = MaxHelpers.CreateNode(triObject);
            var material = maxMaterialConverter.GetMaxMaterial(mappings);
            node.SetMaterial(material);
            if (localRecenterMesh)
            {
                node.Position = recenterOffset.ToPoint3();
            }
            return node;
        }

        public static INode CreateMaxNode(this IMesh mesh, MaxMaterialConverter maxMaterialConverter, bool localRecenterMesh, Matrix4x4 m)
        {
            var node = mesh.CreateMaxNode(maxMaterialConverter, localRecenterMesh);
            var offset = node.Position;

            return MaxHelpers.SetMaxNodeTransform(
                node,
                (Matrix4x4.CreateTranslation(new Vector3(offset.X, offset.Y, offset.Z)) * m).ToMatrix3()
            );
        }

        /// <summary>
        /// Create a Max Node from a ObleraSceneNode. It may or may not have a mesh.
        /// </summary>
        public static INode CreateMaxNode(this ObleraSceneNode node, MaxMaterialConverter maxMaterialConverter, bool localRecenterMesh)
            => node.GetMesh() is null
                ? MaxHelpers.SetMaxNodeTransform(MaxHelpers.CreateHelperNode(""), node.Transform.ToMatrix3())
                : node.GetMesh().CreateMaxNode(maxMaterialConverter, localRecenterMesh, node.Transform);

        /// <summary>
        /// Either creates a new node, or an INode instance based on the given ObleraSceneNode's mesh, and caches INodes by mesh. 
        /// The returned node has the correct name but not necessarily the correct parent. 
        /// The returned node has the correct Transform as a Matrix instance on top of the cached geometry, so the underlying geometry may have a different transform.
        /// </summary>
        public static (INode node, bool isInstance) CreateMaxNode(
            this ObleraSceneNode obleraSceneNode,
            MaxMaterialConverter maxMaterialConverter,
            INode parent,
            Dictionary<IMesh, INode> nodeMap)
        {
            var obleraMesh = obleraSceneNode.GetMesh();
            if (obleraMesh is null)
                return (null, false);

            INode newNode;
            var isInstance = false;
            if (nodeMap.ContainsKey(obleraMesh))
            {
                // There may be performance improvement if we cache the base instance based on the object and transform pair.
                newNode = nodeMap[obleraMesh].CreateMaxNodeInstance(obleraSceneNode.Transform);
                isInstance = true;
            }
            else
            {
                newNode = obleraSceneNode.CreateMaxNode(maxMaterialConverter, false);
                nodeMap.Add(obleraMesh, newNode);
            }

            newNode.Name = obleraSceneNode.GetMaxName();
            if (parent is not null)
                newNode.Parent = parent;

            return (newNode, isInstance);
        }

        static string GetMaxName(this ObleraSceneNode node)
            => $"{node.CategoryName}:{node.FamilyName}:{node.ElementName}:{node.ElementIndex}";
    }
}
