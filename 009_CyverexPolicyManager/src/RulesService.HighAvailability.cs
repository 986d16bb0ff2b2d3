using System;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Replication;
using Cyverex.PolicyManager.Replication;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The high-availability wizard's operations: one database's size, the database server's test, and the
    /// operations it starts and follows (HAOperations); administrators only.
    /// </summary>
    internal partial class RulesService
    {
        private readonly HAOperations _haOperations = new HAOperations();

        public long GetDbSize(DbType dbType)
        {
            CheckAdministrator();
            return _ruleManager.DbManager._GetCurrentDbSize(dbType);
        }

        public TestDbConnectionResult TestDbConnection(HighAvailabilitySettings settings, DbTestScenariousFlagsEnum scenario)
        {
            CheckAdministrator();
            PolicyManagerWindowsService.GetLog().Trace("TestDbConnection>> {0}, {1}", settings?.ServerName, scenario);
            return HADatabaseServer.Test(settings);
        }

        public HAOperationresult InitHAOperation(HAOperationContext context)
        {
            CheckAdministrator();
            PolicyManagerWindowsService.GetLog().Trace("InitHAOperation>> {0}", context?.Operation);
            return _haOperations.Start(context);
        }

        public HAOperation GetHAOperationStatus(Guid operationId)
        {
            CheckAdministrator();
            return _haOperations.GetStatus(operationId);
        }
    }
}
