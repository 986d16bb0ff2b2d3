using System;
using System.Net.Http;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Update item response
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Requests.EntityRequestResponse" />
    public class UpdateResponse : EntityRequestResponse
    {
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public override RequestType Type => RequestType.Modify;
    }
}
