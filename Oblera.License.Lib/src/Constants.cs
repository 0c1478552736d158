/*
 * Holds the fixed values the license code shares: the file extension, the date format, the
 * environment variable name, the license format version, the embedded public key text and the
 * per-user fallback path.
 */
using System.IO;
using System.Text;

namespace Oblera.License.Lib;

public static class Constants
{
    public const string LicenseFileExtension = ".license";
    public const string ObleraLicenseDateTimeFormat = "yyyy-MM-ddTHH:mm:ssZ";
    public const string OBLERA_LICENSE_FILE = nameof(OBLERA_LICENSE_FILE);

    /// <summary>
    /// Only the Major part of a license's version is compared, by IsVersionCompatibleWith.
    /// </summary>
    public static SemanticVersion LicenseVersion = SemanticVersion.Parse("1.0.0");

    /// <summary>
    /// The resource bytes are read as UTF-8 text, which RsaUtils then parses as PEM.
    /// </summary>
    internal static readonly string PublicDecryptionKey = Encoding.UTF8.GetString(Resources.oblera_public);

    public static readonly string LocalAppDataObleraLicenseFile = Path.Combine(Oblera.Constants.LocalAppDataObleraDir, "oblera.license");

    /// <summary>
    /// This can be a const because every interpolated part is itself a const.
    /// </summary>
    public const string HelpText = $"the OBLERA license file lookup first attempts to resolve the file path in the environment variable {OBLERA_LICENSE_FILE}, and then attempts to read any {LicenseFileExtension} file adjacent to the running process, and finally, it attempts to look for the file \"%LOCALAPPDATA%/OBLERA/oblera.license\"";

    public static class QuantityKeys
    {
        /// <summary>
        /// These are keys into a license's Quantities map; GetQuantity returns 0 when a key is
        /// absent.
        /// </summary>
        public const string ObleraEnterpriseProjects = "Qty_ObleraEnterprise_Projects";
        public const string ObleraServerProjects = "Qty_ObleraServer_Projects";
    }
}
