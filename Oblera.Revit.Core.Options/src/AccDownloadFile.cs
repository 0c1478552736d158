/*
 * Holds one download entry: its source URL, local file name, and main-file flag.
 */
namespace Oblera.Revit.Core
{
    public class AccDownloadFile
    {
        public string? DownloadUrl { get; set; }
        public string? LocalName { get; set; }
        public bool IsMainFile { get; set; }
    }
}
