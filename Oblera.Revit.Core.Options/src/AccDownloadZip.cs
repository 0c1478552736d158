/*
 * Describes a zip download: its URL and the main file's path inside the archive.
 */
namespace Oblera.Revit.Core
{
    public class AccDownloadZip
    {
        public string? DownloadUrl { get; set; }
        public string? MainPathInZip { get; set; }
    }
}
