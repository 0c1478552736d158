/*
 * Receives Revit's 2D export callbacks for each traversed view and records the included elements
 * and their line work in the store that the rest of the export shares. OnElementBegin2D decides
 * whether an element is included, stores it, pushes an exporter node and pushes one flag onto a
 * stack saying whether a node was pushed. OnElementEnd2D pops that flag and pops the node only
 * when the flag is true, so every begin must be answered by exactly one end. The category type set
 * at begin decides whether curves and polylines are stored, and only annotation elements get them.
 * Line segments and polyline segments are stored for whatever element is current, and the 3D
 * element callback skips everything that reaches it.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using Oblera.Format;
using Oblera.Util;
using Oblera.Util.Logging;
using Oblera.Util.Logging.Serilog;
using Oblera.Math3d;

namespace Oblera.Revit.Core
{
    internal sealed class ExportContext2d : ExportContextBase, IExportContext2D
    {
        /// <summary>
        /// Holds the category type of the element between begin and end. It is null outside an
        /// element or when the element has no category, and because OnCurve and OnPolyline compare
        /// it with Annotation, null means no curves or polylines are stored.
        /// </summary>
        private CategoryType? CurrentCategoryType { get; set; }

        /// <summary>
        /// Gets one entry for each OnElementBegin2D call. The entry is true when that call pushed
        /// an exporter node and false otherwise, and OnElementEnd2D consumes it in last-in,
        /// first-out order.
        /// </summary>
        private readonly Stack<bool> _element2dPopActionStack
            = new Stack<bool>();

        protected override bool OptimizeInstances => false;

        internal ExportContext2d(Document document, ExportOptions exportOptions, RevitToObleraStore revitToObleraStore, IndentLogger traceLogger = null) : base(document, exportOptions, revitToObleraStore, traceLogger)
        {
            Trace?.Log("Instantiating ExportContext2d");
        }

        #region IExportContext3D Methods
        /// <summary>
        /// Returns Skip so that any element reaching the 3D element callback in this context is not
        /// traversed. 2D elements are handled by OnElementBegin2D.
        /// </summary>
        public override RenderNodeAction OnElementBegin(ElementId elementId)
        {
            return RenderNodeAction.Skip;
        }

        public override void OnElementEnd(ElementId elementId)
        {
        }

        public override void OnPolymesh(PolymeshTopology polyMeshTopology)
        {
        }
        #endregion

        #region IExportContext2D Methods
        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            var exporterNodePushed = false;
            try
            {
                Trace?.Log($"{nameof(OnElementBegin2D)} - ElementId: {node.ElementId.GetValue()}");
                Trace?.Indent();

                var element = node.Document.GetElement(node.ElementId);
                Trace?.Log($"{element.GetType()}: {element.Name} | {element.UniqueId}");

                // Nothing is included while there is no current view entity. A link instance
                // follows the linked-documents flag alone. Any other element needs the elements
                // flag, and inside the main document it also needs the main-document flag. For
                // example, an element in a linked document with the elements flag set is included
                // even when the main-document flag is off.
                var include = CurrentViewEntity != null && element switch
                {
                    RevitLinkInstance => ExportOptions.ExportFilterIncludesLinkedDocuments,
                    _ => ExportOptions.ExportFilterIncludesElements && (IsMainDocument ? ExportOptions.ExportFilterIncludesMainDocument : true),
                };

                if (!include)
                {
                    // A false entry lets the matching end call balance the stack without popping a
                    // node.
                    _element2dPopActionStack.Push(false);
                    Trace?.Log("Skipped");
                    return RenderNodeAction.Skip;
                }

                // Set only for included elements, so curve callbacks under a skipped element keep
                // seeing the value that the last end call cleared.
                CurrentCategoryType = element.Category?.CategoryType;

                // When the faces can't be retrieved, the value is default and StoreElementInView
                // receives it anyway.
                var currentElementFaces = RevitUtil.TryGetElementFaces(element, CurrentView, out var faces) ? faces : default;
                // Only the Added flag of the result is kept. It gates the outline storage below.
                var isStored = StoreElementInView(element, currentElementFaces).Added;

                // The flag is set right after the push, so the catch block knows whether the end
                // call has a node to pop.
                PushExporterNode();
                exporterNodePushed = true;

                // Store the shape outlines of the faces.
                if (currentElementFaces != null && isStored)
                {
                    if (ExportOptions.StoreShapeOutlines.GetValueOrDefault())
                    {
                        foreach (var face in currentElementFaces)
                        {
                            // Each face outline is stored against the current view, the current
                            // element entity and the current world transform.
                            RevitToObleraStore.StoreShapeCollections(CurrentViewEntity, CurrentElementEntity, face, CurrentWorldTransform);
                        }
                    }
                }

                _element2dPopActionStack.Push(true);
                return RenderNodeAction.Proceed;
            }
            catch (Exception ex)
            {
                // Logs with CurrentElementEntity, which may still be null if the failure came
                // before the element was stored.
                Log.Error($"{nameof(OnElementBegin2D)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }

                // The end callback pops one entry for every begin, and pops the node only if it was pushed.
                _element2dPopActionStack.Push(exporterNodePushed);
                // Skipping keeps Revit from visiting the children of an element whose begin
                // failed.
                return RenderNodeAction.Skip;
            }
        }

        /// <summary>
        /// Runs once per begin that returned, including skipped and failed ones, since each of
        /// those pushed a stack entry.
        /// </summary>
        public void OnElementEnd2D(ElementNode node)
        {
            // Both values are cleared before the pop, so the curve and segment callbacks that come
            // between elements don't see the previous element's state.
            CurrentCategoryType = null;
            CurrentElementEntity = null;

            // Pop must match exactly one Push from OnElementBegin2D, which pushes one also when it
            // fails.
            if (_element2dPopActionStack.Pop())
                PopExporterNode();

            // Matches the Indent done at the start of OnElementBegin2D.
            Trace?.Outdent();
            Trace?.Log($"{nameof(OnElementEnd2D)} - ElementId: {node.ElementId.GetValue()}");
        }

        /// <summary>
        /// Stores annotation curves only. A Line is reduced to its two end points. Any other curve
        /// is replaced by its tessellated points, so an arc becomes a polyline approximating it.
        /// Every other category proceeds without storing anything.
        /// </summary>
        public RenderNodeAction OnCurve(CurveNode node)
        {
            try
            {
                Trace?.Log("OnCurve - " + node.NodeName);

                if (CurrentCategoryType == CategoryType.Annotation)
                {
                    IList<XYZ> coords = new List<XYZ>();

                    var curve = node.GetCurve();

                    if (curve is Line line)
                    {
                        coords.Add(line.GetEndPoint(0));
                        coords.Add(line.GetEndPoint(1));
                    }
                    else
                    {
                        coords = curve.Tessellate();
                    }

                    var lineProperties = node.LineProperties;
                    // Color, width and transparency come from the node's line properties and are
                    // stored alongside the coordinates.
                    RevitToObleraStore.StoreShapeInView(CurrentViewEntity, CurrentElementEntity, coords, lineProperties.Color, lineProperties.LineWidth, lineProperties.Transparency);
                }

                // Returns Proceed even for non-annotation elements, so traversal continues
                // normally.
                return RenderNodeAction.Proceed;
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnCurve)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }

                return RenderNodeAction.Skip;
            }
        }

        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            try
            {
                Trace?.Log("OnPolyline - " + node.NodeName);

                // Same annotation-only gate as OnCurve. Polyline coordinates are stored as Revit
                // returns them.
                if (CurrentCategoryType == CategoryType.Annotation)
                {
                    var coords = node.GetPolyline().GetCoordinates();
                    var lineProperties = node.LineProperties;
                    RevitToObleraStore.StoreShapeInView(CurrentViewEntity, CurrentElementEntity, coords, lineProperties.Color, lineProperties.LineWidth, lineProperties.Transparency);
                }

                return RenderNodeAction.Proceed;
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnPolyline)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }

                return RenderNodeAction.Skip;
            }
        }

        /// <summary>
        /// Edges and silhouettes are only traced and are never stored. Returning Proceed lets
        /// traversal continue past them.
        /// </summary>
        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
        {
            try
            {
                Trace?.Log("OnFaceEdge2D - " + node.NodeName);
                return RenderNodeAction.Proceed;
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnFaceEdge2D)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }

                return RenderNodeAction.Skip;
            }
        }

        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
        {
            try
            {
                Trace?.Log("OnFaceSilhouette2D - " + node.NodeName);
                return RenderNodeAction.Proceed;
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnFaceSilhouette2D)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }

                return RenderNodeAction.Skip;
            }
        }

        /// <summary>
        /// Unlike OnCurve, this stores the segment for any current element regardless of category,
        /// as a two-point shape made from its start and end. Because the method returns void, an
        /// error can only be logged or rethrown.
        /// </summary>
        public void OnLineSegment(LineSegment segment)
        {
            try
            {
                Trace?.Log("OnLineSegment");
                var points = new List<XYZ>
                {
                    segment.StartPoint,
                    segment.EndPoint
                };

                var lineProperties = segment.LineProperties;
                RevitToObleraStore.StoreShapeInView(CurrentViewEntity, CurrentElementEntity, points, lineProperties.Color, lineProperties.LineWidth, lineProperties.Transparency);
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnLineSegment)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }
            }
        }

        public void OnPolylineSegments(PolylineSegments segments)
        {
            try
            {
                Trace?.Log("OnPolylineSegments");
                // The vertices are stored in the order Revit returns them, again without a
                // category check.
                var coords = segments.GetVertices();
                var lineProperties = segments.LineProperties;
                RevitToObleraStore.StoreShapeInView(CurrentViewEntity, CurrentElementEntity, coords, lineProperties.Color, lineProperties.LineWidth, lineProperties.Transparency);
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnPolylineSegments)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Text nodes are only traced. No text content is stored.
        /// </summary>
        public void OnText(TextNode node)
        {
            try
            {
                Trace?.Log("TextNode - " + node.NodeName);
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(OnText)} - Element ID: {CurrentElementEntity?.Id}", ex);
                if (ExportOptions.StopOnError.GetValueOrDefault())
                {
                    throw;
                }
            }
        }

        #endregion
    }
}
