using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The signed-in Entra user and the directory roles it holds.
    /// </summary>
    public class AuthenticatedAzureUser
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public IEnumerable<AzureDirectoryRole> Roles { get; set; }

        /// <summary>
        /// The token the roles were read from; null when they were read through Graph.
        /// </summary>
        public AuthToken Token { get; set; }
    }
}
