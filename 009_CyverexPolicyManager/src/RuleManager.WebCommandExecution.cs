/*
 * Runs a business rule, and then any follow-on rules it queues, inside a shared PowerShell
 * session, and returns the collected output as a JSON array. The entry method first rejects runs
 * that would recurse or that touch replicated rules on a schedule. Its loop then runs one rule per
 * pass through pre, query, per-object action and post command stages. Each pass fills a
 * run-history record, sends notifications and saves history, then takes the next queued follow-on
 * item. `globalHashTable`, the `postRunRules` queue and `groupId` live for the whole call and are
 * shared by every pass and by the scripts. In remote mode (property reading or validation flags)
 * history and the four stages are skipped, and the loop ends after at most one pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web;
using Cyverex.Graph.PowerShell;
using IO = System.IO;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Microsoft.PowerShell;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Midtier.PSQ.Tools.Comparer;

namespace Cyverex.PolicyManager
{
	/// <summary>
	/// Rule manager.
	/// </summary>
	internal partial class RuleManager : IDisposable
	{
		/// <summary>
		/// Checks that a scope expression uses only the PowerShell restricted language (variables and values, no commands).
		/// </summary>
		private static bool IsRestrictedLanguageExpression(string script)
		{
			// `ScriptBlock.Create` raises `ParseException` on a syntax error.
			// `CheckRestrictedLanguage` raises it when the text uses anything outside restricted
			// language. With no allowed commands, "*" as the allowed variables and environment
			// variables disallowed, an expression may read any variable but call no command. Both
			// cases are caught and yield false; other exception types propagate to the caller.
			try
			{
				ScriptBlock.Create(script).CheckRestrictedLanguage(Array.Empty<string>(), new[] { "*" }, false);
				return true;
			}
			catch (ParseException)
			{
				return false;
			}
		}
		/// <summary>
		/// Powershell query execution main process
		/// </summary>
		public static WebCommandResults MainWebCommandExecutionProcessOperation(PSGenericSession session, PolicyTaskInfo input)
		{
			// The steps below must run in order: guard checks, then per-pass runspace variable
			// resets, then the command stages, then history. Later stages read script variables
			// that earlier steps reset or set.
			PolicyManagerWindowsService.GetLog().Trace("MainWebCommandExecutionProcessOperation>>");

			// This stays `Guid.Empty` until the loop takes an item off the follow-on queue. From
			// then on, every run record's initiator is marked with a trailing " *".
			Guid postRunRuleId = Guid.Empty;

			List<PmExtension> extensionsList = session.GetModules();

			PowerShell ps = session.GetPowerShell();

			// Rules and groups are merged into one list so that a single id lookup finds either
			// kind. `rule` is the first entry whose `RuleId` equals the requested id.
			List<PolicyRule> rules = session.DbManager.GetRulesObj();
			List<PolicyRule> groups = session.DbManager.GetGroupsObj();
			rules.AddRange(groups);
			PolicyRule rule = rules.Find(r => r.RuleId == input.Rule);
			// One id per call. It is stamped on every run record in the loop and passed as
			// `RunGroupId` to group runs, so all records of a chain share it.
			Guid groupId = Guid.NewGuid();

			// The default result is success with the two-character JSON "[]". Later merges treat
			// any JSON of four characters or fewer as empty and replace it rather than appending
			// to it.
			var result = new WebCommandResults() {
				Message = string.Empty,
				JsonResultData = "[]",
				OperationStatus = OperationStatusEnum.Success
			};
			ExecutionFlagsEnum execFlags = input.ExecutionContext.Flags;
			string? executionUrlRefId = input.AsyncId;
			bool isPermissionsValidationOperation = execFlags.HasFlag(ExecutionFlagsEnum.GetObjectProperties);

			bool isRemoteExecution = execFlags.HasFlag(ExecutionFlagsEnum.IntegratedScript);
			// Either flag puts the call in remote mode. It then runs only the form's property or
			// validation commands, writes no history or event log entries, and leaves the loop
			// after one pass.
			bool isRemoteScriptExecution = isPermissionsValidationOperation | isRemoteExecution;

			// True only during the first pass; it is set to false at the end of each pass. The
			// queue is not popped on the first pass. The correlation id is added to
			// `globalHashTable` only once, so `Hashtable.Add` never meets a duplicate key.
			bool isToPostRun = true;
			PostRunItem? priRunItem = null;
			Hashtable globalHashTable = new();
			Dictionary<Guid, string> wasMapedToScopes = new();
			// Queue of `PostRunItem` whose front is index 0. Each rule's active follow-ons are
			// inserted at the front, so they run before items queued earlier. Example: A queues
			// [B, C]; B then queues [D]; the queue becomes [D, C].
			ArrayList postRunRules = new();
			Guid? viewId = null;
			// Only local runs read the selected-view parameter. `Guid.Parse` throws on non-GUID
			// text, and because this is outside every try block, that exception leaves the method.
			if (!isRemoteScriptExecution && input.Parameters != null)
			{
				var viewIdParam = input.Parameters.Find(_ => _.Id.Equals("_CyverexSelectedRuleID", StringComparison.OrdinalIgnoreCase));
				if (viewIdParam != null && !string.IsNullOrWhiteSpace(viewIdParam.Val))
				{
					viewId = Guid.Parse(viewIdParam.Val);
				}
			}

			// Only for the report action, the raw parameter list is exposed to scripts as
			// `$RunReportValidateParams`.
			if (input.Rule == SharedGuids.RunReportAction)
			{
				ps.Runspace.SessionStateProxy.SetVariable("RunReportValidateParams", input.Parameters);
			}

			if (!isRemoteScriptExecution)
			{
				//web log run history
				RunHistoryRecord rhr;

				// The set is seeded with the starting rule's id so that a follow-on chain leading
				// back to it sets `isRecursionDetected`. Here only that flag is used; nothing in
				// this block runs the collected list.
				ArrayList checkedPostRules = new();
				HashSet<Guid> rulesInRoll = new() {
					input.Rule
				};
				bool isRecursionDetected = false;
				AddPostRules(rule, rules, ref rulesInRoll, ref checkedPostRules, isToPostRun, ref isRecursionDetected);
				if (isRecursionDetected)
				{
					PolicyManagerWindowsService.WriteEventLog($"Business Rule execution failed.\nError message: Recursion detected in rule execution sequence.", 6205, EventLogEntryType.Error);

					// The failed run is still recorded, with zero objects found and one error, so
					// history shows that it was refused. No command of the rule runs.
					rhr = new RunHistoryRecord();
					rhr.Comments = string.Empty;
					rhr.RecordId = Guid.NewGuid();
					rhr.StartDateUtc = DateTime.UtcNow;
					rhr.EndDateUtc = DateTime.UtcNow;
					if (postRunRuleId != Guid.Empty && !input.Initiator.EndsWith("*"))
					{
						input.Initiator += " *";
					}
					rhr.Initiator = input.Initiator;
					rhr.ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual;
					rhr.RuleId = input.Rule;
					rhr.RuleName = rule.Name;
					rhr.ObjectsFound = 0;
					rhr.ObjectsErrors = 1;
					rhr.DetailsRecords = new List<OpDetails>();
					rhr.ErrorDetails = "Recursion detected in rule execution sequence.";
					rhr.Result = RunHistoryResultEnum.Error;
					rhr.SignInMethod = input.ExecutionOpContext?.SignInMethod;
					session.DbManager.AddRunHistoryRecord(rhr);
					var errorMsg = "Recursion detected in rule execution sequence.";
					return new WebCommandResults()
					{
						Message = errorMsg,
						JsonResultData = "[]",
						OperationStatus = OperationStatusEnum.Error
					};
				}

				ReplicationSettings? replPair = session.DbManager.GetReplicationSettings();
				// This check applies only when this installation's replication role is Source, the
				// run is scheduled and the rule is enabled. Manual runs and other roles skip it.
				if (replPair != null && replPair.ReplicationRole == ReplicationRoleEnum.Source && input.OnSchedule && rule.Enabled)
				{
					// The blocked set starts with every rule marked `IsChangesReplicated`. Every
					// rule reachable as a follow-on from any query rule of type `RunRule` is then
					// added, without duplicates. Example: a `RunRule` rule R with follow-ons X and
					// Y adds X and Y even if R itself is not replicated.
					List<Guid> replicatedIds = rules.Where(r => r.IsChangesReplicated).Select(r => r.RuleId).ToList();
					foreach (PolicyRule pr in rules)
					{
						if (pr is PSQueryPolicyRule queryPR && queryPR.Type == RuleTypeHandleEnum.RunRule)
						{
							ArrayList postRules = new();
							HashSet<Guid> exRules = new() {
								pr.RuleId
							};
							bool isRuleExLoop = false;
							AddPostRules(pr, rules, ref exRules, ref postRules, isToPostRun, ref isRuleExLoop);
							if (postRules.Count > 0)
							{
								foreach (PostRunItem post in postRules)
								{
									if (!replicatedIds.Contains(post.Rule.RuleId))
									{
										replicatedIds.Add(post.Rule.RuleId);
									}
								}
							}
						}
					}

					var onReplicatedTarget = false;
					string? failedInRuleName = string.Empty;
					// Only the requested rule is tested against the set. Its name is used in the
					// error message that tells the user to copy the rule.
					if (replicatedIds.Contains(rule.RuleId))
					{
						onReplicatedTarget = true;
						failedInRuleName = rule.Name;
					}
					if (onReplicatedTarget)
					{
						PolicyManagerWindowsService.WriteEventLog($"Business Rule execution failed.\nError message: Replicated rules are not available for execution on schedule.", 6206, EventLogEntryType.Error);
						string errorMsg = $"Replicated rules are not available for execution on schedule. Create a copy this rule '{failedInRuleName}' and enable scheduling on the copy.";

						rhr = new RunHistoryRecord {
							Comments = string.Empty,
							RecordId = Guid.NewGuid(),
							StartDateUtc = DateTime.UtcNow,
							EndDateUtc = DateTime.UtcNow
						};
						if (postRunRuleId != Guid.Empty && !input.Initiator.EndsWith("*"))
						{
							input.Initiator += " *";
						}

						rhr.Initiator = input.Initiator;
						rhr.ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual;
						rhr.RuleId = input.Rule;
						rhr.RuleName = rule.Name;
						rhr.ObjectsFound = 0;
						rhr.ObjectsErrors = 1;
						rhr.DetailsRecords = new List<OpDetails>();
						rhr.ErrorDetails = errorMsg;
						rhr.Result = RunHistoryResultEnum.Error;
						rhr.SignInMethod = input.ExecutionOpContext?.SignInMethod;
						session.DbManager.AddRunHistoryRecord(rhr);

						return new WebCommandResults()
						{
							Message = errorMsg,
							JsonResultData = "[]",
							OperationStatus = OperationStatusEnum.Error
						};
					}
				}
			}

			// Each pass runs one rule. The first pass runs the requested rule; later passes run
			// the item taken from the front of `postRunRules`.
			while (true)
			{
				// Follow-on items are taken only after the first pass, only while the queue is
				// non-empty and only in local mode. `input.Rule` is overwritten so that the rest
				// of the pass and the group engine see the follow-on rule.
				if (!isToPostRun && postRunRules.Count > 0 && !isRemoteScriptExecution) // goes to post runs 
				{
					priRunItem = postRunRules[0] as PostRunItem;
					postRunRules.RemoveAt(0);
					postRunRuleId = priRunItem.Rule.RuleId;
					var nextGroup = groups.Find(grp => grp.RuleId == postRunRuleId);
					input.Rule = priRunItem.Rule.RuleId;
					rule = rules.Find(r => r.RuleId == input.Rule);
					if (rule != null)
					{
						session.NextRuleStarted(input.Rule, rule.Name);
					}

					// A follow-on that is a group is handed to `GroupEngine` with the shared group
					// id, and the rest of this pass is skipped. No run record is written here for
					// the group. The loop either continues with the next queued item or returns,
					// writing the audit log first when a parent change-history id was stored.
					if (nextGroup != null)
					{
						PolicyManagerWindowsService.GetLog().Trace($"Run related Group >> {postRunRuleId}");

						input.RunGroupId = groupId;
						GroupEngine.GroupMainExecutionProcessOperation(session, input);

						PolicyManagerWindowsService.GetLog().Trace($"Run related Group << {postRunRuleId}");

						if (postRunRules.Count > 0)
						{
							PolicyManagerWindowsService.GetLog().Trace($"MainExecutionProcess --- Next Rule <<");
							continue;
						}
						else
						{
							PolicyManagerWindowsService.GetLog().Trace($"MainWebCommandExecutionProcess [on group]<<");
							if (globalHashTable != null && globalHashTable.ContainsKey("ParentCHAuditItem") && session != null && session.Host != null)
							{
								session.Host.WriteAuditLog(globalHashTable["ParentCHAuditItem"] as long?, result.JsonResultData);
							}

							return result;
						}
					}
				}

				// When the rule needs it, the session check runs before any run record is built,
				// so a failure there leaves this method without history for this pass.
				var onLyncSessionCheck = IsLyncSessionCheckRequired(rule);
				if (onLyncSessionCheck)
				{
					DoLyncSessionValidate(session);
				}

				//web log run history
				RunHistoryRecord rhr = new RunHistoryRecord();
				// A fresh record is built for every pass. The sign-in method is copied only when
				// an operation context was supplied.
				if (input.ExecutionOpContext != null)
				{
					rhr.SignInMethod = input.ExecutionOpContext.SignInMethod;
				}
				rhr.RunGroupId = groupId;
				rhr.Comments = string.Empty;
				rhr.RecordId = Guid.NewGuid();
				rhr.StartDateUtc = DateTime.UtcNow;
				// `input.Initiator` persists across passes, so the `EndsWith` check appends the
				// marker only once. Example: "admin" becomes "admin *" on the first follow-on pass
				// and stays so afterwards.
				if (postRunRuleId != Guid.Empty && !input.Initiator.EndsWith("*"))
				{
					input.Initiator += " *";
				}

				rhr.Initiator = input.Initiator;
				rhr.ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual;
				rhr.RuleId = rule.RuleId;
				rhr.RuleName = rule.Name;
				rhr.ObjectsFound = 0;
				rhr.ObjectsErrors = 0;
				rhr.DetailsRecords = new List<OpDetails>();
				// Set by `CheckLicenseInt`. It is only acted on after objects were found, where it
				// sets the `$cyverexAddFBanner` script variable before the post stage.
				bool additionalBannerNeeded = false;
				try
				{
					// This throw is caught by the outermost catch, so an unactivated trial is
					// recorded as a failed run instead of escaping the method.
					if (session.DbManager.IsTrialLicenseNotActivated())
					{
						throw new Exception(Cyverex.PolicyManager.Resource.LicenseNotActivated);
					}

					// Only execution-sequence rules that are `PSQueryPolicyRule` run commands. Any
					// other rule skips straight to being recorded as Success with zero objects.
					if (rule.RuleType == RuleTypeEnum.ExecutionSeq && rule is PSQueryPolicyRule prr)
					{
						if (!isRemoteScriptExecution)
						{
							// The time-save tag is "SS" when the rule itself is in
							// `SSActionsRules`. Otherwise it depends on the selected view: the
							// view's source template id is tested against `SSViewsRules` when it
							// is set, else the view's own id is tested. "SS" is used on a match
							// and "SA" on every other path, including a missing view or no
							// parameters.
							if (SharedGuids.SSActionsRules.Contains(prr.RuleId))
							{
								rhr.TimeSaveTag = "SS";
							}
							else if (input.Parameters != null && input.Parameters.Count > 0)
							{
								var forVar = input.Parameters.Find(_ => _.Id.Equals("_CyverexSelectedRuleID", StringComparison.OrdinalIgnoreCase));
								if (forVar != null && !string.IsNullOrWhiteSpace(forVar.Val))
								{
									Guid selectedViewId = Guid.Parse(forVar.Val);
									var viewRule = rules.Find(pr => pr.RuleId == selectedViewId);
									if (viewRule != null)
									{
										var srId = viewRule.SourceTemplateRuleId;
										if (viewRule.SourceTemplateRuleId != Guid.Empty)
										{
											if (SharedGuids.SSViewsRules.Contains(viewRule.SourceTemplateRuleId))
											{
												rhr.TimeSaveTag = "SS";
											}
											else
											{
												rhr.TimeSaveTag = "SA";
											}
										}
										else
										{
											if (SharedGuids.SSViewsRules.Contains(selectedViewId))
											{
												rhr.TimeSaveTag = "SS";
											}
											else
											{
												rhr.TimeSaveTag = "SA";
											}
										}
									}
									else
									{
										rhr.TimeSaveTag = "SA";
									}
								}
								else
								{
									rhr.TimeSaveTag = "SA";
								}
							}
							else
							{
								rhr.TimeSaveTag = "SA";
							}
						}

						try
						{
							// `UsedInRules` yields the extension names this rule needs. The
							// license check uses them, and the error handler below uses them to
							// decide whether to refresh the directory controller list.
							UsedInRules(prr, extensionsList, true, out HashSet<string> extensionsNamesToLoad);
							session.CheckLicenseInt(session.ExtStatuses, extensionsList, prr, extensionsNamesToLoad, out additionalBannerNeeded, isHybridWorkingMode: false);

							CPSHost.InitExtEnabledVariable(ps, session.ExtStatuses);

							CPSHost.InitVariables(ps, extensionsList, session.DbManager, prr, input.Parameters);
							var allCommandLetsInfos = session.AllCommandLetsInfos;
							// These runspace variables are reset on every pass so that a previous
							// rule's values do not leak into this one. `$GlobalHashTable` is the
							// same object for the whole call, so scripts can share values across
							// the chain.
							ps.Runspace.SessionStateProxy.SetVariable("GlobalHashTable", globalHashTable);
							ps.Runspace.SessionStateProxy.SetVariable("AdditionalQueryParameters", null);
							ps.Runspace.SessionStateProxy.SetVariable("UserComment", string.Empty);
							ps.Runspace.SessionStateProxy.SetVariable("OutputReportProperties", null);

							// The selected view is taken from the same parameter. A view that is
							// not a `PSQueryPolicyRule` becomes null through the `as` cast and is
							// ignored.
							PSQueryPolicyRule? viewRule = null;
							if (input.Parameters != null && input.Parameters.Count > 0)
							{
								var forVar = input.Parameters.Find(_ => _.Id.Equals("_CyverexSelectedRuleID", StringComparison.OrdinalIgnoreCase));
								if (forVar != null && !string.IsNullOrWhiteSpace(forVar.Val))
								{
									Guid selectedRuleId = Guid.Parse(forVar.Val);
									foreach (var pr in rules)
									{
										if (pr.RuleId == selectedRuleId)
										{
											PolicyManagerWindowsService.GetLog().Trace("View Rule :RuleId:{0}", selectedRuleId.ToString());
											viewRule = pr as PSQueryPolicyRule;
											break;
										}
									}
								}
							}

							// For a `FindAD` view with an admin unit, the unit's form variables
							// are set first. Then the view's form variables are set, and
							// `$FormScope` is copied into `$FormActionScope1` and logged while the
							// view's values are in place. The rule's own form variables are
							// initialised later.
							if (viewRule != null)
							{
								var viewIdR = rules.Find(pr => pr.RuleId == viewRule.RuleId);
								if (viewIdR != null && viewIdR.Type == RuleTypeHandleEnum.FindAD)
								{
									var adUnitGuid = viewIdR.AdminUnitId;
									if (adUnitGuid != Guid.Empty)
									{
										var adUnitRule = session.DbManager.GetAdminUnitsObj().Find(_ => _.AdminUnitId == adUnitGuid);
										if (adUnitRule != null)
										{
											CPSHost.InitAdminUnitFormVariables(ps, extensionsList, adUnitRule, allCommandLetsInfos);
										}
									}
								}

								PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables (viewRule != null)>> RuleId: {viewRule.RuleId} | {viewRule.Name}");
								CPSHost.InitFormVariables(ps, extensionsList, viewRule, allCommandLetsInfos, CPSHost.VariableInitType.Output);
								ps.AddScript("$FormActionScope1 = $FormScope;(LogFormActionScope);").Invoke();
								ps.Commands.Clear();
								PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {viewRule.RuleId} | {viewRule.Name}");
								CPSHost.InitFormVariables(ps, extensionsList, viewRule, allCommandLetsInfos, CPSHost.VariableInitType.Output);
							}

							// The scope variables are cleared on every pass. They are only filled
							// again when remote mode supplies a rule-to-scope map.
							ps.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", input.ExecutionOpContext);
							ps.Runspace.SessionStateProxy.SetVariable("GCFormScopes", null);
							ps.Runspace.SessionStateProxy.SetVariable("ManagedScopes", null);
							HashSet<string> additionalScopes = new(StringComparer.OrdinalIgnoreCase);

							ps.Runspace.SessionStateProxy.SetVariable("ManagedScopesAdditional", null);
							System.Collections.Hashtable managedScopes = new();
							HashSet<string> hs = new(StringComparer.OrdinalIgnoreCase);
							// This runs only in remote mode with a non-empty map. Keys are rule
							// ids; values are either DN text or a PowerShell expression that
							// evaluates to DN text.
							if (input.MapRuleToScope != null && input.MapRuleToScope.Count > 0 && isRemoteScriptExecution)
							{
								try
								{
									foreach (var j in input.MapRuleToScope)
									{
										if (!string.IsNullOrWhiteSpace(j.Value))
										{
											string scope = string.Empty;
											var val = j.Value.Trim();
											// An expression is evaluated only when it starts with
											// "$" or "($" and passes the restricted-language
											// check. Its first output is kept only when it is a
											// string starting with CN=, OU= or DC=, ignoring case.
											// Plain DN text with those prefixes is kept as is; any
											// other value is ignored. Example: "Get-Item x" is
											// rejected, while "OU=Sales,DC=corp" is kept.
											if ((val.StartsWith("$") || val.StartsWith("($")) && IsRestrictedLanguageExpression(val))
											{
												ps.Commands.Clear();
												ps.AddScript(val);
												var o = ps.Invoke();
												ps.Commands.Clear();
												// An expression that returns nothing makes `o[0]`
												// throw. The catch below logs it, and the rest of
												// the scope setup for this pass is skipped.
												if (o != null && o[0] != null && o[0].BaseObject != null && o[0].BaseObject is string)
												{
													var scp = o[0].BaseObject as string;
													if (!string.IsNullOrWhiteSpace(scp) &&
														(scp.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ||
														scp.StartsWith("OU=", StringComparison.OrdinalIgnoreCase) ||
														scp.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)))
													{
														scope = scp;
													}
												}
											}
											else if (val.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ||
												val.StartsWith("OU=", StringComparison.OrdinalIgnoreCase) ||
												val.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
											{
												scope = val;
											}

											// Each accepted scope is stored three times: by rule
											// id for `$GCFormScopes`, in the DN set for
											// `$ManagedScopes`, and in the case-insensitive set
											// for `$ManagedScopesAdditional`.
											if (!string.IsNullOrWhiteSpace(scope))
											{
												managedScopes.Add(j.Key, scope);
												hs.Add(scope);
												additionalScopes.Add(scope);

												var viewRulePicker = rules.Find(r => r.RuleId == j.Key);
												if (viewRulePicker != null)
												{
													if (((PSQueryPolicyRule)viewRulePicker).QueryVarVals != null)
													{
														var forVarP = ((PSQueryPolicyRule)viewRulePicker).QueryVarVals.Find(_ => _.Id.Equals("RuleAdditionalManagedScopes", StringComparison.OrdinalIgnoreCase));
														if (forVarP != null && !string.IsNullOrWhiteSpace(forVarP.Val))
														{
															// The mapped rule's `RuleAdditionalManagedScopes`
															// value is split by `_splitSemicolonArr`. Escaped
															// "\;" sequences are first swapped for the
															// placeholder "^^~~" so the split cannot cut them,
															// then swapped back and trimmed by
															// `_trimAdditionalLines`.
															var texts = forVarP.Val.Replace($"\\;", "^^~~").Split(_splitSemicolonArr, StringSplitOptions.RemoveEmptyEntries);

															foreach (var text in texts)
															{
																var newText = text.Replace($"^^~~", $"\\;").Trim(_trimAdditionalLines);
																additionalScopes.Add(newText);
															}
														}
													}
												}
											}
										}
									}

									if (managedScopes.Count > 0)
									{
										// The map is rebuilt from its entries ordered by DN text,
										// descending. It is then published as `$GCFormScopes`, and
										// the plain DN set as `$ManagedScopes`.
										System.Collections.Hashtable forSortHt = new();

										// sort descending as most privileges [full control to...]
										List<KeyValuePair<Guid, string>> forSortList = new();
										if (managedScopes != null)
										{
											foreach (var iKey in managedScopes.Keys)
											{
												var itemVal = managedScopes[iKey] as string;
												forSortList.Add(new KeyValuePair<Guid, string>((Guid)iKey, itemVal));
											}

											forSortList = forSortList.OrderByDescending(_ => _.Value).ToList();
											foreach (var forSortItem in forSortList)
											{
												forSortHt.Add(forSortItem.Key, forSortItem.Value);
											}
										}
										managedScopes = forSortHt;
										ps.Runspace.SessionStateProxy.SetVariable("GCFormScopes", managedScopes);
										ps.Runspace.SessionStateProxy.SetVariable("ManagedScopes", hs);
									}

									if (additionalScopes.Count > 0)
									{
										// All mapped and extra scopes are joined with ";".
										// Duplicates that differ only in case have already been
										// removed by the set's comparer.
										ps.Runspace.SessionStateProxy.SetVariable("ManagedScopesAdditional", string.Join(";", additionalScopes));
									}

									// The DN of the first selected object picks which mapped
									// rule's form variables apply. Scopes are tried in descending
									// text order, and the first one `IsSameDCParts` accepts wins.
									// With no match the id stays `Guid.Empty`, and the lookup
									// below searches for that id.
									if (input.MapRuleToScope != null && input.MapRuleToScope.Count > 0 && isRemoteScriptExecution)
									{
										PSQueryPolicyRule? viewRulePicker = null;
										Guid viewRulePickerGuid = Guid.Empty;
										string selectedScope = string.Empty;

										ps.Commands.Clear();
										ps.AddScript("$CyverexSelectedObjectsIds[0].ObjectDN");
										var o = ps.Invoke();
										ps.Commands.Clear();

										if (o != null && o[0] != null && o[0].BaseObject != null && o[0].BaseObject is string)
										{
											var path = o[0].BaseObject as string;
											if (!string.IsNullOrWhiteSpace(path))
											{
												selectedScope = path;
												foreach (DictionaryEntry item in managedScopes.Cast<DictionaryEntry>().OrderByDescending(_ => _.Value))
												{
													var scope = item.Value as string;
													if (IsSameDCParts(selectedScope, scope))
													{
														viewRulePickerGuid = (Guid)item.Key;
														break;
													}
												}
											}
										}

										viewRulePicker = rules.Find(r => r.RuleId == viewRulePickerGuid) as PSQueryPolicyRule;

										// The chosen rule is set up in the same order as a
										// selected view: admin-unit variables for `FindAD`, then
										// form variables, the `$FormActionScope1` capture, and
										// form variables again.
										if (viewRulePicker != null)
										{
											if (viewRulePicker.Type == RuleTypeHandleEnum.FindAD)
											{
												var adUnitGuid = viewRulePicker.AdminUnitId;
												if (adUnitGuid != Guid.Empty)
												{
													var adUnitRule = session.DbManager.GetAdminUnitsObj().Find(_ => _.AdminUnitId == adUnitGuid);
													if (adUnitRule != null)
													{
														CPSHost.InitAdminUnitFormVariables(ps, extensionsList, adUnitRule, allCommandLetsInfos);
													}
												}
											}
											PolicyManagerWindowsService.GetLog().Trace($"viewRulePickerGuid: {viewRulePickerGuid}");
											PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> (viewRulePickerGuid != null) RuleId: {viewRulePicker.RuleId} | {viewRulePicker.Name}");
											CPSHost.InitFormVariables(ps, extensionsList, viewRulePicker, allCommandLetsInfos, CPSHost.VariableInitType.Output);
											ps.AddScript("$FormActionScope1 = $FormScope;(LogFormActionScope);").Invoke();
											ps.Commands.Clear();
											PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {viewRulePicker.RuleId} | {viewRulePicker.Name}");
											CPSHost.InitFormVariables(ps, extensionsList, viewRulePicker, allCommandLetsInfos, CPSHost.VariableInitType.Output);
										}
									}
								}
								catch (Exception ex)
								{
									PolicyManagerWindowsService.GetLog().Trace(ex, "Scopes for GC initialization");
								}
							}

							// In debug mode the extensions' scripts are loaded into the runspace
							// again on every pass.
							if (DebugMode)
							{
								Dictionary<string, CPSHost.FixedFuncNames> ffnHash = new Dictionary<string, CPSHost.FixedFuncNames>();
								CPSHost.InitScripts(ps, extensionsList, out ffnHash);
							}

							// form controls variables already known
							PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {prr.RuleId} | {prr.Name}");
							// The rule's own form variables and parameter values are applied after
							// any view or picker variables.
							CPSHost.InitFormVariables(ps, extensionsList, prr, allCommandLetsInfos, CPSHost.VariableInitType.Output);
							CPSHost.InitVariables(ps, session.DbManager, prr, input.Parameters);

							//check for comment
							string? reasonCommentVar = ps.Runspace.SessionStateProxy.GetVariable("UserComment") as string;
							if (!string.IsNullOrWhiteSpace(reasonCommentVar))
							{
								rhr.Comments = reasonCommentVar;
							}

							string cyverexInitiatorName = input.Initiator ?? string.Empty;
							ps.Runspace.SessionStateProxy.SetVariable("CyverexInitiatorName", cyverexInitiatorName);

							// Only local runs started from a view record that view id. The record
							// object is handed to the `AddInitiatorToRH` script so it can fill in
							// initiator details; failures of that script are ignored.
							if ((!isRemoteScriptExecution) && (viewId != null && viewId != Guid.Empty))
							{
								rhr.InitWebQueryRule = viewId;
								rhr.InitiatorJson = null;
								rhr.InitiatorSearch = null;
								ps.Commands.Clear();
								try
								{
									ps.Runspace.SessionStateProxy.SetVariable("rhrRecord", rhr);
									var exr = ps.AddScript("AddInitiatorToRH -rhrRecord $rhrRecord").Invoke();
								}
								catch (Exception)
								{
									//SKIP ERROR
								}
								ps.Commands.Clear();
							}

							try
							{
								//checking results and detail collection
								ps.Runspace.SessionStateProxy.SetVariable("ResultsCollection", new Collection<PSObject>());
								Collection<PSObject> psInput = new Collection<PSObject>();
								Collection<PSObject> psResult = new Collection<PSObject>();
								// In remote mode only the form's property-reading and validation
								// command lists run. `psResult` holds the output of the last list
								// that ran, or the empty collection if none ran, and it becomes
								// the JSON result.
								if (isRemoteScriptExecution)
								{
									PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {prr.RuleId} | {prr.Name}");
									CPSHost.InitFormVariables(ps, extensionsList, prr, allCommandLetsInfos, CPSHost.VariableInitType.Output);
									CPSHost.InitVariables(ps, session.DbManager, prr, input.Parameters);

									ExecutionOperationContextInfo? execOpCtxInfo = input.ExecutionOpContext;
									if (isToPostRun)
									{
										// A new correlation id is set on the operation context and
										// stored in `$GlobalHashTable` for the scripts and for the
										// completion event message.
										Guid trackId = Guid.NewGuid();
										if (execOpCtxInfo != null)
										{
											execOpCtxInfo.CorrelationId = trackId;
										}

										globalHashTable.Add("CorrelationRequestID", trackId);
									}
									ps.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", execOpCtxInfo);

									if (isPermissionsValidationOperation && prr.WebFormDefinition != null && prr.WebFormDefinition.GetObjectPropertiesCommands != null && prr.WebFormDefinition.GetObjectPropertiesCommands.Any())
									{
										PolicyManagerWindowsService.GetLog().Trace($"Run GetObjectPropertiesCommands>>, Count:{prr.WebFormDefinition.GetObjectPropertiesCommands.Count}>>");
										ProcessCommands(ps, extensionsList, prr.WebFormDefinition.GetObjectPropertiesCommands.ToArray(), "GetObjectPropertiesResults", psInput, out psResult, allCommandLetsInfos);
										PolicyManagerWindowsService.GetLog().Trace("Run GetObjectPropertiesCommands<<");
									}

									if (isRemoteExecution && prr.WebFormDefinition != null && prr.WebFormDefinition.ValidateCommands != null && prr.WebFormDefinition.ValidateCommands.Any())
									{
										PolicyManagerWindowsService.GetLog().Trace($"Run ValidateProperties>>, Count:{prr.WebFormDefinition.ValidateCommands.Count}>>");
										ProcessCommands(ps, extensionsList, prr.WebFormDefinition.ValidateCommands.ToArray(), "ValidatePropertiesResults", psInput, out psResult, allCommandLetsInfos);
										PolicyManagerWindowsService.GetLog().Trace("Run ValidateProperties<<");
									}

									result.JsonResultData = ConvertOutputToJson(ps, string.Empty, psResult, string.Empty, string.Empty, string.Empty, string.Empty);
								}

								//we are going thru 4 scopes (pre, sys, action, post)
								//1. RunPreActionCommands
								if (!isRemoteScriptExecution)
								{
									// Pre-command output is passed as input to the query stage.
									// Without pre-commands, that input is the empty collection
									// created above.
									if (prr.PreCommands != null && prr.PreCommands.Any())
									{
										PolicyManagerWindowsService.GetLog().Trace($"Run Pre Actions, Count:{prr.PreCommands.Count}>>");
										ProcessCommands(ps, extensionsList, prr.PreCommands.ToArray(), "PreResults", psInput, out psResult, allCommandLetsInfos);
										PolicyManagerWindowsService.GetLog().Trace("Run Pre Actions<<");
									}

									psInput = psResult;
									//2. RunSystemActionCommands
									PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {prr.RuleId} | {prr.Name}");
									CPSHost.InitFormVariables(ps, extensionsList, prr, allCommandLetsInfos, CPSHost.VariableInitType.Output);
									CPSHost.InitVariables(ps, session.DbManager, prr, input.Parameters);

									ExecutionOperationContextInfo? execOpCtxInfo = input.ExecutionOpContext;
									if (isToPostRun)
									{
										Guid trackId = Guid.NewGuid();
										if (execOpCtxInfo != null)
										{
											execOpCtxInfo.CorrelationId = trackId;
										}
										globalHashTable.Add("CorrelationRequestID", trackId);
									}
									ps.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", execOpCtxInfo);

									// The query stage's output count becomes `ObjectsFound`. That
									// count gates the action stage, and `AlternativeObjectCount`
									// may replace it later.
									if (prr.QueryCommands != null && prr.QueryCommands.Any())
									{
										PolicyManagerWindowsService.GetLog().Trace($"Run Query Actions, Count:{prr.QueryCommands.Count}>>");
										ProcessCommands(ps, extensionsList, prr.QueryCommands.ToArray(), "QueryResults", psInput, out psResult, allCommandLetsInfos);
										PolicyManagerWindowsService.GetLog().Trace("Run Query Actions<<");
										rhr.ObjectsFound = psResult.Count;
									}

									// With no query output (or no query commands), the else branch
									// below merges `$ResultsCollection` into the JSON and throws
									// the "no objects" error. The handlers treat that error as a
									// successful empty run.
									if (psResult != null && psResult.Count > 0)
									{
										PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {prr.RuleId} | {prr.Name}");
										CPSHost.InitFormVariables(ps, extensionsList, prr, allCommandLetsInfos, CPSHost.VariableInitType.Output);
										CPSHost.InitVariables(ps, session.DbManager, prr, input.Parameters);

										// `$AlternativeObjectCount` is cleared so that only a
										// value set during this pass's actions or scripts can
										// replace `ObjectsFound`.
										ps.Runspace.SessionStateProxy.SetVariable("AlternativeObjectCount", null);
										psInput = psResult;
										//3. process actions
										if (rhr.ObjectsFound > 0 && prr.ActionCommands != null && prr.ActionCommands.Any())
										{
											List<List<Collection<PSObject>>> actionsResult = new();
											List<Collection<PSObject>> resultSet = new();

											PolicyManagerWindowsService.GetLog().Trace($"Run actions on founded objects>>");
											// Each found object is processed on its own. A failure
											// in its actions is caught per object, adds one to
											// `ObjectsErrors`, and does not stop the next object.
											foreach (PSObject psObject in psInput)
											{
												if (psObject != null)
												{
													string path = string.Empty;
													GenericObjectProperties props = GetObjectGenericProperties(psObject);
													path = props.Path;

													// The default action label joins each command's
													// display name, or its command text when the display
													// name is blank, with commas. Example: "Disable
													// user,Move".
													StringBuilder actionNames = new();
													bool firstAction = true;
													foreach (CmdLetCommand c in prr.ActionCommands)
													{
														if (!firstAction)
														{
															actionNames.Append(",");
														}
														firstAction = false;
														actionNames.Append(!string.IsNullOrWhiteSpace(c.DisplayName) ? c.DisplayName : c.Command);
													}

													if (string.IsNullOrWhiteSpace(props.Name))
													{
														props.Name = psObject.BaseObject.ToString();
													}

													OpDetails opDetails;
													opDetails = new() {
														RecType = RuleTypeEnum.ExecutionSeq,
														ObjectDn = props.DN,
														ActionName = actionNames.ToString(),
														ObjectName = props.Name,
														ObjectClass = props.ObjectClass,
														ParentContainer = path,
														Result = RunHistoryResultEnum.Success
													};

													PolicyManagerWindowsService.GetLog().Trace("Object:{0}", psObject.BaseObject.ToString());
													string errorAction = string.Empty;
													try
													{
														PolicyManagerWindowsService.GetLog().Trace($"Run Actions>>");
														// Actions form a chain. `foundObjects` starts as
														// just this object, and each successful action's
														// output becomes the next action's `$LastResult`.
														Collection<PSObject> foundObjects = new() { psObject };
														List<Collection<PSObject>> objResult = new();
														ps.Runspace.SessionStateProxy.SetVariable("FoundObject", psObject);
														PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {prr.RuleId} | {prr.Name}");
														CPSHost.InitFormVariables(ps, extensionsList, prr, allCommandLetsInfos, CPSHost.VariableInitType.Output);
														CPSHost.InitVariables(ps, session.DbManager, prr, input.Parameters);
														// The change-history variables are cleared per
														// object so that a record is built only from values
														// this object's actions set.
														ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", string.Empty);
														ps.Runspace.SessionStateProxy.SetVariable("CHObjectId", null);
														ps.Runspace.SessionStateProxy.SetVariable("CHObjectName", null);
														ps.Runspace.SessionStateProxy.SetVariable("CHObjectPath", null);
														ps.Runspace.SessionStateProxy.SetVariable("CHObjectClass", null);
														ps.Runspace.SessionStateProxy.SetVariable("CHOperationType", null);
														ps.Runspace.SessionStateProxy.SetVariable("CHWorkItemId", null);
														ps.Runspace.SessionStateProxy.SetVariable("CHSetAsParentAuditItem", null);
														ps.Runspace.SessionStateProxy.SetVariable("CHObjectChangedProps", new object[] { });

														foreach (CmdLetCommand c in prr.ActionCommands)
														{
															PolicyManagerWindowsService.GetLog().Trace($"Run CmdLet: {c.Command}>>");
															ps.Commands.Clear();
															if (ps.Streams.Error != null)
															{
																ps.Streams.Error.Clear();
															}

															// The command's behaviour decides whether it runs at
															// all (its run condition) and how its output and
															// errors are routed.
															var behavior = BehaviorManager.GetBehavior(c);
															if (CPSHost.IsExecuteCommand(ps, behavior))
															{
																bool scriptAddedAsIs = false;
																ps.Runspace.SessionStateProxy.SetVariable("ChangeHistoryObjectName", null);
																ps.Runspace.SessionStateProxy.SetVariable("ChangeHistoryActionName", null);
																ps.Runspace.SessionStateProxy.SetVariable("LastResult", foundObjects);

																// Unless the script was added as is, a non-empty
																// previous result is piped into the command.
																// Example: "Set-X" becomes "$LastResult | Set-X".
																// `IgnoreResult` turns this piping off.
																string scriptLine = CPSHost.GetCommandScript(ps, c, allCommandLetsInfos, extensionsList, out scriptAddedAsIs, behavior);
																if (!scriptAddedAsIs)
																{
																	//if LastResult objects something
																	if (foundObjects != null && foundObjects.Count > 0 && !behavior.IgnoreResult)
																	{
																		scriptLine = $"$LastResult | {scriptLine}";
																	}
																}

																ps.Runspace.SessionStateProxy.SetVariable("LastOperationStartTime", DateTime.Now);
																PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", scriptLine);
																ps.AddScript(scriptLine);

																// `errorAction` is set before invoking so the
																// object-level catch can route a thrown error to the
																// command's error collection. With `ContinueOnError`
																// a thrown exception is swallowed and `foundObjects`
																// keeps the previous action's output.
																try
																{
																	errorAction = behavior.ToError;
																	foundObjects = ps.Invoke();
																	ps.Commands.Clear();
																}
																catch (Exception)
																{
																	if (!behavior.ContinueOnError)
																	{
																		throw;
																	}
																}

																// Scripts may set `$ChangeHistoryObjectName` or
																// `$ChangeHistoryActionName` to override the object
																// and action names shown in this object's
																// run-history detail.
																object objectName = ps.Runspace.SessionStateProxy.GetVariable("ChangeHistoryObjectName");
																if (objectName != null && !string.IsNullOrWhiteSpace((string)objectName))
																{
																	opDetails.ObjectName = (string)objectName;
																}

																object actionName = ps.Runspace.SessionStateProxy.GetVariable("ChangeHistoryActionName");
																if (actionName != null && !string.IsNullOrWhiteSpace((string)actionName))
																{
																	opDetails.ActionName = (string)actionName;
																}

																// `$ActionResults` grows with each action's output
																// for the current object, so later actions can read
																// earlier outputs.
																objResult.Add(foundObjects);
																ps.Runspace.SessionStateProxy.SetVariable("ActionResults", objResult);

																PolicyManagerWindowsService.GetLog().Trace("Invoke() return {0} objects", foundObjects == null ? 0 : foundObjects.Count);
																//check if error occurs
																var psErrors = ps.Streams.Error;
																// Errors written to the error stream do not throw
																// from `Invoke` by themselves. Here they are joined
																// and logged; without `ContinueOnError` they become
																// an exception that fails this object. With it they
																// are kept in `$LastActionErrorInformation` and
																// routed to the command's error collection.
																if (psErrors != null && psErrors.Count > 0)
																{
																	StringBuilder msg = new();
																	foreach (var err in psErrors)
																	{
																		msg.AppendLine(err.ToString());
																	}

																	PolicyManagerWindowsService.GetLog().Error(msg.ToString());
																	PolicyManagerWindowsService.GetLog().Error("Invoke() MainWebCommandExecutionProcess Error {0}", msg.ToString());
																	if (!behavior.ContinueOnError)
																	{
																		throw new Exception(msg.ToString());
																	}
																	else
																	{
																		ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", msg.ToString());
																	}

																	if (!string.IsNullOrWhiteSpace(behavior.ToError))
																	{
																		CPSHost.HandleResultCollection(ps, behavior.ToError, true);
																	}
																}
																else
																{
																	// On success the output becomes `$LastResult`, is
																	// routed to the behaviour's result collection if one
																	// is named, and the error information is cleared
																	// before any on-success command of the behaviour
																	// runs.
																	ps.Runspace.SessionStateProxy.SetVariable("LastResult", foundObjects);

																	if (!string.IsNullOrWhiteSpace(behavior.ToResult))
																	{
																		CPSHost.HandleResultCollection(ps, behavior.ToResult, false);
																	}

																	//RESET ERROR
																	ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", string.Empty);

																	CPSHost.ExecuteIfSuccessCommand(ps, behavior);
																}
															}
														}

														// A change-history record is built only when an
														// action set `$CHObjectId`, `$CHObjectName` is set,
														// and `$CHObjectChangedProps` is a non-empty array.
														object chObjectId = ps.Runspace.SessionStateProxy.GetVariable("CHObjectId");
														if (chObjectId != null)
														{
															object chObjectName = ps.Runspace.SessionStateProxy.GetVariable("CHObjectName");
															object chWorkItemId = ps.Runspace.SessionStateProxy.GetVariable("CHWorkItemId");
															object chSetAsParent = ps.Runspace.SessionStateProxy.GetVariable("CHSetAsParentAuditItem");
															object chObjectClass = ps.Runspace.SessionStateProxy.GetVariable("CHObjectClass");
															object chOperationType = ps.Runspace.SessionStateProxy.GetVariable("CHOperationType");
															object chObjectPath = ps.Runspace.SessionStateProxy.GetVariable("CHObjectPath") ?? string.Empty;
															object chChangedProps = ps.Runspace.SessionStateProxy.GetVariable("CHObjectChangedProps");
															if (chObjectName != null && chChangedProps != null && chChangedProps is Array changedPropsArray && changedPropsArray.Length > 0)
															{
																try
																{
																	string intRuleId = (string)ps.Runspace.SessionStateProxy.GetVariable("IntRuleID") ?? string.Empty;
																	string userComment = (string)ps.Runspace.SessionStateProxy.GetVariable("UserComment") ?? string.Empty;
																	// The initiator id is the SID text by default, but a
																	// non-empty initiator object GUID from the context
																	// takes its place.
																	string initiatorId = execOpCtxInfo != null ? execOpCtxInfo.InitiatorSidSer : null;
																	if (execOpCtxInfo != null && execOpCtxInfo.InitiatorObjectId != Guid.Empty)
																	{
																		initiatorId = execOpCtxInfo.InitiatorObjectId.ToString();
																	}

																	ChangesRecord changesRecord = new() {
																		ModifiedAt = DateTime.Now,
																		InitiatorId = initiatorId,
																		Initiator = execOpCtxInfo != null ? execOpCtxInfo.InitiatorName : null,
																		InitiatIp = execOpCtxInfo != null ? execOpCtxInfo.InitiatorIpAddress : null,
																		CorrelationId = execOpCtxInfo != null ? execOpCtxInfo.CorrelationId : Guid.Empty,
																		ObjectId = chObjectId.ToString().ToLower(),
																		ObjectName = chObjectName.ToString(),
																		ObjectPath = chObjectPath != null ? chObjectPath.ToString() : string.Empty,
																		Reason = userComment,
																		RuleId = intRuleId,
																		ChangedProperties = new List<PropChanged>(),
																		ObjectClass = chObjectClass as string,
																		OperationType = default,
																		WorkItemId = chWorkItemId as string
																	};

																	// When `$ApproverInfo` holds JSON, the approval
																	// details are attached, and its work item id
																	// replaces any value from `$CHWorkItemId`.
																	string approverInfoJson = (string)ps.Runspace.SessionStateProxy.GetVariable("ApproverInfo") ?? string.Empty;
																	if (!string.IsNullOrWhiteSpace(approverInfoJson))
																	{
																		ApproverInfoParam approverInfo = JsonConvert.DeserializeObject<ApproverInfoParam>(approverInfoJson);
																		changesRecord.Approval = new ApprovalInfo() {
																			ApprovedBy = approverInfo.ApproverName,
																			ApprovalComment = approverInfo.Comment,
																			ApprovedId = approverInfo.Id,
																			ApprovedSid = approverInfo.Sid
																		};
																		changesRecord.WorkItemId = approverInfo.WorkItemId.ToString();
																	}

																	// An operation type given as text is parsed by enum
																	// name; any other value is cast directly. A text
																	// value that matches no name throws, and the record
																	// is then dropped by the catch below.
																	if (chOperationType != null)
																	{
																		if (chOperationType is string operationTypeText)
																		{
																			changesRecord.OperationType = (OperationTypeEnum)Enum.Parse(typeof(OperationTypeEnum), operationTypeText);
																		}
																		else
																		{
																			changesRecord.OperationType = (OperationTypeEnum)chOperationType;
																		}
																	}

																	// Each changed-property entry is read as a hashtable
																	// with the optional keys name, tag, prop, type,
																	// oldval and newval. Missing keys leave empty or
																	// default values.
																	foreach (Hashtable propChange in changedPropsArray)
																	{
																		string propName = string.Empty;
																		string propId = string.Empty;
																		List<string> oldValues = new();
																		List<string> newValues = new();
																		PropChangeTypeEnum changeType = default;
																		string tag = string.Empty;
																		if (propChange.ContainsKey("name"))
																		{
																			propName = propChange["name"].ToString();
																		}

																		if (propChange.ContainsKey("tag"))
																		{
																			tag = propChange["tag"].ToString();
																		}

																		if (propChange.ContainsKey("prop"))
																		{
																			propId = propChange["prop"].ToString();
																		}

																		if (propChange.ContainsKey("type"))
																		{
																			object typeValue = propChange["type"];
																			if (typeValue is string typeText)
																			{
																				changeType = (PropChangeTypeEnum)Enum.Parse(typeof(PropChangeTypeEnum), typeText);
																			}
																			else
																			{
																				changeType = (PropChangeTypeEnum)typeValue;
																			}
																		}

																		// An array value adds one string per element; a
																		// single value adds one string. Null items and
																		// script blocks are stored as empty strings.
																		// Example: @("a", $null) gives ["a", ""].
																		if (propChange.ContainsKey("oldval"))
																		{
																			object oldValue = propChange["oldval"];
																			if (oldValue is Array oldArray)
																			{
																				foreach (object oldItem in oldArray)
																				{
																					oldValues.Add(oldItem != null && !(oldItem is ScriptBlock) ? oldItem.ToString() : string.Empty);
																				}
																			}
																			else
																			{
																				oldValues.Add(oldValue != null && !(oldValue is ScriptBlock) ? oldValue.ToString() : string.Empty);
																			}
																		}

																		if (propChange.ContainsKey("newval"))
																		{
																			object newValue = propChange["newval"];
																			if (newValue is Array newArray)
																			{
																				foreach (object newItem in newArray)
																				{
																					newValues.Add(newItem != null && !(newItem is ScriptBlock) ? newItem.ToString() : string.Empty);
																				}
																			}
																			else
																			{
																				newValues.Add(newValue != null && !(newValue is ScriptBlock) ? newValue.ToString() : string.Empty);
																			}
																		}

																		// Entries without a name are dropped, so a record
																		// may end up with fewer properties than the script
																		// supplied.
																		if (!string.IsNullOrWhiteSpace(propName))
																		{
																			changesRecord.ChangedProperties.Add(new PropChanged() {
																				Property = propId,
																				PropertyName = propName,
																				OpType = changeType,
																				Tag = tag,
																				OldValues = oldValues,
																				NewValues = newValues
																			});
																		}
																	}

																	try
																	{
																		// When the action set `$CHSetAsParentAuditItem` to
																		// true, the saved item's id is stored as the parent
																		// audit item. That id is written to the audit log
																		// together with the final JSON when the call
																		// returns.
																		long? auditItemId = session.DbManager.AddChangeHistory(changesRecord);
																		if (chSetAsParent != null && chSetAsParent is bool setAsParent && setAsParent && auditItemId.HasValue)
																		{
																			globalHashTable["ParentCHAuditItem"] = auditItemId;
																			PolicyManagerWindowsService.GetLog().Trace("Set as parent CH audit item Id:{0}", auditItemId.Value);
																		}
																	}
																	catch (Exception saveEx)
																	{
																		// A failed save does not fail the object. It is
																		// logged, and an item with status "Failed" is added
																		// to the output through `AddToOutputCollections`, so
																		// the user sees it in the results.
																		PolicyManagerWindowsService.GetLog().Trace("Failed to save change history record. Reason: Publisher Service is down or inaccessible");
																		PolicyManagerWindowsService.GetLog().Trace(saveEx, "AddChangeHistory>>}");
																		try
																		{
																			ps.Commands.Clear();
																			if (ps.Streams != null && ps.Streams.Error != null && ps.Streams.Error.Count > 0)
																			{
																				ps.Streams.Error.Clear();
																			}
																			ps.AddScript("AddToOutputCollections -ToError @{\"Error\"=\"Failed to save change history record. Reason: Publisher Service $((host).PrivateData.GetPublisherName()) is down or inaccessible.\";\"Status\"=\"Failed\"}");
																			ps.Invoke();
																			ps.Commands.Clear();
																		}
																		catch (Exception)
																		{
																		}
																	}
																}
																catch (Exception chEx)
																{
																	PolicyManagerWindowsService.GetLog().Trace(chEx, "AddChangeHistory>>");
																}
															}
														}

														// Per-object outputs are exposed as `$ResultSet`
														// (the last action's output for each object) and
														// `$ActionsResultSet` (every action's output for
														// each object).
														actionsResult.Add(objResult);
														resultSet.Add(foundObjects);

														ps.Runspace.SessionStateProxy.SetVariable("ResultSet", resultSet);
														ps.Runspace.SessionStateProxy.SetVariable("ActionsResultSet", actionsResult);

														PolicyManagerWindowsService.GetLog().Trace($"Run Actions<<");
													}
													catch (Exception ex)
													{
														// The exception message is exposed to later scripts,
														// routed to the failing command's error collection,
														// counted, and stored on this object's detail
														// record.
														ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", ex.Message);

														if (!string.IsNullOrWhiteSpace(errorAction))
														{
															CPSHost.HandleResultCollection(ps, errorAction, true);
														}

														PolicyManagerWindowsService.GetLog().Trace(ex, "[MainWebCommandExecutionProcess]Execute Actions steps>>");
														rhr.ObjectsErrors++;
														opDetails.ErrorDetails = ex.Message;
														opDetails.Result = RunHistoryResultEnum.Error;
														PolicyManagerWindowsService.GetLog().Error("Error: {0}", opDetails.ErrorDetails);

														StringBuilder errMsg = new();

														errMsg.AppendLine("Business rule failed to process an object.");
														errMsg.AppendLine($"Business rule: {rhr.RuleName}");
														errMsg.AppendLine($"Initiator: {rhr.Initiator}");
														errMsg.AppendLine($"Object: {props.DN}");
														errMsg.AppendLine($"Action(s): {opDetails.ActionName}");
														errMsg.AppendLine($"Error message: {opDetails.ErrorDetails}");

														if (!isRemoteScriptExecution)
														{
															PolicyManagerWindowsService.WriteEventLog(errMsg.ToString(), 6208, EventLogEntryType.Error);
														}
													}

													// Every processed object adds one detail record,
													// with Success or Error.
													rhr.DetailsRecords.Add(opDetails);

													// `psResult` is rebuilt after each object by
													// flattening the output of every action of every
													// object processed so far. Example: two objects with
													// two actions each give four collections merged into
													// one.
													psResult = new Collection<PSObject>();
													foreach (Collection<PSObject> actRes in actionsResult.SelectMany(objectResults => objectResults))
													{
														foreach (PSObject r in actRes)
														{
															psResult.Add(r);
														}
													}
												}
											}

											PolicyManagerWindowsService.GetLog().Trace($"Run actions on founded objects<<");
										}

										// The post stage receives the flattened action output.
										// When no action ran, `psResult` still holds the query
										// output, so that is passed instead.
										psInput = psResult;

										//checks for alternative object counter var
										var altObjCountVar = ps.Runspace.SessionStateProxy.GetVariable("AlternativeObjectCount");
										// A positive `$AlternativeObjectCount` set by the scripts
										// replaces the query count in history and notifications.
										if (altObjCountVar != null && (int)altObjCountVar > 0)
										{
											rhr.ObjectsFound = (int)altObjCountVar;
										}

										if (additionalBannerNeeded)
										{
											ps.Runspace.SessionStateProxy.SetVariable("cyverexAddFBanner", true);
										}

										//5. RunPostActionCommands
										if (prr.PostCommands != null && prr.PostCommands.Any())
										{
											// init rule variables to remove reassigned variable values from previous operations
											ps.Runspace.SessionStateProxy.SetVariable("UtilsCreateAndSaveReportFileName", string.Empty);
											PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {prr.RuleId} | {prr.Name}");
											CPSHost.InitFormVariables(ps, extensionsList, prr, allCommandLetsInfos, CPSHost.VariableInitType.Output);
											PolicyManagerWindowsService.GetLog().Trace($"Run Post Actions, Count:{prr.PostCommands.Count}>>");
											ProcessCommands(ps, extensionsList, prr.PostCommands.ToArray(), "PostResults", psInput, out psResult, allCommandLetsInfos);
											PolicyManagerWindowsService.GetLog().Trace("Run Post Actions<<");

											var reportCreated = ps.Runspace.SessionStateProxy.GetVariable("UtilsCreateAndSaveReportFileName");
											if (reportCreated != null && !string.IsNullOrWhiteSpace(reportCreated as string))
											{
												rhr.CreatedReportFile = (string)reportCreated;
											}
										}

										//6. create rules for post run
										HashSet<Guid> rulesInRoll1 = new();
										var recursionPostRules = new ArrayList();
										rulesInRoll1.Add(prr.RuleId);
										PolicyManagerWindowsService.GetLog().Trace($"Build post run rules list for: >>");
										bool recursionDetected = false;
										AddPostRules(prr, rules, ref rulesInRoll1, ref recursionPostRules, false, ref recursionDetected);
										PolicyManagerWindowsService.GetLog().Trace($"Build post run rules list. Count:{recursionPostRules.Count} <<");

										if (recursionPostRules.Count > 0)
										{
											ArrayList activePosts = new();
											foreach (PostRunItem postRunItem in recursionPostRules)
											{
												//disabled rules 
												bool addToPost = false;
												if (postRunItem.Behaviour != null && !postRunItem.Behaviour.IsDisabled)
												{
													if (!string.IsNullOrWhiteSpace(postRunItem.Behaviour.ExecuteIf))
													{
														if (CPSHost.IsExecuteCommand(ps, postRunItem.Behaviour))
														{
															addToPost = true;
														}
														else
														{
															addToPost = false;
														}
													}
													else
													{
														addToPost = true;
													}
												}

												if (addToPost)
												{
													activePosts.Add(postRunItem);
												}
											}

											if (activePosts.Count > 0)
											{
												// Inserting at the front makes this rule's
												// follow-ons run before anything queued earlier,
												// giving depth-first order through the chain.
												postRunRules.InsertRange(0, activePosts);
											}
										}
									}
									else
									{
										// With no objects found, the scripts' results are still
										// merged into the JSON before the "no objects" exception
										// is thrown.
										var emptyRunResults = ps.Runspace.SessionStateProxy.GetVariable("ResultsCollection") as Collection<PSObject>;
										if (emptyRunResults != null)
										{
											emptyRunResults = new Collection<PSObject>(emptyRunResults);
											// Short JSON, such as "[]", is replaced outright.
											// Otherwise both arrays lose their outer brackets and
											// are joined. Example: "[{a}]" and "[{b}]" give
											// "[{a},{b}]". When the new collection is empty,
											// nothing is appended.
											if (result.JsonResultData.Length <= 4)
											{
												result.JsonResultData = ConvertOutputToJson(ps, string.Empty, emptyRunResults, string.Empty, string.Empty, string.Empty, string.Empty);
											}
											else
											{
												var emptyRunJson = ConvertOutputToJson(ps, string.Empty, emptyRunResults, string.Empty, string.Empty, string.Empty, string.Empty);
												if (emptyRunResults.Count > 0)
												{
													var first = result.JsonResultData;
													first = first.Remove(0, 1);
													first = first.Remove(first.Length - 1, 1);
													emptyRunJson = emptyRunJson.Remove(0, 1);
													emptyRunJson = emptyRunJson.Remove(emptyRunJson.Length - 1, 1);
													result.JsonResultData = $"[{first},{emptyRunJson}]";
												}
											}
										}

										// This exception marks an empty run. The handlers below
										// queue follow-on rules for it and record it as a success.
										throw new Exception(Cyverex.PolicyManager.Resource.Error_NoObjectWereFound);
									}
								}

								if (!isRemoteScriptExecution)
								{
									//web log run
									var results = ps.Runspace.SessionStateProxy.GetVariable("ResultsCollection") as Collection<PSObject>;
									if (results != null)
									{
										results = new Collection<PSObject>(results);
										if (result.JsonResultData.Length <= 4)
										{
											result.JsonResultData = ConvertOutputToJson(ps, string.Empty, results, string.Empty, string.Empty, string.Empty, string.Empty);
										}
										else
										{
											///generate new json then merge 2 jsons into one
											var jsonReview = ConvertOutputToJson(ps, string.Empty, results, string.Empty, string.Empty, string.Empty, string.Empty);
											if (results.Count > 0)
											{
												var first = result.JsonResultData;
												first = first.Remove(0, 1);
												first = first.Remove(first.Length - 1, 1);
												jsonReview = jsonReview.Remove(0, 1);
												jsonReview = jsonReview.Remove(jsonReview.Length - 1, 1);
												result.JsonResultData = $"[{first},{jsonReview}]";
											}
										}
									}
								}
							}
							catch (Exception ex)
							{
								// The domain controller list is refreshed on any error other than
								// "no objects", and only when the rule needs the AD extension.
								string ldapErrorMessage = ExceptionHelper.GetLDAPErrorOrDefault(ex);
								// refresh AD domain controllers list on error if not "No objects were found ..."
								if (string.Compare(Cyverex.PolicyManager.Resource.Error_NoObjectWereFound, ldapErrorMessage, StringComparison.OrdinalIgnoreCase) != 0)
								{
									if (extensionsNamesToLoad.Contains("PM.Ext.AD"))
									{
										ValidateADDomainControllers(ps);
									}
								}

								if (string.Compare(Cyverex.PolicyManager.Resource.Error_NoObjectWereFound, ex.Message, StringComparison.OrdinalIgnoreCase) == 0)
								{
									// An empty run still queues its active follow-on rules, using
									// the same filter as the normal path. A chain therefore
									// continues even when a rule found nothing.
									HashSet<Guid> rulesInRoll1 = new();
									var recusionPostRules = new ArrayList();
									rulesInRoll1.Add(prr.RuleId);
									PolicyManagerWindowsService.GetLog().Trace($"Build post run rules list for: >>");
									bool recursionDetected = false;
									AddPostRules(prr, rules, ref rulesInRoll1, ref recusionPostRules, false, cyclingFound: ref recursionDetected);
									PolicyManagerWindowsService.GetLog().Trace($"Build post run rules list. Count:{recusionPostRules.Count} <<");

									if (recusionPostRules.Count > 0)
									{
										ArrayList activePostRules = new();
										foreach (PostRunItem postRunItem in recusionPostRules)
										{
											bool addPostRun = false;
											//disabled rules 
											if (postRunItem.Behaviour != null && !postRunItem.Behaviour.IsDisabled)
											{
												if (!string.IsNullOrWhiteSpace(postRunItem.Behaviour.ExecuteIf))
												{
													if (CPSHost.IsExecuteCommand(ps, postRunItem.Behaviour))
													{
														addPostRun = true;
													}
													else
													{
														addPostRun = false;
													}
												}
												else
												{
													addPostRun = true;
												}
											}

											if (addPostRun)
											{
												activePostRules.Add(postRunItem);
											}
										}

										if (activePostRules.Count > 0)
										{
											postRunRules.InsertRange(0, activePostRules);
										}
									}
								}

								// Only real errors are raised on the session. The session is
								// validated in both cases, and the exception is rethrown to mark
								// the run record.
								if (string.Compare(Cyverex.PolicyManager.Resource.Error_NoObjectWereFound, ex.Message, StringComparison.OrdinalIgnoreCase) != 0)
								{
									session.RiseError(ex.Message);
								}

								session.ValidateSession();
								throw;
							}

							// On success any error state left on the session is cleared before the
							// session is validated.
							session.ResetError();
							session.ValidateSession();
						}
						catch (Exception ex)
						{
							// The exception is logged and rethrown so the outer handler can fill
							// in the run record's error details.
							PolicyManagerWindowsService.GetLog().Trace(ex, "[MainWebCommandExecutionProcessOperation]PowerShell Main >>");
							throw;
						}
					}

					// Also reached by rules that are not execution sequences, which are recorded
					// as successful without running anything.
					rhr.Result = RunHistoryResultEnum.Success;
				}
				catch (Exception ex)
				{
					// In local runs the "no objects" error is turned back into Success. Any other
					// error adds one error and sets the result's message and error status. In
					// remote runs the result status is left unchanged.
					rhr.ErrorDetails = ExceptionHelper.GetLDAPErrorOrDefault(ex);
					rhr.Result = RunHistoryResultEnum.Error;
					if (!isRemoteScriptExecution)
					{
						if (string.Compare(Cyverex.PolicyManager.Resource.Error_NoObjectWereFound, rhr.ErrorDetails, StringComparison.OrdinalIgnoreCase) != 0)
						{
							rhr.ObjectsErrors++;
							result.Message = rhr.ErrorDetails;
							result.OperationStatus = OperationStatusEnum.Error;
						}
						else
						{
							rhr.Result = RunHistoryResultEnum.Success;
						}
					}
					if (isPermissionsValidationOperation)
					{
						// For property reading, the JSON becomes a single failed item. Quotes in
						// the message become apostrophes and line breaks are dropped before it is
						// placed inside the JSON string.
						result.JsonResultData = $"[{{\"Exception\":\"true\",\"Status\":\"Failed\",\"Error\":\"{ex.Message?.Replace("\"", "'").Replace("\r", "").Replace("\n", "")}\"}}]";
					}
				}

				if (!isRemoteScriptExecution)
				{
					EventLog.WriteEntry(PolicyManagerWindowsService._eventSource, $"Business Rule execution started.\nRule name: {rule.Name}\nRule ID:{rule.RuleId.ToString()}", EventLogEntryType.Information, 6216);
				}
				rhr.EndDateUtc = DateTime.UtcNow;

				PolicyRule rule1 = rule;
				// The mail status stays Unknown when notification is enabled but report generation
				// fails or returns no path, because no mail is then sent.
				rhr.MailSendResult = MailSendResultEnum.Unknown;
				string errMessage = string.Empty;

				//logging result and send notification
				if (!isRemoteScriptExecution && rule1.Notification != null)
				{
					PolicyManagerWindowsService.GetLog().Trace("Notification:{0}", rule1.Notification.Enabled ? "Enabled" : "Disabled");
				}

				if (!isRemoteScriptExecution && rule1.Notification != null && rule1.Notification.Enabled)
				{
					//generate report
					string reportfilePath = string.Empty;
					try
					{
						// The report is generated from the run record's XML. A failure is only
						// logged and suppresses the mail.
						reportfilePath = Reportgenerator.GenerateReport(rhr.ToXml());
					}
					catch (Exception ex1)
					{
						PolicyManagerWindowsService.GetLog().Trace(ex1, "[MainWebCommandExecutionProcess-Reportgenerator.GenerateReport]>>");
					}

					if (!string.IsNullOrWhiteSpace(reportfilePath))
					{
						// The subject placeholders are replaced with case-sensitive matching.
						// Example: "%rulename%: %errorcount% errors" becomes "Cleanup: 2 errors".
						string msgSubject = rule1.Notification.Subject;
						msgSubject = msgSubject.Replace("%errorcount%", rhr.ObjectsErrors.ToString());
						msgSubject = msgSubject.Replace("%objectscount%", rhr.ObjectsFound.ToString());
						msgSubject = msgSubject.Replace("%rulename%", rhr.RuleName);
						bool ok = Mailer.SendMail(session.DbManager.GetSettings(false), new MailInfo()
						{ To = rule1.Notification.To, Cc = rule1.Notification.Cc, Bcc = rule1.Notification.BCc, Message = "", Subject = msgSubject, AttachmentPath = reportfilePath },
						out errMessage);

						// The To, Cc and BCc lists are split on ";" or "," and joined with "," for
						// the run record. Example: "a;b" and "c" give "a,b,c".
						List<string> recipientsList = new();

						if (!string.IsNullOrWhiteSpace(rule1.Notification.To))
						{
							recipientsList.AddRange(rule1.Notification.To.Split(';', ',').ToList());
						}

						if (!string.IsNullOrWhiteSpace(rule1.Notification.Cc))
						{
							recipientsList.AddRange(rule1.Notification.Cc.Split(';', ',').ToList());
						}

						if (!string.IsNullOrWhiteSpace(rule1.Notification.BCc))
						{
							recipientsList.AddRange(rule1.Notification.BCc.Split(';', ',').ToList());
						}

						rhr.MailRecipients = recipientsList.Any() ? string.Join(",", recipientsList) : string.Empty;

						rhr.MailSendResult = ok ? MailSendResultEnum.Completed : MailSendResultEnum.Failed;
					}
				}
				else
				{
					// Remote runs also land here, so they are always marked NotConfigured.
					rhr.MailSendResult = MailSendResultEnum.NotConfigured;
					PolicyManagerWindowsService.GetLog().Trace("Notification is Not Configured");
				}

				if (!isRemoteScriptExecution)
				{
					StringBuilder msgResult = new();
					msgResult.AppendLine("Business Rule execution completed.");
					msgResult.AppendLine($"Business rule: {rhr.RuleName}");
					msgResult.AppendLine($"Initiator: {rhr.Initiator}");
					msgResult.AppendLine($"Total objects processed: {rhr.ObjectsFound}");
					msgResult.AppendLine($"Total errors: {rhr.ObjectsErrors}");
					msgResult.AppendLine($"Started: {rhr.StartDateUtc.ToString()}");
					msgResult.AppendLine($"Completed: {rhr.EndDateUtc.ToString()}");

					// The correlation id line appears only when a pass stored the id in
					// `globalHashTable`. That table lives for the whole call, so follow-on rules
					// report the first rule's id.
					Guid correlationId = Guid.NewGuid();

					if (globalHashTable.ContainsKey("CorrelationRequestID") && globalHashTable["CorrelationRequestID"] is Guid)
					{
						correlationId = (Guid)globalHashTable["CorrelationRequestID"];
						if (correlationId != Guid.Empty)
						{
							msgResult.AppendLine($"Operation Correlation ID: {correlationId.ToString()}");
						}
					}

					PolicyManagerWindowsService.WriteEventLog(msgResult.ToString(), 6207, EventLogEntryType.Information);
					PolicyManagerWindowsService.GetLog().Trace(msgResult.ToString());

					//add db history
					PolicyManagerWindowsService.GetLog().Trace("Save history record in db.");
					// Only local runs save history, and only after the mail result and end time
					// are set on the record.
					session.DbManager.AddRunHistoryRecord(rhr);
				}

				PolicyManagerWindowsService.GetLog().Trace($"MainWebCommandExecutionProcess<<");
				isToPostRun = false;
				// A follow-on item without `ContinueOnError` whose run had errors stops the chain
				// at once. On the first pass `priRunItem` is null, so the starting rule's errors
				// never stop the chain here.
				if (priRunItem != null && !priRunItem.Behaviour.ContinueOnError && rhr.ObjectsErrors > 0)
				{
					PolicyManagerWindowsService.GetLog().Trace($"MainWebCommandExecutionProcess --- !pri.Behaviour.ContinueOnError && wasErrorOnExecution <<");
					if (globalHashTable != null && globalHashTable.ContainsKey("ParentCHAuditItem") && session != null && session.Host != null)
					{
						session.Host.WriteAuditLog(globalHashTable["ParentCHAuditItem"] as long?, result.JsonResultData);
					}

					return result;
				}

				// The loop ends when the queue is empty. Remote runs never queue follow-ons, and
				// they leave after this single pass.
				if (postRunRules.Count <= 0)
				{
					break;
				}

				if (isRemoteScriptExecution)
				{
					break;
				}

				PolicyManagerWindowsService.GetLog().Trace($"MainWebCommandExecutionProcess --- Next Rule <<");
			}

			PolicyManagerWindowsService.GetLog().Trace($"MainWebCommandExecutionProcess<<");

			// The parent change-history id, if any pass set one, is written to the audit log
			// together with the final JSON before returning.
			if (globalHashTable != null && globalHashTable.ContainsKey("ParentCHAuditItem") && session != null && session.Host != null)
			{
				session.Host.WriteAuditLog(globalHashTable["ParentCHAuditItem"] as long?, result.JsonResultData);
			}

			return result;
		}
	}
}
