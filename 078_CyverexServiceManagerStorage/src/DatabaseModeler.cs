/*
 * Builds and applies a database model for one module by collecting modeler elements (tables,
 * indexes, triggers, procedures, raw commands) and then executing their SQL commands inside one
 * transaction scope. Public Add methods create modelers that receive this instance; only
 * AddElement puts them in the element list that SaveAsync runs. Version-gated methods compare the
 * target version with the module's current database version and skip work already applied.
 * SaveAsync orders the elements, executes every command they produce, and returns all commands
 * with their execution results attached, so callers check failures themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;

namespace Cyverex.ServiceManager.Storage
{
    /***************************************************************************/

    public class DatabaseModeler : IDatabaseModeler
    {
        private readonly ILog logger;
        /// <summary>
        /// Registration order matters: SaveAsync uses each element's index here as the last
        /// tie-breaker.
        /// </summary>
        private readonly List<BaseModeler> elements = new List<BaseModeler>();
        private readonly IDatabaseCommands databaseCommands;

        /***************************************************************************/
       
        public DatabaseModeler(
            string moduleName,
            ITransactionScope scope,
            IDatabaseSchema schema,
            IModelerConditions modelerConditions,
            IDatabaseCommands databaseCommands,
            int currentDbVersion,
            int targetDbVersion,
            ILog logger)
        {
            this.logger = logger;
            this.databaseCommands = databaseCommands;
            this.Conditions = modelerConditions;
            this.Schema = schema;
            ModuleName = moduleName;
            CurrentVersion = currentDbVersion;
            NewVersion = targetDbVersion;
            Scope = scope;
        }

        /***************************************************************************/

        public string ModuleName { get; }
        /// <summary>
        /// CurrentVersion is the version already in the database and NewVersion the version being
        /// moved to; both are fixed for this instance's lifetime.
        /// </summary>
        public int CurrentVersion { get; }
        public int NewVersion { get; }
        public ITransactionScope Scope { get; }
        public IDatabaseSchema Schema { get; }
        public IModelerConditions Conditions { get; }

        /***************************************************************************/

        public IDatabaseUpgrade GetUpgrade(int targetVersion)
        {
            return new DatabaseUpgrade(this, logger, targetVersion);
        }

        /***************************************************************************/

        public bool IsUpgradeInProgress => NewVersion > CurrentVersion;

        /***************************************************************************/

        public ITableModeler AddTable(string name, TableTemplate template = TableTemplate.DirectoryObject, bool addIdIndex = true)
        {
            // The unique "id" index is added as a separate index modeler after the table modeler
            // is created.
            var modeler = new TableModeler(this, true, false, name, template, logger, 0, null);
            if (addIdIndex) { AddIndex(name, true, "id"); }
            return modeler;
        }

        /***************************************************************************/

        public void AddUpgrade(int targetVersion, Action<IDatabaseUpgrade> commandsFunc)
        {
            // Upgrades at or below the current version are skipped, so with current version 3 an
            // upgrade for 3 is ignored and one for 4 runs.
            if (CurrentVersion >= targetVersion) { return; }

            // Exceptions from building the upgrade are logged and swallowed, so later upgrades are
            // still registered and no error reaches the caller.
            try
            {
                var upgrade = GetUpgrade(targetVersion);
                commandsFunc(upgrade);
            }
            catch (Exception e) { logger.Error("DB upgrade failed", e); }
        }

        /***************************************************************************/

        public async Task AddUpgradeAsync(int targetVersion, Func<IDatabaseUpgrade, Task> commandsFunc)
        {
            // Same version gate and error swallowing as AddUpgrade, but the callback is awaited so
            // asynchronous failures are also caught.
            if (CurrentVersion >= targetVersion) { return; }

            try
            {
                var upgrade = GetUpgrade(targetVersion);
                await commandsFunc(upgrade);
            }
            catch (Exception e) { logger.Error("DB upgrade failed", e); }
        }

        /***************************************************************************/

        public IIndexModeler AddIndex(string table, string name, bool unique, params string[] columns)
        {
            return new IndexModeler(logger, this, true, false, table, name, unique, 0, null, columns);
        }

        /***************************************************************************/

        public IIndexModeler AddIndex(string table, bool unique, params string[] columns)
        {
            return new IndexModeler(logger, this, true, false, table, unique, 0, null, columns);
        }

        /***************************************************************************/

        public ITriggerModeler AddTrigger(string table, string name, TriggerOperation ops, string body)
        {
            return new TriggerModeler(logger, this, true, false, table, name, ops, body, 0, null);
        }

        /***************************************************************************/

        public IProcedureModeler AddProcedure(string name, string body)
        {
            return new ProcedureModeler(logger, this, true, false, name, body, 0, null);
        }

        /***************************************************************************/

        public async Task<IEnumerable<ModelingResult>> SaveAsync()
        {
            // Upgrade elements come first, then by target version, then by registration order. For
            // example, a table at version 0, an upgrade at 3 and an upgrade at 2 run as upgrade 2,
            // upgrade 3, table.
            var sorted = elements
                            .OrderBy(modeler => UpgradeRank(modeler))
                            .ThenBy(modeler => TargetVersionOf(modeler))
                            .ThenBy(modeler => elements.IndexOf(modeler))
                            .ToArray();

            var dupCheck = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<ModelingResult>();
            foreach (var item in sorted)
            {
                // Commands execute one at a time in this order; each awaited call finishes before
                // the next starts.
                var commands = await item.GetCommandsAsync();
                foreach (var command in commands)
                {
                    // A failed command does not stop the loop; its failure is only recorded and
                    // logged.
                    var execResult = await databaseCommands.TryExecuteAsync(command.Command, Scope, 0);
                    command.ExecutionResult = execResult;
                    if (execResult.Failed) { logger.Warn($"DB model: failed cmd {command.Version} : {command.Command}"); }
                    else if (logger.IsDebugEnabled) { logger.Debug($"DB model: succeeded cmd {command.Version} : {command.Command}"); }

                    // Every command is added to the result, failed or not, so the caller sees the
                    // full outcome.
                    result.Add(command);

                    // The key joins command text and version and ignores case, so "CREATE X" and
                    // "create x" at the same version count as duplicates. A duplicate has already
                    // executed by this point and is only reported.
                    if (!dupCheck.Add(command.Command + command.Version)) { logger.Warn($"DB model: duplicate cmd {command.Version} : {command.Command}"); }
                }
            }

            return result;

            /******************/

            static int UpgradeRank(BaseModeler modeler) => modeler.IsUpgrade ? 0 : 1;
            static int TargetVersionOf(BaseModeler modeler) => modeler.TargetVersion;
        }

        /***************************************************************************/

        internal void UpgradeTable(int targetVersion, string name, string command, Func<bool> execCondition)
        {
            // Table upgrades already covered by the current version are skipped without creating a
            // modeler.
            if (CurrentVersion >= targetVersion) { return; }

            var _ = new RawCommandModeler(logger, this, name, command, true, targetVersion, execCondition);
        }

        /***************************************************************************/

        internal BaseModeler AddElement(BaseModeler element)
        {
            // The Contains check stops the same element from being registered and executed twice.
            if (!elements.Contains(element)) { elements.Add(element); }

            return element;
        }
        /***************************************************************************/

        public void AddRawCommand(string command, string table, bool upgrade, int? version, Func<bool> execCondition)
        {
            // A null version becomes 0, which places the command ahead of versioned elements of
            // the same kind in SaveAsync's ordering.
            var _ = new RawCommandModeler(logger, this, table, command, upgrade, version ?? 0, execCondition);
        }
    }

    /***************************************************************************/
}
