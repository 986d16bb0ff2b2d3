/*
 * Compares semicolon-separated values, builds group names from templates, and calls PowerShell
 * functions in a session to fetch existing groups, an account DN and member objects. Function
 * names come from session.FixedNames for the rule's TargetExtension. Each of those calls clears
 * the PowerShell instance's commands and error stream before adding its own command. The function
 * is expected to return exactly one Hashtable holding an "Errors" entry and a data entry. A name
 * template is first expanded by GetGenerationExpressionValue; if the result starts with "{" it
 * runs as a script against a prepared $ScriptObject, otherwise the text itself is the name.
 */
namespace Cyverex.PolicyManager.FamilyGroups
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Management.Automation;
    using System.Security;
    using System.Text.RegularExpressions;
    using System.Linq;

    using Common;
    using Common.Interfaces;
    using Common.Data;
    using Cyverex.PolicyManager.Common.GenerationExpresion;
    using Data;

    using Newtonsoft.Json;
    using Interfaces;

    static partial class GroupEngineFGs
    {
        /// <summary>
        /// Returns true when the arrays differ, so callers read true as "changed". Order is ignored
        /// and the item match is ordinal and case-sensitive: ["a","b"] against ["b","a"] gives
        /// false, and ["a"] against ["A"] gives true.
        /// </summary>
        static bool CompareArrays(string[] arr1, string[] arr2)
        {
            // Lengths are compared through null-conditionals, so two null arrays count as equal,
            // while a null array against a non-null one counts as different without reaching the
            // loop.
            bool compareRes = arr1?.Length != arr2?.Length;
            if (!compareRes)
            {
                if (arr1 != null)
                {
                    foreach (var item in arr1)
                    {
                        // The lengths are equal here, so one missing item is enough to report a
                        // change and stop.
                        if (!arr2.Contains(item))
                        {
                            compareRes = true;

                            break;
                        }
                    }
                }
            }

            return compareRes;
        }

        /// <summary>
        /// Returns true when the values differ. All blank values (null, empty or whitespace) are
        /// treated as equal to each other, and a blank against a non-blank is a change.
        /// </summary>
        static bool CompareStrings(string str1, string str2)
        {
            // NullOrWhiteSpace - equals
            // NullOrWhiteSpace - not equals NullOrWhiteSpace - change
            // Some - NullOrWhiteSpace - change
            // Null or Whitespaces 
            if (string.IsNullOrWhiteSpace(str1) && string.IsNullOrWhiteSpace(str2))
                return false;
            else if ((string.IsNullOrWhiteSpace(str1) && !string.IsNullOrWhiteSpace(str2)) ||
                (!string.IsNullOrWhiteSpace(str1) && string.IsNullOrWhiteSpace(str2)))
                return true;

            // Arrays
            var arr1 = str1.Split(';');
            // Both strings are non-blank here, so Split is safe. Parts are not trimmed: "a;b"
            // against "b;a" gives false, but "a; b" against "a;b" gives true because " b" is not
            // found.
            var arr2 = str2.Split(';');

            return CompareArrays(arr1, arr2);
        }

        /// <summary>
        /// Collects the KeyValue of every entry in the dictionary's enumeration order. The group
        /// ids are read but not used, and repeated key values are kept as repeats.
        /// </summary>
        private static ICollection<string> GetKeyValuesFromFgGroups(IDictionary<string, FGKeyInfo> fgGroups)
        {
            var result = new List<string>();
            foreach (var item in fgGroups)
            {
                var groupId = item.Key;
                var keyInfo = item.Value;
                string keyValue = keyInfo.KeyValue;

                result.Add(keyValue);
            }

            return result;
        }

        /// <summary>
        /// Dispatches on the rule's TargetExtension to the Active Directory or Microsoft 365
        /// builder. Any other extension leaves the result null.
        /// </summary>
        private static GroupProperties GetGroupPropertiesByFgGroupInfo(string groupId, FGKeyInfo keyInfo, PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, FGExecutionContext execContext)
        {
            GroupProperties groupProperties = null;
            if (familyGroupRule.TargetExtension == AllExts.ActiveDirectory)
            {
                groupProperties = GetADGroupPropertiesByFgGroupInfo(groupId, keyInfo, session, familyGroupRule, execContext);
            }

            if (familyGroupRule.TargetExtension == AllExts.Microsoft365)
            {
                groupProperties = GetO365GroupPropertiesByFgGroupInfo(groupId, keyInfo, session, familyGroupRule, execContext);
            }

            return groupProperties;
        }
        /// <summary>
        /// Returns null for null input. The mail pattern also strips '!', '#', '$' and '^', which
        /// the plain pattern keeps.
        /// </summary>
        static string ExcludeInvalidSymbols(string inputString, bool forMail = false, int length = 256, string replaceTo = "", bool toLower = true)
        {
            if (inputString == null)
                return null;

            // # Replaces invalid symbols by ''(by default) 
            var replaceRegexPatterns = new Regex(forMail ? @"[@\\""%*+!/=?\'{}#$^|();:,[\]`&<> ]" : @"[@\\""%*+/=?\'{}|();:,[\]`&<> ]");
            // Example with the defaults, for a non-mail name: "Sales Team (EU)" loses the space
            // and both parentheses and becomes "SalesTeamEU", which the lowercase step then turns
            // into "salesteameu".
            var groupName = replaceRegexPatterns.Replace(inputString, replaceTo);

            // # Cutoff for name
            if (groupName.Length > 256)
            {
                // The cut to 256 characters happens after the replacement step, so removed
                // characters do not count toward the limit.
                groupName = groupName.Substring(0, 256);
            }

            // # Lower case
            if (toLower)
            {
                groupName = groupName.ToLower();
            }

            return groupName;
        }

        private static Dictionary<string, string> GetGroupNames(ICollection<string> keyValues, PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string groupNameTemplate = null)
        {
            // An explicit template wins. Otherwise the rule's GroupNameTemplate is used, and a
            // null rule or null settings leave it null.
            groupNameTemplate = groupNameTemplate ?? familyGroupRule?.FamilySettings?.GroupNameTemplate;
            // Keys compare case-insensitively, so two key values that differ only in case make Add
            // throw ArgumentException. A name may be null when a script template returns nothing.
            var groupNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var keyValue in keyValues)
            {
                var name = GetGroupName(session, familyGroupRule, keyValue, groupNameTemplate);
                groupNames.Add(keyValue, name);
            }

            return groupNames;
        }

        /// <summary>
        /// Asks the extension's GetGroupsByNames function for the groups that already exist. Its
        /// arguments are the names, the CreateGroupsIn location and the group code, passed
        /// positionally in that order. Returns null when the output is not a single Hashtable or
        /// has no "GroupsByNames" table.
        /// </summary>
        private static Dictionary<string, PSObject> GetExistingGroupsByNames(ICollection<string> names,
            PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule,
            out IDictionary<string, string> errorsByNames)
        {
            errorsByNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            PowerShell psHost = session.GetPowerShell();
            psHost.Commands.Clear();
            if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();

            var getGroupsByNamesFuncName = session.FixedNames[familyGroupRule.TargetExtension].GetGroupsByNames;
            // Unlike the account and member lookups below, a missing function name is fatal here
            // and surfaces as an exception to the caller.
            if (string.IsNullOrWhiteSpace(getGroupsByNamesFuncName))
            {
                var err = $"{getGroupsByNamesFuncName} functon wasn't found.";
                PolicyManagerWindowsService.GetLog().Trace(err);
                throw new Exception(err);
            }

            string createGroupsIn = familyGroupRule?.FamilySettings?.CreateGroupsIn;
            string groupCode = GetGroupCode(familyGroupRule);

            psHost.AddCommand(getGroupsByNamesFuncName).AddArgument(names).AddArgument(createGroupsIn).AddArgument(groupCode);

            Collection<PSObject> results = null;

            results = psHost.Invoke();

            if (results != null &&
                results.Count == 1 &&
                results[0].BaseObject is Hashtable)
            {
                var htgetGroupsByNames = (Hashtable)results[0].BaseObject;

                // Errors
                var hterrors = htgetGroupsByNames["Errors"] as Hashtable;
                // Errors are copied into errorsByNames before the groups are read. They remain set
                // even when the method then returns null.
                if (hterrors.Count > 0)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GetExistingGroupsByNames] errors.Count: {0}", hterrors.Count);

                    if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();

                    foreach (DictionaryEntry item in hterrors)
                    {
                        var groupName = (string)item.Key;
                        var errMsg = (string)item.Value;
                        // An entry with a null message is not recorded, so that name looks
                        // error-free to the caller.
                        if (errMsg != null)
                        {
                            errorsByNames.Add(groupName, errMsg);
                        }
                    }
                }

                // GroupsByNames
                var htGroupsByNames = htgetGroupsByNames["GroupsByNames"] as Hashtable;
                // A missing "GroupsByNames" entry gives null instead of an empty dictionary, so
                // callers must handle both.
                if (htGroupsByNames == null)
                    return null;

                var groupsByNames = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);

                foreach (DictionaryEntry item in htGroupsByNames)
                {
                    var groupName = (string)item.Key;
                    var groupPSObj = item.Value as PSObject;
                    // Entries whose value is not a PSObject are dropped, so those names are absent
                    // from the result, exactly as if no group existed.
                    if (groupPSObj != null)
                    {
                        groupsByNames.Add(groupName, groupPSObj);
                    }
                }

                return groupsByNames;
            }

            return null;
        }

        /// <summary>
        /// Finds the manager's own object among the loaded group members, then returns that
        /// object's "Manager" value. Returns null when the manager is not among the members.
        /// </summary>
        private static string GetManagerOfManager(IDictionary<string, Collection<PSObject>> groupsMembers, string managerDN)
        {
            var managerObject = GetManagerObject(groupsMembers, managerDN);

            return managerObject == null ? null : GetValueFromObject(managerObject, "Manager");
        }

        /// <summary>
        /// Same as the Collection overload, for members held in IList.
        /// </summary>
        private static string GetManagerOfManager(IDictionary<string, IList<PSObject>> groupsMembers, string managerDN)
        {
            var managerObject = GetManagerObject(groupsMembers, managerDN);

            return managerObject == null ? null : GetValueFromObject(managerObject, "Manager");
        }

        /// <summary>
        /// Linear scan over every member of every group, matching DistinguishedName
        /// case-insensitively. The first match found in dictionary order is returned.
        /// </summary>
        private static PSObject GetManagerObject(IDictionary<string, Collection<PSObject>> groupsMembers, string managerDN)
        {
            foreach (var item in groupsMembers)
            {
                var keyvalue = item.Key;
                var groupMembers = item.Value;

                if (groupMembers.Count == 0)
                    continue;

                foreach (var memberObj in groupMembers)
                {
                    var memberDN = GetValueFromObject(memberObj, "DistinguishedName");

                    if (StringComparer.OrdinalIgnoreCase.Compare(memberDN, managerDN) == 0)
                    {
                        return memberObj;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan as the Collection overload.
        /// </summary>
        private static PSObject GetManagerObject(IDictionary<string, IList<PSObject>> groupsMembers, string managerDN)
        {
            foreach (var item in groupsMembers)
            {
                var groupMembers = item.Value;

                if (groupMembers.Count == 0)
                    continue;

                foreach (var memberObj in groupMembers)
                {
                    var memberDN = GetValueFromObject(memberObj, "DistinguishedName");

                    if (StringComparer.OrdinalIgnoreCase.Compare(memberDN, managerDN) == 0)
                    {
                        return memberObj;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only an explicit Yes enables cleanup. A null rule, null settings or any other value
        /// gives false.
        /// </summary>
        private static bool GetCleanupEmptyGroups(PSFamilyGroupPolicyRule familyGroupRule)
        {
            if (familyGroupRule == null)
                return false;

            return familyGroupRule.FamilySettings?.CleanupEmptyGroups == YesOrNoEnum.Yes;
        }

        /// <summary>
        /// A value counts as a PowerShell script block only when its first character is "{".
        /// Leading whitespace is not trimmed here, so " {x}" is treated as plain text.
        /// </summary>
        private static bool IsScript(string stringValue)
        {
            if (stringValue == null)
                return false;

            return stringValue.StartsWith("{");
        }

        static string GetGroupName(PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string keyVal)
        {
            // FamilySettings is dereferenced without a null check, so a rule without settings
            // throws here. The same holds for the display-name and pre-2000-name variants below.
            var groupNameTemplate = familyGroupRule.FamilySettings.GroupNameTemplate;

            return GetGroupName(session, familyGroupRule, keyVal, groupNameTemplate);
        }

        private static string GetGroupDisplayName(PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string keyVal)
        {
            var groupNameTemplate = familyGroupRule.FamilySettings.GroupDisplayNameTemplate;

            return GetGroupName(session, familyGroupRule, keyVal, groupNameTemplate);
        }

        private static string GetGroupName2000(PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string keyVal)
        {
            var groupNameTemplate = familyGroupRule.FamilySettings.GroupName2000Template;

            return GetGroupName(session, familyGroupRule, keyVal, groupNameTemplate);
        }

        // Resolves group name
        static string GetGroupName(PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string keyVal, string groupNameTemplate)
        {
            // Resolves a name from a template. The template is expanded first. A script template
            // is evaluated against the key value; any other template is returned as-is with no
            // substitution of keyVal.
            PolicyManagerWindowsService.GetLog().Trace("[GetGroupName] groupNameTemplate: {0}", groupNameTemplate);

            var gneratedExpressionValue = GetGenerationExpressionValue(groupNameTemplate);
            string groupName = null;

            if (IsScript(gneratedExpressionValue))
            {
                var scriptObject = new PSObject();

                // Only FamilySettings is null-checked; FamilyGroupTemplate is dereferenced
                // directly.
                var groupAttributeName = familyGroupRule?.FamilySettings?.FamilyGroupTemplate.AttributeName;

                // When grouping is by Manager, the key value identifies the manager. That manager
                // is looked up so the script can read the manager's attributes. If the lookup
                // returns nothing, the empty object is kept.
                if (StringComparer.OrdinalIgnoreCase.Compare(groupAttributeName, "Manager") == 0 &&
                    !string.IsNullOrWhiteSpace(keyVal))
                {
                    string managerDN = null;

                    // Obtain the manager data adn put it into the scriptObject
                    var managerDN_Id = keyVal;
                    // The out argument receives the lookup's joined error text and is not read
                    // afterwards.
                    scriptObject = GetManagerObject(session, familyGroupRule, managerDN_Id, out managerDN) ?? scriptObject;
                }

                var trimmedExpression = gneratedExpressionValue.Trim();
                // Strips the outer braces. "{ 'G-' + $_.GroupByPropertyValue }" becomes " 'G-' +
                // $_.GroupByPropertyValue ". If there is no closing brace, only the leading "{" is
                // removed.
                gneratedExpressionValue = trimmedExpression.Substring(1, trimmedExpression.Length - (trimmedExpression.EndsWith("}") ? 2 : 1));
                PolicyManagerWindowsService.GetLog().Trace("[GetGroupName] groupNameTemplateScript: {0}", gneratedExpressionValue);

                string propName; string propVal;
                propName = "FamilyGroupName"; propVal = familyGroupRule.Name;
                // These note properties are what the script reads through $_.FamilyGroupName,
                // $_.GroupByPropertyName and $_.GroupByPropertyValue.
                scriptObject.Properties.Add(new PSNoteProperty(propName, propVal));
                PolicyManagerWindowsService.GetLog().Trace("{0}: {1}", propName, propVal);

                propName = "GroupByPropertyName"; propVal = familyGroupRule?.FamilySettings?.FamilyGroupTemplate?.AttributeName;
                scriptObject.Properties.Add(new PSNoteProperty(propName, propVal));
                PolicyManagerWindowsService.GetLog().Trace("{0}: {1}", propName, propVal);

                propName = "GroupByPropertyValue"; propVal = keyVal;
                scriptObject.Properties.Add(new PSNoteProperty(propName, propVal));
                PolicyManagerWindowsService.GetLog().Trace("{0}: {1}", propName, propVal);

                var psHost = session.GetPowerShell();

                psHost.Commands.Clear();

                if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                // The variable must be set before the script runs, because the script pipes
                // $ScriptObject into ForEach-Object.
                psHost.Runspace.SessionStateProxy.SetVariable("ScriptObject", scriptObject);

                // Inside ForEach-Object, $_ is the prepared object. With keyVal "Sales" and the
                // expression "'grp-' + $_.GroupByPropertyValue", $res ends up as "grp-Sales",
                // which is then emitted as the single output.
                var scriptSt = $"$res = null; $ScriptObject | %{{ $res = {gneratedExpressionValue} }}; $res";

                // Gives null when the script yields no output, several outputs or throws. A
                // non-string output makes this cast throw InvalidCastException.
                groupName = (string)ExecuteScript(psHost, scriptSt)?.BaseObject;
                PolicyManagerWindowsService.GetLog().Trace("[GetGroupName] groupName: {0}", groupName);
            }
            else
            {
                groupName = gneratedExpressionValue;
            }

            return groupName;
        }


        /// <summary>
        /// Calls the extension's GetADAccountDN function with no arguments. Returns its
        /// "ADAccountDN" string and hands back the raw "ADAccount" value through the out parameter.
        /// Errors are joined with commas and logged, but not returned to the caller.
        /// </summary>
        static string GetADAccountDN(PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, out object adAccount)
        {
            PolicyManagerWindowsService.GetLog().Trace("[GetADAccountDN]");

            adAccount = null;
            object result = null;
            string resultError = null;

            PowerShell psHost = session.GetPowerShell();
            psHost.Commands.Clear();
            if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();

            var getADAccountDNFuncName = session.FixedNames[familyGroupRule.TargetExtension].GetADAccountDN;
            // A missing function name is only logged. The method then returns null, and adAccount
            // stays null.
            if (string.IsNullOrWhiteSpace(getADAccountDNFuncName))
            {
                PolicyManagerWindowsService.GetLog().Trace("{0} functon wasn't found.", getADAccountDNFuncName);
                return null;
            }

            psHost.AddCommand(getADAccountDNFuncName);
            Collection<PSObject> results = null;

            results = psHost.Invoke();
            if (results.Count == 1 &&
                results[0].BaseObject is Hashtable)
            {
                var htGetADAccountDN = (Hashtable)results[0].BaseObject;

                string resultErrorsAsString = string.Empty;
                var resultErrors = htGetADAccountDN["Errors"] as System.Collections.IEnumerable;
                if (resultErrors != null)
                {
                    var resultErrorsArr = resultErrors.Cast<object>().Select(e => e.ToString()).ToArray();
                    resultErrorsAsString = string.Join(",", resultErrorsArr);
                    if (!string.IsNullOrWhiteSpace(resultErrorsAsString))
                    {
                        // The error stream is cleared once the errors have been captured from the
                        // Hashtable, so later calls on the same instance start clean.
                        if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                        resultError = resultErrorsAsString;

                        PolicyManagerWindowsService.GetLog().Trace("[GetADAccountDN] error: {0}", resultError);
                    }
                }

                // A value that is not a string becomes null instead of throwing.
                result = htGetADAccountDN?["ADAccountDN"] as string;
                adAccount = htGetADAccountDN?["ADAccount"];
            }

            PolicyManagerWindowsService.GetLog().Trace("[GetADAccountDN] GetADAccountDN: {0}, error: {1}", result, resultError);
            return (string)result;
        }

        /// <summary>
        /// Calls the extension's LookupMemberObject function with objectId and returns the
        /// "LookupedObject" entry. Its errors are joined with commas into the out parameter.
        /// Returns null when the function is not configured, the output is not a single Hashtable
        /// or the entry is not a PSObject.
        /// </summary>
        private static PSObject GetManagerObject(PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string objectId, out string error)
        {
            PolicyManagerWindowsService.GetLog().Trace("[GetManagerObject] objectId: {0}", objectId);
            PSObject result = null;
            error = null;

            PowerShell psHost = session.GetPowerShell();
            psHost.Commands.Clear();
            if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();

            var lookupMemberObjectFuncName = session.FixedNames[familyGroupRule.TargetExtension].LookupMemberObject;
            if (string.IsNullOrWhiteSpace(lookupMemberObjectFuncName))
            {
                PolicyManagerWindowsService.GetLog().Trace("{0} functon wasn't found.", lookupMemberObjectFuncName);
                return null;
            }
            psHost.AddCommand(lookupMemberObjectFuncName).AddArgument(objectId);

            Collection<PSObject> results = null;
            results = psHost.Invoke();
            if (results.Count == 1 &&
                results[0].BaseObject is Hashtable)
            {
                var htGetADAccountDN = (Hashtable)results[0].BaseObject;
                string resultErrorsAsString = string.Empty;
                var resultErrors = htGetADAccountDN["Errors"] as System.Collections.IEnumerable;
                if (resultErrors != null)
                {
                    var resultErrorsArr = resultErrors.Cast<object>().Select(e => e.ToString()).ToArray();
                    resultErrorsAsString = string.Join(",", resultErrorsArr);
                    if (!string.IsNullOrWhiteSpace(resultErrorsAsString))
                    {
                        if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                        error = resultErrorsAsString;
                        PolicyManagerWindowsService.GetLog().Trace("[GetManagerObject] error: {0}", error);
                    }
                }

                result = htGetADAccountDN?["LookupedObject"] as PSObject;
            }

            return result;
        }

        /// <summary>
        /// Commands are cleared before and after the run so the script does not remain queued on
        /// the instance. Only a single output is returned; zero or several outputs give null.
        /// Exceptions are logged and swallowed, also giving null. Non-terminating PowerShell errors
        /// do not throw and go to the error stream.
        /// </summary>
        private static PSObject ExecuteScript(PowerShell psHost, string scriptString)
        {
            var scriptSt = scriptString;

            PolicyManagerWindowsService.GetLog().Trace("[ExecuteScript] {0}", scriptSt);

            try
            {
                psHost.Commands.Clear();

                psHost.AddScript(scriptSt);
                var results = psHost.Invoke();
                psHost.Commands.Clear();

                if (results.Count == 1)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[ExecuteScript]>>: {0}", results[0].BaseObject?.ToString());

                    return results[0];
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "[ExecuteScript]>>");
            }


            return null;
        }

        private static string GetGroupAttributeValue(string groupId, string attrName,
            IDictionary<string, PSObject> newGroups, IDictionary<string, PSObject> existingGroups)
        {
            // A group found in newGroups wins over one in existingGroups under the same id. If
            // neither holds the id, null is passed as the object.
            return GetValueFromObject(newGroups.ContainsKey(groupId) ? newGroups[groupId] :
                existingGroups.ContainsKey(groupId) ? existingGroups[groupId] : null,
                attrName);
        }

        /// <summary>
        /// Converts a stored GenerationExpresionRule XML template into a PowerShell expression.
        /// Blank input and any text without that element are returned unchanged.
        /// </summary>
        static string GetGenerationExpressionValue(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return expression;

            // The search is ordinal and case-sensitive. It accepts either an opening tag followed
            // by a space or the empty self-closing tag.
            if (expression.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                expression.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
            {
                try
                {
                    // Line breaks are removed before parsing. A parse or conversion failure is
                    // swallowed, and the raw expression is then returned below.
                    GenerationExpresionRule rule = GenerationExpresionRule.FromXml(expression.Trim().Replace("\r", "").Replace("\n", ""));
                    return rule.GetGenerationExpression(GeneretionExpressionOutputType.Powershell);
                }
                catch
                {
                }
            }

            return expression;
        }

        /// <summary>
        /// Returns the recorded status for the member. When there is no status map or no entry for
        /// the member, FGStatuses.OK is used as the default.
        /// </summary>
        private static string GetMembershipStatus(GroupInfo groupInfo, string memberId)
        {
            if (groupInfo?.MembershipStatus != null && groupInfo.MembershipStatus.TryGetValue(memberId, out string status))
            {
                return status;
            }

            return FGStatuses.OK;
        }
    }
}
