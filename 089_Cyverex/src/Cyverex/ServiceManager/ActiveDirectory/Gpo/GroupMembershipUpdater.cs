/*
 * Maintains key__Memberof and key__Members lines for restricted group settings. SetPolicySettings
 * must run first. It indexes removed and updated settings under their name and, when a group SID
 * exists, also under "*" plus the SID; created settings get one key, preferring the SID form.
 * UpdateLine strips the suffix to find the setting, then drops or rewrites the line, and
 * GetNewLines emits a pair of lines per created setting.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class GroupMembershipUpdater : KeyValueSectionHandlerBase
{
    private Dictionary<string, gpoRestrictedGroupPolicy> _deleted;
    private Dictionary<string, gpoRestrictedGroupPolicy> _updated;
    private Dictionary<string, gpoRestrictedGroupPolicy> _created;

    public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
    {
        _deleted = removeItems.OfType<gpoRestrictedGroupPolicy>().ToDictionary(a => a.name, a => a, StringComparer.OrdinalIgnoreCase);
        _updated = updateItems.OfType<gpoRestrictedGroupPolicy>().ToDictionary(a => a.name, a => a, StringComparer.OrdinalIgnoreCase);
        _created = createItems.OfType<gpoRestrictedGroupPolicy>().ToDictionary(a => a.group.sid != null ? $"*{a.group.sid}" : a.name, a => a, StringComparer.OrdinalIgnoreCase);

        foreach (var item in removeItems
            .OfType<gpoRestrictedGroupPolicy>().Where(a => a?.group?.sid != null))
        {
            // Add throws ArgumentException when the "*sid" key is already present, including when
            // another setting's name equals it.
            _deleted.Add($"*{item.group.sid}", item);
        }

        foreach (var item in updateItems
            .OfType<gpoRestrictedGroupPolicy>().Where(a => a?.group?.sid != null))
        {
            _updated.Add($"*{item.group.sid}", item);
        }
    }

    public override IEnumerable<string> GetNewLines()
    {
        foreach (var item in _created)
        {
            // For each created key, the Memberof line is emitted before the Members line.
            yield return $"{item.Key}__Memberof = {JoinSids(item.Value.memberOf)}";
            yield return $"{item.Key}__Members = {JoinSids(item.Value.member)}";
        }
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
            var actualKey = key;
            // This search ignores case, so "Admins__Members" and "Admins__Memberof" both map to
            // Admins; a key without the suffix is looked up whole.
            var index = key.IndexOf("__Member", StringComparison.OrdinalIgnoreCase);

            if (index != -1)
            {
                actualKey = key[..index];
            }

            // Deletion is checked before update, so a setting in both lists drops the line.
            if (_deleted.ContainsKey(actualKey))
            {
                return null;
            }

            if (_updated.TryGetValue(actualKey, out var policySetting))
            {
                // These Contains checks are case-sensitive, unlike the IndexOf above, so a
                // differently cased suffix yields a null value.
                var value = key.Contains("__Memberof") ? policySetting.memberOf
                    : key.Contains("__Members") ? policySetting.member
                    : null;

                // The key is written without quotes, and a null or empty list leaves the value
                // blank, e.g. "Admins__Members = ".
                return $"{key} = {(value is not null && value.Any() ? JoinSids(value) : "")}";
            }
        }

        return inputLine;
    }
}
