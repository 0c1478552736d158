/*
 * Exercises the licence refusal rules directly on ObleraLicense objects built by a local helper.
 * The tests cover validation of null, expired and under-claimed licences, field-by-field sanity
 * checks, major-version compatibility and a JSON round trip. Each test builds its own licence, so
 * no state passes between tests.
 */
using Oblera.License.Lib;
using Xunit;

namespace Oblera.License.Lib.Tests;

/// <summary>
/// The refusal rules, on licence objects built here (never through the reader, which cannot pass).
/// </summary>
public class LicenseRuleTests
{
    /// <summary>
    /// Fixed name and issuer, the given claims and an empty dictionary; called with no arguments it
    /// gives a licence with no expiry and no claims.
    /// </summary>
    private static ObleraLicense Make(bool hasExpiry = false, DateTime? expiry = null, params string[] claims)
        => new("Someone", "Issuer", hasExpiry, expiry, claims.ToList(), new Dictionary<string, int>());

    [Fact]
    public void ValidationRefusesMissingExpiredAndUnclaimedLicences()
    {
        // A null licence yields the empty-licence code; only the first tuple item is checked here.
        Assert.Equal(ErrorCode.ObleraLicenseReaderLicenseIsEmpty, ObleraLicenseReader.ValidateObleraLicenseWithErrorCode(null).Item1);

        // The expiry flag is set with a date one day in the past, so expiry is reported even
        // though the required claim is present.
        var expired = Make(true, DateTime.UtcNow.AddDays(-1), Claim.ObleraTool);
        Assert.True(expired.HasExpired());
        var (code, text, _) = ObleraLicenseReader.ValidateObleraLicenseWithErrorCode(expired, Claim.ObleraTool);
        Assert.Equal(ErrorCode.ObleraLicenseExpired, code);
        // On expiry the text item is the expiry date in the current culture's full date/time
        // pattern ("F").
        Assert.Equal($"{expired.ExpiryDateUtc:F}", text);
        Assert.StartsWith("OBLERA license (EXPIRED)", expired.GetLicenseInfo());

        // Valid for one more day but holding only ObleraTool, so asking for ObleraTool and
        // ObleraRevitDll fails on the second claim, and the text names that claim.
        var unclaimed = Make(true, DateTime.UtcNow.AddDays(1), Claim.ObleraTool);
        (code, text, _) = ObleraLicenseReader.ValidateObleraLicenseWithErrorCode(unclaimed, Claim.ObleraTool, Claim.ObleraRevitDll);
        Assert.Equal(ErrorCode.ObleraLicenseClaimNotFound, code);
        Assert.Equal(Claim.ObleraRevitDll, text);

        // The throwing variant carries the same code in the exception's ErrorCode.
        var e = Assert.Throws<ObleraLicenseException>(() => ObleraLicenseReader.ValidateObleraLicense(unclaimed, Claim.ObleraServer));
        Assert.Equal(ErrorCode.ObleraLicenseClaimNotFound, e.ErrorCode);
    }

    /// <summary>
    /// Each row names one field to break and the sanity-check code expected when only that field is
    /// wrong.
    /// </summary>
    public static TheoryData<string, ErrorCode> SanityFailures => new()
    {
        { "assembly", ErrorCode.ObleraLicenseSanityCheckAssemblyVersionUnknown },
        { "version", ErrorCode.ObleraLicenseSanityCheckVersionUnknown },
        { "name", ErrorCode.ObleraLicenseSanityCheckNameIsEmpty },
        { "issuer", ErrorCode.ObleraLicenseSanityCheckIssuerNameIsEmpty },
        { "created", ErrorCode.ObleraLicenseSanityCheckCreatedDateUtcNotSet },
        { "expiry", ErrorCode.ObleraLicenseSanityCheckExpiryDateUtcNotSet },
        { "order", ErrorCode.ObleraLicenseSanityCheckCreatedDateUtcGreaterThanExpiryDateUtc },
        { "claims", ErrorCode.ObleraLicenseSanityCheckNoClaims },
    };

    [Theory]
    [MemberData(nameof(SanityFailures))]
    public void SanityCheckNamesEachBrokenField(string broken, ErrorCode expected)
    {
        // The licence starts out sane (30 days to expiry, one claim), so the single field broken
        // below should decide the result.
        var license = Make(true, DateTime.UtcNow.AddDays(30), Claim.ObleraTool);
        switch (broken)
        {
            case "assembly": license.AssemblyVersion = "gibberish"; break;
            case "version": license.Version = "0.0.0"; break;
            // A whitespace-only name counts as empty, like the empty issuer below.
            case "name": license.Name = " "; break;
            case "issuer": license.IssuerName = ""; break;
            case "created": license.CreatedDateUtc = default; break;
            case "expiry": license.ExpiryDateUtc = default; break;
            // An expiry one second before creation trips the ordering rule rather than the
            // unset-date rule.
            case "order": license.ExpiryDateUtc = license.CreatedDateUtc.AddSeconds(-1); break;
            case "claims": license.Claims.Clear(); break;
        }
        // failIfNoClaims: true is what makes the cleared claim list a failure.
        Assert.Equal(expected, license.SanityCheck(failIfNoClaims: true));
    }

    [Fact]
    public void LicenceVersionsCompareByMajor()
    {
        var license = Make();
        // Make gives no version, so "1.0.0" is the default.
        Assert.Equal("1.0.0", license.Version);
        // Compatibility goes by major version: 1.7.2 shares major 1 with 1.0.0, and 2.0.0 does
        // not.
        Assert.True(license.IsVersionCompatibleWith(SemanticVersion.Parse("1.7.2")!));
        Assert.False(license.IsVersionCompatibleWith(SemanticVersion.Parse("2.0.0")!));
        // A licence written back and read in keeps its fields (the reader's payload step).
        var copy = ObleraLicenseExtensions.FromJson(license.ToJson())!;
        // Comparing the serialized forms checks every serialized field without needing an equality
        // method.
        Assert.Equal(license.ToJson(), copy.ToJson());
    }
}
