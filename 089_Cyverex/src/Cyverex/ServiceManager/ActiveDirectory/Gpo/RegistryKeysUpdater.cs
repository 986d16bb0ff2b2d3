/*
 * Indexes registry security settings by registry path, ignoring case, into the dictionaries that
 * SecurityPathUpdater reads; OfType skips other setting types.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class RegistryKeysUpdater : SecurityPathUpdater
{
    public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
    {
        // The cast stores each entry as gpoSecurityPath, so the base class reads only mode and
        // SDDL; duplicate paths in one list throw ArgumentException.
        _deleted = removeItems.OfType<gpoSecurityRegistry>().ToDictionary(a => a.registryPath, a => (gpoSecurityPath)a, StringComparer.OrdinalIgnoreCase);
        _updated = updateItems.OfType<gpoSecurityRegistry>().ToDictionary(a => a.registryPath, a => (gpoSecurityPath)a, StringComparer.OrdinalIgnoreCase);
        _created = createItems.OfType<gpoSecurityRegistry>().ToDictionary(a => a.registryPath, a => (gpoSecurityPath)a, StringComparer.OrdinalIgnoreCase);
    }
}
