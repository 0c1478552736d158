using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Oblera.License.Lib;

/// <summary>
/// This class (henceforth the Reader) provides methods to read the OBLERA License to enable the operation of the OBLERA tools.
/// 
/// Why does it exist?
/// - A plug-in may not be able to specify a license when it is run.  For example, the Revit plug-in has limited options provided to the end user when run.
/// - Therefore, there is a license lookup sequence to find the license, and then validate it.  
/// 
/// Rules:
/// - The reader WILL derserialize and decrypt any "key" it is given by using a private/public RSA decryption key part of the code.
/// - However, the Reader WILL perform validation that a key is not expired. It will throw a ObleraLicenseException if that is the case.
/// - There can only be ONE valid license file ObleraLicenseReader can operate with. If you want more controlled behavior, then you can read the IObleraLicense contents directly.
/// 
/// </summary>
public static class ObleraLicenseReader
{
    /// <summary>
    /// Read the raw license using the raw rsa public key encoded in this assembly.
    /// </summary>
    /// <param name="rawLicense"></param>
    /// <returns></returns>
    public static ReadLicenseResult ReadLicense(
        string? rawLicense)
    {
        if (string.IsNullOrWhiteSpace(rawLicense))
            return ReadLicenseResult.Failure(ErrorCode.ObleraLicenseReaderLicenseIsEmpty);

        string payload;
        try
        {
            payload = RsaUtils.DecryptWithPublicKey(rawLicense, Constants.PublicDecryptionKey);
        }
        catch
        {
            return ReadLicenseResult.Failure(ErrorCode.ObleraLicenseReaderDecryptionFailed);
        }

        var obleraLicense = ObleraLicenseExtensions.FromJson(payload);
        if (obleraLicense == null)
            return ReadLicenseResult.Failure(ErrorCode.ObleraLicenseReaderInvalidPayload);

        var saveCheckStatus = obleraLicense.SanityCheck(false);
        return saveCheckStatus == ErrorCode.Success
            ? ReadLicenseResult.Success(obleraLicense, rawLicense)
            : ReadLicenseResult.Failure(saveCheckStatus);
    }

    /// <summary>
    /// Reads a specific file 
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public static ReadLicenseFromFileResult ReadLicenseFromFile(
        string filePath)
    {
        if (!File.Exists(filePath))
            return ReadLicenseFromFileResult.Failure(filePath, ErrorCode.ObleraLicenseFileNotFound);

        var rawLicense = File.ReadAllText(filePath);
        var readResult = ReadLicense(rawLicense);
        if (!readResult.IsSuccess)
            return ReadLicenseFromFileResult.Failure(filePath, readResult.ErrorCode);

        return ReadLicenseFromFileResult.Success(filePath, readResult);
    }

    public static FileInfo[] GetLicenseFilesInDirectory(string directoryPath)
    {
        var directory = new DirectoryInfo(directoryPath);
        if (!directory.Exists) return Array.Empty<FileInfo>();
        return directory.GetFiles("*" + Constants.LicenseFileExtension);
    }

    public static IEnumerable<string> EnumerateLicenseFilePathsWithFallback(string? candidateFilePath = null)
    {
        if (!string.IsNullOrWhiteSpace(candidateFilePath))
            yield return candidateFilePath!;

        var environmentVariableFile =
            Environment.GetEnvironmentVariable(Constants.OBLERA_LICENSE_FILE);
        if (!string.IsNullOrWhiteSpace(environmentVariableFile))
            yield return environmentVariableFile!;

        var searchDirectories = new[] { Oblera.Constants.ExeDirectoryPath /* Revit/ClashDetective plugin execution use */ };

        foreach (var searchPath in searchDirectories)
        foreach (var fileInfo in GetLicenseFilesInDirectory(searchPath))
            yield return fileInfo.FullName;

        yield return Constants.LocalAppDataObleraLicenseFile;
    }

