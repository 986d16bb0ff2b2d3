/*
 * Rewrites the registry value lines of a policy template from security option settings, keyed by
 * key name without regard to case. SetPolicySettings must run first to fill the dictionaries, and
 * it leaves out settings whose key name equals a localPoliciesSystemAccessName member. Each value
 * is written as a type number, a comma and the data, and GetSettingValue picks the type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class RegistryValuesUpdater : KeyValueSectionHandlerBase
{
    private Dictionary<string, gpoSecurityOptions> _deleted;
    private Dictionary<string, gpoSecurityOptions> _updated;
    private Dictionary<string, gpoSecurityOptions> _created;

    private const string FullPrivilegeAuditing = "FullPrivilegeAuditing";

    public override IEnumerable<string> GetNewLines()
    {
        return _created.Select(a => a.Key + "=" + GetSettingValue(a.Value)).ToArray();
    }

    public override string UpdateLine(string inputLine)
    {
        if (inputLine == null) return null;
        var actual = GetKey(inputLine);
        if (actual != null)
        {
            if (_deleted.ContainsKey(actual)) return null;
            if (_updated.TryGetValue(actual, out var val))
            {
                return actual + "=" + GetSettingValue(val);
            }
        }
        return inputLine;
    }

    public override void SetPolicySettings(
        IEnumerable<gpoPolicySetting> removeItems,
        IEnumerable<gpoPolicySetting> updateItems,
        IEnumerable<gpoPolicySetting> createItems)
    {
        // The exclusion set uses the default case-sensitive comparer, so only names in exact case
        // are filtered out.
        var systemAccessValues = Enum.GetNames<localPoliciesSystemAccessName>().ToHashSet();
        _deleted = removeItems.OfType<gpoSecurityOptions>().Where(a => !systemAccessValues.Contains(a.keyName)).ToDictionary(a => a.keyName, a => a, StringComparer.OrdinalIgnoreCase);
        _updated = updateItems.OfType<gpoSecurityOptions>().Where(a => !systemAccessValues.Contains(a.keyName)).ToDictionary(a => a.keyName, a => a, StringComparer.OrdinalIgnoreCase);
        _created = createItems.OfType<gpoSecurityOptions>().Where(a => !systemAccessValues.Contains(a.keyName)).ToDictionary(a => a.keyName, a => a, StringComparer.OrdinalIgnoreCase);
    }

    private static string QuoteIf(string val)
    {
        // For example, abc becomes "abc" and an empty string becomes "". A value whose trimmed
        // form already starts and ends with a quote is returned as is, without trimming.
        if (string.IsNullOrEmpty(val) || val.Trim().First() != '"' || val.Trim().Last() != '"')
        {
            return "\"" + val + "\"";
        }

        return val;
    }

    private string GetSettingValue(gpoSecurityOptions val)
    {
        // The checks run in order: a key name containing FullPrivilegeAuditing gets type 3, then a
        // number gets 4, a string gets 1 and a string list gets 7.
        if (val.keyName.Contains(FullPrivilegeAuditing)) return $"3,{val.settingNumber!.Value}";
        if (val.settingNumber != null) return $"4,{val.settingNumber!.Value}";
        if (val.settingString != null) return $"1,{QuoteIf(val.settingString)}";
        // Commas inside an item become ",", so the items x and a,b give 7,x,a","b.
        if (val.settingStrings != null) return $"7,{string.Join(",", val.settingStrings.Select(a => a.Replace(",", "\",\"")))}";
        throw new InvalidOperationException("Cannot serialize to Registry value " + val.Dump());
    }
}
