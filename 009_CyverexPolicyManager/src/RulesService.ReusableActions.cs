/*
 * Runs a reusable web action rule for the calling initiator once a chain of access checks passes,
 * then executes it synchronously or asynchronously. Report runs (RunReportAction carrying form
 * init parameters) take their own path: the selected report view is validated, the parameters are
 * trimmed to an allowed set, and the report starts asynchronously. Other calls resolve the rule,
 * check view permissions, map GC admin-unit templates to scopes, validate protected object tokens
 * (with a reverse lookup for GC tokens), check limit scopes, and run a synchronous access-check
 * pass that can turn the request into approval work items. Approve/reject calls replay the
 * compressed request stored on a work item. The parameters list is changed in place at many steps,
 * so the order of these steps matters.
 */
using Cyverex.Api.OAuth;
using Cyverex.Api.WinAuth;
using Cyverex.Graph.PowerShell;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.ServiceModel;
using Cyverex.CommonSuspendTransfer;

namespace Cyverex.PolicyManager
{
	internal partial class RulesService : IWebThemeManager, IRulesManager, ISettingsManager, IRunHistoryManager, IModulesManager, IExtensionsManager, ILicensesInfo, IGroupsManager, IRolesManager, IServiceInfo, IReplication, IActivationManager, IEventSystem, ISessionCallbackControl, IDbManager, IIdentityProvider, IOktaIntegrationProvider, IM365ConfigurationProvider, IDisposable
	{
		/// <summary>
		/// Report and asynchronous runs return Running with an AsyncId. A request whose every
		/// change went to approval returns Approval. Other calls return the rule's own result. Many
		/// access failures throw FaultException, but token and limit-scope failures return a
		/// Success status whose JSON holds a failed Validate row, so callers must inspect
		/// JsonResultData.
		/// </summary>
		public WebCommandResults RunReusableActionRule(Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context)
		{
			// This single context is passed to every downstream execution and scope lookup, and it
			// is serialized into stored approval requests.
			ExecutionOperationContext opContext = ExecutionOperationContext.GetExecutionOperationContext();
			var initiator = opContext.InitiatorSid.ToString();
			// The caller must be allowed to run the requested rule itself before any parameter is
			// read.
			if (!CanExecuteRule(ruleId))
			{
				throw new FaultException(Resource.Error_AccessDenied);
			}

			// A null list is replaced with an empty one so the Find, RemoveAll and Add calls below
			// need no null checks. A non-null list is modified in place.
			if (parameters == null)
			{
				parameters = new List<ExtSetVal>();
			}

			bool isQuery = context.Flags.HasFlag(ExecutionFlagsEnum.WebQuery);
			bool isSelfService = context.Flags.HasFlag(ExecutionFlagsEnum.SelfService);
			// isSS covers both flags. The steps below treat them differently: the token and
			// limit-scope checks run for non-SS calls and queries, while the access-check and
			// approval pass runs only for non-SS calls.
			bool isSS = isQuery || isSelfService;

			// The report path applies only to plain (non-query, non-self-service) RunReportAction
			// calls that carry FormListOfInitFormParameters. Without that parameter the call falls
			// through to the generic path below.
			if (!isSS && ruleId == SharedGuids.RunReportAction && parameters != null)
			{
				var prmFormInitFormParameters = parameters.Find(z => z.Id == "FormListOfInitFormParameters");
				if (prmFormInitFormParameters != null)
				{
					// SelectedReportRuleId carries protected token data that is unprotected
					// further down to obtain the view object id actually run.
					var prmWebViewSelected = parameters.Find(z => z.Id == "SelectedReportRuleId");
					if (prmWebViewSelected == null)
					{
						throw new FaultException(Resource.Error_AccessDenied);
					}

					// The report rule id must be non-blank, parse as a GUID (Guid.Parse throws
					// FormatException otherwise), be executable by the caller, and be a
					// WebQueryTemplate rule.
					var prmCyverexRReportWebViewSelected = parameters.Find(o => o.Id == "SelectedReportRuleObjScope");
					if (prmCyverexRReportWebViewSelected == null || string.IsNullOrWhiteSpace(prmCyverexRReportWebViewSelected.Val))
					{
						PolicyManagerWindowsService.GetLog().Trace("SelectedReportRuleObjScope is empty - Access Denied.");
						throw new FaultException(Resource.Error_AccessDenied);
					}

					var webViewSelected = Guid.Parse(prmCyverexRReportWebViewSelected.Val);
					PolicyManagerWindowsService.GetLog().Trace($"Report webViewSelected: {webViewSelected}");
					if (!CanExecuteRule(webViewSelected))
					{
						PolicyManagerWindowsService.GetLog().Trace("CanExecuteRule - Access Denied.");
						throw new FaultException(Resource.Error_AccessDenied);
					}

					// The rule is looked up in the full rule list from DbManager so that its Type
					// can be checked.
					var webViewRule = _ruleManager.DbManager.GetRulesObj().Find(x => x.RuleId == webViewSelected);
					if (webViewRule == null || webViewRule.Type != RuleTypeHandleEnum.WebQueryTemplate)
					{
						PolicyManagerWindowsService.GetLog().Trace("RuleTypeHandleEnum.WebQueryTemplate CanExecuteRule - Access Denied.");
						throw new FaultException(Resource.Error_AccessDenied);
					}

					// Display name for the run-history record. When none is supplied it falls back
					// to the view object id taken from the token.
					string cyverexReportNewViewName = string.Empty;
					ExtSetVal prmCyverexRReportNewViewName = parameters.Find(x => x.Id == "CyverexReportNewName");
					if (prmCyverexRReportNewViewName != null)
					{
						cyverexReportNewViewName = prmCyverexRReportNewViewName.Val;
					}

					// CyverexWebViewId must be present, and it is then overwritten with the
					// validated report rule id. The scope lookup below therefore uses the checked
					// rule instead of the client-supplied view.
					var prmViewId = parameters.Find(z => z.Id == "CyverexWebViewId");
					if (prmViewId == null || string.IsNullOrWhiteSpace(prmViewId.Val))
					{
						throw new FaultException(Resource.Error_AccessDenied);
					}

					prmViewId.Val = prmCyverexRReportWebViewSelected.Val;

					// The unprotected token exposes an ObjectId property, which gives the rule id
					// that is started at the end of this path.
					var xdoc = CPSHost.GetUnProtectedTokenDataS(prmWebViewSelected.Val);
					var prmGCManagedViewId = parameters.Find(z => z.Id == "FormListOfInitFormParameters");
					List<string> paramsList = new List<string>();
					if (prmGCManagedViewId != null && !string.IsNullOrWhiteSpace(prmGCManagedViewId.Val))
					{
						paramsList = JsonConvert.DeserializeObject<List<string>>(prmGCManagedViewId.Val);
					}

					// Allow list: a parameter is kept only if FormListOfInitFormParameters names
					// it or it is one of these three. Example: with the list ["Dept"] and
					// parameters Dept, Foo and Ticket, only Foo is removed. CyverexReportNewName
					// was read above, before this removal.
					string[] paramShouldBeIncluded = new string[] { "CyverexWebViewId", "UserComment", "Ticket" };
					parameters.RemoveAll(x => paramsList.Contains(x.Id) == false && paramShouldBeIncluded.Contains(x.Id) == false);

					var strWebViewId = Guid.Parse((string)xdoc.Properties["ObjectId"].Value);
					if (string.IsNullOrWhiteSpace(cyverexReportNewViewName))
					{
						cyverexReportNewViewName = strWebViewId.ToString();
					}

					// Always true at this point, because blank values were rejected above and the
					// value was replaced with the validated rule id.
					if (prmViewId != null && !string.IsNullOrWhiteSpace(prmViewId.Val))
					{
						var reportViewId = Guid.Parse(prmViewId.Val);
						var reportQuery = GetRule(reportViewId) as PSQueryPolicyRule;
						if (reportQuery != null)
						{
							// Only queries that declare a FormScope variable need a scope.
							// GetRulesScopes must return exactly one entry for this rule with a
							// non-blank scope, which is then passed on as
							// QueryRunReportScopeParam; any other outcome is denied.
							if (reportQuery.QueryVarVals != null && reportQuery.QueryVarVals.Find(n => n.Id == "FormScope") != null)
							{
								var reportScopes = _ruleManager.GetRulesScopes(new List<Guid>() { reportQuery.RuleId }, opContext);
								if (reportScopes != null && reportScopes.Count == 1 && reportScopes[0].RuleId == reportQuery.RuleId && !string.IsNullOrWhiteSpace(reportScopes[0].Scope))
								{
									parameters.Add(new ExtSetVal() { Id = "QueryRunReportScopeParam", Val = reportScopes[0].Scope });
								}
								else
								{
									throw new FaultException(Resource.Error_AccessDenied);
								}
							}
						}
						else
						{
							throw new FaultException(Resource.Error_AccessDenied);
						}
					}

					// The history record is written before the report starts.
					AddRecordToRunHistoryOperation(opContext, ruleId, "Run Report", cyverexReportNewViewName);

					string reportAsyncId = Guid.NewGuid().ToString();
					// Identity parameters are added after the allow-list filter, so the filter
					// does not remove them.
					SetIdentityParameters(parameters, opContext, true, false);
					// The run uses the object id from the token (strWebViewId), not ruleId. The
					// new AsyncId lets the caller follow the run.
					RunRuleNowReport(strWebViewId, context, parameters, reportAsyncId);
					return new WebCommandResults()
					{
						Message = string.Empty,
						JsonResultData = "[]",
						OperationStatus = OperationStatusEnum.Running,
						AsyncId = reportAsyncId
					};
				}
			}

			// AccessList is kept for the UIAccess role check and the attribute-policy pass further
			// down.
			var initiatorAccess = opContext.AccessList;
			SetIdentityParameters(parameters, opContext, true, false);

			PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule>>, RuleId:{0}", ruleId.ToString());

			string initiatorName = opContext.InitiatorName;

			// Only PSQueryPolicyRule instances can run here. Unknown ids and other rule types are
			// denied with the same message.
			PSQueryPolicyRule rule = GetRule(ruleId) as PSQueryPolicyRule;
			if (rule == null)
			{
				throw new FaultException(Resource.Error_AccessDenied);
			}

			// Both view ids stay null when their parameters are absent, and later checks rely on
			// HasValue. mapRuleToScope maps template rule ids to FormScope text with the
			// admin-unit scope substituted. It is passed to every execution of this request,
			// including stored approval requests.
			Guid? gcManagedView = null;
			Guid? cyverexWebViewId = null;
			Dictionary<Guid, string> mapRuleToScope = new Dictionary<Guid, string>();
			if (parameters != null)
			{
				var prmRuleView = parameters.Find(l => l.Id == "GCManagedViewID");
				if (prmRuleView != null && !string.IsNullOrWhiteSpace(prmRuleView.Val))
				{
					// new Guid throws FormatException on a non-GUID value. The exception is not
					// caught in this method.
					var gcView = new Guid(prmRuleView.Val);
					gcManagedView = gcView;
					if (!CanExecuteRule(gcView))
					{
						PolicyManagerWindowsService.GetLog().Trace<string, string>("[Error]RunReusableActionRule Access Denied GCManagedWebViewId>> RuleId:{0}, Initiator:{1}", prmRuleView.Val, initiatorName);
						throw new FaultException(Resource.Error_AccessDenied);
					}
				}

				var prmCyverexWebViewId = parameters.Find(l => l.Id == "CyverexWebViewId");
				if (prmCyverexWebViewId != null && !string.IsNullOrWhiteSpace(prmCyverexWebViewId.Val))
				{
					var cyverexView = new Guid(prmCyverexWebViewId.Val);
					cyverexWebViewId = cyverexView;
					// FakeSelfServiceQuery skips both the permission check and the scope mapping
					// below.
					if (!CanExecuteRule(cyverexView) && cyverexView != SharedGuids.FakeSelfServiceQuery)
					{
						PolicyManagerWindowsService.GetLog().Trace<string, string>("[Error]RunReusableActionRule Access Denied CyverexWebViewId>> RuleId:{0}, Initiator:{1}", prmCyverexWebViewId.Val, initiatorName);
						throw new FaultException(Resource.Error_AccessDenied);
					}

					//Find if query is GCManaged and Scoped. In the case of self-service for particular admin units get admin unit scope parameter and apply to query scope. Modification on the fly. Do not modify the query.
					if (cyverexView != SharedGuids.FakeSelfServiceQuery)
					{
						PSQueryPolicyRule qry = GetRule(cyverexView) as PSQueryPolicyRule;
						if (qry != null)
						{
							var formScope = qry.QueryVarVals.Find(z => z.Id == "FormScope");
							// Only queries whose FormScope is literally "($Null)" (compared
							// case-insensitively) are expanded per admin unit.
							if (formScope != null && string.Compare(formScope.Val, "($Null)", StringComparison.OrdinalIgnoreCase) == 0)
							{
								if (SharedGuids.NotGCSelfServiceRules.Contains(qry.RuleId) == false)
								{
									var adminUnits = _ruleManager.DbManager.GetAdminUnitsObj();
									Guid[] gcList = null;
									// The first category whose id array contains the query id or
									// its source template id is used. If no category matches,
									// gcList stays null and no scopes are mapped.
									foreach (var itm in SharedGuids.GCCategoryMap)
									{
										if (itm.Value.Contains(qry.RuleId) || ((qry.SourceTemplateRuleId != Guid.Empty) && itm.Value.Contains(qry.SourceTemplateRuleId)))
										{
											gcList = itm.Value;
											break;
										}
									}

									if (gcList != null)
									{
										// An entry is mapped for every WebQueryTemplate in the
										// matched category, not only for the query being run.
										List<PolicyRule> allQueries = ListRules().Where(x => x.Type == RuleTypeHandleEnum.WebQueryTemplate).ToList<PolicyRule>();
										foreach (var t in allQueries)
										{
											if (gcList.Contains(t.RuleId) || gcList.Contains(t.SourceTemplateRuleId))
											{
												var templatePsQry = t as PSQueryPolicyRule;
												if (templatePsQry != null && templatePsQry.QueryVarVals != null)
												{
													var varFormScope = templatePsQry.QueryVarVals.Find(j => j.Id == "FormScope");
													if (varFormScope != null)
													{
														// varFSVal starts as the raw FormScope. When no
														// substitution applies, the raw value is what gets
														// mapped.
														var varFSVal = varFormScope.Val;
														if (varFormScope.Val != null && varFormScope.Val.IndexOf("$AdminUnitFormScope") != -1)
														{
															//if no users - reset auscope
															if (templatePsQry.AdminUnitId != null && (templatePsQry.AdminUnitId ?? Guid.Empty) != Guid.Empty)
															{
																// If the template's admin unit is missing or has no
																// settings, the raw FormScope is kept unchanged.
																var adUnit = adminUnits.Find(zx => zx.AdminUnitId == templatePsQry.AdminUnitId);
																if (adUnit != null && adUnit.SettingsVals != null && adUnit.SettingsVals.Count > 0)
																{
																	var findAdminUnitFormScope = adUnit.SettingsVals.Find(zz => zz.Id == "AdminUnitFormScope");
																	// A blank AdminUnitFormScope setting maps the
																	// template to an empty scope instead of leaving the
																	// placeholder in place.
																	if (findAdminUnitFormScope != null && !string.IsNullOrWhiteSpace(findAdminUnitFormScope.Val))
																	{
																		PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule>>AdminUnitFormScope Init: {0}", varFormScope.Val);
																		// Values starting with $ or ($ are expressions and
																		// are inserted as they are. The longer token
																		// "$($AdminUnitFormScope)" is replaced first;
																		// replacing the shorter token first would turn it
																		// into "$(value)".
																		if ((findAdminUnitFormScope.Val.Trim().StartsWith("$") || findAdminUnitFormScope.Val.Trim().StartsWith("($")))
																		{
																			varFSVal = varFSVal.Replace("$($AdminUnitFormScope)", findAdminUnitFormScope.Val).Replace("$AdminUnitFormScope", findAdminUnitFormScope.Val);
																		}
																		else
																		{
																			string paramValue = findAdminUnitFormScope.Val;
																			// A literal value used inside a $( ) expression that
																			// concatenates with + is quoted, with its outer
																			// quotes trimmed and inner quotes doubled. Example:
																			// a"b becomes "a""b", and "x" becomes "x".
																			if (varFormScope.Val.IndexOf("+") != -1 && varFormScope.Val.Trim().StartsWith("$("))
																			{
																				paramValue = "\"" + findAdminUnitFormScope.Val.Trim('\"').Replace("\"", "\"\"") + "\"";
																			}

																			varFSVal = varFSVal.Replace("$($AdminUnitFormScope)", paramValue).Replace("$AdminUnitFormScope", paramValue);
																		}

																		PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule>>AdminUnitFormScope Fix: {0}", varFSVal);
																	}
																	else
																	{
																		varFSVal = string.Empty;
																	}
																}
															}
														}

														// The key is the template rule id, and the value is
														// the final scope text (raw, substituted or empty).
														mapRuleToScope.Add(templatePsQry.RuleId, varFSVal);
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// The token validation runs for plain calls and WebQuery calls, and is skipped only
			// for pure self-service calls.
			if (!isSS || (context.Flags.HasFlag(ExecutionFlagsEnum.WebQuery)))
			{
				if (parameters.Count > 0)
				{
					// Every exception thrown in this block, FaultException included, is caught
					// below and converted into a failed Validate result.
					try
					{
						List<CyverexSecToken> cyverexTokens = new List<CyverexSecToken>();

						// Each semicolon-separated id is protected data. Unprotected, it is a
						// "[>|<]"-separated record of object id, DN, view id, command id, GC view
						// id, comma-separated tags and an optional guardian id.
						var prmCyverexSelObj = parameters.Find(z => z.Id == "CyverexSelectedObjectsIds");
						if (prmCyverexSelObj != null && !string.IsNullOrWhiteSpace(prmCyverexSelObj.Val))
						{
							var actionSelObj = prmCyverexSelObj.Val.Split(';');
							foreach (var id in actionSelObj)
							{
								var xml = Cyverex.PolicyManager.Common.Misc.DataProtector.GetProtectedData(id);
								if (string.IsNullOrWhiteSpace(xml) || xml.IndexOf("[>|<]") == -1)
								{
									PolicyManagerWindowsService.GetLog().Trace($"INVALID ID >> {id}");
									throw new FaultException("Invalid Id");
								}

								// The marker is turned into newlines so a single-character Split
								// can be used. Records with fewer than six fields add no token.
								var entries = xml.Replace("[>|<]", "\n").Split('\n');
								if (entries.Count() >= 6)
								{
									List<string> tags = new List<string>();
									if (!string.IsNullOrWhiteSpace(entries[5]))
									{
										tags = entries[5].Split(',').ToList();
									}

									// The guardian id exists only in records with seven or more
									// fields.
									string guard = entries.Length >= 7 ? entries[6] : null;
									cyverexTokens.Add(new CyverexSecToken { ObjectId = entries[0], Dn = entries[1], ViewId = entries[2], CommandId = entries[3], GcViewId = entries[4], Tags = tags, GuardianId = guard });
									if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
									{
										PolicyManagerWindowsService.GetLog().Trace($"ID:{entries[0] ?? string.Empty}>>DN:{entries[1] ?? string.Empty} ViewID:{entries[2] ?? string.Empty} ActionID:{entries[3] ?? string.Empty} GCViewID:{entries[4] ?? string.Empty} Tag:{entries[5] ?? string.Empty} GuardianId:{guard ?? string.Empty}");
									}
								}
							}
						}

						if (cyverexTokens.Count > 0)
						{
							//check picker
							var tokenPicker = cyverexTokens.Where(z => z.Tags != null && (z.Tags.Contains("Pi"))).ToList();
							// Tokens tagged Pi are rejected outright when an action is run.
							if (tokenPicker != null && tokenPicker.Count > 0)
							{
								throw new FaultException("Picker token on action found");
							}

							var gcTokens = cyverexTokens.Where(z => z.Tags != null && (z.Tags.Contains("GC"))).ToList();
							bool isGcToken = gcTokens.Count > 0;
							// The tokens must be either all GC tokens or none; a mix is rejected.
							if (isGcToken && gcTokens.Count != cyverexTokens.Count)
							{
								throw new FaultException("Different amount of GC tokens");
							}

							if (isGcToken)
							{
								// GC tokens require a CyverexWebViewId that equals every token's
								// ViewId, and also a GCManagedViewID.
								if (cyverexWebViewId.HasValue)
								{
									// Guid?.ToString gives the lowercase hyphenated form, and the
									// comparison is ordinal, so token view ids must use that exact
									// form.
									string strView = cyverexWebViewId.ToString();
									if (cyverexTokens.Find(x => x.ViewId != strView) != null)
									{
										throw new FaultException("Different gcview Id");
									}
								}
								else
								{
									throw new FaultException("ViewId is empty");
								}

								if (!gcManagedView.HasValue)
								{
									throw new FaultException("gcview Id not specified");
								}

								// With several tokens, every DN that contains a comma must share
								// the same parent. Escaped commas are masked first so they are not
								// read as separators. Example: "CN=A\, B,OU=Sales,DC=ex" yields
								// the parent ",ou=sales,dc=ex". DNs that are blank or have no
								// comma are skipped.
								if (cyverexTokens.Count > 1)
								{
									//all records in the list from the same base dn (all scopes at the same level)
									string baseDn = null;
									foreach (var c in cyverexTokens)
									{
										if (!string.IsNullOrWhiteSpace(c.Dn))
										{
											string tkdn = c.Dn.ToLower().Replace("\\,", "~@#~");
											int firstCommaPos = tkdn.IndexOf(',');
											if (firstCommaPos != -1)
											{
												var curBaseDn = tkdn.Substring(firstCommaPos);
												if (baseDn == null)
												{
													baseDn = curBaseDn;
												}
												else if (string.Compare(baseDn, curBaseDn, StringComparison.OrdinalIgnoreCase) != 0)
												{
													throw new FaultException("GC objects DNs from different scopes. Not Supported.");
												}
											}
										}
									}
								}

								// The DNs are joined with semicolons, and any semicolon inside a
								// DN is first escaped as "[>*<]".
								var rpDns = string.Join(";", cyverexTokens.Select(p => p.Dn.Replace(";", "[>*<]")).ToList());
								List<string> lstRpObjIDs = cyverexTokens.Select(p => p.ObjectId).ToList();

								// The null entries clear the search inputs, the result limit is
								// raised, and ReverseLookupDNs restricts the preview to the
								// selected DNs.
								List<ExtSetVal> adParams = new List<ExtSetVal>
{
								new ExtSetVal { Id = "CyverexQuickSearch", Val = null },
								new ExtSetVal { Id = "CyverexWebMaxResults", Val = "1000000" },
								new ExtSetVal { Id = "CyverexSelectedObjectsIds", Val = null },
								new ExtSetVal { Id = "CyverexWebViewId", Val = null },
								new ExtSetVal { Id = "GCManagedViewID", Val = null },
								new ExtSetVal { Id = "CyverexTag", Val = null },
								new ExtSetVal { Id = "CyverexSelectedSearchScope", Val = null },
								new ExtSetVal { Id = "CyverexAdditionalReadProperties", Val = null },
								new ExtSetVal { Id = "CyverexProhibitedSearchScopes", Val = null },
								new ExtSetVal { Id = "ReverseLookupDNs", Val = rpDns }
};

								try
								{
									// The GC managed view is previewed with the RPReverseCheck
									// flag. Each selected object id must appear in the returned
									// JSON (case-insensitive substring match), which ties the
									// selection to a view the caller may use.
									PreviewDataResults result = PreviewQueryRule(gcManagedView.Value, adParams, new RuleExecutionContext() { Flags = ExecutionFlagsEnum.RPReverseCheck, Tag = null });
									if (result == null || string.IsNullOrWhiteSpace(result.JsonData))
									{
										throw new FaultException("No data returned");
									}

									foreach (var id in lstRpObjIDs)
									{
										if (result.JsonData.IndexOf(id, StringComparison.OrdinalIgnoreCase) == -1)
										{
											throw new FaultException("Reverse Lookup falied");
										}
									}
								}
								catch (Exception re)
								{
									PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule Access Denied Reverse Check>>, Message:{0}", re.Message);
									// The exception is rethrown so the outer catch converts it
									// into the failed Validate result.
									throw re;
								}
							}
							else
							{
								// For non-GC tokens, view consistency is checked only when a
								// CyverexWebViewId was supplied.
								if (cyverexWebViewId.HasValue)
								{
									string strView = cyverexWebViewId.ToString();
									if (cyverexTokens.Find(x => x.ViewId != strView) != null)
									{
										throw new FaultException("Different view Id");
									}
								}
							}
						}
					}
					catch (Exception te)
					{
						// Any token failure returns Success status with a failed Validate row, not
						// an exception.
						PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule Access Denied Token Check>>, Message:{0}", te.Message);

						return new WebCommandResults()
						{
							AsyncId = null,
							Message = "Command completed successfully.",
							OperationStatus = OperationStatusEnum.Success,
							JsonResultData = "[{\"Operation\":\"Validate\",\"Error\":\"Access Denied.\",\"Status\":\"Failed\"}]"
						};
					}
				}
			}


			if (!isSS || isQuery)
			{
				//now check is common access has the right(admin unit scope + action executed from form)
				var initiatorAccessRoleType = initiatorAccess.RoleType.HasFlag(RoleTypeEnum.UIAccess);
				// Callers without UIAccess need a limit-scope entry that lists both the view used
				// and this action.
				var limitScopeInfoList = GetScopesLimitInfo();

				if (!initiatorAccessRoleType)
				{
					// The GC view is checked first. When neither view id is given, no limit-scope
					// check is made and execution continues.
					if (gcManagedView.HasValue && gcManagedView != Guid.Empty)
					{
						foreach (var limitScopeInfo in limitScopeInfoList)
						{
							if (limitScopeInfo.WebQueries != null && limitScopeInfo.WebQueries.Contains(gcManagedView.Value) && limitScopeInfo.Actions != null && limitScopeInfo.Actions.Contains(ruleId))
							{
								initiatorAccessRoleType = true;
								break;
							}
						}

						if (!initiatorAccessRoleType)
						{
							return new WebCommandResults()
							{
								AsyncId = null,
								Message = "Command completed successfully.",
								OperationStatus = OperationStatusEnum.Success,
								JsonResultData = "[{\"Operation\":\"Validate\",\"Error\":\"Access Denied.\",\"Status\":\"Failed\"}]"
							};
						}
					}

					// Once the GC view check has set the flag, this second check cannot deny.
					if (cyverexWebViewId.HasValue && cyverexWebViewId != Guid.Empty)
					{
						foreach (var limitScopeInfo in limitScopeInfoList)
						{
							if (limitScopeInfo.WebQueries != null && limitScopeInfo.WebQueries.Contains(cyverexWebViewId.Value) && limitScopeInfo.Actions != null && limitScopeInfo.Actions.Contains(ruleId))
							{
								initiatorAccessRoleType = true;
								break;
							}
						}

						if (!initiatorAccessRoleType)
						{
							return new WebCommandResults()
							{
								AsyncId = null,
								Message = "Command completed successfully.",
								OperationStatus = OperationStatusEnum.Success,
								JsonResultData = "[{\"Operation\":\"Validate\",\"Error\":\"Access Denied.\",\"Status\":\"Failed\"}]"
							};
						}
					}
				}
			}

			// Set when any ApprovalData row reports partial approval, meaning part of the request
			// still runs now.
			bool approvalOperationNeeded = false;
			if (!isSS)
			{
				// The access-check parameters go on a copy, so they do not reach the real
				// execution below.
				List<ExtSetVal> lstWebParams = new List<ExtSetVal>(parameters);
				lstWebParams.Add(new ExtSetVal()
				{
					Id = "CyverexCheckAccessCheckPolicy",
					Val = "true"
				});

				// attrXml stays empty when no attribute policies exist. The same XML is reused by
				// VerifyAccessCheckInt further down.
				var accessCheckAttr = initiatorAccess.AttributePolicies;
				string attrXml = string.Empty;
				if (accessCheckAttr != null)
				{
					attrXml = accessCheckAttr.ToXml(true);
					lstWebParams.Add(new ExtSetVal()
					{
						Id = "CyverexCheckAccessCheckPolicyAttrPolicy",
						Val = attrXml
					});
				}
				else
				{
					lstWebParams.Add(new ExtSetVal() { Id = "CyverexCheckAccessCheckPolicyAttrPolicy", Val = null });
				}

				// The check pass always runs with the SelfService flag, whatever the caller's
				// flags were, and keeps the caller's Tag.
				RuleExecutionContext ctx = new RuleExecutionContext() {Flags = ExecutionFlagsEnum.SelfService, Tag = context.Tag};
				WebCommandResults checkResult = _ruleManager.ExecuteWebSyncPolicyRule(new PolicyTask(rule, false, initiatorName)
				{
					Parameters = lstWebParams,
					ExecutionContext = ctx,
					ExecutionOpContext = opContext,
					MapRuleToScope = mapRuleToScope
				});

				// Any "Status":"Failed" text in the check result denies the request, and the check
				// result is returned as it is.
				if (checkResult != null && checkResult.JsonResultData.Contains("\"Status\":\"Failed\""))
				{
					PolicyManagerWindowsService.GetLog().Trace<string, string>("RunReusableActionRule Access Denied>>, RuleId:{0}, Initiator:{1}", ruleId.ToString(), initiatorName);
					return checkResult;
				}

				// ApprovalData rows describe approval requests. Each request's payload is
				// serialized and stored on its work item.
				if (checkResult != null && checkResult.JsonResultData.Contains("\"Operation\":\"ApprovalData\""))
				{
					PolicyManagerWindowsService.GetLog().Trace($"Approval>>");
					PolicyManagerWindowsService.GetLog().Trace(checkResult.JsonResultData);
					try
					{
						var approvelData = JsonConvert.DeserializeObject<List<ApprovalDataWraper>>(checkResult.JsonResultData);
						foreach (var appData in approvelData)
						{
							if (appData.Operation == "ApprovalData")
							{
								PolicyManagerWindowsService.GetLog().Trace(appData.PartialApproval);
								// The flag is ORed across rows, so one partial-approval row is
								// enough to set it.
								approvalOperationNeeded |= appData.PartialApproval;
								if (appData.ApprovalRequests != null && appData.ApprovalRequests.Count > 0)
								{
									foreach (var apOp in appData.ApprovalRequests)
									{
										// This snapshot holds the current parameters, context,
										// scope map and operation context. The approve branch
										// further down unzips it and replays it.
										var cmd = new SerializedWebRequest
										{
											WebParameters = new List<ExtSetVal>(parameters),
											WebDecodedParameters = new List<ExtSetVal>(),
											PropertyChanged = new List<PropChangedJson>(),
											ExecutionContext = context,
											MapRuleToScope = JsonConvert.SerializeObject(mapRuleToScope),
											ExecutionOpContext = JsonConvert.SerializeObject(opContext)
										};

										if (apOp.RemoveFromRequest != null && apOp.RemoveFromRequest.Count > 0)
										{
											// Parameters that this approval request handles are
											// removed from its stored copy, matching ids
											// case-insensitively.
											cmd.WebParameters.RemoveAll(zz => apOp.RemoveFromRequest.Contains(zz.Id, StringComparer.OrdinalIgnoreCase));
										}

										// The selected ids are stored in decoded form and
										// re-encrypted when the request is approved.
										cmd.WebDecodedParameters.Add(new ExtSetVal()
										{
											Id = "CyverexSelectedObjectsIds",
											Val = apOp.CyverexSelectedObjectsIds
										});
										// -1 means no work item id was given, and no payload is
										// stored in that case.
										long workItemId = -1;
										if (apOp.WorkItemId != null)
										{
											workItemId = Convert.ToInt64(apOp.WorkItemId);
										}

										if (apOp.ParametersDecoded != null && apOp.ParametersDecoded.Count > 0)
										{
											foreach (var p in apOp.ParametersDecoded)
											{
												cmd.WebDecodedParameters.Add(new ExtSetVal() { Id = p.Key, Val = p.Value });
											}
										}

										if (apOp.ChangedProperties != null && apOp.ChangedProperties.Count > 0)
										{
											var propJs = new List<PropChangedJson>();
											foreach (var k in apOp.ChangedProperties)
											{
												propJs.Add(new PropChangedJson()
												{
													Property = k.Property,
													Tag = k.Tag,
													PropertyName = k.PropertyName,
													OldValues = k.OldValues,
													NewValues = k.NewValues,
													OldValuesRaw = k.OldValuesRaw,
													NewValuesRaw = k.NewValuesRaw
												});
											}

											cmd.PropertyChanged = propJs;
										}

										if (workItemId != -1)
										{
											// The payload is compressed XML. GetUnZipContent and
											// SerializedWebRequest.FromXml reverse it on approval.
											_ruleManager.DbManager.UpdateWorkItemPayload(workItemId, Cyverex.PolicyManager.Common.Misc.Compress.GetZipContent(cmd.ToXml()));
										}
									}

									// This runs inside the row loop, so once any earlier row has
									// set the flag, later rows' ReplaceInMainRequest entries are
									// applied as well.
									if (approvalOperationNeeded)
									{
										if (appData.ReplaceInMainRequest != null)
										{
											foreach (var k in appData.ReplaceInMainRequest)
											{
												// A null value removes the parameter from the
												// immediate request. A key that is not present
												// throws, and the catch below fails the request.
												if (k.Value == null)
												{
													//assume it to be removed
													parameters.RemoveAll(zz => zz.Id == k.Key);
												}
												else
												{
													var prm = parameters.Find(zz => zz.Id == k.Key);
													if (prm != null)
													{
														prm.Val = k.Value;
													}
													else
													{
														throw new FaultException("Wrong path...");
													}
												}
											}
										}
									}
								}
							}
						}
					}
					catch (Exception ae)
					{
						// Any error in this block, including a missing replace target, returns
						// Error status without executing the rule.
						PolicyManagerWindowsService.GetLog().Trace(ae, "RunReusableActionRule>>");
						return new WebCommandResults()
						{
							Message = "Approval data could not be processed.",
							JsonResultData = "[]",
							OperationStatus = OperationStatusEnum.Error,
							AsyncId = null
						};
					}

					//check if there are ony approval operations
					if (!approvalOperationNeeded)
					{
						// No row asked for partial execution, so the whole request is waiting on
						// approval and nothing runs now.
						return new WebCommandResults()
						{
							Message = string.Empty,
							JsonResultData = "[]",
							OperationStatus = OperationStatusEnum.Approval,
							AsyncId = null
						};
					}
				}

				//GC CheckBox Properies Clear
				string[] actionsWithCheckBoxHighlight = new string[] { "fb334045-5884-4dde-8705-6b533e2fa1d7",
					"267bd25b-e96d-41ae-973d-400239e7149b",
					"d258785f-c9a7-470e-9904-66a4d1057620",
					"83aef2b1-cefc-4c47-8da1-eb6251243fb7",
				"647b3f9b-8890-4beb-92d5-f7d5efe7660f"
				};
				// The clearing step applies to WebForm rules that have dialog options, except for
				// the five listed actions.
				Guid currentAction = rule.RuleId;

				if (actionsWithCheckBoxHighlight.Contains(currentAction.ToString()) == false && rule.Type == RuleTypeHandleEnum.WebForm && rule.WebFormDefinition != null && string.IsNullOrWhiteSpace(rule.WebFormDefinition.DilaogOptions) == false)
				{
					PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule -> clear readonly and hidden properties>>");
					WebFormOptions options = JsonConvert.DeserializeObject<WebFormOptions>(rule.WebFormDefinition.DilaogOptions);
					// Only "Modify" forms for callers that have attribute policies have read-only
					// and hidden values removed.
					if (accessCheckAttr != null && options != null && string.IsNullOrWhiteSpace(options.Operation) == false && options.Operation == "Modify")
					{
						// These names are never cleared. Names from ExcludedFromBaseAccessCheck
						// are trimmed, and blank or duplicate names are skipped.
						List<string> excludedProperties = new List<string>()
						{
						"UserPrincipalNameSuffix",
						"PrimarySMTPSuffix",
						"MailSuffix",
						"UserPrincipalNamePrefix",
						"MailPrefix",
						"PrimarySMTPPrefix",
						"Ticket",
						"UserComment",
						"MailBoxType"
						};

						if (string.IsNullOrWhiteSpace(options.ExcludedFromBaseAccessCheck) == false)
						{
							var prps = options.ExcludedFromBaseAccessCheck.Split(',');
							foreach (var p in prps)
							{
								var p1 = p.Trim();
								if (string.IsNullOrWhiteSpace(p1) == false)
								{
									if (excludedProperties.Contains(p1) == false)
									{
										excludedProperties.Add(p1);
									}
								}
							}
						}

						// Returns per-property policy details keyed by property name, based on the
						// caller's attribute XML and the rule and view ids.
						var verifyRes = CPSHost.VerifyAccessCheckInt(this._ruleManager.DbManager, attrXml, ruleId.ToString(), cyverexWebViewId?.ToString(), gcManagedView?.ToString());

						if (verifyRes != null && verifyRes.Count > 0)
						{
							foreach (KeyValuePair<string, AttributePolicyDetails> prop in verifyRes)
							{
								if (excludedProperties.Contains(prop.Key) == false && prop.Value != null)
								{
									// Read-only or hidden properties without a Generation value
									// have their submitted parameter removed (ids matched
									// case-insensitively). Generated properties keep theirs.
									if (prop.Value.IsReadOnly == true || prop.Value.IsHidden == true)
									{
										if (string.IsNullOrWhiteSpace(prop.Value.Generation))
										{
											//if property is not to be generated
											var existParameter = parameters.Find(p => string.Compare(p.Id, prop.Key, StringComparison.OrdinalIgnoreCase) == 0);
											if (existParameter != null)
											{
												PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule -> Clear: {0}", prop.Key);
												parameters.Remove(existParameter);
											}
										}
									}
								}
							}
						}
					}

					PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule -> clear readonly and hidden properties<<");
				}
			}

			// The approve/reject action is handled only for plain calls that carry parameters.
			if (SharedGuids.WebActionApproveOrRejectRuleId == ruleId && !isSS && parameters != null && parameters.Count > 0)
			{
				var aprOpCode = parameters.Find(p => p.Id == "ApproveRejectAction");
				if (aprOpCode == null)
				{
					return new WebCommandResults()
					{
						Message = "Approval operation flag not found.",
						JsonResultData = "[]",
						OperationStatus = OperationStatusEnum.Error,
						AsyncId = null
					};
				}

				PolicyManagerWindowsService.GetLog().Trace("Execute Approved Rule>>");
				var lstObjIds = parameters.Find(p => p.Id == "CyverexSelectedObjectsIds");
				if (lstObjIds == null || string.IsNullOrWhiteSpace(lstObjIds.Val))
				{
					return new WebCommandResults()
					{
						Message = "Workitem not found.",
						JsonResultData = "[]",
						OperationStatus = OperationStatusEnum.Error,
						AsyncId = null
					};
				}
				else
				{
					long wid = -1;
					string[] cyverexIds = lstObjIds.Val.Split(';');
					// Exactly one work item must be selected, so a value containing a semicolon is
					// rejected.
					if (cyverexIds.Count() != 1)
					{
						return new WebCommandResults()
						{
							Message = "Only single select mode supported.",
							JsonResultData = "[]",
							OperationStatus = OperationStatusEnum.Error,
							AsyncId = null
						};
					}

					string zipPayload = string.Empty;
					WorkItemRecipientInfoJson searchDomainInfo = null;
					Guid actionRule = Guid.Empty;
					try
					{
						// The unprotected record's first field is the work item id.
						string data = Cyverex.PolicyManager.Common.Misc.DataProtector.GetProtectedData(cyverexIds[0]);
						if (string.IsNullOrWhiteSpace(data))
						{
							return new WebCommandResults()
							{
								Message = "Workitem data not found.",
								JsonResultData = "[]",
								OperationStatus = OperationStatusEnum.Error,
								AsyncId = null
							};
						}

						string[] entries = data.Replace("[>|<]", "\n").Split('\n');
						if (string.IsNullOrWhiteSpace(data))
						{
							return new WebCommandResults()
							{
								Message = "Workitem data not found.",
								JsonResultData = "[]",
								OperationStatus = OperationStatusEnum.Error,
								AsyncId = null
							};
						}

						wid = Convert.ToInt64(entries[0]);
						var workItem = _ruleManager.DbManager.GetWorkItemById(wid);
						if (workItem == null || string.IsNullOrWhiteSpace(workItem.Payload))
						{
							return new WebCommandResults()
							{
								Message = "Workitem data not found.",
								JsonResultData = "[]",
								OperationStatus = OperationStatusEnum.Error,
								AsyncId = null
							};
						}

						if (string.IsNullOrWhiteSpace(workItem.CreatedByRule))
						{
							return new WebCommandResults()
							{
								Message = "Workitem data not found.",
								JsonResultData = "[]",
								OperationStatus = OperationStatusEnum.Error,
								AsyncId = null
							};
						}

						// CreatedByRule names the action that is replayed when the item is
						// approved.
						actionRule = Guid.Parse(workItem.CreatedByRule);

						if (!string.IsNullOrWhiteSpace(workItem.Initiator))
						{
							// The initiator JSON's text becomes the replayed task's initiator
							// name; the approver's name is used when it is absent.
							searchDomainInfo = JsonConvert.DeserializeObject<WorkItemRecipientInfoJson>(workItem.Initiator);
						}

						PolicyManagerWindowsService.GetLog().Trace("WebActionApproveOrReject>Action Rule:{0}", actionRule);
						zipPayload = workItem.Payload;
						// Only items already in the ApprovalCompletedApproved state can continue.
						if (workItem.State != (long)(WorkItemStateEnum.ApprovalCompletedApproved))
						{
							return new WebCommandResults()
							{
								Message = "Wrong work item state.",
								JsonResultData = "[]",
								OperationStatus = OperationStatusEnum.Error,
								AsyncId = null
							};
						}
					}
					catch (Exception e)
					{
						PolicyManagerWindowsService.GetLog().Trace(e, "WebActionApproveOrReject>");
					}

					// Approve replays the stored request. Reject only logs, then falls through to
					// run this approve/reject rule below.
					if (aprOpCode.Val == "Approve")
					{
						try
						{
							var req = SerializedWebRequest.FromXml(Cyverex.PolicyManager.Common.Misc.Compress.GetUnZipContent(zipPayload));
							List<ExtSetVal> executionParams = new List<ExtSetVal>(req.WebParameters);
							// Protected object ids are rebuilt from the decoded copy through
							// ReEncryptedCyverexIds, not taken from the stored request.
							executionParams.RemoveAll(s => s.Id == "CyverexSelectedObjectsIds");
							var searchForMemberAdd = req.WebDecodedParameters.Find(q => q.Id == "CyverexSelectedObjectsIds");
							if (searchForMemberAdd != null && string.IsNullOrWhiteSpace(searchForMemberAdd.Val) == false)
							{
								var searchForMemberAddStr = searchForMemberAdd.Val.Trim();
								if (string.IsNullOrWhiteSpace(searchForMemberAddStr) == false)
								{
									var lstMembers = new List<CyverexObjectJson>();
									if (searchForMemberAddStr.StartsWith("["))
									{
										lstMembers = JsonConvert.DeserializeObject<List<CyverexObjectJson>>(searchForMemberAddStr);
									}
									else
									{
										var member = JsonConvert.DeserializeObject<CyverexObjectJson>(searchForMemberAddStr);
										lstMembers.Add(member);
									}

									List<string> lstReEncrypted = new List<string>();
									foreach (var mbr in lstMembers)
									{
										if (mbr != null)
										{
											lstReEncrypted.Add(CPSHost.ReEncryptedCyverexIds(mbr));
										}
									}

									var ids = string.Join(";", lstReEncrypted);
									if (!string.IsNullOrWhiteSpace(ids))
									{
										executionParams.Add(new ExtSetVal() { Id = "CyverexSelectedObjectsIds", Val = ids });
									}
								}
							}

							// Decoded parameters holding member lists (detected by the substrings
							// addedMembers or tgmMembers) get fresh CyverexObjId values built from
							// their unprotected copies. Date parsing is disabled so date strings
							// survive the round trip, and the new JSON replaces the parameter with
							// the same id.
							foreach (var f in req.WebDecodedParameters)
							{
								if (f.Id == "CyverexSelectedObjectsIds")
								{
									continue;
								}

								if (!string.IsNullOrWhiteSpace(f.Val))
								{
									if ((f.Val.IndexOf("addedMembers") != -1) || (f.Val.IndexOf("tgmMembers") != -1))
									{
										var lstMembers = JsonConvert.DeserializeObject<CyverexMembersObjectJson>(f.Val, new JsonSerializerSettings() { DateParseHandling = DateParseHandling.None });
										if (lstMembers != null)
										{
											if ((lstMembers.AddedMembers != null) && (lstMembers.AddedMembers.Count > 0))
											{
												foreach (var addMbr in lstMembers.AddedMembers)
												{
													if (!string.IsNullOrWhiteSpace(addMbr.CyverexObjIdUnprotected))
													{
														var cyverexMbrJson = JsonConvert.DeserializeObject<CyverexObjectJson>(addMbr.CyverexObjIdUnprotected);
														addMbr.CyverexObjId = CPSHost.ReEncryptedCyverexIds(cyverexMbrJson);
													}
												}
											}

											if ((lstMembers.TgmMembers != null) && (lstMembers.TgmMembers.Count > 0))
											{
												foreach (var tgmMbr in lstMembers.TgmMembers)
												{
													if (!string.IsNullOrWhiteSpace(tgmMbr.CyverexObjIdUnprotected))
													{
														var cyverexMbrJson = JsonConvert.DeserializeObject<CyverexObjectJson>(tgmMbr.CyverexObjIdUnprotected);
														tgmMbr.CyverexObjId = CPSHost.ReEncryptedCyverexIds(cyverexMbrJson);
													}
												}
											}
										}

										string newList = JsonConvert.SerializeObject(lstMembers, new JsonSerializerSettings() { DateFormatHandling = DateFormatHandling.IsoDateFormat });
										executionParams.RemoveAll(s => s.Id == f.Id);
										executionParams.Add(new ExtSetVal() { Id = f.Id, Val = newList });
									}
								}
							}


							// The approver details come from the current request, not from the
							// stored one.
							var prmSid = parameters.Find(p => string.Compare(p.Id, "SelfServiceUserIdSid", StringComparison.OrdinalIgnoreCase) == 0);
							var prmOid = parameters.Find(p => string.Compare(p.Id, "SelfServiceUserObjectId", StringComparison.OrdinalIgnoreCase) == 0);
							var prmComment = parameters.Find(p => string.Compare(p.Id, "UserComment", StringComparison.OrdinalIgnoreCase) == 0);
							var prmTicket = parameters.Find(p => string.Compare(p.Id, "Ticket", StringComparison.OrdinalIgnoreCase) == 0);
							var apprInfo = new ApproverInfoParam()
							{
								WorkItemId = wid,
								Comment = prmComment == null ? null : prmComment.Val,
								Ticket = prmTicket == null ? null : prmTicket.Val,
								Id = prmOid == null ? null : prmOid.Val,
								Sid = prmSid == null ? null : prmSid.Val,
								ApproverName = initiatorName
							};

							executionParams.Add(new ExtSetVal() { Id = "ApproverInfo", Val = JsonConvert.SerializeObject(apprInfo) });
							var executeRule = _ruleManager.GetRulesList(true).Find(r => r.RuleId == actionRule);
							// If the creating rule is not found, nothing is replayed and no
							// ApprovalOperationActionResults is added.
							if (executeRule != null)
							{
								// The stored operation context restores the original requester's
								// context and is adjusted by
								// FixApprovalExecOpContextOfPrevVersions before use.
								var approveOpCtx = JsonConvert.DeserializeObject<ExecutionOperationContext>(req.ExecutionOpContext);
								FixApprovalExecOpContextOfPrevVersions(approveOpCtx);

								var approvalTask = new PolicyTask(executeRule, false, searchDomainInfo?.text ?? initiatorName)
								{
									Parameters = executionParams,
									ExecutionContext = req.ExecutionContext,
									ExecutionOpContext = approveOpCtx,
									MapRuleToScope = JsonConvert.DeserializeObject<Dictionary<Guid, string>>(req.MapRuleToScope)
								};

								var approvalResults = _ruleManager.ExecuteWebSyncPolicyRule(approvalTask);
								// The replay result is added as a parameter so that the
								// approve/reject rule, run below, receives it.
								parameters.Add(new ExtSetVal() { Id = "ApprovalOperationActionResults", Val = JsonConvert.SerializeObject(approvalResults) });
							}
						}
						catch (Exception ex)
						{
							PolicyManagerWindowsService.GetLog().Trace(ex, "WebActionApproveOrReject>");
							return new WebCommandResults()
							{
								Message = "Approved action could not be executed.",
								JsonResultData = "[]",
								OperationStatus = OperationStatusEnum.Error,
								AsyncId = null
							};
						}

						PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule<<, RuleId:{0}", ruleId.ToString());
					}
					else if (aprOpCode.Val == "Reject")
					{
						PolicyManagerWindowsService.GetLog().Trace("Reject>>");
					}
					else
					{
						return new WebCommandResults()
						{
							Message = "Approval operation flag not found.",
							JsonResultData = "[]",
							OperationStatus = OperationStatusEnum.Error,
							AsyncId = null
						};
					}
				}
			}

			// Generated for every call but returned only on the asynchronous path.
			string asyncId = Guid.NewGuid().ToString();
			// Self-service and query calls always run synchronously, whatever IsAsyncWebRule
			// returns.
			if (IsAsyncWebRule(rule) && !isSS)
			{
				PolicyTask task = new PolicyTask(rule, false, initiatorName)
				{
					Parameters = parameters,
					ExecutionContext = context,
					AsyncId = asyncId,
					ExecutionOpContext = opContext,
					MapRuleToScope = mapRuleToScope
				};

				_ruleManager.ExecutePolicyRule(task);
				OperationStatusEnum opStat = OperationStatusEnum.Running;
				if (approvalOperationNeeded)
				{
					// The flags are combined, so the caller sees the immediate part running and
					// the remainder pending approval.
					opStat |= OperationStatusEnum.Approval;
				}

				return new WebCommandResults()
				{
					Message = string.Empty,
					JsonResultData = "[]",
					OperationStatus = opStat,
					AsyncId = asyncId
				};
			}
			else
			{
				PolicyManagerWindowsService.GetLog().Trace<string, string>("RunReusableActionRule>>, RuleId:{0}, Initiator:{1}", ruleId.ToString(), initiatorName);

				WebCommandResults res = null;
				res = _ruleManager.ExecuteWebSyncPolicyRule(new PolicyTask(rule, false, initiatorName)
				{
					Parameters = parameters,
					ExecutionContext = context,
					ExecutionOpContext = opContext,
					MapRuleToScope = mapRuleToScope
				});

				if (approvalOperationNeeded)
				{
					// The Approval bit marks that part of the request is still waiting on
					// approval.
					res.OperationStatus |= OperationStatusEnum.Approval;
				}

				PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule<<, RuleId:{0}", ruleId.ToString());
				return res;
			}
		}
	}
}