    public static ReadLicenseFromFileResult ReadLicenseFileWithFallback(string? candidatePath = null)
    {
        foreach (var filePath in EnumerateLicenseFilePathsWithFallback(candidatePath))
        {
            var result = ReadLicenseFromFile(filePath);
            if (result.IsSuccess)
                return result;
        }

        return ReadLicenseFromFileResult.Failure(candidatePath, ErrorCode.ObleraLicenseFileNotFound);
    }

    
    public static (ErrorCode, string, IObleraLicense?) ValidateObleraLicenseWithErrorCode(
        IObleraLicense? obleraLicense, params string[] claims)
    {
        if (obleraLicense == null)
            return (ErrorCode.ObleraLicenseReaderLicenseIsEmpty, "", null);

        if (obleraLicense.HasExpired())
            return (ErrorCode.ObleraLicenseExpired, $"{obleraLicense.ExpiryDateUtc:F}", obleraLicense);

        foreach (var claim in claims)
            if (!obleraLicense.HasClaim(claim))
                return (ErrorCode.ObleraLicenseClaimNotFound, claim, obleraLicense);

        return (ErrorCode.Success, "", obleraLicense);
    }
    public static (ErrorCode, string, IObleraLicense?) ValidateLicenseWithErrorCode(
        string? obleraLicenseString, params string[] claims)
    {
        var readResult = ReadLicense(obleraLicenseString);
        if (!readResult.IsSuccess)
            return (readResult.ErrorCode, "", null);

        return ValidateObleraLicenseWithErrorCode(readResult.ObleraLicense, claims);
    }

    public static (ErrorCode, string, IObleraLicense?, string) ValidateLicenseFromFilePathWithFallbackAndErrorCode(
        string? candidatePath, params string[] claims)
    {
        var readResult = ReadLicenseFileWithFallback(candidatePath);
        if (!readResult.IsSuccess)
            return (readResult.ErrorCode, "", null, "");
        var (ec,s,l) = ValidateObleraLicenseWithErrorCode(readResult.ObleraLicense, claims);
        return (ec,s,l,readResult.RawLicense ?? "");
    }
    
    
    /// <summary>
    /// Validates an OBLERA license, throwing an exception if not present, expired, or claim is not found
    /// </summary>
    /// <param name="obleraLicense"></param>
    /// <param name="claims"></param>
    /// <exception cref="ObleraLicenseException"></exception>
    public static void ValidateObleraLicense(IObleraLicense? obleraLicense, params string[] claims)
    {
        var (errorCode, s, _) = ValidateObleraLicenseWithErrorCode(obleraLicense, claims);
        if (errorCode != ErrorCode.Success)
            throw new ObleraLicenseException(errorCode, s);
    }

    /// <summary>
    /// Validates an input OBLERA license string, throwing an exception if the license is not valid, not present, expired, or claim is not found.
    /// Will return parsed license, if it passes the validation checks.
    /// </summary>
    /// <param name="obleraLicenseString"></param>
    /// <param name="claims"></param>
    /// <returns></returns>
    /// <exception cref="ObleraLicenseException"></exception>
    public static IObleraLicense? ValidateLicense(string? obleraLicenseString, params string[] claims)
    {
        var (errorCode, s, license) = ValidateLicenseWithErrorCode(obleraLicenseString, claims);
        if (errorCode != ErrorCode.Success)
            throw new ObleraLicenseException(errorCode, s);
        return license;
    }

    /// <summary>
    /// Validates a candidate (or any found) OBLERA license file path, throwing an exception if the file is not valid, not present, expired, or claim is not found.
    /// Will return parsed license, if it passes the validation checks.
    /// </summary>
    /// <param name="candidatePath"></param>
    /// <param name="claims"></param>
    /// <returns></returns>
    /// <exception cref="ObleraLicenseException"></exception>
    public static (IObleraLicense?, ObleraLicenseReader.ReadLicenseFromFileResult)
        ValidateLicenseFromFilePathWithFallback(string? candidatePath, params string[] claims)
    {
        var readResult = ReadLicenseFileWithFallback(candidatePath);
        if (!readResult.IsSuccess)
            throw new ObleraLicenseException(readResult.ErrorCode, readResult.FilePath);

        var obleraLicense = readResult.ObleraLicense;
        ValidateObleraLicense(obleraLicense, claims);
        return (obleraLicense, readResult);
    }

    public static string GetLicenseInfo(string? candidatePath)
    {
        var readResult = ReadLicenseFileWithFallback(candidatePath);
        if (!readResult.IsSuccess)
            throw new ObleraLicenseException(readResult.ErrorCode, readResult.FilePath);
        var obleraLicense = readResult.ObleraLicense;
        return obleraLicense.GetLicenseInfo(readResult.FilePath);
    }
    
