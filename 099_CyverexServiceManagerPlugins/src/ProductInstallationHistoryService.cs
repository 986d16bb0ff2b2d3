/*
 * Keeps a history of product installs and upgrades as job records in the productUpdateSettings
 * installationHistory collection, each with child message records, all written through the request
 * service. FindCurrentlyRunningUpdateRecord locates an upgrade's record by fromVersion equal to
 * the settings' currentVersion and executionState running. StartUpgrade and the later
 * FinishUpgrade, CancelUpgrade or CleanupStaleUpgradeIfAny must therefore see the same
 * currentVersion to meet on one record. StartUpgrade stores the results file, logs archive and
 * work folder paths on that record. The finishing calls turn the JSON results file into messages
 * and a result, set the record idle and delete the temp files, and GetLogs later opens the stored
 * logs archive.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

using log4net;
using Polly;

using Cyverex.Plugins.Loader;

using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using Res = Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Plugins
{
    /// <summary>
    /// Service that provides methods to manage product installation history
    /// </summary>
    public class ProductInstallationHistoryService : IProductInstallationHistoryService
	{
		private readonly IRequestService _requestService;
		private readonly ILog _logger;
		private readonly IFileSystemService _fsService;
		private readonly ITimeZones _timezones;

		/// <summary>
		/// Constructor
		/// </summary>
		public ProductInstallationHistoryService(IRequestService requestService, IFileSystemService fsService, ITimeZones timezones, ILog logger)
		{
			_requestService		= requestService;
			_fsService			= fsService;
			_logger				= logger;
			_timezones			= timezones;
		}

		/// <summary>
		/// Creates new update history record
		/// </summary>
		public async Task InitialInstallation(productUpdateSettings settings)
		{
			// The initial install record is created already finished, idle with result success, so
			// the running-record query does not pick it up later.
			var jobRecord = await CreateInstallationHistoryRecord(Res.Messages.ProductUpdate_InitialInstall_JobName, fromVersion: null,
				settings.currentVersion, executionState.idle, executionResult.success);
			await AddLogMessageAsync(jobRecord, Res.Messages.ProductInstallMsg_InitialInstall);
		}

		/// <summary>
		/// Creates new upgrade history record
		/// </summary>
		public async Task StartUpgrade(productUpdateSettings settings, string resultFile, string logsArchive, string tempWorkFolder, DateTime scheduledAt)
		{
			// An upgrade already marked running for this currentVersion is reused rather than
			// creating a second record; a new record starts in state none and is switched to
			// running by the patch below.
			var jobRecord = await FindCurrentlyRunningUpdateRecord(settings);
			if (jobRecord == null) {
				jobRecord = await CreateInstallationHistoryRecord(Res.Messages.ProductUpdate_JobName, fromVersion: settings.currentVersion,
					settings.availableVersion, executionState.none, executionResult.none);
			}

			// On a reused record, its previous results file and work folder are removed before the
			// patch overwrites their paths, after which the record no longer points at them; a
			// fresh record has no paths, so nothing is deleted.
			DeleteTempFiles(jobRecord);

			var patch = new GraphObject();
			patch.Set(ProductInstallationPropNames.ToVersion, settings.availableVersion);
			patch.Set(ProductInstallationPropNames.ResultsPath, resultFile);
			patch.Set(ProductInstallationPropNames.LogsArchivePath, logsArchive);
			patch.Set(ProductInstallationPropNames.WorkFolder, tempWorkFolder);
			// Clears any stop time left on a reused record from an earlier pass.
			patch.Set(ProductInstallationPropNames.StoppedDateTime, null);
			patch.Set(ProductInstallationPropNames.Result, executionResult.none);
			patch.Set(ProductInstallationPropNames.ExecutionState, executionState.running);

			await _requestService.UpdateNoResponseAsync(jobRecord.objectPath, patch, patch: true);

			// A scheduledAt of DateTime.MinValue means run now; SafeFormat binds only to the
			// scheduled message, which receives the time text from GetUpdateTime.
			await AddLogMessageAsync(jobRecord, scheduledAt == DateTime.MinValue? Res.Messages.ProductInstallMsg_RunNow : Res.Messages.ProductInstallMsg_Scheduled
				.SafeFormat(GetUpdateTime(scheduledAt)));
		}

		/// <summary>
		/// Best-effort removal of the job's results file and then its work folder. A null job or
		/// empty paths are skipped. Any exception is logged at debug level and swallowed, so
		/// callers finishing or cancelling a job carry on; if the file removal throws, the folder
		/// is not attempted.
		/// </summary>
		private void DeleteTempFiles(productInstallationJob job)
		{
			try {
				string resultsPath = job?.resultsPath;
				if (!String.IsNullOrEmpty(resultsPath)) {
					_fsService.RemoveFile(resultsPath);
				}

				string tempWorkFolder = job?.workFolder;
				if (!String.IsNullOrEmpty(tempWorkFolder)) {
					_fsService.RemoveFolder(tempWorkFolder);
				}
			}
			catch(Exception err) {
				_logger.Debug("Failed removing temp files for product upgrade", err);
			}
		}

		/// <summary>
		/// Uses the "f" pattern (long date, short time) in the machine's local zone, followed in
		/// parentheses by the display name of the zone that _timezones reports as current.
		/// </summary>
		private string GetUpdateTime(DateTime scheduledAt) => $"{scheduledAt.ToLocalTime():f} ({_timezones.GetCurrent().displayName})";

		/// <summary>
		/// Adds cancelled state to update job record
		/// </summary>
		public async Task CancelUpgrade(productUpdateSettings settings)
		{
			// Does nothing when no running record matches; the cancellation message is written
			// before the record is patched to idle with result cancelled.
			var job = await FindCurrentlyRunningUpdateRecord(settings);
			if (job != null) {
				await AddLogMessageAsync(job, Res.Messages.ProductInstallMsg_Cancelled);

				var patch = new GraphObject();
				patch.Set(ProductInstallationPropNames.StoppedDateTime, DateTime.UtcNow);
				patch.Set(ProductInstallationPropNames.Result, executionResult.cancelled);
				patch.Set(ProductInstallationPropNames.ExecutionState, executionState.idle);
				await _requestService.UpdateNoResponseAsync(job.objectPath, patch, patch: true);

				DeleteTempFiles(job);
			}
		}

		/// <summary>
		/// Adds log records to update job history
		/// </summary>
		public async Task FinishUpgrade(productUpdateSettings settings)
		{
			// Starts as success. With no running record, meaning the upgrade was not opened by
			// StartUpgrade, a new record gets the manual-update message and keeps success;
			// otherwise the result is derived from the results file.
			executionResult jobResult = executionResult.success;
			var jobRecord = await FindCurrentlyRunningUpdateRecord(settings);
			if (jobRecord == null) {
				jobRecord = await CreateInstallationHistoryRecord(Res.Messages.ProductUpdate_JobName, fromVersion: settings.currentVersion,
					settings.availableVersion, executionState.none, executionResult.none);
				await AddLogMessageAsync(jobRecord, Res.Messages.ProductUpdated_Manually);
			}
			else {
				jobResult = await WriteLogMessagesAsync(jobRecord);
			}

			var patch = new GraphObject();
			patch.Set(ProductInstallationPropNames.Result, jobResult);
			patch.Set(ProductInstallationPropNames.ExecutionState, executionState.idle);
			patch.Set(ProductInstallationPropNames.StoppedDateTime, DateTime.UtcNow);
			await _requestService.UpdateNoResponseAsync(jobRecord.objectPath, patch, patch: true);

			DeleteTempFiles(jobRecord);
		}

		/// <summary>
		/// Completes update if not completed and task execution reported stopped
		/// </summary>
		public async Task CleanupStaleUpgradeIfAny(productUpdateSettings settings, TaskExecutionResult taskResult)
		{
			// Only a running record with a stored resultsPath is finalised; a running record
			// without one keeps its state, and only its temp files are removed.
			var job = await FindCurrentlyRunningUpdateRecord(settings);
			if (job != null) {
				if (!String.IsNullOrEmpty(job.resultsPath)) {
					// Failure stays the result when the task is neither running nor finished and
					// the results file is also absent.
					executionResult jobResult = executionResult.failure;

					// The update task is still executing, so the record and its temp files are
					// left untouched.
					if (taskResult.State == TaskExecutionState.running) {
						return;
					}
					else if (taskResult.State == TaskExecutionState.finished) {
						// A finished task whose results were never consumed is recorded as failed,
						// with the task's last result in the error message.
						await AddLogMessageAsync(job, Res.Messages.ProductUpdated_TaskCompletedWithError
							.SafeFormat(taskResult.LastTaskResult), severity.error);
						jobResult = executionResult.failure;
					}
					else if (_fsService.IsFileExists(job.resultsPath)) {
						// The task is in some other state but results exist, so the result is
						// derived from them as in FinishUpgrade.
						jobResult = await WriteLogMessagesAsync(job);
						_fsService.RemoveFile(job.resultsPath);
					}

					var patch = new GraphObject();
					patch.Set(ProductInstallationPropNames.Result, jobResult);
					patch.Set(ProductInstallationPropNames.ExecutionState, executionState.idle);
					patch.Set(ProductInstallationPropNames.StoppedDateTime, DateTime.UtcNow);
					await _requestService.UpdateNoResponseAsync(job.objectPath, patch, patch: true);
				}

				DeleteTempFiles(job);
			}
		}

		/// <summary>
		/// Writes update results message to update job
		/// </summary>
		private async Task<executionResult> WriteLogMessagesAsync(productInstallationJob job)
		{
			// Folds message severities into one result: any error sets failure, and it sticks; a
			// warning only downgrades success. Example: info, warning, error, warning gives
			// warning after the second message and failure from the third on.
			executionResult jobResult = executionResult.success;
			productUpdateResults[] productUpdateResults = null;

			bool resultsFileExist = !String.IsNullOrEmpty(job.resultsPath) && _fsService.IsFileExists(job.resultsPath);
			if (resultsFileExist) {
				try {
					// A read timeout thrown by ReadWhenAvailable or malformed JSON lands in the
					// catch below and becomes a single error message, so the job ends as failure.
					productUpdateResults = JsonConvert.DeserializeObject<productUpdateResults[]>(await ReadWhenAvailable(job.resultsPath));
				}
				catch(Exception err) {
					productUpdateResults = new[] { new productUpdateResults { severity = severity.error, text = err.Message } };
				}
			}

			// A missing file, a JSON null and an empty array all lead to the no-logs warning
			// message and a warning result.
			if (productUpdateResults != null && productUpdateResults.Any()) {
				foreach(var message in productUpdateResults) {
					await AddLogMessageAsync(job, message.text, message.severity);
					if (message.severity == severity.error) {
						jobResult = executionResult.failure;
					}
					else if (message.severity == severity.warning && jobResult != executionResult.failure) {
						jobResult = executionResult.warning;
					}
				}
			}
			else {
				await AddLogMessageAsync(job, Res.Messages.ProductUpdated_NoLogs, severity.warning);
				jobResult = executionResult.warning;
			}

			// The file is deleted only if it existed at the check above, and only after its
			// messages have been stored.
			if (resultsFileExist) {
				_fsService.RemoveFile(job.resultsPath);
			}

			return jobResult;
		}

		/// <summary>
		/// Tries to read results file for a some time until it's available
		/// </summary>
		private async Task<string> ReadWhenAvailable(string filePath)
		{
			var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(60)); // Timeout after 1 hour

			// Retries every 2 seconds while reading raises IOException, which includes a locked
			// file and, through FileNotFoundException, a missing one; that is about 1800 attempts.
			// Other exception types propagate at once. After the timeout it throws, and
			// WriteLogMessagesAsync turns that into an error message.
			while(!cts.IsCancellationRequested) {
				try {
					return await System.IO.File.ReadAllTextAsync(filePath);
				}
				catch (System.IO.IOException err) {
					_logger.Info($"Results file {filePath} cannot be read", err);
				}
				await Task.Delay(2000);
			}

			_logger.Error($"Results file {filePath} cannot be read for a long time");
			throw new Exception(Res.Errors.ProductUpdate_CannotGetResults);
		}

		/// <summary>
		/// Gets archived log archive for upgrade from job
		/// </summary>
		public async Task<(string logsArchive, System.IO.Stream archiveStream)> GetLogs(IRequestPath jobObjectPath)
		{
			// Only the archive path, the two versions and the start time are fetched, which is all
			// the download name needs.
			var job = await _requestService.GetAsync<productInstallationJob>(jobObjectPath.ToString(true),
				new[] { ProductInstallationPropNames.LogsArchivePath, ProductInstallationPropNames.FromVersion, ProductInstallationPropNames.ToVersion,
					ProductInstallationPropNames.StartedDateTime });

			if (!String.IsNullOrEmpty(job.logsArchivePath) && _fsService.IsFileExists(job.logsArchivePath)) {
				// Joins both versions and the start time (colons replaced by underscores) and
				// keeps the archive's extension, e.g. from 1.2.0 to 1.3.0 with a .zip archive
				// gives upgrade_from_1.2.0_to_1.3.0_ followed by the time and .zip.
				string fileName = $"upgrade_from_{job.fromVersion}_to_{job.toVersion}_{job.startedDateTime:yyyy-MM-dd HH_mm_ss}" +
					System.IO.Path.GetExtension(job.logsArchivePath);
				// Hands back an open file stream that this method never disposes, so the caller
				// must; an unset or missing archive yields (null, null).
				return (fileName, System.IO.File.OpenRead(job.logsArchivePath));
			}
			else {
				return (null, null);
			}
		}
		#region Helpers
		private async Task<productInstallationJob> FindCurrentlyRunningUpdateRecord(productUpdateSettings settings)
		{
			// The version string is embedded in quotes in the filter; ascending createdDateTime
			// order makes the oldest running record win when several match.
			QueryOption[] queryOptions = {
				new FilterOption(
					$"{ProductInstallationPropNames.FromVersion} eq '{settings.currentVersion}' and " +
					$"{ProductInstallationPropNames.ExecutionState} eq '{executionState.running}'"),
				new OrderOption(ProductInstallationPropNames.CreatedDateTime, ascending: true)
			};

			return await _requestService.SearchFirstAsync<productInstallationJob>(GraphPath.Build(GraphPath.ProductUpdateSettings,
				"cyverex.graph.productUpdateSettings", "installationHistory"), null, queryOptions);
		}

		private async Task<productInstallationJob> CreateInstallationHistoryRecord(string name,
			string fromVersion, string toVersion, executionState state = executionState.none, executionResult result = executionResult.none)
		{
			// Each record gets a new GUID id and the current UTC time for created, modified and
			// started; the created object returned by the service supplies the objectPath that
			// later patches and messages address.
			var patch = new productInstallationJob {
				id = Guid.NewGuid().ToString(),
				builtIn = true,
				createdDateTime = DateTime.UtcNow,
				lastModifiedDateTime = DateTime.UtcNow,
				startedDateTime = DateTime.UtcNow,
				result = result,
				executionState = state,
				name = name,
				fromVersion = fromVersion,
				toVersion = toVersion,
				componentId = "94879ed3-98d2-4769-8be2-1d24abf97179"
			};

			return await _requestService.CreateAsync<productInstallationJob>(GraphPath.Build(GraphPath.ProductUpdateSettings,
				"cyverex.graph.productUpdateSettings", "installationHistory"), patch);
		}

		private async Task AddLogMessageAsync(productInstallationJob job, string message, severity severity = severity.informational)
		{
			// Messages are created under the job's messages collection and also carry the job id;
			// severity defaults to informational.
			var logLine = new productInstallationMessage {
				id = Guid.NewGuid().ToString(),
				builtIn = true,
				createdDateTime = DateTime.UtcNow,
				lastModifiedDateTime = DateTime.UtcNow,
				message = message,
				severity = severity,
				jobId = job.id
			};

			await _requestService.CreateAsync(GraphPath.Build(job.objectPath, ProductInstallationPropNames.Messages), logLine);
		}
		#endregion
	}

    /// <summary>
    /// Product installation history object propperty names
    /// </summary>
    public class ProductInstallationPropNames
    {
        /// <summary>
        /// toVersion
        /// </summary>
        public const string ToVersion = "toVersion";

        /// <summary>
        /// resultsPath
        /// </summary>
        public const string ResultsPath = "resultsPath";

        /// <summary>
        /// logsArchivePath
        /// </summary>
        public const string LogsArchivePath = "logsArchivePath";

        /// <summary>
        /// workFolder
        /// </summary>
        public const string WorkFolder = "workFolder";

        /// <summary>
        /// stoppedDateTime
        /// </summary>
        public const string StoppedDateTime = "stoppedDateTime";

        /// <summary>
        /// startedDateTime
        /// </summary>
        public const string StartedDateTime = "startedDateTime";

        /// <summary>
        /// result
        /// </summary>
        public const string Result = "result";

        /// <summary>
        /// createdDateTime
        /// </summary>
        public const string CreatedDateTime = "createdDateTime";

        /// <summary>
        /// fromVersion
        /// </summary>
        public const string FromVersion = "fromVersion";

        /// <summary>
        /// componentId
        /// </summary>
        public const string ComponentId = "componentId";

        /// <summary>
        /// messages
        /// </summary>
        public const string Messages = "messages";

        /// <summary>
        /// executionState
        /// </summary>
        public const string ExecutionState = "executionState";
    }
}
