// Prints the OBLERA licence found for a path (then the fallback locations), or the refusal.
// Usage: LicenseInfo [path/to/file.license]
using Oblera.License.Lib;

var path = args.Length > 0 ? args[0] : null;
try
{
    Console.WriteLine(ObleraLicenseReader.GetLicenseInfo(path));
    return 0;
}
catch (ObleraLicenseException e)
{
    Console.WriteLine($"Refused: {e.ErrorCode} (0x{e.HResult:X8})");
    Console.WriteLine(e.ToString());
    // The lookup reports only "not found"; say why a file that exists was passed over.
    if (path != null && File.Exists(path))
    {
        var read = ObleraLicenseReader.ReadLicenseFromFile(path);
        Console.WriteLine($"{path}: {read.ErrorCode} - {new ObleraLicenseException(read.ErrorCode)}");
    }
    return 1;
}
