/*
 * Lists the claim names a license can grant. Each constant's value is its own identifier through
 * nameof. HasClaim matches these strings exactly and case-sensitively, so renaming a constant
 * changes the text a license must contain. AllClaims gathers all nine in declaration order.
 */
using System.Collections.Generic;

namespace Oblera.License.Lib;

public static class Claim
{
    public const string ObleraTool = nameof(ObleraTool);
    public const string ObleraClashCli = nameof(ObleraClashCli);
    public const string ObleraRevitBatch = nameof(ObleraRevitBatch);
    public const string ObleraIfcConverter = nameof(ObleraIfcConverter);
    public const string ObleraRevitDll = nameof(ObleraRevitDll);
    public const string ObleraDiff = nameof(ObleraDiff);
    public const string ObleraEnterprise = nameof(ObleraEnterprise);
    public const string ObleraFlex = nameof(ObleraFlex);
    public const string ObleraServer = nameof(ObleraServer);

    public static IReadOnlyList<string> AllClaims = new[]
    {
        ObleraTool,
        ObleraClashCli,
        ObleraRevitBatch,
        ObleraIfcConverter,
        ObleraRevitDll,
        ObleraDiff,
        ObleraEnterprise,
        ObleraFlex,
        ObleraServer,
    };
}
