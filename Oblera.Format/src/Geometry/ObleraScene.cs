using System;
using System.Collections.Generic;
using System.Linq;
using Oblera.Format.ObjectModel;
using Oblera.G3d;
using Oblera.Math3d;
using OmElement = Oblera.Format.ObjectModel.Element;
using OmMaterial = Oblera.Format.ObjectModel.Material;

namespace Oblera.Format.Geometry
{
    /// <summary>
    /// An .oblera file loaded for an importer: one node per instance, the meshes (shared between
    /// nodes by reference), the materials and assets, and the element data of each node.
    /// </summary>
    public class ObleraScene
    {
        public string FileName { get; }

        /// <summary>
        /// Everything the file holds (entity tables, raw meshes, instances, shapes, assets).
        /// </summary>
        public DocumentBuilder Document { get; }

        public ObjectModelBuilder Entities => Document.Entities;

        public IReadOnlyList<IMesh> Meshes { get; private set; }

        public IReadOnlyList<ObleraSceneNode> ObleraNodes { get; private set; }

        /// <summary>
        /// Asset bytes by buffer name (Asset.BufferName).
        /// </summary>
        public IDictionary<string, byte[]> Assets => Document.Assets;

        private readonly Dictionary<int, ElementInfo> _elementInfos = new Dictionary<int, ElementInfo>();
        private readonly Dictionary<int, FamilyInstance> _familyInstanceByElement;
        private readonly Dictionary<int, FamilyType> _familyTypeByElement;
        private readonly Dictionary<string, CategoryDomainEnum> _categoryDomains = CategoryDomain.GetCategoryDomainMap();

        public ObleraScene(string fileName, DocumentBuilder document)
        {
            FileName = fileName;
            Document = document;
            Meshes = document.Meshes.Select(m => m.ToIMesh()).ToList();
            _familyInstanceByElement = ByElementIndex<FamilyInstance>();
            _familyTypeByElement = ByElementIndex<FamilyType>();
            ObleraNodes = document.Instances
                .Select((instance, i) => new ObleraSceneNode(this, i, instance.MeshIndex, instance.Transform))
                .ToList();
        }

        public static ObleraScene LoadOblera(string filePath, IProgress<(string, double)> progress = null)
        {
            progress?.Report(($"Reading {filePath}", 0));
            var document = DocumentBuilder.Read(filePath);
            progress?.Report(($"Read {document.Meshes.Count} meshes and {document.Instances.Count} instances", 50));
            var scene = new ObleraScene(filePath, document);
            progress?.Report(("Scene loaded", 100));
            return scene;
        }

        /// <summary>
        /// Replaces each mesh by meshFn(mesh), called once per mesh so shared meshes stay shared,
        /// and each node by nodeFn(node).
        /// </summary>
        public void TransformSceneInPlace(Func<IMesh, IMesh> meshFn, Func<ObleraSceneNode, ObleraSceneNode> nodeFn)
        {
            Meshes = Meshes.Select(meshFn).ToList();
            ObleraNodes = ObleraNodes.Select(nodeFn).ToList();
        }

        /// <summary>
        /// The mesh at the index, or null for -1 or an index out of range.
        /// </summary>
        public IMesh GetMesh(int meshIndex)
            => Meshes.ElementAtOrDefault(meshIndex);

        /// <summary>
        /// The Material row at the face material index, or null for -1 or an index out of range.
        /// </summary>
        public OmMaterial GetMaterial(int materialIndex)
            => Entities.GetEntityByIndexOrDefault<OmMaterial>(materialIndex);

        public DocumentBuilder.Instance GetInstance(int nodeIndex)
            => Document.Instances.ElementAtOrDefault(nodeIndex);

        /// <summary>
        /// The element row linked to the node through the Node table (index-aligned with the instances), or -1.
        /// </summary>
        public int GetElementIndex(int nodeIndex)
            => Entities.GetEntityByIndexOrDefault<Node>(nodeIndex)?._Element.Index ?? -1;

        internal ElementInfo GetElementInfo(int elementIndex)
        {
            lock (_elementInfos)
            {
                if (!_elementInfos.TryGetValue(elementIndex, out var info))
                    _elementInfos.Add(elementIndex, info = CreateElementInfo(elementIndex));
                return info;
            }
        }

