/*
 * Holds the Revit year version string and the folders under the shared Autodesk materials
 * directory.
 */
using System.IO;

namespace Oblera.Revit.Core
{
    public static class RevitConstants
    {
        public const string RevitYearVersion = "2025";

        internal const string BaseMaterialPath = @"C:\Program Files\Common Files\Autodesk Shared\Materials";
        /// <summary>
        /// Two folders, in this order: one under subfolder "4" and a sibling Textures folder.
        /// </summary>
        internal static readonly string[] MaterialPaths = new[]
        {
            Path.Combine(BaseMaterialPath, "4", "assetlibrary_base.fbm"),
            Path.Combine(BaseMaterialPath, "Textures")
        };
    }
}
