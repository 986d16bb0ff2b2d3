/*
 * Handles run-history and change-history cleanup, subscriber-side replication, report form
 * building for published rules, and data protection calls for the host. DeleteRunHistoryRecords
 * walks the run history in date chunks. It can optionally write each record as an HTML report with
 * a computed time saving, and it then deletes the requested range. The replication and
 * ExecuteOnPublisher paths share one sequence: check that the local role is subscriber and a
 * server name is set, configure CommunicationMgr credentials, confirm the remote role is
 * publisher, and only then call the remote service. IsRuleIsScheduledInt asks the publisher
 * through ExecuteOnPublisher on subscribers and otherwise evaluates the local rules.
 */
using Cyverex.PolicyManager.AU;
using Cyverex.PolicyManager.Behavior;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Replication;
using Cyverex.PolicyManager.Resources;
using Ionic.Zip;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using System.Text;
using System.Xml.Serialization;

#region Cyverex.PolicyManager

namespace Cyverex.PolicyManager
{
	/// <summary>
	/// Custom PSHost implementation
	/// </summary>
	partial class CPSHost : System.Management.Automation.Host.PSHost
	{
		#region parameter remote calls

		/// <summary>
		/// invode delete of run history records
		/// </summary>
		public bool DeleteRunHistoryRecords(string from, string to, bool export, string path)
		{
			PolicyManagerWindowsService.GetLog().Trace("DeleteRunHistoryRecords>>");
			ProceedTimeSavingRecords();
			// ret stays false if any step throws, because the outer catch only logs; otherwise it
			// is the result of the final delete call.
			bool ret = false;
			try
			{
				// Runs before the export check, and a null path is left as it is. A trailing
				// backslash is removed because the
				// filename format below adds its own separator.
				if (path != null) path = path.TrimEnd(new char[] { '\\' });
				// When path is blank no directory is created, and the filename built below then
				// begins with a bare separator.
				if (export)
				{
					if (!string.IsNullOrWhiteSpace(path))
					{
						if (!Directory.Exists(path))
						{
							Directory.CreateDirectory(path);
						}
					}
				}
				var groups = _dbManager.GetGroupsObj();
				var rules = _dbManager.GetRulesObj();

				// Both bounds are parsed with the current culture and converted to UTC; a parse
				// failure lands in the outer catch, so nothing is deleted and false is returned.
				DateTime st = DateTime.Parse(from).ToUniversalTime();
				DateTime en = DateTime.Parse(to).ToUniversalTime();

				var minDate = _dbManager.GetFirstRunHistoryRecordDate();

				var xslt = RuleManager.Reportgenerator.GetXslt(null);

				// The single requested range is used only when the database reports no first
				// record date.
				IEnumerable<Tuple<DateTime, DateTime>> ranges = new List<Tuple<DateTime, DateTime>>() { new Tuple<DateTime, DateTime>(st, en) };
				if (minDate.HasValue)
				{
					// The walk begins one second before the earliest stored record rather than at
					// `from`, so that record falls inside the first chunk, and ends at `to`;
					// SplitDateRange produces the chunks.
					ranges = SplitDateRange(((DateTime)minDate).AddSeconds(-1), en, 1).ToList();
				}
				foreach (var range in ranges)
				{
					PolicyManagerWindowsService.GetLog().Trace("DeleteRunHistoryRecords>> Start:{0} End:{1}", range.Item1.ToString("F"), range.Item2.ToString("F"));
					var collection = _dbManager.GetRunHistoryRecordsRange(range.Item1, range.Item2);
					if ((collection != null) && (collection.Count > 0))
					{
						int cnt = 0;
						foreach (RunHistoryRecord item in collection)
						{
							// Records of predefined rules and records with an empty rule id are
							// skipped entirely and never exported.
							if (!SharedGuids.PredefinedRules.Contains(item.RuleId) && (item.RuleId != Guid.Empty))
							{
								try
								{
									// TimeSavings is reset for every record so a value appears
									// only when computed below; without export this reset is all
									// the loop does to a record.
									item.TimeSavings = string.Empty;
									if (export)
									{
										string filename;
										string fileData;

										//timeSavings = TimeSaving per member or TimeSave per rule depend on rule type
										var rule = rules.Find(r => (r.RuleId == item.RuleId));
										// For PowerShellQuery and SecondaryDyn rules with a
										// template that has categories, the template's time-save
										// category replaces the rule's own, even when the template
										// has none by that name.
										if ((rule != null) && (rule.Categories != null) && (rule.Categories.Count > 0))
										{
											var ts = rule.Categories.Find(c => (c.Name == TimeSaveToken));
											if ((rule.Type == RuleTypeHandleEnum.PowerShellQuery) || (rule.Type == RuleTypeHandleEnum.SecondaryDyn))
											{
												if (rule.SourceTemplateRuleId != Guid.Empty)
												{
													var templ = rules.Find(r => (r.RuleId == rule.SourceTemplateRuleId));
													if ((templ != null) && (templ.Categories != null) && (templ.Categories.Count > 0))
													{
														ts = templ.Categories.Find(c => (c.Name == TimeSaveToken));
													}
												}
											}
											if (ts != null && !string.IsNullOrWhiteSpace(ts.Value))
											{
												// Commas become dots and the number is parsed
												// invariantly, so "2,5" and "2.5" both give 2.5;
												// with ObjectsFound 10 and ObjectsErrors 2 the
												// saving is 8 * 2.5 = 20, written with "0.#". Values
												// at or below 1e-05 produce no saving.
												var timeSaving = ts.Value.Replace(",", ".");
												try
												{
													double ntimeSaving = double.Parse(timeSaving.Trim(TrimsChar), CultureInfo.InvariantCulture);
													if ((ntimeSaving > 1e-05) && ((item.ObjectsFound - item.ObjectsErrors) >= 1))
													{
														double saving = (item.ObjectsFound - item.ObjectsErrors) * ntimeSaving;
														item.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, saving.ToString("0.#"));
													}
												}
												catch (Exception exc)
												{
													PolicyManagerWindowsService.GetLog().Trace(exc, "DeleteRunHistoryRecords>>");
												}
											}
										}
										else
										{
											//check group rule
											var isGroupRule = (groups.Find(r => (r.RuleId == item.RuleId)) != null);
											// Reached when the rule is not found or has no
											// categories; for a group rule with MembersAdded 3 and
											// MembersRemoved 1 the saving is 4 * DGTimeSaving.
											if (isGroupRule)
											{
												var changes = item.MembersAdded + item.MembersRemoved;
												if (changes >= 1)
												{
													double saving = changes * DGTimeSaving;
													item.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, saving.ToString("0.#"));
												}
											}
										}

										// The local start time is formatted with dots instead of
										// colons, which Windows filenames do not allow; two
										// records with the same second and rule name write to the
										// same file, and the later one replaces it.
										filename = String.Format("{2}\\{0} {1}.html", item.StartDateUtc.ToLocalTime().ToString("yyyy-MM-dd HH.mm.ss"), CleanFileName(item.RuleName), path);
										fileData = TransformXML(item.ToXml(), xslt);
										// A file is written only when the transform yields
										// non-blank text, but cnt advances either way.
										if (!string.IsNullOrWhiteSpace(fileData))
										{
											using (StreamWriter sw = new StreamWriter(filename, false, Encoding.UTF8, 0x10000))
											{
												sw.Write(fileData);
												sw.Close();
											}
										}

										cnt++;
										// A collection is forced on every 101st exported record,
										// because cnt must exceed 100.
										if (cnt > 100) { System.GC.Collect(); System.GC.WaitForPendingFinalizers(); cnt = 0; }
									}
								}
								catch (Exception exc)
								{
									PolicyManagerWindowsService.GetLog().Trace(exc, "DeleteRunHistoryRecords host>>");
									// With export, one failing record aborts the whole call
									// through the outer catch, so the delete below never runs;
									// without export the record is only logged.
									if (export) throw;
								}
							}
						}
					}
					System.GC.Collect(); System.GC.WaitForPendingFinalizers();
				}
				// Deletion uses the original `from` and `to`, not the chunk bounds walked above.
				ret = _dbManager.DeleteRunHistoryRecordsRange(DateTime.Parse(from).ToUniversalTime(), DateTime.Parse(to).ToUniversalTime());
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteRunHistoryRecords host>>");
			}
			PolicyManagerWindowsService.GetLog().Trace("DeleteRunHistoryRecords<<");
			return ret;
		}

		/// <summary>
		/// invode delete of change history records
		/// </summary>
		public int DeleteChangeHistoryRecords(string from, string to)
		{
			PolicyManagerWindowsService.GetLog().Trace("DeleteChangeHistoryRecords>>");
			int ret = 0;
			try
			{
				// The count comes from the database manager; 0 is returned both when nothing
				// matched and when parsing or deleting failed.
				ret = _dbManager.DeleteChangeHistoryRecordsRange(DateTime.Parse(from).ToUniversalTime(), DateTime.Parse(to).ToUniversalTime());
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteChangeHistoryRecords host>>");
			}
			PolicyManagerWindowsService.GetLog().Trace("DeleteChangeHistoryRecords<<");
			return ret;
		}

		/// <summary>
		/// Runs replication process
		/// </summary>
		public static string RunReplicationProcessStatic(RuleManager ruleManager)
		{
			// Locking on the RuleManager instance serializes static runs that share it.
			lock (ruleManager)
			{
				string ret = string.Empty;
				try
				{
					ReplicationManager replicationManager = new ReplicationManager();
					string serverId = ruleManager.DbManager.GetServerId();
					var currSettings = ruleManager.DbManager.GetReplicationSettings(false);
					//check replication settings
					if (currSettings.ReplicationRole != ReplicationRoleEnum.Subscriber)
					{
						throw new Exception(Resource.Error_ReplicationRunNotSubscriber);
					}
					if (string.IsNullOrWhiteSpace(currSettings.ServerName))
					{
						throw new Exception(Resource.Error_ReplicationServerNotSpecified);
					}
					// Credentials are set only when a connect user is configured; a null password
					// becomes an empty secure string.
					CommunicationMgr commMgr = CommunicationMgr.GetCommunicationManager(false);
					commMgr.ServerName = currSettings.ServerName;
					if (!string.IsNullOrWhiteSpace(currSettings.ConnectUser))
					{
						string passw = currSettings.ConnectPassword ?? string.Empty;
						commMgr.UserCredentials = new NetworkCredential(currSettings.ConnectUser, passw.ToSecureStr());
					}

					//Validate that the actual ReplicationRole on the publishing server has Publisher Role-------------------------------
					if (commMgr.GetReplicationSettings().ReplicationRole != ReplicationRoleEnum.Publisher)
					{
						throw new Exception(Resource.Error_ConfigureReplicationNotPublisher);
					}

					//First, get the current subscriber state, then send to the publishing service, and finally,
					//apply the changes and store the final sate. replicationManager.ApplyChanges stores the final state.
					byte[] subscriberState = replicationManager.GetSubscriberState(ruleManager.DbManager);

					byte[] changes = null;
					try
					{
						// An ActionNotSupportedException means the remote side does not offer
						// GetReplicationChangesEx; it is turned into a FaultException that carries
						// the local replication version.
						changes = commMgr.GetReplicationChangesEx(subscriberState, serverId, currSettings.SubscriberName, ReplicationHelper.GetCurrentVersion().ToString());
					}
					catch (System.ServiceModel.ActionNotSupportedException)
					{
						throw new FaultException(string.Format(Resource.LegacyPublisherError, ReplicationHelper.GetCurrentVersion()));
					}

					// The rule and AU caches are cleared after applying, so later reads load the
					// applied data.
					replicationManager.ApplyChanges(ruleManager, changes);

					if (ruleManager != null)
					{
						if (ruleManager.DbManager != null)
						{
							ruleManager.DbManager.ClearRuleCache();
							ruleManager.DbManager.ClearAUCache();
						}
					}
				}
				catch (Exception ex)
				{
					// Failures are reported only as message text; an empty string means the run
					// completed.
					ret = ex.Message;
				}
				return ret;
			}
		}

		/// <summary>
		/// Execute on publisher
		/// </summary>
		public static List<AdvPv> ExecuteOnPublisher(DbManager dbManager, string operation, List<AdvPv> parameters)
		{
			PolicyManagerWindowsService.GetLog().Trace("ExecuteOnPublisher>>");
			// Each parameter is logged only when trace is enabled, so the loop is skipped
			// otherwise.
			if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
			{
				PolicyManagerWindowsService.GetLog().Trace("operation>>{0}", operation);
				foreach (var parameter in parameters)
				{
					PolicyManagerWindowsService.GetLog().Trace("parameters>>{0}:{1}", parameter.Name, parameter.Value);
				}
			}

			List<AdvPv> ret = null;
			try
			{
				ReplicationManager replicationManager = new ReplicationManager();
				string serverId = dbManager.GetServerId();
				var currSettings = dbManager.GetReplicationSettings(false);
				//check replication settings
				if (currSettings.ReplicationRole != ReplicationRoleEnum.Subscriber)
				{
					throw new Exception(Resource.Error_ReplicationRunNotSubscriber);
				}
				if (string.IsNullOrWhiteSpace(currSettings.ServerName))
				{
					throw new Exception(Resource.Error_ReplicationServerNotSpecified);
				}
				CommunicationMgr commMgr = CommunicationMgr.GetCommunicationManager(false);
				commMgr.ServerName = currSettings.ServerName;
				if (!string.IsNullOrWhiteSpace(currSettings.ConnectUser))
				{
					string passw = currSettings.ConnectPassword ?? string.Empty;
					commMgr.UserCredentials = new NetworkCredential(currSettings.ConnectUser, passw.ToSecureStr());
				}
				//Validate that the actual ReplicationRole on the publishing server has Publisher Role-------------------------------
				if (commMgr.GetReplicationSettings().ReplicationRole != ReplicationRoleEnum.Publisher)
				{
					throw new Exception(Resource.Error_ConfigureReplicationNotPublisher);
				}
				//execute on publisher
				ret = commMgr.ExecuteOnPublisher(serverId, currSettings.SubscriberName, operation, parameters);
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, "ExecuteOnPublisher>>");
				// Unlike the replication runs, errors here are rethrown after logging.
				throw;
			}
			PolicyManagerWindowsService.GetLog().Trace("ExecuteOnPublisher<<");
			return ret;
		}

		/// <summary>
		/// Is replication for SA configured
		/// </summary>
		public bool IsReplicationForSAConfigured()
		{
			//check replication settings
			var currSettings = _dbManager.GetReplicationSettings(false);
			// The role check is the same as the one in IsSubscriberRole.
			if (currSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Is subscriber role
		/// </summary>
		public bool IsSubscriberRole()
		{
			//check replication settings
			var currSettings = _dbManager.GetReplicationSettings(false);
			if (currSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns current db
		/// </summary>
		public DbManager GetDbManager()
		{
			return _dbManager;
		}

		/// <summary>
		/// Returns published rules
		/// </summary>
		public List<PSQueryPolicyRule> GetPublishedRulesObj(string webViewId)
		{
			List<PSQueryPolicyRule> ret = new List<PSQueryPolicyRule>();
			var rules = _dbManager.GetRulesObj();
			// Only PowerShellQuery rules that are marked published and have at least one published
			// guid are returned.
			foreach (PSQueryPolicyRule r in rules)
			{
				if ((r.Type == RuleTypeHandleEnum.PowerShellQuery)
					&& (r.WebFormDefinition != null)
					&& (r.WebFormDefinition.PublishInfo != null)
					&& (r.WebFormDefinition.PublishInfo.IsPublished)
					&& (r.WebFormDefinition.PublishInfo.PublishedGuids != null)
					&& (r.WebFormDefinition.PublishInfo.PublishedGuids.Count > 0))
				{
					ret.Add(r);
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns form report def
		/// </summary>
		public ReportWebActionSchemaDeclaration GetReportFormActionDefenition(string ruleId)
		{
			// All collections are created up front, so an unknown rule still yields a usable form
			// holding only the fixed fields.
			var ret = new ReportWebActionSchemaDeclaration()
			{
				InitialValues = new Dictionary<string, string>(),
				Form = new List<FormElement>(),
				Schema = new Dictionary<string, SchemaFormObject>(),
				PossibleValues = new Dictionary<string, List<KeyValuePair<string, string>>>()
			};
			ret.Form.Add(new FormElement() { key = "CyverexReportNewName", title = "Report name", feedback = false, manualEdit = false, @readonly = false });
			ret.Schema["CyverexReportNewName"] = new SchemaFormObject() { type = "string" };

			var rules = _dbManager.GetRulesObj();
			var modules = GetModules();

			// An invalid id throws from Guid.Parse, and this method does not catch it.
			Guid fndRuleId = Guid.Parse(ruleId);
			var fnd = rules.Find(x => (x.RuleId == fndRuleId));
			List<string> pubProps = new List<string>();
			if (fnd != null)
			{
				//deep copy
				fnd = PolicyRule.FromXml(fnd.ToXml(false));
				// The cast assumes a PSQueryPolicyRule; a rule of another type throws
				// InvalidCastException.
				var fndQuery = (PSQueryPolicyRule)fnd;

				if (fnd.SourceTemplateRuleId != Guid.Empty)
				{
					var templ = (PSQueryPolicyRule)rules.Find(x => (x.RuleId == fnd.SourceTemplateRuleId));
					if (templ != null && templ.FormOverrides != null && templ.FormOverrides.Count > 0)
					{
						// The template's overrides replace the rule's own whenever the template
						// has any. The assignment touches only the copy.
						fndQuery.FormOverrides = templ.FormOverrides;
					}
				}

				if ((fndQuery.WebFormDefinition != null)
					&& (fndQuery.WebFormDefinition.PublishInfo != null)
					&& (fndQuery.WebFormDefinition.PublishInfo.PublishedPropeties != null)
					&& (fndQuery.WebFormDefinition.PublishInfo.PublishedPropeties.Count > 0))
				{
					// Only published properties receive initial values and form fields; with none
					// published, only the fixed fields are returned.
					pubProps = fndQuery.WebFormDefinition.PublishInfo.PublishedPropeties;
				}

				// The default report name is the rule name followed by the current local date and
				// time.
				ret.InitialValues["CyverexReportNewName"] = fnd.Name + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				if (fndQuery.QueryVarVals != null)
				{
					foreach (var vl in fndQuery.QueryVarVals)
					{
						if (pubProps.Contains(vl.Id))
						{
							ret.InitialValues[vl.Id] = vl.Val;
						}
					}
				}

				if (!string.IsNullOrWhiteSpace(fndQuery.FormId))
				{
					// FormId is a comma-separated list. Each trimmed id is searched in every
					// module, so a variable found in several forms is added to Form once per match
					// while its Schema entry is overwritten.
					foreach (string fndFormId in fndQuery.FormId.Split(new[] { ',', }, StringSplitOptions.RemoveEmptyEntries))
					{
						var fid = fndFormId.Trim();
						if (!string.IsNullOrWhiteSpace(fid))
						{
							foreach (var module in modules)
							{
								if ((module.FormDefinitions != null) && (module.FormDefinitions.Count > 0))
								{
									var frm = module.FormDefinitions.Find(v => (v.FormId == fid));
									if ((frm != null) && (frm.QueryVariables != null) && (frm.QueryVariables.Count > 0))
									{
										foreach (var pSSetting in frm.QueryVariables)
										{
											if (pubProps.Contains(pSSetting.Id))
											{
												//search schema, widget
												ret.Schema[pSSetting.Id] = new SchemaFormObject() { type = "string" };

												// The module's possible values are the base; an
												// override with ReplacePossibleValues swaps them
												// out, and otherwise the override entries are
												// appended.
												var pvals = pSSetting.ExtendedPossibleValues;
												if (fndQuery.FormOverrides != null && fndQuery.FormOverrides.Count > 0)
												{
													var ovd = fndQuery.FormOverrides.Find(ovdSet => ovdSet.Id == pSSetting.Id);
													if (ovd != null && ovd.ExtendedPossibleValues != null && ovd.ExtendedPossibleValues.Count > 0)
													{
														if (ovd.ReplacePossibleValues)
														{
															pvals = ovd.ExtendedPossibleValues;
														}
														else
														{
															// This appends into a copy of the module's list of
															// possible values, so the module's list stays as
															// it is.
															pvals = pvals == null ? ovd.ExtendedPossibleValues.ToList() : pvals.Concat(ovd.ExtendedPossibleValues).ToList();
														}
													}
												}

												if (pvals != null && pvals.Count > 0)
												{
													ret.PossibleValues[pSSetting.Id] = new List<KeyValuePair<string, string>>();
													foreach (var pv in pvals)
													{
														// The key holds the stored value and the pair's
														// value holds the display name.
														ret.PossibleValues[pSSetting.Id].Add(new KeyValuePair<string, string>(pv.Value, pv.Name));
													}

													if (ret.PossibleValues[pSSetting.Id].Count > 0 && ret.InitialValues.ContainsKey(pSSetting.Id) && !string.IsNullOrWhiteSpace(ret.InitialValues[pSSetting.Id]))
													{
														// Find returns a default pair whose Key is null when
														// there is no match; the saved initial value is then
														// appended as both key and label so it stays
														// selectable.
														if (ret.PossibleValues[pSSetting.Id].Find(n => string.Compare(n.Key, ret.InitialValues[pSSetting.Id]) == 0).Key == null)
														{
															ret.PossibleValues[pSSetting.Id].Add(new KeyValuePair<string, string>(ret.InitialValues[pSSetting.Id], ret.InitialValues[pSSetting.Id]));
														}
													}
												}

												var feldInt = new FormElement()
												{
													key = pSSetting.Id,
													title = pSSetting.Name,
													feedback = false,
													manualEdit = pSSetting.SelectAnyPV,
													@readonly = false
												};
												if (!string.IsNullOrWhiteSpace(pSSetting.BottomLabel))
												{
													feldInt.description = pSSetting.BottomLabel;
												}
												ret.Form.Add(feldInt);
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// Ticket and comment fields are always appended, and the conditions show them only
			// when the model flags are true; comments are limited to 512 characters.
			ret.Schema["Ticket"] = new SchemaFormObject() { type = "string" };
			ret.Schema["UserComment"] = new SchemaFormObject() { type = "string", maxLength = 512 };
			ret.Form.Add(new FormElement() { key = "Ticket", title = "Ticket#", feedback = false, condition = "model.ShowTicket == true", placeholder = "Service Desk Ticket Number", });
			ret.Form.Add(new FormElement() { key = "UserComment", title = "Comment", type = "textarea", feedback = false, condition = "model.ShowComment == true", placeholder = "Optional comment" });

			return ret;
		}

		/// <summary>
		/// 'ReplicationMgr.RunReplicationProcess' 
		/// </summary>
		public string RunReplicationProcess()
		{
			// In a child session with a delegate set, the call is forwarded and none of the local
			// logic runs.
			if (IsChildPsSession && RunReplicationProcessCommand != null)
			{
				return RunReplicationProcessCommand();
			}
			string ret = string.Empty;
			try
			{
				ReplicationManager replicationManager = new ReplicationManager();
				string serverId = _dbManager.GetServerId();
				var currSettings = _dbManager.GetReplicationSettings(false);
				//check replication settings
				if (currSettings.ReplicationRole != ReplicationRoleEnum.Subscriber)
				{
					throw new Exception(Resource.Error_ReplicationRunNotSubscriber);
				}
				if (string.IsNullOrWhiteSpace(currSettings.ServerName))
				{
					throw new Exception(Resource.Error_ReplicationServerNotSpecified);
				}
				CommunicationMgr commMgr = CommunicationMgr.GetCommunicationManager(false);
				commMgr.ServerName = currSettings.ServerName;
				if (!string.IsNullOrWhiteSpace(currSettings.ConnectUser))
				{
					string passw = currSettings.ConnectPassword ?? string.Empty;
					commMgr.UserCredentials = new NetworkCredential(currSettings.ConnectUser, passw.ToSecureStr());
				}

				//Validate that the actual ReplicationRole on the publishing server has Publisher Role-------------------------------
				if (commMgr.GetReplicationSettings().ReplicationRole != ReplicationRoleEnum.Publisher)
				{
					throw new Exception(Resource.Error_ConfigureReplicationNotPublisher);
				}

				//First, get the current subscriber state, then send to the publishing service, and finally,
				//apply the changes and store the final sate. replicationManager.ApplyChanges stores the final state.
				byte[] subscriberState = replicationManager.GetSubscriberState(_dbManager);

				byte[] changes = null;
				try
				{
					changes = commMgr.GetReplicationChangesEx(subscriberState, serverId, currSettings.SubscriberName, ReplicationHelper.GetCurrentVersion().ToString());
				}
				catch (ActionNotSupportedException)
				{
					throw new FaultException(string.Format(Resource.LegacyPublisherError, ReplicationHelper.GetCurrentVersion()));
				}

				replicationManager.ApplyChanges(_ruleManager, changes);

				// Unlike the static run, this one also validates admin units against the rule
				// manager's modules after clearing caches.
				if (_dbManager != null)
				{
					_dbManager.ClearRuleCache();
					_dbManager.ClearAUCache();
					_dbManager.ValidateAdminUnits(_ruleManager.GetModules(), false);
				}
			}
			catch (Exception ex)
			{
				ret = ex.Message;
			}
			return ret;
		}

		/// <summary>
		/// Gets suspend report Data
		/// </summary>
		public string GetSuspendReportData(string xml)
		{
			ReportGenerator rmInt = new ReportGenerator();
			// The suspend stylesheet is cached in a field after the first successful load; an
			// empty result is retried on the next call.
			if (string.IsNullOrEmpty(suspendXslt))
			{
				suspendXslt = rmInt.GetXslt("suspendreport.xslt");
			}
			if ((!string.IsNullOrWhiteSpace(xml)) && (!string.IsNullOrWhiteSpace(suspendXslt)))
			{
				string resXml = rmInt.TransformXML(xml, suspendXslt);
				if (!string.IsNullOrWhiteSpace(resXml))
				{
					// The transformed output is returned as Base64 of its UTF-8 bytes; empty
					// input, missing stylesheet or blank output gives an empty string.
					return Convert.ToBase64String(Encoding.UTF8.GetBytes(resXml));
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Get protected data
		/// </summary>
		public string GetProtectedData(object inUnprotectedData)
		{
			string ret = string.Empty;
			try
			{
				// A null argument throws here; the catch logs it and an empty string is returned.
				ret = DataProtector.ProtectData(inUnprotectedData.ToString());
			}
			catch (Exception exc)
			{
				PolicyManagerWindowsService.GetLog().Trace(exc, "GetProtectedData>>");
			}
			return ret;
		}

		/// <summary>
		/// 'RuleMgr.IsRuleIsScheduled'
		/// </summary>
		public static bool IsRuleIsScheduledInt(string ruleId, DbManager dbManager)
		{
			// Without a database manager the rule is reported as true.
			if (dbManager==null)
			{
				return true;
			}
			var cfg = dbManager.GetReplicationSettings(false);
			if ((cfg!=null)&&(cfg.ReplicationRole == ReplicationRoleEnum.Subscriber))
			{
				// Subscribers ask the publisher, and ExecuteOnPublisher exceptions propagate
				// because this call is outside the try. The first non-blank "Result" is read as a
				// JSON bool; no usable result gives true.
				var ret = ExecuteOnPublisher(dbManager, "IsRuleIsScheduled", new List<AdvPv>() { new AdvPv() { Name = "id", Value = ruleId } });
				if ((ret != null) && (ret.Count > 0))
				{
					var flds = ret.FindAll(x => (x.Name == "Result"));
					if ((flds != null) && (flds.Count > 0))
					{
						foreach (var fld in flds)
						{
							if (!string.IsNullOrWhiteSpace(fld.Value))
							{
								return JsonConvert.DeserializeObject<bool>(fld.Value);
							}
						}
					}
				}
				return true;
			}
			try
			{
				bool allowed = true;
				Guid ruleIdGd = Guid.Parse(ruleId);
				var modules = dbManager.GetRulesObj();

				// allowed stays true only when no enabled rule is the given rule or was created
				// from it as a template.
				var qrpr = modules.Where(x => (x.SourceTemplateRuleId == ruleIdGd) || x.RuleId == ruleIdGd).Where(x => x.Enabled == true).ToList();
				allowed = (qrpr.Count == 0);
				if (allowed)
				{
					// Runbook rules are enabled rules with a category named "Runbook", compared
					// case-insensitively.
					var rnbk = modules.Where(rf => { if (rf.Categories != null) { if (rf.Categories.Find(c => string.Compare(c.Name, "Runbook", StringComparison.OrdinalIgnoreCase) == 0) != null) return rf.Enabled; } return false; }).ToList();
					if (rnbk.Count > 0)
					{
						foreach (var ruleQt in rnbk)
						{
							PSQueryPolicyRule ruleQ = ruleQt as PSQueryPolicyRule;
							if (allowed && ruleQ != null && ruleQ.RelatedRulesToRun != null && ruleQ.RelatedRulesToRun.Count > 0)
							{
								foreach (var rlts in ruleQ.RelatedRulesToRun)
								{
									var relRule = RuleManager.GetPostRuleId(rlts);
									// A related entry counts when it maps to a non-empty id, its
									// behavior is not disabled, and that id names the given rule
									// or one derived from it.
									if ((relRule != Guid.Empty) && (!BehaviorManager.GetBehavior(rlts).IsDisabled) && modules.Find(x => ((x.RuleId == relRule) && ((x.SourceTemplateRuleId == ruleIdGd) || x.RuleId == ruleIdGd))) != null)
									{
										allowed = false;
										// The break leaves only the inner loop; the `allowed &&`
										// check makes later runbooks skip their entries.
										break;
									}
								}
							}
						}
					}
				}
				return allowed;
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, "IsRuleIsScheduled>>");
			}
			// Any failure, such as an unparsable id, is logged and yields true.
			return true;
		}
		public bool IsRuleIsScheduled(string ruleId)
		{
			// Evaluated against this host's database manager.
			return IsRuleIsScheduledInt(ruleId, _dbManager);
		}

		/// <summary>
		/// Get UN protected data
		/// </summary>
		public string GetUnProtectedData(object protectedData)
		{
			string ret = string.Empty;
			try
			{
				ret = DataProtector.GetProtectedData(protectedData.ToString());
				if (ret.Contains("[>|<]"))
				{
					// Only text before the first "[>|<]" marker is kept; since the marker becomes
					// a newline before splitting, text is also cut at any earlier newline, so
					// "a[>|<]b" gives "a".
					ret = ret.Replace("[>|<]", "\n").Split(new[] { '\n' })[0];
				}
			}
			catch (Exception exc)
			{
				PolicyManagerWindowsService.GetLog().Trace(exc, "GetUnProtectedData>>");
			}
			return ret;
		}

		#endregion
	}
}

#endregion
