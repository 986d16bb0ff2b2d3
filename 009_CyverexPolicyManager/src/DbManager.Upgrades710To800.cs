/*
 * One-off upgrade steps for stored policy rules and extension settings, each a method of the
 * partial DbManager class. A typical step loads every rule with GetRulesObj, picks predefined
 * rules by a fixed GUID together with rules whose SourceTemplateRuleId points at that GUID, edits
 * their query, action or output variable lists in memory, and saves each one back with UpdateRule
 * from its ToXml(false) form. Most steps only add a setting when it is absent, or replace a value
 * only when it still equals a known default, so values a user has changed are kept. Each method
 * writes Trace lines marked >> on entry and << on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager
{
	public partial class DbManager
	{
		/// <summary>
		/// Replaces the mail body of the new-user mailbox post-creation rule and its copies, but
		/// only where the stored body still matches a fixed hash value.
		/// </summary>
		internal void DoUpgradeMailBodyMailboxPostCreation()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeMailBodyMailboxPostCreation>>");

			//delete predefined rule with Office365 Mailbox Usage Monitoring
			var lRuleId = SharedGuids.Office365Usage;
			// The Office365Usage rule is deleted before the rules are read, so the list loaded
			// next no longer contains it.
			DeleteRule(lRuleId.ToString());

			// Cast, unlike OfType, does not filter: each rule matched here must be a
			// PSQueryPolicyRule, or the cast throws while the loop enumerates, outside the
			// per-rule try.
			var lRules = GetRulesObj()
				.Where(a => a.RuleId == SharedGuids.PredefinedNewUserMailboxPostCreationTemplate  || a.SourceTemplateRuleId == SharedGuids.PredefinedNewUserMailboxPostCreationTemplate )
				.Cast<PSQueryPolicyRule>();
			foreach (var lRule in lRules)
			{
				// Wrapping each rule in its own try means a failure on one rule is logged and the
				// loop moves on to the next rule.
				try
				{
					var bUpdate = false;
					if (lRule.OutputVarVals != null && lRule.OutputVarVals.Count > 0)
					{
						var mailBodyElement = lRule.OutputVarVals.Find(z => z.Id == "FormMailbody");
						if (mailBodyElement != null)
						{
							// The body is replaced only when the hash of the current text equals
							// this fixed constant. Any other text, including an edited body, is
							// left as it is.
							if (mailBodyElement.Val != null && mailBodyElement.Val.GetHashCode() == -1714030039)
							{
								// set new message
								mailBodyElement.Val = Resource.MailBodyTextMailboxPostCreation;
								bUpdate = true;
							}
						}
					}

					// UpdateRule runs only when the body was replaced, so rules that did not match
					// are not rewritten.
					if (bUpdate)
					{
						UpdateRule(lRule.RuleId.ToString(), lRule.ToXml(false));
					}
				}
				catch (Exception ex)
				{
					PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpgradeMailBodyMailboxPostCreation>>");
				}
			}

			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeMailBodyMailboxPostCreation<<");
		}

		/// <summary>
		/// Removes references to the Office365Usage rule from other rules' run-related lists, then
		/// adjusts form settings on any Office365Usage rule that is still in the loaded list.
		/// </summary>
		internal void DoUpgradeOffice365Usage()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365Usage>>");

			//delete predefined rule with Office365 Mailbox Usage Monitoring
			var lRuleId = SharedGuids.Office365Usage;
			DeleteRule(lRuleId.ToString());

			//get all rules. iterate thru them and changed the ones related to Office 365
			var lMain = GetRulesObj();
			// OfType skips rules of other types, and the Where keeps only rules that have at least
			// one related rule to run.
			foreach (var lRule in lMain.OfType<PSQueryPolicyRule>().Where(a => a.RelatedRulesToRun != null && a.RelatedRulesToRun.Count > 0))
			{
				try
				{
					var bUpOffice365 = false;
					// The loop runs backwards so that RemoveAt(i) does not shift the entries still
					// to be visited. For example, with three entries where index 1 matches,
					// removing it leaves index 0 unvisited but still correctly placed.
					for (var i = lRule.RelatedRulesToRun.Count - 1; i >= 0; i--)
					{
						// The run target is stored as an XML fragment inside the parameter named
						// CyverexRunRuleId, which is matched without regard to case.
						var lParameterRuleIdSection = lRule.RelatedRulesToRun[i].Parameters
							.Find(f => string.Compare(f.ParamName, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0);

						if (lParameterRuleIdSection != null && !string.IsNullOrWhiteSpace(lParameterRuleIdSection.Value))
						{
							using (XmlReader reader = XmlReader.Create(new StringReader(lParameterRuleIdSection.Value)))
							{
								// The reader moves to the first RunRuleSection element and reads
								// its Id attribute. If the attribute is malformed, Guid.Parse
								// throws, and the catch below skips saving this rule.
								reader.ReadToFollowing("RunRuleSection");
								reader.MoveToAttribute("Id");
								var lRuleIdString = reader.ReadContentAsString();
								PolicyManagerWindowsService.GetLog().Trace("RuleID: {0}", lRuleIdString);
								var lActualRuleId = Guid.Parse(lRuleIdString);

								if (SharedGuids.Office365Usage == lActualRuleId)
								{
									bUpOffice365 = true;
									// If an earlier entry was already removed before an exception,
									// the rule stays changed in memory but is not saved, because
									// UpdateRule is not reached.
									lRule.RelatedRulesToRun.RemoveAt(i);
								}
							}
						}
					}

					// A rule is saved only when at least one related entry pointing at
					// Office365Usage was removed.
					if (bUpOffice365)
					{
						lRuleId = lRule.RuleId;
						UpdateRule(lRuleId.ToString(), lRule.ToXml(false));
					}
				}
				catch (Exception ex)
				{
					PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpgradeOffice365Usage>>");
				}
			}

			//find rule for Office 365 and change the settings needed
			var lRules = lMain.OfType<PSQueryPolicyRule>().Where(a => a.RuleId == SharedGuids.Office365Usage);
			// Each block below passes the setting id, the value expected, and the replacement to
			// TryUpgradeExtSetVal for every action setting. After the first matching rule is
			// saved, break ends the loop.
			foreach (var lRule in lRules)
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to remove: {0}", lRule.RuleId);

				foreach (var lActionSetVal in lRule.ActionVarVals)
				{
					var sExpectedSetting = "FormOfficePropertiesToDisplay";
					var sExpectedVal = "DisplayName~Display Name,Email,Description";
					var sNewVal = "displayName~Display Name,mail~Email,description~Description,csvaLastFileAccessTimestamp~Last File Access,csvaLastPost~Last Post";
					TryUpgradeExtSetVal(lActionSetVal, sExpectedSetting, sExpectedVal, sNewVal);

					sExpectedSetting = "FormFirstPageInstruction";
					sExpectedVal = "Use this form to complete the group certification process.";
					sNewVal = "Use this form to complete the certification process.";
					TryUpgradeExtSetVal(lActionSetVal, sExpectedSetting, sExpectedVal, sNewVal);

					sExpectedSetting = "FormSecondPageInstruction";
					sExpectedVal = "Please review and certify the members of this group.";
					sNewVal = "Please review the list of members.";
					TryUpgradeExtSetVal(lActionSetVal, sExpectedSetting, sExpectedVal, sNewVal);

					sExpectedSetting = "FormSingoff";
					sExpectedVal = "I attest to the above statement";
					sNewVal = "I agree to the above statement";
					TryUpgradeExtSetVal(lActionSetVal, sExpectedSetting, sExpectedVal, sNewVal);
				}

				lRuleId = lRule.RuleId;
				UpdateRule(lRuleId.ToString(), lRule.ToXml(false));
				break;
			}

			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365Usage<<");
		}

		/// <summary>
		/// Adds the modern-authentication flag with value "1" to the Office365Ext settings only if
		/// no setting with that id exists, so an existing value, whatever it is, is kept.
		/// </summary>
		internal void DoUpgradeO365EnableModernAuthentication()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeO365EnableModernAuthentication>>");
			var extSetVal = GetExtSettings("Office365Ext").FirstOrDefault(a => a.Id == "Office365_UseModernAuthentication");
			if (extSetVal == null)
			{
				extSetVal = new ExtSetVal { Id = "Office365_UseModernAuthentication", Val = "1" };
				SaveExtSettings("Office365Ext", new[] { extSetVal });
			}

			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeO365EnableModernAuthentication<<");
		}

		/// <summary>
		/// Deletes the stored MbxInfo collection and adds the FormCollectMbxArchInfo query setting,
		/// with value "$True", to the Office 365 analytics collection rule.
		/// </summary>
		internal void DoUpgradeO365AnalyticsCollection()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeO365AnalyticsCollection>>");
			//find collection MbxInfo and delete if exist so it will be collected anew
			SaDeleteCollectionInfo("MbxInfo");

			//find rule for Office 365 Analytics Collection and change the settings needed
			var lRules = GetRulesObj().OfType<PSQueryPolicyRule>().Where(a => a.RuleId == SharedGuids.AnalyticsCollectionOffice365);
			foreach (var lRule in lRules)
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", lRule.RuleId);

				// The id is matched without regard to case. A rule that already has the setting is
				// skipped without being saved.
				if (lRule.QueryVarVals.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, "FormCollectMbxArchInfo")))
				{
					continue;
				}

				var extSetVal = new ExtSetVal
				{
					Id = "FormCollectMbxArchInfo",
					Val = "$True"
				};

				// Only the first rule without the setting is changed and saved. The break then
				// stops any further matches.
				lRule.QueryVarVals.Add(extSetVal);
				UpdateRule(lRule.RuleId.ToString(), lRule.ToXml(false));
				break;
			}

			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeO365AnalyticsCollection<<");
		}

		/// <summary>
		/// Adds FormCertificationPeriod with value "0" to the AD group certification review rule
		/// and its copies, when the setting is missing.
		/// </summary>
		internal void DoUpgradeADGroupsCertificationReview()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeADGroupsCertificationReview>>");

			//get all rules. iterate thru them and changed the ones related to AD Group Certification Review
			foreach (var lRule in GetRulesObj().Where(x => x.RuleId == SharedGuids.ADGroupsCertificationReviewRuleId || x.SourceTemplateRuleId == SharedGuids.ADGroupsCertificationReviewRuleId).OfType<PSQueryPolicyRule>())
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", lRule.RuleId);

				// Exists compares ids exactly, with case counted, unlike the case-insensitive
				// check in the analytics collection step.
				if (!lRule.QueryVarVals.Exists(x => x.Id == "FormCertificationPeriod"))
				{
					PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormCertificationPeriod", "0");
					lRule.QueryVarVals.Add(new ExtSetVal
					{
						Id = "FormCertificationPeriod",
						Val = "0"
					});
					PolicyManagerWindowsService.GetLog().Trace("Setting is added");
				}

				// Every matched rule is saved, whether or not the setting was added.
				UpdateRule(lRule.RuleId.ToString(), lRule.ToXml(false));
			}

			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeADGroupsCertificationReview<<");
		}

		/// <summary>
		/// Adds FormEmailsSentPerMinute to the action settings of the user-creation and
		/// notification rules listed below, and of rules copied from them. The value is the literal
		/// text "$SMTP_Limit".
		/// </summary>
		internal void DoUpgradeLimitNumberEmailsSentPerMinute()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeLimitNumberEmailsSentPerMinute>>");
			foreach (var rule in GetRulesObj().Where(x =>
				x.RuleId == SharedGuids.TextFileCreateADUsersRuleId || //[OOTB] Create AD Users From CSV
				x.SourceTemplateRuleId == SharedGuids.TextFileCreateADUsersRuleId ||
				x.RuleId == SharedGuids.ImportSQLDataCreateADUsersRuleId || //[OOTB] Create AD Users From SQL Data
				x.SourceTemplateRuleId == SharedGuids.ImportSQLDataCreateADUsersRuleId ||
				x.RuleId == SharedGuids.ImportOracleDataCreateADUsersRuleId || //[OOTB] Create AD Users From Oracle Data
				x.SourceTemplateRuleId == SharedGuids.ImportOracleDataCreateADUsersRuleId ||
				x.RuleId == SharedGuids.ADUsersNotifyManagerSubordinateAccountExpiringRuleId || //[OOTB] AD Users Notifications (Manager to his Employee AD User Account That is About to Expire)
				x.SourceTemplateRuleId == SharedGuids.ADUsersNotifyManagerSubordinateAccountExpiringRuleId ||
				x.RuleId == SharedGuids.ADGroupManagerGroupManagementSSNotificationRuleId || //Group Management Self Service Notification
				x.SourceTemplateRuleId == SharedGuids.ADGroupManagerGroupManagementSSNotificationRuleId ||
				x.RuleId == SharedGuids.TextFileCreateADUsersWithRemoteLinkedMailboxRuleId || //(OOTB) Create AD Users With Remote Linked Mailbox From CSV
				x.SourceTemplateRuleId == SharedGuids.TextFileCreateADUsersWithRemoteLinkedMailboxRuleId ||
				x.RuleId == SharedGuids.ImportSQLDataCreateADUsersWithRemoteLinkedMailboxRuleId || //(OOTB) Create AD Users With Remote Linked Mailbox From SQL
				x.SourceTemplateRuleId == SharedGuids.ImportSQLDataCreateADUsersWithRemoteLinkedMailboxRuleId ||
				x.RuleId == SharedGuids.ImportOracleDataCreateADUsersWithRemoteLinkedMailboxRuleId || //(OOTB) Create AD Users With Remote Linked Mailbox From Oracle
				x.SourceTemplateRuleId == SharedGuids.ImportOracleDataCreateADUsersWithRemoteLinkedMailboxRuleId).OfType<PSQueryPolicyRule>())
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

				if (!rule.ActionVarVals.Exists(x => x.Id == "FormEmailsSentPerMinute"))
				{
					PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormEmailsSentPerMinute", "$SMTP_Limit");
					rule.ActionVarVals.Add(new ExtSetVal
					{
						Id = "FormEmailsSentPerMinute",
						Val = "$SMTP_Limit"
					});
					PolicyManagerWindowsService.GetLog().Trace("Setting is added");
				}

				// The rule is saved even when the setting already existed.
				UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
			}
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeLimitNumberEmailsSentPerMinute<<");
		}

		/// <summary>
		/// Adds FormArchivedTeams with value IncludeArchived to the query settings of the Teams
		/// certification review rule and its copies, when the setting is missing.
		/// </summary>
		internal void DoUpgradeArchivedTeams()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeArchivedTeams>>");
			foreach (var rule in GetRulesObj().Where(x => x.RuleId == SharedGuids.MicrosoftTeamsCertificationReviewRuleId || x.SourceTemplateRuleId == SharedGuids.MicrosoftTeamsCertificationReviewRuleId).OfType<PSQueryPolicyRule>())
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

				if (!rule.QueryVarVals.Exists(x => x.Id == "FormArchivedTeams"))
				{
					PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormArchivedTeams", "IncludeArchived");
					rule.QueryVarVals.Add(new ExtSetVal
					{
						Id = "FormArchivedTeams",
						Val = "IncludeArchived"
					});
					PolicyManagerWindowsService.GetLog().Trace("Setting is added");
				}

				UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
			}
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeArchivedTeams<<");
		}

		/// <summary>
		/// Matches only the Teams usage analytics rule itself, not copies of it, and adds
		/// FormLastPostingActivityCalculation = AllPosts to its action settings if that setting is
		/// absent.
		/// </summary>
		internal void DoUpgradeLastPostingActivityCalculation()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeLastPostingActivityCalculation>>");
			foreach (var rule in GetRulesObj().Where(x => x.RuleId == SharedGuids.AnalyticsCollectionTeamsUsageRuleId).OfType<PSQueryPolicyRule>())
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

				if (!rule.ActionVarVals.Exists(x => x.Id == "FormLastPostingActivityCalculation"))
				{
					PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormLastPostingActivityCalculation", "AllPosts");
					rule.ActionVarVals.Add(new ExtSetVal
					{
						Id = "FormLastPostingActivityCalculation",
						Val = "AllPosts"
					});
					PolicyManagerWindowsService.GetLog().Trace("Setting is added");
				}

				UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
			}

			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeLastPostingActivityCalculation<<");
		}

		/// <summary>
		/// Uses the same rule selection as the previous step and adds
		/// FormMaintainPrivateChannelOwnership = preserve if that setting is absent.
		/// </summary>
		internal void DoUpgradeMaintainPrivateChannelOwnership()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeMaintainPrivateChannelOwnership>>");
			foreach (var rule in GetRulesObj().Where(x => x.RuleId == SharedGuids.AnalyticsCollectionTeamsUsageRuleId).OfType<PSQueryPolicyRule>())
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

				if (!rule.ActionVarVals.Exists(x => x.Id == "FormMaintainPrivateChannelOwnership"))
				{
					PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormMaintainPrivateChannelOwnership", "preserve");
					rule.ActionVarVals.Add(new ExtSetVal
					{
						Id = "FormMaintainPrivateChannelOwnership",
						Val = "preserve"
					});
					PolicyManagerWindowsService.GetLog().Trace("Setting is added");
				}

				UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
			}

			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeMaintainPrivateChannelOwnership<<");
		}

		/// <summary>
		/// For each listed template id, appends an "Operation Result" column to
		/// FormSelectProperties on the template and on rules copied from it.
		/// </summary>
		internal void DoUpgradeRulesSuspendOperationStatus()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRulesSuspendOperationStatus>>");
			var rules = GetRulesObj();
			var ruleIds = new List<Guid>
			{
				Guid.Parse(@"0caadee2-ce0e-462f-bf19-1a85ab0fabc2"),
				Guid.Parse(@"92362d68-a0a6-4129-bb1e-aac0a3c81d81"),
				Guid.Parse(@"b7e20de4-b1f3-4a60-9d18-022010d8e09a"),
				Guid.Parse(@"2086d00e-21c4-4332-8ae2-b20feffecef4"),
				Guid.Parse(@"6371cf27-a944-4813-809c-bd8a7cc68e02"),
				Guid.Parse(@"7b1622ba-5fac-438a-a9c7-b4aa9197f47b"),
				Guid.Parse(@"f9ea7713-d06e-4039-86f0-3b2538f4c54f"),
				Guid.Parse(@"5624f6b9-f154-4953-87d3-9b98d07e8433"),
				Guid.Parse(@"460cf21f-794d-4021-9034-ac2f70e17ca7")
			};

			foreach (var ruleId in ruleIds)
			{
				// FindAll matches a rule either by its own id or by the template it was copied
				// from.
				var rulsOfSuspend = rules.FindAll(r => r.SourceTemplateRuleId == ruleId || r.RuleId == ruleId);
				if (rulsOfSuspend == null || rulsOfSuspend.Count == 0)
				{
					continue;
				}

				// Cast requires each found rule to be a PSQueryPolicyRule, or the enumeration
				// throws.
				foreach (var rule in rulsOfSuspend.Cast<PSQueryPolicyRule>())
				{
					PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

					var varValue = rule.QueryVarVals.Find(s => s.Id == "FormSelectProperties");
					// Rules without the setting, with an empty value, or already holding
					// "Operation Result" anywhere in it are skipped. This is what keeps a second
					// run from appending the column twice.
					if (varValue == null || string.IsNullOrWhiteSpace(varValue.Val) || varValue.Val.IndexOf("Operation Result") != -1)
					{
						continue;
					}

					// Trailing or leading spaces and commas are trimmed first, so the result has
					// no empty column. For example, "Name,Status, " becomes "Name,Status,Operation
					// Result".
					varValue.Val = varValue.Val.Trim(' ', ',') + ",Operation Result";

					UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
				}
			}

			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRulesSuspendOperationStatus<<");
		}

		/// <summary>
		/// Adds FormRemediationRemoval with value "0" to the action settings of the Teams
		/// certification review rule and its copies, when the setting is missing.
		/// </summary>
		internal void DoUpgradeTeamsCertificationReview()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeTeamsCertificationReview>>");
			foreach (PSQueryPolicyRule rule in GetRulesObj().Where(x => x.RuleId == SharedGuids.MicrosoftTeamsCertificationReviewRuleId || x.SourceTemplateRuleId == SharedGuids.MicrosoftTeamsCertificationReviewRuleId).OfType<PSQueryPolicyRule>())
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

				if (!rule.ActionVarVals.Exists(x => x.Id == "FormRemediationRemoval"))
				{
					PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormRemediationRemoval", "0");
					rule.ActionVarVals.Add(new ExtSetVal
					{
						Id = "FormRemediationRemoval",
						Val = "0"
					});
					PolicyManagerWindowsService.GetLog().Trace("Setting is added");
				}

				UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
			}
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeTeamsCertificationReview<<");
		}

		/// <summary>
		/// Inserts a Channel Guests column into the channel output properties of the Teams channels
		/// rule and its copies.
		/// </summary>
		internal void DoUpgradeMicrosoftTeamsChannels()
		{
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeMicrosoftTeamsChannels>>");
			foreach (PSQueryPolicyRule rule in GetRulesObj().Where(x => x.RuleId == SharedGuids.MicrosoftTeamsChannelsRuleId || x.SourceTemplateRuleId == SharedGuids.MicrosoftTeamsChannelsRuleId).OfType<PSQueryPolicyRule>())
			{
				PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

				var setting = rule.QueryVarVals.Find(x => x.Id == "FormSelectPropertiesOutputChannel");
				if (setting != null)
				{
					PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' found with value '{1}'", "FormSelectPropertiesOutputChannel", setting.Val);
					var expectedValue = "Id~Channel Id,DisplayName~Channel Name,Description~Channel Description,MembershipType~Type,ChannelOwners~Channel Owners,ChannelMembers~Channel Members";
					PolicyManagerWindowsService.GetLog().Trace("Compare actual value with the value '{0}' that must be replaced", expectedValue);
					// The exact string comparison means only the unchanged default is replaced.
					// Any customized column list is left as it is.
					if (setting.Val == expectedValue)
					{
						// The new list is the old one with ChannelGuests~Channel Guests added
						// between Channel Owners and Channel Members.
						var newValue = "Id~Channel Id,DisplayName~Channel Name,Description~Channel Description,MembershipType~Type,ChannelOwners~Channel Owners,ChannelGuests~Channel Guests,ChannelMembers~Channel Members";
						PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for updating", "FormSelectPropertiesOutputChannel", expectedValue);
						setting.Val = newValue;
						PolicyManagerWindowsService.GetLog().Trace("Setting is updated with value '{0}'", newValue);
					}
				}

				// The rule is saved whether or not the setting was found or changed.
				UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
			}
			PolicyManagerWindowsService.GetLog().Trace("DoUpgradeMicrosoftTeamsChannels<<");
		}
	}
}
