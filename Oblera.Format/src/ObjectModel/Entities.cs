/*
 * Declares the row types of the file's entity tables: document records, elements with their
 * categories, families, levels, rooms and systems, parameters, materials and assets, views, sheets
 * and schedules, and rows that tie geometry to elements. Classes deriving from EntityWithElement
 * carry an _Element link, which ObleraScene reads as entity._Element.Index. Classes named X In Y
 * mostly hold links, sometimes with a few values, and serve as many-to-many join rows. ObleraScene
 * walks Node to Element, then to Category, Workset and BimDocument, and through FamilyInstance and
 * FamilyType to Family, to build each node's data.
 */
using Oblera.Math3d;

// The entity tables of the .oblera file. Public fields are the stored columns; a field _X of
// type Relation<T> stores the index of a row in T's table. Lengths are in the exporter's units
// (Revit feet).
// Inside this namespace the entity class System hides the System namespace: write global::System.
namespace Oblera.Format.ObjectModel
{
    #region Document

    /// <summary>
    /// One row per exported document; Element._BimDocument points here, and ObleraScene reports
    /// PathName, or Name when PathName is null, as a node's document path.
    /// </summary>
    public class BimDocument : Entity
    {
        public string Title;
        public string Name;
        public string PathName;
        public string Guid;
        public bool IsLinked;
        public bool IsWorkshared;
        public double Latitude;
        public double Longitude;
        public double Elevation;
        public string Address;
        public string Number;
        public string Author;
        public string ClientName;
        public string Status;
        public string IssueDate;
        public string BuildingName;
        public string OrganizationName;
        public string Product;
        public string Version;
        public Relation<Element> _Element = new Relation<Element>();
        public Relation<View> _ActiveView = new Relation<View>();
        public Relation<Family> _OwnerFamily = new Relation<Family>();
        /// <summary>
        /// Points into this same table, so a document row can name another document row as its
        /// parent.
        /// </summary>
        public Relation<BimDocument> _Parent = new Relation<BimDocument>();
    }

    public class Building : EntityWithElement
    {
        public double Elevation;
        public double TerrainElevation;
        public string Address;
        /// <summary>
        /// Links the building to a Site row; Level._Building in turn links levels to a building.
        /// </summary>
        public Relation<Site> _Site = new Relation<Site>();
    }

    public class Site : EntityWithElement
    {
        public double Latitude;
        public double Longitude;
        public string Address;
        public double Elevation;
        public string Number;
    }

    public class Workset : Entity
    {
        /// <summary>
        /// An int, while Element.Id is a long; ObleraScene reads only Name from this table, as a
        /// node's workset name.
        /// </summary>
        public int Id;
        public string Name;
        public string Kind;
        public bool IsOpen;
        public string UniqueId;
        public Relation<BimDocument> _BimDocument = new Relation<BimDocument>();
    }

    public class DisplayUnit : Entity
    {
        public string Spec;
        public string Type;
        public string Label;

        /// <summary>
        /// The unit of values that have none (a new instance on each call).
        /// </summary>
        public static DisplayUnit Empty => new DisplayUnit { Spec = "", Type = "", Label = "" };
    }

    /// <summary>
    /// A pure link row: pairing DisplayUnit and BimDocument rows this way lets one unit be listed
    /// under several documents.
    /// </summary>
    public class DisplayUnitInBimDocument : Entity
    {
        public Relation<DisplayUnit> _DisplayUnit = new Relation<DisplayUnit>();
        public Relation<BimDocument> _BimDocument = new Relation<BimDocument>();
    }

    public class PhaseOrderInBimDocument : Entity
    {
        /// <summary>
        /// Phase declares no columns beyond its base, so a phase's position in a document's phase
        /// sequence is kept here, per document.
        /// </summary>
        public int OrderIndex;
        public Relation<Phase> _Phase = new Relation<Phase>();
        public Relation<BimDocument> _BimDocument = new Relation<BimDocument>();
    }

    public class Warning : Entity
    {
        public string Guid;
        public string Severity;
        public string Description;
        public Relation<BimDocument> _BimDocument = new Relation<BimDocument>();
    }

    /// <summary>
    /// A pure link row, so one warning can cover many elements and one element can carry many
    /// warnings.
    /// </summary>
    public class ElementInWarning : Entity
    {
        public Relation<Element> _Element = new Relation<Element>();
        public Relation<Warning> _Warning = new Relation<Warning>();
    }

