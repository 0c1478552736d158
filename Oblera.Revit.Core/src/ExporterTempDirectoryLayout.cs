using System;
using System.IO;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// The temporary folders of one export: a fresh folder under the given root holding the
    /// rendered images and the copied textures. Disposing removes it when cleanTemp is set.
    /// </summary>
    internal sealed class ExporterTempDirectoryLayout : IDisposable
    {
        private readonly bool _cleanTemp;

        internal DirectoryInfo Root { get; }
        internal DirectoryInfo Render { get; }
        internal DirectoryInfo Textures { get; }
        internal FileInfo RenderMain { get; }

        internal ExporterTempDirectoryLayout(string rootDir, bool cleanTemp)
        {
            _cleanTemp = cleanTemp;
            // A folder of its own per export, so two exports never share files and the logs kept
            // beside it in the root survive the clean-up.
            Root = Directory.CreateDirectory(Path.Combine(rootDir, $"export-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"));
            Render = Root.CreateSubdirectory("render");
            Textures = Root.CreateSubdirectory("textures");
            RenderMain = new FileInfo(Path.Combine(Render.FullName, "main.png"));
        }

        public void Dispose()
        {
            if (_cleanTemp)
                Root.Delete(recursive: true);
        }
    }
}
