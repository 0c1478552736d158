/*
 * Tracks state across Revit's custom-export callbacks and records each exported element, view,
 * material and linked document in a RevitToObleraStore. Start pushes a root exporter node and
 * Finish pops it, while instances and links push and pop their own nodes, so world transforms
 * compose down the stack and every node records its parent's index. Linked documents go onto a
 * document stack so URNs and element lookups resolve against the document being walked. When
 * instance optimization is on, a repeated instance with the same key is marked as pointing at the
 * first node and its geometry is skipped. Errors in the guarded callbacks are logged and become
 * Skip unless StopOnError is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Oblera.Format.ObjectModel;
using Oblera.Math3d;
using Oblera.Revit.Core;
using Oblera.Util;
using Oblera.Util.Logging;
using Oblera.Util.Logging.Serilog;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// Subclasses handle elements and polymeshes; the base sets the shared state those overrides
    /// read, such as CurrentElementEntity, CurrentMaterialIndex, CurrentFace and
    /// CurrentWorldTransform.
    /// </summary>
    internal abstract class ExportContextBase : IExportContext
    {
        public abstract RenderNodeAction OnElementBegin(ElementId elementId);
        public abstract void OnElementEnd(ElementId elementId);
        public abstract void OnPolymesh(PolymeshTopology polyMeshTopology);

        protected Document Document { get; }
        /// <summary>
        /// An empty set lets every linked document through; it is replaced only when the
        /// pipe-separated allow list parses.
        /// </summary>
        protected readonly HashSet<string> LinkTitleAllowSet = new HashSet<string>();
        protected readonly IndentLogger Trace;
        protected Autodesk.Revit.DB.View CurrentView { get; set; }
        protected virtual bool OptimizeInstances => ExportOptions?.OptimizeInstances ?? false;
        protected RevitToObleraStore RevitToObleraStore { get; }

        protected ExporterNodeAggregator ExporterNodeAggregator
            => RevitToObleraStore.ExporterNodeAggregator;

        protected DurationLogger ViewDurationLogger { get; set; }

        protected ExportOptions ExportOptions { get; }

        /// <summary>
        /// The top of DocumentStack is the document being walked: the main document sits at the
        /// bottom and OnLinkBegin pushes each linked document over it.
        /// </summary>
        protected (Document Document, string Urn) CurrentDocumentAndUrn
            => DocumentStack.PeekOrDefault();
        protected Stack<(Document Document, string Urn)> DocumentStack { get; } = new Stack<(Document Document, string Urn)>();
        protected Oblera.Format.ObjectModel.View CurrentViewEntity { get; set; }
        protected Oblera.Format.ObjectModel.Element CurrentElementEntity { get; set; }
        /// <summary>
        /// -1 means no Oblera material, either because the Revit id was invalid or because storing
        /// gave no entity.
        /// </summary>
        protected int CurrentMaterialIndex { get; set; } = -1;
        /// <summary>
        /// A flag, not a depth counter: any OnLinkEnd sets it back to true.
        /// </summary>
        protected bool IsMainDocument { get; set; } = true;
        protected Autodesk.Revit.DB.Transform CurrentWorldTransform
            => ExporterNodeAggregator.CurrentWorldTransform;
        protected Face CurrentFace { get; set; }
        protected string CurrentGeoStableRep { get; set; }

        protected ExportContextBase(Document document, ExportOptions exportOptions, RevitToObleraStore revitToObleraStore, IndentLogger traceLogger = null)
        {
            Document = document;
            ExportOptions = exportOptions;
            if (RevitUtil.TryParsePipeSeparatedNames(ExportOptions.LinkTitleAllowList, out var linkTitleAllowSet))
            {
                LinkTitleAllowSet = linkTitleAllowSet;
            }

            Trace = traceLogger;
            Trace?.Log($"ExportContextBase with document: {document.Title}");
            RevitToObleraStore = revitToObleraStore;
            // Pushed here so that views, materials and URNs resolve against the main document
            // before any link is entered.
            DocumentStack.Push((document, document.GetUrn()));
        }

        /// <summary>
        /// The new node records the index of the current element entity, or NoIndexRelation if no
        /// element has been stored yet; the Indent here pairs with the Outdent in PopExporterNode.
        /// </summary>
        internal ExporterNode PushExporterNode(Transform localTransform = null)
        {
            var node = ExporterNodeAggregator.PushExporterNode(CurrentElementEntity?.Index ?? ExporterNode.NoIndexRelation, localTransform);
            Trace?.Log($"{nameof(PushExporterNode)} {node.Index}");
            Trace?.Indent();
            return node;
        }

        /// <summary>
        /// Passing true also pops the instance-key stack; only OnInstanceEnd passes true, to match
        /// the key ProcessInstance pushed.
        /// </summary>
        internal void PopExporterNode(bool popNodeInstanceStableRep = false)
        {
            var node = ExporterNodeAggregator.PopExporterNode(popNodeInstanceStableRep);

            if (node == null)
                Trace?.Log("Null exporter node");
            Trace?.Outdent();
            Trace?.Log($"{nameof(PopExporterNode)} {node?.Index ?? ExporterNode.NoIndexRelation}");
        }

        /// <summary>
        /// The root node has no parent and an identity world transform, and it is node 0 when the
        /// node list starts empty.
        /// </summary>
        public virtual bool Start()
        {
            Trace?.Log($"Start");
            ExporterNodeAggregator.AssertStacksAreEmpty();
            PushExporterNode();
            return true;
        }

        /// <summary>
        /// Pops the root node pushed by Start.
        /// </summary>
        public virtual void Finish()
        {
            Trace?.Log($"Finish");
            PopExporterNode();
            ExporterNodeAggregator.AssertStacksAreEmpty();
        }

        public virtual bool IsCanceled()
        {
            return false;
        }

        public virtual RenderNodeAction OnViewBegin(ViewNode viewNode)
        {
            try
            {
                Trace?.Log($"{nameof(OnViewBegin)}({nameof(viewNode.ViewId)}: {viewNode.ViewId})");
                Trace?.Indent();

                // Sets Revit's level of detail for this view from the configured value, passed
                // through Clamp with 15 as its last argument.
                viewNode.LevelOfDetail = ExportOptions.ViewLevelOfDetail.Clamp(ExportOptions.UseCurrentViewLevelDetail, 15);

                var (document, _) = CurrentDocumentAndUrn;
                CurrentView = document.GetElement(viewNode.ViewId) as Autodesk.Revit.DB.View;
                // The duration logger is disposed in OnViewEnd, so the logged time spans the whole
                // view.
                ViewDurationLogger = Log.Duration($"OnViewBegin: {RevitUtil.GetViewInfo(CurrentView)}");
                // The view's phase stays set on the store until OnViewEnd clears it.
                RevitToObleraStore.CurrentPhase = RevitUtil.GetViewPhase(CurrentView);

                CurrentViewEntity = RevitToObleraStore.StoreViewNode(viewNode, document);
                return RenderNodeAction.Proceed;
            }
            catch (Exception e)
            {

                Log.Error(nameof(viewNode), e);
                // StopOnError is compared with true, so false or null means log and skip.
                if (ExportOptions.StopOnError == true) throw;
                return RenderNodeAction.Skip;
            }
        }

        public virtual void OnViewEnd(ElementId elementId)
        {
            // Resets all per-view state set in OnViewBegin.
            CurrentViewEntity = null;
            CurrentView = null;

            ViewDurationLogger?.Dispose();
            ViewDurationLogger = null;

            RevitToObleraStore.CurrentPhase = null;
            Trace?.Outdent();
            Trace?.Log($"{nameof(OnViewEnd)}({nameof(elementId)}: {elementId.GetValue()})");
        }

        /// <summary>
        /// Stores the element and its element-in-view relation, and sets CurrentElementEntity,
        /// which later PushExporterNode calls and error messages read. For a family instance it
        /// also computes CurrentGeoStableRep, from the given faces when there are any and otherwise
        /// from the element's geometry in the current view; other elements leave the earlier value
        /// in place.
        /// </summary>
        internal GetOrAddResult<ElementInView> StoreElementInView(Autodesk.Revit.DB.Element element, List<Face> elementFaces = null)
        {
            if (element is Autodesk.Revit.DB.FamilyInstance)
            {
                CurrentGeoStableRep = elementFaces == null
                                    ? StableRepresentation.GetElementGeoStableRep(element, CurrentView)
                                    : StableRepresentation.GetFacesGeoStableRep(elementFaces, element.Document);
                Trace?.Log("CurrentGeoStableRep: " + CurrentGeoStableRep);
            }

            CurrentElementEntity = RevitToObleraStore.StoreElement(element).Entity;
            var getOrAddResult = RevitToObleraStore.StoreElementInView(CurrentElementEntity, CurrentViewEntity);

            // Returns early when the relation already existed or the result is empty, so level
            // handling runs only when the relation is first added.
            if (!getOrAddResult.Added || getOrAddResult.IsEmpty)
                return getOrAddResult;

            // If a new level is added, use this opportunity to add every level elevation.
            if (element is Autodesk.Revit.DB.Level level && CurrentView is View3D view3d)
                RevitToObleraStore.StoreLevelInView(level, view3d);

            return getOrAddResult;
        }

        public virtual RenderNodeAction OnInstanceBegin(InstanceNode instanceNode)
        {
            try
            {
                Trace?.Log($"{nameof(OnInstanceBegin)} - SymbolId: {instanceNode.GetSymbolIdExt()}");
                Trace?.Indent();

                // The instance's transform is pushed as a local transform, so its world transform
                // is the parent's world transform times this one.
                var node = PushExporterNode(instanceNode.GetTransform());

                // With optimization on, a repeated instance gets its InstanceIndex set and Skip is
                // returned, so its geometry is not sent again.
                var instanceAction = ExporterNodeAggregator.ProcessInstance(node, instanceNode, CurrentGeoStableRep, OptimizeInstances, Trace);
                if (instanceAction == RenderNodeAction.Skip)
                    Trace?.Log($"{nameof(OnInstanceBegin)} - SymbolId: {instanceNode.GetSymbolIdExt()} - Skipped");

                return instanceAction;
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(OnInstanceBegin)} - Element ID: {CurrentElementEntity?.Id}", e);
                if (ExportOptions.StopOnError == true) throw;
                return RenderNodeAction.Skip;
            }
        }

        public virtual void OnInstanceEnd(InstanceNode node)
        {
            PopExporterNode(true);

            Trace?.Outdent();
            Trace?.Log($"{nameof(OnInstanceEnd)} - SymbolId: {node.GetSymbolIdExt()}");
        }

        public virtual RenderNodeAction OnLinkBegin(LinkNode linkNode)
        {
            // Set even when links are excluded; OnLinkEnd sets it back before its own early
            // return.
            IsMainDocument = false;
            if (!ExportOptions.ExportFilterIncludesLinkedDocuments) return RenderNodeAction.Skip;

            try
            {
                Trace?.Log($"{nameof(OnLinkBegin)} - SymbolId: {linkNode.GetSymbolIdExt()}");
                Trace?.Indent();

                // The parent document is read before the push so the linked document can be stored
                // against it.
                var (existingDocument, _) = CurrentDocumentAndUrn;
                var linkDocument = linkNode.GetDocument();
                DocumentStack.Push((linkDocument, linkDocument.GetUrn()));

                // The document and the node are pushed before the allow-list check, so a link
                // skipped by title still has both entries on the stacks.
                PushExporterNode(linkNode.GetTransform());

                var title = linkDocument.Title;
                if (LinkTitleAllowSet.Count > 0 && !LinkTitleAllowSet.Contains(title))
                {
                    Trace?.Log($"Skipping Document {title}");
                    return RenderNodeAction.Skip;
                }

                Trace?.Log($"Pushing Document {title}");

                RevitToObleraStore.StoreLinkedBimDocument(linkDocument, existingDocument);

                return RenderNodeAction.Proceed;
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(OnLinkBegin)} - Element ID: {CurrentElementEntity?.Id}", e);
                if (ExportOptions.StopOnError == true) throw;
                return RenderNodeAction.Skip;
            }
        }

        public virtual void OnLinkEnd(LinkNode linkNode)
        {
            IsMainDocument = true;
            // Mirrors the early return in OnLinkBegin: when links are excluded nothing was pushed,
            // so nothing is popped.
            if (!ExportOptions.ExportFilterIncludesLinkedDocuments) return;
            PopExporterNode();

            // Pops the linked document pushed in OnLinkBegin, after its exporter node.
            var (linkDocument, urn) = DocumentStack.Pop();
            if (linkDocument != null || urn != null)
            {
                RevitToObleraStore.StoreBimDocumentWarnings(linkDocument);
            }

            Trace?.Outdent();
            Trace?.Log($"{nameof(OnLinkEnd)} - SymbolId: {linkNode.GetSymbolIdExt()}");
        }

        public virtual RenderNodeAction OnFaceBegin(FaceNode faceNode)
        {
            try
            {
                Trace?.Log($"OnFaceBegin - {faceNode.NodeName}");
                Trace?.Indent();

                // Holds the Revit face for overrides that run while this face's geometry is
                // exported; OnFaceEnd clears it.
                CurrentFace = faceNode.GetFace();
                return RenderNodeAction.Proceed;
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(OnFaceBegin)} - Element ID: {CurrentElementEntity?.Id}", e);
                if (ExportOptions.StopOnError == true) throw;
                return RenderNodeAction.Skip;
            }
        }

        public virtual void OnFaceEnd(FaceNode faceNode)
        {
            Trace?.Outdent();
            Trace?.Log($"OnFaceEnd - {faceNode.NodeName}");
            CurrentFace = null;
        }

        /// <summary>
        /// Only traces; lights are not stored.
        /// </summary>
        public virtual void OnLight(LightNode lightNode)
        {
            try
            {
                Trace?.Log($"OnLight");
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(OnLight)} - Element ID: {CurrentElementEntity?.Id}", e);
                if (ExportOptions.StopOnError == true) throw;
            }
        }

        /// <summary>
        /// Only traces; RPC nodes are not stored.
        /// </summary>
        public virtual void OnRPC(RPCNode rpcNode)
        {
            try
            {
                Trace?.Log($"OnRPC");
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(OnRPC)} - Element ID: {CurrentElementEntity?.Id}", e);
                if (ExportOptions.StopOnError == true) throw;
            }
        }

        public virtual void OnMaterial(MaterialNode materialNode)
        {
            try
            {
                // A null node leaves CurrentMaterialIndex as it was.
                if (materialNode == null) return;

                var materialId = materialNode.MaterialId;
                Oblera.Format.ObjectModel.Material obleraMaterial = null;
                // An invalid material id stores nothing and sets the index to -1.
                if (materialId.GetValue() != (long)BuiltInParameter.INVALID)
                {
                    var (document, urn) = CurrentDocumentAndUrn;
                    var material = document.GetElement(materialId) as Autodesk.Revit.DB.Material;
                    // The material URN is built from the current document's URN, so the same id
                    // read in a linked document is looked up under that document's URN.
                    var materialUrn = materialId.GetUrn(urn);
                    obleraMaterial = RevitToObleraStore.StoreMaterialNode(materialUrn, materialId.GetValue(), materialNode, material);
                }
                CurrentMaterialIndex = obleraMaterial?.Index ?? -1;
                Trace?.Log($"{nameof(OnMaterial)}(Revit Material: {materialId} Saved as Oblera Material: {CurrentMaterialIndex})");
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(OnMaterial)} - Element ID: {CurrentElementEntity?.Id}", e);
                if (ExportOptions.StopOnError == true) throw;
            }
        }
    }

    /// <summary>
    /// One record per pushed node. Index is its position in ExporterNodes, and ParentIndex points
    /// to the enclosing node, which turns the flat list into a tree.
    /// </summary>
    internal sealed class ExporterNode
    {
        internal const int NoIndexRelation = -1;

        internal int Index = NoIndexRelation;
        internal int StoredMeshIndex = NoIndexRelation;
        /// <summary>
        /// Each node gets its own mesh, which CurrentMesh exposes while the node is on top of the
        /// stack.
        /// </summary>
        internal Oblera.Format.DocumentBuilder.Mesh Mesh = new Oblera.Format.DocumentBuilder.Mesh();
        internal int InstanceIndex = NoIndexRelation;
        internal int ParentIndex = NoIndexRelation;
        /// <summary>
        /// A copy of the composed transform taken at push time.
        /// </summary>
        internal Matrix4x4 WorldTransform = Matrix4x4.Identity;
        internal int ElementEntityIndex = NoIndexRelation;
        /// <summary>
        /// Copied from the parent at push time; nothing shown here sets it to true.
        /// </summary>
        internal bool IsHidden;
        /// <summary>
        /// True once ProcessInstance has found an earlier node with the same instance key.
        /// </summary>
        internal bool IsInstance => InstanceIndex != NoIndexRelation;
    }

    /// <summary>
    /// Keeps the node list and three stacks that push and pop together: nodes, world transforms
    /// and, for optimized instances, instance keys.
    /// </summary>
    internal sealed class ExporterNodeAggregator
    {
        internal List<ExporterNode> ExporterNodes { get; } = new List<ExporterNode>();
        internal Stack<ExporterNode> ExporterNodeStack { get; } = new Stack<ExporterNode>();
        /// <summary>
        /// Maps each instance key to the first node that produced it.
        /// </summary>
        internal Dictionary<string, ExporterNode> ExporterNodeInstances { get; } = new Dictionary<string, ExporterNode>();
        internal Stack<string> NodeInstanceStableRepStack { get; } = new Stack<string>();
        internal Stack<Autodesk.Revit.DB.Transform> TransformStack { get; } = new Stack<Autodesk.Revit.DB.Transform>();
        internal ExporterNode CurrentNode => ExporterNodeStack.PeekOrDefault();
        internal Oblera.Format.DocumentBuilder.Mesh CurrentMesh => CurrentNode?.Mesh;

        /// <summary>
        /// Identity when no transform has been pushed.
        /// </summary>
        internal Autodesk.Revit.DB.Transform CurrentWorldTransform => TransformStack.Count > 0
            ? TransformStack.Peek()
            : Autodesk.Revit.DB.Transform.Identity;

        /// <summary>
        /// A null local transform keeps the world transform, a null world transform takes the local
        /// one, and otherwise the result is world times local. For example, a parent translation of
        /// (10,0,0) with a local translation of (0,5,0) gives (10,5,0).
        /// </summary>
        internal static Autodesk.Revit.DB.Transform ComputeNextWorldTransform(Autodesk.Revit.DB.Transform worldTransform = null, Autodesk.Revit.DB.Transform localTransform = null)
            => localTransform == null ? worldTransform : (worldTransform == null ? localTransform : worldTransform * localTransform);

        internal ExporterNode PushExporterNode(int elementEntityIndex, Autodesk.Revit.DB.Transform localTransform = null)
        {
            // Hidden state is inherited from the current node; a root node is visible.
            var isHidden = CurrentNode?.IsHidden ?? false;
            var nextTransform = ComputeNextWorldTransform(CurrentWorldTransform, localTransform);
            TransformStack.Push(nextTransform);

            // Index is the list count before the add, so it equals the node's position in
            // ExporterNodes.
            var node = new ExporterNode()
            {
                Index = ExporterNodes.Count,
                ParentIndex = ExporterNodeStack.PeekOrDefault()?.Index ?? ExporterNode.NoIndexRelation,
                WorldTransform = nextTransform.ToMatrix4x4(),
                InstanceIndex = ExporterNode.NoIndexRelation,
                ElementEntityIndex = elementEntityIndex,
                IsHidden = isHidden,
            };

            ExporterNodes.Add(node);
            ExporterNodeStack.Push(node);
            return node;
        }

        internal ExporterNode PopExporterNode(bool popNodeInstanceStableRep = false)
        {
            // The transform and node stacks pop together so CurrentWorldTransform keeps matching
            // CurrentNode.
            TransformStack.PopIfNotEmpty();
            var node = ExporterNodeStack.PopIfNotEmpty();
            if (popNodeInstanceStableRep)
                NodeInstanceStableRepStack.PopIfNotEmpty();
            return node;
        }

        internal void AssertStacksAreEmpty()
        {
        }

        internal RenderNodeAction ProcessInstance(ExporterNode exporterNode, InstanceNode instanceNode, string currentGeoStableRep, bool optimizeInstances, Oblera.Util.Logging.ILogger trace = null)
        {
            // Without a geometry key, or with optimization off, nothing is pushed onto the key
            // stack and the node is exported normally.
            if (string.IsNullOrEmpty(currentGeoStableRep) || !optimizeInstances)
                return RenderNodeAction.Proceed;

            // The enclosing instance keys on the stack are passed in along with the instance and
            // geometry key.
            var instanceKey = StableRepresentation.CreateNodeInstanceStableRep(instanceNode, currentGeoStableRep, NodeInstanceStableRepStack);
            NodeInstanceStableRepStack.Push(instanceKey);

            trace?.Log($"instanceKey: {instanceKey}");

            // A repeated key links this node to the first node's index and skips its geometry, but
            // the new node stays in ExporterNodes.
            if (ExporterNodeInstances.TryGetValue(instanceKey, out var instanceNodeExisting))
            {
                exporterNode.InstanceIndex = instanceNodeExisting.Index;
                trace?.Log($"{nameof(exporterNode)}.InstanceIndex: {exporterNode.InstanceIndex}");
                return RenderNodeAction.Skip;
            }

            trace?.Log($"Adding {nameof(ExporterNodeInstances)}[{instanceKey}]");
            // The first node with a key becomes the target for later repeats.
            ExporterNodeInstances.Add(instanceKey, exporterNode);
            return RenderNodeAction.Proceed;
        }
    }
}
