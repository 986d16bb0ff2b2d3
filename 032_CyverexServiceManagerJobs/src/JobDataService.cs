namespace Cyverex.ServiceManager.Jobs
{
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
    using Cyverex.ServiceManager.Jobs.Contracts.Models;
    using Cyverex.ServiceManager.Provider.Contracts.Serialization;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Hangfire;
    using Hangfire.Common;
    using Hangfire.SqlServer;
    using Hangfire.States;
    using Hangfire.Storage;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// The job data service implementation.
    /// </summary>
    public class JobDataService : IJobDataService
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// The serializer.
        /// </summary>
        private readonly IJsonSerializer serializer;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobDataService"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="serializer">The serializer.</param>
        public JobDataService(ILog logger, IJsonSerializer serializer)
        {
            this.logger = logger;
            this.serializer = serializer;
        }

        /// <summary>
        /// Sets the job data.
        /// </summary>
        /// <param name="nativeJobId">The native job identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public void SetJobData(string nativeJobId, string name, object value)
            => this.WriteJobData(nativeJobId, name, value);

        /// <summary>
        /// Gets the job data.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="nativeJobId">The native job identifier.</param>
        /// <param name="name">The name.</param>
        public T GetJobData<T>(string nativeJobId, string name)
        {
            using var connection = GetConnection();

            return this.ReadJobData<T>(nativeJobId, name, connection);
        }

        /// <summary>
        /// Sets the action data.
        /// </summary>
        /// <param name="nativeJobId">The native job identifier.</param>
        /// <param name="actionId">The action identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public void SetActionData(string nativeJobId, string actionId, string name, object value)
            => this.WriteJobData(nativeJobId, name + ":" + actionId, value);

        /// <summary>
        /// Gets the action data.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="nativeJobId">The native job identifier.</param>
        /// <param name="actionId">The action identifier.</param>
        /// <param name="name">The name.</param>
        public T GetActionData<T>(string nativeJobId, string actionId, string name)
        {
            using var connection = GetConnection();

            return this.GetActionData<T>(nativeJobId, actionId, name, connection);
        }

        /// <summary>
        /// Gets the job actions data.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="name">The name.</param>
        public IEnumerable<T> GetJobActionsData<T>(string jobId, string name)
        {
            using var connection = GetConnection();

            // A recurring job keeps the id of its most recent background job under "LastJobId";
            // all per-run data is stored as parameters of that background job, not of the
            // recurring entry.
            var recurringJobId = connection.GetValueFromHash("recurring-job:" + jobId, "LastJobId");

            // No run yet, so there is nothing to read; callers get null rather than an empty
            // sequence.
            if (recurringJobId == default)
                return default;

            var jobActionIds = this.GetJobActions(recurringJobId, connection);

            // Each action is read through the public overload, which opens its own connection per
            // action in addition to the one held here.
            return jobActionIds == null || !jobActionIds.Any()
                ? default
                : jobActionIds.Select(item => this.GetActionData<T>(recurringJobId, item, name)).ToArray();
        }

        /// <summary>
        /// Gets the last action data.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="name">The name.</param>
        public T GetLastActionData<T>(string jobId, string name)
        {
            using var connection = GetConnection();

            var recurringJobId = connection.GetValueFromHash("recurring-job:" + jobId, "LastJobId");

            if (recurringJobId == default)
                return default;

            var jobState = connection.GetStateData(recurringJobId);
            // Only a run that is still processing has a meaningful last action; a finished or
            // failed run yields null.
            if (jobState?.Name != ProcessingState.StateName)
                return default;

            var jobActionIds = this.GetJobActions(recurringJobId, connection);

            return jobActionIds == null || !jobActionIds.Any()
                ? default
                : this.GetActionData<T>(recurringJobId, jobActionIds.Last(), name);
        }

        /// <summary>
        /// Gets the last runtime data.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        public JobRunTimeData GetRunTimeData(string jobId)
        {
            var jobRunTimeData = new JobRunTimeData { JobId = jobId };
            using (var connection = GetConnection())
            {
                var jobData = connection.GetAllEntriesFromHash("recurring-job:" + jobId);

                // A job with no recurring entry still returns an object carrying only the JobId.
                if (jobData == null)
                    return jobRunTimeData;

                jobData.TryGetValue("NextExecution", out var nextExecution);
                // NextExecution is stored as a serialized string and is only parsed when present,
                // leaving the property null otherwise.
                if (nextExecution != default)
                    jobRunTimeData.NextExecution = JobHelper.DeserializeNullableDateTime(nextExecution);

                jobData.TryGetValue("LastJobId", out var recurringJobId);

                if (recurringJobId == null)
                    return jobRunTimeData;

                jobRunTimeData.RunningInstanceId = this.GetJobInstanceId(recurringJobId, connection);
                var jobActionIds = this.GetJobActions(recurringJobId, connection);
                if (jobActionIds != null && jobActionIds.Any())
                {
                    // The latest message is reported only while the run is processing; after it
                    // ends the stats below are still returned.
                    if (connection.GetStateData(recurringJobId)?.Name == ProcessingState.StateName)
                    {
                        // Messages from all actions are merged and the newest by creation time
                        // wins, so actions that never wrote a message are skipped rather than
                        // producing null.
                        jobRunTimeData.LastActionMessage =
                            jobActionIds
                                .Select(a => this.GetActionData<executionMessage>(recurringJobId, a, JobDataKey.LastMessage, connection))
                                .Where(m => m != default)
                                .OrderBy(a => a.createdDateTime)
                                .LastOrDefault();
                    }

                    // Counters from every action are flattened into one list before grouping, so
                    // the same counter reported by several actions is combined.
                    var stats = jobActionIds
                        .Select(item => this.GetActionData<statsCounter[]>(recurringJobId, item, JobDataKey.RuntimeStats))
                        .Where(item => item != null)
                        .SelectMany(item => item)
                        .ToArray();

                    // GroupCounters may return null, in which case LastStats stays null.
                    jobRunTimeData.LastStats = stats
                        .GroupCounters(true)?
                        .ToArray();
                }

                return jobRunTimeData;
            }
        }

        /// <summary>
        /// Resets the last runtime data.
        /// </summary>
        /// <param name="nativeJobId">The native job identifier.</param>
        public void ResetRunTimeData(string nativeJobId)
        {
            using var connection = GetConnection();

            // Here the id is the background job id itself, not the recurring job id used by the
            // readers above.
            var jobActionIds = this.GetJobActions(nativeJobId, connection);
            if (jobActionIds == null || !jobActionIds.Any())
                return;

            foreach (var actionId in jobActionIds)
            {
                // Writing default stores the serialized form of null, which the readers then
                // deserialize back to an empty value for each action.
                this.SetActionData(nativeJobId, actionId, JobDataKey.LastMessage, default, connection);
                this.SetActionData(nativeJobId, actionId, JobDataKey.RuntimeStats, default, connection);
            }
        }

        /// <summary>
        /// Gets the job next execution.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        public DateTime? GetJobNextExecution(string jobId)
        {
            // An empty id would otherwise build the key "recurring-job:" and silently return null.
            EnsureThat.EnsureArg.IsNotNullOrEmpty(jobId);

            using var connection = GetConnection();

            var nextExecution = connection.GetValueFromHash("recurring-job:" + jobId, "NextExecution");

            return nextExecution == default
                ? default
                : JobHelper.DeserializeNullableDateTime(nextExecution);
        }

        /// <summary>
        /// Gets the native job state data.
        /// </summary>
        /// <param name="nativeJobId">The native job identifier.</param>
        public NativeJobState GetNativeStateData(string nativeJobId)
        {
            using var connection = GetConnection();

            var nativeState = connection.GetStateData(nativeJobId);

            if (nativeState == default)
                return default;

            var state = new NativeJobState
            {
                Name = nativeState.Name,
                Reason = nativeState.Reason,
                Data = string.Empty,
            };

            // Data is null or empty for some states; Data then stays an empty string rather than
            // null.
            if (nativeState.Data?.Any() ?? false)
            {
                foreach (var stateData in nativeState.Data)
                {
                    var item = stateData.Key + ": " + stateData.Value;
                    // Entries are joined as "key: value" lines separated by CRLF, with no trailing
                    // separator.
                    state.Data = state.Data.IsEmpty() ? item : state.Data + "\r\n" + item;
                }
            }

            return state;
        }

        /// <summary>
        /// Sets the action data.
        /// </summary>
        /// <param name="nativeJobId">The native job identifier.</param>
        /// <param name="actionId">The action identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        /// <param name="connection">The connection.</param>
        private void SetActionData(string nativeJobId, string actionId, string name, object value, JobStorageConnection connection)
            => this.WriteJobData(nativeJobId, name + ":" + actionId, value, connection);

        /// <summary>
        /// Gets the action data.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="nativeJobId">The native job identifier.</param>
        /// <param name="actionId">The action identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="connection">The connection.</param>
        private T GetActionData<T>(string nativeJobId, string actionId, string name, JobStorageConnection connection)
            => this.ReadJobData<T>(nativeJobId, name + ":" + actionId, connection);

        /// <summary>
        /// Writes the job data.
        /// </summary>
        /// <param name="nativeId">The native identifier.</param>
        /// <param name="key">The key.</param>
        /// <param name="data">The data.</param>
        private void WriteJobData(string nativeId, string key, object data)
        {
            using var connection = GetConnection();
            this.WriteJobData(nativeId, key, data, connection);
        }

        /// <summary>
        /// Writes the job data.
        /// </summary>
        /// <param name="nativeId">The native identifier.</param>
        /// <param name="key">The key.</param>
        /// <param name="data">The data.</param>
        /// <param name="connection">The connection.</param>
        private void WriteJobData(string nativeId, string key, object data, JobStorageConnection connection)
        {
            // Up to five attempts are made; if all fail the value is dropped and only log entries
            // remain, no exception reaches the caller.
            const int maxRetryAttempts = 5;
            for (var retryAttempt = 0; retryAttempt < maxRetryAttempts; retryAttempt++)
            {
                try
                {
                    // Serialization sits inside the retry loop, so a value that cannot be
                    // serialized is retried and logged five times.
                    var value = this.serializer.Serialize(data);

                    connection.SetJobParameter(nativeId, key, value);

                    break;
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException is treated as a transient storage conflict and
                    // retried after a short 10 ms pause.
                    this.logger.Warn($"Failed to update job key {key}", ex);
                    Thread.Sleep(10);
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged as an error and retried at once, without a
                    // pause.
                    this.logger.Error($"Failed to update job key {key}", ex);
                    continue;
                }
            }
        }

        /// <summary>
        /// Reads the job data.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="nativeId">The native identifier.</param>
        /// <param name="key">The key.</param>
        /// <param name="connection">The connection.</param>
        private T ReadJobData<T>(string nativeId, string key, IStorageConnection connection)
        {
            var data = connection.GetJobParameter(nativeId, key);
            // A missing parameter yields default(T): null for references, zero for value types.
            if (data == null)
                return default;

            return this.serializer.Deserialize<T>(data);
        }

        /// <summary>
        /// Gets the job actions.
        /// </summary>
        /// <param name="nativeJobId">The native job identifier.</param>
        /// <param name="connection">The connection.</param>
        private string[] GetJobActions(string nativeJobId, IStorageConnection connection)
            => this.ReadJobData<string[]>(nativeJobId, JobDataKey.JobActions, connection);

        /// <summary>
        /// Gets the job instance identifier.
        /// </summary>
        /// <param name="nativeJobId">The native job identifier.</param>
        /// <param name="connection">The connection.</param>
        private string GetJobInstanceId(string nativeJobId, IStorageConnection connection)
            => this.ReadJobData<string>(nativeJobId, JobDataKey.JobInstanceId, connection);

        /// <summary>
        /// Gets the storage connection.
        /// </summary>
        /// <returns>The connection.</returns>
        private JobStorageConnection GetConnection()
            => (JobStorageConnection)JobStorage.Current.GetConnection();
    }
}
