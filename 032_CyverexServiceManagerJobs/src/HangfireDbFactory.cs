/*
 * Opens database connections for Hangfire through the injected connection service. It exposes a
 * constructed factory through a static property, so code outside dependency injection can reach
 * it.
 */
using System.Data.Common;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Hangfire;
using Hangfire.Common;
using Hangfire.Logging;
using Hangfire.MemoryStorage;
using Hangfire.SqlServer;

namespace Cyverex.ServiceManager.Jobs
{
    internal class HangfireDbFactory
    {
        private readonly log4net.ILog logger;
        private readonly IDatabaseConnectionService dbConnectionService;

        public HangfireDbFactory(
            IDatabaseConnectionService dbConnectionService,
            log4net.ILog logger)
        {
            // Each construction overwrites Instance, so it refers to the latest factory built.
            Instance = this;
            this.dbConnectionService = dbConnectionService;
            this.logger = logger;
        }

        internal static HangfireDbFactory Instance { get; private set; }

        internal DbConnection Open()
        {
            return dbConnectionService.Open();
        }
    }
}
