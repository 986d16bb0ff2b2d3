/*
 * Wraps one ready-made SQL command tied to a table name. It does no schema check of its own.
 * GetCommandsAsync emits the command only if the supplied exec condition returns true when
 * SaveAsync asks; otherwise it emits nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage
{
    /***************************************************************************/

    public class RawCommandModeler : BaseModeler
    {
        /***************************************************************************/

        public RawCommandModeler(
            ILog logger,
            DatabaseModeler databaseModeler,
            string tableName,
            string command,
            bool upgrade,
            int targetVersion,
            Func<bool> execCondition)
            : base(databaseModeler, upgrade, logger, targetVersion, execCondition)
        {
            TableName = tableName;
            Command = command;
        }

        /***************************************************************************/

        public string TableName { get; }
        public string Command { get; }

        /***************************************************************************/

        public override System.Threading.Tasks.Task<IEnumerable<ModelingResult>> GetCommandsAsync()
        {
            IEnumerable<ModelingResult> result = Enumerable.Empty<ModelingResult>();

            // The condition runs each time commands are requested, not at construction.
            if (ExecCondition.Invoke()) { result = CreateModels(Command, TableName); }

            return System.Threading.Tasks.Task.FromResult(result);
        }
    }

    /***************************************************************************/
}
