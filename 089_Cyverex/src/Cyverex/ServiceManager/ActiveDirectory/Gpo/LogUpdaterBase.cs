/*
 * Rewrites the key-value lines of one event log section of a policy template, and each subclass
 * picks the log by its category. SetPolicySettingsByCategory must run first, because it fills the
 * three dictionaries that UpdateLine and GetNewLines read. Those dictionaries are keyed by log
 * policy name and hold only settings of the chosen category. UpdateLine then drops, rewrites or
 * passes through each existing line, and GetNewLines yields the lines to append for created
 * settings.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

internal abstract class LogUpdaterBase : KeyValueSectionHandlerBase
{
    protected Dictionary<eventLogName, gpoEventLogPolicy> _deleted;
    protected Dictionary<eventLogName, gpoEventLogPolicy> _updated;
    protected Dictionary<eventLogName, gpoEventLogPolicy> _created;

    public override IEnumerable<string> GetNewLines()
        => _created.Select(a => (string)$"{a.Key} = {GetValue(a.Value)}").ToArray();

    public override string UpdateLine(string inputLine)
    {
        if (inputLine == null) return null;
        var actual = GetKey(inputLine);
        // Keys are matched to the enum without regard to case, and a line whose key doesn't parse
        // passes through unchanged.
        if (actual != null && Enum.TryParse<eventLogName>(actual, true, out var key))
        {
            if (_deleted.ContainsKey(key)) return null;
            if (_updated.TryGetValue(key, out var val))
            {
                // The key is written with the enum's own name, so a line keyed in other casing
                // comes back in the enum's casing.
                return $"{key} = " + GetValue(val);
            }
        }
        return inputLine;
    }

    private object GetValue(gpoEventLogPolicy val)
    {
        // A retention method is written as its integer enum value, and any other setting falls
        // back to the base formatting.
        if (val.retentionMethod.HasValue)
            return (int)val.retentionMethod.Value;
        return base.GetValue(val);
    }

    public void SetPolicySettingsByCategory(
            eventLogCategory category,
            IEnumerable<gpoPolicySetting> removeItems,
            IEnumerable<gpoPolicySetting> updateItems,
            IEnumerable<gpoPolicySetting> createItems)
    {
        // ToDictionary throws if two settings in this category share a log policy name, while
        // settings of other types or categories are skipped.
        _deleted = removeItems.OfType<gpoEventLogPolicy>().Where(a => a.eventLogCategory == category).ToDictionary(a => a.eventLogPolicyName, a => a);
        _updated = updateItems.OfType<gpoEventLogPolicy>().Where(a => a.eventLogCategory == category).ToDictionary(a => a.eventLogPolicyName, a => a);
        _created = createItems.OfType<gpoEventLogPolicy>().Where(a => a.eventLogCategory == category).ToDictionary(a => a.eventLogPolicyName, a => a);
    }
}

internal class SystemLogUpdater : LogUpdaterBase
{
    public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
    {
        SetPolicySettingsByCategory(eventLogCategory.System, removeItems, updateItems, createItems);
    }
}

internal class SecurityLogUpdater : LogUpdaterBase
{
    public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
    {
        SetPolicySettingsByCategory(eventLogCategory.Security, removeItems, updateItems, createItems);
    }
}

internal class ApplicationLogUpdater : LogUpdaterBase
{
    public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
    {
        SetPolicySettingsByCategory(eventLogCategory.Application, removeItems, updateItems, createItems);
    }
}
