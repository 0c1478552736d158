// Stand-in for the Revit API (host program): categories and the element kinds the exporter reads.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Category
    {
        internal Category() { }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string Name { get; internal set; } = string.Empty;
        public CategoryType CategoryType { get; internal set; } = CategoryType.Model;
        public BuiltInCategory BuiltInCategory { get; internal set; } = BuiltInCategory.INVALID;
        public Category Parent { get; internal set; }
        internal ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        internal Document Document { get; set; }
        public Material Material => Document?.GetElement(MaterialId) as Material;
        public Color LineColor { get; internal set; } = new Color(0, 0, 0);

        public override string ToString() => $"{Name} ({Id})";
    }

    public class Level : Element
    {
        internal Level() { }
        public double Elevation { get; internal set; }
        /// <summary>
        /// Returns Elevation unchanged in this stub; in Revit, ProjectElevation is measured from
        /// the project base point while Elevation is measured from the level's elevation base, so
        /// the two can differ.
        /// </summary>
        public double ProjectElevation => Elevation;
        internal BoundingBoxXYZ Extents { get; set; }

        /// <summary>The level's extents in plan at its elevation: given ones, else those of the whole model.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var plan = Extents ?? Document?.ModelExtents() ?? new BoundingBoxXYZ(XYZ.Zero, XYZ.Zero);
            return new BoundingBoxXYZ(new XYZ(plan.Min.X, plan.Min.Y, Elevation), new XYZ(plan.Max.X, plan.Max.Y, Elevation));
        }
    }

    public class LevelType : ElementType { internal LevelType() { } }

    public class Grid : Element
    {
        internal Grid() { }
        public Curve Curve => OwnGeometry.OfType<Curve>().FirstOrDefault();
    }

    public class GridType : ElementType { internal GridType() { } }

    public class Material : Element
    {
        internal Material() { }
        public Color Color { get; internal set; } = new Color(128, 128, 128);
        /// <summary>0 (opaque) to 100 (clear).</summary>
        public int Transparency { get; internal set; }
        public int Shininess { get; internal set; }
        public int Smoothness { get; internal set; } = 50;
        public string MaterialCategory { get; internal set; } = string.Empty;
        internal string TexturePath { get; set; }
        public ElementId AppearanceAssetId { get; internal set; } = ElementId.InvalidElementId;
    }

    public class Family : Element
    {
        internal Family() { }
        public Category FamilyCategory { get; internal set; }
        public bool IsInPlace { get; internal set; }
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol() { }
        internal ElementId FamilyId { get; set; } = ElementId.InvalidElementId;
        public Family Family => Document?.GetElement(FamilyId) as Family;
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; internal set => base.FamilyName = value; }
    }

    /// <summary>An element placed by a transform.</summary>
    public class Instance : Element
    {
        internal Instance() { }
        internal Transform Placement { get; set; } = Transform.Identity;
        public Transform GetTransform() => new Transform(Placement);
    }

    public class FamilyInstance : Instance
    {
        internal FamilyInstance() { }
        public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;
        internal ElementId HostId { get; set; } = ElementId.InvalidElementId;
        internal ElementId SuperComponentId { get; set; } = ElementId.InvalidElementId;
        internal ElementId RoomId { get; set; } = ElementId.InvalidElementId;
        internal ElementId FromRoomId { get; set; } = ElementId.InvalidElementId;
        internal ElementId ToRoomId { get; set; } = ElementId.InvalidElementId;
        internal MEPModel Mep { get; set; }

        public Element Host => Document?.GetElement(HostId);
        public Element SuperComponent => Document?.GetElement(SuperComponentId);
        public MEPModel MEPModel => Mep;
        public Architecture.Room Room => Document?.GetElement(RoomId) as Architecture.Room;
        /// <summary>
        /// The phase argument is ignored in this stub, so the same stored room comes back for any
        /// phase; Revit returns the room the instance opens from in the given phase.
        /// </summary>
        public Architecture.Room get_FromRoom(Phase phase) => Document?.GetElement(FromRoomId) as Architecture.Room;
        /// <summary>
        /// The phase is ignored here as well; Revit gives the room the instance opens into in that
        /// phase.
        /// </summary>
        public Architecture.Room get_ToRoom(Phase phase) => Document?.GetElement(ToRoomId) as Architecture.Room;
        /// <summary>
        /// Ignores the phase and returns Room; in Revit the room can differ from phase to phase.
        /// </summary>
        public Architecture.Room get_Room(Phase phase) => Room;

        /// <summary>The symbol's geometry placed by the instance transform, then the instance's own geometry.</summary>
        internal override IEnumerable<GeometryObject> BuildGeometry()
        {
            var symbol = Symbol;
            if (symbol != null && symbol.OwnGeometry.Count > 0)
                yield return new GeometryInstance(symbol.Id, new GeometryElement(symbol.OwnGeometry), GetTransform());
            foreach (var o in OwnGeometry) yield return o;
        }
    }

    public class HostObjAttributes : ElementType
    {
        internal HostObjAttributes() { }
        internal CompoundStructure Structure { get; set; }
        public CompoundStructure GetCompoundStructure() => Structure;
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;
        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers, int structuralMaterialIndex)
        {
            _layers = layers.ToList(); StructuralMaterialIndex = structuralMaterialIndex;
        }

        /// <summary>The index of the layer whose material is the structural one, or -1.</summary>
        public int StructuralMaterialIndex { get; }
        public int LayerCount => _layers.Count;
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public double GetWidth() => _layers.Sum(l => l.Width);
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, ElementId materialId) { Width = width; MaterialId = materialId ?? ElementId.InvalidElementId; }
        public double Width { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public class Wall : Element
    {
        internal Wall() { }
        public ElementId StackedWallOwnerId { get; internal set; } = ElementId.InvalidElementId;
        public CurtainGrid CurtainGrid { get; internal set; }
    }

    public class WallSweep : Element
    {
        internal WallSweep() { }
        internal List<ElementId> HostIds { get; } = new List<ElementId>();
        public IList<ElementId> GetHostIds() => HostIds.ToList();
    }

    public class CurtainGrid
    {
        internal CurtainGrid() { }
    }

    public class CurtainGridSet
    {
        internal CurtainGridSet() { }
    }

    public class CurtainSystem : Element
    {
        internal CurtainSystem() { }
        public CurtainGridSet CurtainGrids { get; internal set; }
    }

    public class FootPrintRoof : Element
    {
        internal FootPrintRoof() { }
        public CurtainGridSet CurtainGrids { get; internal set; }
    }

    /// <summary>A room or area: a boundary in plan with a shell solid.</summary>
    public class SpatialElement : Element
    {
        internal SpatialElement() { }
        public string Number { get; internal set; } = string.Empty;
        public Level Level => Document?.GetElement(LevelId) as Level;
        internal IList<XYZ> Boundary { get; set; }
        internal double Height { get; set; } = 8;
        internal Solid Shell { get; set; }
        public double Area => Boundary == null ? 0 : Math.Abs(Solid.SignedAreaXY(Boundary));
        public double Perimeter => Boundary == null ? 0 : Boundary.Select((p, i) => p.DistanceTo(Boundary[(i + 1) % Boundary.Count])).Sum();

        /// <summary>Spatial elements show no model graphics.</summary>
        internal override IEnumerable<GeometryObject> BuildGeometry() => Enumerable.Empty<GeometryObject>();
        public override BoundingBoxXYZ get_BoundingBox(View view) => Shell?.GetBoundingBox();
    }

    public class Area : SpatialElement
    {
        internal Area() { }
        internal ElementId AreaSchemeId { get; set; } = ElementId.InvalidElementId;
        public AreaScheme AreaScheme => Document?.GetElement(AreaSchemeId) as AreaScheme;
    }

    public class AreaScheme : Element
    {
        internal AreaScheme() { }
        public bool IsGrossBuildingArea { get; internal set; }
    }

    public class RevitLinkInstance : Instance
    {
        internal RevitLinkInstance() { }
        internal string LinkPath { get; set; }
        private Document _linkDocument;

        /// <summary>The linked document, opened from the path next to the host document; null when it cannot be loaded.</summary>
        public Document GetLinkDocument()
        {
            // This stub opens the linked file itself on the first call and keeps it; Revit does
            // not load a link through this method and gives null while the link is unloaded.
            if (_linkDocument == null && !string.IsNullOrEmpty(LinkPath))
            {
                try { _linkDocument = Document.Application.OpenLinkedDocument(LinkPath, Document); }
                catch (Exception) { _linkDocument = null; }
            }
            return _linkDocument;
        }
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo() { }
        public string Number { get; internal set; } = string.Empty;
        public string Address { get; internal set; } = string.Empty;
        public string ClientName { get; internal set; } = string.Empty;
        public string BuildingName { get; internal set; } = string.Empty;
        public string Author { get; internal set; } = string.Empty;
        public string OrganizationName { get; internal set; } = string.Empty;
        public string Status { get; internal set; } = string.Empty;
        public string IssueDate { get; internal set; } = string.Empty;
    }

    public class SiteLocation : Element
    {
        internal SiteLocation() { }
        /// <summary>Radians.</summary>
        public double Latitude { get; internal set; }
        /// <summary>Radians.</summary>
        public double Longitude { get; internal set; }
        public double Elevation { get; internal set; }
    }

    public class BasePoint : Element
    {
        internal BasePoint() { }
        public bool IsShared { get; internal set; }
        public XYZ Position { get; internal set; } = XYZ.Zero;
        public XYZ SharedPosition { get; internal set; } = XYZ.Zero;

        public static BasePoint GetSurveyPoint(Document document) => document.AllElements.OfType<BasePoint>().FirstOrDefault(b => b.IsShared);
        public static BasePoint GetProjectBasePoint(Document document) => document.AllElements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared);
    }

    public enum WorksetKind { OtherWorkset = 0, UserWorkset = 1, FamilyWorkset = 2, StandardWorkset = 3, ViewWorkset = 4 }

    public class Workset
    {
        internal Workset() { }
        public WorksetId Id { get; internal set; } = WorksetId.InvalidWorksetId;
        public Guid UniqueId { get; internal set; }
        public string Name { get; internal set; } = string.Empty;
        public WorksetKind Kind { get; internal set; } = WorksetKind.UserWorkset;
        /// <summary>
        /// Always true in this stub; in a workshared Revit model a workset can be closed, and this
        /// property reports which.
        /// </summary>
        public bool IsOpen => true;
    }

    public class Phase : Element { internal Phase() { } }

    public class PhaseArray
    {
        private readonly List<Phase> _phases;
        internal PhaseArray(IEnumerable<Phase> phases) { _phases = phases.ToList(); }
        public int Size => _phases.Count;
        public Phase this[int index] => _phases[index];
    }

    public class PhaseFilter : Element { internal PhaseFilter() { } }

    public class DesignOption : Element
    {
        internal DesignOption() { }
        public bool IsPrimary { get; internal set; }
    }

    public class Group : Element { internal Group() { } }

    public class AssemblyInstance : Element
    {
        internal AssemblyInstance() { }
        public string AssemblyTypeName => Document?.GetElement(TypeId)?.Name ?? Name;
    }

    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

    /// <summary>A warning kept in the document.</summary>
    public class FailureMessage
    {
        private readonly List<ElementId> _failing;

        internal FailureMessage(string description, FailureSeverity severity, IEnumerable<ElementId> failing)
        {
            Description = description ?? string.Empty; Severity = severity; _failing = failing.ToList();
        }

        internal string Description { get; }
        internal FailureSeverity Severity { get; }

        public string GetDescriptionText() => Description;
        public FailureSeverity GetSeverity() => Severity;
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
    }
}
