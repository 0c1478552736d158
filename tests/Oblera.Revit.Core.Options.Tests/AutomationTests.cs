/*
 * Checks the AutomationConstants helpers: mapping job names to job types, reading the config path
 * from an environment variable, and the default config path. Also checks how AccExportOptions
 * prints its download settings, including null and empty values.
 */
using Oblera.Revit.Core;
using Xunit;
using static Oblera.Revit.Core.AutomationConstants;

namespace Oblera.Revit.Core.Options.Tests;

public class AutomationTests
{
    [Theory]
    [InlineData(ObleraDryRunJobName, true, ObleraJobType.ObleraDryRun)]
    [InlineData(ObleraExportJobName, true, ObleraJobType.ObleraExport)]
    [InlineData(FbxExportJobName, true, ObleraJobType.FbxExport)]
    [InlineData("oblera_export", false, ObleraJobType.ObleraDryRun)]
    public void JobNamesMapToTheirType(string name, bool known, ObleraJobType expected)
    {
        // The lookup is exact: lower-case "oblera_export" is not found, and the out value is then
        // expected to be ObleraDryRun.
        Assert.Equal(known, TryGetJobType(name, out var type));
        Assert.Equal(expected, type);
    }

    [Fact]
    public void EnvValuesLoseSurroundingQuotes()
    {
        // The old value is saved and restored so the process environment is unchanged for other
        // tests.
        var old = Environment.GetEnvironmentVariable(ConfigEnvVar);
        try
        {
            // Surrounding double quotes are stripped; the space inside the path is kept.
            Environment.SetEnvironmentVariable(ConfigEnvVar, "\"C:/a b/config.json\"");
            Assert.Equal("C:/a b/config.json", ConfigEnvValue);
            // An unset variable reads back as null.
            Environment.SetEnvironmentVariable(ConfigEnvVar, null);
            Assert.Null(ConfigEnvValue);
        }
        finally { Environment.SetEnvironmentVariable(ConfigEnvVar, old); }

        Assert.Equal(Path.Combine(Oblera.Constants.LocalAppDataObleraDir, Revit_Exporter, "oblera-revit-config.json"), DefaultConfigPath);
    }

    [Fact]
    public void DownloadInfoPrintsNullsAndEmptyLists()
    {
        // A fresh options object prints a null zip and an empty file list.
        var options = new AccExportOptions();
        var info = options.GetDownloadInfo();
        Assert.Contains("DownloadZip: null", info);
        Assert.Contains("DownloadFiles: [empty]", info);

        options.DownloadIsZip = true;
        options.DownloadZip = new AccDownloadZip { DownloadUrl = "https://host/a.zip", MainPathInZip = "m/main.rvt" };
        // A null list entry prints each of its fields as null, indented by four spaces, next to a
        // filled entry.
        options.DownloadFiles = new List<AccDownloadFile> { null!, new() { LocalName = "main.rvt", IsMainFile = true } };
        info = options.GetDownloadInfo();
        Assert.Contains("DownloadIsZip: True", info);
        Assert.Contains("DownloadZip.MainPathInZip: m/main.rvt", info);
        Assert.Contains("    DownloadUrl: null", info);
        Assert.Contains("    IsMainFile: null", info);
        Assert.Contains("    LocalName: main.rvt", info);
        Assert.Contains("    IsMainFile: True", info);

        // A null list prints as null, not as [empty].
        options.DownloadFiles = null!;
        Assert.Contains("DownloadFiles: null", options.GetDownloadInfo());
    }
}
