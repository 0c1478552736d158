using Oblera.Util.Reflection;

namespace Oblera.Revit.Core;

/// <summary>
/// Determines which elements will be exported
/// </summary>
[Flags]
public enum ExportFilter
{
    /// <summary>
    /// Combined masks are listed before the single bits, which are still defined below; Default
    /// sets all three bits, 1|2|4 = 7.
    /// </summary>
    Default = IncludeMainDocument | IncludeLinkedDocuments | IncludeElements,
    BimDocumentsOnly = IncludeMainDocument | IncludeLinkedDocuments,
    MainDocumentAndElementsOnly = IncludeMainDocument | IncludeElements,
    LinkedDocumentsAndElementsOnly = IncludeLinkedDocuments | IncludeElements,

    IncludeMainDocument = 1 << 0,
    IncludeLinkedDocuments = 1 << 1,
    IncludeElements = 1 << 2
}

/// <summary>
/// Exporter options for the OBLERA Revit exporter
/// </summary>
public class ExportOptions
{
    public ExportOptions() { }

    /// <summary>
    /// Sentinel for ViewLevelOfDetail meaning the current view's level is kept rather than
    /// overridden.
    /// </summary>
    public const int UseCurrentViewLevelDetail = -1;

    /// <summary>
    /// Allowed ImageDpi values; the 150 default is among them.
    /// </summary>
    public static readonly IReadOnlyList<int> ValidImageDpiValues = new[] { 72, 150, 300, 600 };

    /// <summary>
    /// Name of the log file
    /// </summary>
    public virtual string? Log { get; set; }

    /// <summary>
    /// A view specification for the exporter to use
    /// </summary>
    public virtual string? View { get; set; }

    /// <summary>
    /// A temporary directory used to store exporter log values
    /// </summary>
    public virtual string? TempExportDir { get; set; }

    public virtual ProgressVerbosity ProgressVerbosity { get; set; }

    /// <summary>
    /// Controls the elements included in the export
    /// Default: whatever is visible in the start view, including linked documents
    /// </summary>
    public virtual ExportFilter? ExportFilter { get; set; }

    /// <summary>
    /// Controls the elements included in the export
    /// Default: whatever is visible in the start view, including linked documents
    /// </summary>
    public ExportFilter ExportFilterOrDefault
        => ExportFilter ?? Oblera.Revit.Core.ExportFilter.Default;

    /// <summary>
    /// Each check masks the effective filter, so a null ExportFilter counts as Default and every
    /// check returns true.
    /// </summary>
    public bool ExportFilterIncludesMainDocument
        => (ExportFilterOrDefault & Oblera.Revit.Core.ExportFilter.IncludeMainDocument) == Oblera.Revit.Core.ExportFilter.IncludeMainDocument;

    public bool ExportFilterIncludesLinkedDocuments
        => (ExportFilterOrDefault & Oblera.Revit.Core.ExportFilter.IncludeLinkedDocuments) == Oblera.Revit.Core.ExportFilter.IncludeLinkedDocuments;

    public bool ExportFilterIncludesElements
        => (ExportFilterOrDefault & Oblera.Revit.Core.ExportFilter.IncludeElements) == Oblera.Revit.Core.ExportFilter.IncludeElements;

    /// <summary>
    /// Unlike the checks above, this compares the raw nullable value, so null is never
    /// BimDocumentsOnly, and any extra bit also fails the match.
    /// </summary>
    public bool ExportFilterIsBimDocumentsOnly
        => ExportFilter == Oblera.Revit.Core.ExportFilter.BimDocumentsOnly;

    /// <summary>
    /// Specify a list of links to include in the export. Link titles must be separated
    /// by a '|'  character. Default is "" for no filters.
    /// </summary>
    public virtual string? LinkTitleAllowList { get; set; } = null;

