/*
 * Rewrites stored export jobs when upgrading from a contract version below 353, turning each
 * action's scalar "orderBy" string into a one-element JSON array. It selects candidate rows from
 * the Jobs table, parses each row's actions text as a JSON array, and edits the actions in place.
 * Only rows that actually changed are written back, through an update request keyed by the row id.
 * A failure on one row is logged and the next row is tried. A failure of the whole pass is logged
 * as a warning and not rethrown, so the upgrade continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using Cyverex.ServiceManager.Provider.Contracts;
using log4net;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Backup.Policies
{
    internal sealed class ReportingJobsUpgrader : IContractUpgrader
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IRequestService requestService;
        private readonly IDatabaseCommands databaseCommands;

        public ReportingJobsUpgrader(
            ISchema schema,
            IDatabaseCommands databaseCommands,
            IRequestService requestService,
            ILog logger)
        {
            this.requestService = requestService;
            this.databaseCommands = databaseCommands;
            this.logger = logger;
            this.schema = schema;
        }

        public async Task UpgradeAsync(
            int currentVersion,
            int newVersion)
        {
            // Only the starting version is checked and newVersion is ignored. For example, an
            // upgrade from 352 runs the rewrite, while one from 353 or later skips it.
            if (currentVersion < 353)
            {
                await this.UpgradeExportOrderAsync();
            }
        }

        private async Task UpgradeExportOrderAsync()
        {
            try
            {
                logger.Info($"Upgrading export action order props");

                // The LIKE test is a plain substring match on the whole actions text, so it only
                // narrows the candidates. Each action is still checked on its own below.
                var query =
                    $"SELECT id, actions FROM Jobs " +
                    $"WHERE objectType = 'cyverex.graph.exportJob' " +
                    $"AND actions LIKE '%orderBy%'";

                var jobs = await this.databaseCommands.QueryAsync<object>(
                    new Query
                    {
                        CommandText = query
                    });

                // The explicit loop type casts every returned row to a dictionary. A row of
                // another type throws, and the outer catch then ends the whole pass.
                foreach (IDictionary<string, object> properties in jobs)
                {
                    properties.TryGetValue("actions", out var actionsObject);
                    // Rows whose actions column is missing or not a string are skipped without
                    // logging.
                    if (actionsObject is not string actionsString)
                    {
                        continue;
                    }

                    properties.TryGetValue("id", out var id);
                    // The id must come back as a Guid. It is also reused in the error message and
                    // the update condition.
                    if (id is not System.Guid reportId)
                    {
                        continue;
                    }

                    try
                    {
                        var actionsArray = JArray.Parse(actionsString);
                        if (actionsArray.Count == 0)
                        {
                            continue;
                        }

                        var hasChanges = false;

                        // OfType skips array elements that are not JSON objects, so they are left
                        // untouched.
                        foreach (JObject action in
                            actionsArray.OfType<JObject>())
                        {
                            // Value<string> gives null when the key is absent, and such actions
                            // are left as they are.
                            var orderBy = action.Value<string>("orderBy");
                            if (!orderBy.IsEmpty())
                            {
                                // For example, {"orderBy":"name"} becomes {"orderBy":["name"]}.
                                // The change is made inside actionsArray, which is what gets
                                // serialized below.
                                action["orderBy"] = JArray.FromObject(
                                    new[] { orderBy });
                                hasChanges = true;
                            }
                        }

                        // This avoids issuing an update for rows where no action had an orderBy
                        // value.
                        if (!hasChanges)
                        {
                            continue;
                        }

                        var request = this.databaseCommands
                            .CreateUpdateRequest();
                        // The entire edited array replaces the column value, not just the changed
                        // actions.
                        request.AddParameter("actions", actionsArray.ToString());

                        await request.ExecuteAsync(
                            new[]
                            {
                                new SimpleCommandCondition
                                {
                                    // KeyValue carries the id already wrapped in single quotes.
                                    Key = "id",
                                    KeyValue = $"'{id}'"
                                }
                            },
                            "Jobs");
                    }
                    catch (Exception e)
                    {
                        // Parse and update errors for one job are logged with its id, and the loop
                        // moves on to the next job.
                        this.logger.Error(
                            $"Failed to upgrade export job {reportId}",
                            e);
                    }
                }
            }
            catch (Exception e)
            {
                // This is reached when the query itself fails or a row cannot be cast, which stops
                // all remaining rows.
                this.logger.Warn($"Failed to action messages: {e.Message}");
            }
        }
    }
}
