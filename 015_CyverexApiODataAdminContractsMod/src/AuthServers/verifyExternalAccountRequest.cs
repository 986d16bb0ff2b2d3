using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model.AuthServers
{
    /// <summary>
    /// An account signed in with an external provider, to check by the claims the provider gave.
    /// </summary>
    public class verifyExternalAccountRequest
    {
        public string AuthenticationScheme { get; set; }
        public IEnumerable<keyValuePair> Claims { get; set; }
    }
}
