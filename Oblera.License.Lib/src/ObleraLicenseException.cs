/*
 * Carries a license ErrorCode and an optional detail string. ToString turns them into a
 * user-facing message for each code.
 */
using System;

namespace Oblera.License.Lib;

public class ObleraLicenseException : Exception
{
    public readonly ErrorCode ErrorCode;
    public readonly string? ObleraMessage;

    public ObleraLicenseException(ErrorCode errorCode, string? obleraMessage = null, Exception? innerException = null)
    {
        ErrorCode = errorCode;
        ObleraMessage = obleraMessage;
        // The enum's int value becomes the HResult. For example, ObleraLicenseExpired is
        // ObleraLicenseValidationError plus 2, which gives 0xA0005902.
        HResult = (int)ErrorCode;
    }

    public override string ToString()
    {
        switch (ErrorCode)
        {
            case ErrorCode.ObleraLicenseFileNotFound:
                // The detail is added in parentheses only when it is not blank.
                return $"OBLERA license file not found{(!string.IsNullOrWhiteSpace(ObleraMessage) ? $" ({ObleraMessage})" : "")}" +
                       $"{Environment.NewLine}" +
                       $"You may specify the OBLERA license file by placing the {Constants.LicenseFileExtension} file in the same folder as the running process or " +
                       $"by specifying the {Constants.LicenseFileExtension} file path in the {Constants.OBLERA_LICENSE_FILE} environment variable.";
            case ErrorCode.ObleraLicenseReaderDecryptionFailed:
                return "OBLERA license not recognized";
            case ErrorCode.ObleraLicenseExpired:
                // For this code, the detail is the expiry date that
                // ValidateObleraLicenseWithErrorCode formats with "F".
                return $"OBLERA license has expired ({ObleraMessage} UTC)";
            case ErrorCode.ObleraLicenseClaimNotFound:
                return $"OBLERA license claim not found ({ObleraMessage})";
        }

        // Any other code falls back to its enum name, which the G format produces.
        return $"OBLERA license error ({ErrorCode:G}) {ObleraMessage}";
    }
}
