/*
 * Keeps a local plugin manifest in step with a remote copy and runs the plugins it lists.
 * StartPluginsAsync reads the manifest file, starts its plugins through PluginsKeeper, tells the
 * listener about them, and writes the file back. That write also starts a ScheduledActivity that
 * runs update checks. Each check reads the local file again and downloads the manifest from its
 * Source. If the downloaded version is higher, plugins are removed, upgraded or added by comparing
 * the two plugin sets. Each package is downloaded, its SHA-256 checksum is checked, and it is
 * unpacked. Restart, invoke and variable updates take the schedule's SyncObject lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.Plugins.Common;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Cyverex.Plugins.Loader
{
    public class PluginMonitor : IDisposable, IPluginMonitor
    {
        /// <summary>
        /// Matches a dotted number such as "1.2" in a URL's last path segment.
        /// PreventCachingIfNeeded leaves such URLs unchanged.
        /// </summary>
        private static Regex versionRegex = new Regex(@"\d+\.\d+");
        /// <summary>
        /// Finds an existing do_not_cache parameter after '?' or '&amp;', with or without a value.
        /// Group 1 covers the name and value, so only that part is replaced.
        /// </summary>
        private static Regex paramRegex = new Regex(@"[&?](do_not_cache(?:=[^&]*|))(?:&|$)");

        private string _manifestFile;
        /// <summary>
        /// Created only in StartPluginsAsync. Dispose, CheckUpdateAsync, RestartPluginAsync and
        /// InvokePluginMethodAsync need that call to have run first.
        /// </summary>
        private ScheduledActivity _updateSchedule;
        private readonly IServices _services = new Services();
        private readonly IFileSystem _fileSystem = new FileSystem();
        private readonly ILog _logger;
        private readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
        /// <summary>
        /// Set only by UpdateContent. It holds the manifest last read by a check or last written to
        /// disk.
        /// </summary>
        private ManifestContent _content;
        private readonly PluginsKeeper _activePlugins;
        private string _pluginsPath;
        private readonly NotificationsListenerWrapper _notificationListener;
        /// <summary>
        /// Sent to listeners as the DownloadError details when the remote manifest returns 404.
        /// </summary>
        private const string NoNewBinariesMessage = "New updates are not available yet. Please try later.";
        private const string DontCacheParameter = "do_not_cache";

        [Obsolete("IPluginMonitorListener interface must not be used by the clients")]
        public PluginMonitor(IPluginMonitorListener notificationListener = null, ILog logger = null) :
            this(new NotificationsListenerWrapper(notificationListener, logger), logger)
        {
        }

        public PluginMonitor(IPluginMonitorListener2 notificationListener, ILog logger) :
            this(new NotificationsListenerWrapper(notificationListener, logger), logger)
        {
        }

        /// <summary>
        /// Both public constructors end here. A null logger is replaced by a log4net logger for
        /// this type.
        /// </summary>
        private PluginMonitor(
            NotificationsListenerWrapper notificationListener,
            ILog logger)
        {
            _notificationListener = notificationListener;
            _logger = logger ?? LogManager.GetLogger(typeof(PluginMonitor));
            _activePlugins = new PluginsKeeper { Log = _logger };
        }

        /// <summary>
        /// Interval is given in seconds and the schedule takes milliseconds, so 300 becomes 300000.
        /// </summary>
        private void UpdateContent(ManifestContent content)
        {
            _content = content;
            _updateSchedule.Interval = content.Interval * 1000;
            _updateSchedule.Start();
        }

        public async Task StartPluginsAsync(string manifestFile, string pluginsPath)
        {
            _manifestFile = manifestFile;
            // An empty or null pluginsPath falls back to the manifest's folder, so
            // "C:\app\manifest.json" gives "C:\app". This must be set before ReadManifestAsync,
            // because relative target paths are resolved against it.
            _pluginsPath = string.IsNullOrEmpty(pluginsPath) ? Path.GetDirectoryName(_manifestFile) : pluginsPath;
            _updateSchedule = new ScheduledActivity(CheckUpdatesSafeAsync) { InvokeOnStart = false };

            CleanupOldFiles(_pluginsPath);
            var manifestContent = await ReadManifestAsync();
            // Every plugin is started before the listener hears of any of them.
            _activePlugins.StartNew(manifestContent.Plugins);
            await NotifyConfigurationUpdateAsync(manifestContent, updated: true);
            foreach (var plugin in manifestContent.Plugins)
            {
                await NotifyPluginUpdateAsync(plugin.Key, PluginUpdateKind.Init, plugin.Value);
            }

            // Writing the manifest back also calls UpdateContent, which sets _content and starts
            // the update schedule.
            await PersistContent(manifestContent);
        }

        /// <summary>
        /// The handle is registered with the keeper, and its calls come back to RestartPluginAsync
        /// and InvokePluginMethodAsync.
        /// </summary>
        public IConfiguredPlugin ConfigurePlugin(string pluginName)
        {
            var configured = new ConfiguredPlugin(this, pluginName);
            _activePlugins.Configure(pluginName, configured);
            return configured;
        }

        /// <summary>
        /// Each scheduled check is framed by Started and Finished. Errors are logged and swallowed,
        /// so Finished is still sent.
        /// </summary>
        private async Task CheckUpdatesSafeAsync()
        {
            await NotifyUpdateOperation(updateOperationKind.Started);
            try
            {
                var updated = await CheckUpdatesAsync();
                // _content is now either the newly saved manifest or, when nothing was newer, the
                // local file read again.
                await NotifyConfigurationUpdateAsync(_content, updated);
            }
            catch (Exception ex)
            {
                _logger.Warn("Plugins: Failed getting manifest updates for " + _manifestFile, ex);
            }
            await NotifyUpdateOperation(updateOperationKind.Finished);
        }

        private async Task NotifyUpdateOperation(updateOperationKind kind, string details = null)
        {
            // A snapshot of the current names is taken, and each plugin gets its own notification.
            foreach (var plugin in _content.Plugins.Keys.ToArray())
            {
                await _notificationListener.OnUpdateOperation(plugin, kind, details);
            }
        }

        private async Task<bool> CheckUpdatesAsync()
        {
            _logger.Info("Plugins: Check for plugin updates");
            // This also sets _content again from the file on disk.
            var newContent = await DownloadNewManifestAsync();

            // An equal version counts as no update, and nothing is written.
            if (newContent.Version <= _content.Version)
                return false;

            _logger.Info("Plugins: Need update components");

            // This copy becomes the new plugin set. Entries stay unless they are removed or
            // replaced below.
            var currentPlugins = _content.Plugins.ToDictionary(x => x.Key, x => x.Value);
            var newPlugins = newContent.Plugins;

            // Example: current {A 1.0, B 1.0} and new {B 1.1, C 1.0} give remove A, upgrade B,
            // start C. A plugin in both sets whose new version is not higher keeps its current
            // description and ETag.
            var toRemove = currentPlugins.Keys.Except(newPlugins.Keys).ToArray();
            var toStart = newPlugins.Where(x => !currentPlugins.Keys.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            var toUpgrade = currentPlugins.Keys.Intersect(newPlugins.Keys).Where(x => currentPlugins[x].Version < newPlugins[x].Version).ToDictionary(x => x, x => newPlugins[x]);

            foreach (var plugin in toRemove)
            {
                _logger.Info("Plugins: Removed plugin " + plugin);
                _activePlugins.Stop(plugin);
                currentPlugins.Remove(plugin);
                await NotifyPluginUpdateAsync(plugin, PluginUpdateKind.Removed, null);
            }

            foreach (var plugin in toUpgrade)
            {
                _logger.Info("Plugins: Implementation changed for " + plugin.Key + ". Reloading...");
                var name = plugin.Key;
                var descr = plugin.Value;

                try
                {
                    // The running plugin is stopped before its files are replaced. The old ETag is
                    // sent so an unchanged package gives 304 and is not unpacked again.
                    _activePlugins.Stop(name);
                    (descr.DownloadedPackagePath, descr.ETag) = await DownloadAndExtract(name, descr.Source, descr.Checksum, descr.PathInSource, descr.ExpandedTargetPath, currentPlugins[name].ETag);
                    _activePlugins.StartNew(name, descr);
                    // The description is replaced only after a successful restart. On failure the
                    // old one stays in the set.
                    currentPlugins[name] = descr;
                    await NotifyPluginUpdateAsync(name, PluginUpdateKind.Updated, descr);
                }
                catch (Exception ex)
                {
                    // The saved manifest keeps the old version, so the next check still sees the
                    // remote one as newer and tries the whole comparison again.
                    newContent.Version = _content.Version;
                    _logger.Warn("Plugins: Failed updating plugin " + plugin.Key, ex);
                }
            }

            foreach (var plugin in toStart)
            {
                _logger.Info("Plugins: Download and start new " + plugin.Key);

                var name = plugin.Key;
                var descr = plugin.Value;
                // No previous ETag is sent, so a new plugin's package is always downloaded.
                try
                {
                    (descr.DownloadedPackagePath, descr.ETag) = await DownloadAndExtract(name, descr.Source, descr.Checksum, descr.PathInSource, descr.ExpandedTargetPath);
                    _activePlugins.StartNew(name, descr);
                    currentPlugins[name] = descr;
                    await NotifyPluginUpdateAsync(name, PluginUpdateKind.Added, descr);
                }
                catch (Exception ex)
                {
                    newContent.Version = _content.Version;
                    _logger.Warn("Plugins: Failed starting new plugin " + plugin.Key, ex);
                }
            }

            // The merged set is saved with case-insensitive keys. The method reports true even if
            // some plugins failed.
            newContent.Plugins = new ConcurrentDictionary<string, PluginDescription>(currentPlugins, StringComparer.InvariantCultureIgnoreCase);
            await PersistContent(newContent);
            return true;
        }

        private async Task PersistContent(ManifestContent content)
        {
            // Names are written in camelCase and ignored fields are left out. ETag is saved so the
            // next upgrade can send it.
            var newContentJson = JsonConvert.SerializeObject(content, Formatting.Indented, _jsonSettings);
            using (var stream = new StreamWriter(_manifestFile, false, Encoding.UTF8))
            {
                await stream.WriteAsync(newContentJson);
            }

            // Called after the write, so _content and the schedule interval match the file.
            UpdateContent(content);
        }

        private async Task<ManifestContent> DownloadNewManifestAsync()
        {
            try
            {
                // Reading the local file first means edits to its Source or Interval take effect
                // before the download.
                UpdateContent(await ReadManifestAsync());

                // A query value is added to avoid cached copies of the manifest.
                var url = PreventCachingIfNeeded(_content.Source);
                var str = await _services.Downloader.LoadTextContentAsync(url);
                return DeserializeManifest(str);
            }
            catch (HttpErrorStatusCodeException ex) when (ex.ErrorStatusCode == HttpStatusCode.NotFound)
            {
                // Both catch branches notify the listener and rethrow, so the caller logs the
                // failure and the check ends.
                _logger.Warn("Plugins: Failed checking maniffest at " + _content.Source, ex);
                await NotifyUpdateOperation(updateOperationKind.DownloadError, NoNewBinariesMessage);
                throw;
            }
            catch (Exception ex)
            {
                await NotifyUpdateOperation(updateOperationKind.DownloadError, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Every manifest read goes through here, so ExpandedTargetPath is always filled in.
        /// </summary>
        private ManifestContent DeserializeManifest(string contentJson)
        {
            var content = JsonConvert.DeserializeObject<ManifestContent>(contentJson);
            AdjustPathReferences(content);
            return content;
        }

        private void AdjustPathReferences(ManifestContent content)
        {
            foreach (var plugin in content.Plugins)
            {
                // Example: key "Foo", no TargetPath and plugins path "C:\p" give "C:\p\Foo". A
                // rooted expanded path is used as it is.
                var targetPath = plugin.Value.TargetPath ?? plugin.Key;
                targetPath = ExpandEnvironmentVariables(targetPath);

                plugin.Value.ExpandedTargetPath = Path.IsPathRooted(targetPath) ? targetPath : Path.Combine(_pluginsPath, targetPath);
            }
        }

        /// <summary>
        /// Repeats expansion until the text stops changing, for at most five passes. Example: if
        /// A="%B%\x" and B="C:\d", then "%A%" becomes "%B%\x" and then "C:\d\x". A third pass sees
        /// no change and returns.
        /// </summary>
        private string ExpandEnvironmentVariables(string path)
        {
            // Sometimes expanding environment variables one time is not enough
            for (var i=0; i<5; i++)
            {
                var expanded = Environment.ExpandEnvironmentVariables(path);
                if (expanded == path)
                    return expanded;

                path = expanded;
            }
            return path;
        }

        private async Task<ManifestContent> ReadManifestAsync()
        {
            using (var stream = new StreamReader(_manifestFile, Encoding.UTF8))
            {
                var str = await stream.ReadToEndAsync();
                return DeserializeManifest(str);
            }
        }
        
        /// <summary>
        /// LastUpdateTime is the manifest file's write time, and LastCheckUpdateTime is now.
        /// </summary>
        private async Task NotifyConfigurationUpdateAsync(ManifestContent content, bool updated)
        {
            await _notificationListener.OnConfigurationUpdateAsync(new ConfigurationUpdateData(content)
            {
                LastUpdateTime = _fileSystem.GetLastWriteTimeUtc(_manifestFile),
                LastCheckUpdateTime = DateTime.UtcNow,
                Updated = updated
            });
        }

        internal async Task RestartPluginAsync(string pluginName)
        {
            // Holds the lock that InvokePluginMethodAsync and SetVariableAsync also take, so these
            // do not overlap.
            using (await _updateSchedule.SyncObject.LockAsync())
            {
                // A name missing from the manifest is only logged, and nothing is restarted.
                if (_content.Plugins.TryGetValue(pluginName, out var descr))
                {
                    _activePlugins.Stop(pluginName);
                    _activePlugins.StartNew(pluginName, descr);
                }
                else
                {
                    _logger.Warn($"Plugins: Plugin '{pluginName}' was not found and cannot be restarted");
                }
            }
        }

        /// <summary>
        /// The name must be in the current manifest before the keeper is asked to call the method.
        /// </summary>
        internal async Task InvokePluginMethodAsync(string pluginName, string method, params object[] args)
        {
            using (await _updateSchedule.SyncObject.LockAsync())
            {
                if (_content.Plugins.TryGetValue(pluginName, out var descr))
                {
                    _activePlugins.Invoke(pluginName, method, args);
                }
                else
                {
                    _logger.Warn($"Plugins: Plugin '{pluginName}' was not found and method cannot be invoked");
                }
            }
        }

        /// <summary>
        /// Asks the schedule to run now and returns without waiting for the check.
        /// </summary>
        public async Task CheckUpdateAsync()
        {
            _updateSchedule.RunNow();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns the path of the download and the ETag to keep. A 304 response gives (null,
        /// oldETag) and nothing is unpacked.
        /// </summary>
        private async Task<(string, string)> DownloadAndExtract(
            string plugin, string source, string checksum, string pathInZip, string path, string oldETag = null)
        {
            const string dllsSubDir = "dlls";
            const int tryGetMaxCount = 10;
            const int checkExistsMaxCount = 10;

            // Used only if the first try fails before the downloader returns its own temporary
            // file.
            var tempFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            _logger.Info($"Plugins: Downloading {source} ...");

            var newETag = default(string);
            var tryGetNo = 1;
            // Makes up to 10 tries, waiting 300 ms, 600 ms and so on up to 2700 ms between them.
            // The tenth failure is not caught, so it reaches the caller.
            while (true)
            {
                try
                {
                    (tempFileName, newETag) = await _services.Downloader.DownloadToTempFileAsync(source, oldETag);

                    _logger.Info($"Plugins: Checking integrity for {source} ...");
                    var actualChecksum = await GetFileChecksum(tempFileName);
                    // The comparison is exact and case-sensitive against the uppercase hex from
                    // GetFileChecksum.
                    if (actualChecksum != checksum)
                        throw new Exception($"Plugins: Checksum does not match for {source}");

                    _logger.Info($"Plugins: Extracting {source} ...");
                    ExtractZipContents(tempFileName, pathInZip, path, plugin);
                    _logger.Info($"Plugins: Done starting {source}");
                    DeleteFileSilently(tempFileName);
                    return (tempFileName, newETag);
                }
                catch (HttpErrorStatusCodeException ex) when (ex.ErrorStatusCode == HttpStatusCode.NotModified)
                {
                    // Caught before the general retry, so a 304 response is not retried.
                    return (null, oldETag);
                }
                catch (Exception ex) when (tryGetNo < tryGetMaxCount)
                {
                    DeleteFileSilently(tempFileName);
                    _logger.Warn($"Plugins: Failed {ex.GetType().Name} {tryGetNo} times in GetAsync {source}: {ex.Message}", ex);
                    await Task.Delay(300 * tryGetNo);
                    tryGetNo++;
                    continue;
                }

            }
            // Example with PathInSource "bin/": entry "bin/dlls/a.dll" goes to
            // "<install>/dlls/a.dll", and "bin/conf/x.json" goes to "<install>/conf/x.json".
            // Entries outside the prefix are skipped.
            void ExtractZipContents(string zipFile, string pathToExtract, string installPath, string pluginName)
            {
                var dllDir = _fileSystem.Combine(installPath, dllsSubDir);

                using (var archive = _fileSystem.OpenZipAsArchive(zipFile, ZipArchiveMode.Read, true))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries have an empty Name and are skipped.
                        if (entry.Name.Length == 0)
                            continue;

                        var entryPath = entry.FullName.TrimStart('/');
                        if (Path.IsPathRooted(pathToExtract))
                            throw new Exception($"Plugin '{pluginName}' descriptor: PathInSource must be relative");

                        if (!entryPath.StartsWith(pathToExtract, StringComparison.InvariantCultureIgnoreCase))
                            continue;

                        if (!Path.IsPathRooted(installPath))
                            throw new Exception($"Plugin '{pluginName}' descriptor: TargetPath must be absolute");

                        var relativePath = (string.IsNullOrEmpty(pathToExtract)) ? entryPath : entryPath.Substring(pathToExtract.Length);

                        var fileName = Path.GetFileName(relativePath);
                        // Cuts the file name off, leaving the folder part with its trailing '/'.
                        entryPath = relativePath.Substring(0, relativePath.Length - fileName.Length);

                        if (entryPath.StartsWith(dllsSubDir + '/', StringComparison.InvariantCultureIgnoreCase))
                        {
                            entryPath = entryPath.Substring(dllsSubDir.Length + 1);
                            ExtractEntryToPath(entry, fileName, entryPath, dllDir);
                        }
                        else
                        {
                            ExtractEntryToPath(entry, fileName, entryPath, installPath);
                        }
                    }
                }
            }

            void ExtractEntryToPath(ZipArchiveEntry entry, string fileName, string relativePath, string installPath)
            {
                // Rejects entries whose final path is the install folder itself or lies outside
                // it. For example, "../x.dll" gives a relative path starting with "..".
                var fullInstallPath = Path.GetFullPath(installPath);
                var fullTargetFile = Path.GetFullPath(_fileSystem.Combine(_fileSystem.Combine(installPath, relativePath), fileName));
                var pathFromInstall = Path.GetRelativePath(fullInstallPath, fullTargetFile);
                if (pathFromInstall == "." ||
                    pathFromInstall == ".." ||
                    pathFromInstall.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                    pathFromInstall.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) ||
                    Path.IsPathRooted(pathFromInstall))
                    throw new Exception($"Plugins: Entry {entry.FullName} points outside of {installPath}");

                // The write is tried up to 10 times, blocking the thread for 300·n ms between
                // tries. The tenth failure reaches DownloadAndExtract, which then retries the
                // whole download.
                for (var tryExistsNo = 1; true; tryExistsNo += 1)
                {
                    try
                    {
                        var targetPath = _fileSystem.Combine(installPath, relativePath);
                        var targetFile = _fileSystem.Combine(targetPath, fileName);

                        using (var targetStream = _fileSystem.OpenWriteTry(targetFile))
                        using (var sourceStream = entry.Open())
                        {
                            sourceStream.CopyTo(targetStream);
                        }

                        break;
                    }
                    catch (Exception ex) when (tryExistsNo < checkExistsMaxCount)
                    {
                        _logger.Warn($"Plugins: Failed {ex.GetType().Name} {tryExistsNo} times in {nameof(ExtractEntryToPath)} {entry.FullName}: {ex.Message}", ex);
                        
                        Thread.Sleep(300 * tryExistsNo);
                    }
                }
            }
        }

        /// <summary>
        /// Failures are logged and never stop startup.
        /// </summary>
        private void CleanupOldFiles(string path)
        {
            try
            {
                foreach (var file in _services.FileSystem.FindFiles(path, ".old-*-*", true))
                {
                    DeleteFileSilently(file);
                }
            }
            catch
            {
                _logger.Warn("Plugins: Failed deleting old files");
            }
        }

        /// <summary>
        /// Missing files are ignored, and delete errors are only logged.
        /// </summary>
        private void DeleteFileSilently(string path)
        {
            try
            {
                if (_fileSystem.FileExists(path))
                    _fileSystem.DeleteFile(path);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Plugins: Failed to delete temp file {path}", ex);
            }
        }

        /// <summary>
        /// BitConverter gives uppercase pairs joined by dashes, such as bytes AB 01 giving "AB-01".
        /// Removing the dashes gives "AB01", so manifest checksums must use uppercase hex.
        /// </summary>
        private async Task<string> GetFileChecksum(string path)
        {
            using (var hasher = SHA256.Create())
            {
                using (var stream = _fileSystem.OpenRead(path))
                {
                    var hash = await hasher.ComputeHashAsync(stream);
                    return BitConverter.ToString(hash).Replace("-", "");
                }
            }
        }

        private async Task NotifyPluginUpdateAsync(string name, PluginUpdateKind kind, PluginDescription plugin)
        {
            await _notificationListener.OnPluginUpdatedAsync(name, kind, plugin);
        }

        /// <summary>
        /// The process variable is set at once. Only after startup, and under the lock, are the
        /// current plugins' expanded paths worked out again, if any TargetPath refers to %name%,
        /// ignoring case. For example, ROOT matches "%root%\x".
        /// </summary>
        public async Task SetVariableAsync(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            if (_content != null && _updateSchedule != null)
            {
                using (await _updateSchedule.SyncObject.LockAsync())
                {
                    if (_content?.Plugins?.Any(x => (x.Value.TargetPath ?? "").ToUpper().Contains(("%" + name + "%").ToUpper())) == true)
                    {
                        // Adjust environment references
                        AdjustPathReferences(_content);
                    }
                }
            }
        }

        /// <summary>
        /// Requires StartPluginsAsync to have run, because _updateSchedule is created there.
        /// </summary>
        public void Dispose()
        {
            _updateSchedule.Dispose();
            _activePlugins.Dispose();
        }

        internal static string PreventCachingIfNeeded(string url, string value = null)
        {
            var uri = new Uri(url);

            // The default value is a new GUID in "n" form, which is 32 hex digits without hyphens.
            var doNotCacheParameter = DontCacheParameter + "=" + (value ?? Guid.NewGuid().ToString("n"));

            if (!string.IsNullOrEmpty(uri.Query))
            {
                var match = paramRegex.Match(uri.Query);
                if (match.Success)
                {
                    var builder = new UriBuilder(uri);
                    // Example: in "?do_not_cache&b=2", group 1 starts at index 1, so the result is
                    // "" + "do_not_cache=<v>" + "&b=2".
                    builder.Query = builder.Query.Substring(0, match.Groups[1].Index).TrimStart('?') + doNotCacheParameter + builder.Query.Substring(match.Groups[1].Index + match.Groups[1].Length);
                    return builder.Uri.ToString();
                }
            }

            var lastSegment = uri.Segments[uri.Segments.Length - 1];

            var isVersionSegment = versionRegex.IsMatch(lastSegment);

            if (!isVersionSegment)
            {
                var builder = new UriBuilder(uri);
                // With an empty query the parameter becomes the whole query. Otherwise it is added
                // after '&'.
                builder.Query = string.IsNullOrEmpty(builder.Query) || builder.Query == "?" ? (doNotCacheParameter ?? "") :
                    builder.Query.TrimStart('?') + "&" + doNotCacheParameter;

                return builder.Uri.ToString();
            }

            return url;
        }

        /// <summary>
        /// Gives the listener a read-only view of one manifest. The Updated and time flags are set
        /// by NotifyConfigurationUpdateAsync.
        /// </summary>
        private class ConfigurationUpdateData : IConfigurationUpdateData
        {
            private readonly ManifestContent _content;

            internal ConfigurationUpdateData(ManifestContent content)
            {
                _content = content;
            }

            public string[] Components => _content.Plugins.Keys.ToArray();
            
            public string GetComponentVersion(string name)
            {
                // Returns an empty string for names not in the manifest.
                return _content.Plugins.TryGetValue(name, out var plugin) ? plugin.Version.ToString() : "";
            }

            public string ManifestVersion => _content.Version.ToString();

            public DateTime? LastUpdateTime { get; set; }

            public DateTime? LastCheckUpdateTime { get; set; }
            public bool Updated { get; set; }
        }
    }
}