    public class ReadLicenseResult
    {
        public readonly IObleraLicense? ObleraLicense;
        public readonly ErrorCode ErrorCode;
        public readonly string? RawLicense;

        protected ReadLicenseResult(IObleraLicense? obleraLicense, ErrorCode errorCode, string? rawLicense)
        {
            ObleraLicense = obleraLicense;
            ErrorCode = errorCode;
            RawLicense = rawLicense;
        }

        public bool IsSuccess => ObleraLicense != null && ErrorCode == ErrorCode.Success;

        public static ReadLicenseResult Failure(ErrorCode errorCode)
            => new(null, errorCode, null);

        public static ReadLicenseResult Success(IObleraLicense obleraLicense, string rawLicense)
            => new(obleraLicense, ErrorCode.Success, rawLicense);
    }

    public class ReadLicenseFromFileResult : ReadLicenseResult
    {
        public readonly string FilePath;

        protected ReadLicenseFromFileResult(
            string filePath, IObleraLicense? obleraLicense, ErrorCode errorCode, string? rawLicense)
            : base(obleraLicense, errorCode, rawLicense)
        {
            FilePath = filePath;
        }

        public static ReadLicenseFromFileResult Failure(string? filePath, ErrorCode errorCode)
            => new(filePath, null, errorCode, null);

        public static ReadLicenseFromFileResult Success(string filePath, ReadLicenseResult result)
            => new(filePath, result.ObleraLicense, result.ErrorCode, result.RawLicense);
    }
}

public enum ErrorCode
{
    Success = 0,

    // Creation
    ObleraLicenseError = unchecked((int)0xA0005000),
    ObleraLicenseCreationEncryptionKeyFilePathIsEmpty,
    ObleraLicenseCreationEncryptionKeyFilePathNotFound,
    ObleraLicenseCreationNameIsEmpty,
    ObleraLicenseCreationIssuerIsEmpty,
    ObleraLicenseCreationPathIsEmpty,
    ObleraLicenseCreationWrongExtension,
    ObleraLicenseCreationWrongExpiresOnFormat,
    ObleraLicenseCreationExpiresOnNotUtcKind,
    ObleraLicenseCreationNoClaims,
    ObleraLicenseCreationQuantityIsNotValid,
    ObleraLicenseCreationDependentClaimNotFound,

    // Reader
    ObleraLicenseReaderError = unchecked((int)0xA0005250),
    ObleraLicenseReaderLicenseIsEmpty,
    ObleraLicenseReaderDecryptionFailed,
    ObleraLicenseReaderInvalidPayload,

    // Sanity Check
    ObleraLicenseSanityCheckError = unchecked((int)0xA0005500),
    ObleraLicenseSanityCheckAssemblyVersionUnknown,
    ObleraLicenseSanityCheckVersionUnknown,
    ObleraLicenseSanityCheckNameIsEmpty,
    ObleraLicenseSanityCheckIssuerNameIsEmpty,
    ObleraLicenseSanityCheckCreatedDateUtcNotSet,
    ObleraLicenseSanityCheckExpiryDateUtcNotSet,
    ObleraLicenseSanityCheckCreatedDateUtcGreaterThanExpiryDateUtc,
    ObleraLicenseSanityCheckNoClaims,

    // Validation
    ObleraLicenseValidationError = unchecked((int)0xA0005900),
    ObleraLicenseFileNotFound, // Reader and Application Code may formulate this scenario as list of exceptions.
    ObleraLicenseExpired,
    ObleraLicenseClaimNotFound,
}

// Interfaces
public interface IObleraLicense
{
    [JsonIgnore] SemanticVersion _AssemblyVersion { get; }
    [JsonIgnore] SemanticVersion _Version { get; }

    string Name { get; }
    string IssuerName { get; }
    DateTime CreatedDateUtc { get; }
    bool HasExpiry { get; }
    DateTime ExpiryDateUtc { get; }

    [JsonIgnore] IReadOnlyCollection<string> ClaimSet { get; }
    [JsonIgnore] IReadOnlyDictionary<string, int> QuantityMap { get; }

    int GetQuantity(string quantityKey);
    int GetObleraEnterpriseProjectQuantity();
}
