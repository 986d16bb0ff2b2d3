/*
 * Reports database readiness as a health check result and collects the database version and used
 * row count as data. While the application is still starting, no database call is made and the
 * check reports Healthy with empty data values. Otherwise any exception from the metadata reads or
 * the health probe makes the result Unhealthy. That result keeps whatever data was gathered before
 * the failure and adds an error message.
 */
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Health
{
    public class DatabaseHealthCheck : IHealthCheck
    {
        private readonly IApplication application;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly IDatabaseHealth databaseHealth;

        public DatabaseHealthCheck(IApplication application, IDatabaseHealth databaseHealth, IDatabaseMetadata databaseMetadata)
        {
            this.application = application;
            this.databaseMetadata = databaseMetadata;
            this.databaseHealth = databaseHealth;
        }

        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            // Both keys start as empty strings so every result carries them, even when the
            // database is skipped or the first call fails.
            var data = new Dictionary<string, object>
            {
                { "version", string.Empty },
                { "size", string.Empty }
            };

            try
            {
                // In the Starting state the whole block is skipped and the method falls through to
                // the Healthy result.
                if (application.State != ApplicationState.Starting)
                {

                    data["version"] = databaseMetadata.GetDatabaseVersion();
                    data["size"] = (await databaseMetadata.GetDatabaseSizeAsync()).RowsUsed;

                    // Runs after the metadata reads, so a failure here still leaves version and
                    // size filled in on the Unhealthy result.
                    await databaseHealth.CheckHealthAsync();
                }

            }
            catch (Exception ex)
            {
                // Copies the collected data and adds an "error" entry; the exception itself is
                // attached to the result as well.
                return new HealthCheckResult(status: HealthStatus.Unhealthy, "Reports degraded status if database not ready",
                                          ex, new Dictionary<string, object>(data) { { "error", ex.Message } });
            }

            return new HealthCheckResult(
                status: HealthStatus.Healthy,
                description: "Reports degraded status if database not ready",
                data: new System.Collections.ObjectModel.ReadOnlyDictionary<string, object>(data));
        }
    }
}
