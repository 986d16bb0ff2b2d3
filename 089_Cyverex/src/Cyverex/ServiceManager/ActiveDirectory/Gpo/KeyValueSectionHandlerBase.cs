/*
 * Shared helpers for handlers of key=value sections: extracting the key, turning a setting into
 * the value written after '=', and joining principals into a member list. The three
 * section-handler members stay abstract so each section supplies its own logic.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal abstract class KeyValueSectionHandlerBase : ISectionHandler
{
    /// <summary>
    /// Takes the trimmed text before the first '=', so "MaxTicketAge = 10" gives "MaxTicketAge";
    /// returns null when there is no '='.
    /// </summary>
    protected string GetKey(string inputLine)
    {
        var pos = inputLine.IndexOf('=');
        return pos != -1 ? inputLine.Substring(0, pos).Trim() : null;
    }

    protected int? PolicyStateToInt(policyState? state)
    {
        if (state != null)
        {
            switch (state)
            {
                case policyState.Enabled:
                    return 1;
                case policyState.Disabled:
                    return 0;
            }
        }

        return null;
    }

    /// <summary>
    /// Precedence is number, then string, then state. Enabled becomes 1, Disabled becomes 0, and
    /// anything else is null, which is written as an empty value when interpolated.
    /// </summary>
    protected object GetValue(gpoPolicySetting val)
    {
        if (val.number != null)
        {
            return val.number.Value;
        }

        if (val.stringValue != null)
        {
            return val.stringValue;
        }

        return PolicyStateToInt(val.state);
    }

    /// <summary>
    /// Members with a SID are written as "*" plus the SID, others by objectName, so a SID member X
    /// and a name-only member N give "*X,N"; a null array gives an empty string.
    /// </summary>
    protected static string JoinSids(securityPrincipal[] members)
    {
        return String.Join(",", members?.Select(a => !string.IsNullOrEmpty(a.sid) ? ("*" + a.sid) : a.objectName) ?? Array.Empty<string>());
    }

    #region ISectionHandler Members

    public abstract IEnumerable<string> GetNewLines();

    public abstract void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems,
        IEnumerable<gpoPolicySetting> createItems);

    public abstract string UpdateLine(string inputLine);

    #endregion
}
