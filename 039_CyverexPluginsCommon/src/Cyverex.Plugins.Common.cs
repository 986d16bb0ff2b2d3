/*
 * Gives plugins shared services: HTTP downloads with retries, zip extraction into a target folder,
 * file system wrappers, command-line option passing, and a timer-driven activity whose runs never
 * overlap. Downloader sends every GET through one static Polly retry policy and turns a final
 * non-success status into HttpErrorStatusCodeException. A caller can pass back an ETag or
 * Last-Modified value from an earlier download so that an unchanged resource is not written again.
 * Services hands out one Downloader and one FileSystem behind their interfaces. ScheduledActivity
 * drives a SystemTimer and runs each tick inside a SemaphoreLock that outside code can also take.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Threading;
using System.Collections.Generic;
using Polly;
using Polly.Extensions.Http;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace Cyverex.Plugins.Common;

public class Downloader : IDisposable, IDownloader
{
    /// <summary>
    /// One HttpClient per Downloader, reused for every request and released in Dispose.
    /// </summary>
    public HttpClient _httpClient = new ();
    /// <summary>
    /// Retries 5xx, 408 and HttpRequestException up to 6 times after the first attempt, waiting
    /// 2^attempt seconds: 2, 4, 8, 16, 32 and 64, so up to 126 seconds of waiting before the last
    /// response is returned. The policy is static, so every Downloader instance shares it.
    /// </summary>
    private static readonly Polly.Retry.AsyncRetryPolicy<HttpResponseMessage> _policy =
        HttpPolicyExtensions
        .HandleTransientHttpError()
        .WaitAndRetryAsync(6, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));

    public Downloader()
    {
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    public async Task<string> LoadTextContentAsync(string url)
    {
        // The policy returns the last response even when it still failed, so EnsureSuccessResponse
        // is what turns it into an exception.
        var response = await _policy.ExecuteAsync(async () => await _httpClient.GetAsync(url));
        EnsureSuccessResponse(response);

        return await response.Content.ReadAsStringAsync();
    }

    public async Task<Stream> LoadContentAsStreamAsync(string url)
    {
        var response = await _policy.ExecuteAsync(async () => await _httpClient.GetAsync(url));
        EnsureSuccessResponse(response);

        return await response.Content.ReadAsStreamAsync();
    }

    /// <summary>
    /// Returns the ETag or timestamp of the saved file, or null when the server sent neither.
    /// </summary>
    public async Task<string> DownloadFileAsync(string url, string path, string notETagConstraint = null)
    {
        string etag = null;

        // The file is written inside the retried lambda, so a retried attempt recreates it with
        // FileMode.Create instead of appending. Failed responses are passed through untouched so
        // the policy can retry them and EnsureSuccessResponse can report the last one.
        EnsureSuccessResponse(await _policy.ExecuteAsync(async () =>
        {
            // ResponseHeadersRead returns once the headers arrive, so the ETag can be checked and
            // the body streamed straight to disk without buffering it in memory.
            var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (response.IsSuccessStatusCode)
            {
                // Runs before the FileStream is opened, so when the constraint throws, the target
                // file is not created or truncated. The exception is not one the policy handles,
                // so it leaves ExecuteAsync at once.
                etag = CheckEtagConstraint(notETagConstraint, response);
                using var stream = await response.Content.ReadAsStreamAsync();
                using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                await stream.CopyToAsync(file);
            }

            return response;
        }));

        return etag;
    }

    /// <summary>
    /// Downloads into a new temporary file and returns its path with the new ETag. An unchanged ETag
    /// comes back as a 304 (NotModified) status error, and no file is left behind.
    /// </summary>
    public async Task<(string, string)> DownloadToTempFileAsync(string url, string notETagConstraint = null)
    {
        // GetRandomFileName gives a name with no file behind it yet; DownloadFileAsync creates the
        // file only once a successful, changed response arrives.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            return (path, await DownloadFileAsync(url, path, notETagConstraint));
        }
        catch (EtagConstraintException e)
        {
            throw new HttpErrorStatusCodeException(HttpStatusCode.NotModified, e.Message);
        }
    }

    /// <summary>
    /// Builds a message with the numeric code and reason phrase, e.g. "404 (Not Found)", and keeps
    /// the status code on the exception for callers that branch on it.
    /// </summary>
    private static void EnsureSuccessResponse(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            string message = $"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}).";
            throw new HttpErrorStatusCodeException(response.StatusCode, message);
        }
    }

    /// <summary>
    /// Takes the first non-empty value of: the parsed ETag tag (quotes included), the raw ETag
    /// header, then Last-Modified from the response headers and then from the content headers.
    /// Comparison is exact and ordinal, so a constraint must be the string an earlier call
    /// returned. A null constraint disables the check, and a response with no value never matches.
    /// </summary>
    private static string CheckEtagConstraint(string etagConstraint, HttpResponseMessage response)
    {
        var etag = response.Headers.ETag?.Tag;
        if (string.IsNullOrEmpty(etag) && response.Headers.TryGetValues("ETag", out IEnumerable<string> values))
            etag = values?.FirstOrDefault() ?? null;
        
        if (string.IsNullOrEmpty(etag) && response.Headers.TryGetValues("Last-Modified", out values))
            etag = values?.FirstOrDefault() ?? null;

        if (string.IsNullOrEmpty(etag) && response.Content.Headers.TryGetValues("Last-Modified", out values))
            etag = values?.FirstOrDefault() ?? null;

        if (etagConstraint != null &&  etag == etagConstraint)
            throw new EtagConstraintException();

        return etag;
    }
}

public class EtagConstraintException : Exception
{
    public EtagConstraintException() : base("File ETag/timestamp was not changed")
    {
    }
}

public static class CompressionExtensions
{
    /// <summary>
    /// Overwrites or fails on existing files as the overwrite flag says.
    /// </summary>
    public static void ExtractToDirectory(this ZipArchive zip, string pathInZip, string path, bool overwrite)
    {
        zip.ExtractToDirectory(pathInZip, path, overwrite, (entry, fileName, replace) => entry.ExtractToFile(fileName, replace));
    }

    /// <summary>
    /// renameTemplate is a string.Format pattern whose {0} is the existing file name; e.g.
    /// ".old-{0}" moves a locked "a.dll" aside as ".old-a.dll" in the same folder before the entry
    /// is extracted again.
    /// </summary>
    public static void ExtractToDirectory(this ZipArchive zip, string pathInZip, string path, string renameTemplate)
    {
        // Overwrite is always true here, so an IOException is expected only when the existing file
        // cannot be replaced.
        zip.ExtractToDirectory(pathInZip, path, true, (entry, fileName, replace) =>
        {
            try
            {
                entry.ExtractToFile(fileName, replace);
            }
            catch (IOException)
            {
                var newName = Path.Combine(Path.GetDirectoryName(fileName), string.Format(renameTemplate, Path.GetFileName(fileName)));
                File.Move(fileName, newName);
                entry.ExtractToFile(fileName, replace);
            }
        });
    }

    /// <summary>
    /// Extracts only entries under pathInZip, with that prefix removed, into path. A null prefix
    /// becomes "", which keeps every entry.
    /// </summary>
    private static void ExtractToDirectory(this ZipArchive zip, string pathInZip, string path, bool overwrite, Action<ZipArchiveEntry, string, bool> extractToFile)
    {
        pathInZip = pathInZip?.Replace('\\', '/') ?? "";
        // basePath ends in a separator so that a sibling such as "target2" cannot pass the
        // StartsWith check meant for "target".
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
        if (!Path.EndsInDirectorySeparator(basePath))
            basePath += Path.DirectorySeparatorChar;
        foreach(var entry in zip.Entries)
        {
            // An empty name means the entry lies outside the prefix or is the prefix folder
            // itself; either way it is skipped.
            var name = RemoveRootPrefix(entry.FullName, pathInZip);
            if (name != "")
            {
                var fileName = Path.Combine(path, name);
                // Rejects entries whose resolved path leaves the target folder, e.g. "../x.dll",
                // before anything is written.
                if (!Path.GetFullPath(fileName).StartsWith(basePath, StringComparison.Ordinal))
                    throw new IOException($"Zip entry '{entry.FullName}' would be extracted outside of the target directory.");
                // Zip folder entries end in "/" and have no data, so only the directory is
                // created.
                if (name.EndsWith("/"))
                {
                    Directory.CreateDirectory(fileName);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    extractToFile(entry, fileName, overwrite);
                }
            }
        }
    }

    /// <summary>
    /// Matching ignores case and treats "\" as "/"; e.g. prefix "plugin/" turns "Plugin\bin\a.dll"
    /// into "bin/a.dll", while "other/a.dll" gives "".
    /// </summary>
    private static string RemoveRootPrefix(string path, string prefix)
    {
        path = path.Replace('\\', '/');
        if (path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
            return path.Substring(prefix.Length).TrimStart('/');
        else
            return "";
    }
}

public class FileSystem : IFileSystem
{
    public void DirectoryCopy(string source, string target, bool recursive = false, bool overwrite = false)
    {
        // create target directory
        Directory.CreateDirectory(target);

        var sourceDir = new DirectoryInfo(source);

        // copy files
        foreach (var sourceFile in sourceDir.GetFiles())
        {
            // Without overwrite, CopyTo throws when the target file already exists.
            sourceFile.CopyTo(Path.Combine(target, sourceFile.Name), overwrite);
        }

        // recursively call function
        if (recursive)
        {
            foreach (var sourceSubDir in sourceDir.GetDirectories())
            {
                DirectoryCopy(sourceSubDir.FullName, Path.Combine(target, sourceSubDir.Name), recursive, overwrite);
            }
        }
    }

    public void DeleteDirectory(string target, bool recursive = false)
    {
        Directory.Delete(target, recursive);
    }

    public string[] FindFiles(string path, string template, bool recursive)
    {
        return Directory.GetFiles(path, template, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    }

    public void DeleteFile(string path)
    {
        File.Delete(path);
    }

    public void MoveFile(string source, string target, bool overwrite)
    {
        File.Move(source, target, overwrite);
    }

    public Stream OpenRead(string path)
    {
        return File.OpenRead(path);
    }

    public DateTime GetLastWriteTimeUtc(string path)
    {
        return File.GetLastWriteTimeUtc(path);
    }

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public string Combine(string path1, string path2)
    {
        return Path.Combine(path1, path2);
    }

    public ZipArchive OpenZipAsArchive(string path, ZipArchiveMode mode, bool shareRead)
    {
        // Read mode requires an existing file; other modes create it if needed. leaveOpen is
        // false, so disposing the archive closes the FileStream.
        var stream = new FileStream(path, mode == ZipArchiveMode.Read ? FileMode.Open : FileMode.OpenOrCreate,
            mode == ZipArchiveMode.Read ? FileAccess.Read : FileAccess.ReadWrite, shareRead ? FileShare.Read : FileShare.None);
        return new ZipArchive(stream, mode, false);
    }

    /// <summary>
    /// Opens the file for writing from its start. When the file is in use (a running plugin's dll),
    /// it is first renamed to ".old-{name}-{random}", which the monitor cleans up on its next start.
    /// </summary>
    public Stream OpenWriteTry(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        try
        {
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }
        catch (IOException) when (File.Exists(path))
        {
            File.Move(path, Path.Combine(Path.GetDirectoryName(path), $".old-{Path.GetFileName(path)}-{Path.GetRandomFileName()}"));
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }
    }
}

/// <summary>
/// Keeps the HTTP status on the exception so callers can tell, e.g., 304 NotModified from a real
/// failure.
/// </summary>
public class HttpErrorStatusCodeException : HttpRequestException
{
    public HttpErrorStatusCodeException(HttpStatusCode errorStatusCode, string message) : base(message)
    {
        ErrorStatusCode = errorStatusCode;
    }

    public HttpStatusCode ErrorStatusCode { get; set; }
}

public class PluginCommandLine
{
    public static class Options
    {
        public const string PluginsRootPath = "rootpath";
        public const string PluginPipe = "pipe";
        public const string CallbackPipe = "callbackpipe";
    }

    /// <summary>
    /// Keys are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, string> _options = new Dictionary<string, string>();

    public PluginCommandLine()
    {
    }

    public PluginCommandLine(string[] args)
    {
        Parse(args);
    }

    public PluginCommandLine(IDictionary<string, string> options)
    {
        AddOptions(options);
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException on a duplicate name, unlike Parse, where the last
    /// value wins.
    /// </summary>
    public void AddOption(string name, string value)
    {
        _options.Add(name, value);
    }

    public void AddOptions(IDictionary<string, string> options)
    {
        foreach(var kv in options)
        {
            AddOption(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Produces "name=value" strings that Parse reads back; a value containing "=" survives because
    /// Parse splits only at the first one.
    /// </summary>
    public string[] ToArgs()
    {
        return _options.Select(x => x.Key + "=" + x.Value).ToArray();
    }

    public string Get(string option, string defaultValue = "")
    {
        if (!_options.TryGetValue(option, out string value))
            return defaultValue;
        return value;
    }

    private void Parse(string[] args)
    {
        foreach(var arg in args)
        {
            // Arguments with no "=" or starting with "=" are ignored; e.g. " pipe = p1 " gives key
            // "pipe" and value "p1", and "a=b=c" gives key "a" and value "b=c".
            var i = arg.IndexOf('=');
            if (i > 0)
            {
                _options[arg.Substring(0, i).Trim()] = arg.Substring(i + 1).Trim();
            }
        }
    }
}

public class ScheduledActivity : IScheduledActivity, IDisposable
{
    private readonly ITimer _timer;
    private readonly Func<Task> _activity;
    private readonly SemaphoreLock _semaphore = new SemaphoreLock();

    public SemaphoreLock SyncObject { get { return _semaphore; } }
    /// <summary>
    /// When true, Start runs the activity at once instead of waiting one Interval.
    /// </summary>
    public bool InvokeOnStart { get; set; } = true;
    /// <summary>
    /// Milliseconds; the default -1 means no repeat, so the activity runs once per Start or RunNow.
    /// </summary>
    public int Interval { get; set; } = -1;

    public ScheduledActivity(Func<Task> activity)
    {
        _activity = activity;
        _timer = new SystemTimer(TimerCallback);
    }

    private void TimerCallback(object state)
    {
        // The returned task is discarded, so the timer thread does not wait for the activity.
        _ = TimerCallbackAsync();
    }

    private async Task TimerCallbackAsync()
    {
        // Ticks that arrive while a run is in progress wait here, so runs never overlap with each
        // other or with code holding SyncObject.
        using var lockScope = await _semaphore.LockAsync();
        await _activity();
    }

    public void RunNow()
    {
        // Restarts the schedule: one run now, then every Interval from this point.
        _timer.Change(0, Interval);
    }

    public void Start()
    {
        _timer.Change(InvokeOnStart ? 0 : Interval, Interval);
    }

    public void Stop()
    {
        // -1 for both values disables the timer; a run already in progress is not interrupted.
        _timer.Change(-1, -1);
    }

    public void Dispose()
    {
        // The timer is disposed first so no new tick reaches the semaphore after it is disposed.
        _timer.Dispose();
        _semaphore.Dispose();
    }
}

public class SemaphoreLock : IDisposable
{
    /// <summary>
    /// Count 1 with maximum 1 makes this a mutex usable across await.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    public async Task<IDisposable> LockAsync()
    {
        await _semaphore.WaitAsync();
        // The lock is held until the returned object is disposed.
        return new LockRelease(_semaphore);
    }

    public IDisposable Lock()
    {
        _semaphore.Wait();
        return new LockRelease(_semaphore);
    }

    public void Dispose()
    {
        _semaphore.Dispose();
    }

    private class LockRelease : IDisposable
    {
        private SemaphoreSlim _semaphore;

        internal LockRelease(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // The field is cleared so a second Dispose does not release the semaphore twice.
            _semaphore?.Release();
            _semaphore = null;
        }
    }
}

public class Services : IServices
{
    /// <summary>
    /// Each Services instance creates its own Downloader, and with it its own HttpClient.
    /// </summary>
    private readonly IDownloader _downloader = new Downloader();
    private readonly IFileSystem _fileSystem = new FileSystem();

    public IDownloader Downloader { get { return _downloader; } }
    public IFileSystem FileSystem { get { return _fileSystem; } }
}

public class SystemTimer : ITimer
{
    private readonly Timer _timer;

    public SystemTimer(TimerCallback callback)
    {
        // Created without a due time, so the callback does not fire until Change is called.
        _timer = new System.Threading.Timer(callback);
    }

    /// <summary>
    /// Times are in milliseconds; -1 disables the due time or period.
    /// </summary>
    public bool Change(int dueTime, int period)
    {
        return _timer.Change(dueTime, period);
    }

    public void Dispose()
    {
        _timer.Dispose();
    }
}

public interface IConfigurationUpdateData
{
    string[] Components { get; }

    string GetComponentVersion(string name);
    string ManifestVersion { get; }
    DateTime? LastUpdateTime { get; }
    DateTime? LastCheckUpdateTime { get; set; }
    bool Updated { get; set; }
}

public interface IDownloader
{
    Task<string> LoadTextContentAsync(string url);
    Task<string> DownloadFileAsync(string url, string path, string notETagConstraint = null);
    Task<Stream> LoadContentAsStreamAsync(string url);
    Task<(string, string)> DownloadToTempFileAsync(string url, string notETagConstraint = null);
}

public interface IFileSystem
{
    void DirectoryCopy(string source, string target, bool recursive = false, bool overwrite = false);
    void DeleteDirectory(string target, bool recursive = false);
    string[] FindFiles(string path, string template, bool recursive);
    void DeleteFile(string path);
    void MoveFile(string source, string target, bool overwrite);
    Stream OpenRead(string path);
    DateTime GetLastWriteTimeUtc(string path);
    bool FileExists(string path);
    string Combine(string path1, string path2);
    ZipArchive OpenZipAsArchive(string path, ZipArchiveMode mode, bool shareRead);
    Stream OpenWriteTry(string path);
}

public interface IPlugin
{
    void Start();
    void Stop();
}

public interface IPluginMonitorListener
{
    Task OnConfigurationUpdateAsync(IConfigurationUpdateData data);
}

public interface IScheduledActivity
{
    void Start();
    void Stop();
    void RunNow();
}

public interface IServices
{
    IDownloader Downloader { get; }
    IFileSystem FileSystem { get; }
}

public interface ITimer : IDisposable
{
    /// <summary>
    /// Same meaning as Timer.Change: due time and period in milliseconds, -1 for never.
    /// </summary>
    bool Change(int dueTime, int period);
}
