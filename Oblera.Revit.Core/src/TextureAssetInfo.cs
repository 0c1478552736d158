/*
 * Describes a texture saved on disk as a texture asset, naming it by a lowercased unique name
 * derived from its file path while keeping the original path.
 */
using Oblera.Util;

namespace Oblera.Revit.Core
{
    internal sealed class TextureAssetInfo : Format.AssetInfo
    {
        /// <summary>
        /// File path on disk where this texture was saved.
        /// </summary>
        internal readonly string SourceFilePath;
        
        private static string ComputeUniqueName(string filePath)
        {
            // Lowercasing makes paths that differ only in letter case yield the same asset name.
            return Oblera.Util.IO.FilePathToUniqueFileName(filePath).ToLowerInvariant();
        }

        internal TextureAssetInfo(string sourceFilePath) : base(ComputeUniqueName(sourceFilePath), Format.AssetType.Texture)
        {
            SourceFilePath = sourceFilePath;
        }
    }
}
