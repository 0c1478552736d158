/*
 * Receives Revit's 3D export callbacks and records each included element and its tessellated
 * meshes in the shared store. OnElementBegin filters and stores the element, pushes an exporter
 * node, and pushes onto a stack a flag saying whether a node was pushed. OnElementEnd pops that
 * flag and pops the node only when the flag is true, so begin and end must stay paired. OnPolymesh
 * adds each mesh to the aggregator's current mesh, using the face and material index current at
 * that moment.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using Oblera.Format;
using Oblera.Util;
using Oblera.Util.Logging;
using Oblera.Util.Logging.Serilog;

namespace Oblera.Revit.Core
{
    internal sealed class ExportContext3d : ExportContextBase
    {
        /// <summary>
        /// Gets one entry for each OnElementBegin call. The entry is true only when that call
        /// pushed an exporter node.
        /// </summary>
        private readonly Stack<bool> _elementPopActionStack = new Stack<bool>();

        internal ExportContext3d(Document document, ExportOptions exportOptions, RevitToObleraStore revitToObleraStore, IndentLogger traceLogger = null) : base(document, exportOptions, revitToObleraStore, traceLogger)
        {
            Trace?.Log("Instantiating ExportContext3d");
        }

        #region IExportContext3D Methods
        public override RenderNodeAction OnElementBegin(ElementId elementId)
        {
            var exporterNodePushed = false;
            try
            {
                Trace?.Log($"{nameof(OnElementBegin)}({nameof(elementId)}: {elementId.GetValue()})");
                Trace?.Indent();

                // The element is resolved in the document half of CurrentDocumentAndUrn, not in
                // the document passed to the constructor.
                var (currentDoc, _) = CurrentDocumentAndUrn;

                var element = currentDoc.GetElement(elementId);
                Trace?.Log($"{element.GetType()}: {element.Name} | {element.UniqueId}");

                // Same rule as the 2D context, but without the requirement for a current view
                // entity.
                var include = element switch
                {
                    RevitLinkInstance => ExportOptions.ExportFilterIncludesLinkedDocuments,
                    _ => ExportOptions.ExportFilterIncludesElements && (IsMainDocument ? ExportOptions.ExportFilterIncludesMainDocument : true),
                };

                if (!include)
                {
                    // A false entry lets OnElementEnd balance the stack without popping a node.
                    _elementPopActionStack.Push(false);
                    Trace?.Log("Skipped");
                    return RenderNodeAction.Skip;
                }

                // Stores element and returns instance.
                StoreElementInView(element);

                // The pushed node is kept so it can be marked hidden below.
                var exporterNode = PushExporterNode();
                exporterNodePushed = true;

                // Set levels to hidden if the export options are set to hide level indicators.
                if (element is Level && ExportOptions.HideLevelIndicators.GetValueOrDefault())
                {
                    // A hidden level is still stored and still has a node, and OnElementEnd still
                    // pops it.
                    exporterNode.IsHidden = true;
                }

                _elementPopActionStack.Push(true);
                return RenderNodeAction.Proceed;
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnElementBegin)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }

                // The end callback pops one entry for every begin, and pops the node only if it was pushed.
                _elementPopActionStack.Push(exporterNodePushed);
                return RenderNodeAction.Skip;
            }
        }

        public override void OnElementEnd(ElementId elementId)
        {
            // Clears the per-element state before the pop, so meshes arriving outside an element
            // don't attach to the previous one.
            CurrentGeoStableRep = null;
            CurrentElementEntity = null;

            if (_elementPopActionStack.Pop())
                PopExporterNode();

            Trace?.Outdent();
            Trace?.Log($"{nameof(OnElementEnd)} ({nameof(elementId)}: {elementId.GetValue()})");
        }

        public override void OnPolymesh(PolymeshTopology polyMeshTopology)
        {
            try
            {
                // Null meshes and meshes with zero facets return early and add nothing.
                if (polyMeshTopology == null || polyMeshTopology.NumberOfFacets == 0)
                {
                    return;
                }

                Trace?.Log($"{nameof(OnPolymesh)}(NumberOfFacets: {polyMeshTopology.NumberOfFacets})");
                // Builds a new RevitGeometryOptions from the export options on every call.
                ExporterNodeAggregator.CurrentMesh.StoreGeometry(CurrentFace, polyMeshTopology, CurrentMaterialIndex, new RevitGeometryOptions(ExportOptions));
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnPolymesh)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }
            }
        }
        #endregion
    }
}
