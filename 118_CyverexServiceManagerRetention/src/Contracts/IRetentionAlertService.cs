using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;

namespace Cyverex.ServiceManager.Retention.Contracts;

/// <summary>
/// Alert state depends on two things: the rules and the attached archive databases. Call the first
/// method when rules change and the second when archive databases change.
/// </summary>
public interface IRetentionAlertService
{
    /// <summary>
    /// Raises the retention alert if there are rules that have no configured archive databases.
    /// </summary>
    Task ValidateRulesAsync(IEnumerable<retentionRule> rules);

    /// <summary>
    /// Checks if there are configured archive databases to dismiss the retention alert.
    /// </summary>
    Task OnChangeArchiveDatabaseAsync();
}
