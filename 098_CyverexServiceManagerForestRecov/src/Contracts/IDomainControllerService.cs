/*
 * Declares asynchronous operations on per-controller settings for a job: creating backup,
 * single-controller restore and forest recovery settings, then reading and changing forest
 * recovery settings by id, mapping host IP addresses, and assigning or reading the backupSet
 * attached to a settings path.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;


namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IDomainControllerService
{
    /// <summary>
    /// Takes the schema type domainController, while the two create methods below take the Models
    /// type DomainController.
    /// </summary>
    Task CreateBackupSettingsAsync(domainController controller, string jobId);

    Task<forestRecoveryDCSettings> CreateForestRecoverySettingsAsync(DomainController controller, controllerRecoveryMethod method, forestRecoveryJob job, backupSet backup);

    Task<singleDCRestoreSettings> CreateControllerRestoreSettingsAsync(DomainController controller, string jobId);
    Task<forestRecoveryDCSettings> GetForestSettingsAsync(string id);

    /// <summary>
    /// ipMap is a string-to-string dictionary, and customForwarder is null when the caller omits
    /// it.
    /// </summary>
    Task MapHostAsync(string settingsId, Dictionary<string, string> ipMap, string customForwarder = null);

    Task<forestRecoveryDCSettings> ChangeRecoveryMethodAsync(string settingId, controllerRecoveryMethod method);

    Task AssignBackupAsync(string settingsPath, backupSet backup);

    Task<backupSet> GetSettingsBackupAsync(string settingsPath);

    Task<IEnumerable<forestRecoveryDCSettings>> GetPlanControllerSettingsAsync(string jobId);

    /// <summary>
    /// Every argument after method is optional, defaulting to null or, for dnsServerInstallation,
    /// to its default value; ChangeRecoveryMethodAsync above takes only the method.
    /// </summary>
    Task<forestRecoveryDCSettings> ChangeRecoverySettingsAsync(string settingId, controllerRecoveryMethod method, string targetUserName = null, string targetUserPassword = null, string dsrmPassword = null, dnsServerInstallationSettings dnsServerInstallation = default, string preferredDnsServer = null);
}
