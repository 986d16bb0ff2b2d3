/*
 * Rewrites the user rights lines of a policy template from sets of removed, updated and created
 * user rights assignments. SetPolicySettings must run before UpdateLine or GetNewLines, since it
 * fills the three dictionaries keyed by right type. Existing lines are dropped, rewritten with the
 * joined member SIDs, or passed through, and each created right becomes a new line.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class PrivilegeRightsUpdater : KeyValueSectionHandlerBase
{
    private Dictionary<userRightsAssignmentType, gpoUserRightsAssignmentPolicy> _deleted;
    private Dictionary<userRightsAssignmentType, gpoUserRightsAssignmentPolicy> _updated;
    private Dictionary<userRightsAssignmentType, gpoUserRightsAssignmentPolicy> _created;

    public override IEnumerable<string> GetNewLines()
    {
        return _created.Select(a => (string)$"Se{a.Key} = {GetSidValues(a.Value)}").ToArray();
    }

    public override void SetPolicySettings(
        IEnumerable<gpoPolicySetting> removeItems,
        IEnumerable<gpoPolicySetting> updateItems,
        IEnumerable<gpoPolicySetting> createItems)
    {
        _deleted = removeItems.OfType<gpoUserRightsAssignmentPolicy>().ToDictionary(a => a.userRightsAssignmentType, a => a);
        _updated = updateItems.OfType<gpoUserRightsAssignmentPolicy>().ToDictionary(a => a.userRightsAssignmentType, a => a);
        _created = createItems.OfType<gpoUserRightsAssignmentPolicy>().ToDictionary(a => a.userRightsAssignmentType, a => a);
    }

    public override string UpdateLine(string inputLine)
    {
        if (inputLine == null) return null;
        var actual = GetKey(inputLine);
        if (actual != null)
        {
            // Right names carry an "Se" prefix in the file but not in the enum, so "SeX" is parsed
            // as "X" and the prefix is added back on output.
            actual = actual.StartsWith("Se") ? actual[2..] : actual;
            if (Enum.TryParse<userRightsAssignmentType>(actual, true, out var key))
            {
                if (_deleted.ContainsKey(key)) return null;
                if (_updated.TryGetValue(key, out var val))
                    return $"Se{key} = " + (val.member?.Any() == true ? GetSidValues(val) : "");
            }
        }
        return inputLine;
    }

    private string GetSidValues(gpoUserRightsAssignmentPolicy val)
    {
        return JoinSids(val.member);
    }
}
