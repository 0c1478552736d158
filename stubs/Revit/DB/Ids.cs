// Stand-in for the Revit API (host program): element, workset and type ids, and the enums the exporter names.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Id of an element in a document; equal when the values are equal.</summary>
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public ElementId(long id) { Value = id; }

        public long Value { get; }

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>Id of a workset.</summary>
    public class WorksetId
    {
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);

        public WorksetId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public override string ToString() => IntegerValue.ToString();
    }

    /// <summary>Identifier of a spec or unit ("autodesk.spec.aec:length-2.0.0"); equal when the type ids are equal.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; }

        public bool Equals(ForgeTypeId other) => !(other is null) && string.Equals(other.TypeId, TypeId, StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    /// <summary>Built-in categories; a model may name others by number.</summary>
    public enum BuiltInCategory : long
    {
        /// <summary>
        /// Only a small subset of Revit's built-in categories is declared. A category number not
        /// listed here can still be cast to the enum, but it has no name.
        /// </summary>
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_Furniture = -2000080,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_Areas = -2003200,
        OST_Stairs = -2000120,
        OST_Railings = -2000126,
        OST_Columns = -2000100,
        OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320,
        OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_DuctCurves = -2008000,
        OST_PipeCurves = -2008044,
        OST_Levels = -2000240,
        OST_Grids = -2000220,
        OST_Lines = -2000051,
        OST_TextNotes = -2000300,
        OST_Dimensions = -2000260,
        OST_GenericAnnotation = -2000150,
        OST_DetailComponents = -2002000,
        OST_Materials = -2000700,
        OST_Views = -2000279,
        OST_Sheets = -2003100,
        OST_Schedules = -2000573,
        OST_RvtLinks = -2001352,
        OST_ProjectInformation = -2003101,
        OST_ProjectBasePoint = -2001271,
        OST_SharedBasePoint = -2001272,
    }

    /// <summary>Built-in parameters; INVALID is -1 as the exporter compares it with id values.</summary>
    public enum BuiltInParameter : long
    {
        /// <summary>
        /// Only a handful of Revit's built-in parameters are declared here.
        /// </summary>
        INVALID = -1,
        INSTANCE_LENGTH_PARAM = -1001375,
        VIEW_PHASE = -1012103,
        VIEW_PHASE_FILTER = -1012102,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ALL_MODEL_MARK = -1001203,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum CategoryType { Model = 1, Annotation = 2 }

    public enum ViewType
    {
        FloorPlan = 1, EngineeringPlan = 115, AreaPlan = 116, CeilingPlan = 2, Elevation = 3,
        Section = 117, Detail = 118, ThreeD = 4, Schedule = 5, DraftingView = 10, DrawingSheet = 6, Legend = 11,
    }

    public enum SectionType { Header = 0, Body = 1 }

    public enum ImageFileType { PNG = 4, TIFF = 6 }

    /// <summary>
    /// Revit's DisplayStyle also has hidden-line, shading and realistic styles; only these two are
    /// declared here.
    /// </summary>
    public enum DisplayStyle { Undefined = 0, Wireframe = 1 }

    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainPiping = 2, DomainElectrical = 3, DomainCableTrayConduit = 4 }

    public enum RenderNodeAction { Proceed = 0, Skip = 1 }
}
