/*
 * Builds and applies the per-value groups of a family group rule. Candidate keys come from stored
 * virtual attributes whose values contain the rule id, and each key with exactly one value becomes
 * an FGKeyInfo. Directory objects are bucketed by one attribute value. The value first goes
 * through an optional transformation map and then an exclude list, both parsed from
 * semicolon-separated rule settings. Members are added and groups removed by running command names
 * looked up per target extension in the session's PowerShell instance, whose command list and
 * error stream are cleared before each run. The property and parameter builders turn rule settings
 * plus a key value into name, account, owner and mail fields.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

namespace Cyverex.PolicyManager.FamilyGroups
{
	internal static partial class GroupEngineFGs
	{
		#region Methods      
		/// <summary>
		/// Returns the full value list of every key where at least one value contains fgRuleId,
		/// keyed case-insensitively. Every value under such a key is kept, not just the matching
		/// one, so a caller sees all values stored under it. With fgRuleId null no key matches and
		/// the result is empty.
		/// </summary>
		private static Dictionary<string, List<VaData>> GetVAsForFG(PSGenericSession session, VaSystemEnum vaSystem, string fgRuleId)
		{
			var vaAttrs = session.DbManager.SearchForPresentVirtualAttributes(new string[] { "csvaFamilyGroup " }, vaSystem);
			PolicyManagerWindowsService.GetLog().Trace("[GetVAsForFG] vaAttrs.Count: {0}", vaAttrs?.Count.ToString() ?? "null");

			var vaAttrsOut = new Dictionary<string, List<VaData>>(StringComparer.OrdinalIgnoreCase);
			foreach (var key in vaAttrs.Keys)
			{
				var vals = vaAttrs[key];
				// valsString feeds only the trace line after the inner loop; for example, values
				// "a" and "b" give "a; b; ".
				string valsString = "";
				foreach (var va in vals)
				{
					var valStr = va.ValueStr;
					valsString += valStr + "; ";
					// The rule id is matched as an ordinal substring of any value, not as an exact
					// match. A key whose values contain the id more than once keeps a single entry.
					if (fgRuleId != null && valStr != null && valStr.IndexOf(fgRuleId) != -1)
					{
						PolicyManagerWindowsService.GetLog().Trace("[GetVAsForFG] FOUND!!! fgRuleId: {0}, key: {1}, val: {2}", fgRuleId, key, valStr);
						vaAttrsOut[key] = vals;
					}
					PolicyManagerWindowsService.GetLog().Trace("[VA]fgGroupId: {0}, AttrId: {1}, AttrName: {2}, Type: {3}, ValueStr: {4}, ", key, va.AttrId, va.AttrName, va.Type, va.ValueStr);
				}
				PolicyManagerWindowsService.GetLog().Trace("[GetVAsForFG] [All results] key: {0}, valsString: {1}", key, valsString);
			}
			PolicyManagerWindowsService.GetLog().Trace("[GetVAsForFG] vaAttrsOut.Count: {0}", vaAttrsOut?.Count.ToString() ?? "null");

			return vaAttrsOut;
		}

		/// <summary>
		/// Keeps only keys whose value list has exactly one entry, so a key with zero or several
		/// values yields no group. Add cannot meet a duplicate here, because the source dictionary
		/// uses the same case-insensitive comparer and so already has unique keys.
		/// </summary>
		internal static Dictionary<string, FGKeyInfo> GetGroupsForFGFromVAs(PSGenericSession session, VaSystemEnum vaSystem, string fgRuleId)
		{
			var vaAttrs = GetVAsForFG(session, vaSystem, fgRuleId);
			var dict = new Dictionary<string, FGKeyInfo>(StringComparer.OrdinalIgnoreCase);
			foreach (var key in vaAttrs.Keys)
			{
				var vals = vaAttrs[key];
				if (vals != null && vals.Count == 1)
				{
					var keyInfo = FGKeyInfo.FromVaData(vals[0]);
					dict.Add(key, keyInfo);
				}
			}
			return dict;
		}

		/// <summary>
		/// A null object gives null without calling the helper; otherwise the named attribute is
		/// read as a string through ADInfoHeleper.
		/// </summary>
		internal static string GetValueFromObject(PSObject obj, string attrName)
		{
			if (obj == null)
				return null;

			var attrVal = ADInfoHeleper.GetPropValueAsString(obj, attrName);

			return attrVal;
		}

		/// <summary>
		/// Parses ValuesTransformation as ';'-separated entries of the form "from~to". Example:
		/// "HR~Human Resources; IT" maps "HR" to "Human Resources" and "IT" to itself. Keys are
		/// trimmed and compared case-insensitively, and the first entry for a key wins. An entry
		/// with more than one '~' maps to itself, since only a two-part split takes the second
		/// part. A trailing ';' adds an empty key mapped to empty. Blank settings return null, so
		/// DoTransformation passes values through unchanged.
		/// </summary>
		internal static Dictionary<string, string> GetTransformationMap(PSFamilyGroupPolicyRule familyGroupRule)
		{
			var transformation = familyGroupRule?.FamilySettings?.ValuesTransformation;
			if (string.IsNullOrWhiteSpace(transformation))
				return null;

			var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var pairs = transformation.Split(';');
			foreach (var pair in pairs)
			{
				var values = pair.Split('~');
				var key = values[0].Trim();
				var val = values.Length == 2 ? values[1].Trim() : key;
				if (!map.Keys.Contains(key))
				{
					map.Add(key, val);
				}
			}

			return map;
		}

		/// <summary>
		/// Splits ValuesToExclude on ';' and trims each item, upper-casing the whole string first
		/// by default. Example: " hr; it " gives "HR" and "IT". Blank settings return null.
		/// GetMembsets compares case-insensitively, so the upper-casing does not change which
		/// values it excludes.
		/// </summary>
		internal static string[] GetValuesForExclude(PSFamilyGroupPolicyRule familyGroupRule, bool toUpper = true)
		{
			var valuesToExclude = familyGroupRule?.FamilySettings?.ValuesToExclude;
			if (string.IsNullOrWhiteSpace(valuesToExclude)) return null;
			if (toUpper)
			{
				valuesToExclude = valuesToExclude.Trim().ToUpper();
			}
			var array = valuesToExclude.Split(';');
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = array[i].Trim();
			}

			return array;
		}

		/// <summary>
		/// Reads the attribute named by the rule's family group template. The rule, its
		/// FamilySettings and that template must all be non-null here or this throws.
		/// </summary>
		internal static string GetValueFromObject(PSObject obj, PSFamilyGroupPolicyRule familyGroupRule)
		{
			var attrName = familyGroupRule.FamilySettings.FamilyGroupTemplate.AttributeName;
			var attrVal = GetValueFromObject(obj, attrName);
			return attrVal;
		}

		/// <summary>
		/// Returns the mapped value only on a key hit under the map's own comparer; a miss, a null
		/// map or a null value returns attrVal unchanged.
		/// </summary>
		internal static string DoTransformation(string attrVal, IDictionary<string, string> transformationMap)
		{
			if (transformationMap == null || attrVal == null)
				return attrVal;

			if (!transformationMap.ContainsKey(attrVal))
				return attrVal;

			var result = transformationMap[attrVal];
			PolicyManagerWindowsService.GetLog().Trace("[DoTransformation] {0} => {1}", attrVal, result);
			return result;
		}

		/// <summary>
		/// Splits resultSet into buckets keyed by the transformed attribute value. Keys compare
		/// case-insensitively, so "Sales" and "SALES" share one bucket, keyed by the first spelling
		/// seen. Excluded values go to the caller's membSetsExcluded instead, which must be
		/// non-null whenever a value is excluded and keeps entries from earlier calls.
		/// Transformation runs before exclusion, so the exclude list must hold transformed values.
		/// Example: with map "HR~Human Resources" and exclude "HUMAN RESOURCES", an object whose
		/// value is "hr" lands in membSetsExcluded.
		/// </summary>
		internal static Dictionary<string, IList<PSObject>> GetMembsets(Collection<PSObject> resultSet, PSFamilyGroupPolicyRule familyGroupRule,
		string[] valuesToExclude,
		IDictionary<string, string> transformationMap,
		ref IDictionary<string, IList<PSObject>> membSetsExcluded)
		{
			var createGroupForNullValue = familyGroupRule.FamilySettings.CreateGroupForNullValue == YesOrNoEnum.Yes;
			var membSets = new Dictionary<string, IList<PSObject>>(StringComparer.OrdinalIgnoreCase);
			foreach (var obj in resultSet)
			{
				var attrVal = GetValueFromObject(obj, familyGroupRule);
				attrVal = DoTransformation(attrVal, transformationMap);
				// Blank values survive only when CreateGroupForNullValue is Yes. They are then
				// grouped under their own key, with a null value grouped under the empty key.
				if (string.IsNullOrWhiteSpace(attrVal) && !createGroupForNullValue)
				{
					PolicyManagerWindowsService.GetLog().Trace("[GetMembsets] Null or empty value skipped.");
					continue;
				}
				// Past the blank check, null becomes "" so it can serve as a dictionary key.
				// Whitespace-only values keep their spaces and form their own bucket.
				attrVal = attrVal ?? string.Empty;
				if (valuesToExclude != null && valuesToExclude.Contains(attrVal, StringComparer.OrdinalIgnoreCase))
				{
					PolicyManagerWindowsService.GetLog().Trace("[GetMembsets] Value {0} skipped. It found in 'Exclude these values' setting.", attrVal);
					IList<PSObject> subset;

					if (membSetsExcluded.ContainsKey(attrVal))
					{
						subset = membSetsExcluded[attrVal];
					}
					else
					{
						subset = new List<PSObject>();
						membSetsExcluded.Add(attrVal, subset);
					}
					subset.Add(obj);

					continue;
				}

				IList<PSObject> resSubset = null;
				if (membSets.ContainsKey(attrVal))
				{
					resSubset = membSets[attrVal];
				}
				else
				{
					resSubset = new List<PSObject>();
					membSets.Add(attrVal, resSubset);
				}
				resSubset.Add(obj);
			}
			return membSets;
		}

		/// <summary>
		/// Adds resultSetAdd to groupId through the extension's AddConstructedGroupMembers command
		/// and returns the input objects the command reports as added. The command must return
		/// exactly one Hashtable, or this throws. Its "Errors" items are joined with commas into
		/// error. Each "Added" item is matched against the objects' DistinguishedName for Active
		/// Directory targets and their Id otherwise. allAdded grows by the number of reported
		/// items, counting even those that match no input object. Empty input returns null with
		/// error null.
		/// </summary>
		internal static Collection<PSObject> AddMembersToGroup(string groupId,
		IList<PSObject> resultSetAdd, PSGenericSession session, PSGroupPolicyRule retPolicy, ref int allAdded, out string error)
		{
			error = null;
			var adds = new Collection<PSObject>(resultSetAdd);
			if (!resultSetAdd.Any()) return null;

			var powerShell = session.GetPowerShell();
			powerShell.Commands.Clear();
			powerShell.Streams.Error?.Clear();

			var idProperty =
				retPolicy.TargetExtension == AllExts.ActiveDirectory
					? "DistinguishedName"
					: "Id";
			var addConstructedGroupMembersPsCommand = session.FixedNames[retPolicy.TargetExtension].AddConstructedGroupMembers;
			PolicyManagerWindowsService.GetLog().Trace("Add-ConstructedGroupMember >>Command:{0}", addConstructedGroupMembersPsCommand);

			powerShell.AddCommand(addConstructedGroupMembersPsCommand)
				.AddArgument(groupId).AddArgument(resultSetAdd);
			PolicyManagerWindowsService.GetLog().Trace("Incremental update Invoke>>");

			var results = powerShell.Invoke();
			var addedObjects = new Collection<PSObject>();
			if (results != null && results.Count == 1 && results[0].BaseObject is Hashtable)
			{
				var hashTab = (Hashtable)results[0].BaseObject;
				var errors = PsValueUtils.GetEnumerable(hashTab["Errors"]);
				var added = PsValueUtils.GetEnumerable(hashTab["Added"]);
				if (errors != null)
				{
					var errorsArr = errors.Cast<object>().Select(e => e.ToString()).ToArray();
					var errorsStr = string.Join(",", errorsArr);
					if (!string.IsNullOrWhiteSpace(errorsStr))
					{
						powerShell.Streams.Error?.Clear();
						error = errorsStr;
						PolicyManagerWindowsService.GetLog().Trace("[GetManagerObject] error: {0}", error);
					}
				}
				if (added != null)
				{
					var addedStrings = added.Cast<object>().Select(e => e.ToString()).ToList();
					foreach (var objStr in addedStrings)
					{
						// Linear search for each reported id, so the cost is reported count times
						// input size. The first object whose id is ordinally equal wins.
						foreach (PSObject obj in adds)
						{
							if (GetValueFromObject(obj, idProperty) == objStr)
							{
								addedObjects.Add(obj);
								break;
							}
						}
					}
					allAdded += addedStrings.Count;
				}
			}
			else
				throw new Exception("Add-ConstructedGroupMember function failed.");
			return addedObjects;
		}

		/// <summary>
		/// Runs the same command but does no parsing: it returns the raw invocation results, or
		/// null for empty input, and callers must interpret the output themselves.
		/// </summary>
		internal static Collection<PSObject> AddMembersToGroup(string groupId,
		Collection<PSObject> resultSetAdd, PSGenericSession session, PSGroupPolicyRule retPolicy)
		{
			if (!resultSetAdd.Any()) return null;

			var powerShell = session.GetPowerShell();
			powerShell.Commands.Clear();
			powerShell.Streams.Error?.Clear();

			var addConstructedGroupMembersPsCommand = session.FixedNames[retPolicy.TargetExtension].AddConstructedGroupMembers;
			PolicyManagerWindowsService.GetLog().Trace("Add-ConstructedGroupMember >>Command:{0}", addConstructedGroupMembersPsCommand);

			powerShell.AddCommand(addConstructedGroupMembersPsCommand)
				.AddArgument(groupId).AddArgument(resultSetAdd);
			PolicyManagerWindowsService.GetLog().Trace("Incremental update Invoke>>");

			return powerShell.Invoke();
		}

		/// <summary>
		/// Runs the extension's RemoveConstructedGroup command for groupId, throwing when no
		/// command name is configured. A first result whose base object is a string becomes error;
		/// any other output leaves error null.
		/// </summary>
		internal static void RemoveGroup(string groupId, PSGenericSession session, PSGroupPolicyRule retPolicy,
		out string error)
		{
			error = null;

			var powerShell = session.GetPowerShell();
			powerShell.Commands.Clear();
			powerShell.Streams.Error?.Clear();

			var removeConstructedGroupPsCommand = session.FixedNames[retPolicy.TargetExtension].RemoveConstructedGroup;
			if (string.IsNullOrWhiteSpace(removeConstructedGroupPsCommand))
				throw new Exception("Remove-ConstructedGroup functon wasn't found.");

			PolicyManagerWindowsService.GetLog().Trace("Remove-ConstructedGroupMember >>Command:{0}", removeConstructedGroupPsCommand);

			powerShell.AddCommand(removeConstructedGroupPsCommand)
				.AddArgument(groupId);

			PolicyManagerWindowsService.GetLog().Trace("Invoke>>");

			var results = powerShell.Invoke();
			var errorResult = results.FirstOrDefault();
			if (errorResult != null && errorResult.BaseObject is string err)
			{
				error = err;
			}
		}
		
		/// <summary>
		/// Builds a GroupProperties map for an Active Directory family group from rule settings and
		/// the key's value. DisplayName and SamAccountName fall back to the computed Name when
		/// their templates resolve to "SetToGroupName" in any letter case.
		/// </summary>
		private static GroupProperties GetADGroupPropertiesByFgGroupInfo(string groupId, FGKeyInfo keyInfo, PSGenericSession session,
					PSFamilyGroupPolicyRule familyGroupRule, FGExecutionContext execContext)
		{

			var connAccount = execContext.CAExtAccountId;
			// AD_DefaultDomain is read from the session runspace and used only when the email
			// suffix equals the default-domain placeholder.
			var defAdDomain = (string)session.GetPowerShell().Runspace.SessionStateProxy.GetVariable("AD_DefaultDomain");
			var keyVal = keyInfo.KeyValue;

			var groupProperties = new GroupProperties();
			var propName = "Name";
			var name = GetGroupName(session, familyGroupRule, keyVal);
			groupProperties[propName] = name;

			propName = "DisplayName";
			var displayName = GetGroupDisplayName(session, familyGroupRule, keyVal);
			displayName = StringComparer.OrdinalIgnoreCase.Compare(displayName, "SetToGroupName") == 0 ? name : displayName;
			groupProperties[propName] = displayName;

			propName = "SamAccountName";
			var samAccountName = GetGroupName2000(session, familyGroupRule, keyVal);
			samAccountName = StringComparer.OrdinalIgnoreCase.Compare(samAccountName, "SetToGroupName") == 0 ? name : samAccountName;
			samAccountName = ExcludeInvalidSymbols(samAccountName, false, MaxADobjectLengths.MaxsAMAcCountName_256,
																	maxLtngth256CharsWarning, true);
			groupProperties[propName] = samAccountName;

			propName = "Description";
			var groupsDescription = familyGroupRule?.FamilySettings?.GroupsDescription;
			groupProperties[propName] = groupsDescription;

			propName = "Info";
			var groupsNotes = familyGroupRule?.FamilySettings?.GroupsNotes;
			groupProperties[propName] = groupsNotes;

			// The default-connection placeholder becomes the context's account id. The manager
			// placeholder becomes the key value only when the key is the manager attribute;
			// otherwise the placeholder text stays. A null key value there yields the
			// default-connection placeholder text, not an account.
			propName = "ManagedBy";
			var groupsOwner = familyGroupRule?.FamilySettings?.GroupsOwner;
			if (groupsOwner == FGDefaultValues.DefaultConnectionAccount)
			{
				groupsOwner = connAccount;
			}
			if (groupsOwner == FGDefaultValues.ManagerAccount && keyInfo.KeyName == FGDefaultValues.Manager)
			{
				groupsOwner = keyInfo?.KeyValue ?? FGDefaultValues.DefaultConnectionAccount;
			}
			groupProperties[propName] = groupsOwner;

			var typeOfGroup = familyGroupRule.FamilySettings?.TypeOfGroup;

			// Mail fields are set only for distribution and mail-enabled security types; other
			// types get just the base fields above.
			if (typeOfGroup == AllGroupTypes.ADDistributionGroups || typeOfGroup == AllGroupTypes.ADMeSecurityGroups)
			{
				propName = "PrimarySmtpAddress";

				var groupEmailPrefixTemplate = familyGroupRule?.FamilySettings?.GroupEmailPrefixTemplate;
				string prefix;
				if (groupEmailPrefixTemplate == FGDefaultValues.SetToGroupName)
				{
					prefix = name;
				}
				else
				{
					prefix = GetGroupName(session, familyGroupRule, keyVal, groupEmailPrefixTemplate);
				}

				prefix = ExcludeInvalidSymbols(prefix, true, MaxADobjectLengths.MaxGroupEmailPrefix_256,
					maxLtngth256CharsWarning, true);

				var mail = familyGroupRule?.FamilySettings?.GroupEmailSuffix;
				mail = mail == FGDefaultValues.DefaultADDomain ? defAdDomain : mail;
				// Prefix and suffix are joined with '@'; a null suffix leaves nothing after the
				// '@'.
				mail = string.Format("{0}@{1}", prefix, mail);
				groupProperties[propName] = mail;

				propName = "Alias";
				var groupAliasTemplate = familyGroupRule?.FamilySettings?.GroupAliasTemplate;
				string alias;
				// The alias follows the name or the prefix whenever the alias template says so,
				// and groupAliasTemplate is used as a name template otherwise.
				if (groupAliasTemplate == FGDefaultValues.SetToGroupName)
				{
					alias = name;
				}
				else if (groupAliasTemplate == FGDefaultValues.SetToGroupEmailPrefix)
				{
					alias = prefix;
				}
				else
				{
					alias = GetGroupName(session, familyGroupRule, keyVal, groupAliasTemplate);
				}
				alias = ExcludeInvalidSymbols(alias, true, MaxADobjectLengths.MaxGroupEmailAliasLength_256,
					maxLtngth256CharsWarning, true);
				groupProperties[propName] = alias;

				propName = "HiddenFromAddressListsEnabled";
				// Flags are stored as "True" or "False" text. A missing setting compares unequal
				// to Yes and gives "False".
				var hidden = (familyGroupRule?.FamilySettings?.HideFromGAL == YesOrNoEnum.Yes).ToString();
				groupProperties[propName] = hidden;

				propName = "MemberJoinRestriction";
				// The join setting becomes a MemberJoinRestriction member name, or null when no
				// member matches its value; the leave setting below works the same way.
				var joinRestriction = Enum.GetName(typeof(MemberJoinRestriction), familyGroupRule?.FamilySettings?.JoinGroup);
				groupProperties[propName] = joinRestriction;

				propName = "MemberDepartRestriction";
				var leaveRestriction = Enum.GetName(typeof(MemberDepartRestriction), familyGroupRule?.FamilySettings?.LeaveGroup);
				groupProperties[propName] = leaveRestriction;

				propName = "RequireSenderAuthenticationEnabled";
				// Inverted flag: allowing external senders gives "False", and anything else,
				// including a missing setting, gives "True".
				var requireSenderAuthentication = (familyGroupRule?.FamilySettings?.AllowExternalSenders != YesOrNoEnum.Yes).ToString();
				groupProperties[propName] = requireSenderAuthentication;
			}

			return groupProperties;
		}

		/// <summary>
		/// Office 365 variant: DisplayName is set to the computed group name. Every
		/// BuildGroupParameters entry is then copied in, overwriting any equal key, with bool
		/// values stored as text.
		/// </summary>
		private static GroupProperties GetO365GroupPropertiesByFgGroupInfo(string groupId, FGKeyInfo keyInfo, PSGenericSession session,
			PSFamilyGroupPolicyRule familyGroupRule, FGExecutionContext execContext)
		{
			var defAdDomain = (string)session.GetPowerShell().Runspace.SessionStateProxy.GetVariable("AD_DefaultDomain");
			var keyVal = keyInfo.KeyValue;

			var groupProperties = new GroupProperties();
			var propName = "DisplayName";
			var name = GetGroupName(session, familyGroupRule, keyVal);
			groupProperties[propName] = name;

			var groupParameters = BuildGroupParameters(keyVal, session, familyGroupRule, name, execContext);
			foreach (DictionaryEntry entry in groupParameters)
			{
				var key = (string)entry.Key;
				var val = entry.Value;
				if (val is bool)
				{
					val = val.ToString();
				}
				groupProperties[key] = val;
			}

			return groupProperties;
		}

		/// <summary>
		/// Builds the parameter Hashtable for creating an AD group; blank values are left out, so
		/// only set parameters reach the command. A null name defaults to the rule name, a dash and
		/// keyVal, so rule "Dept" with key "HR" gives "Dept-HR". Both owner placeholders resolve to
		/// execContext.CAExtAccount, except that the manager placeholder uses keyVal when it is not
		/// blank.
		/// </summary>
		internal static Hashtable BuildADGroupParameters(string keyVal, PSGenericSession session,
					PSFamilyGroupPolicyRule familyGroupRule, string name, FGExecutionContext execContext)
		{
			var adDomain = execContext.ADDefaultDomain;
			name = name ?? string.Concat(familyGroupRule.Name, "-", keyVal);

			var displayName = name;
			var description = familyGroupRule.FamilySettings.GroupsDescription;
			var groupsNotes = familyGroupRule.FamilySettings.GroupsNotes;
			var path = familyGroupRule.FamilySettings.CreateGroupsIn;
			var samAccountName = familyGroupRule.FamilySettings.GroupName2000Template;
			if (samAccountName == "SetToGroupName")
			{
				samAccountName = name;
			}
			else
			{
				samAccountName = GetGroupName(session, familyGroupRule, keyVal, samAccountName);
			}
			samAccountName = ExcludeInvalidSymbols(samAccountName, false, MaxADobjectLengths.MaxsAMAcCountName_256,
																	maxLtngth256CharsWarning, true);
			var typeOfGroup = familyGroupRule.FamilySettings.TypeOfGroup;
			var groupCategory = AllGroupCategories.GetGroupCategoryByType(typeOfGroup);
			var groupScope = familyGroupRule.FamilySettings.GroupScope.ToString();
			// mailEnabled holds only for the mail-enabled security type, which picks Type
			// "Security" below; distribution groups get "Distribution".
			var mailEnabled = familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.ADMeSecurityGroups;
			var groupsOwner = familyGroupRule.FamilySettings.GroupsOwner;
			object managedBy = groupsOwner;
			if (groupsOwner == FGDefaultValues.DefaultConnectionAccount)
			{
				managedBy = execContext.CAExtAccount;
			}
			if (groupsOwner == FGDefaultValues.ManagerAccount)
			{
				managedBy = string.IsNullOrWhiteSpace(keyVal) ? execContext.CAExtAccount : keyVal;
			}

			PolicyManagerWindowsService.GetLog().Trace("CreateGroup name: {0}, displayName: {1}, description: {2}, path: {3}, groupCategory: {4}, groupScope: {5}", name, displayName, description, path, groupCategory, groupScope);
			var parameters = new Hashtable();
			if (!string.IsNullOrWhiteSpace(name)) parameters.Add("Name", name);
			if (!string.IsNullOrWhiteSpace(name)) parameters.Add("SamAccountName", samAccountName);
			if (!string.IsNullOrWhiteSpace(displayName)) parameters.Add("DisplayName", displayName);
			if (!string.IsNullOrWhiteSpace(description)) parameters.Add("Description", description);
			if (!string.IsNullOrWhiteSpace(path)) parameters.Add("Path", path);
			if (!string.IsNullOrWhiteSpace(groupCategory)) parameters.Add("GroupCategory", groupCategory);
			if (!string.IsNullOrWhiteSpace(groupScope)) parameters.Add("GroupScope", groupScope);
			if (!string.IsNullOrWhiteSpace(groupsNotes)) parameters.Add("Info", groupsNotes);
			if (!string.IsNullOrWhiteSpace(groupsOwner) && managedBy != null) parameters.Add("ManagedBy", managedBy);

			if (typeOfGroup == AllGroupTypes.ADDistributionGroups || typeOfGroup == AllGroupTypes.ADMeSecurityGroups)
			{
				if (mailEnabled)
				{
					parameters.Add("Type", "Security");
				}
				else
				{
					parameters.Add("Type", "Distribution");
				}
				// OrganizationalUnit receives the same value as Path.
				if (!string.IsNullOrWhiteSpace(name)) parameters.Add("OrganizationalUnit", path);
				var propName = "PrimarySmtpAddress";
				var groupEmailPrefixTemplate = familyGroupRule?.FamilySettings?.GroupEmailPrefixTemplate;
				string prefix;
				if (groupEmailPrefixTemplate == "SetToGroupName")
				{
					prefix = name;
				}
				else
				{
					prefix = GetGroupName(session, familyGroupRule, keyVal, groupEmailPrefixTemplate);
				}

				prefix = ExcludeInvalidSymbols(prefix, true, MaxADobjectLengths.MaxGroupEmailPrefix_256,
					maxLtngth256CharsWarning, true);

				var mail = familyGroupRule?.FamilySettings?.GroupEmailSuffix;
				// Here the default-domain placeholder is the literal "$AD_DefaultDomain", and the
				// domain comes from execContext rather than from the runspace variable.
				mail = mail == "$AD_DefaultDomain" ? adDomain : mail;
				mail = string.Format("{0}@{1}", prefix, mail);
				if (!string.IsNullOrWhiteSpace(mail)) parameters.Add(propName, mail);

				propName = "Alias";
				var groupAliasTemplate = familyGroupRule?.FamilySettings?.GroupAliasTemplate;
				string alias;
				if (groupEmailPrefixTemplate == "SetToGroupName")
				{
					alias = name;
				}
				else
				{
					alias = GetGroupName(session, familyGroupRule, keyVal, groupAliasTemplate);
				}
				alias = ExcludeInvalidSymbols(alias, true, MaxADobjectLengths.MaxGroupEmailAliasLength_256,
					maxLtngth256CharsWarning, true);

				if (!string.IsNullOrWhiteSpace(alias)) parameters.Add(propName, alias);

				propName = "HiddenFromAddressListsEnabled";
				var hidden = (familyGroupRule?.FamilySettings?.HideFromGAL == YesOrNoEnum.Yes).ToString();
				// The '$' prefix gives the text of PowerShell's $True or $False. The result is
				// never blank, so the parameter is always added.
				hidden = "$" + hidden;
				if (!string.IsNullOrWhiteSpace(hidden)) parameters.Add(propName, hidden);

				propName = "MemberJoinRestriction";
				var joinRestriction = Enum.GetName(typeof(MemberJoinRestriction), familyGroupRule?.FamilySettings?.JoinGroup);
				if (!string.IsNullOrWhiteSpace(joinRestriction)) parameters.Add(propName, joinRestriction);

				propName = "MemberDepartRestriction";
				var leaveRestriction = Enum.GetName(typeof(MemberDepartRestriction), familyGroupRule?.FamilySettings?.LeaveGroup);
				if (!string.IsNullOrWhiteSpace(leaveRestriction)) parameters.Add(propName, leaveRestriction);

				propName = "RequireSenderAuthenticationEnabled";
				var requireSenderAuthentication = (familyGroupRule?.FamilySettings?.AllowExternalSenders != YesOrNoEnum.Yes).ToString();
				requireSenderAuthentication = "$" + requireSenderAuthentication;
				if (!string.IsNullOrWhiteSpace(requireSenderAuthentication)) parameters.Add(propName, requireSenderAuthentication);

				propName = "AcceptMessagesOnlyFrom";
				var acceptMessagesFrom = familyGroupRule?.FamilySettings?.AcceptMessagesFrom;
				if (!string.IsNullOrWhiteSpace(requireSenderAuthentication)) parameters.Add(propName, acceptMessagesFrom);

				propName = "RejectMessagesFrom";
				var declineMessagesFrom = familyGroupRule?.FamilySettings?.DeclineMessagesFrom;
				if (!string.IsNullOrWhiteSpace(requireSenderAuthentication)) parameters.Add(propName, declineMessagesFrom);
			}

			return parameters;
		}  
		#endregion
	}
}
