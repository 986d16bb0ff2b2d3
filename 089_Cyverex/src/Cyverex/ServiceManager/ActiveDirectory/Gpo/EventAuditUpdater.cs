/*
 * Rewrites a key = value section of audit settings. SetPolicySettings indexes the requested
 * deletions, updates and creations by audit name. UpdateLine is then called for each existing line
 * to drop it, rewrite it or keep it, and GetNewLines supplies lines for the created settings.
 * SetPolicySettings must run first, because the other two methods read the dictionaries it builds.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    internal class EventAuditUpdater : KeyValueSectionHandlerBase
    {
        private Dictionary<auditName, gpoAuditPolicy> _deleted;
        private Dictionary<auditName, gpoAuditPolicy> _updated;
        private Dictionary<auditName, gpoAuditPolicy> _created;

        public override IEnumerable<string> GetNewLines()
        {
            // Each created setting becomes a line with its enum value cast to int; an audit value
            // whose underlying number is 3 gives "<auditName> = 3".
            return _created.Select(a => $"{a.Key} = {(int)a.Value.auditValue}").ToArray();
        }

        public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
        {
            // Only gpoAuditPolicy items are kept and other setting types are ignored. ToDictionary
            // throws if two items share an audit name.
            _deleted = removeItems.OfType<gpoAuditPolicy>().ToDictionary(a => a.auditName, a => a);
            _updated = updateItems.OfType<gpoAuditPolicy>().ToDictionary(a => a.auditName, a => a);
            _created = createItems.OfType<gpoAuditPolicy>().ToDictionary(a => a.auditName, a => a);
        }

        public override string UpdateLine(string inputLine)
        {
            if (inputLine == null)
                return null;

            var key = GetKey(inputLine);

            // The key is matched case-insensitively, and any key that is not an audit name passes
            // through unchanged. Deletion is checked before update, so a name in both sets is
            // removed and not rewritten.
            if (key != null && System.Enum.TryParse<auditName>(key, true, out var auditName))
            {
                if (_deleted.ContainsKey(auditName))
                    return null;

                if (_updated.TryGetValue(auditName, out var setting))
                    return $"{auditName} = {(int)setting.auditValue}";
            }

            return inputLine;
        }
    }
}
