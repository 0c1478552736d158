/*
 * Names the environment variables that pass job, config and output settings to an automation run,
 * and maps job-name strings to a job enum. Each value property reads the environment afresh on
 * every access and trims surrounding double quotes, so quoted values work the same as unquoted
 * ones.
 */
namespace Oblera.Revit.Core;


public static class AutomationConstants
{
    public const string JobEnvVar = "OBLERA_AUTOMATION_REVIT_JOB";
    public const string ConfigEnvVar = "OBLERA_AUTOMATION_REVIT_CONFIG";
    public const string OutputEnvVar = "OBLERA_AUTOMATION_REVIT_OUTPUT";

    public const string ObleraDryRunJobName = "OBLERA_DRY_RUN";
    public const string ObleraExportJobName = "OBLERA_EXPORT";
    public const string FbxExportJobName = "FBX_EXPORT";

    public const int FbxLevelOfDetail = 4;

    public const string Revit_Exporter = "Revit Exporter";



    /// <summary>
    /// Trim removes quote characters only at the ends, so "C:\a b" becomes C:\a b; an unset
    /// variable yields null.
    /// </summary>
    public static string? JobEnvValue
        => Environment.GetEnvironmentVariable(JobEnvVar)?.Trim('"');

    public static string? ConfigEnvValue
        => Environment.GetEnvironmentVariable(ConfigEnvVar)?.Trim('"');

    public static string? OutputEnvValue
        => Environment.GetEnvironmentVariable(OutputEnvVar)?.Trim('"');



    public enum ObleraJobType
    {
        ObleraDryRun,
        ObleraExport,
        FbxExport,
    }

    /// <summary>
    /// Maps an exact, case-sensitive job name to its type; on false the out value is ObleraDryRun and
    /// must be ignored.
    /// </summary>
    public static bool TryGetJobType(string jobName, out ObleraJobType obleraJobType)
    {
        // The out parameter must be assigned on every path, including the default case that
        // returns false.
        obleraJobType = ObleraJobType.ObleraDryRun;

        switch (jobName)
        {
            case ObleraDryRunJobName:
                obleraJobType = ObleraJobType.ObleraDryRun;
                return true;

            case ObleraExportJobName:
                obleraJobType = ObleraJobType.ObleraExport;
                return true;

            case FbxExportJobName:
                obleraJobType = ObleraJobType.FbxExport;
                return true;

            default:
                return false;
        }
    }


    /// <summary>
    /// Computed once when the type initializes, under the Revit Exporter folder of
    /// Constants.LocalAppDataObleraDir.
    /// </summary>
    public static readonly string DefaultConfigPath =
        Path.Combine(Constants.LocalAppDataObleraDir, Revit_Exporter, "oblera-revit-config.json");
}
