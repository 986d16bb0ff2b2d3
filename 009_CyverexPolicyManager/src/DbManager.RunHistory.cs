/*
 * Upgrades stored policy rules and reads, archives and deletes run-history and change-history rows
 * kept in SQLite files. The upgrade methods each load every rule with GetRulesObj, change variable
 * lists or FormId on matching PSQueryPolicyRule objects in memory, and persist them through
 * UpdateRule as XML from ToXml(false). The run-history methods open a fresh SQLite connection per
 * call on the _databaseRHName file, parse each recordData XML column with RunHistoryRecord.FromXml
 * and copy the row id onto the result. All but GetRunHistoryRecord hold _dbLockerMutexRh for the
 * whole connection, and ArchiveChangeHistoryRange holds _dbLockerMutexMh, releasing it in finally.
 * Most read and delete methods log and swallow exceptions, returning an empty list, null or false
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using static Cyverex.PolicyManager.PolicyManagerWindowsService;

namespace Cyverex.PolicyManager
{
	public partial class DbManager
	{
		/// <summary>
		/// Strips the FormServer and FormCredential variables and the AD server-credentials form
		/// ids from PSQueryPolicyRule rules, in two passes split by rule Type. In the first pass a
		/// rule is written back through UpdateRule only when at least one variable or FormId token
		/// was removed, so rules that are already clean are not rewritten.
		/// </summary>
		public void DoUpgradeRulesRemoveFormServerFormCredentials()
		{
			GetLog().Trace($"{nameof(DoUpgradeRulesRemoveFormServerFormCredentials)}>>");

			var rules = GetRulesObj();
			// PS query rules
			foreach (var rule in rules.Where(x => x.Type == RuleTypeHandleEnum.PsQuery).OfType<PSQueryPolicyRule>())
			{
				var queryValsUpdated = 0;
				var actionValsUpdated = 0;
				var definitionFormIdUpdated = false;

				// Rules whose FormId is blank or contains ".ADLDS." are left untouched; the match
				// is case-sensitive, so ".adlds." would not skip the rule.
				if (!String.IsNullOrWhiteSpace(rule.FormId) && rule.FormId.IndexOf(".ADLDS.") == -1)
				{
					if (rule.QueryVarVals != null && rule.QueryVarVals.Count > 0)
					{
						// RemoveAll returns how many entries it removed, and that count later
						// decides whether the rule is saved. Id matching here is exact and
						// case-sensitive, unlike RemoveVariable below.
						queryValsUpdated = rule.QueryVarVals.RemoveAll(z => z.Id == "FormServer" || z.Id == "FormCredential");
					}

					if (rule.ActionVarVals != null && rule.ActionVarVals.Count > 0)
					{
						actionValsUpdated = rule.ActionVarVals.RemoveAll(z => z.Id == "FormServer" || z.Id == "FormCredential");
					}

					if (!String.IsNullOrWhiteSpace(rule.FormId))
					{
						if (rule.FormId.IndexOf("PM.Ext.AD.ServerCredentials") != -1 ||
							rule.FormId.IndexOf("PM.Ext.AD.WebDefaultSelfService") != -1)
						{
							// FormId is a comma-separated token list. For example
							// "A,PM.Ext.AD.ServerCredentials,B" splits to three tokens, loses the
							// middle one and joins back to "A,B". A FormId holding only removed
							// tokens becomes an empty string. RemoveEmptyEntries also drops empty
							// tokens, so "A,,B" would be saved as "A,B".
							var resultFormId = rule.FormId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
							resultFormId.RemoveAll(z => z == "PM.Ext.AD.ServerCredentials" || z == "PM.Ext.AD.WebDefaultSelfService");

							rule.FormId = String.Join(",", resultFormId);

							definitionFormIdUpdated = true;
						}
					}

					if (queryValsUpdated > 0 || actionValsUpdated > 0 || definitionFormIdUpdated)
					{
						this.UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
					}
				}
			}

			// List query rules
			foreach (var rule in rules.Where(x => x.Type != RuleTypeHandleEnum.PsQuery).OfType<PSQueryPolicyRule>())
			{
				var queryValsUpdated = 0;
				var actionValsUpdated = 0;
				var definitionFormIdUpdated = false;

				// Same ".ADLDS." exclusion as the PsQuery pass. It only reaches rules that are not
				// of type PsQuery but are still PSQueryPolicyRule instances.
				if (!String.IsNullOrWhiteSpace(rule.FormId) && rule.FormId.IndexOf(".ADLDS.") == -1)
				{
					if (rule.QueryVarVals != null && rule.QueryVarVals.Count > 0)
					{
						queryValsUpdated = rule.QueryVarVals.RemoveAll(z => z.Id == "FormServer" || z.Id == "FormCredential");
					}

					if (rule.ActionVarVals != null && rule.ActionVarVals.Count > 0)
					{
						actionValsUpdated = rule.ActionVarVals.RemoveAll(z => z.Id == "FormServer" || z.Id == "FormCredential");
					}

					// Unlike the first pass, only PM.Ext.AD.ServerCredentials is removed here, and
					// PM.Ext.AD.WebDefaultSelfService stays in FormId.
					if (rule.FormId.IndexOf("PM.Ext.AD.ServerCredentials") != -1)
					{
						var resultFormId = rule.FormId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
						resultFormId.RemoveAll(z => z == "PM.Ext.AD.ServerCredentials");

						rule.FormId = String.Join(",", resultFormId);

						definitionFormIdUpdated = true;
					}
				}

				// This check sits outside the FormId condition. For a skipped rule all three flags
				// keep their initial values, so the rule is still not saved.
				if (queryValsUpdated > 0 || actionValsUpdated > 0 || definitionFormIdUpdated)
				{
					this.UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
				}
			}

			GetLog().Trace($"{nameof(DoUpgradeRulesRemoveFormServerFormCredentials)}<<");
		}

		/// <summary>
		/// Adds FormIgnoreAssignedExt with value $True to the query variables of every rule created
		/// from the ADUsersTeamsDirectRoutingAssignment template, matched by SourceTemplateRuleId.
		/// Each matching rule is saved, even when the variable already existed and nothing changed,
		/// so running it twice is harmless.
		/// </summary>
		public void DoUpgradeADUsersTeamsDirectRoutingAssignment()
		{
			GetLog().Trace($"{nameof(DoUpgradeADUsersTeamsDirectRoutingAssignment)}>>");

			var rules = GetRulesObj();

			foreach (var rule in rules.Where(x => x.SourceTemplateRuleId == SharedGuids.ADUsersTeamsDirectRoutingAssignmentRuleId).OfType<PSQueryPolicyRule>())
			{
				GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

				// Exists is called on QueryVarVals with no null check, so a matching rule with a
				// null list throws and stops the upgrade. The Id comparison is case-sensitive.
				if (!rule.QueryVarVals.Exists(x => x.Id == "FormIgnoreAssignedExt"))
				{
					GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormIgnoreAssignedExt", "$True");
					rule.QueryVarVals.Add(new ExtSetVal { Id = "FormIgnoreAssignedExt", Val = "$True" });
					GetLog().Trace("Setting is added");
				}

				this.UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
			}

			GetLog().Trace($"{nameof(DoUpgradeADUsersTeamsDirectRoutingAssignment)}<<");
		}

		/// <summary>
		/// Fills a blank EncryptPassword action variable on the rule with RuleId
		/// SelfServicePasswordSelfServiceEnrollmentDetailsRuleId with a credentials XML value. That
		/// value has a "&lt;Not set&gt;" user and an empty password. A variable that is missing, or
		/// that already holds a value, is left as it is.
		/// </summary>
		public void DoUpgradeSelfServicePasswordSelfServiceEnrollmentDetails840()
		{
			GetLog().Trace($"{nameof(DoUpgradeSelfServicePasswordSelfServiceEnrollmentDetails840)}>>");

			var isUpdated = false;
			var rules = GetRulesObj();
			foreach (var rule in rules.Where(x => x.RuleId == SharedGuids.SelfServicePasswordSelfServiceEnrollmentDetailsRuleId).OfType<PSQueryPolicyRule>())
			{
				GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);

				// The Id lookup ignores case, so "encryptpassword" also matches. Only the first
				// match is changed.
				var item = rule.ActionVarVals.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, "EncryptPassword"));
				if (item != null && String.IsNullOrWhiteSpace(item.Val))
				{
					GetLog().Trace("Setting '{0}' with value '{1}' is ready for updating", "EncryptPassword", "<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials U=\"&lt;Not set&gt;\" P=\"\" />");
					item.Val = "<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials U=\"&lt;Not set&gt;\" P=\"\" />";
					isUpdated = true;
					GetLog().Trace("Setting is updated");
				}

				// isUpdated is declared before the loop and never reset, so once set it stays true
				// for any later matching rule.
				if (isUpdated)
				{
					UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
				}
			}

			GetLog().Trace($"{nameof(DoUpgradeSelfServicePasswordSelfServiceEnrollmentDetails840)}<<");

		}

		/// <summary>
		/// Removes every entry whose Id equals name, ignoring case, and returns true if at least
		/// one was removed. A null or empty list returns false without change.
		/// </summary>
		private static bool RemoveVariable(List<ExtSetVal> vals, string name)
		{
			if (vals == null || vals.Count == 0)
			{
				return false;
			}

			var removedAtLeastOne = false;
			for (var i = 0; i < vals.Count; i++)
			{
				if (StringComparer.OrdinalIgnoreCase.Equals(vals[i].Id, name))
				{
					// Decrementing i re-examines the index that the next element shifted into. For
					// Ids ["A","a","B"] and name "a", index 0 is removed, i goes to -1 then 0, "a"
					// is removed, and "B" stays. The result is true.
					vals.RemoveAt(i); i--;
					removedAtLeastOne = true;
				}
			}

			return removedAtLeastOne;
		}

		/// <summary>
		/// Returns full run-history records whose runDate lies strictly between from and to. Both
		/// bounds are exclusive, so a record stamped exactly at from is left out. Any failure is
		/// logged and yields whatever was collected so far, which can be an empty list.
		/// </summary>
		public List<RunHistoryRecord> GetRunHistoryRecordsRange(DateTime from, DateTime to)
		{
			GetLog().Trace($"{nameof(GetRunHistoryRecordsRange)}>>");

			var output = new List<RunHistoryRecord>();

			try
			{
				// WaitOne is inside try so that finally always calls ReleaseMutex once the call
				// has returned. Every run-history method here except GetRunHistoryRecord takes
				// this same mutex.
				_dbLockerMutexRh.WaitOne();

				using (var con = new SQLiteConnection($"Data Source={_databaseRHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					using (var com = new SQLiteCommand("SELECT id, recordData FROM 'runHistoryDb' where runDate > datetime(@parameter0) and runDate < datetime(@parameter1);", con))
					{
						com.Parameters.Add(new SQLiteParameter("@parameter0", DateTimeSQLite(from)));
						com.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(to)));

						using (var reader = com.ExecuteReader())
						{
							foreach (DbDataRecord record in reader)
							{
								var id = (long)record["id"];
								var xml = (string)record["recordData"];

								// Id is not part of the XML payload as read here, so the row's
								// primary key is copied onto the parsed record. Callers such as
								// the delete methods can then address it.
								var rhRecord = RunHistoryRecord.FromXml(xml);

								rhRecord.Id = id;

								output.Add(rhRecord);
							}
						}
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(GetRunHistoryRecordsRange));
			}
			finally
			{
				_dbLockerMutexRh.ReleaseMutex();
			}

			GetLog().Trace($"{nameof(GetRunHistoryRecordsRange)}<<");

			return output;
		}

		/// <summary>
		/// Copies change-history rows whose ModifiedAt lies strictly between from and to from the
		/// SQLite file into a SQL Server table, and returns the number of rows copied. The target
		/// table is created when its schema cannot be read. Unlike the run-history readers, any
		/// failure outside the bulk copy is logged and rethrown to the caller.
		/// </summary>
		public int ArchiveChangeHistoryRange(DateTime from, DateTime to, string connectionStringTarget, string tableTarget)
		{
			GetLog().Trace($"{nameof(ArchiveChangeHistoryRange)}>>");

			var rowsCount = 0;

			try
			{
				_dbLockerMutexMh.WaitOne();

				// tableTarget is pasted into SQL text, so it must be one to three dot-separated
				// parts, each either bracketed or made of word characters and #@$.
				// "[dbo].[Archive]" passes, while "Archive; x" fails on the space and semicolon.
				// The mutex is already held here, and finally releases it on this throw too.
				if (!Regex.IsMatch(tableTarget ?? String.Empty, @"^(\[[^\]]+\]|[\w#@$]+)(\.(\[[^\]]+\]|[\w#@$]+)){0,2}$"))
				{
					throw new ArgumentException($"Invalid target table name '{tableTarget}'.", nameof(tableTarget));
				}

				var needToCreateTableTarget = false;
				IList<string> columnsNamesTarget = null;

				using (var conTarget = new SqlConnection(connectionStringTarget))
				{
					conTarget.Open();

					using (var comTarget = conTarget.CreateCommand())
					{
						comTarget.CommandText = $"select * from {tableTarget}";

						try
						{
							// SchemaOnly returns only column metadata, so the probe reads no rows.
							// Any SqlException, not just a missing table, is treated as "table
							// does not exist" and leads to the CREATE TABLE below.
							using (var reader = comTarget.ExecuteReader(CommandBehavior.SchemaOnly))
							{
								columnsNamesTarget = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
							}
						}
						catch (SqlException e)
						{
							needToCreateTableTarget = true;
							GetLog().Trace($"Can't read schema of table '{tableTarget}'. Reason: {e.Message}");
						}
					}

					if (needToCreateTableTarget)
					{
						using (var comTarget = conTarget.CreateCommand())
						{
							comTarget.CommandText =
								$"CREATE TABLE {tableTarget} (id BIGINT, ruleID nvarchar(max), objectID nvarchar(max), objectName nvarchar(max), Initiator nvarchar(max), InitiatorID nvarchar(max), InitiatorType int, ModifiedAt datetime, ChangesXml nvarchar(max))";
							comTarget.ExecuteNonQuery();
						}
					}
				}

				using (var con = new SQLiteConnection($"Data Source={_databaseMHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					using (var com = new SQLiteCommand("SELECT * FROM 'changesDb' where ModifiedAt > datetime(@parameter0) and ModifiedAt < datetime(@parameter1) order by id", con))
					{
						com.Parameters.Add(new SQLiteParameter("@parameter0", DateTimeSQLite(from)));
						com.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(to)));

						using (var reader = com.ExecuteReader())
						{
							// verify target schema if table already existed
							if (needToCreateTableTarget == false)
							{
								// Every source column name must exist in the target table, while
								// extra target columns are allowed. The check compares names only,
								// and SqlBulkCopy with no ColumnMappings set copies columns by
								// their position.
								var columnsNamesSource = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
								foreach (var columnName in columnsNamesSource)
								{
									if (!columnsNamesTarget.Contains(columnName))
									{
										throw new Exception($"Wrong target table schema, column '{columnName}' is not found in the table '{tableTarget}'.");
									}
								}
							}

							// A second SQL Server connection is opened because the first one was
							// disposed after the schema step. The SQLite reader is streamed
							// straight into WriteToServer without loading rows into memory.
							using (var conTarget = new SqlConnection(connectionStringTarget))
							{
								conTarget.Open();

								using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conTarget))
								{
									// Rows go to the server in batches of 500. A copy that runs
									// longer than 60 seconds times out.
									bulkCopy.BatchSize = 500;
									bulkCopy.BulkCopyTimeout = 60; // seconds
									bulkCopy.DestinationTableName = tableTarget;
									try
									{
										bulkCopy.WriteToServer(reader);
										
										rowsCount = SqlBulkCopyHelper.GetRowsCopied(bulkCopy);
									}
									catch (Exception ex)
									{
										// Bulk copy errors are logged and not rethrown, so the
										// method then returns 0 or the count set before the
										// failure. Batches that were already committed stay in the
										// target.
										GetLog().Error(ex.Message);
									}
								}

								conTarget.Close();
							}
						}
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(ArchiveChangeHistoryRange));
				throw e;
			}
			finally
			{
				_dbLockerMutexMh.ReleaseMutex();
			}

			GetLog().Trace($"{nameof(ArchiveChangeHistoryRange)}<<");

			return rowsCount;
		}

		/// <summary>
		/// Returns the earliest runDate in run history, or null when the table is empty or any
		/// error occurs.
		/// </summary>
		public DateTime? GetFirstRunHistoryRecordDate()
		{
			DateTime? firstRecordDate = default(DateTime?);
			GetLog().Trace($"{nameof(GetFirstRunHistoryRecordDate)}>>");

			try
			{
				_dbLockerMutexRh.WaitOne();

				using (var con = new SQLiteConnection($"Data Source={_databaseRHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					using (var com = new SQLiteCommand("SELECT MIN(datetime(runDate)) as 'runDate' FROM 'runHistoryDb';", con))
					{
						using (var reader = com.ExecuteReader())
						{
							foreach (DbDataRecord record in reader)
							{
								// MIN over an empty table still returns one row, holding NULL,
								// which maps to null here. The text is parsed with DateTime.Parse
								// using the current culture.
								firstRecordDate = record["runDate"] != DBNull.Value ? DateTime.Parse(record["runDate"] as string) : default(DateTime?);
							}
						}
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(GetFirstRunHistoryRecordDate));
			}
			finally
			{
				_dbLockerMutexRh.ReleaseMutex();
			}

			GetLog().Trace($"{nameof(GetFirstRunHistoryRecordDate)}<< Count: {(firstRecordDate.HasValue ? firstRecordDate.Value.ToString("F") : "---")}");

			return firstRecordDate;
		}

		/// <summary>
		/// Same strict date window as GetRunHistoryRecordsRange, but it keeps only the fields
		/// needed for time-savings figures and does not set Id. The parsed full record can then be
		/// collected.
		/// </summary>
		public List<RunHistoryRecordForTimeSavings> GetRunHistoryRecordsRangeForTimeSavings(DateTime from, DateTime to)
		{
			GetLog().Trace($"{nameof(GetRunHistoryRecordsRangeForTimeSavings)}>>");
			var output = new List<RunHistoryRecordForTimeSavings>();

			try
			{
				_dbLockerMutexRh.WaitOne();

				using (var con = new SQLiteConnection($"Data Source={_databaseRHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					using (var com = new SQLiteCommand("SELECT id, recordData FROM 'runHistoryDb' where runDate > datetime(@parameter0) and runDate < datetime(@parameter1);", con))
					{
						com.Parameters.Add(new SQLiteParameter("@parameter0", DateTimeSQLite(from)));
						com.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(to)));

						using (var reader = com.ExecuteReader())
						{
							var ii = 0;

							foreach (DbDataRecord record in reader)
							{
								var xml = (string)record["recordData"];

								var rhRecord = RunHistoryRecord.FromXml(xml);

								output.Add(new RunHistoryRecordForTimeSavings
								{
									RuleId = rhRecord.RuleId,
									MembersAdded = rhRecord.MembersAdded,
									MembersRemoved = rhRecord.MembersRemoved,
									ObjectsFound = rhRecord.ObjectsFound,
									ObjectsErrors = rhRecord.ObjectsErrors,
									StartDateUtc = rhRecord.StartDateUtc,
									TimeSaveTag = rhRecord.TimeSaveTag,
									TimeSavings = rhRecord.TimeSavings
								});

								ii++;
								// A full garbage collection is forced after every
								// ChangeHistoryDisplayRecordsLimit + 1 records. With a limit of
								// 1000, the counter reaches 1001, the collection runs, and the
								// count restarts at 0.
								if (ii > ChangeHistoryDisplayRecordsLimit)
								{
									GC.Collect();
									GC.WaitForPendingFinalizers();
									ii = 0;
								}
							}
						}
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(GetRunHistoryRecordsRangeForTimeSavings));
			}
			finally
			{
				_dbLockerMutexRh.ReleaseMutex();
			}

			GetLog().Trace($"{nameof(GetRunHistoryRecordsRangeForTimeSavings)}<< Count: {output.Count}");

			return output;
		}

		/// <summary>
		/// Returns run-history records for one rule, or for all rules when ruleId is null or
		/// Guid.Empty. A positive limit returns only the newest limit rows by id, in descending
		/// order. With no positive limit, no ORDER BY is added and rows come back in SQLite's own
		/// order.
		/// </summary>
		public List<RunHistoryRecord> GetRunHistoryRecords(Guid? ruleId = default(Guid?), int limit = -1)
		{
			GetLog().Trace($"{nameof(GetRunHistoryRecords)}>>");
			var output = new List<RunHistoryRecord>();

			try
			{
				_dbLockerMutexRh.WaitOne();

				using (var con = new SQLiteConnection($"Data Source={_databaseRHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					if (ruleId != default(Guid?) && ruleId != Guid.Empty)
					{
						// limit is an int and is formatted into the SQL text only when it is above
						// 0. For example, limit 20 gives "ORDER BY id DESC LIMIT 20", while 0 or
						// -1 gives no clause.
						using (var com = new SQLiteCommand(string.Format("SELECT id, recordData FROM 'runHistoryDb' where ruleID = @parameter0 {0};", limit > 0 ? string.Format("ORDER BY id DESC LIMIT {0}", limit) : string.Empty), con))
						{
							com.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));

							using (var reader = com.ExecuteReader())
							{
								foreach (DbDataRecord record in reader)
								{
									var id = (long)record["id"];
									var xml = (string)record["recordData"];

									var rhRecord = RunHistoryRecord.FromXml(xml);

									rhRecord.Id = id;

									output.Add(rhRecord);
								}
							}
						}
					}
					else
					{
						using (var com = new SQLiteCommand(string.Format("SELECT id, ruleID, recordData FROM 'runHistoryDb' {0};", limit > 0 ? string.Format("ORDER BY id DESC LIMIT {0}", limit) : string.Empty), con))
						{
							using (var reader = com.ExecuteReader())
							{
								foreach (DbDataRecord record in reader)
								{
									var id = (long)record["id"];
									var xml = (string)record["recordData"];
									var rId = (string)record["ruleID"];

									var rhRecord = RunHistoryRecord.FromXml(xml);

									rhRecord.Id = id;

									output.Add(rhRecord);
								}
							}
						}
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(GetRunHistoryRecords));
			}
			finally
			{
				_dbLockerMutexRh.ReleaseMutex();
			}

			GetLog().Trace($"{nameof(GetRunHistoryRecords)}<<");

			return output;
		}

		/// <summary>
		/// Looks up one record by primary key without taking _dbLockerMutexRh. It returns null when
		/// no row matches or when reading fails.
		/// </summary>
		public RunHistoryRecord GetRunHistoryRecord(long rId)
		{
			GetLog().Trace($"{nameof(GetRunHistoryRecord)}>>: {rId}");

			RunHistoryRecord output = null;
			
			try
			{
				using (var con = new SQLiteConnection($"Data Source={_databaseRHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					using (var com = new SQLiteCommand(string.Format("SELECT id, recordData FROM 'runHistoryDb' where id = @parameter0"), con))
					{
						com.Parameters.Add(new SQLiteParameter("@parameter0", rId));

						using (var reader = com.ExecuteReader())
						{
							foreach (DbDataRecord record in reader)
							{
								var id = (long)record["id"];
								var xml = (string)record["recordData"];

								var rhRecord = RunHistoryRecord.FromXml(xml);

								rhRecord.Id = id;

								output = rhRecord;
							}
						}
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(GetRunHistoryRecord));
			}

			GetLog().Trace($"{nameof(GetRunHistoryRecord)}<<");

			return output;
		}

		/// <summary>
		/// Returns false only when an exception occurs. Deleting an id that does not exist still
		/// returns true.
		/// </summary>
		public bool DeleteRunHistoryRecord(long id)
		{
			GetLog().Trace($"{nameof(DeleteRunHistoryRecord)}>>");

			try
			{
				_dbLockerMutexRh.WaitOne();

				using (var con = new SQLiteConnection($"Data Source={_databaseRHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					using (var com = new SQLiteCommand("DELETE FROM 'runHistoryDb' where id = @parameter0;", con))
					{
						com.Parameters.Add(new SQLiteParameter("@parameter0", id));
						com.ExecuteNonQuery();
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(DeleteRunHistoryRecord));
				return false;
			}
			finally
			{
				_dbLockerMutexRh.ReleaseMutex();
			}

			GetLog().Trace($"{nameof(DeleteRunHistoryRecord)}<<");

			return true;
		}

		/// <summary>
		/// Deletes all listed ids in one statement and returns false on any exception.
		/// </summary>
		public bool DeleteRunHistoryRecords(List<long> id)
		{
			GetLog().Trace($"{nameof(DeleteRunHistoryRecords)}>>");

			try
			{
				_dbLockerMutexRh.WaitOne();

				using (var con = new SQLiteConnection($"Data Source={_databaseRHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					using (var com = new SQLiteCommand("DELETE FROM 'runHistoryDb' WHERE id IN (@parameter0);", con))
					{
						// The ids are written into the SQL text rather than bound, because a
						// single parameter cannot expand into an IN list. Each is a long formatted
						// as digits, so [3, 7] becomes "IN (3,7)".
						com.CommandText = com.CommandText.Replace("@parameter0", string.Join(",", id.Select(b => b.ToString())));
						com.ExecuteNonQuery();
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(DeleteRunHistoryRecord));
				return false;
			}
			finally
			{
				_dbLockerMutexRh.ReleaseMutex();
			}

			GetLog().Trace($"{nameof(DeleteRunHistoryRecords)}<<");

			return true;
		}

		/// <summary>
		/// Empties the runHistoryDb table while keeping the table itself, and returns false on any
		/// exception.
		/// </summary>
		public bool DeleteAllRunHistoryRecords()
		{
			GetLog().Trace($"{nameof(DeleteAllRunHistoryRecords)}>>");

			try
			{
				_dbLockerMutexRh.WaitOne();

				using (var con = new SQLiteConnection($"Data Source={_databaseRHName};version=3;new=False;datetimeformat=CurrentCulture;"))
				{
					con.Open();

					using (var com = new SQLiteCommand("DELETE FROM 'runHistoryDb';", con))
					{
						com.ExecuteNonQuery();
					}

					con.Close();
				}
			}
			catch (Exception e)
			{
				GetLog().Trace(e, nameof(DeleteRunHistoryRecord));
				return false;
			}
			finally
			{
				_dbLockerMutexRh.ReleaseMutex();
			}

			GetLog().Trace($"{nameof(DeleteAllRunHistoryRecords)}<<");

			return true;
		}
	}
}
