/*
 * Tests the licence reader's failure paths: empty or unrecognized text, missing or unrecognized
 * files, the order of the places searched for a licence file, the error codes that thrown
 * exceptions carry, and the text those exceptions give. Tests that set the licence variable or
 * write a file beside the process put back or delete what they changed.
 */
using Oblera.License.Lib;
using Xunit;

namespace Oblera.License.Lib.Tests;

/// <summary>
/// The reader's refusals. No key ships, so no licence text can pass; every read ends in a refusal.
/// </summary>
public class LicenseReaderTests
{
    private static string TempFile(string text)
    {
        // A fresh name on each call, with the licence extension, so tests never share a file.
        var path = Path.Combine(Path.GetTempPath(), "oblera-tests-" + Guid.NewGuid().ToString("N") + Constants.LicenseFileExtension);
        File.WriteAllText(path, text);
        return path;
    }

    [Theory]
    [InlineData(null, ErrorCode.ObleraLicenseReaderLicenseIsEmpty)]
    [InlineData("MY-LICENSE-KEY-1234", ErrorCode.ObleraLicenseReaderDecryptionFailed)]
    public void ReadLicenseRefusesEmptyAndUnrecognizedText(string raw, ErrorCode expected)
    {
        var result = ObleraLicenseReader.ReadLicense(raw);
        Assert.False(result.IsSuccess);
        Assert.Equal(expected, result.ErrorCode);
        Assert.Null(result.ObleraLicense);
    }

