/*
 * Provides helpers for the license's seconds-precision UTC dates and its JSON form with shared
 * converters. It also holds the checks that ObleraLicenseReader runs on a decoded license: version
 * compatibility, claim membership, a sanity check of the fields, and expiry. GetLicenseInfo
 * renders a readable header followed by the indented JSON.
 */
using System;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblera.License.Lib;

public static class ObleraLicenseExtensions
{
    /// <summary>
    /// Rebuilds the date from its parts, which drops milliseconds and any smaller ticks while
    /// keeping Kind.
    /// </summary>
    public static DateTime TrimMilliseconds(this DateTime dateTime)
        => new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, 0, dateTime.Kind);

    /// <summary>
    /// T and Z are written literally, so the caller must pass a UTC value for the text to be
    /// correct.
    /// </summary>
    public static string ToLicenseDateTimeString(this DateTime dateTime)
        => dateTime.TrimMilliseconds().ToString(Constants.ObleraLicenseDateTimeFormat);

    /// <summary>
    /// Returns false unless the text matches the format exactly. A null provider means the current
    /// culture is used.
    /// </summary>
    public static bool TryParseObleraLicenseDateTimeUtc(string dateTimeUtc, out DateTime dateTime)
        => DateTime.TryParseExact(
            dateTimeUtc, Constants.ObleraLicenseDateTimeFormat,
            null, DateTimeStyles.AdjustToUniversal, out dateTime);

    /// <summary>
    /// Enums are written as names, and parsed dates are adjusted to UTC.
    /// </summary>
    public static readonly JsonConverter[] JsonConverters = new JsonConverter[]
    {
        new StringEnumConverter(),
        new IsoDateTimeConverter() { DateTimeStyles = DateTimeStyles.AdjustToUniversal },
    };

    internal static string ToJson(this IObleraLicense obleraLicense, Formatting formatting = Formatting.None)
        => JsonConvert.SerializeObject(obleraLicense, formatting, JsonConverters);

    /// <summary>
    /// Null text gives null. Json.NET also returns null for the text "null", which ReadLicense
    /// reports as an invalid payload.
    /// </summary>
    internal static IObleraLicense? FromJson(string? json)
        => json == null
            ? null
            : JsonConvert.DeserializeObject<ObleraLicense>(json, JsonConverters);

    #region Api: Validation

    public static bool IsVersionCompatibleWith(this IObleraLicense license, SemanticVersion version)
    {
        // The assumption is that every major version of the software is compatible with all the minor versions of the license.
        // For example: a license version 1.x.x will be valid for any assembly version 1.y.z
        return license._Version.Major == version.Major;
    }

    public static bool HasClaim(this IObleraLicense license, string claim)
        => license.ClaimSet.Contains(claim);

    /// <summary>
    /// An empty list returns true. Checks stop at the first missing claim, and ClaimSet is rebuilt
    /// for each check.
    /// </summary>
    public static bool HasClaims(this IObleraLicense license, params string[] claims)
    {
        foreach (var claim in claims)
            if (!license.ClaimSet.Contains(claim))
                return false;
        return true;
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure is returned, so that order decides
    /// which code is reported. ReadLicense passes false, so a license with no claims still reads
    /// successfully.
    /// </summary>
    public static ErrorCode SanityCheck(this IObleraLicense license, bool failIfNoClaims)
    {
        var gibberish = SemanticVersion.Unknown;

        // Unknown is what the cached parse falls back to, so an unreadable version string is
        // reported here.
        if (license._AssemblyVersion is null || license._AssemblyVersion.IsEqualTo(gibberish))
            return ErrorCode.ObleraLicenseSanityCheckAssemblyVersionUnknown;

        if (license._Version is null || license._Version.IsEqualTo(gibberish))
            return ErrorCode.ObleraLicenseSanityCheckVersionUnknown;

        if (string.IsNullOrWhiteSpace(license.Name))
            return ErrorCode.ObleraLicenseSanityCheckNameIsEmpty;

        if (string.IsNullOrWhiteSpace(license.IssuerName))
            return ErrorCode.ObleraLicenseSanityCheckIssuerNameIsEmpty;

        if (license.CreatedDateUtc == default)
            return ErrorCode.ObleraLicenseSanityCheckCreatedDateUtcNotSet;

        if (license.HasExpiry)
            if (license.ExpiryDateUtc == default)
                return ErrorCode.ObleraLicenseSanityCheckExpiryDateUtcNotSet;

        // Equal creation and expiry times pass.
        if (license.HasExpiry && license.CreatedDateUtc > license.ExpiryDateUtc)
            return ErrorCode.ObleraLicenseSanityCheckCreatedDateUtcGreaterThanExpiryDateUtc;

        if (failIfNoClaims && license.ClaimSet.Count == 0)
            return ErrorCode.ObleraLicenseSanityCheckNoClaims;

        // Success
        return ErrorCode.Success;
    }

    #endregion

    /// <summary>
    /// Only an expiry strictly before the current whole second counts. For an expiry of 10:00:00, a
    /// check at 10:00:00.700 trims to 10:00:00 and is not expired, while a check at 10:00:01 is
    /// expired.
    /// </summary>
    public static bool HasExpired(this IObleraLicense license)
        => license.HasExpiry && license.ExpiryDateUtc < DateTime.UtcNow.TrimMilliseconds();

    public static string GetLicenseInfo(
        this IObleraLicense license, string? filePath = null)
    {
        // Blank parts are dropped when the parts are joined below. For example, a license that has
        // not expired, with no path, gives just "OBLERA license".
        var texts = new[]
        {
            "OBLERA license",
            license != null && license.HasExpired() ? "(EXPIRED)" : "",
            !string.IsNullOrWhiteSpace(filePath) ? $"@ {filePath}" : "",
        };

        // A null license is allowed and is shown as "(null)".
        var licenseJsonString = license == null ? "(null)" : license.ToJson(Formatting.Indented);
        var licenseText = string.Join(" ", texts.Where(s => !string.IsNullOrWhiteSpace(s)));
        return string.Join(Environment.NewLine, licenseText, licenseJsonString);
    }
}
