/*
 * Builds a diagnostic zip that bundles application log files, collected agent logs and JSON
 * snapshots of installation metadata and configuration, and also finds or prunes earlier zips.
 * CreateAsync opens the archive through a retry policy and copies the log files into it. It then
 * asks the database metadata, schema and request services for data, serializes each snapshot with
 * the graph serializer and writes it as its own entry. Each snapshot builder catches its own
 * exceptions and returns null, and CreateZipEntry skips null bodies, so one failing source leaves
 * out only its entry. After the archive is closed, older zips matching the same name pattern can
 * be deleted, keeping the newest.
 */
using System.Linq;
using System.Reflection;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Logging.Contracts.Settings;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using Microsoft.Extensions.Primitives;
using Polly;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.IO.Compression;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Logging
{
    public class LogPackage : ILogPackage
    {
        private readonly ILog log;
        private readonly IRequestService requestService;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly IDatabaseSchema databaseSchema;
        private readonly IGraphSerializer jsonSerializer;
        /// <summary>
        /// Shared by all instances: on an IOException the zip creation is tried once more after one
        /// second. Because the lambda rebuilds the name with a second-resolution timestamp, the
        /// retry normally uses a new file name, which helps when a zip with the same name already
        /// exists.
        /// </summary>
        private static Polly.Policy retryZipPolicy = Polly.Policy
            .Handle<IOException>()
            .WaitAndRetry([TimeSpan.FromSeconds(1)]);

        public LogPackage(IRequestService requestService, IDatabaseMetadata databaseMetadata, IDatabaseSchema databaseSchema, IGraphSerializer jsonSerializer, ILog log)
        {
            this.log = log;
            this.requestService = requestService;
            this.databaseMetadata = databaseMetadata;
            this.databaseSchema = databaseSchema;
            this.jsonSerializer = jsonSerializer;
        }

        /// <summary>
        /// Creates a zip from the log files in the specified folder,
        /// plus meta json files
        /// </summary>
        /// <param name="logFolderPath">The path of the logging directory. Can be custom, but is usually the local app-wide directory one.</param>
        /// <param name="namePrefix">Prefix for the log file prefix</param>
        /// <param name="targetPath">The path where the zip will be stored.</param>
        /// <param name="deletePrevious">Delete previous collected logs</param>
        /// <returns>The path of the created zip</returns>
        public async Task<string> CreateAsync(string logFolderPath, string? namePrefix, string targetPath, bool deletePrevious)
        {
            // Turns the prefix into a name segment, e.g. "site" becomes "site_", while null or ""
            // adds nothing.
            namePrefix = string.IsNullOrEmpty(namePrefix) ? string.Empty : namePrefix + "_";

            (string zipPath, ZipArchive archive) = retryZipPolicy.Execute(() =>
            {
                // The "GuardianLog_" segment and the ".zip" extension must stay, because
                // GetLastAsync and DeleteCollectedLogs find archives with the pattern
                // "*GuardianLog_*.zip".
                string name = $"{namePrefix}GuardianLog_{databaseMetadata.GetInstallationId()}_{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip";
                // A null targetPath stores the zip in the log folder. GetLastAsync and
                // DeleteCollectedLogs only look in the log folder, so zips written elsewhere are
                // neither returned nor pruned by them.
                string path = Path.Combine(targetPath ?? logFolderPath, name);
                return (path, ZipFile.Open(path, ZipArchiveMode.Create));
            });

            // Disposing the archive writes out the finished zip, so every entry, including the
            // awaited metadata, must be added inside this block.
            using (archive)
            {
                // Loggings
                var sourceDir = new DirectoryInfo(logFolderPath);
                // Only top-level files whose names start with the default log file name and end in
                // ".log" are included. The enumeration is lazy, so the Count call walks the
                // directory separately from the loop.
                var logFiles = sourceDir.EnumerateFiles(LoggerSettings.DefaultFileName + "*.log");
                log.Error($"Path: {logFolderPath} Logs: {logFiles.Count()}");
                foreach (var file in logFiles)
                {
                    // Main log files go to the root of the zip under their plain file names.
                    archive.CreateEntryFromFile(file.FullName, Path.GetFileName(file.FullName), CompressionLevel.Optimal);
                }

                // Local helper that shares the open archive and searches subfolders recursively.
                // Each entry is named after its parent folder plus its file name, e.g.
                // "...\host1\agent.log" becomes "host1\agent.log". A file lying directly in
                // dirPath gets dirPath's own folder name as its prefix.
                void AddAgentLog(string dirPath, string pattern)
                {
                    var sourceDir = new DirectoryInfo(dirPath);
                    log.Info("Enum directory " + dirPath + "\\" + pattern);

                    foreach (var logFile in sourceDir.EnumerateFiles(pattern, new EnumerationOptions() { RecurseSubdirectories = true }))
                    {
                        log.Info($"Agent log archive path: {logFile.FullName}");

                        var archivePath = Path.Combine(Path.GetFileName(Path.GetDirectoryName(logFile.FullName)), Path.GetFileName(logFile.FullName));
                        archive.CreateEntryFromFile(logFile.FullName, archivePath, CompressionLevel.Optimal);
                    }
                }

                var dirPath = Path.Combine(logFolderPath, LoggerSettings.CollectedAgentLogDirectory);

                // Agent logs are optional; without the collected-agent folder the zip holds only
                // the main logs and metadata.
                if (Directory.Exists(dirPath))
                {
                    AddAgentLog(dirPath, "*.zip");
                    AddAgentLog(dirPath, "*.log");
                }

                // Installation meta
                CreateZipEntry(archive, "meta.json", await BuildMainMetaFileAsync());
                CreateZipEntry(archive, "systems.json", await BuildSystemsMetaFileAsync());
                // Each configuration file is the full search result for one graph path, wrapped
                // under the given name.
                CreateZipEntry(archive, "azuresync.json", await BuildConfigMetaFileAsync(GraphPath.SyncServers, "AzureSync"));
                CreateZipEntry(archive, "jobs.json", await BuildConfigMetaFileAsync(GraphPath.Jobs, "Jobs"));
                CreateZipEntry(archive, "retention.json", await BuildConfigMetaFileAsync(GraphPath.RetentionRules, "Rules"));
                CreateZipEntry(archive, "alertRules.json", await BuildConfigMetaFileAsync(GraphPath.AlertRules, "AlertRules"));
                CreateZipEntry(archive, "connectors.json", await BuildConfigMetaFileAsync(GraphPath.AlertConnectors, "Connectors"));
                CreateZipEntry(archive, "admins.json", await BuildConfigMetaFileAsync(GraphPath.Admins, "Admins"));
            }

            // This runs after the archive is closed. keepLast = 1 keeps the zip with the newest
            // creation time, which is the one just created when it was written to the log folder.
            if (deletePrevious)
            {
                DeleteCollectedLogs(logFolderPath, 1);
            }

            return zipPath;
        }

        /// <summary>
        /// Gets last log archive
        /// </summary>
        /// <param name="logFolderPath">The path of the logging directory. Can be custom, but is usually the local app-wide directory one.</param>
        /// <returns>The path of the most recent zip, or null if there is none</returns>
        public Task<string?> GetLastAsync(string logFolderPath)
        {
            // This completes synchronously. Zips are ranked by file creation time rather than by
            // the timestamp in the name, and the result is null when none match.
            return Task.FromResult(new DirectoryInfo(logFolderPath)
                .EnumerateFiles("*GuardianLog_*.zip")
                .OrderByDescending(z => z.CreationTimeUtc)
                .FirstOrDefault()?.FullName);
        }

        /// <summary>
        /// A null body adds no entry at all, not an empty one. The writer is disposed before the
        /// entry stream, which flushes the text into the entry.
        /// </summary>
        private void CreateZipEntry(ZipArchive archive, string name, string? body)
        {
            if (body == null) return;
            using var stream = archive.CreateEntry(name).Open();
            using var writer = new StreamWriter(stream);
            writer.Write(body);
        }

        /// <summary>
        /// Every zip except the keepLast newest by creation time is deleted. A file that cannot be
        /// deleted is logged as a warning, and the loop carries on with the rest.
        /// </summary>
        private void DeleteCollectedLogs(string logFolderPath, int keepLast)
        {
            var dir = new DirectoryInfo(logFolderPath);

            var toDelete = dir.EnumerateFiles("*GuardianLog_*.zip")
                .OrderByDescending(z => z.CreationTimeUtc).Skip(keepLast);

            foreach (var file in toDelete)
            {
                try
                {
                    File.Delete(file.FullName);
                }
                catch (Exception ex)
                {
                    log.Warn("Failed to delete collected file " + file.Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds meta.json from the installation id and date, the version of the executing
        /// assembly, database size and version, and the table and index lists. Any exception is
        /// logged and yields null.
        /// </summary>
        private async Task<string?> BuildMainMetaFileAsync()
        {
            try
            {
                var metaFile = new GraphObject();
                metaFile.Set("Id", databaseMetadata.GetInstallationId());
                metaFile.Set("Created", databaseMetadata.GetInstallationDateTime());
                metaFile.Set("Version", Assembly.GetExecutingAssembly().GetName().Version);

                // Database info
                var dbSize = await databaseMetadata.GetDatabaseSizeAsync();

                metaFile.Set("DbSize", dbSize.RowsAllocated);
                metaFile.Set("DbLogsSize", dbSize.LogsAllocated);
                metaFile.Set("DbVersion", databaseMetadata.GetDatabaseVersion());

                // Database schema
                #region Extended later
                var tables = await databaseSchema.GetTablesAsync();
                var indexes = await databaseSchema.GetIndexesAsync();

                // Tables and indexes are stored as their ToString text, not as structured objects.
                metaFile.Set("Tables", tables.Select(t => t.ToString()));
                metaFile.Set("Indexes", indexes.Select(t => t.ToString()));
                #endregion

                return jsonSerializer.Serialize(metaFile, true);
            }
            catch (Exception ex)
            {
                log.Warn("Failed to build log metadata: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds systems.json. Every managed system is copied into a new graph object, and its
        /// credentials, with secret fields removed, are attached. The matching counters from
        /// GetSystemCountersAsync are also added.
        /// </summary>
        private async Task<string?> BuildSystemsMetaFileAsync()
        {
            try
            {
                var metaFile = new GraphObject();

                var systemCounters = await GetSystemCountersAsync();

                var systemItems = new List<GraphObject>();

                var systems = await requestService.SearchAllAsync(GraphPath.ManagedSystems);

                foreach (var system in systems)
                {
                    var metaItem = new GraphObject(system);
                    systemItems.Add(metaItem);

                    // Create a nice account object
                    if (system.GetObjectType() == "cyverex.graph.managedPartition")
                    {
                        var account = await requestService.TryGetAsync([system.GetObjectPath(), "credential"]);
                        
                        // A partition without a credential simply gets no Account property.
                        if (account is not null)
                        {
                            account.Remove(nameof(passwordCredential.password));
                            metaItem.Set("Account", account);
                        }
                    }
                    else
                    {
                        var accounts = await requestService.SearchAllAsync([system.GetObjectPath(), "credentials"]);

                        foreach (var account in accounts)
                        {
                            account.Remove(nameof(passwordCredential.password));
                            account.Remove(nameof(tokenCredential.refreshToken));
                        }

                        metaItem.Set("Accounts", accounts);
                    }
                    // Create a nice counters object for the system
                    var counters = systemCounters.FirstOrDefault(item => item.systemId.IsIdEqual(system.GetId()));

                    if (counters is not null)
                    {
                        var counterValues = new GraphObject();

                        // Counters is attached before it is filled, so a match with no values
                        // still shows up as an empty object.
                        metaItem.Set("Counters", counterValues);

                        var values = counters.GetAsGraphCollection(nameof(counters.objects));

                        if (values is not null && values.Any())
                        {
                            foreach (var value in values)
                            {
                                // Turns the counter list into name-to-count pairs, e.g. entries
                                // {name: "files", count: 12} become "files": 12.
                                counterValues.Set(value.Get<string>(nameof(longCounterValue.name), null), value.Get(nameof(longCounterValue.count)));
                            }
                        }
                    }
                }

                metaFile.Set("Systems", systemItems);

                return jsonSerializer.Serialize(metaFile, true);
            }
            catch (Exception ex)
            {
                log.Warn("Failed to build log metadata: " + ex.Message);
            }

            return null;
        }

        private async Task<string?> BuildConfigMetaFileAsync(string path, string name)
        {
            try
            {
                var response = await requestService.SearchAllAsync(path);

                //The graph expects object to be named after the "type" of the object, to indicate a collection type
                //We will thus override the name with the desired name
                var container = new GraphObject();
                container.Set(name, response);

                return jsonSerializer.Serialize(container, true);
            }
            catch (Exception ex)
            {
                // On failure the entry for this configuration is left out. The name in the message
                // identifies which one.
                log.Warn("Failed to build log metadata " + name + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads the first protected-items counter, which matches the filter, and converts its
        /// per-system collection into typed items. A failed request or a missing counter gives an
        /// empty array, so systems.json is still built without counters.
        /// </summary>
        private async Task<IEnumerable<managedSystemObjects>> GetSystemCountersAsync()
        {
            try
            {
                var queryOption = new FilterOption("objectType eq 'cyverex.graph.protectedItemsCounter'");

                var counters = await requestService.SearchFirstAsync(GraphPath.Counters, null, [queryOption]);
                var systemObjects = counters?.GetAsGraphCollection(nameof(protectedItemsCounter.objectsPerSystem));

                if (systemObjects is not null && systemObjects.Any())
                {
                    return systemObjects.Select(item => item.ToDerivedType<managedSystemObjects>()).ToArray();
                }
            }
            catch (Exception ex)
            {
                log.Warn("Failed to retrieve system counters", ex);
            }

            return Array.Empty<managedSystemObjects>();
        }
    }
}
