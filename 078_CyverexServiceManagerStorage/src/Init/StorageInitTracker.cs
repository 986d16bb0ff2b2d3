/*
 * Records database initialization runs as jobs, each with per-command results. CreateJobAsync
 * allocates a job in memory only. The first non-empty SaveJobResultsAsync batch inserts the job
 * into StorageJobs and writes each executed command to StorageCommands. CompleteJobAsync then
 * closes the job with an overall result and a command count. Three concurrent dictionaries keyed
 * by job id hold the state, so calls must come in the order create, save any number of times,
 * complete; SaveResultsAsync runs that sequence once.
 */
using System.Collections.Concurrent;
using log4net;
using Cyverex.ServiceManager.Logging.Contracts;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoreLinq;


namespace Cyverex.ServiceManager.Storage.Init
{
    public sealed class StorageInitTracker : IStorageInitTracker
    {
        private readonly ILog logger;
        private readonly IDatabaseMetadata metadata;
        private readonly IDatabaseCommands databaseCommands;
        private readonly ILoggingService loggingService;
        /// <summary>
        /// Every result saved so far for each open job; the entry exists from creation until
        /// completion.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<ModelingResult>> modelingResults
                                = new ConcurrentDictionary<string, List<ModelingResult>>();
        /// <summary>
        /// Jobs built in memory but not yet inserted into the database.
        /// </summary>
        private readonly ConcurrentDictionary<string, storageInitializationJob> allocatedJobs
                                = new ConcurrentDictionary<string, storageInitializationJob>();
        /// <summary>
        /// Jobs already inserted, which are the only ones that completion updates.
        /// </summary>
        private readonly ConcurrentDictionary<string, storageInitializationJob> createdJobs
                                = new ConcurrentDictionary<string, storageInitializationJob>();

        public StorageInitTracker(ILog logger, IDatabaseMetadata metadata, ILoggingService loggingService, IDatabaseCommands databaseCommands)
        {
            this.logger = logger;
            this.metadata = metadata;
            this.databaseCommands = databaseCommands;
            this.loggingService = loggingService;
        }

        public Task<string> CreateJobAsync(string name)
        {
            // The database version is read once, when the job is created.
            var dbVersion = this.metadata.GetDatabaseVersion();

            var job = new storageInitializationJob
            {
                id = Guid.NewGuid().ToString(),
                builtIn = true,
                databaseVersion = dbVersion,
                createdDateTime = DateTime.UtcNow,
                lastModifiedDateTime = DateTime.UtcNow,
                startedDateTime = DateTime.UtcNow,
                result = executionResult.none,
                name = name,
                componentId = "094781F7-355B-4B95-8452-716CB95380B0"
            };

            allocatedJobs.TryAdd(job.id, job);
            modelingResults.TryAdd(job.id, new List<ModelingResult>());

            // Nothing is written to the database yet, so the method completes synchronously.
            return Task.FromResult(job.id);
        }

        public async Task CompleteJobAsync(string jobId)
        {
            // An unknown or already completed id returns at once, so a second completion call does
            // nothing.
            if (!modelingResults.Remove(jobId, out var results))
            {
                return;
            }

            allocatedJobs.Remove(jobId, out _);

            // A job whose row was never inserted, because no batch was saved or the insert failed,
            // is dropped here with no database write.
            if (!createdJobs.Remove(jobId, out var job))
            {
                return;
            }

            var result = executionResult.success;

            // A null ExecutionResult counts as not failed. For example, with 3 results: 3 failed
            // gives failure, 1 failed gives warning, and none failed gives success.
            if (results.All(a => a.ExecutionResult?.Failed ?? false))
            {
                result = executionResult.failure;
            }
            else if (results.Any(a => a.ExecutionResult?.Failed ?? false))
            {
                result = executionResult.warning;
            }

            // Only the closing fields are set on this object, and they are applied to the existing
            // row by job id.
            var jobObj = new storageInitializationJob
            {
                lastModifiedDateTime = DateTime.UtcNow,
                stoppedDateTime = DateTime.UtcNow,
                result = result,
                commandCount = results.Count
            };

            await this.databaseCommands.TryUpdateAsync(jobObj, "StorageJobs", job.id);
        }

