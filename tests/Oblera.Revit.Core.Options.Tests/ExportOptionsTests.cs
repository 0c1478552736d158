/*
 * Tests ExportOptions across several behaviours. Options written to JSON are read back through
 * ExportOptionsJson.ReadOrDefault, and the logging is checked for a missing and a broken file.
 * Other tests cover the ExportFilter flag properties, the Max tessellation preset, and leaving the
 * licence string out of the logged property list. Two options objects count as equal when their
 * Newtonsoft JSON matches.
 */
using Newtonsoft.Json;
using Oblera.Revit.Core;
using Oblera.Util;
using Oblera.Util.Logging;
using Xunit;

namespace Oblera.Revit.Core.Options.Tests;

public class ExportOptionsTests
{
    /// <summary>
    /// Records each line, marking warnings with W and errors with E plus the exception type, so
    /// tests can tell what kind of line was logged.
    /// </summary>
    private sealed class ListLogger : ILogger
    {
        public readonly List<string> Lines = new();
        public void Log(string message) => Lines.Add(message);
        public void LogWarning(string message) => Lines.Add("W " + message);
        public void LogError(Exception exception) => Lines.Add("E " + exception.GetType().Name);
    }

    /// <summary>
    /// A new folder name per call; the folder itself is not created here.
    /// </summary>
    private static string TempPath(string name)
        => Path.Combine(Path.GetTempPath(), "oblera-tests-" + Guid.NewGuid().ToString("N"), name);

    private static string Json(ExportOptions o) => JsonConvert.SerializeObject(o);

    [Fact]
    public void WrittenOptionsReadBackTheSame()
    {
        var options = new ExportOptions
        {
            View = "{3D}",
            ExportFilter = ExportFilter.MainDocumentAndElementsOnly,
            ProgressVerbosity = ProgressVerbosity.Verbose,
            OptimizeMeshes = false,
            Render3dView = true,
            ImageDpi = 300,
            Schedules = "A|B",
            FaceTriangulationLevelOfDetail = 0.5,
        };
        var path = TempPath("sub/options.json"); // the missing folder is created
        options.WriteToFile(path);

        var logger = new ListLogger();
        var read = ExportOptionsJson.ReadOrDefault(path, logger);
        Assert.Equal(Json(options), Json(read));
        // A successful read logs exactly one line, and that line names the path.
        Assert.Contains(path, Assert.Single(logger.Lines));
    }

    [Fact]
    public void MissingFileGivesDefaultsAndBadFileThrows()
    {
        var logger = new ListLogger();
        // A missing file gives default options and one log line containing "not found".
        var read = ExportOptionsJson.ReadOrDefault(TempPath("none.json"), logger);
        Assert.Equal(Json(new ExportOptions()), Json(read));
        Assert.Contains("not found", Assert.Single(logger.Lines));

        var bad = TempPath("bad.json");
        // WriteAllText does not create folders, so the folder is made first.
        Oblera.Util.IO.CreateFileDirectory(bad);
        File.WriteAllText(bad, "{ not json");
        // Malformed JSON is logged as an error and then thrown, not replaced by defaults.
        Assert.ThrowsAny<JsonException>(() => ExportOptionsJson.ReadOrDefault(bad, logger));
        Assert.StartsWith("E ", logger.Lines[^1]);
    }

    [Fact]
    public void ExportFilterChecks()
    {
        // A null filter counts as including the main document, linked documents and elements.
        var options = new ExportOptions { ExportFilter = null };
        Assert.True(options.ExportFilterIncludesMainDocument && options.ExportFilterIncludesLinkedDocuments && options.ExportFilterIncludesElements);
        Assert.False(options.ExportFilterIsBimDocumentsOnly);

        options.ExportFilter = ExportFilter.BimDocumentsOnly;
        Assert.True(options.ExportFilterIncludesMainDocument && options.ExportFilterIncludesLinkedDocuments);
        Assert.False(options.ExportFilterIncludesElements);
        Assert.True(options.ExportFilterIsBimDocumentsOnly);

        // With an extra flag bit set, the individual checks still hold, but the filter is no
        // longer exactly BimDocumentsOnly.
        options.ExportFilter = ExportFilter.BimDocumentsOnly | (ExportFilter)8;
        Assert.True(options.ExportFilterIncludesLinkedDocuments);
        Assert.False(options.ExportFilterIncludesElements);
        Assert.False(options.ExportFilterIsBimDocumentsOnly);
    }

    [Fact]
    public void MaxTessellationOptionsChangeTheSameInstance()
    {
        var options = new ExportOptions();
        // The preset changes and returns the same instance, so it can be chained.
        Assert.Same(options, options.ApplyMaxRevitTessellationOptions());
        Assert.False(options.OptimizeMeshes);
        Assert.Equal(15, options.ViewLevelOfDetail);
        Assert.True(options.ForceFaceTriangulationLevelOfDetail);
        Assert.Equal(1.0, options.FaceTriangulationLevelOfDetail);
    }

    [Fact]
    public void LicenceStringIsLeftOutOfTheLoggedOptionList()
    {
        var options = new AccExportOptions { ObleraLicenseString = "SECRET", View = "Main" };
        var lines = options.PropertiesToStrings().ToList();
        Assert.Contains("View: Main", lines);
        // Neither the value nor any line starting with the property's name may appear.
        Assert.DoesNotContain(lines, l => l.Contains("SECRET") || l.StartsWith(nameof(ExportOptions.ObleraLicenseString)));
    }
}
