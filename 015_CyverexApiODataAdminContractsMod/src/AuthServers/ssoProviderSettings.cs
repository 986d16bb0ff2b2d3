namespace Cyverex.Api.OData.Admin.Contracts.Model.AuthServers
{
    /// <summary>
    /// An external sign-in provider the authentication server federates with, and the claims that tie its accounts to directory accounts.
    /// </summary>
    public class ssoProviderSettings
    {
        public string Name { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TenantId { get; set; }
        public string Issuer { get; set; }
        public string AccountIdentifierClaim { get; set; }
        public string ActiveDirectoryToSourceClaim { get; set; }
        public string Microsoft365ToSourceClaim { get; set; }
        public string[] Scopes { get; set; }
    }
}
