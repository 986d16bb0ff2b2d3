/*
 * Indexes file security settings by file path, ignoring case, into the dictionaries that
 * SecurityPathUpdater reads when it rewrites and appends lines; OfType skips settings of other
 * types.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class FileSecurityUpdater : SecurityPathUpdater
{
    public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
    {
        // If the same path appears twice in one list, ToDictionary throws ArgumentException.
        _deleted = removeItems.OfType<gpoSecurityFile>().ToDictionary(a => a.filePath, a => (gpoSecurityPath)a, StringComparer.OrdinalIgnoreCase);
        _updated = updateItems.OfType<gpoSecurityFile>().ToDictionary(a => a.filePath, a => (gpoSecurityPath)a, StringComparer.OrdinalIgnoreCase);
        _created = createItems.OfType<gpoSecurityFile>().ToDictionary(a => a.filePath, a => (gpoSecurityPath)a, StringComparer.OrdinalIgnoreCase);
    }
}
