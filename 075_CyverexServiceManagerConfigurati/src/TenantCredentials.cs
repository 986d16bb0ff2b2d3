using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Configuration.Contracts;

/// <summary>
/// Represents the association of a tenant with a credential.
/// </summary>
public sealed class TenantCredentials
{
    /// <summary>
    /// Gets or sets the tenant.
    /// </summary>
    public managedTenant Tenant { get; set; }

    /// <summary>
    /// Gets or sets the credential.
    /// </summary>
    public connectionCredential Credential { get; set; }

    /// <summary>
    /// Gets the tenant name.
    /// </summary>
    public string TenantName => Tenant.name;

    /// <summary>
    /// Gets the credential account name.
    /// </summary>
    public string AccountName => Credential?.name;

    /// <summary>
    /// Gets the ID.
    /// </summary>
    public string Id => Credential?.id;

    /// <summary>
    /// Gets the credential secret.
    /// </summary>
    public string Secret
    {
        get
        {
            // Password credentials yield the password and token credentials the refresh token; any
            // other credential type, or no credential, yields null.
            if (Credential is passwordCredential password)
                return password.password;
            else if (Credential is tokenCredential token)
                return token.refreshToken;
            return null;
        }
    }
}
