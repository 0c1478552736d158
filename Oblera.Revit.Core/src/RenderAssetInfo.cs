/*
 * Describes a binary-stream asset whose base name is the source file name in lower case, while the
 * full source path is kept separately.
 */
using Oblera.Format;

using System.IO;

namespace Oblera.Revit.Core
{
    internal sealed class RenderAssetInfo : AssetInfo
    {
        internal readonly string SourceFilePath;

        internal RenderAssetInfo(string sourceFilePath)
            : base(Path.GetFileName(sourceFilePath).ToLowerInvariant(), AssetType.BinaryStream)
        {
            SourceFilePath = sourceFilePath;
        }
    }
}
