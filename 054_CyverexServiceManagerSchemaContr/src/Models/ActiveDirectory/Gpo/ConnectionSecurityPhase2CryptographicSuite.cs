/*
 * Plain data holder for one phase-two suite, kept in auto-properties. The two key lifetimes are
 * strings, so no numeric range or unit check happens here. AH and ESP integrity use separate
 * algorithm types.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoconnectionsecurityphase2cryptographicsuite?view=graph-rest-beta">gpoConnectionSecurityPhase2CryptographicSuite resource type</seealso>
public class ConnectionSecurityPhase2CryptographicSuite
{
    public string skipVersion { get; set; }

    public protocol protocol { get; set; }

    public encryptionAlgorithm encryption { get; set; }

    public AHHashAlgorithm AHIntegrity { get; set; }

    public ESPHashAlgorithm ESPIntegrity { get; set; }

    public string keyLifetimeInMinutes { get; set; }

    public string KeyLifetimeInKiloBytes { get; set; }
}
