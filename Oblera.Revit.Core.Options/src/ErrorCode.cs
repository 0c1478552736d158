namespace Oblera.Revit.Core;

/// <summary>
/// Error codes used when exiting the application
/// </summary>
public enum ErrorCode
{
    // assembly
    RvtAssemblyError = unchecked((int)0xA0001000),

    // active view
    Rvt3dViewNotFoundError = unchecked((int)0xA0001001),

    // DPI
    RvtDpiValueError = unchecked((int)0xA0001002),

    // Value of LOD
    RvtViewLevelOfDetailError = unchecked((int)0xA0001003),

    // Revit Reference
    RvtApplicationReferenceError = unchecked((int)0xA0001004),

    // Active document
    RvtActiveDocumentError = unchecked((int)0xA0001005),

    // Operation cancelled of stopped by script
    RvtOperationCancelledError = unchecked((int)0xA0001006),

    // 2d views
    Rvt2dViewsNotFoundError = unchecked((int)0xA0001007),

    // No Img Valid
    RvtNoImageFileTypeError = unchecked((int)0xA0001008),

    // 2d not supported
    RvtExport2dNotSupportedError = unchecked((int)0xA0001009),

    // Exported image not found
    RvtExportImageNotFoundError = unchecked((int)0xA000100A),

    // Exported image renaming
    RvtExportImageRenamingError = unchecked((int)0xA000100B),
}
