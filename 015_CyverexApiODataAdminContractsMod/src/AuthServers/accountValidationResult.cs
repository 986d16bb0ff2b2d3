using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model.AuthServers
{
    /// <summary>
    /// The outcome of an account check: an error, or the account's claims.
    /// </summary>
    public class accountValidationResult
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public List<keyValuePair> Claims { get; set; }
    }
}