    /// <summary>
    /// Specifies a list of parameter names that should be read. Parameter names must be separated
    /// by a '|' character. Default is "" for no filters.
    /// </summary>
    public virtual string? ParameterNameAllowList { get; set; }

    /// <summary>
    /// Kept out of the reflected option list.
    /// </summary>
    [IgnoreInReflectedList]
    public virtual string? ObleraLicenseString { get; set; }

    /// <summary>
    /// If true, the exporter will revert to the first 3D default view instance during iteration
    /// </summary>
    public virtual bool? FallbackToDefaultView { get; set; } = true;

    /// <summary>
    /// If true, all 3D iteration will be done with respect to the first default 3d view instance
    /// </summary>
    public virtual bool? ForceDefaultView { get; set; } = false;

    /// <summary>
    /// This is the Level of Detail in Revit of the elements that will be exported.
    /// The coarser the level of detail the smaller the export file will be
    /// However, the exporter performance will be slower and some geometry may be missed
    /// </summary>
    public virtual int ViewLevelOfDetail { get; set; } = UseCurrentViewLevelDetail;

    public virtual bool? Render3dView { get; set; } = false;

    public virtual bool? OptimizeMeshes { get; set; } = true;

    public virtual bool? OptimizeInstances { get; set; } = true;

    public virtual bool? StoreAllViewInfo { get; set; } = false;

    public virtual bool? StoreAllGroupInfo { get; set; } = false;

    public virtual bool? Export3d { get; set; } = true;

    public virtual int ImageDpi { get; set; } = 150;

    public virtual int ImagePixelSize { get; set; } = 4096;

    public virtual bool? ImageFileTypePng { get; set; } = true;

    public virtual bool? ImageFileTypeTiff { get; set; } = false;

    public virtual bool? ImageFitHorizontal { get; set; } = true;

    public virtual bool? ImageFitToPage { get; set; } = false;

    public virtual bool? StopOnError { get; set; } = false;

    public virtual bool? CleanTemp { get; set; } = true;

    public virtual bool? Trace { get; set; } = false;

    public virtual bool? StoreShapeOutlines { get; set; } = false;

    public virtual bool? StoreSystems { get; set; } = true;

    public virtual bool? StoreRoomGeometry { get; set; } = true;

    public virtual bool? StoreMaterialUsage { get; set; } = true;

    public virtual bool? StoreParameters { get; set; } = true;

    public virtual bool? IgnoreEmptyParameters { get; set; } = false;

    public virtual bool? ShowDialogs { get; set; } = true;

    public virtual bool? StoreAll3DCameras { get; set; } = false;

    public virtual string? Schedules { get; set; } = "";

    public virtual bool? ForceFaceTriangulationLevelOfDetail { get; set; } = false;

    public virtual double FaceTriangulationLevelOfDetail { get; set; } = 1.0;

    public virtual bool? RfaMaxLevelOfDetailOverride { get; set; } = true;

    public virtual string? ViewSheetSets { get; set; } = "";

    public virtual bool? HideLevelIndicators { get; set; } = true;

    public virtual bool? StoreTextures { get; set; } = false;

    public virtual bool? StoreRooms { get; set; } = true;

    public virtual bool? StoreAreas { get; set; } = true;

    /// <summary>
    /// Applies maximum detail settings to the file.
    /// </summary>
    public ExportOptions ApplyMaxRevitTessellationOptions()
    {
        // Mesh optimization is switched off and level of detail raised to 15, with face
        // triangulation forced to 1.0; it changes this instance and returns it for chaining.
        OptimizeMeshes = false;

        ViewLevelOfDetail = 15;
        ForceFaceTriangulationLevelOfDetail = true;
        FaceTriangulationLevelOfDetail = 1.0;

        return this;
    }

    /// <summary>
    /// Does a shallow clone of the configuration.
    /// </summary>
    public virtual ExportOptions ShallowClone()
        => (ExportOptions)MemberwiseClone();
}
