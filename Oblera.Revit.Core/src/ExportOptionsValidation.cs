/*
 * Rejects out-of-range export options by throwing an HResultException whose code names the failing
 * option. The DPI is checked first, so options wrong in both ways report only the DPI error.
 */
using System.Linq;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// The export options' own rules, checked before anything is exported.
    /// </summary>
    internal static class ExportOptionsValidation
    {
        internal static void Validate(ExportOptions options)
        {
            if (!ExportOptions.ValidImageDpiValues.Contains(options.ImageDpi))
                throw new HResultException((int)ErrorCode.RvtDpiValueError,
                    $"Invalid image DPI {options.ImageDpi}: expected one of {string.Join(", ", ExportOptions.ValidImageDpiValues)}.");

            // Both ends are inclusive, so UseCurrentViewLevelDetail and 15 both pass.
            if (options.ViewLevelOfDetail < ExportOptions.UseCurrentViewLevelDetail || options.ViewLevelOfDetail > 15)
                throw new HResultException((int)ErrorCode.RvtViewLevelOfDetailError,
                    $"Invalid view level of detail {options.ViewLevelOfDetail}: expected -1 to 15.");
        }
    }
}
