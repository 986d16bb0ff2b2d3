/*
 * Builds a DatabaseModeler for a named module, sharing one set of conditions, commands, schema and
 * logger across all of them. Each Create reads the stored database version and the expected schema
 * version from IDatabaseMetadata. Every modeler therefore holds a snapshot of both numbers taken
 * at creation, and its upgrade gating follows that snapshot.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;

namespace Cyverex.ServiceManager.Storage
{
    /***************************************************************************/

    public class DatabaseModelerFactory : IDatabaseModelerFactory
    {
        private readonly ILog logger;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly IDatabaseCommands databaseCommands;
        private readonly IDatabaseSchema schema;
        private readonly IModelerConditions modelerConditions;

        /***************************************************************************/

        public DatabaseModelerFactory(
            IModelerConditions modelerConditions,
            IDatabaseMetadata databaseMetadata,
            IDatabaseCommands databaseCommands, 
            IDatabaseSchema schema, ILog logger)
        {
            this.logger = logger;
            this.databaseMetadata = databaseMetadata;
            this.databaseCommands = databaseCommands;
            this.modelerConditions = modelerConditions;
            this.schema = schema;
        }

        /***************************************************************************/

        public IDatabaseModeler Create(string moduleName, ITransactionScope scope = null)
        {
            // Read again on every call rather than cached in the factory.
            var currentVersion = databaseMetadata.GetDatabaseVersion();
            var newVersion = databaseMetadata.SchemaVersion;
            // scope may be null. It is passed unchanged to every command that SaveAsync executes
            // for this modeler.
            return new DatabaseModeler(moduleName, scope, schema, modelerConditions, databaseCommands,
                                                currentVersion, newVersion, logger);
        }
    }

    /***************************************************************************/
}
