using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace RevitExporter
{
    /// <summary>
    /// Keeps the signed-in user's access token and its expiry between plug-in launches, in a file under the user's
    /// local application data.
    /// </summary>
    internal static class TokenCache
    {
        internal static string CacheFilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitExporter", "token.json");

        /// <summary>Saves the token; a null expiry means it does not expire.</summary>
        public static void SaveToken(string token, DateTime? expiry)
        {
            var entry = new JObject { ["token"] = token, ["expiryUtc"] = expiry?.ToUniversalTime() };
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath));
            File.WriteAllText(CacheFilePath, entry.ToString());
        }

        public static void ClearToken()
        {
            if (File.Exists(CacheFilePath))
                File.Delete(CacheFilePath);
        }

        /// <summary>The cached token, or null when there is none, it has expired, or the file cannot be read.</summary>
        public static string LoadToken()
        {
            var (token, expiry) = ReadEntry();
            if (token == null || (expiry.HasValue && expiry.Value <= DateTime.UtcNow))
                return null;
            return token;
        }

        internal static (string token, DateTime? expiry) ReadEntry()
        {
            if (!File.Exists(CacheFilePath))
                return (null, null);
            try
            {
                var entry = JObject.Parse(File.ReadAllText(CacheFilePath));
                return ((string)entry["token"], (DateTime?)entry["expiryUtc"]);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                PluginLogger.LogException(ex);
                return (null, null);
            }
        }
    }
}
