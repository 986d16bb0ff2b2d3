/*
 * Rewrites the system-access key = value section, covering two kinds of settings: non-Kerberos
 * account policies and security options whose key names parse as localPoliciesSystemAccessName.
 * SetPolicySettings fills a deleted, updated and created dictionary for each kind, and must run
 * before UpdateLine or GetNewLines. UpdateLine tries the account-policy names first and the
 * system-access names second, dropping or rewriting a matched line. GetNewLines emits the created
 * entries of both kinds. Account-policy values are formatted by the base class's GetValue, and
 * security-option values by the private overload here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    internal class SystemAccessUpdater : KeyValueSectionHandlerBase
    {
        private Dictionary<accountPolicyName, gpoAccountPolicy> _deleted;
        private Dictionary<accountPolicyName, gpoAccountPolicy> _updated;
        private Dictionary<accountPolicyName, gpoAccountPolicy> _created;
        /// <summary>
        /// The same three sets as above, but for security options keyed by the parsed system-access
        /// name.
        /// </summary>
        private Dictionary<localPoliciesSystemAccessName, gpoSecurityOptions> _deleted1;
        private Dictionary<localPoliciesSystemAccessName, gpoSecurityOptions> _updated1;
        private Dictionary<localPoliciesSystemAccessName, gpoSecurityOptions> _created1;

        public override void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems)
        {
            // Kerberos account policies are skipped here (they belong to [Kerberos Policy]). ToDictionary throws on two
            // items with the same policy name.
            _deleted = removeItems.OfType<gpoAccountPolicy>().Where(a => a.type != accountPolicyType.Kerberos).ToDictionary(a => a.accountPolicyName, a => a);
            _updated = updateItems.OfType<gpoAccountPolicy>().Where(a => a.type != accountPolicyType.Kerberos).ToDictionary(a => a.accountPolicyName, a => a);
            _created = createItems.OfType<gpoAccountPolicy>().Where(a => a.type != accountPolicyType.Kerberos).ToDictionary(a => a.accountPolicyName, a => a);

            // Security options whose keyName does not parse as a system-access name are dropped.
            // The surviving names are parsed again to form the key, and ToDictionary throws on a
            // repeated name.
            _deleted1 = removeItems.OfType<gpoSecurityOptions>().Where(a => Enum.TryParse<localPoliciesSystemAccessName>(a.keyName, out _)).ToDictionary(a => Enum.Parse<localPoliciesSystemAccessName>(a.keyName, true), a => a);
            _updated1 = updateItems.OfType<gpoSecurityOptions>().Where(a => Enum.TryParse<localPoliciesSystemAccessName>(a.keyName, out _)).ToDictionary(a => Enum.Parse<localPoliciesSystemAccessName>(a.keyName, true), a => a);
            _created1 = createItems.OfType<gpoSecurityOptions>().Where(a => Enum.TryParse<localPoliciesSystemAccessName>(a.keyName, out _)).ToDictionary(a => Enum.Parse<localPoliciesSystemAccessName>(a.keyName, true), a => a);
        }

        public override string UpdateLine(string inputLine)
        {
            if (inputLine == null)
                return null;

            var key = GetKey(inputLine);

            // A key that matches an account-policy name is checked for deletion first and then for
            // update. A key that matches neither set falls through to the system-access check
            // below.
            if (key != null && Enum.TryParse<accountPolicyName>(key, true, out var accountPolicyName))
            {
                if (_deleted.ContainsKey(accountPolicyName))
                    return null;

                // base. selects the inherited GetValue, because the private GetValue here accepts
                // only gpoSecurityOptions.
                if (_updated.TryGetValue(accountPolicyName, out var updatedPolicy))
                    return $"{accountPolicyName} = {base.GetValue(updatedPolicy)}";
            }

            // The system-access names are reached only if the account-policy check returned
            // nothing. Deletion again takes priority over update.
            if (key != null && Enum.TryParse<localPoliciesSystemAccessName>(key, true, out var localPoliciesSystemAccessName))
            {
                if (_deleted1.ContainsKey(localPoliciesSystemAccessName))
                    return null;

                if (_updated1.TryGetValue(localPoliciesSystemAccessName, out var updatedAccess))
                    return $"{localPoliciesSystemAccessName} = {GetValue(updatedAccess)}";
            }

            return inputLine;
        }

        public override IEnumerable<string> GetNewLines()
        {
            // Account-policy lines come first. Union drops any line text that repeats exactly.
            return _created.Select(a => $"{a.Key} = {base.GetValue(a.Value)}")
                .Union(_created1.Select(a => $"{a.Key} = {GetValue(a.Value)}")).ToArray();
        }

        /// <summary>
        /// The first populated field wins, in the order bool, number, string, string list. For
        /// example, settingBool true gives 1, and settingStrings ["a", "b"] gives "a,b".
        /// </summary>
        private object GetValue(gpoSecurityOptions val)
        {
            if (val.settingBool.HasValue)
                return val.settingBool.Value ? 1 : 0;

            if (val.settingNumber.HasValue)
                return val.settingNumber.Value;

            if (val.settingString != null)
                return val.settingString;

            if (val.settingStrings?.Any() == true)
                return string.Join(",", val.settingStrings);

            // With nothing set, the null interpolates as empty, so the line written is "<name> =
            // ".
            return null;
        }
    }
}