    public class BasePoint : EntityWithElement
    {
        /// <summary>
        /// Both kinds of base point share this table, and this flag tells them apart. Positions are
        /// DVector3 to keep double precision.
        /// </summary>
        public bool IsSurveyPoint;
        public DVector3 Position;
        public DVector3 SharedPosition;
    }

    #endregion

    #region Elements

    /// <summary>
    /// ObleraScene reads Name, Id, FamilyName and the _Category, _Workset and _BimDocument links of
    /// this row for each scene node.
    /// </summary>
    public class Element : Entity
    {
        public long Id;
        public string Type;
        public string Name;
        public string UniqueId;
        /// <summary>
        /// ObleraScene prefers this stored value and falls back to the Element name of the family
        /// reached through the element's FamilyType only when it is null.
        /// </summary>
        public string FamilyName;
        public Relation<Level> _Level = new Relation<Level>();
        public Relation<Phase> _PhaseCreated = new Relation<Phase>();
        public Relation<Phase> _PhaseDemolished = new Relation<Phase>();
        public Relation<Category> _Category = new Relation<Category>();
        public Relation<Workset> _Workset = new Relation<Workset>();
        public Relation<DesignOption> _DesignOption = new Relation<DesignOption>();
        public Relation<Group> _Group = new Relation<Group>();
        public Relation<AssemblyInstance> _AssemblyInstance = new Relation<AssemblyInstance>();
        public Relation<BimDocument> _BimDocument = new Relation<BimDocument>();
        public Relation<Room> _Room = new Relation<Room>();
    }

    public class Category : Entity
    {
        public string Name;
        public long Id;
        public string CategoryType;
        /// <summary>
        /// Looked up in CategoryDomain.GetCategoryDomainMap(); a null or unmapped value leaves the
        /// node's Domain null, and the Rooms domain makes a node hidden by default.
        /// </summary>
        public string BuiltInCategory;
        /// <summary>
        /// Points into this same table, so one category can reference another as its parent.
        /// </summary>
        public Relation<Category> _Parent = new Relation<Category>();
        public Relation<Material> _Material = new Relation<Material>();
    }

    public class Family : EntityWithElement
    {
        public bool IsSystemFamily;
        public bool IsInPlace;
        public Relation<Category> _FamilyCategory = new Relation<Category>();
    }

    /// <summary>
    /// When an element has no FamilyInstance row, ObleraScene uses as its type a FamilyType row
    /// whose own _Element is that element.
    /// </summary>
    public class FamilyType : EntityWithElement
    {
        public bool IsSystemFamilyType;
        /// <summary>
        /// ObleraScene follows this to the Family row, whose _Element row supplies the family name.
        /// </summary>
        public Relation<Family> _Family = new Relation<Family>();
        public Relation<CompoundStructure> _CompoundStructure = new Relation<CompoundStructure>();
    }

    /// <summary>
    /// ObleraScene indexes this table by _Element. If several rows share an element, the first one
    /// returned wins, and rows with a negative element index are skipped.
    /// </summary>
    public class FamilyInstance : EntityWithElement
    {
        public bool FacingFlipped;
        public bool HandFlipped;
        public Relation<FamilyType> _FamilyType = new Relation<FamilyType>();
        /// <summary>
        /// _Host and _SuperComponent point at Element rows, not FamilyInstance rows; _FromRoom and
        /// _ToRoom point at Room rows.
        /// </summary>
        public Relation<Element> _Host = new Relation<Element>();
        public Relation<Room> _FromRoom = new Relation<Room>();
        public Relation<Room> _ToRoom = new Relation<Room>();
        public Relation<Element> _SuperComponent = new Relation<Element>();
    }

    public class CompoundStructure : Entity
    {
        public double Width;
        /// <summary>
        /// Points to a single layer row, while every layer points back through its own
        /// _CompoundStructure, so the full layer list comes from the layer table.
        /// </summary>
        public Relation<CompoundStructureLayer> _StructuralLayer = new Relation<CompoundStructureLayer>();
    }

    public class CompoundStructureLayer : Entity
    {
        public int OrderIndex;
        public double Width;
        public Relation<Material> _Material = new Relation<Material>();
        public Relation<CompoundStructure> _CompoundStructure = new Relation<CompoundStructure>();
    }

