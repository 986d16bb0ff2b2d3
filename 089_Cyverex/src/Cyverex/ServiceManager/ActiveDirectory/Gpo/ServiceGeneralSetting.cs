/*
 * Handles service lines of the form "name",startupMode,"SDDL". SetPolicySettings indexes removed,
 * updated and created service settings by service name, ignoring case, and must run first.
 * UpdateLine then drops or rewrites matching lines, and GetNewLines emits one line per created
 * service.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class ServiceGeneralSetting : CommaSeparatedSectionHandlerBase
{
    private Dictionary<string, gpoSystemService> _deleted;
    private Dictionary<string, gpoSystemService> _updated;
    private Dictionary<string, gpoSystemService> _created;

    public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
    {
        // Duplicate service names within one list make ToDictionary throw ArgumentException.
        _deleted = removeItems.OfType<gpoSystemService>().ToDictionary(a => a.serviceName, a => a, StringComparer.OrdinalIgnoreCase);
        _updated = updateItems.OfType<gpoSystemService>().ToDictionary(a => a.serviceName, a => a, StringComparer.OrdinalIgnoreCase);
        _created = createItems.OfType<gpoSystemService>().ToDictionary(a => a.serviceName, a => a, StringComparer.OrdinalIgnoreCase);
    }

    public override string UpdateLine(string inputLine)
    {
        if (inputLine == null)
        {
            return null;
        }

        var key = GetKey(inputLine);

        // A line whose first field is unquoted yields no key and is returned as is.
        if (key is not null)
        {
            // Deletion wins over update when the same name appears in both.
            if (_deleted.ContainsKey(key))
            {
                return null;
            }

            if (_updated.TryGetValue(key, out var policySetting))
            {
                // The name comes from the input line rather than from the setting. For example,
                // "Spooler",2,"x" with a startupMode whose integer value is 4 and SDDL s becomes
                // "Spooler",4,"s".
                return JoinValues(key, (int)policySetting.startupMode, policySetting.SDDL);
            }
        }

        return inputLine;
    }

    public override IEnumerable<string> GetNewLines()
    {
        // Each created service produces exactly one line, keyed by its dictionary name.
        return _created.Select(a => JoinValues(a.Key, (int)a.Value.startupMode, a.Value.SDDL));
    }
}