        internal sealed class ElementInfo
        {
            public OmElement Element;
            public string CategoryName;
            public CategoryDomainEnum? Domain;
            public string FamilyName;
            public string FamilyTypeName;
            public string WorksetName;
            public string BimDocumentPathName;
        }

        private ElementInfo CreateElementInfo(int elementIndex)
        {
            var element = Entities.GetEntityByIndexOrDefault<OmElement>(elementIndex);
            if (element == null)
                return new ElementInfo();

            var category = element._Category.Value;
            var familyType = _familyInstanceByElement.TryGetValue(elementIndex, out var familyInstance)
                ? familyInstance._FamilyType.Value
                : _familyTypeByElement.TryGetValue(elementIndex, out var ownType) ? ownType : null;
            var bimDocument = element._BimDocument.Value;

            return new ElementInfo
            {
                Element = element,
                CategoryName = category?.Name,
                Domain = category?.BuiltInCategory != null && _categoryDomains.TryGetValue(category.BuiltInCategory, out var domain)
                    ? domain
                    : (CategoryDomainEnum?)null,
                FamilyName = element.FamilyName ?? familyType?._Family.Value?._Element.Value?.Name,
                FamilyTypeName = familyType?._Element.Value?.Name,
                WorksetName = element._Workset.Value?.Name,
                BimDocumentPathName = bimDocument?.PathName ?? bimDocument?.Name,
            };
        }

        private Dictionary<int, T> ByElementIndex<T>() where T : EntityWithElement
        {
            var result = new Dictionary<int, T>();
            foreach (var entity in Entities.GetEntities<T>())
            {
                if (entity._Element.Index >= 0 && !result.ContainsKey(entity._Element.Index))
                    result.Add(entity._Element.Index, entity);
            }
            return result;
        }
    }

    /// <summary>
    /// One instance of the scene: its mesh (by index into the scene's meshes), its world transform
    /// and the data of its element.
    /// </summary>
    public class ObleraSceneNode
    {
        public ObleraScene _Scene { get; }
        public int NodeIndex { get; }
        public int MeshIndex { get; }
        public Matrix4x4 Transform { get; }

        public ObleraSceneNode(ObleraScene scene, int nodeIndex, int meshIndex, Matrix4x4 transform)
        {
            _Scene = scene;
            NodeIndex = nodeIndex;
            MeshIndex = meshIndex;
            Transform = transform;
        }

        /// <summary>
        /// The node's mesh in local coordinates (the same object for every node sharing it), or null.
        /// </summary>
        public IMesh GetMesh() => _Scene.GetMesh(MeshIndex);

        /// <summary>
        /// The node's mesh in world coordinates, or null.
        /// </summary>
        public IMesh TransformedMesh() => GetMesh()?.Transform(Transform);

        public bool HasMesh => GetMesh() != null;

        /// <summary>
        /// True for hidden instances (such as room volumes) and for elements of the Rooms category domain.
        /// </summary>
        public bool HideByDefault
            => (_Scene.GetInstance(NodeIndex)?.InstanceFlags ?? InstanceFlags.None).HasFlag(InstanceFlags.Hidden)
               || Info.Domain == CategoryDomainEnum.Rooms;

        public int ElementIndex => _Scene.GetElementIndex(NodeIndex);

        /// <summary>
        /// The element's Revit id, or -1.
        /// </summary>
        public long ElementId => Info.Element?.Id ?? -1;

        public string ElementName => Info.Element?.Name;
        public string CategoryName => Info.CategoryName;
        public string FamilyName => Info.FamilyName;
        public string FamilyTypeName => Info.FamilyTypeName;
        public string WorksetName => Info.WorksetName;

        /// <summary>
        /// The category's domain (CategoryDomainEnum name, e.g. "Physical"), or null.
        /// </summary>
        public string DisciplineName => Info.Domain?.ToString();

        public string BimDocumentPathName => Info.BimDocumentPathName;

        private ObleraScene.ElementInfo Info => _Scene.GetElementInfo(ElementIndex);
    }
}
