/*
 * Plain data holder for one phase-one cryptographic suite: the key exchange, encryption and
 * integrity algorithms plus a skipVersion string, kept in ordinary auto-properties rather than
 * read and written through GetMember and SetMember.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoconnectionsecurityphase1cryptographicsuite?view=graph-rest-beta">gpoConnectionSecurityPhase1CryptographicSuite resource type</seealso>
public class ConnectionSecurityPhase1CryptographicSuite
{
    public string skipVersion { get; set; }

    public keyExchangeAlgorithm keyExchange { get; set; }

    public encryptionAlgorithm encryption { get; set; }

    public hashAlgorithm integrity { get; set; }
}