    [Fact]
    public void ReadLicenseFromFileReportsMissingAndUnreadableFiles()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".license");
        var result = ObleraLicenseReader.ReadLicenseFromFile(missing);
        Assert.Equal(ErrorCode.ObleraLicenseFileNotFound, result.ErrorCode);
        // A missing file gives FileNotFound and echoes the path that was looked at.
        Assert.Equal(missing, result.FilePath);

        // A file holding plain JSON is read but not recognized, so the failure is a decryption
        // failure and not a missing file.
        var file = TempFile("{ \"Name\": \"me\", \"Claims\": [\"ObleraTool\"] }");
        try
        {
            result = ObleraLicenseReader.ReadLicenseFromFile(file);
            Assert.False(result.IsSuccess);
            Assert.Equal(ErrorCode.ObleraLicenseReaderDecryptionFailed, result.ErrorCode);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void FallbackOrderIsCandidateThenVariableThenBesideProcessThenLocalAppData()
    {
        // A file with the licence extension beside the process, so the search has something to
        // list there.
        var beside = Path.Combine(Oblera.Constants.ExeDirectoryPath, "fallback-order-test" + Constants.LicenseFileExtension);
        // The variable is process-wide, so its old value is saved here and put back in finally.
        var old = Environment.GetEnvironmentVariable(Constants.OBLERA_LICENSE_FILE);
        File.WriteAllText(beside, "x");
        try
        {
            Environment.SetEnvironmentVariable(Constants.OBLERA_LICENSE_FILE, "/from/variable.license");
            // Order: the candidate, then the variable's path, then files found beside the process
            // as full paths, and the LocalAppData file last.
            var paths = ObleraLicenseReader.EnumerateLicenseFilePathsWithFallback("/candidate.license").ToList();
            Assert.Equal("/candidate.license", paths[0]);
            Assert.Equal("/from/variable.license", paths[1]);
            // Skip(2) and SkipLast(1) leave only the entries between the variable's path and the
            // LocalAppData file.
            Assert.Contains(Path.GetFullPath(beside), paths.Skip(2).SkipLast(1));
            Assert.Equal(Constants.LocalAppDataObleraLicenseFile, paths[^1]);
            Assert.Equal(Path.Combine(Oblera.Constants.LocalAppDataObleraDir, "oblera.license"), paths[^1]);

            Environment.SetEnvironmentVariable(Constants.OBLERA_LICENSE_FILE, null);
            // With no variable set, its path drops out, and the files beside the process are still
            // listed.
            paths = ObleraLicenseReader.EnumerateLicenseFilePathsWithFallback(null).ToList();
            Assert.DoesNotContain("/from/variable.license", paths);
            Assert.Contains(Path.GetFullPath(beside), paths);
        }
        finally
        {
            Environment.SetEnvironmentVariable(Constants.OBLERA_LICENSE_FILE, old);
            File.Delete(beside);
        }
    }

    [Fact]
    public void ThrowingEntryPointsCarryTheErrorCode()
    {
        var e = Assert.Throws<ObleraLicenseException>(() => ObleraLicenseReader.ValidateLicense("ABCD-EFGH", Claim.ObleraTool));
        Assert.Equal(ErrorCode.ObleraLicenseReaderDecryptionFailed, e.ErrorCode);
        // HResult carries the error code's number, so a caller that reads only HResult still gets
        // the code.
        Assert.Equal((int)ErrorCode.ObleraLicenseReaderDecryptionFailed, e.HResult);

        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".license");
        // Nothing is found at the candidate or at any fallback, and the exception names the
        // candidate path.
        e = Assert.Throws<ObleraLicenseException>(() => ObleraLicenseReader.ValidateLicenseFromFilePathWithFallback(missing));
        Assert.Equal(ErrorCode.ObleraLicenseFileNotFound, e.ErrorCode);
        Assert.Equal(missing, e.ObleraMessage);

        // An existing but unrecognized file is passed over, and the lookup ends in "not found".
        var file = TempFile("ABCD-EFGH");
        try
        {
            e = Assert.Throws<ObleraLicenseException>(() => ObleraLicenseReader.GetLicenseInfo(file));
            Assert.Equal(ErrorCode.ObleraLicenseFileNotFound, e.ErrorCode);
            Assert.Equal(file, e.ObleraMessage);
        }
        finally { File.Delete(file); }

        // The tuple form reports instead of throwing: the code, a null licence and an empty raw
        // text.
        var (code, _, license, raw) = ObleraLicenseReader.ValidateLicenseFromFilePathWithFallbackAndErrorCode(missing);
        Assert.Equal(ErrorCode.ObleraLicenseFileNotFound, code);
        Assert.Null(license);
        Assert.Equal("", raw);
    }

    [Fact]
    public void ExceptionTextsNameTheProblem()
    {
        var notFound = new ObleraLicenseException(ErrorCode.ObleraLicenseFileNotFound, "/x/a.license").ToString();
        // The not-found text puts the path in parentheses and names the variable that can point to
        // a licence file.
        Assert.StartsWith("OBLERA license file not found (/x/a.license)", notFound);
        Assert.Contains(Constants.OBLERA_LICENSE_FILE, notFound);
        // Without a path, the first line ends right after the message.
        Assert.StartsWith("OBLERA license file not found" + Environment.NewLine, new ObleraLicenseException(ErrorCode.ObleraLicenseFileNotFound).ToString());
        Assert.Equal("OBLERA license not recognized", new ObleraLicenseException(ErrorCode.ObleraLicenseReaderDecryptionFailed).ToString());
        // An expiry appends UTC to the given time text, and a claim error names the missing claim.
        Assert.Equal("OBLERA license has expired (then UTC)", new ObleraLicenseException(ErrorCode.ObleraLicenseExpired, "then").ToString());
        Assert.Equal("OBLERA license claim not found (ObleraTool)", new ObleraLicenseException(ErrorCode.ObleraLicenseClaimNotFound, "ObleraTool").ToString());
        // Codes without text of their own show the enum name and then the message.
        Assert.Equal("OBLERA license error (ObleraLicenseReaderLicenseIsEmpty) m", new ObleraLicenseException(ErrorCode.ObleraLicenseReaderLicenseIsEmpty, "m").ToString());
    }
}
