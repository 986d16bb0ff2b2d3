/*
 * Declares role id translation in both directions: recovering the original role id from an id, and
 * building a role id from a request path and an id.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Office365
{
    /// <summary>
    /// Provides functionality to handle roles.
    /// </summary>
    public interface IRolePathTranslatorHandler
    {
        string GetOriginalRoleId(string id);
        string BuildRoleId(IRequestPath path, string id);
    }
}