    /// <summary>
    /// Element._Level points here; _Building ties the level to a Building row, and LevelInView
    /// keeps per-view extents.
    /// </summary>
    public class Level : EntityWithElement
    {
        public double Elevation;
        public double ProjectElevation;
        public Relation<FamilyType> _FamilyType = new Relation<FamilyType>();
        public Relation<Building> _Building = new Relation<Building>();
    }

    public class Phase : EntityWithElement
    {
    }

    public class PhaseFilter : EntityWithElement
    {
    }

    public class Room : EntityWithElement
    {
        public string Number;
        public double UnboundedHeight;
        public double Volume;
        public double Perimeter;
        public double Area;
    }

    public class Area : EntityWithElement
    {
        public string Number;
        public double Value;
        public double Perimeter;
        public Relation<AreaScheme> _AreaScheme = new Relation<AreaScheme>();
    }

    public class AreaScheme : EntityWithElement
    {
        public bool IsGrossBuildingArea;
    }

    public class Group : EntityWithElement
    {
        public string GroupType;
        public DVector3 Position;
    }

    public class DesignOption : EntityWithElement
    {
        public bool IsPrimary;
    }

    public class AssemblyInstance : EntityWithElement
    {
        public string AssemblyTypeName;
        public DVector3 Position;
    }

    public class Grid : EntityWithElement
    {
        public DVector3 StartPoint;
        public DVector3 EndPoint;
        public bool IsCurved;
        public DAABox Extents;
        public Relation<FamilyType> _FamilyType = new Relation<FamilyType>();
    }

    /// <summary>
    /// A building system (MEP system, or a host that groups elements, see SystemType).
    /// </summary>
    public class System : EntityWithElement
    {
        /// <summary>
        /// A SystemType value, or the MEP system's own classification.
        /// </summary>
        public int SystemType;
        /// <summary>
        /// A column of its own, separate from the Name of the linked Element row.
        /// </summary>
        public string Name;
        public Relation<FamilyType> _FamilyType = new Relation<FamilyType>();
    }

    /// <summary>
    /// Roles holds flag bits, so one row can give an element several roles in one system.
    /// </summary>
    public class ElementInSystem : Entity
    {
        /// <summary>
        /// ElementInSystemRole flags.
        /// </summary>
        public int Roles;
        public Relation<Element> _Element = new Relation<Element>();
        public Relation<System> _System = new Relation<System>();
    }

    #endregion

    #region Parameters

    public class ParameterDescriptor : Entity
    {
        public string Name;
        public string Group;
        public string ParameterType;
        public bool IsInstance;
        public bool IsShared;
        public bool IsReadOnly;
        public string Guid;
        /// <summary>
        /// Stored as an int code; Parameter.Value stays a string whatever this holds.
        /// </summary>
        public int StorageType;
        public Relation<DisplayUnit> _DisplayUnit = new Relation<DisplayUnit>();
    }

    /// <summary>
    /// Values are kept per element: _Element names the element and _ParameterDescriptor the shared
    /// definition, with its name and unit.
    /// </summary>
    public class Parameter : Entity
    {
        public string Value;
        public int OrderIndex;
        public Relation<ParameterDescriptor> _ParameterDescriptor = new Relation<ParameterDescriptor>();
        public Relation<Element> _Element = new Relation<Element>();
    }

    #endregion

    #region Materials and assets

    /// <summary>
    /// A material; the face material index of the meshes is the index of this table.
    /// Color components are 0..1; Transparency is 0 (opaque) .. 1 (clear).
    /// </summary>
    public class Material : EntityWithElement
    {
        /// <summary>
        /// A column of its own even though Material also links an Element row;
        /// ObleraScene.GetMaterial returns this row for a face's material index, or null for -1.
        /// </summary>
        public string Name;
        public string MaterialCategory;
        public DVector3 Color;
        public double Transparency;
        public double Shininess;
        public double Smoothness;
        /// <summary>
        /// Links to an Asset row; the texture bytes are in ObleraScene.Assets under that asset's
        /// BufferName.
        /// </summary>
        public Relation<Asset> _ColorTextureFile = new Relation<Asset>();
    }

    /// <summary>
    /// IsPaint, Area and Volume belong to the pair of material and element, not to either row
    /// alone.
    /// </summary>
    public class MaterialInElement : Entity
    {
        public bool IsPaint;
        public double Area;
        public double Volume;
        public Relation<Material> _Material = new Relation<Material>();
        public Relation<Element> _Element = new Relation<Element>();
    }

