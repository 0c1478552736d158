// Stand-in for the Revit API (host program): the custom export. CustomExporter walks the views of a
// document and drives an IExportContext (3D: faces as triangle meshes) or an IExportContext2D (line work)
// the way the host does: every Begin is matched by its End, Skip skips the subtree, IsCanceled stops.
// Meshes come in the coordinates of the instance or link they sit in; 2D line work in model coordinates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        /// <summary>
        /// The walker in this stub never calls this, unlike Revit, which reports light sources
        /// during a 3D export.
        /// </summary>
        void OnLight(LightNode node);
        /// <summary>
        /// Also never called by the walker in this stub; Revit calls it for RPC content during a 3D
        /// export.
        /// </summary>
        void OnRPC(RPCNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IExportContext2D : IExportContext
    {
        RenderNodeAction OnElementBegin2D(ElementNode node);
        void OnElementEnd2D(ElementNode node);
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        RenderNodeAction OnFaceEdge2D(FaceEdgeNode node);
        RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
    }

    public class RenderNode
    {
        internal RenderNode(string name) { NodeName = name ?? string.Empty; }
        public string NodeName { get; }
    }

    /// <summary>The camera of a view: extents of the visible model across and up the view, and its depth.</summary>
    public class CameraInfo
    {
        internal CameraInfo() { }
        public bool IsPerspective { get; internal set; }
        public double HorizontalExtent { get; internal set; }
        public double VerticalExtent { get; internal set; }
        public double NearDistance { get; internal set; }
        public double FarDistance { get; internal set; }
        public double TargetDistance { get; internal set; }
        public double UpOffset { get; internal set; }
        public double RightOffset { get; internal set; }
    }

    public class ViewNode : RenderNode
    {
        private readonly View _view;
        internal ViewNode(View view) : base(view.Name) { _view = view; ViewId = view.Id; }

        public ElementId ViewId { get; }
        public int LevelOfDetail { get; set; } = 8;

        /// <summary>
        /// This stub takes the extents from the whole model's bounding box projected on the view
        /// axes, with near distance 0 and the target at half the depth; in Revit they come from the
        /// view's own camera.
        /// </summary>
        public CameraInfo GetCameraInfo()
        {
            var info = new CameraInfo { IsPerspective = (_view as View3D)?.IsPerspective ?? false };
            var box = _view.Document.ModelExtents();
            if (box == null) return info;
            var corners = new[]
            {
                box.Min, new XYZ(box.Max.X, box.Min.Y, box.Min.Z), new XYZ(box.Min.X, box.Max.Y, box.Min.Z), new XYZ(box.Min.X, box.Min.Y, box.Max.Z),
                new XYZ(box.Max.X, box.Max.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Max.Z), new XYZ(box.Min.X, box.Max.Y, box.Max.Z), box.Max,
            };
            var right = _view.RightDirection; var up = _view.UpDirection; var toViewer = _view.ViewDirection;
            double Span(XYZ axis) => corners.Max(c => c.DotProduct(axis)) - corners.Min(c => c.DotProduct(axis));
            info.HorizontalExtent = Span(right);
            info.VerticalExtent = Span(up);
            info.NearDistance = 0;
            info.FarDistance = Span(toViewer);
            info.TargetDistance = info.FarDistance / 2;
            return info;
        }
    }

    public class ElementNode : RenderNode
    {
        internal ElementNode(Element element) : base(element.Name) { ElementId = element.Id; Document = element.Document; }
        public ElementId ElementId { get; }
        public Document Document { get; }
    }

    public class GroupNode : RenderNode
    {
        private readonly Transform _transform;
        internal GroupNode(string name, Transform transform) : base(name) { _transform = transform; }
        public Transform GetTransform() => new Transform(_transform);
    }

    /// <summary>Identifies the geometry of a symbol (and of the document it comes from).</summary>
    public class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId, string documentTitle) { SymbolId = symbolId; _documentTitle = documentTitle ?? string.Empty; }
        private readonly string _documentTitle;
        public ElementId SymbolId { get; }
        public string AsUniqueIdentifier() => $"{_documentTitle}:{SymbolId}";
    }

    public class InstanceNode : GroupNode
    {
        private readonly SymbolGeometryId _symbolGeometryId;
        internal InstanceNode(string name, Transform transform, SymbolGeometryId symbolGeometryId) : base(name, transform) { _symbolGeometryId = symbolGeometryId; }
        public SymbolGeometryId GetSymbolGeometryId() => _symbolGeometryId;
    }

    public class LinkNode : GroupNode
    {
        private readonly Document _document;
        internal LinkNode(RevitLinkInstance link, Document linkDocument) : base(link.Name, link.GetTransform())
        {
            _document = linkDocument; SymbolId = link.GetTypeId();
        }
        public ElementId SymbolId { get; }
        public Document GetDocument() => _document;
        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(SymbolId, _document.Title);
    }

    public class FaceNode : RenderNode
    {
        private readonly Face _face;
        internal FaceNode(Face face) : base("Face") { _face = face; }
        public Face GetFace() => _face;
    }

    public class MaterialNode : RenderNode
    {
        internal MaterialNode(ElementId materialId, Material material) : base(material?.Name)
        {
            MaterialId = materialId;
            Color = material?.Color ?? new Color(128, 128, 128);
            Transparency = (material?.Transparency ?? 0) / 100.0;
            Smoothness = material?.Smoothness ?? 50;
            Glossiness = material?.Shininess ?? 0;
        }
        public ElementId MaterialId { get; }
        public Color Color { get; }
        /// <summary>0 (opaque) to 1 (clear).</summary>
        public double Transparency { get; }
        public int Smoothness { get; }
        public int Glossiness { get; }
    }

    public class LightNode : RenderNode { internal LightNode() : base("Light") { } }

    public class RPCNode : RenderNode { internal RPCNode() : base("RPC") { } }

    public class LineProperties
    {
        internal LineProperties(Color color, double lineWidth, int transparency) { Color = color; LineWidth = lineWidth; Transparency = transparency; }
        public Color Color { get; }
        public double LineWidth { get; }
        public int Transparency { get; }
    }

    public class ModelCurveNode : RenderNode
    {
        internal ModelCurveNode(string name, LineProperties properties) : base(name) { LineProperties = properties; }
        public LineProperties LineProperties { get; }
    }

    public class CurveNode : ModelCurveNode
    {
        private readonly Curve _curve;
        internal CurveNode(Curve curve, LineProperties properties) : base("Curve", properties) { _curve = curve; }
        public Curve GetCurve() => _curve;
    }

    public class PolylineNode : ModelCurveNode
    {
        private readonly PolyLine _polyline;
        internal PolylineNode(PolyLine polyline, LineProperties properties) : base("Polyline", properties) { _polyline = polyline; }
        public PolyLine GetPolyline() => _polyline;
    }

    public class FaceEdgeNode : RenderNode { internal FaceEdgeNode() : base("FaceEdge") { } }

    public class FaceSilhouetteNode : RenderNode { internal FaceSilhouetteNode() : base("FaceSilhouette") { } }

    /// <summary>
    /// Carries no text, position or font in this stub; Revit's TextNode exposes the text string and
    /// its placement.
    /// </summary>
    public class TextNode : RenderNode { internal TextNode() : base("Text") { } }

    public class LineSegment
    {
        internal LineSegment(XYZ start, XYZ end, LineProperties properties) { StartPoint = start; EndPoint = end; LineProperties = properties; }
        public XYZ StartPoint { get; }
        public XYZ EndPoint { get; }
        public LineProperties LineProperties { get; }
    }

    public class PolylineSegments
    {
        private readonly List<XYZ> _vertices;
        internal PolylineSegments(IEnumerable<XYZ> vertices, LineProperties properties) { _vertices = vertices.ToList(); LineProperties = properties; }
        public IList<XYZ> GetVertices() => _vertices.ToList();
        public LineProperties LineProperties { get; }
    }

    /// <summary>Walks views and hands their contents to an export context.</summary>
    public class CustomExporter : IDisposable
    {
        private readonly Document _document;
        private readonly IExportContext _context;
        private readonly IExportContext2D _context2D;
        private bool _canceled;
        private ElementId _currentMaterialId;

        /// <summary>Links and instances entered so far; 2D line work is handed on in model coordinates.</summary>
        private Transform _world = Transform.Identity;

        public CustomExporter(Document document, IExportContext context)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _context2D = context as IExportContext2D;
        }

        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; } = true;
        /// <summary>
        /// Never read by the walker in this stub; in Revit it forces the display style used for a
        /// 2D export.
        /// </summary>
        public DisplayStyle Export2DForceDisplayStyle { get; set; } = DisplayStyle.Undefined;
        public bool Export2DIncludingAnnotationObjects { get; set; }
        /// <summary>
        /// Also never read here; in Revit it decides whether the pattern lines of faces are
        /// exported as geometric objects.
        /// </summary>
        public bool Export2DGeometricObjectsIncludingPatternLines { get; set; }

        public void Export(View view)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            Run(new[] { view });
        }

        /// <summary>Exports the views in turn; every id must name a view of the document.</summary>
        public void Export(IList<ElementId> viewIds)
        {
            if (viewIds == null) throw new ArgumentNullException(nameof(viewIds));
            Run(viewIds.Select(id => _document.GetElement(id) as View ?? throw new ArgumentException($"Element {id} is not a view.", nameof(viewIds))).ToList());
        }

        /// <summary>
        /// Empty in this stub; Revit's CustomExporter releases the native object it wraps when
        /// disposed.
        /// </summary>
        public void Dispose() { }

        private bool Is2D => _context2D != null;

        private void Run(IList<View> views)
        {
            _canceled = false;
            _world = Transform.Identity;
            if (!_context.Start()) return;
            foreach (var view in views)
            {
                if (_canceled) break;
                WalkView(view);
            }
            _context.Finish();
        }

        /// <summary>Runs a step; an exception stops the export when ShouldStopOnError, else only that step.</summary>
        private void Guard(Action step)
        {
            try { step(); }
            catch (Exception) when (!ShouldStopOnError) { }
        }

        private bool Canceled() => _canceled || (_canceled = _context.IsCanceled());

        private void WalkView(View view)
        {
            Guard(() =>
            {
                var node = new ViewNode(view);
                var action = _context.OnViewBegin(node);
                try
                {
                    if (action != RenderNodeAction.Proceed) return;
                    foreach (var element in view.VisibleElements())
                    {
                        if (Canceled()) break;
                        if (Is2D && !Export2DIncludingAnnotationObjects && element.Category?.CategoryType == CategoryType.Annotation) continue;
                        WalkElement(element, view.Is3D);
                    }
                }
                finally { _context.OnViewEnd(view.Id); }
            });
        }

        private void WalkElement(Element element, bool is3D)
        {
            Guard(() =>
            {
                _currentMaterialId = null;
                var node = Is2D ? new ElementNode(element) : null;
                var action = Is2D ? _context2D.OnElementBegin2D(node) : _context.OnElementBegin(element.Id);
                try
                {
                    if (action != RenderNodeAction.Proceed) return;
                    if (element is RevitLinkInstance link) WalkLink(link, is3D);
                    else WalkGeometry(element.BuildGeometry(), element);
                    if (Is2D) WalkAnnotation(element);
                }
                finally
                {
                    if (Is2D) _context2D.OnElementEnd2D(node);
                    else _context.OnElementEnd(element.Id);
                }
            });
        }

        private void WalkLink(RevitLinkInstance link, bool is3D)
        {
            var linkDocument = link.GetLinkDocument();
            if (linkDocument == null) return;
            var node = new LinkNode(link, linkDocument);
            var action = _context.OnLinkBegin(node);
            var outer = _world;
            _world = outer * link.GetTransform();
            try
            {
                if (action != RenderNodeAction.Proceed) return;
                foreach (var element in linkDocument.AllElements.Where(e => View.IsModelGraphic(e, is3D)).OrderBy(e => e.Id.Value).ToList())
                {
                    if (Canceled()) break;
                    WalkElement(element, is3D);
                }
            }
            finally
            {
                _world = outer;
                _context.OnLinkEnd(node);
            }
        }

        private void WalkGeometry(IEnumerable<GeometryObject> objects, Element owner, bool annotation = false)
        {
            foreach (var o in objects)
            {
                switch (o)
                {
                    case GeometryInstance instance:
                        var node = new InstanceNode(owner.Name, instance.Transform, new SymbolGeometryId(instance.SymbolId, owner.Document.Title));
                        var action = _context.OnInstanceBegin(node);
                        var outer = _world;
                        _world = outer * instance.Transform;
                        try
                        {
                            if (action == RenderNodeAction.Proceed) WalkGeometry(instance.GetSymbolGeometry(), owner, annotation);
                        }
                        finally
                        {
                            _world = outer;
                            _context.OnInstanceEnd(node);
                        }
                        break;
                    case GeometryElement inner:
                        WalkGeometry(inner, owner, annotation);
                        break;
                    case Solid solid:
                        foreach (Face face in solid.Faces)
                        {
                            if (Is2D) continue;
                            WalkFace(face, owner);
                        }
                        if (Is2D) WalkEdges(solid);
                        break;
                    case Curve curve when Is2D && (IncludeGeometricObjects || annotation):
                        WalkCurve(curve, owner);
                        break;
                    case PolyLine polyline when Is2D && (IncludeGeometricObjects || annotation):
                        var pnode = new PolylineNode((PolyLine)polyline.TransformedBy(_world), LinePropertiesOf(owner));
                        if (_context2D.OnPolyline(pnode) == RenderNodeAction.Proceed)
                            _context2D.OnPolylineSegments(new PolylineSegments(pnode.GetPolyline().GetCoordinates(), pnode.LineProperties));
                        break;
                }
            }
        }

        private void WalkFace(Face face, Element owner)
        {
            SetMaterial(face.MaterialElementId, owner);
            var node = new FaceNode(face);
            var action = _context.OnFaceBegin(node);
            try
            {
                if (action == RenderNodeAction.Proceed) _context.OnPolymesh(face.ToPolymesh());
            }
            finally { _context.OnFaceEnd(node); }
        }

        /// <summary>Hands on the material when it changes: the face's own, else its category's.</summary>
        private void SetMaterial(ElementId faceMaterialId, Element owner)
        {
            var id = faceMaterialId != null && faceMaterialId != ElementId.InvalidElementId
                ? faceMaterialId
                : owner.Category?.MaterialId ?? ElementId.InvalidElementId;
            if (_currentMaterialId == id) return;
            _currentMaterialId = id;
            _context.OnMaterial(new MaterialNode(id, owner.Document.GetElement(id) as Material));
        }

        /// <summary>Each edge of the solid once, as face edge line work.</summary>
        private void WalkEdges(Solid solid)
        {
            var seen = new HashSet<string>();
            foreach (Face face in solid.Faces)
            foreach (var loop in face.Loops)
            for (var i = 0; i < loop.Count; i++)
            {
                XYZ a = _world.OfPoint(loop[i]), b = _world.OfPoint(loop[(i + 1) % loop.Count]);
                var ka = a.ToString(); var kb = b.ToString();
                if (!seen.Add(string.CompareOrdinal(ka, kb) < 0 ? ka + kb : kb + ka) || a.DistanceTo(b) < 1e-9) continue;
                if (_context2D.OnFaceEdge2D(new FaceEdgeNode()) == RenderNodeAction.Proceed)
                    _context2D.OnLineSegment(new LineSegment(a, b, new LineProperties(new Color(0, 0, 0), 1, 0)));
            }
        }

        private void WalkCurve(Curve curve, Element owner)
        {
            curve = curve.CreateTransformed(_world);
            var node = new CurveNode(curve, LinePropertiesOf(owner));
            if (_context2D.OnCurve(node) != RenderNodeAction.Proceed) return;
            if (curve is Line) _context2D.OnLineSegment(new LineSegment(curve.GetEndPoint(0), curve.GetEndPoint(1), node.LineProperties));
            else _context2D.OnPolylineSegments(new PolylineSegments(curve.Tessellate(), node.LineProperties));
        }

        private void WalkAnnotation(Element element)
        {
            WalkGeometry(element.AnnotationGeometry, element, annotation: true);
            if (element.Text != null) _context2D.OnText(new TextNode());
        }

        private static LineProperties LinePropertiesOf(Element owner) =>
            new LineProperties(owner.LineColor ?? owner.Category?.LineColor ?? new Color(0, 0, 0), owner.LineWidth, 0);
    }
}
