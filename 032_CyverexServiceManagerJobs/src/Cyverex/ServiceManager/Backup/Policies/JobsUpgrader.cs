/*
 * Brings stored job and action-history data up to a newer contract version. UpgradeAsync runs up
 * to three steps in a fixed order, each chosen by comparing the current version with a threshold.
 * The first step moves messages held as JSON in ActionHistory rows into separate message objects
 * and then drops the legacy column. The second rewrites minutely and hourly job schedules as
 * custom cron schedules. The third gives jobs that have no notification rules their default rules.
 * The message step rethrows its failures, while the other two log them and return normally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;

namespace Cyverex.ServiceManager.Backup.Policies
{
    /// <summary>
    /// Holds only the services passed to its constructor and keeps no state between calls.
    /// </summary>
    internal sealed class JobsUpgrader : IContractUpgrader
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IDatabaseCommands databaseCommands;
        private readonly IJsonSerializer jsonSerializer;
        private readonly Storage.Contracts.Schema.IEntitySchemaRegistry storageRegistry;
        private readonly IScheduleConverter scheduleConverter;
        private readonly IJobNotificationRuleService jobNotificationRuleService;

        public JobsUpgrader(IRequestService requestService, IDatabaseCommands databaseCommands, IJsonSerializer jsonSerializer,
           Storage.Contracts.Schema.IEntitySchemaRegistry storageRegistry, IScheduleConverter scheduleConverter, IJobNotificationRuleService jobNotificationRuleService, ILog logger)
        {
            this.requestService = requestService;
            this.databaseCommands = databaseCommands;
            this.jsonSerializer = jsonSerializer;
            this.logger = logger;
            this.storageRegistry = storageRegistry;
            this.scheduleConverter = scheduleConverter;
            this.jobNotificationRuleService = jobNotificationRuleService;
        }

        /// <summary>
        /// Steps are chosen from currentVersion alone. For example, currentVersion 150 skips the
        /// message step and runs the schedule and rule steps, while 254 or above runs nothing.
        /// </summary>
        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            if (currentVersion < 141)
            {
                await UpgradeVersion140Async();
            }

            if (currentVersion < 177)
            {
                await UpgradeVersion176Async();
            }

            if (currentVersion < 254)
            {
                await UpgradeNotificationRulesAsync();
            }
        }

        private async Task UpgradeVersion140Async()
        {
            // Copying comes before dropping. If copying throws, the drop is not reached, and the
            // exception leaves UpgradeAsync, so the later steps do not run either.
            await UpgradeMessagesAsync();
            await DropMessagesAsync();
        }

        private async Task UpgradeVersion176Async()
        {
            // One try covers the whole loop, so a failure on one job stops the remaining jobs; it
            // is logged and not rethrown.
            try
            {
                var props = new[] { "objectPath", "schedule" };

                foreach (var job in await requestService.SearchAllAsync<job>(GraphPath.Jobs, props))
                {
                    string cron = null;

                    // Only minutely and hourly schedules are converted. Any other schedule type,
                    // or null, leaves cron null and sends no update.
                    if (job.schedule is minutelySchedule ms)
                    {
                        cron = scheduleConverter.ToCronExpression(ms);
                    }
                    else if (job.schedule is hourlySchedule hs)
                    {
                        cron = scheduleConverter.ToCronExpression(hs);
                    }

                    if (!string.IsNullOrEmpty(cron))
                    {
                        // The update carries a job that holds only the new schedule and is
                        // addressed by the fetched objectPath.
                        await requestService.UpdateNoResponseAsync(job.objectPath, new job { schedule = new customSchedule { expression = cron } });
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to upgrade job schedules", e);
            }
        }

        private async Task UpgradeNotificationRulesAsync()
        {
            try
            {
                // Expanding notificationRules with only their id is enough to tell whether a job
                // has any rules.
                var expand = new ExpandSelectedOption(
                    new ExpandOptionItem("notificationRules", "id"));

                var props = new[] { "objectPath", "objectType" };

                foreach (var job in await requestService.SearchAllAsync<job>(GraphPath.Jobs, props, new[] { expand }))
                {
                    // The per-job try lets one job's failure be logged while the following jobs
                    // are still handled; the outer catch covers a failing search.
                    try
                    {
                        // Null and empty both count as having no rules. Jobs with at least one
                        // rule are left untouched.
                        if (job.notificationRules == null || !job.notificationRules.Any())
                        {
                            await jobNotificationRuleService.CreateDefaultRulesAsync(job);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to upgrade notification rules. Job: {job}", ex);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to upgrade job schedules", e);
            }
        }

        private async Task DropMessagesAsync()
        {
            // The column is dropped only when a table named Messages exists. IF EXISTS keeps the
            // statement from failing when the column is already gone.
            if (databaseCommands.Schema.IsTablePresent("Messages"))
            {
                var commands = new[]
                {
                       "ALTER TABLE [ActionHistory] DROP COLUMN IF EXISTS legacyMessages"
                };

                await databaseCommands.TryExecuteAsync(commands, null, 0);
                // actionRecord is registered again for ActionHistory after the column change; when
                // Messages is absent, neither step happens.
                storageRegistry.RegisterEntity<actionRecord>("ActionHistory");
            }
        }

        private async Task UpgradeMessagesAsync()
        {
            try
            {
                logger.Info("Upgrading action messages");

                var props = new[] { "name", "id", "legacyMessages", "executionPath" };

                // Records are read in pages of pageSize by offset. For 2,500 records the pages
                // hold 1,000, 1,000 and 500, and a fourth, empty request ends the loop with skip
                // at 2,500.
                int skip = 0;
                int upgraded = 0;
                int pageSize = 1000;

                while (true)
                {
                    // Ordering by persistentId keeps the offset pointing at the same sequence of
                    // records between requests.
                    var queryOptions = new List<QueryOption>()
                        {
                            new TopOption(pageSize),
                            new OrderOption("persistentId", true),
                            new SkipOption(skip),
                        };

                    var results = await requestService.SearchPageAsync(GraphPath.ActionHistory, props, queryOptions);

                    // An empty page is the only normal way out of the loop.
                    if (!results.Any())
                    {
                        break;
                    }

                    var converted = new List<executionMessage>();

                    // The offset grows by the number of records returned, not by pageSize.
                    skip += results.Count();

                    logger.Info($"Upgrading next {results.Count()} actions");

                    foreach (var action in results)
                    {
                        // Records with a null or empty legacyMessages value contribute no
                        // messages.
                        var msgs = action.Get<string>("legacyMessages");

                        if (string.IsNullOrEmpty(msgs))
                        {
                            continue;
                        }

                        actionMessage[] messages;
                        try
                        {
                            messages = jsonSerializer.Deserialize<actionMessage[]>(msgs);
                        }
                        catch (Exception e)
                        {
                            // An unreadable record is skipped, so the records after it are still copied.
                            logger.Warn("Unable to read the messages of action " + action.GetId(), e);
                            continue;
                        }

                        // The ExecutionPath is built from the record's stored executionPath and
                        // its id; its Path and Depth are copied onto every message.
                        var msgPath = new Schema.Contracts.Constants.ExecutionPath(action.Get<string>("executionPath"), action.GetId());

                        // All messages of one record share this link back to that record.
                        var source = new softLink
                        {
                            id = action.GetId(),
                            linkType = "cyverex.graph.actionRecord",
                            objectName = action.GetName(),
                            objectPath = GraphPath.Build(GraphPath.ActionHistory, action.GetId())
                        };

                        // Each legacy message becomes one executionMessage, and its creation time
                        // fills both the created and the last-modified time.
                        converted.AddRange(messages.Select(a => new executionMessage
                        {
                            createdDateTime = a.creationDateTime,
                            lastModifiedDateTime = a.creationDateTime,
                            message = a.message,
                            severity = a.severity,
                            source = source,
                            executionPath = msgPath.Path,
                            executionDepth = msgPath.Depth,
                            host = null
                        }));
                    }

                    try
                    {
                        var response = await requestService.BatchCreateAsync(GraphPath.Messages, converted);

                        // Partial failures made up only of conflicts or null errors are not
                        // logged. If 3 of 1,000 fail, all as conflicts, nothing is logged and
                        // upgraded still grows by 997.
                        if (response.IsPartiallyFailed && !response.Errors.All(item => item == null || item is ConflictException))
                        {
                            // Collects the distinct, non-null messages of the nested errors, which
                            // are joined with CRLF for the warning.
                            var error = response.NestedIds.Select(item => response.GetNestedError(item)?.Message).Where(item => item != null).Distinct().ToArray();
                            logger.Warn("Unable to save action messages. " + string.Join("\r\n", error));
                        }

                        // Only messages that were accepted are counted. A page whose whole batch
                        // throws stops the upgrade before the legacy column is dropped.
                        upgraded += converted.Count - response.FailedCount;
                    }
                    catch (Exception e)
                    {
                        logger.Warn("Unable to save action messages", e);
                        // Rethrowing passes the failure to the outer catch, which logs it again
                        // and rethrows it.
                        throw;
                    }
                }

                // The total counts only messages accepted across all pages.
                logger.Info($"Upgraded {upgraded} action messages");
            }
            catch (Exception e)
            {
                // Only the exception's message text is logged here, and the rethrow keeps
                // DropMessagesAsync from running.
                logger.Warn("Failed to upgrade action messages: " + e.Message);
                throw;
            }
        }
    }
}
