/*
 * Contract for restoring a policy's security template from removed, updated and created settings,
 * using supplied credentials to reach the SYSVOL path.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

public interface IGpoSecurityRestoreService
{
    Task<bool> RestoreGpoSettingsAsync(string sysvolPath, string user, string password,
        IEnumerable<gpoPolicySetting> removedItems,
        IEnumerable<gpoPolicySetting> updatedItems, IEnumerable<gpoPolicySetting> createdItems);
}
