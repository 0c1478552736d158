/*
 * Holds one license's fields. The properties are public and settable so Json.NET can fill them,
 * and FromJson always deserializes into this class. The issuing constructor records the current
 * assembly version, LicenseVersion and a creation time in whole seconds. The parsed versions, the
 * claim set and the quantity lookups are derived from the stored strings, list and dictionary.
 */
using System;
using System.Collections.Generic;

namespace Oblera.License.Lib;

internal sealed class ObleraLicense : IObleraLicense
{
    // We encrypt this class being sent over the wire.
    // Therefore, properties need to be public and settable.
    public string AssemblyVersion { get; set; } = "";
    public string Version { get; set; } = "";
    public string Name { get; set; } = "";
    public string IssuerName { get; set; } = "";
    public DateTime CreatedDateUtc { get; set; }
    public bool HasExpiry { get; set; }
    public DateTime ExpiryDateUtc { get; set; }
    public List<string> Claims { get; set; } = new();
    public Dictionary<string, int> Quantities { get; set; } = new();

    // An instance of the class is only created by the Deserializer.
    internal ObleraLicense()
    { }

    internal ObleraLicense(
        string name,
        string issuerName,
        bool hasExpiry,
        DateTime? expiryDateUtc,
        List<string> claims,
        Dictionary<string, int> quantities)
    {
        AssemblyVersion = Oblera.Constants.AssemblyVersion.ToSemanticVersion().ToString();
        Version = Constants.LicenseVersion.ToString();
        Name = name;
        IssuerName = issuerName;
        // Kept to whole seconds, the same precision HasExpired uses for the current time.
        CreatedDateUtc = DateTime.UtcNow.TrimMilliseconds();
        HasExpiry = hasExpiry;
        // A null expiry becomes MinValue, which is default(DateTime). SanityCheck rejects it only
        // when HasExpiry is true.
        ExpiryDateUtc = expiryDateUtc ?? DateTime.MinValue;
        Claims = claims;
        Quantities = quantities;
    }

    private SemanticVersion? _assemblyVersion;
    /// <summary>
    /// The string is parsed once and the result is cached, so a later change to AssemblyVersion is
    /// not picked up. A failed parse falls back to Unknown, which SanityCheck rejects.
    /// </summary>
    public SemanticVersion _AssemblyVersion => _assemblyVersion
        ??= SemanticVersion.Parse(AssemblyVersion) ?? SemanticVersion.Unknown;

    private SemanticVersion? _serializableVersion;
    public SemanticVersion _Version => _serializableVersion
        ??= SemanticVersion.Parse(Version) ?? SemanticVersion.Unknown;

    /// <summary>
    /// A new set is built on every access, and duplicate claims collapse into one.
    /// </summary>
    public IReadOnlyCollection<string> ClaimSet => new HashSet<string>(Claims);

    public IReadOnlyDictionary<string, int> QuantityMap => Quantities;

    public int GetQuantity(string quantityKey)
    {
        // A missing key reads as 0, the same as a quantity stored as 0.
        return Quantities.TryGetValue(quantityKey, out var quantity) ? quantity : 0;
    }
    public int GetObleraEnterpriseProjectQuantity()
    {
        return GetQuantity(Constants.QuantityKeys.ObleraEnterpriseProjects);
    }
}