    /// <summary>
    /// A binary asset; its bytes are stored in the file under BufferName.
    /// </summary>
    public class Asset : Entity
    {
        public string BufferName;
    }

    #endregion

    #region Views

    public class View : EntityWithElement
    {
        public string Title;
        public string ViewType;
        public DVector3 Origin;
        public DVector3 ViewDirection;
        public DVector3 Up;
        public double Scale;
        public Relation<Camera> _Camera = new Relation<Camera>();
        public Relation<FamilyType> _FamilyType = new Relation<FamilyType>();
    }

    public class Camera : Entity
    {
        public bool IsPerspective;
        public double VerticalExtent;
        public double HorizontalExtent;
        public double FarDistance;
        public double NearDistance;
        public double TargetDistance;
        public double RightOffset;
        public double UpOffset;
    }

    public class ElementInView : Entity
    {
        public Relation<Element> _Element = new Relation<Element>();
        public Relation<View> _View = new Relation<View>();
    }

    public class LevelInView : Entity
    {
        /// <summary>
        /// Double precision and stored per pair of level and view, so one level can have different
        /// extents in each view.
        /// </summary>
        public DAABox Extents;
        public Relation<Level> _Level = new Relation<Level>();
        public Relation<View> _View = new Relation<View>();
    }

    public class AssetInView : Entity
    {
        public Relation<Asset> _Asset = new Relation<Asset>();
        public Relation<View> _View = new Relation<View>();
    }

    public class ViewSheet : EntityWithElement
    {
        public Relation<FamilyType> _FamilyType = new Relation<FamilyType>();
    }

    public class ViewSheetSet : EntityWithElement
    {
    }

    public class AssetInViewSheet : Entity
    {
        public Relation<Asset> _Asset = new Relation<Asset>();
        public Relation<ViewSheet> _ViewSheet = new Relation<ViewSheet>();
    }

    public class ViewInViewSheet : Entity
    {
        public Relation<View> _View = new Relation<View>();
        public Relation<ViewSheet> _ViewSheet = new Relation<ViewSheet>();
    }

    public class ViewSheetInViewSheetSet : Entity
    {
        public Relation<ViewSheet> _ViewSheet = new Relation<ViewSheet>();
        public Relation<ViewSheetSet> _ViewSheetSet = new Relation<ViewSheetSet>();
    }

    public class ViewInViewSheetSet : Entity
    {
        public Relation<View> _View = new Relation<View>();
        public Relation<ViewSheetSet> _ViewSheetSet = new Relation<ViewSheetSet>();
    }

    public class Schedule : EntityWithElement
    {
    }

    /// <summary>
    /// Columns are found through _Schedule and ordered by ColumnIndex; cells reach their schedule
    /// only through their column.
    /// </summary>
    public class ScheduleColumn : Entity
    {
        public string Name;
        public int ColumnIndex;
        public Relation<Schedule> _Schedule = new Relation<Schedule>();
    }

    public class ScheduleCell : Entity
    {
        /// <summary>
        /// Stored as a string; RowIndex together with the column's ColumnIndex places the cell in
        /// the table.
        /// </summary>
        public string Value;
        public int RowIndex;
        public Relation<ScheduleColumn> _ScheduleColumn = new Relation<ScheduleColumn>();
    }

    #endregion

    #region Geometry links

    /// <summary>
    /// One row per instance of the file, in the same order: links the instance to its element.
    /// </summary>
    public class Node : EntityWithElement
    {
    }

    /// <summary>
    /// One row per shape of the file, in the same order: links the shape to its element.
    /// </summary>
    public class Shape : EntityWithElement
    {
    }

    /// <summary>
    /// Pure link rows like this one and ShapeInShapeCollection let a shape belong to several views
    /// or collections.
    /// </summary>
    public class ShapeInView : Entity
    {
        public Relation<Shape> _Shape = new Relation<Shape>();
        public Relation<View> _View = new Relation<View>();
    }

    public class ShapeCollection : EntityWithElement
    {
    }

    public class ShapeInShapeCollection : Entity
    {
        public Relation<Shape> _Shape = new Relation<Shape>();
        public Relation<ShapeCollection> _ShapeCollection = new Relation<ShapeCollection>();
    }

    #endregion
}
