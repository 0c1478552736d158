// Stand-in for the Revit API (host program): the application, which opens documents from the stand-in's
// JSON model description (see Loader/ModelLoader.cs for the format).
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly Dictionary<string, Document> _linked = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);

        public Application() { }

        public string VersionNumber => "2025";

        /// <summary>Opens a document from a JSON model description.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentNullException(nameof(fileName));
            if (!File.Exists(fileName)) throw new FileNotFoundException("The model file does not exist.", fileName);
            return Loader.ModelLoader.Load(this, Path.GetFullPath(fileName));
        }

        /// <summary>A linked document, by a path relative to the host document's file; each file opens once.</summary>
        internal Document OpenLinkedDocument(string path, Document host)
        {
            var baseDir = Path.GetDirectoryName(host.SourceFile ?? string.Empty) ?? string.Empty;
            var full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseDir, path));
            if (_linked.TryGetValue(full, out var doc)) return doc;
            doc = OpenDocumentFile(full);
            doc.IsLinked = true;
            _linked[full] = doc;
            return doc;
        }
    }
}
