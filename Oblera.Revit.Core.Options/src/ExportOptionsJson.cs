using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblera.Util;
using Oblera.Util.Logging;


namespace Oblera.Revit.Core;

public static class ExportOptionsJson
{
    /// <summary>
    /// Attempts to read an export options json config file, otherwise returns a default.
    /// Defaults do not respect the environment variable OBLERA_OPTIONS or
    /// the local options folder, as such it requires an explicit filepath
    /// handle to config file.
    /// </summary>
    public static ExportOptions ReadOrDefault(string jsonFilepath, ILogger? logger = null)
    {
        try
        {
            if (File.Exists(jsonFilepath))
            {
                logger?.LogInformation($"Reading exporter options from: [{jsonFilepath}]");
                var text = File.ReadAllText(jsonFilepath);
                var json = JObject.Parse(text);
                // A file holding only "null" makes ToObject return null despite the suppression.
                return json.ToObject<ExportOptions>()!;
            }

            logger?.LogInformation($"Exporter options at [{jsonFilepath}] not found - reverting to default exporter options.");
            return new ExportOptions();
        }
        catch (Exception ex)
        {
            logger?.LogError(ex);
            throw;
        }
    }

    /// <summary>
    /// Creates the parent directory first so File.CreateText does not fail on a new path.
    /// </summary>
    public static void WriteToFile(this ExportOptions options, string filePath)
    {
        IO.CreateFileDirectory(filePath);
        var ser = new JsonSerializer()
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };
        using var sw = File.CreateText(filePath);
        ser.Serialize(sw, options);
    }
}
