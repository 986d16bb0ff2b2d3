/*
 * Stores service-adoption data in a SQLite file and reads it back. The file holds a searchColumns
 * catalog of extra typed columns, a one-row versionDb table, collectionInfo status rows, a
 * userInfo table, an officeUsage table keyed by office GUID, a userByAdminUnit link table, and
 * per-model tables named "model_" plus a model id. Each public method opens its own connection
 * from the name given to the constructor and disposes it before returning, so no state is shared
 * between calls except the file. Create must run first: it seeds the catalog, and later calls
 * reload it through LoadSearchColumns to shape their CREATE, INSERT, UPDATE and search SQL. Bulk
 * loads drop and rebuild their tables, then insert rows in transactions that are committed every
 * batchSize rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Model;

namespace Cyverex.PolicyManager.DB.ServiceAdoption
{
    /// <summary>
    /// Keeps only the database name and the batch size, both readonly; every operation builds a
    /// fresh connection, so an instance holds no open handles between calls.
    /// </summary>
    internal sealed class SaDb
    {
        /// <summary>
        /// The name becomes the Data Source of the connection string, and batchSize caps how many
        /// rows each bulk-insert transaction takes before it is committed and a new one begins.
        /// </summary>
        public SaDb(
            String name,
            Int32 batchSize)
        {
            // Only null is rejected; an empty name is accepted here and is passed through to the
            // connection string unchanged.
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            // A zero or negative size is refused, so the batching counters in the insert methods
            // always compare against a positive limit.
            if (batchSize <= 0)
            {
                throw new ArgumentException("batchSize");
            }

            this.name = name;
            this.batchSize = batchSize;
        }

        /// <summary>
        /// Builds a fresh database in a fixed order: the catalog table is recreated and filled with
        /// DefaultSearchColumns, then the version table is recreated and stamped, then
        /// collectionInfo, userByAdminUnit, userInfo and officeUsage are dropped and recreated.
        /// Existing rows in all of these tables are lost. Model tables are not touched here;
        /// LoCreateTable or LoPopulateWithRecreate creates them later from the catalog written
        /// here.
        /// </summary>
        public void Create(
            Int32 version)
        {
            using (var connection = GetConnecttion())
            {
                connection.Open();

                // The catalog is written first so that every later call that runs
                // LoadSearchColumns sees the same column list that this method uses to shape the
                // userInfo and officeUsage tables.
                CreateSearchColumnsTable(connection);
                InsertIntoSearchColumns(connection, DefaultSearchColumns);
                // SetVersion runs right after the version table has been dropped and recreated, so
                // the table is empty at that point and its count check selects the INSERT branch.
                CreateVersionTable(connection);
                SetVersion(connection, version);
                CreateCollectionInfo(connection);
                CreateAdminUnitsTable(connection);
                // Only default entries whose Table equals "userInfo" (ignoring case) become extra
                // userInfo columns; the officeUsage entries go to the next call and the "model"
                // entries stay in the catalog for later model tables.
                CreateUserInfoTable(connection, DefaultSearchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(a.Table, TableUserInfo)));
                CreateOfficeUsageTable(connection, DefaultSearchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(a.Table, TableOfficeUsage)));                
            }
        }

        /// <summary>
        /// Returns the version stored in the row with id 1, read from the first row only; when the
        /// query returns no rows the method falls through and returns 0. The cast expects an
        /// integer value, so a NULL version would throw an InvalidCastException.
        /// </summary>
        public Int64 GetVersion()
        {
            using (var connection = GetConnecttion())
            {
                connection.Open();
                using (var reader = new SQLiteCommand(SqlFormatGetVersion, connection).ExecuteReader())
                {
                    // The loop exits on its first pass, so at most one record is read and any
                    // further rows are ignored.
                    foreach (System.Data.Common.DbDataRecord record in reader)
                    {
                        return (Int64)record["version"];
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Reloads user data in full: userByAdminUnit, userInfo and officeUsage are dropped and
        /// rebuilt from the stored catalog rather than the defaults, so catalog rows edited after
        /// Create take effect here. The objects sequence is enumerated three times, once per insert
        /// step, so a lazily built sequence is evaluated three times. usageToRemove names usage IDs
        /// that are left out of the officeUsage data.
        /// </summary>
        public void InsertWithRecreate(
            IEnumerable<SaAdObjectInfo> objects,
            IEnumerable<String> usageToRemove)
        {
            using (var connection = GetConnecttion())
            {
                connection.Open();

                // The catalog is read before the tables are rebuilt so that the CREATE statements
                // and the INSERT statements below use the same column list.
                var searchColumns = LoadSearchColumns(connection);

                CreateAdminUnitsTable(connection);
                CreateUserInfoTable(connection, searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(a.Table, TableUserInfo)));
                CreateOfficeUsageTable(connection, searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(a.Table, TableOfficeUsage)));

                // Each insert step commits its own transactions, so if a later step throws, the
                // tables filled by earlier steps and the batches already committed in the failing
                // step stay in the file.
                InsertIntoUserInfo(connection, objects, searchColumns);
                InsertIntoOfficeUsage(connection, objects, searchColumns, usageToRemove);
                InsertIntoAdminUnits(connection, objects);
            }
        }

        /// <summary>
        /// Collects the admin units linked to every userInfo row whose officeGuid matches the
        /// argument. The query has no DISTINCT, so a unit shared by several users with that office
        /// GUID appears once per user.
        /// </summary>
        public IEnumerable<Guid> GetOfficeUserAdminUnits(Guid userGuid)
        {
            var result = new List<Guid>();
            using (var connection = GetConnecttion())
            {
                connection.Open();
                using (var command = new SQLiteCommand(SqlGetOfficeUserAdminUnits, connection))
                {
                    command.Parameters.AddWithValue("@p0", userGuid);
                    using (var reader = command.ExecuteReader())
                    {
                        foreach (System.Data.Common.DbDataRecord record in reader)
                        {
                            // NULL values are skipped; each stored blob is rebuilt with new
                            // Guid(byte[]), matching the ToByteArray layout used by
                            // InsertIntoAdminUnits, and that constructor throws unless the blob is
                            // exactly 16 bytes.
                            var auG = record[DbAU] == DBNull.Value ? null : (Byte[])record[DbAU];
                            if (auG != null)
                            {
                                result.Add(new Guid(auG));
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same read as GetOfficeUserAdminUnits, but matched on a single user column value instead
        /// of an office lookup; a user with no links yields an empty list.
        /// </summary>
        public IEnumerable<Guid> GetUserAdminUnits(Guid userGuid)
        {
            var result = new List<Guid>();
            using (var connection = GetConnecttion())
            {
                connection.Open();
                using (var command = new SQLiteCommand(SqlUserAdminUnits, connection))
                {
                    command.Parameters.AddWithValue("@p0", userGuid);
                    using (var reader = command.ExecuteReader())
                    {
                        foreach (System.Data.Common.DbDataRecord record in reader)
                        {
                            var auG = record[DbAU] == DBNull.Value ? null : (Byte[])record[DbAU];
                            if (auG != null)
                            {
                                result.Add(new Guid(auG));
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns every user row through QueryBuilder.SaSelectAll without loading the catalog;
        /// usage decides whether usage data is requested at all and which usage entries are kept on
        /// each object.
        /// </summary>
        public IEnumerable<T> SaSearchAll<T>(
            UsageType usage)
            where T : SaAdObjectInfo, new()
        {
            using (var connection = GetConnecttion())
            {
                connection.Open();
                // SaSearchImpl returns a filled List, so the rows are already read before the
                // using block disposes the connection.
                return SaSearchImpl<T>(connection, usage);
            }
        }

        /// <summary>
        /// Like SaSearchAll but filtered by query; the catalog is loaded first because the query
        /// builder needs the column map to translate query fields into stored columns.
        /// </summary>
        public IEnumerable<T> SaSearch<T>(
            SAQueryInfo query,
            UsageType usage)
            where T : SaAdObjectInfo, new()
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            using (var connection = GetConnecttion())
            {
                connection.Open();

                var searchColumns = LoadSearchColumns(connection);
                return SaSearchImpl<T>(connection, searchColumns, query, usage);
            }
        }

        /// <summary>
        /// Fills one SaCounterInfo from the first row of the summary query that
        /// QueryBuilder.SaInformation writes into the command, using lastUsedDate and guids as that
        /// builder's inputs. When the query returns no rows, the freshly constructed object is
        /// returned with its default values.
        /// </summary>
        public SaCounterInfo GetServiceAdoptionInformation(
            DateTime lastUsedDate,
            Guid[] guids)
        {
            var result = new SaCounterInfo();
            using (var connection = GetConnecttion())
            {
                connection.Open();

                var searchColumns = LoadSearchColumns(connection);
                // The map built from the stored catalog lets the builder refer to catalog columns
                // by name, so counters follow whatever columns the catalog currently defines.
                var searchColumnMap = QueryBuilder.BuildColumnsMap(searchColumns);

                var queryBuilder = new QueryBuilder();
                using (var command = new SQLiteCommand(connection))
                {
                    queryBuilder.SaInformation(command, searchColumnMap, lastUsedDate, guids);

                    using (var reader = command.ExecuteReader())
                    {
                        // Dump results
                        foreach (System.Data.Common.DbDataRecord record in reader)
                        {
                            // Each field reads a column alias produced by SaInformation: DBNull
                            // becomes null and any other value is unboxed, so a column returned
                            // with a type other than Int64 or DateTime throws an
                            // InvalidCastException.
                            result.Total = record["Total"] == DBNull.Value ? null : (Int64?)(Int64)record["Total"];
                            result.CollectedAt = record["collectedAt"] == DBNull.Value ? null : (DateTime?)(DateTime)record["collectedAt"];

                            result.ExchTotal = record["ExchTotal"] == DBNull.Value ? null : (Int64?)(Int64)record["ExchTotal"];
                            result.ExchActive = record["ExchActive"] == DBNull.Value ? null : (Int64?)(Int64)record["ExchActive"];

                            result.SkypeTotal = record["SkypeTotal"] == DBNull.Value ? null : (Int64?)(Int64)record["SkypeTotal"];
                            result.SkypeActive = record["SkypeActive"] == DBNull.Value ? null : (Int64?)(Int64)record["SkypeActive"];

                            result.SpTotal = record["SPTotal"] == DBNull.Value ? null : (Int64?)(Int64)record["SPTotal"];
                            result.SpActive = record["SPActive"] == DBNull.Value ? null : (Int64?)(Int64)record["SPActive"];

                            result.OneDriveTotal = record["OneDriveTotal"] == DBNull.Value ? null : (Int64?)(Int64)record["OneDriveTotal"];
                            result.OneDriveActive = record["OneDriveActive"] == DBNull.Value ? null : (Int64?)(Int64)record["OneDriveActive"];

                            result.TeamsTotal = record["TeamsTotal"] == DBNull.Value ? null : (Int64?)(Int64)record["TeamsTotal"];
                            result.TeamsActive = record["TeamsActive"] == DBNull.Value ? null : (Int64?)(Int64)record["TeamsActive"];

                            result.YammerTotal = record["YammerTotal"] == DBNull.Value ? null : (Int64?)(Int64)record["YammerTotal"];
                            result.YammerActive = record["YammerActive"] == DBNull.Value ? null : (Int64?)(Int64)record["YammerActive"];

                            result.UsageCollectedAt = record["usageCollectedAt"] == DBNull.Value ? null : (DateTime?)(DateTime)record["usageCollectedAt"];


                            result.NotActivated = record["NotActivated"] == DBNull.Value ? null : (Int64?)(Int64)record["NotActivated"];
                            result.Activated = record["Activated"] == DBNull.Value ? null : (Int64?)(Int64)record["Activated"];
                            result.ActivationsCollectedAt = record["activationsCollectedAt"] == DBNull.Value ? null : (DateTime?)(DateTime)record["activationsCollectedAt"];
                            // Only the first row is used; the break stops reading even if the
                            // query yields more.
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rewrites the userInfo row whose guid equals the object's ObjectGuid, using the current
        /// catalog columns. When no row has that guid the UPDATE changes nothing and no error is
        /// raised. officeUsage and admin-unit rows are left as they are.
        /// </summary>
        public void UpdateUserInfo(
            SaAdObjectInfo @object)
        {
            if (@object == null)
            {
                // A null object is rejected with ArgumentException carrying the name as its
                // message rather than with ArgumentNullException.
                throw new ArgumentException("object");
            }

            using (var connection = GetConnecttion())
            {
                connection.Open();

                var searchColumns = LoadSearchColumns(connection);
                UpdateUserInfo(connection, @object, searchColumns);
            }
        }
        
        /// <summary>
        /// Returns every collectionInfo row, newest collectedAt first; several rows may share a
        /// name, and all of them are returned.
        /// </summary>
        public IEnumerable<CollectionInfo> GetAllCollectionInfo()
        {
            var result = new List<CollectionInfo>();
            using (var connection = GetConnecttion())
            {
                connection.Open();
                using (var command = new SQLiteCommand(SqlGetLatestCollectionInfos, connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        foreach (System.Data.Common.DbDataRecord record in reader)
                        {
                            result.Add(BuildCollectionInfo(record));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the newest row for the given name, or null when none exists; only the first
        /// record read is converted.
        /// </summary>
        public CollectionInfo GetCollectionInfo(
            String name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            CollectionInfo result = null;
            using (var connection = GetConnecttion())
            {
                connection.Open();
                using (var command = new SQLiteCommand(SqlGetLatestCollectionInfo, connection))
                {
                    command.Parameters.AddWithValue("@p0", name);
                    using (var reader = command.ExecuteReader())
                    {
                        foreach (System.Data.Common.DbDataRecord record in reader)
                        {
                            result = BuildCollectionInfo(record);
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Works as an upsert keyed by name: when a row exists, the newest one by collectedAt is
        /// updated in place; otherwise a single new row is inserted. Older rows with the same name
        /// are left unchanged.
        /// </summary>
        public void UpdateCollectionInfo(
            CollectionInfo collectionInfo)
        {
            if (collectionInfo == null)
            {
                throw new ArgumentNullException("collectionInfo");
            }

            using (var connection = GetConnecttion())
            {
                connection.Open();

                // The helper returns the id of the newest matching row, or null when the name has
                // no row.
                var id = IsCollectionInfoExists(connection, collectionInfo.Name);
                if (id != null)
                {
                    UpdateCollectionInfo(connection, id.Value, collectionInfo);
                }
                else
                {
                    InsertIntoCollectionInfo(connection, new[] { collectionInfo });
                }
            }
        }

        /// <summary>
        /// Drops and recreates collectionInfo, then inserts the given entries except those whose
        /// Name matches an entry of usageToRemove, ignoring case. A null usageToRemove keeps every
        /// entry, and each entry is checked with a linear scan of the list.
        /// </summary>
        public void InsertWithRecreate(
                IEnumerable<CollectionInfo> collectionInfo,
                IEnumerable<String> usageToRemove)
        {
            using (var connection = GetConnecttion())
            {
                connection.Open();

                CreateCollectionInfo(connection);
                InsertIntoCollectionInfo(connection, collectionInfo.Where(ci => 
                    usageToRemove == null || 
                    !usageToRemove.Any(u => StringComparer.OrdinalIgnoreCase.Equals(u, ci.Name))));
            }
        }

        /// <summary>
        /// Deletes every row with the given name, not only the newest one; a name with no rows
        /// deletes nothing.
        /// </summary>
        public void DelteCollectionInfo(
            String name)
        {
            using (var connection = GetConnecttion())
            {
                connection.Open();
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = @"DELETE FROM " + tableCollectioInfo + @"
WHERE name = @p0";
                    command.Parameters.AddWithValue("@p0", name);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Checks whether the table for this model exists by looking up "model_" plus the id in
        /// sqlite_master; a null or empty id is rejected before any connection is opened.
        /// </summary>
        public Boolean LoTableExists(
            String modelId)
        {
            if (String.IsNullOrEmpty(modelId))
            {
                throw new ArgumentException("modelId");
            }

            var tableName = MakeModelTableName(modelId);
            using (var connection = GetConnecttion())
            {
                connection.Open();
                return IsTableExists(connection, tableName);
            }
        }

        /// <summary>
        /// Drops any existing table for this model and creates an empty one whose extra columns are
        /// the catalog entries filed under "model". Rows already stored for that model are lost.
        /// </summary>
        public void LoCreateTable(
            String modelId)
        {
            if (String.IsNullOrEmpty(modelId))
            {
                throw new ArgumentException("modelId");
            }

            var tableName = MakeModelTableName(modelId);
            using (var connection = GetConnecttion())
            {
                connection.Open();

                var searchColumns = LoadSearchColumns(connection);
                CreateModelingResultTable(connection, tableName, searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(a.Table, TableModel)));
            }
        }

        /// <summary>
        /// Searches one model table. An empty or null model id returns an empty list without
        /// opening the database, and a model whose table does not exist also returns an empty list.
        /// usage defaults to All, which keeps every usage entry found on each row.
        /// </summary>
        public IEnumerable<LoObjectInfo> LoSearch(
            SAQueryInfo query,
            String modelId,
            UsageType usage = UsageType.All)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            var result = new List<LoObjectInfo>();
            if (String.IsNullOrEmpty(modelId))
            {
                return result;
            }

            var tableName = MakeModelTableName(modelId);
            var queryBuilder = new QueryBuilder();
            using (var connection = GetConnecttion())
            {
                connection.Open();

                var searchColumns = LoadSearchColumns(connection);
                if (IsTableExists(connection, tableName))
                {
                    var searchColumnMap = QueryBuilder.BuildColumnsMap(searchColumns);
                    using (var command = new SQLiteCommand(connection))
                    {
                        // Passing usage != UsageType.None tells the builder whether to add usage
                        // data to the select; with None the usageData column may be absent from
                        // the result.
                        queryBuilder.LoSearchUsers(command, query, tableName, usage != UsageType.None, searchColumnMap);
                        using (var reader = command.ExecuteReader())
                        {
                            var requestedUsage = BuildRequestedUsages(usage);
                            // Column names are read once from the reader so each row can skip
                            // usageData or modelData when the builder did not select them, since
                            // indexing a record by a missing name throws.
                            var dataFields = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                            var usageDataField = dataFields.Any(a => a != null && StringComparer.OrdinalIgnoreCase.Equals(a, "usageData"));
                            var modelDataField = dataFields.Any(a => a != null && StringComparer.OrdinalIgnoreCase.Equals(a, "modelData"));
                            foreach (System.Data.Common.DbDataRecord record in reader)
                            {
                                var adObjectInfo = new LoObjectInfo();
                                BuildAdObjectInfo(adObjectInfo, record, usageDataField, modelDataField, requestedUsage);
                                result.Add(adObjectInfo);
                            }
                        }
                    }
                }
            }
            return result;

        }

        /// <summary>
        /// Drops and recreates the model table from the catalog, then inserts every object that
        /// carries a model; earlier rows for this model are discarded.
        /// </summary>
        public  void LoPopulateWithRecreate(
            IEnumerable<LoObjectInfo> objects,
            String modelId)
        {
            if (String.IsNullOrEmpty(modelId))
            {
                throw new ArgumentException("modelId");
            }

            var tableName = MakeModelTableName(modelId);
            var queryBuilder = new QueryBuilder();
            using (var connection = GetConnecttion())
            {
                connection.Open();

                var searchColumns = LoadSearchColumns(connection);

                CreateModelingResultTable(connection, tableName, searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(a.Table, TableModel)));
                InsertIntoModel(connection, tableName, objects, searchColumns);
            }
        }

        /// <summary>
        /// Updates the row for one object in the model's table; an object whose GetModel returns
        /// null is ignored by the private overload and no SQL runs.
        /// </summary>
        public void UpdateModel(
            LoObjectInfo @object,
            String modelId)
        {
            if (@object == null)
            {
                throw new ArgumentException("object");
            }
            if (String.IsNullOrEmpty(modelId))
            {
                throw new ArgumentException("modelId");
            }

            var tableName = MakeModelTableName(modelId);
            using (var connection = GetConnecttion())
            {
                connection.Open();

                var searchColumns = LoadSearchColumns(connection);
                UpdateModel(connection, tableName, @object, searchColumns);
            }
        }

        /// <summary>
        /// Lists model ids by asking sqlite_master for tables whose names match "model_%" and
        /// removing the prefix. In LIKE, "_" matches any one character, and RemoveModelPrefix
        /// returns a name unchanged when it does not start with "model_" exactly.
        /// </summary>
        public IEnumerable<String> GetModelIds()
        {
            var result = new List<String>();
            using (var connection = GetConnecttion())
            {
                connection.Open();
                using (var command = new SQLiteCommand(string.Format(SqlGetTables, MakeModelTableName("%")), connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        foreach (System.Data.Common.DbDataRecord record in reader)
                        {
                            var name = record[DbName] == DBNull.Value ? null : (String)record[DbName];
                            // Rows with a null or blank name are skipped, so the list contains
                            // only non-empty table names.
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                result.Add(RemoveModelPrefix(name));
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Dropping first makes the later CREATE always start from an empty table with the
        /// two-column layout.
        /// </summary>
        private static void CreateVersionTable(
            SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(SqlDropTableVersionDb, connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand(SqlCreateTableVersionDb, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Dropping and recreating also resets the AUTOINCREMENT id sequence for the catalog table,
        /// so ids are assigned afresh from the defaults.
        /// </summary>
        private static void CreateSearchColumnsTable(
            SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(SqlDropTableSearchColumns, connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand(SqlCreateTableSearchColumns, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes all stored collection history before the empty table is recreated.
        /// </summary>
        private static void CreateCollectionInfo(
            SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(SqlDropTableCollectionInfo, connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand(SqlCreateTableCollectionInfo, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The recreated link table has a composite primary key on (user, adminUnit), so inserting
        /// the same pair twice fails with a constraint error.
        /// </summary>
        private static void CreateAdminUnitsTable(
            SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(SqlDropTableUserAdminUnit, connection))
            {
                command.ExecuteNonQuery();
            }
            using (var command = new SQLiteCommand(SqlCreateTableUserAdminUnit, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds the userInfo table with one extra column per catalog entry, written as 'name'
        /// syntax and joined by ",\r\n". A trailing comma is added only when there is at least one
        /// column, so the template's data column follows directly. Example: entries upn TEXT and cn
        /// TEXT give "'upn' TEXT,\r\n'cn' TEXT," placed between flag and data; an empty list adds
        /// nothing.
        /// </summary>
        private static void CreateUserInfoTable(
            SQLiteConnection connection,
            IEnumerable<SearchColumn> searchColumns)
        {
            using (var command = new SQLiteCommand(SqlDropTableUserInfo, connection))
            {
                command.ExecuteNonQuery();
            }

            // The catalog name and syntax are pasted into the SQL text, so they must be valid
            // SQLite column names and type names.
            var userInfoColumns = string.Join(",\r\n", searchColumns.Select(sc => "'" + sc.Name + "' " + sc.Syntax));
            if (userInfoColumns.Length > 0)
            {
                userInfoColumns += ",";
            }
            var sql = string.Format(SqlFormatCreateTableUserInfo, userInfoColumns);
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }

            // Columns flagged Indexed or IndexedNotNull get an index named "ind_" + Table + "_" +
            // Name, for example "ind_userInfo_upn"; IndexedNotNull makes it a partial index over
            // non-null values.
            var colsWithIdx = searchColumns.Where(a => (a.Flags & (SearchColumnFlags.Indexed | SearchColumnFlags.IndexedNotNull)) != 0);
            foreach (var column in colsWithIdx)
            {
                CreateIndex(connection, TableUserInfo, column.Name, "ind_" + column.Table + "_" + column.Name, (column.Flags & SearchColumnFlags.IndexedNotNull) != 0);
            }
        }

        /// <summary>
        /// Same construction as CreateUserInfoTable for officeUsage: the guid key, then the catalog
        /// columns with a trailing comma when any exist, then data, followed by the indexes for
        /// flagged columns.
        /// </summary>
        private static void CreateOfficeUsageTable(
            SQLiteConnection connection,
            IEnumerable<SearchColumn> searchColumns)
        {
            using (var command = new SQLiteCommand(SqlDropTableOfficeUsage, connection))
            {
                command.ExecuteNonQuery();
            }

            var usageColumns = string.Join(",\r\n", searchColumns.Select(sc => "'" + sc.Name + "' " + sc.Syntax));
            if (usageColumns.Length > 0)
            {
                usageColumns += ",";
            }
            var sql = string.Format(SqlFormatCreateTableOfficeUsage, usageColumns);
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }

            var colsWithIdx = searchColumns.Where(a => (a.Flags & (SearchColumnFlags.Indexed | SearchColumnFlags.IndexedNotNull)) != 0);
            foreach (var column in colsWithIdx)
            {
                CreateIndex(connection, TableOfficeUsage, column.Name, "ind_" + column.Table + "_" + column.Name, (column.Flags & SearchColumnFlags.IndexedNotNull) != 0);
            }
        }

        /// <summary>
        /// The table name is formatted straight into the DROP and CREATE statements; the column
        /// list is built the same way as for userInfo and officeUsage.
        /// </summary>
        private static void CreateModelingResultTable(
            SQLiteConnection connection,
            string tableName,
            IEnumerable<SearchColumn> searchColumns)
        {
            using (var command = new SQLiteCommand(string.Format(SqlFormatDropModelTable, tableName), connection))
            {
                command.ExecuteNonQuery();
            }

            var modelColumns = string.Join(",\r\n", searchColumns.Select(sc => "'" + sc.Name + "' " + sc.Syntax));
            if (modelColumns.Length > 0)
            {
                modelColumns += ",";
            }
            var sql = string.Format(SqlFormatCreateModelTable, tableName, modelColumns);
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }

            var colsWithIdx = searchColumns.Where(a => (a.Flags & (SearchColumnFlags.Indexed | SearchColumnFlags.IndexedNotNull)) != 0);
            foreach (var column in colsWithIdx)
            {
                CreateIndex(connection, TableOfficeUsage, column.Name, "ind_" + tableName + "_" + column.Name, (column.Flags & SearchColumnFlags.IndexedNotNull) != 0);
            }
        }

        /// <summary>
        /// IF NOT EXISTS makes the statement a no-op when an index of that name already exists.
        /// With notNull set, a WHERE clause makes it partial. Example: ("userInfo", "upn",
        /// "ind_userInfo_upn", true) produces CREATE INDEX IF NOT EXISTS 'ind_userInfo_upn' ON
        /// 'userInfo' (upn) WHERE upn IS NOT NULL. Dropping a table in SQLite also drops its
        /// indexes, so recreated tables start with none.
        /// </summary>
        private static void CreateIndex(
            SQLiteConnection connection,
            String table,
            String column,
            String indexName,
            Boolean notNull)
        {
            var sql = string.Format(@"
CREATE INDEX IF NOT EXISTS '{0}' ON '{1}' ({2})
{3}
;", indexName, table, column, notNull ? ("WHERE " + column + " IS NOT NULL") : "");

            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static void SetVersion(
            SQLiteConnection connection,
            Int32 version)
        {
            // Check if result of previous execution exists
            Int64 count = 0;
            using (var command = new SQLiteCommand(SqlVersionDbExists, connection))
            {
                count = (Int64)command.ExecuteScalar();
            }

            // Prepare insert command
            using (var command = new SQLiteCommand(count == 0 ? SqlFormatInsertIntoVersionDb : SqlFormatUpdateVersionDb, connection))
            {
                // Both parameters are created first with null values and assigned afterwards, the
                // same create-then-assign pattern the bulk inserts use.
                for (var i = 0; i < 2; i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                using (var transaction = connection.BeginTransaction())
                {
                    command.Transaction = transaction;

                    command.Parameters["@p0"].Value = 1;
                    command.Parameters["@p1"].Value = version;

                    command.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Inserts one catalog row per entry with seven positional parameters in column order
        /// (table, name, mv, mvSep, syntax, flags, path). Flags are widened to Int64 to match the
        /// INTEGER column, and every row goes into one transaction.
        /// </summary>
        private static void InsertIntoSearchColumns(
            SQLiteConnection connection,
            IEnumerable<SearchColumn> searchColumns)
        {
            // Prepare insert command
            const string Sql = _SqlFormatInsertIntoSearchColumns;
            using (var command = new SQLiteCommand(Sql, connection))
            {
                for (var i = 0; i < 7; i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                // Perform consecutive inserts within one transaction (highly increase performance)
                using (var transaction = connection.BeginTransaction())
                {
                    command.Transaction = transaction;

                    foreach (var searchColumn in searchColumns)
                    {
                        command.Parameters["@p0"].Value = searchColumn.Table;
                        command.Parameters["@p1"].Value = searchColumn.Name;
                        command.Parameters["@p2"].Value = searchColumn.IsMultiValued;
                        command.Parameters["@p3"].Value = searchColumn.MvSeparator;
                        command.Parameters["@p4"].Value = searchColumn.Syntax;
                        command.Parameters["@p5"].Value = (Int64)searchColumn.Flags;
                        command.Parameters["@p6"].Value = searchColumn.Path;
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }

        private void InsertIntoUserInfo(
            SQLiteConnection connection,
            IEnumerable<SaAdObjectInfo> objects,
            IEnumerable<SearchColumn> searchColumns)
        {
            var columnBuilder = new SearchColumnBuilder();
            var userInfoColumns = searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(TableUserInfo, a.Table)).ToList();
            // Format arguments: {0} table, {1} quoted column names each followed by a comma, {2}
            // the matching placeholders, {3} the number of the data parameter, so the column list
            // and value list stay aligned.
            var sql = string.Format(SqlFormatInsertIntoUserInfoBeforeUserInfoData,
                TableUserInfo,
                string.Join("", userInfoColumns.Select(a => @"'" + a.Name + "', \r\n")),
                string.Join("", userInfoColumns.Select((c, idx) => string.Format(@"@p{0}, \r\n", 4 + idx))),
                 4 + userInfoColumns.Count);

            // Prepare insert command
            using (var command = new SQLiteCommand(sql, connection))
            {
                for (var i = 0; i < (5 + userInfoColumns.Count); i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                // Perform consecutive inserts within one transaction (highly increase performance)
                var offset = 0;
                // The counter is incremented before each row, and when it passes batchSize the
                // transaction is committed, disposed and replaced, with a full GC in between.
                // Example with batchSize 1000: rows 1–1000 form the first batch; row 1001 resets
                // the counter to 0 and opens the second batch, which then holds rows 1001–2001.
                // Every later batch likewise holds batchSize + 1 rows.
                var transaction = connection.BeginTransaction();

                foreach (var o in objects)
                {
                    if (++offset > batchSize)
                    {
                        offset = 0;
                        transaction.Commit();
                        transaction.Dispose();

                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        transaction = connection.BeginTransaction();
                    }

                    // The command is re-bound on each row because the transaction object may have
                    // just been replaced by the batching step.
                    command.Transaction = transaction;
                    try
                    {
                        command.Parameters["@p0"].Value = o.ObjectGuid.ToByteArray();
                        // A missing office GUID is stored as NULL; other GUIDs are stored as
                        // 16-byte blobs from ToByteArray, the layout the readers turn back with
                        // new Guid(byte[]).
                        command.Parameters["@p1"].Value = o.OfficeGuid == null ? null : o.OfficeGuid.Value.ToByteArray();
                        command.Parameters["@p2"].Value = o.Tag;
                        command.Parameters["@p3"].Value = o.Flags;

                        for (var i = 0; i < userInfoColumns.Count; i++)
                        {
                            // Each catalog column value comes from SearchColumnBuilder.GetValue
                            // for this object and catalog entry; parameter names are offset by the
                            // four fixed columns.
                            command.Parameters["@p" + (4 + i).ToString()].Value = columnBuilder.GetValue(o, userInfoColumns[i]);
                        }
                        var userInfo = o.GetUserInfo();
                        // A null user info writes NULL into data; otherwise the JsonBlobStore is
                        // serialized to JSON text.
                        command.Parameters[string.Format("@p{0}", 4 + userInfoColumns.Count)].Value = userInfo == null ? null : JsonBlobSerializer.Serialize(userInfo);
                        command.ExecuteNonQuery();
                    }
                    catch (InvalidCastException)
                    {
                        // On an InvalidCastException the object guid, the runtime types of its
                        // user-info values and its data entries are traced, and the exception is
                        // rethrown. Batches committed before the failing row stay in the table,
                        // while the open batch is never committed.
                        PolicyManagerWindowsService.GetLog().Trace("InsertIntoUserInfo: error on: {0}", o.ObjectGuid);
                        DumpUserInfo(o.GetUserInfo());
                        DumpObject(o);
                        throw;
                    }
                }
                // Commits the last, partial batch; with no objects at all this commits an empty
                // transaction.
                if (transaction != null)
                {
                    transaction.Commit();
                    transaction.Dispose();
                    transaction = null;

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        /// <summary>
        /// Traces each data entry of the object as JSON when trace logging is on. A value that
        /// fails to serialize is skipped by the empty catch, so one bad entry does not stop the
        /// dump.
        /// </summary>
        private static void DumpObject(
            SaAdObjectInfo o)
        {
            var log = PolicyManagerWindowsService.GetLog();
            if (log != null && log.IsTraceEnabled)
            {
                if (o != null)
                {
                    log.Trace("Object:");

                    var sb = new StringBuilder();
                    foreach (var kvp in o.Data)
                    {
                        try
                        {
                            sb.AppendFormat("{0}: {1}\r\n", kvp.Key, JsonBlobSerializer.Serialize(kvp.Value));
                        }
                        catch
                        {
                        }
                    }

                    log.Trace(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Logs each user-info key with the runtime type of its value, not the value itself, so a
        /// trace shows which entry holds an unexpected type; a null value prints as an empty type.
        /// </summary>
        private static void DumpUserInfo(
            JsonBlobStore store)
        {
            var log = PolicyManagerWindowsService.GetLog();
            if (log != null && log.IsTraceEnabled)
            {
                if (store != null)
                {
                    log.Trace("UserInfo:");

                    var sb = new StringBuilder();
                    foreach (var kvp in store.Data)
                    {
                        try
                        {
                            sb.AppendFormat("{0}: {1}\r\n", kvp.Key, kvp.Value == null ? (Type)null : kvp.Value.GetType());
                        }
                        catch
                        {
                        }
                    }

                    log.Trace(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Writes one officeUsage row per office GUID. Objects without an office GUID or with
        /// Guid.Empty are skipped. The usage IDs "UserInfo" and "Model" are always excluded, plus
        /// any passed in usageToRemove. An object whose filtered usage is empty is skipped before
        /// its office GUID is recorded, so a later user with the same office GUID and real usage
        /// can still produce the row.
        /// </summary>
        private void InsertIntoOfficeUsage(
                SQLiteConnection connection,
                IEnumerable<SaAdObjectInfo> objects,
                IEnumerable<SearchColumn> searchColumns,
                IEnumerable<String> usageToRemove)
        {
            var columnBuilder = new SearchColumnBuilder();
            var usageColumns = searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(TableOfficeUsage, a.Table)).ToList();

            // Build usage IDs that should be ignored
            var removeUsages = new List<String>() { "UserInfo", "Model" };
            if (null != usageToRemove)
            {
                removeUsages.AddRange(usageToRemove);
            }
            // Sort usage IDs for binary search
            var arr = removeUsages.ToArray();
            Array.Sort(arr, StringComparer.OrdinalIgnoreCase);

            // Keys record which office GUIDs already have a row; the first qualifying user's row
            // wins and later users with the same office GUID are skipped, which avoids violating
            // the guid primary key.
            var usagesByOffice = new Dictionary<Guid, Int64>();
            var sql = string.Format(SqlFormatInsertIntoOfficeUsageBeforeUsageData,
                TableOfficeUsage,
                string.Join("", usageColumns.Select(a => @"'" + a.Name + "', \r\n")),
                string.Join("", usageColumns.Select((c, idx) => string.Format(@"@p{0}, \r\n", 1 + idx))),
                 1 + usageColumns.Count);

            using (var command = new SQLiteCommand(sql, connection))
            {
                // Parameter layout: @p0 the office GUID blob, @p1 to @pn the n catalog columns,
                // @p(n+1) the JSON array of usages; 2 + n parameters in all.
                for (var i = 0; i < (2 + usageColumns.Count); i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                // Perform consecutive inserts within one transaction (highly increase performance)
                var offset = 0;
                var transaction = connection.BeginTransaction();
                foreach (var o in objects.Where(a => a.OfficeGuid != null && a.OfficeGuid != Guid.Empty))
                {
                    var usages = o.GetUsage(arr);
                    if (usages == null || usages.Length == 0)
                    {
                        continue;
                    }

                    if (!usagesByOffice.ContainsKey(o.OfficeGuid.Value))
                    {
                        usagesByOffice[o.OfficeGuid.Value] = o.Flags; // Use flags of first user

                        // The batch counter advances only for rows actually inserted, so skipped
                        // objects and repeated office GUIDs do not count toward batchSize.
                        if (++offset > batchSize)
                        {
                            offset = 0;
                            transaction.Commit();
                            transaction.Dispose();

                            GC.Collect();
                            GC.WaitForPendingFinalizers();

                            transaction = connection.BeginTransaction();
                        }

                        command.Transaction = transaction;
                        // The row key is the office GUID, not the user's ObjectGuid, so catalog
                        // values come from whichever user was first seen for that office.
                        command.Parameters["@p0"].Value = o.OfficeGuid.Value.ToByteArray();

                        for (var i = 0; i < usageColumns.Count; i++)
                        {
                            command.Parameters["@p" + (1 + i).ToString()].Value = columnBuilder.GetValue(o, usageColumns[i]);
                        }
                        
                        // The usage entries left after filtering are stored as one serialized
                        // array, which BuildAdObjectInfo later reads back as JsonBlobStore[].
                        command.Parameters[string.Format("@p{0}", 1 + usageColumns.Count)].Value = usages == null ? null : JsonBlobSerializer.Serialize(usages);
                        command.ExecuteNonQuery();
                    }
                }

                if (transaction != null)
                {
                    transaction.Commit();
                    transaction.Dispose();
                    transaction = null;

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        /// <summary>
        /// Inserts one link row for each (user, admin unit) pair; objects with a null AdminUnits
        /// list are skipped, and the batch counter counts pairs, not users. A duplicated unit
        /// within one user's list breaks the composite primary key and throws.
        /// </summary>
        private void InsertIntoAdminUnits(
            SQLiteConnection connection,
            IEnumerable<SaAdObjectInfo> objects)
        {
            // Prepare insert command
            const string Sql = SqlInsertIntoUserAdminUnit;
            var columnBuilder = new SearchColumnBuilder();

            using (var command = new SQLiteCommand(Sql, connection))
            {
                for (var i = 0; i < 2; i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                // Perform consecutive inserts within one transaction (highly increase performance)
                var offset = 0;
                var transaction = connection.BeginTransaction();
                foreach (var o in objects.Where(a => a.AdminUnits != null))
                {
                    foreach (var adminUnit in o.AdminUnits)
                    {
                        if (++offset > batchSize)
                        {
                            offset = 0;
                            transaction.Commit();
                            transaction.Dispose();

                            GC.Collect();
                            GC.WaitForPendingFinalizers();

                            transaction = connection.BeginTransaction();
                        }

                        command.Transaction = transaction;
                        command.Parameters["@p0"].Value = o.ObjectGuid.ToByteArray();
                        command.Parameters["@p1"].Value = adminUnit.ToByteArray();
                        command.ExecuteNonQuery();
                    }
                }
                if (transaction != null)
                {
                    transaction.Commit();
                    transaction.Dispose();
                    transaction = null;

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        private void InsertIntoModel(
            SQLiteConnection connection,
            String modelTable,
            IEnumerable<LoObjectInfo> objects,
            IEnumerable<SearchColumn> searchColumns)
        {
            var columnBuilder = new SearchColumnBuilder();
            var modelColumns = searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(TableModel, a.Table)).ToList();
            var sql = string.Format(SqlFormatInsertIntoModelBeforeModelData,
                modelTable,
                string.Join("", modelColumns.Select(a => @"'" + a.Name + "', \r\n")),
                string.Join("", modelColumns.Select((c, idx) => string.Format(@"@p{0}, \r\n", 1 + idx))),
                 1 + modelColumns.Count);

            // Prepare insert command
            using (var command = new SQLiteCommand(sql, connection))
            {
                for (var i = 0; i < (2 + modelColumns.Count); i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                // Perform consecutive inserts within one transaction (highly increase performance)
                var offset = 0;
                var transaction = connection.BeginTransaction();
                foreach (var o in objects)
                {
                    var model = o.GetModel();
                    if (model != null)
                    {
                        if (++offset > batchSize)
                        {
                            offset = 0;
                            transaction.Commit();
                            transaction.Dispose();

                            GC.Collect();
                            GC.WaitForPendingFinalizers();

                            transaction = connection.BeginTransaction();
                        }

                        command.Transaction = transaction;
                        command.Parameters["@p0"].Value = o.ObjectGuid.ToByteArray();
                        for (var i = 0; i < modelColumns.Count; i++)
                        {
                            command.Parameters["@p" + (1 + i).ToString()].Value = columnBuilder.GetValue(o, modelColumns[i]);
                        }
                        command.Parameters[string.Format("@p{0}", 1 + modelColumns.Count)].Value = JsonBlobSerializer.Serialize(model);
                        command.ExecuteNonQuery();
                    }
                }
                if (transaction != null)
                {
                    transaction.Commit();
                    transaction.Dispose();
                    transaction = null;

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        private void UpdateUserInfo(
            SQLiteConnection connection,
            SaAdObjectInfo @object,
            IEnumerable<SearchColumn> searchColumns)
        {
            var columnBuilder = new SearchColumnBuilder();
            var userInfoColumns = searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(TableUserInfo, a.Table)).ToList();
            // Example with catalog columns upn and cn: the SET list becomes "'upn' = @p4, 'cn' =
            // @p5," and data is set from @p6.
            var sql = string.Format(SqlFormatUpdateUserInfo,
                TableUserInfo,
                string.Join("", userInfoColumns.Select((c, idx) => string.Format("'{0}' = @p{1}, \r\n", c.Name, 4 + idx))),
                4 + userInfoColumns.Count);

            // Prepare insert command
            using (var command = new SQLiteCommand(sql, connection))
            {
                for (var i = 0; i < (5 + userInfoColumns.Count); i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                // Perform consecutive inserts within one transaction (highly increase performance)
                var transaction = connection.BeginTransaction();

                command.Transaction = transaction;
                command.Parameters["@p0"].Value = @object.ObjectGuid.ToByteArray();
                command.Parameters["@p1"].Value = @object.OfficeGuid == null ? null : @object.OfficeGuid.Value.ToByteArray();
                command.Parameters["@p2"].Value = @object.Tag;
                command.Parameters["@p3"].Value = @object.Flags;

                for (var i = 0; i < userInfoColumns.Count; i++)
                {
                    command.Parameters["@p" + (4 + i).ToString()].Value = columnBuilder.GetValue(@object, userInfoColumns[i]);
                }

                var userInfo = @object.GetUserInfo();
                command.Parameters[string.Format("@p{0}", 4 + userInfoColumns.Count)].Value = userInfo == null ? null : JsonBlobSerializer.Serialize(userInfo);
                
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        private void UpdateModel(
            SQLiteConnection connection,
            String modelTable,
            SaAdObjectInfo @object,
            IEnumerable<SearchColumn> searchColumns)
        {
            var model = @object.GetModel();
            if (model == null)
            {
                return;
            }

            var columnBuilder = new SearchColumnBuilder();
            var modelColumns = searchColumns.Where(a => StringComparer.OrdinalIgnoreCase.Equals(TableModel, a.Table)).ToList();
            var sql = string.Format(SqlFormatUpdateModel,
                modelTable,
                string.Join("", modelColumns.Select((c, idx) => string.Format("'{0}' = @p{1}, \r\n", c.Name, 1 + idx))),
                1 + modelColumns.Count);

            // Prepare insert command
            using (var command = new SQLiteCommand(sql, connection))
            {
                for (var i = 0; i < (2 + modelColumns.Count); i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                // Perform consecutive inserts within one transaction (highly increase performance)
                var transaction = connection.BeginTransaction();

                command.Transaction = transaction;
                command.Parameters["@p0"].Value = @object.ObjectGuid.ToByteArray();
                for (var i = 0; i < modelColumns.Count; i++)
                {
                    command.Parameters["@p" + (1 + i).ToString()].Value = columnBuilder.GetValue(@object, modelColumns[i]);
                }
                command.Parameters[string.Format("@p{0}", 1 + modelColumns.Count)].Value = JsonBlobSerializer.Serialize(model);
                
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Inserts each entry with fourteen positional parameters in the listed column order, all
        /// in one transaction. Both dates are converted to UTC before storing; BuildCollectionInfo
        /// reverses this by marking the stored value as UTC and converting it to local time.
        /// </summary>
        private void InsertIntoCollectionInfo(
            SQLiteConnection connection,
            IEnumerable<CollectionInfo> collectionInfos)
        {
            // Prepare insert command
            const string Sql = @"
INSERT INTO collectionInfo (
    'name',
    'status',
    'lastError',
    'collectedBy',
    'collectedAt',
    'successCollectedAt',
    'dataI1',
    'dataR1',
    'dataI2',
    'dataR2',
    'dataI3',
    'dataR3',
    'dataI4',
    'dataR4'
)
VALUES (
    @p0,
    @p1,
    @p2,
    @p3,
    @p4,
    @p5,
    @p6,
    @p7,
    @p8,
    @p9,
    @p10,
    @p11,
    @p12,
    @p13
)
";
            using (var command = new SQLiteCommand(Sql, connection))
            {
                for (var i = 0; i < 14; i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                // Perform consecutive inserts within one transaction (highly increase performance)
                using (var transaction = connection.BeginTransaction())
                {
                    command.Transaction = transaction;
                    foreach (var ci in collectionInfos)
                    {
                        command.Parameters["@p0"].Value = ci.Name;
                        command.Parameters["@p1"].Value = ci.Status;
                        command.Parameters["@p2"].Value = ci.LastError;
                        command.Parameters["@p3"].Value = ci.CollectedBy;
                        command.Parameters["@p4"].Value = ci.CollectedAt.ToUniversalTime();
                        // A missing success time is stored as NULL, which BuildCollectionInfo
                        // turns back into null.
                        command.Parameters["@p5"].Value = ci.SuccessCollectedAt == null ? (DateTime?)null : ci.SuccessCollectedAt.Value.ToUniversalTime();
                        command.Parameters["@p6"].Value = ci.DataI1;
                        command.Parameters["@p7"].Value = ci.DataR1;
                        command.Parameters["@p8"].Value = ci.DataI2;
                        command.Parameters["@p9"].Value = ci.DataR2;
                        command.Parameters["@p10"].Value = ci.DataI3;
                        command.Parameters["@p11"].Value = ci.DataR3;
                        command.Parameters["@p12"].Value = ci.DataI4;
                        command.Parameters["@p13"].Value = ci.DataR4;

                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }

        private void UpdateCollectionInfo(
            SQLiteConnection connection,
            long id,
            CollectionInfo collectionInfo)
        {
            // Prepare insert command
            var paramCount = collectionInfo.SuccessCollectedAt != null ? 15 : 14;
            var sql = @"
UPDATE collectionInfo SET
'name' = @p0,
'status' = @p1,
'lastError' = @p2,
'collectedBy' = @p3,
'collectedAt' = @p4,
'dataI1' = @p5,
'dataR1' = @p6,
'dataI2' = @p7,
'dataR2' = @p8,
'dataI3' = @p9,
'dataR3' = @p10,
'dataI4' = @p11,
'dataR4' = @p12
" + (collectionInfo.SuccessCollectedAt != null ? ",'successCollectedAt' = @p14" : "") + @"
WHERE id = @p13
";
            using (var command = new SQLiteCommand(sql, connection))
            {
                for (var i = 0; i < paramCount; i++)
                {
                    command.Parameters.AddWithValue(string.Format("@p{0}", i), null);
                }

                command.Parameters["@p0"].Value = collectionInfo.Name;
                command.Parameters["@p1"].Value = collectionInfo.Status;
                command.Parameters["@p2"].Value = collectionInfo.LastError;
                command.Parameters["@p3"].Value = collectionInfo.CollectedBy;
                command.Parameters["@p4"].Value = collectionInfo.CollectedAt.ToUniversalTime();
                command.Parameters["@p5"].Value = collectionInfo.DataI1;
                command.Parameters["@p6"].Value = collectionInfo.DataR1;
                command.Parameters["@p7"].Value = collectionInfo.DataI2;
                command.Parameters["@p8"].Value = collectionInfo.DataR2;
                command.Parameters["@p9"].Value = collectionInfo.DataI3;
                command.Parameters["@p10"].Value = collectionInfo.DataR3;
                command.Parameters["@p11"].Value = collectionInfo.DataI4;
                command.Parameters["@p12"].Value = collectionInfo.DataR4;
                command.Parameters["@p13"].Value = id;
                if (collectionInfo.SuccessCollectedAt != null)
                {
                    command.Parameters["@p14"].Value = collectionInfo.SuccessCollectedAt.Value.ToUniversalTime();
                }

                using (var transaction = connection.BeginTransaction())
                {
                    command.Transaction = transaction;

                    command.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// The EXISTS query yields exactly one Int64 row, 1 or 0, so ExecuteScalar never returns
        /// null here and the cast holds.
        /// </summary>
        private static Boolean IsTableExists(
            SQLiteConnection connection,
            String name)
        {
            using (var command = new SQLiteCommand(connection))
            {
                command.CommandText = SqlTableExists;
                command.Parameters.AddWithValue("@p0", name);
                return (Int64)command.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// Returns a new, unopened connection each time; every caller opens it and disposes it in
        /// its own using block.
        /// </summary>
        private SQLiteConnection GetConnecttion()
        {
            return new SQLiteConnection(String.Format(SQLiteConnectionFormat, name));
        }

        /// <summary>
        /// Reads the catalog in storage order. Every column except mvSep is cast without a DBNull
        /// check, which the NOT NULL constraints in the catalog schema make hold. mv is stored as
        /// an integer and any nonzero value means multi-valued.
        /// </summary>
        private static List<SearchColumn> LoadSearchColumns(
            SQLiteConnection connection)
        {
            var result = new List<SearchColumn>();
            using (var command = new SQLiteCommand(SqlGetSearchColumns, connection))
            {
                using (var reader = command.ExecuteReader())
                {
                    foreach (System.Data.Common.DbDataRecord record in reader)
                    {
                        var searchColumn = new SearchColumn()
                        {
                            Id = (Int64)record["id"],
                            Table = (String)record[DbTable],
                            Name = (String)record[DbName],
                            IsMultiValued = (Int64)record[DbMv] != 0,
                            MvSeparator = record[DbMvSep] == DBNull.Value ? null : (String)record[DbMvSep],
                            Syntax = (String)record[DbSyntax],
                            Flags = (SearchColumnFlags)(Int64)record[DbFlags],
                            Path = (String)record[DbPath]
                        };
                        result.Add(searchColumn);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lets QueryBuilder.SaSearchUsers write the command text and parameters from the query and
        /// the catalog map, then turns each result row into a new T.
        /// </summary>
        private static IEnumerable<T> SaSearchImpl<T>(
            SQLiteConnection connection,
            IEnumerable<SearchColumn> searchColumns,
            SAQueryInfo query,
            UsageType usage)
            where T : SaAdObjectInfo, new()
        {
            var result = new List<T>();
            var queryBuilder = new QueryBuilder();
            var searchColumnMap =QueryBuilder.BuildColumnsMap(searchColumns);
            using (var command = new SQLiteCommand(connection))
            {
                queryBuilder.SaSearchUsers(command, query, usage != UsageType.None, searchColumnMap);
                using (var reader = command.ExecuteReader())
                {
                    var requestedUsages = BuildRequestedUsages(usage);
                    // Field names are read once per result set rather than per row; the flags tell
                    // BuildAdObjectInfo whether usageData and modelData can be indexed at all.
                    var dataFields = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    var usageDataField = dataFields.Any(a => a != null &&  StringComparer.OrdinalIgnoreCase.Equals(a, DbUsageData));
                    var modelDataField = dataFields.Any(a => a != null && StringComparer.OrdinalIgnoreCase.Equals(a, DbModelData));
                    foreach (System.Data.Common.DbDataRecord record in reader)
                    {
                        var adObjectInfo = new T();
                        BuildAdObjectInfo(adObjectInfo, record, usageDataField, modelDataField, requestedUsages);
                        result.Add(adObjectInfo);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same as the filtered overload but uses SaSelectAll and needs no catalog map.
        /// </summary>
        private static IEnumerable<T> SaSearchImpl<T>(
            SQLiteConnection connection, 
            UsageType usage)
            where T : SaAdObjectInfo, new()
        {
            var result = new List<T>();
            var queryBuilder = new QueryBuilder();
            using (var command = new SQLiteCommand(connection))
            {
                queryBuilder.SaSelectAll(command, usage != UsageType.None);
                using (var reader = command.ExecuteReader())
                {
                    var requestedUsages = BuildRequestedUsages(usage);
                    var dataFields = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    var usageDataField = dataFields.Any(a => a != null && StringComparer.OrdinalIgnoreCase.Equals(a, DbUsageData));
                    var modelDataField = dataFields.Any(a => a != null && StringComparer.OrdinalIgnoreCase.Equals(a, DbModelData));
                    foreach (System.Data.Common.DbDataRecord record in reader)
                    {
                        var adObjectInfo = new T();
                        BuildAdObjectInfo(adObjectInfo, record, usageDataField, modelDataField, requestedUsages);
                        result.Add(adObjectInfo);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the fixed fields of one object from a result row, then merges usage and model
        /// blobs into obj.Data keyed by their Id. requestedUsage selects the usage entries to keep:
        /// null keeps all, an empty array keeps none, and otherwise only entries whose Id is found
        /// in the sorted array by binary search are kept.
        /// </summary>
        private static void BuildAdObjectInfo(
            SaAdObjectInfo obj,
            System.Data.Common.DbDataRecord record,
            Boolean usageData,
            Boolean modelData,
            String[] requestedUsage)
        {
            // guid, flag and the other fixed columns must be present in every result set; a NULL
            // guid or flag would make these casts throw.
            obj.ObjectGuid = new Guid((byte[])record["guid"]);
            obj.OfficeGuid = record["officeGuid"] == DBNull.Value ? null : (Guid?)new Guid((byte[])record["officeGuid"]);
            obj.Flags = (Int64)record["flag"];
            obj.Tag = record["tag"] == DBNull.Value ? null : (String)record["tag"];
            obj.SetUserInfo(record["userInfoData"] == DBNull.Value ? null : JsonBlobSerializer.Deserialize<JsonBlobStore>((String)record["userInfoData"]));
            // When the usageData column was not selected, the record is never indexed by that
            // name, which avoids the exception a missing column would raise.
            var usage = !usageData || record["usageData"] == DBNull.Value ? null : JsonBlobSerializer.Deserialize<JsonBlobStore[]>((String)record["usageData"]);
            if (usage != null)
            {
                if (requestedUsage == null || requestedUsage.Length > 0)
                {
                    foreach (var u in usage)
                    {
                        if (requestedUsage == null || Array.BinarySearch(requestedUsage, u.Id) >= 0)
                        {
                            obj.Data[u.Id] = u;
                        }
                    }
                }
            }
            // A model blob is stored under its own Id and overwrites any usage entry that shares
            // that key.
            var model = !modelData || record["modelData"] == DBNull.Value ? null : JsonBlobSerializer.Deserialize<JsonBlobStore>((String)record["modelData"]);
            if (model != null)
            {
                obj.Data[model.Id] = model;
            }
        }

        /// <summary>
        /// Example: "abc" gives "model_abc"; a null id gives just "model_".
        /// </summary>
        private static String MakeModelTableName(
            String modelId)
        {
            return ModelTablePrefix + (modelId ?? String.Empty);
        }

        /// <summary>
        /// Example: "model_abc" gives "abc". The prefix check ignores case, and a name without the
        /// prefix, or null, comes back unchanged.
        /// </summary>
        private static String RemoveModelPrefix(
            String table)
        {
            return (table != null && table.StartsWith(ModelTablePrefix, StringComparison.OrdinalIgnoreCase)) ? table.Substring(ModelTablePrefix.Length) : table;
        }

        /// <summary>
        /// Maps UsageType to the array BuildAdObjectInfo filters with: None gives an empty array
        /// (keep nothing), All gives null (keep everything), and otherwise the Service and ProPlus
        /// flags add their IDs. Example: Service plus ProPlus gives ["ProPlus", "SvcUsg"] after
        /// sorting. A value with neither flag also gives an empty array.
        /// </summary>
        private static String[] BuildRequestedUsages(
            UsageType usage)
        {
            if (usage == UsageType.None)
            {
                return new String[0];
            }

            if (usage == UsageType.All)
            {
                return null;
            }

            var result = new List<String>();
            if (usage.HasFlag(UsageType.Service))
            {
                result.Add(DbServiceUsage);
            }
            if (usage.HasFlag(UsageType.ProPlus))
            {
                result.Add(DbProPlusUsage);
            }

            var arr = result.ToArray();
            // The array is sorted because BuildAdObjectInfo looks entries up with
            // Array.BinarySearch, which needs sorted input.
            Array.Sort(arr, StringComparer.OrdinalIgnoreCase);

            return arr;
        }

        /// <summary>
        /// Returns the id of the newest row with this name by collectedAt, or null when none
        /// exists; only the first record is read.
        /// </summary>
        private static Int64? IsCollectionInfoExists(
            SQLiteConnection connection,
            String name)
        {
            using (var command = new SQLiteCommand(connection))
            {
                command.CommandText = SqlGetCollectionInfoId;
                command.Parameters.AddWithValue("@p0", name);
                using (var reader = command.ExecuteReader())
                {
                    foreach (System.Data.Common.DbDataRecord record in reader)
                    {
                        return (Int64)record["id"];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The stored date text is parsed with the current culture, marked as Utc, and then
        /// converted with ToLocalTime.
        /// </summary>
        private static CollectionInfo BuildCollectionInfo(
            System.Data.Common.DbDataRecord record)
        {
            // CollectedAt is parsed without a DBNull check, and a NULL would reach DateTime.Parse
            // as an empty string and throw; both collectionInfo writers always supply it. The
            // dataI columns unbox as Int64 and the dataR columns as Double.
            var result = new CollectionInfo()
            {
                Id = (Int64)record[DbId],
                Name = (String)record[DbName],
                Status = (Int64)record[DbStatus],
                LastError = record[DbLastError] == DBNull.Value ? null : record[DbLastError].ToString(),
                CollectedBy = record[DbCollectedBy] == DBNull.Value ? null : record[DbCollectedBy].ToString(),
                CollectedAt = DateTime.SpecifyKind(DateTime.Parse(record[DbCollectedAt].ToString()), DateTimeKind.Utc).ToLocalTime(),
                SuccessCollectedAt = record[DbSccessCollectedAt] == DBNull.Value ? null : (DateTime?)DateTime.SpecifyKind(DateTime.Parse(record[DbSccessCollectedAt].ToString()), DateTimeKind.Utc).ToLocalTime(),
                DataI1 = record[DbDataI1] == DBNull.Value ? null : (Int64?)record[DbDataI1],
                DataR1 = record[DbDataR1] == DBNull.Value ? null : (Double?)record[DbDataR1],
                DataI2 = record[DbDataI2] == DBNull.Value ? null : (Int64?)record[DbDataI2],
                DataR2 = record[DbDataR2] == DBNull.Value ? null : (Double?)record[DbDataR2],
                DataI3 = record[DbDataI3] == DBNull.Value ? null : (Int64?)record[DbDataI3],
                DataR3 = record[DbDataR3] == DBNull.Value ? null : (Double?)record[DbDataR3],
                DataI4 = record[DbDataI4] == DBNull.Value ? null : (Int64?)record[DbDataI4],
                DataR4 = record[DbDataR4] == DBNull.Value ? null : (Double?)record[DbDataR4],
            };
            return result;
        }

        /// <summary>
        /// Data Source takes the name given to the constructor; datetimeformat=CurrentCulture
        /// selects the current culture's format for DateTime values, and BuildCollectionInfo parses
        /// stored dates with DateTime.Parse, which also uses the current culture.
        /// </summary>
        private const String SQLiteConnectionFormat = "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;";

        /// <summary>
        /// TableModel is only the catalog key for model columns; the actual model tables are named
        /// ModelTablePrefix plus a model id.
        /// </summary>
        private const String TableUserInfo = "userInfo";
        private const String TableOfficeUsage = "officeUsage";
        private const String TableModel = "model";
        private const String tableCollectioInfo = "collectionInfo";
        private const String ModelTablePrefix = "model_";

        /// <summary>
        /// Usage IDs compared with JsonBlobStore.Id values; the default catalog paths for usage
        /// columns also begin with these names.
        /// </summary>
        private const String DbServiceUsage = "SvcUsg";
        private const String DbProPlusUsage = "ProPlus";
        private const String DbUsageData = "usageData";
        private const String DbModelData = "modelData";
        private const String DbAU = "adminUnit";

        /// <summary>
        /// Catalog column names read by LoadSearchColumns; DbId and DbName are also used for
        /// collectionInfo rows, and DbName for sqlite_master results.
        /// </summary>
        private const String DbId = "id";
        private const String DbTable = "table";
        private const String DbName = "name";
        private const String DbMv = "mv";
        private const String DbMvSep = "mvSep";
        private const String DbSyntax = "syntax";
        private const String DbFlags = "flags";
        private const String DbPath = "path";

        /// <summary>
        /// Column names read by BuildCollectionInfo; they must match SqlCreateTableCollectionInfo.
        /// </summary>
        private const String DbStatus = "status";
        private const String DbLastError = "lastError";
        private const String DbCollectedBy = "collectedBy";
        private const String DbCollectedAt = "collectedAt";
        private const String DbSccessCollectedAt = "successCollectedAt";
        private const String DbDataI1 = "dataI1";
        private const String DbDataR1 = "dataR1";
        private const String DbDataI2 = "dataI2";
        private const String DbDataR2 = "dataR2";
        private const String DbDataI3 = "dataI3";
        private const String DbDataR3 = "dataR3";
        private const String DbDataI4 = "dataI4";
        private const String DbDataR4 = "dataR4";

        private const String SqlFormatGetVersion = "SELECT \r\nv.'version'\r\nFROM versionDb v\r\nWHERE v.'id' = 1;";
        private const String SqlGetOfficeUserAdminUnits = "SELECT adminUnit FROM userByAdminUnit WHERE user IN (select guid from userInfo where officeGuid=@p0);";
        private const String SqlUserAdminUnits = "SELECT adminUnit\r\nFROM userByAdminUnit\r\nWHERE user=@p0;\r\n";
        private const String SqlGetLatestCollectionInfos = "SELECT *\r\nFROM collectionInfo\r\nORDER BY collectedAt DESC\r\n";
        private const String SqlGetLatestCollectionInfo = "SELECT *\r\nFROM collectionInfo\r\nWHERE name=@p0\r\nORDER BY collectedAt DESC\r\nLIMIT 1";
        private const String SqlGetCollectionInfoId = "SELECT id FROM collectionInfo\r\nWHERE name = @p0\r\nORDER BY collectedAt DESC\r\nLIMIT 1";
        /// <summary>
        /// {0} receives the LIKE pattern through string.Format, not through a parameter.
        /// </summary>
        private const String SqlGetTables = "SELECT name\r\nFROM sqlite_master\r\nWHERE type='table' AND name LIKE '{0}';\r\n";
        private const String SqlTableExists = "SELECT CASE WHEN EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name=@p0) THEN 1 ELSE 0 END AS 'EXISTS'";

        private const String SqlDropTableVersionDb = "DROP TABLE IF EXISTS versionDb;";
        private const String SqlCreateTableVersionDb = "\r\nCREATE TABLE versionDb (\r\nid INTEGER PRIMARY KEY,\r\nversion INTEGER\r\n)";
        /// <summary>
        /// Used by SetVersion to choose between the insert template and the update template.
        /// </summary>
        private const String SqlVersionDbExists = "SELECT COUNT(*) FROM versionDb WHERE 'id' = 1;";
        private const String SqlFormatInsertIntoVersionDb = "\r\nINSERT INTO versionDb (\r\n    'id',\r\n    'version'\r\n)\r\nVALUES (\r\n    @p0,\r\n    @p1\r\n);";
        private const String SqlFormatUpdateVersionDb = "UPDATE versionDb SET\r\n    'version' = @p1\r\nWHERE 'id' = @p0;";

        private const String SqlDropTableSearchColumns = "DROP TABLE IF EXISTS searchColumns;";
        /// <summary>
        /// NOT NULL on every column except mvSep is what lets LoadSearchColumns cast those values
        /// without DBNull checks.
        /// </summary>
        private const String SqlCreateTableSearchColumns = "\r\nCREATE TABLE IF NOT EXISTS searchColumns (\r\nid          INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\r\n'table'     TEXT NOT NULL,\r\nname        TEXT NOT NULL,\r\nmv          INTEGER NOT NULL,\r\nmvSep       TEXT NULL,\r\nsyntax      TEXT NOT NULL,\r\nflags       INTEGER NOT NULL,\r\npath        TEXT NOT NULL\r\n)";
        private const String _SqlFormatInsertIntoSearchColumns = "\r\nINSERT INTO searchColumns (\r\n'table',\r\n'name',\r\n'mv',\r\n'mvSep',\r\n'syntax',\r\n'flags',\r\n'path'\r\n)\r\nVALUES (\r\n@p0,\r\n@p1,\r\n@p2,\r\n@p3,\r\n@p4,\r\n@p5,\r\n@p6\r\n)";
        private const String SqlGetSearchColumns = "SELECT \r\nsc.'id',\r\nsc.'table',\r\nsc.'name',\r\nsc.'mv',\r\nsc.'mvSep',\r\nsc.'syntax',\r\nsc.'flags',\r\nsc.'path'\r\nFROM searchColumns sc;";

        private const String SqlDropTableCollectionInfo = "DROP TABLE IF EXISTS collectionInfo;";
        private const String SqlCreateTableCollectionInfo = "\r\nCREATE TABLE IF NOT EXISTS collectionInfo (\r\nid                  INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\r\n'name'              TEXT NOT NULL,\r\nstatus              INTEGER NOT NULL,\r\nlastError           TEXT,\r\ncollectedBy         TEXT,\r\ncollectedAt         datetime,\r\nsuccessCollectedAt  datetime,\r\ndataI1              INTEGER,\r\ndataR1              REAL,\r\ndataI2              INTEGER,\r\ndataR2              REAL,\r\ndataI3              INTEGER,\r\ndataR3              REAL,\r\ndataI4              INTEGER,\r\ndataR4              REAL\r\n)";

        private const String SqlDropTableUserAdminUnit = "DROP TABLE IF EXISTS userByAdminUnit;";
        /// <summary>
        /// The composite primary key rejects a repeated (user, adminUnit) pair.
        /// </summary>
        private const String SqlCreateTableUserAdminUnit = "\r\nCREATE TABLE IF NOT EXISTS userByAdminUnit (\r\n'user'      BLOB NOT NULL,\r\n'adminUnit' BLOB NOT NULL,\r\nPRIMARY KEY ('user', 'adminUnit')\r\n)";
        private const String SqlInsertIntoUserAdminUnit = "\r\nINSERT INTO userByAdminUnit (\r\n'user',\r\n'adminUnit'\r\n)\r\nVALUES (\r\n@p0,\r\n@p1\r\n)";

        private const String SqlDropTableUserInfo = "DROP TABLE IF EXISTS userInfo;";
        /// <summary>
        /// {0} receives the generated catalog columns, which must end in a comma when present so
        /// that data follows as a separate column.
        /// </summary>
        private const String SqlFormatCreateTableUserInfo = "\r\nCREATE TABLE IF NOT EXISTS userInfo (\r\nguid        BLOB PRIMARY KEY NOT NULL,\r\nofficeGuid  BLOB,\r\ntag         TEXT,\r\nflag        INTEGER,\r\n{0}\r\ndata        TEXT\r\n)";
        private const String SqlFormatInsertIntoUserInfoBeforeUserInfoData = "\r\nINSERT INTO {0} (\r\n'guid',\r\n'officeGuid',\r\n'tag',\r\n'flag',\r\n{1}\r\n'data'\r\n)\r\nVALUES (\r\n@p0,\r\n@p1,\r\n@p2,\r\n@p3,\r\n{2}\r\n@p{3}\r\n)";
        /// <summary>
        /// guid is only used in the WHERE clause; {1} is the generated SET list, each pair ending
        /// in a comma, and {2} is the number of the data parameter.
        /// </summary>
        private const String SqlFormatUpdateUserInfo = "\r\nUPDATE {0} SET\r\n'officeGuid' = @p1,\r\n'tag' = @p2,\r\n'flag' = @p3,\r\n{1}\r\n'data' = @p{2}\r\nWHERE guid = @p0\r\n";

        private const String SqlDropTableOfficeUsage = "DROP TABLE IF EXISTS officeUsage;";
        /// <summary>
        /// guid is the office GUID, not a user GUID; one row per office.
        /// </summary>
        private const String SqlFormatCreateTableOfficeUsage = "\r\nCREATE TABLE IF NOT EXISTS officeUsage (\r\nguid        BLOB PRIMARY KEY,\r\n{0}\r\ndata        TEXT\r\n)";
        private const String SqlFormatInsertIntoOfficeUsageBeforeUsageData = "\r\nINSERT INTO {0} (\r\n'guid',\r\n{1}\r\n'data'\r\n)\r\nVALUES (\r\n@p0,\r\n{2}\r\n@p{3}\r\n)";

        private const String SqlFormatDropModelTable = "DROP TABLE IF EXISTS {0};";
        /// <summary>
        /// {0} is the full model table name and {1} the model catalog columns with a trailing
        /// comma.
        /// </summary>
        private const String SqlFormatCreateModelTable = "\r\nCREATE TABLE IF NOT EXISTS {0} (\r\nguid        BLOB PRIMARY KEY,\r\n{1}\r\ndata        TEXT\r\n)";
        private const String SqlFormatInsertIntoModelBeforeModelData = "\r\nINSERT INTO {0} (\r\n'guid',\r\n{1}\r\n'data'\r\n)\r\nVALUES (\r\n@p0,\r\n{2}\r\n@p{3}\r\n)";
        /// <summary>
        /// Same shape as the userInfo update, without officeGuid, tag or flag.
        /// </summary>
        private const String SqlFormatUpdateModel = "\r\nUPDATE {0} SET\r\n{1}\r\n'data' = @p{2}\r\nWHERE guid = @p0\r\n";

        /// <summary>
        /// Default catalog written by Create. Table selects which table gets the column, Name is
        /// the column name, Syntax becomes its SQL type, and Path is stored with the entry for
        /// SearchColumnBuilder to use. licenses is marked multi-valued with a space as separator.
        /// </summary>
        private static readonly List<SearchColumn> DefaultSearchColumns = new List<SearchColumn>()
        {
            new SearchColumn() { Table = TableUserInfo, Name = "parentCanonicalName", Path = "UserInfo/34", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "upn", Path = "UserInfo/36", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "managerGuid", Path = "UserInfo/31", Syntax = "BLOB" },
            new SearchColumn() { Table = TableUserInfo, Name = "cn", Path = "UserInfo/4", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "displayName", Path = "UserInfo/9", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "licenses", Path = "UserInfo/27", Syntax = "TEXT", IsMultiValued = true, MvSeparator = " " },
            new SearchColumn() { Table = TableUserInfo, Name = "department", Path = "UserInfo/8", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "office", Path = "UserInfo/33", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "country", Path = "UserInfo/7", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "company", Path = "UserInfo/5", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "city", Path = "UserInfo/3", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "createdAt", Path = "UserInfo/37", Syntax = "datetime" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute1", Path = "UserInfo/11", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute2", Path = "UserInfo/18", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute3", Path = "UserInfo/19", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute4", Path = "UserInfo/20", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute5", Path = "UserInfo/21", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute6", Path = "UserInfo/22", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute7", Path = "UserInfo/23", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute8", Path = "UserInfo/24", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute9", Path = "UserInfo/25", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute10", Path = "UserInfo/12", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute11", Path = "UserInfo/13", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute12", Path = "UserInfo/14", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute13", Path = "UserInfo/15", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute14", Path = "UserInfo/16", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "extensionAttribute15", Path = "UserInfo/17", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "useraccountcontrol", Path = "UserInfo/35", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableUserInfo, Name = "managerUpn", Path = "UserInfo/32", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "managerCn", Path = "UserInfo/29", Syntax = "TEXT" },
            new SearchColumn() { Table = TableUserInfo, Name = "managerDisplayName", Path = "UserInfo/30", Syntax = "TEXT" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "lastActivated", Path = "ProPlus/lastAct", Syntax = "datetime" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "windowsAct", Path = "ProPlus/win", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "macAct", Path = "ProPlus/mac", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "windows10Mob", Path = "ProPlus/win10Mob", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "ios", Path = "ProPlus/ios", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "Android", Path = "ProPlus/andrd", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "EOLL", Path = "SvcUsg/exchLL", Syntax = "datetime" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "SkypeLL", Path = "SvcUsg/skpLL", Syntax = "datetime" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "ShareLL", Path = "SvcUsg/spLL", Syntax = "datetime" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "OneLL", Path = "SvcUsg/odLL", Syntax = "datetime" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "YammerLL", Path = "SvcUsg/ymLL", Syntax = "datetime" },
            new SearchColumn() { Table = TableOfficeUsage, Name = "TeamsLL", Path = "SvcUsg/tmLL", Syntax = "datetime" },
            new SearchColumn() { Table = TableModel, Name = "inactive", Path = "Model/inactve", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableModel, Name = "state", Path = "Model/state", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableModel, Name = "excluded", Path = "Model/excl", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableModel, Name = "score", Path = "Model/recScr", Syntax = "INTEGER" },
            new SearchColumn() { Table = TableModel, Name = "trial", Path = "Model/trial", Syntax = "INTEGER" },
        };

        /// <summary>
        /// Database name substituted into SQLiteConnectionFormat each time GetConnecttion runs.
        /// </summary>
        private readonly String name;
        /// <summary>
        /// Row limit per transaction in the bulk inserts; the constructor makes sure it is
        /// positive.
        /// </summary>
        private readonly Int32 batchSize;
    }
}
