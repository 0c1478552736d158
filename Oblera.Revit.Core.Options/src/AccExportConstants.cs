/*
 * Fixed file names for the export options, converted result, and log.
 */
namespace Oblera.Revit.Core;

public class AccExportConstants
{
    public const string ExportOptionsFileName = "export-options.json";

    public const string ResultFileName = "converted.oblera";
    public const string LogFileName = "converted.log";
}
