/*
 * Collects column values row by row and then writes each row as its own INSERT, returning the
 * generated id of every inserted row. The two AddParameter overloads fill shared state: a column
 * map from the SQL column text to the key of the value, and a map from row index to that row's
 * values. ExecuteAsync reads both maps after all values are added, on either a fresh connection or
 * a caller's transaction, and turns any failure into the translator's exception.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.SQL {
    public class BulkInsertRequest : IBulkInsertRequest {

        const int MaxValuesPerRequest = 500;
        private readonly IConnectionService connectionFactory;
        private readonly IStorageErrorTranslator errorTranslator;
        /// <summary>
        /// Key is the column text placed in the INSERT column list, value is the name used to look
        /// up each row's value; keys ignore case, so repeated adds of one column keep a single
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> columns = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Row index to that row's values, with case-insensitive names; rows need not share the
        /// same set of values.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, object>> rows = new Dictionary<int, Dictionary<string, object>>();

        /// <summary>
        /// Constructor
        /// </summary>
        public BulkInsertRequest(
                IConnectionService connectionFactory,
                IStorageErrorTranslator errorTranslator
            ) {
            this.connectionFactory = connectionFactory;
            this.errorTranslator = errorTranslator;
        }

        /// <summary>
        /// Add a column as per its propery definition
        /// </summary>
        public void AddParameter(int rowIdex, PropDefinition propDef, object value) {
            // Registers the column globally, so every row gets this column in its INSERT even when
            // only one row set it.
            this.columns[propDef.ShortColumn ?? ""] = propDef.Name;
            Dictionary<string, object> rowValues;
            if (!this.rows.TryGetValue(rowIdex, out rowValues)) {
                rowValues = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                this.rows[rowIdex] = rowValues;
            }
            rowValues[propDef.Name] = value;
        }

        /// <summary>
        /// Add a parameter
        /// </summary>
        public void AddParameter(int rowIdex, string name, object value) {
            // Plain names are bracket-quoted for the column list, so name "a" becomes column "[a]"
            // read from key "a".
            this.columns["[" + name + "]"] = name;
            Dictionary<string, object> rowValues;
            if (!this.rows.TryGetValue(rowIdex, out rowValues)) {
                rowValues = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                this.rows[rowIdex] = rowValues;
            }
            rowValues[name] = value;
        }

        /// <summary>
        /// Execute and retrieve a list of IDs from inserted records
        /// </summary>
        public async Task<IEnumerable<long>> ExecuteAsync(string tableName, string idColumn) {
            // Without a scope the request opens its own connection and disposes it afterwards, so
            // each row insert commits on its own.
            using(SqlConnection connection = await this.connectionFactory.OpenAsync()) {
                return await ExecuteAsync(tableName, idColumn, connection, null);
            }
        }

        /// <summary>
        /// Execute and retrieve a list of IDs from inserted records
        /// </summary>
        public Task<IEnumerable<long>> ExecuteAsync(
                string tableName,
                string idColumn,
                ITransactionScope scope
            ) {
            // A scope routes the inserts through its connection and transaction, so rolling it
            // back also undoes rows inserted before a failure.
            if (scope != null)
                return ExecuteAsync(tableName, idColumn, scope.Connection, scope.Transaction);
            return ExecuteAsync(tableName, idColumn);
        }

        private async Task<IEnumerable<long>> ExecuteAsync(
                string tableName,
                string idColumn,
                IDbConnection connection,
                IDbTransaction transaction
            ) {
            try {
                List<long> ids = new List<long>();
                // The column list is built once; the inner loop walks the same unchanged
                // dictionary, so its parameters line up with these names in the same order.
                string columnNames = string.Join(",", columns.Keys);
                foreach (KeyValuePair<int, Dictionary<string, object>> row in rows) {
                    Dictionary<string, object> rowParameters = new Dictionary<string, object>();
                    List<string> columnValues = new List<string>();
                    foreach (KeyValuePair<string, string> column in columns) {
                        // A row lacking a value for a column sends null for it. Example: columns
                        // [a],[b] and a row with only a=1 give VALUES (@p0,@p1) with p0=1,
                        // p1=null.
                        row.Value.TryGetValue(column.Value, out object value);
                        // Parameter names restart at p0 for every row, since each row is a
                        // separate query.
                        string argName = string.Format("p{0}", rowParameters.Count);
                        columnValues.Add("@" + argName);
                        rowParameters.Add(argName, value);
                    }
                    string q = $"INSERT INTO {tableName} ({columnNames}) OUTPUT INSERTED.{idColumn} VALUES ({string.Join(",", columnValues)})";
                    // QueryFirstAsync reads the single OUTPUT value; if no row comes back it
                    // throws, which reaches the catch below.
                    ids.Add(await connection.QueryFirstAsync<long>(q, rowParameters, transaction));
                }
                return ids;
            } catch(Exception ex) {
                // Rows already inserted before the failure stay in place unless the caller's
                // transaction is rolled back.
                throw this.errorTranslator.Translate(ex);
            }
        }

    }

}
