/*
 * Resolves texture file paths to TextureAssetInfo objects and caches them by resolved path. When a
 * file under the RevitConstants.MaterialPaths directories has the requested file's name, that
 * file's path replaces the requested path. TryGetTextureAssetInfo fills the cache.
 * CopyTextureAssetsToDirectory later copies each non-null cached texture, so only textures looked
 * up before that call are copied.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Oblera.Format;
using Oblera.Util;
using System.Linq;
using Oblera.Util.Logging.Serilog;

namespace Oblera.Revit.Core
{
    internal sealed class TextureAssetInfoResolver
    {
        private readonly Dictionary<string, string> _builtInTextureNameToFilePath = GetBuiltInTextureNameToFilePathMap();
        /// <summary>
        /// Missing material directories are logged and skipped, so the map may be empty.
        /// </summary>
        private static Dictionary<string, string> GetBuiltInTextureNameToFilePathMap()
        {
            var files = new List<string>();
            
            foreach (var dir in RevitConstants.MaterialPaths)
            {
                if (!Directory.Exists(dir))
                {
                    Log.Error($"Material path not found: {dir}");
                    continue;
                }

                // Paths are lowercased to match the lowercased names that TryGetTextureAssetInfo
                // looks up.
                var fs = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories)
                    .Select(f => f.ToLowerInvariant())
                    .OrderByDescending(f => f);

                files.AddRange(fs);
            }
            return files.ToDictionaryIgnoreDuplicates(Path.GetFileName, f => f);
        }

        private readonly Dictionary<string, TextureAssetInfo> _textureAssetInfos
            = new Dictionary<string, TextureAssetInfo>();

        internal bool TryGetTextureAssetInfo(string textureFilePath, out TextureAssetInfo textureAssetInfo)
        {
            textureAssetInfo = null;
            if (string.IsNullOrEmpty(textureFilePath))
            {
                return false;
            }

            // For example, "C:\Tex\Brick.PNG" gives the name "brick.png". If the map holds that
            // name, its built-in path is used instead.
            var currentPathString = textureFilePath.ToLowerInvariant();
            var name = Path.GetFileName(currentPathString);
            var filePath = _builtInTextureNameToFilePath.TryGetValue(name, out var replacementFilePath)
                ? replacementFilePath
                : currentPathString;

            // A path whose file does not exist yields null, and the method returns false.
            textureAssetInfo = _textureAssetInfos.GetOrCompute(filePath, f =>
            {
                if (!File.Exists(f))
                {
                    return null;
                }

                return new TextureAssetInfo(f);
            });
            return textureAssetInfo != null;
        }

        internal IEnumerable<(string bufferName, string filePath)> CopyTextureAssetsToDirectory(string destinationDir)
        {
            // When this returns false, nothing is copied and an empty sequence is returned.
            if (!IO.CreateDirectoryIfNotExists(destinationDir))
            {
                return Array.Empty<(string bufferName, string filePath)>();
            }

            var results = new List<(string bufferName, string filePath)>();
            foreach (var textureAssetInfo in _textureAssetInfos.Values.Where(t => t != null))
            {
                var sourcePath = textureAssetInfo.SourceFilePath;
                // Destinations use only Name, so textures sharing a Name overwrite one another.
                var destPath = Path.Combine(destinationDir, textureAssetInfo.Name);
                try
                {
                    File.Copy(sourcePath, destPath, overwrite: true);
                    results.Add((textureAssetInfo.BufferName, destPath));
                }
                catch (Exception e)
                {
                    Log.Error($"Exception when copying from {sourcePath} to {destPath}");
                    Log.Error(e);
                }
            }

            return results;
        }
    }
}
