using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model.AuthServers
{
    /// <summary>
    /// The token lifetimes of a sign-in flow and the claim that identifies the account of an external provider.
    /// </summary>
    public class authFlowSettings
    {
        public TimeSpan? AccessTokenLifetime { get; set; }
        public TimeSpan? RefreshTokenLifetime { get; set; }
        public string SsoAccountIdentifierClaim { get; set; }
    }
}
