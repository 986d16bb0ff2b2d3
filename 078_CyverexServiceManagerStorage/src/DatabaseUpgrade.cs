/*
 * Builds modelers for one upgrade step, stamps each with this step's TargetVersion and ties it to
 * the same DatabaseModeler. It does no version check itself; DatabaseModeler.AddUpgrade decides
 * whether a step is handed out at all. The Get methods describe existing objects with creation
 * off, so their GetCommandsAsync emits nothing and they only queue changes such as Drop or
 * IgnoreDuplicates. The Add methods describe new objects.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage
{
    /***************************************************************************/

    public class DatabaseUpgrade : IDatabaseUpgrade
    {
        private readonly ILog logger;
        private readonly DatabaseModeler databaseModeler;

        /***************************************************************************/

        public DatabaseUpgrade(DatabaseModeler databaseModeler, ILog logger, int targetVersion)
        {
            this.logger = logger;
            this.databaseModeler = databaseModeler;
            TargetVersion = targetVersion;
        }

        /***************************************************************************/

        public int TargetVersion { get; }

        /***************************************************************************/

        public IDatabaseModeler Database => databaseModeler;

        /***************************************************************************/

        public IModelerConditions Conditions => databaseModeler.Conditions;

        /***************************************************************************/

        public IIndexModeler GetIndex(string table, string name)
        {
            // Describes an existing index: it is not a creation, it is flagged as an upgrade, and
            // unique is false because only creation reads it.
            return new IndexModeler(logger, databaseModeler, false, true, table, name, false, TargetVersion, null); 
        }

        /***************************************************************************/

        public IIndexModeler AddIndex(string table, bool unique, params string[] columns)
        {
            // Unlike the named overload, this index is not flagged as an upgrade, so SaveAsync
            // runs it among the plain elements, after every upgrade modeler.
            return new IndexModeler(logger, databaseModeler, true, false, table, unique, TargetVersion, null, columns);
        }

        /***************************************************************************/

        public IIndexModeler AddIndex(string table, string name, bool unique, params string[] columns)
        {
            return new IndexModeler(logger, databaseModeler, true, true, table, name, unique, TargetVersion, null, columns);
        }

        /***************************************************************************/

        public IIndexModeler GetIndexByColumns(string table, string[] columns)
        {
            // Finds the index by its default name, built from the table and the columns in the
            // order given. A different column order gives a different name.
            return new IndexModeler(logger, databaseModeler, false, true, table, false, TargetVersion, null, columns);
        }

        /***************************************************************************/

        public ITableModeler GetTable(string tableName)
        {
            // Uses the raw template with creation off, so the returned modeler stands for an
            // existing table to be changed rather than created.
            return new TableModeler(databaseModeler, false, true, tableName, TableTemplate.Raw, logger, TargetVersion, null);
        }

        /***************************************************************************/

        public ITriggerModeler AddTrigger(string table, string name, TriggerOperation ops, string body)
        {
            // Not flagged as an upgrade, like the unnamed AddIndex.
            return new TriggerModeler(logger, databaseModeler, true, false, table, name, ops, body, TargetVersion, null);
        }

        /***************************************************************************/

        public IProcedureModeler AddProcedure(string name, string body)
        {
            // Flagged as an upgrade, so it runs in the upgrade group, ordered by TargetVersion.
            return new ProcedureModeler(logger, databaseModeler, true, true, name, body, TargetVersion, null);
        }

        /***************************************************************************/
    }

    /***************************************************************************/
}