        public async Task SaveJobResultsAsync(string jobId, IEnumerable<ModelingResult> results)
        {
            // An empty batch neither logs nor creates the job row.
            if (!results.Any())
            {
                return;
            }

            try
            {
                // Results are logged and dumped before the job id is checked, so even results for
                // an unknown job reach the log.
                await this.LogModelingResultsAsync(results);

                if (!this.modelingResults.TryGetValue(jobId, out var allResults))
                {
                    return;
                }

                var creationSuccess = await this.CreateJobImplAsync(jobId);

                if (!creationSuccess)
                {
                    return;
                }

                // Results with a null ExecutionResult still count toward the job's totals and
                // command count, but they are skipped below and get no command row.
                allResults.AddRange(results);

                var schemaVersion = this.metadata.SchemaVersion;

                foreach(var result in results.Where(a => a.ExecutionResult != null))
                {
                    var execResult = result.ExecutionResult;

                    var execResultStr = execResult.Failed ? executionResult.failure : executionResult.success;

                    // Multi-line SQL becomes a single line: "SELECT 1\r\n  FROM t\r\n" becomes
                    // "SELECT 1 FROM t".
                    var command = string.Join(' ',
                                    result.Command.Split(new[] { "\r\n" }, StringSplitOptions.None)
                                    .Select(a => a.Trim())
                                    .Where(a => !string.IsNullOrEmpty(a)));

                    var commandObj = new storageInitializationCommand
                    {
                        targetName = result.Table,
                        commandText = command,
                        module = result.ModuleName,
                        builtIn = true,
                        databaseVersion = result.Version == default(int) ? schemaVersion : result.Version,
                        createdDateTime = DateTime.UtcNow,
                        lastModifiedDateTime = DateTime.UtcNow,
                        startedDateTime = execResult.StartTime,
                        stoppedDateTime = execResult.CompletionTime,
                        result = execResultStr,
                        affectedRowCount = Math.Max(execResult.AffectedRows, 0),
                        executionAttempts = execResult.Attempts,
                        jobId = jobId,
                        errors = execResult.Failure?.ToExecutionErrors()
                    };

                    await this.databaseCommands.TryCreateAsync(commandObj, "StorageCommands");
                }
            }
            catch (Exception ex)
            {
                // Save failures are only logged, so initialization goes on even when tracking
                // fails.
                this.logger.Error("Failed to save db init results", ex);
            }
        }

        public async Task SaveResultsAsync(string name, IEnumerable<ModelingResult> results)
        {
            // A one-shot job: create, save a single batch, complete.
            var trackerJobId = await CreateJobAsync(name);
            await SaveJobResultsAsync(trackerJobId, results);
            await CompleteJobAsync(trackerJobId);
        }

        private async Task LogModelingResultsAsync(IEnumerable<ModelingResult> results)
        {
            if (!results.Any())
            {
                return;
            }

            try
            {
                // A null ExecutionResult does not count as a failure here either.
                var failedResults = results.Where(a => a.ExecutionResult?.Failed ?? false);

                if (failedResults.Any())
                {
                    foreach (var failedResult in failedResults)
                    {
                        this.logger.Error("DB init failed to execute command " + failedResult.Command + ". Reason: " + failedResult.ExecutionResult?.Failure?.Message);
                    }
                }

                // For example, database "Sales/Db" gives "storInit_sales_db.json", because '/' is
                // an invalid file name character.
                string fileName = "storInit_" + this.metadata.DatabaseName.ToLower() + ".json";

                Path.GetInvalidFileNameChars().ForEach(c =>
                {
                    fileName = fileName.Replace(c, '_');
                });

                // The full result set is dumped under systemLogs, and the file is named per
                // database.
                await this.loggingService.DumpAsync(results, $"systemLogs\\{fileName}");
            }
            catch
            {
            }
        }

        private async Task<bool> CreateJobImplAsync(string jobId)
        {
            // Later batches find the job already inserted and skip the insert.
            if (this.createdJobs.ContainsKey(jobId))
            {
                return true;
            }

            // The job is removed before the insert, so after a failed insert every later call for
            // this id also returns false.
            if (!this.allocatedJobs.Remove(jobId, out var job) || job == null)
            {
                return false;
            }

            var jobRes = await this.databaseCommands.TryCreateAsync(job, "StorageJobs");

            if(jobRes == null)
            {
                return false;
            }

            // The job moves to createdJobs only after the insert returns a result.
            this.createdJobs.TryAdd(jobId, job);

            return true;
        }
    }
}
