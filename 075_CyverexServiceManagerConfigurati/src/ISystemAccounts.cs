using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Configuration.Contracts;

/// <summary>
/// Represents an system-to-account association service.
/// </summary>
public interface ISystemAccounts
{
    /// <summary>
    /// Returns the names of the accounts associated with the system.
    /// </summary>
    /// <returns>The account names.</returns>
    Task<IEnumerable<PrincipalLookupResult>> GetAccountsAsync();
}
