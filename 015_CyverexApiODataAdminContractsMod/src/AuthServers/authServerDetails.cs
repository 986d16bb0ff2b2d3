namespace Cyverex.Api.OData.Admin.Contracts.Model.AuthServers
{
    /// <summary>
    /// The authentication server's own settings: the key it encrypts with, its issuer and the addresses it may redirect to.
    /// </summary>
    public class authServerDetails
    {
        public string EncryptionKey { get; set; }
        public string Issuer { get; set; }
        public string[] RedirectUris { get; set; }
    }
}
