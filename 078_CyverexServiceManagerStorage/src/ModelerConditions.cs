/*
 * Decides whether a schema change still applies by asking IDatabaseSchema what exists right now.
 * Creation checks require the object to be absent; update, query and delete checks require it to
 * be present. Creating a column or an index also requires the table to exist. Modelers call these
 * checks when SaveAsync collects their commands, so a statement whose target is already in the
 * wanted state is not emitted.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage
{
    /***************************************************************************/

    public class ModelerConditions : IModelerConditions
    {
        private readonly ILog logger;
        private readonly IDatabaseSchema schema;

        /***************************************************************************/

        public ModelerConditions(IDatabaseSchema schema, ILog logger)
        {
            this.logger = logger;
            this.schema = schema;
        }

        /***************************************************************************/

        public bool CanCreateTable(string table)
        {
            return !schema.IsTablePresent(table);
        }

        /***************************************************************************/

        public bool CanDeleteTable(string table)
        {
            return schema.IsTablePresent(table);
        }

        /***************************************************************************/

        public bool CanUpdateTable(string table)
        {
            return schema.IsTablePresent(table);
        }

        /***************************************************************************/

        public bool CanCreateColumn(string table, string name)
        {
            // Example: table present and column missing gives true. A missing table gives false
            // whatever the column.
            return schema.IsTablePresent(table) && !schema.IsColumnPresent(table, name);
        }

        /***************************************************************************/

        public bool CanUpdateColumn(string table, string name)
        {
            return schema.IsTablePresent(table) && schema.IsColumnPresent(table, name);
        }

        /***************************************************************************/

        public bool CanQueryColumn(string table, string name)
        {
            return schema.IsTablePresent(table) && schema.IsColumnPresent(table, name);
        }

        /***************************************************************************/

        public bool CanDeleteColumn(string table, string name)
        {
            return schema.IsTablePresent(table) && schema.IsColumnPresent(table, name);
        }

        /***************************************************************************/

        public bool CanCreateIndex(string name, string table)
        {
            // Index methods take the index name first and the table second, the reverse of the
            // column methods.
            return schema.IsTablePresent(table) && !schema.IsIndexPresent(name, table);
        }

        /***************************************************************************/

        public bool CanDeleteIndex(string name, string table)
        {
            // Only the index lookup is consulted; the table is not checked on its own.
            return schema.IsIndexPresent(name, table);
        }

        /***************************************************************************/

        public bool CanUpdateIndex(string name, string table)
        {
            return schema.IsIndexPresent(name, table);
        }

        /***************************************************************************/

        public bool CanCreateTrigger(string name, string table)
        {
            // Unlike index creation, this check does not look at whether the table is present.
            return !schema.IsTriggerPresent(name, table);
        }

        /***************************************************************************/

        public bool CanCreateProcedure(string name)
        {
            // An existing procedure makes this false, so ProcedureModeler does not apply a changed
            // body.
            return !schema.IsProcedurePresent(name);
        }

        /***************************************************************************/

        public bool CanDeleteConstraint(string name, string table)
        {
            // Constraints are looked up through the same index check that CanDeleteIndex uses.
            return schema.IsIndexPresent(name, table);
        }
    }

    /***************************************************************************/
}
