/*
 * Enum of credential kinds with explicit values 1 through 7; MaximumEx is derived from Maximum,
 * giving 7 + 1000 = 1007.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public enum CredentialType
    {
        Generic = 0x00000001,
        DomainPassword = 0x00000002,
        DomainCertificate = 0x00000003,
        DomainVisiblePassword = 0x00000004,
        GenericCertificate = 0x00000005,
        DomainExtended = 0x00000006,
        Maximum = 0x00000007,
        MaximumEx = Maximum + 1000
    }
}
