/*
 * Rewrites the Kerberos Policy section for Kerberos-type account policies. SetPolicySettings
 * indexes removed, updated and created policies by name and must run before the other two members.
 * UpdateLine drops lines naming a removed policy and rewrites updated ones as "name = value".
 * GetNewLines emits the created ones.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class KerberosPolicyUpdater : KeyValueSectionHandlerBase
{
    private Dictionary<accountPolicyName, gpoAccountPolicy>? _deleted;
    private Dictionary<accountPolicyName, gpoAccountPolicy>? _updated;
    private Dictionary<accountPolicyName, gpoAccountPolicy>? _created;

    /// <summary>
    /// Duplicate policy names within one list make ToDictionary throw.
    /// </summary>
    public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems,
        IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
    {
        // Only Kerberos-type account policies belong to this section; the other account policies are
        // left to other handlers.
        _deleted = removeItems.OfType<gpoAccountPolicy>().Where(a => a.type == accountPolicyType.Kerberos)
            .ToDictionary(a => a.accountPolicyName, a => a);
        _updated = updateItems.OfType<gpoAccountPolicy>().Where(a => a.type == accountPolicyType.Kerberos)
            .ToDictionary(a => a.accountPolicyName, a => a);
        _created = createItems.OfType<gpoAccountPolicy>().Where(a => a.type == accountPolicyType.Kerberos)
            .ToDictionary(a => a.accountPolicyName,
                a => a);
    }

    public override string UpdateLine(string inputLine)
    {
        if (inputLine == null)
        {
            return null;
        }

        var key = GetKey(inputLine);
        // The key is parsed case-insensitively against the policy-name enum. Lines without '=' or
        // with an unknown key are returned unchanged.
        if (key != null && Enum.TryParse(key, true, out accountPolicyName kPolicy))
        {
            // Removal is checked first, so a policy that is both removed and updated is dropped.
            if (_deleted.ContainsKey(kPolicy))
            {
                return null;
            }

            if (_updated.TryGetValue(kPolicy, out var ap))
            {
                return $"{kPolicy} = {GetValue(ap)}";
            }
        }

        return inputLine;
    }

    public override IEnumerable<string> GetNewLines()
    {
        // Emits one "name = value" line per created policy, in dictionary order.
        return _created.Select(a => $"{a.Key} = {GetValue(a.Value)}").ToArray();
    }
}
