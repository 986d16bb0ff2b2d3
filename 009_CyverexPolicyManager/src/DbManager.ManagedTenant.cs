/*
 * Adds members to DbManager for fetching group objects in batches, running raw SQL against one of
 * the SQLite databases, and reading or writing the Office 365 tenant domain. The group batch
 * method forwards the request to the publisher when this instance is a replication subscriber.
 * Otherwise it builds the list locally from GetGroupById. Each SQLite method takes the mutex
 * GetMutex returns for its database kind, opens the file from GetDbFileName, runs its command and
 * releases the mutex in finally. Exceptions inside those methods are traced and swallowed, so
 * callers see an empty or partial list, null, or no change instead of an error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Timers;
using System.Web;
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyverex.License;
using Cyverex.Graph.PowerShell;
using System.DirectoryServices.Protocols;
using DbType = Cyverex.PolicyManager.Common.DbType;
using Misc = Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Returns serialized group objects for the given ids. A subscriber returns null when the
        /// publisher sends nothing usable, while the local path returns an empty list, so callers
        /// must handle both.
        /// </summary>
        public IEnumerable<string> GetGroupObjectsBatchRepl(IEnumerable<Guid> ids)
        {
            var replSettings = GetReplicationSettings(false);

            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // The ids travel to the publisher as a JSON array in the single "ObjectIds"
                // parameter.
                List<AdvPv> psrs = CPSHost.ExecuteOnPublisher(this, "GetGroupObjectsBatch", new List<AdvPv>() {
                        new AdvPv()
                        {
                            Name = "ObjectIds",
                            Value = JsonConvert.SerializeObject(ids)
                        }
                    });

                if (psrs != null && psrs.Count > 0)
                {
                    var resPs = psrs.FindAll(x => x.Name == "Result");

                    if (resPs != null  &&  resPs.Count > 0)
                    {
                        // Only the first non-blank "Result" value is used and the method returns
                        // inside the loop, so any later results are ignored.
                        foreach (AdvPv pv in resPs)
                        {
                            if (!String.IsNullOrWhiteSpace(pv.Value))
                            {
                                // The publisher's result is compressed text, so it is unzipped
                                // before being parsed as a JSON list of strings.
                                var ug = Misc.Compress.GetUnZipContent(pv.Value);
                                return JsonConvert.DeserializeObject<List<string>>(ug);
                            }
                        }
                    }
                }
                return null;
            }

            PolicyManagerWindowsService.GetLog().Trace("GetGroupObjectsBatchRepl>>");

            List<string> plColl = new List<string>();

            // Ids whose lookup yields blank text are skipped, so the output can be shorter than
            // the input, and positions do not match the ids.
            foreach (Guid id in ids)
            {
                string pl = GetGroupById(id.ToString());

                if (!String.IsNullOrWhiteSpace(pl))
                {
                    plColl.Add(pl);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("GetGroupObjectsBatchRepl<<");

            return plColl;
        }

        /// <summary>
        /// Executes the SQL text exactly as given, with no parameters, and returns each row as a
        /// list of column name, CLR type name and string value. Blank SQL returns null. On failure
        /// the rows read before the exception are still returned, which may be an empty list.
        /// </summary>
        internal List<List<PpObjVals>> QuerySql(DbType dbType, string sql)
        {
            if (String.IsNullOrWhiteSpace(sql))
            {
                return null;
            }

            List<List<PpObjVals>> result = new List<List<PpObjVals>>();

            Mutex mutex = GetMutex(dbType);

            try
            {
                mutex.WaitOne();

                var filePath = GetDbFileName(dbType);

                using (SQLiteConnection connection = new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", filePath)))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // Maps each result column to its CLR type name, read from the reader's
                            // schema. The comparer ignores case, so columns whose names differ
                            // only in case collapse into one entry.
                            var colMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                            DataTable schemaTable = reader.GetSchemaTable();

                            foreach (DataRow row in schemaTable.Rows)
                            {
                                string colName = row.Field<string>("ColumnName");

                                // Type.Name gives short names such as "Int64" or "String". It is
                                // null when the schema's DataType is not a Type.
                                string colType = (row["DataType"] as Type)?.Name;

                                colMap[colName] = colType;
                            }

                            foreach (DbDataRecord row in reader)
                            {
                                List<PpObjVals> objRow = new List<PpObjVals>();

                                foreach (KeyValuePair<string, string> kvp in colMap)
                                {
                                    // A SQL NULL arrives as DBNull rather than null, and
                                    // DBNull.ToString() is the empty string, so NULL columns end
                                    // up with Pv set to "" rather than null.
                                    object val = row[kvp.Key];

                                    objRow.Add(new PpObjVals()
                                    {
                                        VType = kvp.Value,
                                        Pn = kvp.Key,
                                        Pv = (val != null ? val.ToString() : null)
                                    });

                                }

                                result.Add(objRow);
                            }

                            PolicyManagerWindowsService.GetLog().Trace("Rows count: {0}", result.Count);
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "QuerySql | ");
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            return result;
        }

        /// <summary>
        /// Reads the tenant domain from configExtDb, taking only the first row whose extID is
        /// 'Office365Ext' and whose extParamID is 'Office365_TenantDomain'. It returns null if no
        /// such row exists or an error occurs.
        /// </summary>
        internal string GetManagedTenant()
        {
            string retVal = null;

            Mutex mutex = GetMutex(DbType.ConfigurationDb);

            try
            {
                mutex.WaitOne();

                var filePath = GetDbFileName(DbType.ConfigurationDb);

                using (SQLiteConnection connection = new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", filePath)))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(@"SELECT paramVal FROM 'configExtDb' WHERE extID = 'Office365Ext' AND extParamID = 'Office365_TenantDomain';", connection))
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord row in reader)
                            {
                                // A NULL paramVal is DBNull here, so it yields an empty string
                                // rather than null.
                                retVal = row["paramVal"]?.ToString();
                                break;
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateManagedTenant | ");
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            return retVal;
        }

        /// <summary>
        /// Inserts or updates the tenant domain row. tenantName is bound as a parameter rather than
        /// spliced into the SQL. Errors are only traced, so the caller cannot tell whether the
        /// write happened.
        /// </summary>
        internal void UpdateManagedTenant(string tenantName)
        {
            Mutex mutex = GetMutex(DbType.ConfigurationDb);

            try
            {
                // The mutex is held across both the count and the write, so another caller that
                // goes through the same mutex cannot insert the row in between and leave two rows.
                mutex.WaitOne();

                var filePath = GetDbFileName(DbType.ConfigurationDb);

                using (SQLiteConnection connection = new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", filePath)))
                {
                    connection.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(@"SELECT COUNT(*) FROM 'configExtDb' WHERE extID = 'Office365Ext' AND extParamID = 'Office365_TenantDomain';", connection))
                    {
                        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long. A
                        // count of 0 leads to an insert, and any other count leads to an update.
                        if ((long)cmd.ExecuteScalar() == 0)
                        {
                            using (SQLiteCommand command = new SQLiteCommand(@"INSERT INTO 'configExtDb' ('extID','extParamID','paramVal') VALUES ('Office365Ext','Office365_TenantDomain',@parameter0);", connection))
                            {
                                command.Parameters.Add(new SQLiteParameter("@parameter0", tenantName));
                                command.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            // The update changes every matching row, so if duplicates ever exist,
                            // all of them receive the new value.
                            using (SQLiteCommand command = new SQLiteCommand(@"UPDATE 'configExtDb' SET paramVal = @parameter0 WHERE extID = 'Office365Ext' AND extParamID = 'Office365_TenantDomain';", connection))
                            {
                                command.Parameters.Add(new SQLiteParameter("@parameter0", tenantName));
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateManagedTenant | ");
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }
}
