/*
 * Drops, rewrites or adds lines of the form "path",mode,"SDDL" using three dictionaries. A
 * subclass must fill them through SetPolicySettings before UpdateLine or GetNewLines runs, because
 * until then the fields are null.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal abstract class SecurityPathUpdater : CommaSeparatedSectionHandlerBase
{
    protected Dictionary<string, gpoSecurityPath> _deleted;
    protected Dictionary<string, gpoSecurityPath> _updated;
    protected Dictionary<string, gpoSecurityPath> _created;

    public override IEnumerable<string> GetNewLines()
    {
        // Each created entry becomes one line, with mode written as its integer value.
        return _created.Select(a => JoinValues(a.Key, (int)a.Value.mode, a.Value.SDDL));
    }

    public override string UpdateLine(string inputLine)
    {
        if (inputLine == null)
        {
            return null;
        }

        var key = GetKey(inputLine);

        if (key is not null)
        {
            // Deletion is checked first, so a path in both the removed and updated lists returns
            // null rather than a line.
            if (_deleted.ContainsKey(key))
            {
                return null;
            }

            if (_updated.TryGetValue(key, out var policySetting))
            {
                return JoinValues(key, (int)policySetting.mode, policySetting.SDDL);
            }
        }

        // A line without a quoted key, or with a key found in no dictionary, passes through
        // unchanged.
        return inputLine;
    }
}
