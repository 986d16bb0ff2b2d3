/*
 * Models a stored procedure as a name, a body and parameters collected through the inherited
 * column collection. GetCommandsAsync emits one CREATE PROCEDURE statement, and only when the
 * modeler is in creation mode and no procedure of that name exists yet. An existing procedure is
 * left as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage
{
    /***************************************************************************/

    public class ProcedureModeler : ColumnCollection<IProcedureModeler>, IProcedureModeler
    {
        private readonly bool creation = true;

        /***************************************************************************/

        public ProcedureModeler(
            ILog logger,
            DatabaseModeler databaseModeler, 
            bool creation,
            bool upgrade,
            string name,
            string body,
            int targetVersion,
            Func<bool> execCondition)
            : base(databaseModeler, upgrade, logger, targetVersion, execCondition)
        {
            ProcedureName = name;
            Body = body;
            this.creation = creation;
        }

        /***************************************************************************/

        public string ProcedureName { get; }
        public string Body { get; }

        /***************************************************************************/

        public IProcedureModeler AddParameter(string name, string type, string length, bool nullable, string defaults)
        {
            // Parameters reuse the column machinery, with null passed as the last argument to
            // AddColumnInternal.
            return AddColumnInternal(name, type, length, nullable, defaults, null);
        }

        /***************************************************************************/

        public override System.Threading.Tasks.Task<IEnumerable<ModelingResult>> GetCommandsAsync()
        {
            IEnumerable<ModelingResult> result = Enumerable.Empty<ModelingResult>();

            // Unlike IndexModeler, this check does not consult the exec condition.
            if (creation && Database.Conditions.CanCreateProcedure(ProcedureName))
            {
                IEnumerable<string> argsSpec = GetArgSpecs();

                string command = "CREATE PROCEDURE " + ProcedureName;
                // Example: with two argument specs s1 and s2 and body "SELECT 1", the statement is
                // "CREATE PROCEDURE P s1,\r\ns2 AS SELECT 1". With no parameters it is "CREATE
                // PROCEDURE P AS SELECT 1".
                if (argsSpec.Any()) { command += " " + string.Join(",\r\n", argsSpec); }
                command += " AS " + Body;

                // No table name is attached to the result.
                result = CreateModels(command, string.Empty);
            }

            return System.Threading.Tasks.Task.FromResult(result);
        }
    }

    /***************************************************************************/
}
