/*
 * Models one index on one table. It either produces a CREATE INDEX statement or queues ALTER and
 * DROP statements for an index that already exists. The creation flag picks the mode. A creating
 * modeler collects columns, included columns, a filter and the duplicate-key option, then builds
 * the SQL in GetCommandsAsync once the schema shows the table present and the index absent. A
 * non-creating modeler emits nothing itself; it adds raw commands through
 * DatabaseModeler.UpgradeTable, each one gated on the index being present when it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage
{
    /***************************************************************************/

    public class IndexModeler : BaseModeler, IIndexModeler, IIndexUpgrade
    {
        private string condition;
        private readonly bool creation = true;
        /// <summary>
        /// Key columns and included columns are sets, so a column named twice appears only once in
        /// the statement.
        /// </summary>
        private readonly HashSet<string> columns = new HashSet<string>();
        private readonly HashSet<string> included = new HashSet<string>();

        /***************************************************************************/

        public IndexModeler(
            ILog logger,
            DatabaseModeler databaseModeler,
            bool creation,
            bool upgrade,
            string tableName,
            string name,
            bool unique,
            int targetVersion,
            Func<bool> execCondition,
            params string[] columns)
            : base(databaseModeler, upgrade, logger, targetVersion, execCondition)
        {
            TableName = tableName;
            IndexName = name;
            Unique = unique;
            // The name was already built from the raw array. So columns ("a", "a") on table T give
            // the name IX_T_a_a but only a single [a] key column.
            this.columns.UnionWith(columns);
            this.creation = creation;
        }

        /***************************************************************************/

        public IndexModeler(
            ILog logger,
            DatabaseModeler databaseModeler,
            bool creation,
            bool upgrade,
            string tableName,
            bool unique,
            int targetVersion,
            Func<bool> execCondition,
            params string[] columns)
            : this(logger, databaseModeler, creation, upgrade, tableName, GetDefaulName(tableName, columns), unique, 
                     targetVersion, execCondition, columns)
        {
        }

        /***************************************************************************/

        public string TableName { get; }
        public string IndexName { get; }
        public bool Unique { get; }
        public bool IgnoreDupKeys { get; set; }

        /***************************************************************************/

        public IIndexModeler Include(params string[] columns)
        {
            included.UnionWith(columns);
            return this;
        }

        /***************************************************************************/

        public IIndexModeler IgnoreDuplicates()
        {
            // A new index gets the option inside its CREATE statement. An existing index gets a
            // separate ALTER INDEX, which runs only if the index is present at that time.
            if (creation) { IgnoreDupKeys = true; }
            else {
                string command = $"ALTER INDEX [{IndexName}] ON [{TableName}] SET (IGNORE_DUP_KEY = ON)";
                databaseModeler.UpgradeTable(TargetVersion, TableName, command, () => Database.Conditions.CanUpdateIndex(IndexName, TableName));
            }

            return this;
        }

        /***************************************************************************/

        public IIndexModeler Condition(string expression)
        {
            // A filter can only be part of CREATE INDEX, so a modeler for an existing index
            // rejects it.
            if (!creation) { throw new NotSupportedException(); }
            condition = expression;
            return this;
        }

        /***************************************************************************/

        public void Drop()
        {
            // Works in either mode and goes through UpgradeTable, so it is skipped once
            // CurrentVersion already reaches TargetVersion.
            Func<bool> conditionFunc = () => Database.Conditions.CanDeleteIndex(IndexName, TableName);
            string dropSql = $"DROP INDEX IF EXISTS [{IndexName}] ON [{TableName}]";
            databaseModeler.UpgradeTable(TargetVersion, TableName, dropSql, conditionFunc);
        }

        /***************************************************************************/

        public static string GetDefaulName(string table, params string[] columns)
        {
            // Example: table "Users" with columns "Email" and "Tenant" gives
            // "IX_Users_Email_Tenant"; with no columns the result is "IX_Users_".
            return "IX_" + table + "_" + string.Join("_", columns);
        }

        /***************************************************************************/

        public override System.Threading.Tasks.Task<IEnumerable<ModelingResult>> GetCommandsAsync()
        {
            IEnumerable<ModelingResult> result = Enumerable.Empty<ModelingResult>();

            // These conditions are evaluated here, while SaveAsync collects commands, not when the
            // modeler is built.
            if (creation && Database.Conditions.CanCreateIndex(IndexName, TableName) && ExecCondition.Invoke())
            {
                string indexedCols = string.Join(",", columns.Select(column => $"[{column}]"));
                string uq = Unique ? "UNIQUE " : string.Empty;
                // Example: a unique index IX_Users_Email on Users over Email, including Name,
                // filtered by "Email IS NOT NULL" and ignoring duplicates, gives CREATE UNIQUE
                // INDEX [IX_Users_Email] ON [Users] ([Email]) INCLUDE([Name]) WHERE Email IS NOT
                // NULL WITH(IGNORE_DUP_KEY = ON).
                string command = $"CREATE {uq}INDEX [{IndexName}] ON [{TableName}] ({indexedCols})";
                if (included.Any())
                {
                    indexedCols = string.Join(",", included.Select(column => $"[{column}]"));
                    command += " INCLUDE(" + indexedCols + ")";
                }
                // The filter text is appended as given, with no brackets or quoting.
                if (condition != null) { command += " WHERE " + condition; }
                if (IgnoreDupKeys) { command += " WITH(IGNORE_DUP_KEY = ON)"; }

                result = CreateModels(command, TableName);
            }

            return System.Threading.Tasks.Task.FromResult(result);
        }

        /***************************************************************************/
    }

    /***************************************************************************/
}
