/*
 * Extends the shared export options with where to fetch the input. The input is either a list of
 * individual files or a single zip archive, and a flag records which applies. It can also render
 * these download settings as multi-line text for logging.
 */
using System.Text;

namespace Oblera.Revit.Core;

public class AccExportOptions : ExportOptions
{
    public List<AccDownloadFile> DownloadFiles { get; set; } = new();
    public AccDownloadZip? DownloadZip { get; set; }
    public bool DownloadIsZip { get; set; }

    /// <summary>
    /// Writes one line per setting and prints null or [empty] explicitly rather than leaving
    /// blanks. Each file becomes an indented block; for a null entry, every field prints null
    /// because the null-conditional short-circuits before ToString.
    /// </summary>
    public string GetDownloadInfo()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{nameof(DownloadIsZip)}: {DownloadIsZip}");

        var zip = DownloadZip;
        if (zip is null)
        {
            builder.AppendLine($"{nameof(DownloadZip)}: null");
        }
        else
        {
            builder.AppendLine($"{nameof(DownloadZip)}.{nameof(DownloadZip.DownloadUrl)}: {zip.DownloadUrl}");
            builder.AppendLine($"{nameof(DownloadZip)}.{nameof(DownloadZip.MainPathInZip)}: {zip.MainPathInZip}");
        }

        var files = DownloadFiles;
        if (files is null)
        {
            builder.AppendLine($"{nameof(DownloadFiles)}: null");
        }
        else if (files.Count is 0)
        {
            builder.AppendLine($"{nameof(DownloadFiles)}: [empty]");
        }
        else
        {
            builder.AppendLine($"{nameof(DownloadFiles)}: [");
            foreach (var f in files)
            {
                builder.AppendLine("  {");
                builder.AppendLine($"    {nameof(AccDownloadFile.DownloadUrl)}: {f?.DownloadUrl ?? "null"}");
                builder.AppendLine($"    {nameof(AccDownloadFile.LocalName)}: {f?.LocalName ?? "null"}");
                builder.AppendLine($"    {nameof(AccDownloadFile.IsMainFile)}: {f?.IsMainFile.ToString() ?? "null"}");
                builder.AppendLine("  },");
            }
            builder.AppendLine("]");
        }

        return builder.ToString();
    }


    /// <summary>
    /// MemberwiseClone copies references, so the clone shares the same DownloadFiles list and
    /// DownloadZip object as the original.
    /// </summary>
    public AccExportOptions ShallowClone()
        => (AccExportOptions)this.MemberwiseClone();
}
