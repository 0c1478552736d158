// Stand-in for the Revit API (host program): the element base class, with parameters, geometry, bounding
// boxes and material quantities taken from the element's own geometry.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal Element() { }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;
        public virtual string Name { get; set; } = string.Empty;
        public Document Document { get; internal set; }
        public Category Category { get; internal set; }

        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;

        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        internal ElementId DesignOptionId { get; set; } = ElementId.InvalidElementId;
        public DesignOption DesignOption => Document?.GetElement(DesignOptionId) as DesignOption;
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; internal set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; internal set; } = WorksetId.InvalidWorksetId;

        /// <summary>The view that owns a view-specific element (annotation, detail lines).</summary>
        internal ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        internal bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

        // ---- parameters

        internal List<Parameter> ParameterList { get; } = new List<Parameter>();

        internal Parameter AddParameter(Parameter p) { p.Element = this; ParameterList.Add(p); return p; }

        public ParameterSet Parameters => new ParameterSet(ParameterList);
        public ParameterMap ParametersMap => new ParameterMap(ParameterList);
        public IList<Parameter> GetOrderedParameters() => ParameterList.ToList();

        // ---- geometry

        /// <summary>Solids, curves and polylines of this element, in model coordinates.</summary>
        internal List<GeometryObject> OwnGeometry { get; } = new List<GeometryObject>();

        /// <summary>Line work shown only in 2D views (annotation curves, text).</summary>
        internal List<GeometryObject> AnnotationGeometry { get; } = new List<GeometryObject>();
        internal string Text { get; set; }
        internal Color LineColor { get; set; }
        internal double LineWidth { get; set; } = 1;

        internal virtual IEnumerable<GeometryObject> BuildGeometry() => OwnGeometry;

        /// <summary>The element's geometry, or null when it has none.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            // The options are ignored here, while in Revit they choose the view, the detail level
            // and whether references are computed.
            var objects = BuildGeometry().ToList();
            return objects.Count == 0 ? null : new GeometryElement(objects);
        }

        /// <summary>The element's geometry with instances resolved, in model coordinates.</summary>
        internal IEnumerable<GeometryObject> FlattenedGeometry() => Flatten(BuildGeometry());

        internal static IEnumerable<GeometryObject> Flatten(IEnumerable<GeometryObject> objects)
        {
            foreach (var o in objects)
            {
                if (o is GeometryInstance gi)
                    foreach (var inner in Flatten(gi.GetInstanceGeometry())) yield return inner;
                else if (o is GeometryElement ge)
                    foreach (var inner in Flatten(ge)) yield return inner;
                else
                    yield return o;
            }
        }

        internal IEnumerable<Face> AllFaces() =>
            FlattenedGeometry().OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>());

        internal static IEnumerable<XYZ> PointsOf(GeometryObject o)
        {
            switch (o)
            {
                case Solid s: return s.Faces.Cast<Face>().SelectMany(f => f.Loops.SelectMany(l => l));
                case Curve c: return c.Tessellate();
                case PolyLine p: return p.GetCoordinates();
                default: return Enumerable.Empty<XYZ>();
            }
        }

        /// <summary>The box around the element's geometry in model coordinates, or null when it has none.</summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) =>
            BoundingBoxXYZ.OfPoints(FlattenedGeometry().Concat(view == null ? Enumerable.Empty<GeometryObject>() : AnnotationGeometry).SelectMany(PointsOf));

        // ---- materials from the geometry's faces

        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            AllFaces().Where(f => f.IsPainted == returnPaintMaterials && f.MaterialElementId != ElementId.InvalidElementId)
                .Select(f => f.MaterialElementId).Distinct().ToList();

        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) =>
            AllFaces().Where(f => f.IsPainted == usePaintMaterial && f.MaterialElementId == materialId).Sum(f => f.Area);

        /// <summary>The volume of the solids whose faces carry the material (paint aside).</summary>
        public double GetMaterialVolume(ElementId materialId) =>
            FlattenedGeometry().OfType<Solid>()
                .Where(s => s.Faces.Cast<Face>().Any(f => !f.IsPainted && f.MaterialElementId == materialId))
                .Sum(s => s.Volume);

        public override string ToString() => $"{GetType().Name} {Id} {Name}";
    }

    public class ElementType : Element
    {
        internal ElementType() { }
        private string _familyName;
        public virtual string FamilyName { get => _familyName ?? string.Empty; internal set => _familyName = value; }
    }

    public class ElementSet : System.Collections.IEnumerable
    {
        private readonly List<Element> _elements;
        /// <summary>
        /// The constructor is internal and the set can only be enumerated, while Revit's ElementSet
        /// can be built publicly and has Insert, Erase and Size.
        /// </summary>
        internal ElementSet(IEnumerable<Element> elements) { _elements = elements.ToList(); }
        public System.Collections.IEnumerator GetEnumerator() => _elements.GetEnumerator();
    }
}
