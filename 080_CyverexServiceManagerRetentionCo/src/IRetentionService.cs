/*
 * Declares a retention contract: apply one rule with cancellation support, validate a rule, list
 * rules, and compact storage.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Retention.Contracts.Services;
public interface IRetentionService
{
    Task<RetentionResult> PerformRetentionAsync(retentionRule rule, CancellationToken cancellationToken);
    Task ValidateRuleAsync(retentionRule rule);
    Task<IEnumerable<retentionRule>> GetRulesAsync();
    /// <summary>
    /// Overload taking a path string; what the path selects and how it is matched is left to each
    /// implementation.
    /// </summary>
    Task<IEnumerable<retentionRule>> GetRulesAsync(string path);
    Task CompactStorageAsync();
}
